using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace mivotec.Tests
{
    // Run through stubs/run (see README): UPDATE_FOLDER is what the stand-in update server serves.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Read once when the class is first used; a missing variable makes the static initializer
        /// throw, so every test fails.
        /// </summary>
        static readonly string served = Environment.GetEnvironmentVariable("UPDATE_FOLDER")
            ?? throw new InvalidOperationException("run the tests through stubs/run");
        // Installations are made in /tmp/<root>/<name>: three folders below /, the deepest the search lists.
        readonly string root = Path.Combine("/tmp", "mivotec-test-" + Guid.NewGuid().ToString("N"));

        public JobTests()
        {
            // Rewritten for every test because the served folder is shared, so a newer version
            // served by an earlier test does not carry over.
            Serve("searchcus.aspx", "ok");
            Serve("download/mivotec.txt", "0.0.0.1");
        }

        public void Dispose()
        {
            // Recursive, so backup folders created by installs inside the installations go too.
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        [Fact]
        public void StartShowsVersionIntroAndFont()
        {
            WithForm(form =>
            {
                // The title must carry the file version of Application.ExecutablePath, the same
                // path the update batch targets.
                string version = FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion;
                Assert.Contains(" نگارش " + version + " از طریق سرور https://www.updates1.example", form.Text);
                Assert.StartsWith("کاربر محترم", Find<TextBox>(form, "textBox1").Text);
                Assert.Equal("Vazir", Find<TextBox>(form, "textBox1").Font.Name);
            });
        }

        [Fact]
        public void NewerVersionOnServerDownloadsInstallerAndWritesBatch()
        {
            // Both files are deleted first so the asserts only pass on what this run writes;
            // File.Delete is silent when a file is missing.
            string newExe = Path.Combine(Path.GetTempPath(), "mivotec_new.exe");
            string batch = Path.Combine(Path.GetTempPath(), "update_mivotec.bat");
            File.Delete(newExe);
            File.Delete(batch);
            Serve("download/mivotec.txt", "99.0.0.0");
            // The installer name follows the OS bitness.
            Serve(Environment.Is64BitOperatingSystem ? "download/mivotec64.exe" : "download/mivotec32.exe", "new installer");

            // The body is empty: the download and the batch are expected to be finished by the
            // time WithForm sees the load-time listing.
            WithForm(form => { });

            Assert.Equal("new installer", File.ReadAllText(newExe));
            // The batch must move the downloaded installer over the executable's path; /Y
            // suppresses the overwrite prompt.
            Assert.Contains($"move /Y \"{newExe}\" \"{Application.ExecutablePath}\"", File.ReadAllText(batch));
        }

        [Fact]
        public void SearchListsAndSelectsOnlyCompleteInstallations()
        {
            string found = MakeInstallation("found", "bas90.exe", "bas90_data.mdf", "bas90_data.ldf");
            string backup = MakeInstallation("backup_old", "bas90.exe", "bas90_data.mdf", "bas90_data.ldf");
            string noLdf = MakeInstallation("noldf", "bas90.exe", "bas90_data.mdf");
            // Nested one level deeper, so its files lie four folders below /, past the deepest
            // level searched.
            string tooDeep = MakeInstallation("a/deep", "bas90.exe", "bas90_data.mdf", "bas90_data.ldf");

            WithForm(form =>
            {
                var list = Find<ListBox>(form, "lstPaths");
                Assert.Contains(found, list.SelectedItems.Cast<string>());
                Assert.DoesNotContain(backup, list.Items.Cast<string>());
                Assert.DoesNotContain(noLdf, list.Items.Cast<string>());
                Assert.DoesNotContain(tooDeep, list.Items.Cast<string>());
                // The expected count comes from the list itself rather than a fixed number.
                Assert.Contains($"تعداد {list.Items.Count} برنامه", Find<Label>(form, "lblStatus").Text);
            });
        }

        [Fact]
        public void SwitchingProgramSearchesForItsFiles()
        {
            string hes = MakeInstallation("hes", "hes90.exe", "hes90_dore.mdf", "hes90_dore.ldf");

            WithForm(form =>
            {
                var list = Find<ListBox>(form, "lstPaths");
                // The default program looks for other file names, so the hes installation is
                // absent at first.
                Assert.DoesNotContain(hes, list.Items.Cast<string>());

                // The wait below only covers the new search if setting Checked replaces the count
                // text at once; otherwise PumpUntil would return on the old count.
                Find<RadioButton>(form, "rbhes").Checked = true;
                Assert.False(Find<RadioButton>(form, "rbhog").Enabled); // no second choice while the search runs
                PumpUntil(() => Find<Label>(form, "lblStatus").Text.StartsWith("تعداد"));

                Assert.Contains(hes, list.SelectedItems.Cast<string>());
                Assert.True(Find<RadioButton>(form, "rbhog").Enabled);
                Assert.True(Find<Button>(form, "btnInstallUpgrade").Enabled);
            });
        }

        [Fact]
        public void InstallBacksUpAndCopiesTheUpgrade()
        {
            string folder = MakeInstallation("inst", "bas90.exe", "bas90_data.mdf", "bas90_data.ldf");
            string exe = Path.Combine(folder, "bas90.exe");
            // Distinct content lets the backup copy be recognised, and the old write time makes
            // the installed exe older than the freshly zipped one.
            File.WriteAllText(exe, "old");
            File.SetLastWriteTime(exe, new DateTime(2020, 1, 1));
            // Each entry holds its own name, so after an install the exe reads "bas90.exe" and
            // lang.dat reads "lang.dat".
            ServeZip("download/bas90.zip", "bas90.exe", "lang.dat");

            WithForm(form =>
            {
                // The task is pumped rather than awaited or blocked on, because its continuations
                // run on the form's synchronization context and need the message loop.
                var download = (Task<string>)Call(form, "DownloadZipUpdateAsync", "bas90");
                PumpUntil(() => download.IsCompleted);
                string zip = download.Result;
                Assert.True((bool)Call(form, "IsDownloadedFileNewer", zip, exe, "bas90.exe"));
                Assert.True((bool)Call(form, "InstallFromZip", zip, folder, "bas90.exe"));

                // Expected backup layout: replaced files at the backup folder's top level, data
                // files under its data folder.
                string backup = Path.Combine(folder, "backup_" + DateTime.Now.ToString("yyyyMMdd"));
                Assert.Equal("bas90.exe", File.ReadAllText(exe));
                Assert.Equal("lang.dat", File.ReadAllText(Path.Combine(folder, "lang.dat")));
                Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "bas90.exe")));
                Assert.True(File.Exists(Path.Combine(backup, "data", "bas90_data.ldf")));

                // An installed exe newer than the upgrade's: nothing to install.
                File.SetLastWriteTime(exe, DateTime.Now.AddDays(1));
                Assert.False((bool)Call(form, "IsDownloadedFileNewer", zip, exe, "bas90.exe"));
                // A second install on the same day gets the next numbered backup folder.
                Assert.True((bool)Call(form, "InstallFromZip", zip, folder, "bas90.exe"));
                // The first same-day backup is the plain date folder and the second appends _1, so
                // a third would be _2.
                Assert.Equal("bas90.exe", File.ReadAllText(Path.Combine(backup + "_1", "bas90.exe")));

                // Through the button, with the first selected folder current and the second older: the older
                // one is installed, the current one is left; the status shows again when the blink stops.
                string older = MakeInstallation("older", "bas90.exe", "bas90_data.mdf", "bas90_data.ldf");
                // older gets an old exe and folder's exe is pushed a day ahead, so only older
                // should need the upgrade.
                File.SetLastWriteTime(Path.Combine(older, "bas90.exe"), new DateTime(2020, 1, 1));
                File.SetLastWriteTime(exe, DateTime.Now.AddDays(1));
                var list = Find<ListBox>(form, "lstPaths");
                list.Items.Clear();
                list.Items.AddRange(new object[] { folder, older });
                list.SetSelected(0, true);
                list.SetSelected(1, true);
                ((System.Windows.Forms.Timer)typeof(MainForm).GetField("timerBlink", BindingFlags.Instance | BindingFlags.NonPublic)
                    .GetValue(form)).Interval = 600000;
                // With the blink interval raised to 600000 ms, or ten minutes, no tick can show
                // the label again during the test, so only the end of the install run can make it
                // visible.
                Find<Label>(form, "lblStatus").Visible = false; // the blink's hidden phase
                int messages = 0;
                // WinForms timers also tick inside a modal dialog's own loop, so this one answers
                // confirmations with Yes and closes every other window, counting it as a message.
                using var answer = new System.Windows.Forms.Timer { Interval = 100 };
                answer.Tick += (s, e) =>
                {
                    foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
                    {
                        if (open is FrmYesNo)
                            open.AcceptButton.PerformClick();
                        else
                        {
                            open.Close();
                            messages++;
                        }
                    }
                };
                answer.Start();
                Find<Button>(form, "btnInstallUpgrade").PerformClick();
                // The first non-confirmation window marks the end of the install run.
                PumpUntil(() => messages > 0);
                Assert.Equal("bas90.exe", File.ReadAllText(Path.Combine(older, "bas90.exe")));
                // backup belongs to folder, so a _2 there would mean the current folder was
                // installed again.
                Assert.False(Directory.Exists(backup + "_2"));
                Assert.True(Find<Label>(form, "lblStatus").Visible);
            });
        }

        [Fact]
        public void ConfirmationAnswersYesOrNo()
        {
            // Accept maps to Yes and Cancel to No, matching the dialog's button wiring.
            Assert.Equal(DialogResult.Yes, Answer(dialog => dialog.AcceptButton));
            Assert.Equal(DialogResult.No, Answer(dialog => dialog.CancelButton));
        }

        [Fact]
        public void VersionIsNewerOnlyWhenGreaterAndWellFormed()
        {
            // Never shown, so no Load or search runs; only the version comparison is exercised.
            using var form = new MainForm();
            Assert.True((bool)Call(form, "IsNewerVersion", "1.2.0.0", "1.1.9.9"));
            Assert.False((bool)Call(form, "IsNewerVersion", "1.2.0.0", "1.2.0.0"));
            Assert.False((bool)Call(form, "IsNewerVersion", "<html>", "1.0.0.0"));
        }

        void Serve(string path, string text)
        {
            string file = Path.Combine(served, path);
            // Creates nested folders such as download on first use and does nothing when they
            // already exist.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        // Each entry holds its own name as its text.
        void ServeZip(string path, params string[] entries)
        {
            string file = Path.Combine(served, path);
            // Create mode needs a file that does not exist yet, so any earlier archive is removed
            // first.
            File.Delete(file);
            using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
            foreach (string entry in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                    writer.Write(entry);
        }

        string MakeInstallation(string name, string exe, params string[] dataFiles)
        {
            string folder = Path.Combine(root, name);
            Directory.CreateDirectory(Path.Combine(folder, "data"));
            // Every file is empty; a name containing a slash nests the installation deeper.
            File.WriteAllText(Path.Combine(folder, exe), "");
            foreach (string dataFile in dataFiles)
                File.WriteAllText(Path.Combine(folder, "data", dataFile), "");
            return folder;
        }

        // Shows the form as Program does and runs the test once its Load has listed the installations.
        static void WithForm(Action<MainForm> test)
        {
            // A WindowsFormsSynchronizationContext lets async code in the form resume on this
            // thread through the pumped loop; finally restores the previous context because the
            // test thread may run other tests.
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using var form = new MainForm();
                // Show, unlike ShowDialog, returns at once, so the test can pump the load-time
                // search itself and then run the test body while the form is open.
                form.Show();
                PumpUntil(() => Find<Label>(form, "lblStatus").Text.Contains("تعداد"));
                test(form);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        static DialogResult Answer(Func<Form, IButtonControl> button)
        {
            // The tick can only fire once the dialog's modal loop is pumping; it stops itself
            // first so a later tick never looks for a dialog already closed, where Single would
            // throw.
            using var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                button(Application.OpenForms.OfType<FrmYesNo>().Single()).PerformClick();
            };
            timer.Start();
            return FrmYesNo.Show("نسخه جدیدی از نرم\u200Cافزار یافت شد.", "تأیید نصب");
        }

        static void PumpUntil(Func<bool> done)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!done())
            {
                // After two minutes the test fails instead of hanging; DoEvents runs timers and
                // async continuations, and the sleep avoids spinning.
                Assert.True(stopwatch.Elapsed < TimeSpan.FromMinutes(2), "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Searches child controls recursively; Single throws when the name is missing or repeated.
        /// </summary>
        static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        /// <summary>
        /// Finds only non-public instance methods; exceptions thrown inside arrive wrapped in a
        /// TargetInvocationException.
        /// </summary>
        static object Call(MainForm form, string method, params object[] args) =>
            typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);
    }
}
