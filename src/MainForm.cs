/*
 * Scans fixed drives for installed copies of one of three programs, lets the user pick folders,
 * and installs an update zip from the first reachable of two servers into each picked folder after
 * backing up its files. On load the form first checks for the C runtime and installs it if it is
 * missing. It then compares its own file version with a version text on the server and, if it is
 * older, swaps its exe through a batch script and exits. The drive scan runs on a worker thread
 * through FindValidInstallationFolders and SearchFolder, which send status text back to the UI
 * with Invoke. Installing runs in a fixed order: DownloadZipUpdateAsync saves the zip,
 * IsDownloadedFileNewer extracts it into the shared extractFolder for each folder, and
 * InstallFromZip then backs up and copies whatever that folder holds.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace mivotec
{
    /// <summary>
    /// The scan methods run on a thread-pool thread through Task.Run. Everything else, async
    /// continuations included, resumes on the UI thread, so handlers touch controls directly after
    /// each await.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Holds the embedded font loaded by LoadEmbeddedFont, which reads Families[0] from it. It
        /// is disposed in Dispose before the unmanaged memory behind it is freed.
        /// </summary>
        private PrivateFontCollection _fonts = new PrivateFontCollection();
        private IntPtr fontPtr; // حافظه فونت تا پایان فرم برای _fonts نگه داشته می شود
        /// <summary>
        /// Temporary extraction folder shared by three methods: IsDownloadedFileNewer empties and
        /// refills it, InstallFromZip copies from it, and BtnInstallUpgrade_Click deletes it at the
        /// end of an install run. The path stays fixed for the form's life.
        /// </summary>
        private readonly string extractFolder = Path.Combine(Path.GetTempPath(), "mivotec_extract");

        public MainForm()
        {
            InitializeComponent();

            // گرفتن نسخه محصول از فایل exe
            string version = FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion;

            // گذاشتن نسخه جلوی نام برنامه
            this.Text = "نصاب افزایش های جدید نرم افزارهای حسابداری برلیان" + " نگارش " + version;
            this.StartPosition = FormStartPosition.CenterScreen;
            // Network checks and the first drive scan run in Load. They start only after the
            // window handle exists, so Invoke calls from the scan thread have a target.
            this.Load += MainForm_Load;
            this.btnInstallUpgrade.Click += new EventHandler(this.BtnInstallUpgrade_Click);
        }

        /// <summary>
        /// An async void event handler. Steps run in a fixed order: runtime check, server choice,
        /// self-update check, then drive scan. An exception in the first three is shown in a
        /// message box and the scan still runs afterwards.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            timerBlink.Interval = 500; // نیم ثانیه
            // Each tick flips Visible, so at 500 ms the label shows for half of every second as a
            // busy cue while network work is pending.
            timerBlink.Tick += (s, e2) =>
            {
                lblStatus.Visible = !lblStatus.Visible; // بین ظاهر و مخفی جابجا شو
            };

            try
            {
                // The status line is bold red while network checks run. The regular black style is
                // restored after they finish or fail.
                lblStatus.Font = new Font(lblStatus.Font, FontStyle.Bold);
                lblStatus.ForeColor = Color.Red;

                lblStatus.Text = "کنترل برای آخرین نگارش نصاب افزایش های برلیان";
                timerBlink.Start();

                // Loads a Universal C Runtime API-set DLL only as a test. IntPtr.Zero means it
                // cannot be resolved, so the x64 VC++ redistributable is downloaded and installed
                // quietly. The runas verb asks for elevation through UAC, and refusing the prompt
                // makes Process.Start throw into the catch below. WaitForExit holds this thread
                // until the installer ends.
                if (NativeMethods.LoadLibrary("api-ms-win-crt-string-l1-1-0.dll") == IntPtr.Zero)
                {
                    lblStatus.Text = "در حال نصب پیش\u200C نیازهای سیستم (VC++ Runtime)...";
                    string vcRedistUrl = "https://aka.ms/vs/17/release/vc_redist.x64.exe";
                    string tempPath = Path.Combine(Path.GetTempPath(), "vc_redist.x64.exe");

                    // The redistributable goes to a fixed temp file name, replacing any earlier
                    // download there.
                    using var webClient = new WebClient();
                    await webClient.DownloadFileTaskAsync(vcRedistUrl, tempPath);

                    Process.Start(new ProcessStartInfo
                    {
                        FileName = tempPath,
                        Arguments = "/quiet /norestart",
                        UseShellExecute = true,
                        Verb = "runas" // نصب با رفتن به ادمین
                    }).WaitForExit();
                }

                // --------- چک کردن در دسترس بودن سرور برای بروزرسانی ---------

                string availableServer = await GetAvailableServerAsync();
                // With no reachable server the handler returns here. The drive scan further down
                // does not run and the path list stays empty. The label is reset first because the
                // blink timer may have left it hidden.
                if (string.IsNullOrEmpty(availableServer))
                {
                    timerBlink.Stop();
                    lblStatus.Visible = true;
                    lblStatus.Font = new Font(lblStatus.Font, FontStyle.Regular);
                    lblStatus.ForeColor = Color.Black;
                    MessageBox.Show("❌ هیچ سروری در دسترس نیست. لطفاً اتصال اینترنت یا سرورها را بررسی کنید.");
                    return;
                }

                // اضافه کردن مسیر سرور موجود به عنوان فرم
                this.Text = this.Text + " از طریق سرور " + availableServer;

                // The server publishes this tool's current version as plain text. Surrounding
                // whitespace and newlines are trimmed before parsing.
                string versionUrl = $"{availableServer}/download/mivotec.txt";

                // A timeout or a non-success status makes GetStringAsync throw. That goes to the
                // catch below, after which the drive scan still runs.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(3); // 👈 زمان ماکسیمم انتظار

                string onlineVersion = await client.GetStringAsync(versionUrl);
                onlineVersion = onlineVersion.Trim();
                string currentVersion = FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion?.Trim() ?? "0.0.0.0";

                // When newer, DownloadAndUpdateMivotecAsync hands the exe swap to a batch script
                // and closes the application.
                if (IsNewerVersion(onlineVersion, currentVersion))
                {
                    lblStatus.Text = "دانلود آخرین نگارش نصاب افزایش های برلیان";
                    await DownloadAndUpdateMivotecAsync(availableServer);
                }

                lblStatus.Text = "";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "خطا در بررسی نسخه جدید: " + ex.Message;
                MessageBox.Show(lblStatus.Text);
            }

            // Reached after success or a caught error. It stops blinking and forces the label
            // visible, because the timer may have stopped while the label was hidden.
            timerBlink.Stop();
            lblStatus.Visible = true;
            lblStatus.Font = new Font(lblStatus.Font, FontStyle.Regular);
            lblStatus.ForeColor = Color.Black;

            textBox1.Text = "کاربر محترم  در مسیر های نمایش داده شده زیر نرم افزار برلیان نصب شده است" + Environment.NewLine +
                            " به صورت پیش فرض همه مسیرها انتخاب شده خواهند بود " + Environment.NewLine +
                            " با کلیک روی هر مسیر می توانید انتخاب(آبی رنگ) و یا انتخاب نشده ( سفید رنگ)  نمایید" + Environment.NewLine +
                            "پس از انتخاب و تایید مسیرها کلید نصب افزایش را بزنید تا افزایش به تاریخ ذکر شده روی نرم افزار شما نصب شود" + Environment.NewLine +
                            "قبل از نصب افزایش در فولدری که با نام  backup بعد از آن تاریخ روز نوشته شده است فایل های داده و فایل های قدیمی کپی خواهند شد";


            btnInstallUpgrade.Text = "برای نصب آخرین افزایش روی مسیرهای انتخاب شده اینجا کلیک کنید ";

            // Shown only until the scan's first Invoke replaces it with the drive being scanned.
            lblStatus.Text = "Starting scan...";


            string exeFile = "bas90.exe";
            string dataFile1 = "bas90_data.mdf";
            string dataFile2 = "bas90_data.ldf";

            // The embedded font is loaded once, and the same Font object is shared by five
            // controls, replacing the designer fonts.
            Font vazirFont = LoadEmbeddedFont("mivotec.Resources.Vazir.ttf", 12F);

            textBox1.Font = vazirFont;            // TextBox
            btnInstallUpgrade.Font = vazirFont;  // Button
            rbbas.Font = vazirFont;              // RadioButton
            rbhes.Font = vazirFont;              // RadioButton
            rbhog.Font = vazirFont;              // RadioButton
            lblStatus.Font = vazirFont;          // Label

            // CheckedChanged fires both for the button losing the check and for the one gaining
            // it. ProgramRadioChanged filters on Checked so it scans once per switch.
            rbbas.CheckedChanged += ProgramRadioChanged;
            rbhes.CheckedChanged += ProgramRadioChanged;
            rbhog.CheckedChanged += ProgramRadioChanged;

            groupBox1.Enabled = false; // تا پایان جستجو برنامه دیگری انتخاب نشود
            // FindValidInstallationFolders runs on a pool thread and posts progress through
            // Invoke. The await resumes here on the UI thread, where lstPaths can be filled
            // directly.
            var foundFolders = await Task.Run(() =>
                FindValidInstallationFolders(exeFile, dataFile1, dataFile2));
            groupBox1.Enabled = true;

            lstPaths.Items.Clear();
            foreach (var folder in foundFolders)
            {
                lstPaths.Items.Add(folder);
            }


            // Select all items by default
            for (int i = 0; i < lstPaths.Items.Count; i++)
                lstPaths.SetSelected(i, true);

            // The count is the number of matching folders on all fixed drives, not the number
            // selected. Every path starts selected, and MultiExtended selection lets the user
            // deselect some before installing.
            lblStatus.Text = $" تعداد {foundFolders.Count} برنامه سیستم حسابداری برلیان نصب شده شناسایی شد";
            // Focus moves to lstPaths so keyboard selection works at once.
            this.ActiveControl = lstPaths;
        }

        /// <summary>
        /// Tries the servers in array order with a GET of searchcus.aspx and returns the first base
        /// URL that answers with a 2xx status. HttpClient.Timeout applies to each request, so two
        /// silent servers cost about 4 seconds before null is returned. Callers append paths such
        /// as /download/... to the returned base.
        /// </summary>
        async Task<string?> GetAvailableServerAsync()
        {
            var servers = new[] { "https://www.updates1.example", "https://www.updates2.example" };
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(2); // هر سرور حداکثر ۲ ثانیه فرصت داره
            foreach (var server in servers)
            {
                try
                {
                    // A non-success status falls through to the next server without an exception.
                    // A timeout throws and is swallowed by the empty catch, with the same effect.
                    var response = await client.GetAsync($"{server}/searchcus.aspx");
                    if (response.IsSuccessStatusCode)
                        return server; // ✅ اولین سرور آنلاین
                }
                catch (Exception)
                {
                    // اگر سرور پاسخ نداد، سراغ بعدی برو
                }
            }
            return null; // ❌ هیچکدام در دسترس نبودند
        }


        bool IsNewerVersion(string online, string current)
        {
            try
            {
                var onlineVer = new Version(online);
                var currentVer = new Version(current);
                return onlineVer > currentVer;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Picks the 64- or 32-bit build by the OS bitness, not by this process, and downloads it
        /// to a fixed temp name. The swap goes to a batch file because the running exe cannot
        /// replace itself. Returns false with a status message on a non-2xx reply or any exception.
        /// On success the application is already closing when true is returned.
        /// </summary>
        async Task<bool> DownloadAndUpdateMivotecAsync(string server)
        {
            try
            {
                bool is64Bit = Environment.Is64BitOperatingSystem;
                string exeName = is64Bit ? "mivotec64.exe" : "mivotec32.exe";

                string url = $"{server}/download/{exeName}";
                string tempExePath = Path.Combine(Path.GetTempPath(), "mivotec_new.exe");
                string batchFilePath = Path.Combine(Path.GetTempPath(), "update_mivotec.bat");

                // دانلود فایل
                using (var client = new HttpClient())
                {
                    var response = await client.GetAsync(url);
                    if (!response.IsSuccessStatusCode)
                    {
                        lblStatus.Text = "❌ فایل " + exeName + " یافت نشد.";
                        return false;
                    }

                    // The file stream is disposed at the end of the using block, before the batch
                    // file is written, so the download is complete and closed before the script
                    // moves it.
                    using var fs = new FileStream(tempExePath, FileMode.Create);
                    await response.Content.CopyToAsync(fs);
                }

                // مسیر فایل اجرایی فعلی
                string currentExePath = Application.ExecutablePath;

                // ساخت فایل بچ برای جایگزینی و اجرای مجدد
                string batchScript = $@"
                        @echo off
                        timeout /t 2 > nul
                        del ""{currentExePath}""
                        move /Y ""{tempExePath}"" ""{currentExePath}""
                        start """" ""{currentExePath}""
                        ";
                // The script waits 2 seconds so this process can exit and release its exe, deletes
                // the old exe, moves the new one into its place and starts it. Paths are quoted
                // for spaces. The empty quoted string after start is the window title; without it,
                // start would take the quoted path as the title.
                File.WriteAllText(batchFilePath, batchScript, Encoding.Default);

                // اجرای فایل بچ
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = batchFilePath,
                    CreateNoWindow = true,
                    UseShellExecute = true
                };
                // UseShellExecute lets a .bat path start through its file association.
                // Process.Start returns at once, so the exit follows right away while the script
                // is still waiting.
                Process.Start(psi);

                Application.Exit(); // خروج از برنامه فعلی
                return true;
            }
            catch (Exception ex)
            {
                lblStatus.Text = "خطا در بروزرسانی برنامه: " + ex.Message;
                return false;
            }
        }



        private static readonly HttpClient httpClient = new HttpClient();


        // تابع مشترک فونت
        private Font LoadEmbeddedFont(string resourceName, float size, FontStyle style = FontStyle.Regular)
        {
            // Manifest resource names are the default namespace plus folder plus file name, as in
            // mivotec.Resources.Vazir.ttf. A missing resource throws rather than falling back to a
            // system font.
            var asm = typeof(MainForm).Assembly;
            var stream = asm.GetManifestResourceStream(resourceName);
            if (stream == null)
                throw new Exception($"Font resource '{resourceName}' not found.");

            var data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);
            stream.Close();

            // AddMemoryFont uses this block while the collection lives, so the bytes go to
            // CoTaskMem memory kept in fontPtr. Dispose frees it after _fonts is disposed.
            fontPtr = Marshal.AllocCoTaskMem(data.Length);
            Marshal.Copy(data, 0, fontPtr, data.Length);
            _fonts.AddMemoryFont(fontPtr, data.Length);

            // Families[0] is the first family in the collection. With this as the only load, that
            // is the embedded font.
            return new Font(_fonts.Families[0], size, style);
        }

        // تابع مشترک دیالوگ فارسی
        private DialogResult ShowPersianRetryCancel(string message, string title)
        {
            using (Form prompt = new Form())
            {
                prompt.Text = title;
                prompt.StartPosition = FormStartPosition.CenterParent;
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                prompt.MinimizeBox = false;
                prompt.MaximizeBox = false;
                prompt.RightToLeftLayout = true;
                prompt.RightToLeft = RightToLeft.Yes;
                prompt.Size = new Size(440, 200);
                prompt.Font = new Font("Tahoma", 10);

                Label lblMessage = new Label
                {
                    Text = message,
                    AutoSize = false,
                    Dock = DockStyle.Top,
                    Height = 90,
                    Padding = new Padding(10),
                    TextAlign = ContentAlignment.MiddleCenter,
                    RightToLeft = RightToLeft.Yes
                };

                Button btnRetry = new Button
                {
                    Text = "سعی مجدد",
                    DialogResult = DialogResult.Retry,
                    Width = 100,
                    Height = 35,
                    Left = 100,
                    Top = 110
                };

                Button btnCancel = new Button
                {
                    Text = "انصراف",
                    DialogResult = DialogResult.Cancel,
                    Width = 100,
                    Height = 35,
                    Left = 230,
                    Top = 110
                };

                prompt.Controls.Add(lblMessage);
                prompt.Controls.Add(btnRetry);
                prompt.Controls.Add(btnCancel);

                prompt.AcceptButton = btnRetry;
                prompt.CancelButton = btnCancel;

                return prompt.ShowDialog();
            }
        }



        /// <summary>
        /// Runs on a pool thread. It checks only fixed, ready drives, reports each drive name
        /// through Invoke, and joins the SearchFolder results drive by drive. An exception on one
        /// drive is swallowed so the other drives are still scanned. An empty list means no match
        /// anywhere.
        /// </summary>
        private List<string> FindValidInstallationFolders(string exeFile, string mdfFile, string ldfFile)
        {
            List<string> validFolders = new List<string>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                {
                    Invoke(new MethodInvoker(() =>
                        lblStatus.Text = "Scanning drive: " + drive.Name));

                    try
                    {
                        validFolders.AddRange(
                            SearchFolder(drive.RootDirectory.FullName, exeFile, mdfFile, ldfFile, 0));
                    }
                    catch { }
                }
            }
            return validFolders;
        }

        /// <summary>
        /// Depth-first walk from a drive root at depth 0; anything deeper than depth 3 is cut off.
        /// So C:\ (0) down to C:\a\b\c (3) are checked, but C:\a\b\c\d (4) is not. A folder matches
        /// when it holds exeFile and a data subfolder holding both data files, with names compared
        /// after lowering both sides.
        /// </summary>
        private List<string> SearchFolder(string dirPath, string exeFile, string mdfFile, string ldfFile, int depth)
        {
            List<string> validFolders = new List<string>();
            if (depth > 3) return validFolders;

            try
            {
                // These are substring tests on the whole lowered path. A skipped name therefore
                // excludes every folder below it, and also longer names that start the same way,
                // such as \program files (x86).
                string lowerPath = dirPath.ToLower();
                if (lowerPath.Contains("\\windows") ||
                    lowerPath.Contains("\\program files") ||
                    lowerPath.Contains("\\programdata") ||
                    lowerPath.Contains("\\$recycle.bin") ||
                    lowerPath.Contains("\\appdata"))
                {
                    return validFolders;
                }

                // Invoke blocks this worker until the UI thread has updated the label, once for
                // each visited folder.
                Invoke(new MethodInvoker(() => lblStatus.Text = "Checking: " + dirPath));

                // Lists file names of this folder only. An access-denied folder throws here, and
                // the outer catch returns the still empty list.
                var files = Directory.EnumerateFiles(dirPath, "*", SearchOption.TopDirectoryOnly)
                                     .Select(f => Path.GetFileName(f).ToLower()).ToList();

                bool hasExe = files.Contains(exeFile.ToLower());

                // The data files are looked for only in the data subfolder, never beside the exe.
                string dataFolder = Path.Combine(dirPath, "data");
                bool hasMdf = false, hasLdf = false;

                if (Directory.Exists(dataFolder))
                {
                    var dataFiles = Directory.EnumerateFiles(dataFolder, "*", SearchOption.TopDirectoryOnly)
                                             .Select(f => Path.GetFileName(f).ToLower()).ToList();
                    hasMdf = dataFiles.Contains(mdfFile.ToLower());
                    hasLdf = dataFiles.Contains(ldfFile.ToLower());
                }

                if (hasExe && hasMdf && hasLdf)
                {
                    // A path containing backup anywhere is rejected even when it matches. This
                    // keeps the backup_ folders made by BackupOldFiles, which hold copies of the
                    // exe and data, out of the list.
                    string[] blockedFolders = { "backup" };
                    if (!blockedFolders.Any(p => lowerPath.Contains(p)))
                    {
                        validFolders.Add(dirPath);
                    }
                }

                // Recursion goes on whether or not this folder matched, so installs nested below a
                // match are found too.
                foreach (var subDir in Directory.EnumerateDirectories(dirPath))
                {
                    try
                    {
                        // Hidden and system folders are skipped. A failure on one subfolder is
                        // swallowed so its siblings are still searched.
                        FileAttributes attr = File.GetAttributes(subDir);
                        if ((attr & FileAttributes.Hidden) == FileAttributes.Hidden ||
                            (attr & FileAttributes.System) == FileAttributes.System)
                        {
                            continue;
                        }

                        validFolders.AddRange(SearchFolder(subDir, exeFile, mdfFile, ldfFile, depth + 1));
                    }
                    catch { }
                }
            }
            catch { }

            return validFolders;
        }

        /// <summary>
        /// Creates a new backup_yyyyMMdd folder under basePath and copies into it the listed
        /// top-level files that exist there. It then copies the top-level files of the data
        /// subfolder into a data folder inside the backup. Returns false after a message if a copy
        /// is missing or differs in size, or if any step throws, as File.Copy does on a file
        /// another process holds open.
        /// </summary>
        private bool BackupOldFiles(string basePath, string[] fileNames)
        {
            try
            {
                string today = DateTime.Now.ToString("yyyyMMdd");
                string backupFolderPath = Path.Combine(basePath, $"backup_{today}");

                // Never reuses an earlier backup: if backup_yyyyMMdd and backup_yyyyMMdd_1 exist,
                // count moves on and backup_yyyyMMdd_2 is created.
                int count = 1;
                while (Directory.Exists(backupFolderPath))
                {
                    backupFolderPath = Path.Combine(basePath, $"backup_{today}_{count}");
                    count++;
                }

                Directory.CreateDirectory(backupFolderPath);

                // ⬊ بک‌آپ فایل‌های اصلی در مسیر اصلی
                foreach (string fileName in fileNames)
                {
                    string sourceFile = Path.Combine(basePath, fileName);
                    // Names absent from basePath are new files with nothing to back up, so they
                    // are skipped.
                    if (File.Exists(sourceFile))
                    {
                        string destFile = Path.Combine(backupFolderPath, fileName);
                        File.Copy(sourceFile, destFile, overwrite: true);
                        // Each copy must exist and match the source length before the next file is
                        // handled.
                        if (!File.Exists(destFile) || new FileInfo(destFile).Length != new FileInfo(sourceFile).Length)
                        {
                            MessageBox.Show("خطا در پشتیبان گیری فایل " + fileName + ". ویندوز را ریستارت و مجدد تلاش کنید.");
                            return false;
                        }
                    }
                }

                // ⬊ بک‌آپ کل فولدر data
                string dataFolder = Path.Combine(basePath, "data");
                // Keeping the data folder preserves the database files as they were before the
                // update. If there is no data folder, the backup holds only the listed files.
                if (Directory.Exists(dataFolder))
                {
                    string dataBackupPath = Path.Combine(backupFolderPath, "data");
                    Directory.CreateDirectory(dataBackupPath);

                    // Only files directly inside data are copied, with no size check, and
                    // subfolders of data are not included.
                    foreach (string dataFile in Directory.GetFiles(dataFolder))
                    {
                        string fileName = Path.GetFileName(dataFile);
                        string destPath = Path.Combine(dataBackupPath, fileName);
                        File.Copy(dataFile, destPath, overwrite: true);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطای پشتیبان گیری: " + ex.Message);
                return false;
            }
        }


        private bool ExtractAndCopyFilesTo(string targetPath)
        {
            var programFiles = GetSelectedProgramFileList();
            string resourcePrefix = "mivotec.Resources.";

            // پیدا کردن فایل exe در لیست (فرض: فقط یک فایل exe هست)
            var exeFileName = programFiles.FirstOrDefault(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
            if (exeFileName != null)
            {
                string existingExePath = Path.Combine(targetPath, exeFileName);

                if (File.Exists(existingExePath))
                {
                    // استخراج فایل exe جدید به صورت موقت برای مقایسه
                    string resourceExeName = resourcePrefix + exeFileName;
                    using var exeStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceExeName);
                    if (exeStream == null)
                    {
                        MessageBox.Show("❌ فایل منابع " + exeFileName + " در برنامه وجود ندارد.");
                        return false;
                    }

                    string tempExePath = Path.GetTempFileName();
                    using (var fs = new FileStream(tempExePath, FileMode.Create, FileAccess.Write))
                    {
                        exeStream.CopyTo(fs);
                    }

                    DateTime existingExeDate = File.GetLastWriteTime(existingExePath);
                    DateTime newExeDate = File.GetLastWriteTime(tempExePath);

                    long existingExeSize = new FileInfo(existingExePath).Length;
                    long newExeSize = new FileInfo(tempExePath).Length;

                    // حذف فایل موقت
                    File.Delete(tempExePath);

                    // شرط جدید: قدیمیتر نباشد و حجم قدیمیتر نباشد
                    if (existingExeDate > DateTime.Now.AddDays(-1) && existingExeSize > newExeSize)
                    {
                        MessageBox.Show("این افزایش قدیمی تر از نسخه موجود است. نصب انجام نشد");
                        return false;
                    }
                }
            }

            if (!BackupOldFiles(targetPath, programFiles))
            {
                MessageBox.Show("❌ نسخه پشتیبان اطلاعات گرفته نشد: " + targetPath + ". افزایش قابل نصب نیست.");
                return false;
            }

            // اجرای کپی فایل‌ها پس از پشتیبان‌گیری
            foreach (string fileName in programFiles)
            {
                string resourceName = resourcePrefix + fileName;

                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        MessageBox.Show("❌ Resource '" + fileName + "' not found in assembly.");
                        return false;
                    }

                    string outputFilePath = Path.Combine(targetPath, fileName);

                    using (FileStream fileStream = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write))
                    {
                        stream.CopyTo(fileStream);
                    }
                    if (!File.Exists(outputFilePath))
                    {
                        return false;
                    }

                    long resourceSize = stream.Length;
                    long fileSize = new FileInfo(outputFilePath).Length;

                    if (resourceSize != fileSize)
                    {
                        return false;
                    }
                }
            }
            return true;

        }

        private bool IsRunning()
        {
            if (rbhes.Checked)
                return Process.GetProcessesByName("hes90").Any();
            else if (rbhog.Checked)
                return Process.GetProcessesByName("hog90").Any();
            else // بر اساس پیش فرض
                return Process.GetProcessesByName("bas90").Any();
        }
        private void radioButton1_CheckedChanged(object sender, EventArgs e) { }
        private string[] GetSelectedProgramFileList()
        {
            if (rbbas.Checked)
            {
                // فایل های نصاب جدید که باید نصاب حسابداری بروز بشن
                return new string[]
                {
                    "bas90.exe",
                   "15.png",
                   "asanlan.exe",
                   "quarelio1.dat",
                   "quarelio2.avi",
                   "quarelio90.ico",
                   "brilclubn.exe",
                   "forsend1.exe",
                   "lang.dat",
                   "mali.dat",
                   "parsianlan.exe",
                   "sefsendn.exe",
                   "smsproto.exe",
                   "smssend.exe",
                   "Tiny.ocx",
                   "TTMS_96.mdb",
                   "update.txt",
                   "vahed.txt"
                };
            }
            else if (rbhes.Checked)
            {
                // فایل های نصاب جدید که باید نصاب حساب دار بروز بشن
                return new string[]
                {
                    "hes90.exe",
                    "quarelio1.dat",
                    "quarelio2.avi",
                    "brilhes.ico",
                    "brilclubn.exe",
                    "Tiny.ocx",
                    "toxlsx.zip"

                };
            }
            else if (rbhog.Checked)
            {
                // فایل های نصاب جدید که باید نصاب حسابداری بروز بشن
                return new string[]
                {
                    "hog90.exe",
                    "quarelio2.avi",
                    "brilhog.ico",
                    "brilclubn.exe",
                    "Tiny.ocx",
                   "DSKKAR00.DBF",
                   "DSKWOR00.DBF"
            };
            }
            else // بر اساس پیش فرض
            {
                return Array.Empty<string>();

            }

        }

        private void button1_Click(object sender, EventArgs e)
        {

        }


        /// <summary>
        /// Reruns the drive scan for the newly chosen program, each with its own exe and data file
        /// pair. Install and the program choice stay disabled during the scan. Install is enabled
        /// again only when at least one folder was found.
        /// </summary>
        private async void ProgramRadioChanged(object sender, EventArgs e)
        {
            // Unchecking the previous button fires this too; only the newly checked one gets past
            // this test.
            if (sender is RadioButton rb && rb.Checked)
            {
                btnInstallUpgrade.Enabled = false;
                groupBox1.Enabled = false; // تا پایان جستجو برنامه دیگری انتخاب نشود
                lblStatus.Text = "در حال شناسایی برنامه جدید ...";
                lstPaths.Items.Clear();

                // The defaults are the rbbas names, which hold when neither other button is
                // checked. hes90 uses dore data files instead of data.
                string exeFile = "bas90.exe";
                string dataFile1 = "bas90_data.mdf";
                string dataFile2 = "bas90_data.ldf";

                if (rbhes.Checked)
                {
                    exeFile = "hes90.exe";
                    dataFile1 = "hes90_dore.mdf";
                    dataFile2 = "hes90_dore.ldf";
                }
                else if (rbhog.Checked)
                {
                    exeFile = "hog90.exe";
                    dataFile1 = "hog90_data.mdf";
                    dataFile2 = "hog90_data.ldf";
                }
                var foundFolders = await Task.Run(() =>
                    FindValidInstallationFolders(exeFile, dataFile1, dataFile2));
                groupBox1.Enabled = true;

                foreach (var folder in foundFolders)
                {
                    lstPaths.Items.Add(folder);
                }

                // Select all items by default
                for (int i = 0; i < lstPaths.Items.Count; i++)
                    lstPaths.SetSelected(i, true);

                lblStatus.Text = $"تعداد {foundFolders.Count} مسیر برای برنامه انتخاب\u200Cشده یافت شد.";

                // An empty result leaves install disabled, so after a switch the install handler
                // cannot run on an empty list.
                btnInstallUpgrade.Enabled = lstPaths.Items.Count > 0;

            }

        }

        /// <summary>
        ///  نصب افزایش ها
        /// </summary>
        private async void BtnInstallUpgrade_Click(object sender, EventArgs e)
        {
            // Needs at least one selected path. The flow is download, a per-folder newer check,
            // one confirmation, then a per-folder install, with every failure reported in a
            // message box.
            if (lstPaths.SelectedItems.Count == 0)
            {
                MessageBox.Show("حداقل یک مسیر را باید انتخاب کنید");
                return;
            }

            // The exe name follows the checked program and also names the zip: bas90.exe leads to
            // bas90.zip.
            string exeName = "bas90.exe";
            if (rbhes.Checked)
                exeName = "hes90.exe";
            else if (rbhog.Checked)
                exeName = "hog90.exe";

            // دانلود فایل افزایش
            string downloadedZipPath = await DownloadZipUpdateAsync(Path.GetFileNameWithoutExtension(exeName));
            // DownloadZipUpdateAsync has already shown its own message when it returns null; this
            // adds a general one.
            if (downloadedZipPath == null)
            {
                MessageBox.Show("❌ دانلود فایل افزایش با خطا مواجه شد.");
                return;
            }

            // بررسی اینکه فایل دانلود شده      جدیدتر باشد باشد

            var selectedFolders = lstPaths.SelectedItems.Cast<object>().Select(f => f.ToString())
                .Where(selectedFolder => IsDownloadedFileNewer(downloadedZipPath, Path.Combine(selectedFolder, exeName), exeName)).ToList();
            // Only folders whose installed exe is missing or older than the one in the zip are
            // kept. Each check empties and refills extractFolder, so after this query its content
            // is whatever the last check left there, and InstallFromZip copies from that.
            if (selectedFolders.Count == 0)
            {
                // نیازی به نصب نبیست
                MessageBox.Show("هیچ افزایش جدیدی نسبت به نسخه نصب\u200C شده یافت نشد.");
                return;
            }

            // نیاز به نصب جدید است


            DateTime fileDate = File.GetLastWriteTime(downloadedZipPath);
            PersianCalendar pc = new PersianCalendar();
            // PersianCalendar gives the solar year, month and day, padded to four, two and two
            // digits with slashes between.
            string persianDate = $"{pc.GetYear(fileDate):0000}/{pc.GetMonth(fileDate):00}/{pc.GetDayOfMonth(fileDate):00}";

            // نمایش فرم تأید با نمایش تاریخ فارسی
            var result = FrmYesNo.Show(
                $"نسخه جدیدی از نرم\u200Cافزار یافت شد.\nتاریخ فایل جدید: {persianDate}\nآیا مایل به نصب آن هستید؟",
                "تأیید نصب"
            );

            // Anything other than Yes cancels before any folder is touched.
            if (result != DialogResult.Yes)
            {
                return; // کاربر نصب را تأیید نکرده
            }

            int successCount = 0;

            // Each folder is installed on its own. A false result or an exception is reported and
            // the loop moves on to the next folder.
            foreach (var folder in selectedFolders)
            {
                try
                {
                    bool success = InstallFromZip(downloadedZipPath, folder, exeName);
                    if (success) successCount++;
                    else
                        MessageBox.Show($"❌ نصب در مسیر زیر انجام نشد: {folder}" + " ویندوز را خاموش روشن و دوباره سعی نمایید");
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"❌ خطا در نصب در مسیر {folder}:\n{ex.Message}" + " ویندوز را خاموش روشن و دوباره سعی نمایید");
                }
            }

            // حذف فولدر موقت
            try { Directory.Delete(extractFolder, recursive: true); } catch { }

            // No summary appears when every folder failed; each failure was already shown inside
            // the loop.
            if (successCount > 0)
            {
                MessageBox.Show($"✅ افزایش با موفقیت در {successCount} مسیر نصب شد." + Environment.NewLine + "این برنامه را ببندید و برنامه برلیان را اجرا نمایید", "انجام شد", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }



        /// <summary>
        /// Picks a server again instead of reusing the one found at load, then downloads
        /// programType.zip into a fixed temp file, overwriting any earlier download. Returns the
        /// local path or null, and every null return has already shown a message box. Once the
        /// blink timer starts, every exit stops it and makes the label visible again.
        /// </summary>
        private async Task<string?> DownloadZipUpdateAsync(string programType)
        {
            try
            {
                string? availableServer = await GetAvailableServerAsync();
                if (string.IsNullOrEmpty(availableServer))
                {
                    MessageBox.Show("❌ هیچ سروری در دسترس نیست. لطفاً اتصال اینترنت یا سرورها را بررسی کنید.");
                    return null;
                }

                lblStatus.Font = new Font(lblStatus.Font, FontStyle.Bold);
                lblStatus.ForeColor = Color.Red;
                lblStatus.Text = "در حال دانلود فایل\u200Cهای مورد نیاز ... لطفاً منتظر بمانید";

                timerBlink.Start();

                // A new Guid in the query makes each URL unique, so caches between here and the
                // server cannot return an older zip.
                string url = $"{availableServer}/download/{programType}.zip?nocache={Guid.NewGuid()}";

                string localZipPath = Path.Combine(Path.GetTempPath(), programType + "_update.zip");

                // No timeout is set on this client, so the default HttpClient timeout applies
                // rather than the short probing limits.
                using (var client = new HttpClient())
                using (var response = await client.GetAsync(url))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        timerBlink.Stop();
                        lblStatus.Visible = true;
                        MessageBox.Show($"❌ فایل به\u200Cروزرسانی {programType} در دسترس نیست.");
                        return null;
                    }

                    // The FileStream is closed before the path is returned, so the caller reads a
                    // complete file.
                    using var fs = new FileStream(localZipPath, FileMode.Create);
                    await response.Content.CopyToAsync(fs);
                }
                timerBlink.Stop();
                lblStatus.Visible = true;
                return localZipPath;
            }
            catch (Exception ex)
            {
                timerBlink.Stop();
                lblStatus.Visible = true;
                MessageBox.Show("خطا در دانلود فایل: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Decides per folder whether to install. It returns true when the folder has no installed
        /// exe. Otherwise it extracts the whole zip and returns true only if the exe inside is
        /// newer by last-write time. A missing exe in the zip, an equal or older time, or any
        /// exception gives false. extractFolder is emptied first because ZipFile.ExtractToDirectory
        /// throws when a file it would write already exists.
        /// </summary>
        private bool IsDownloadedFileNewer(string downloadedZipPath, string existingExePath, string exeNameInZip)
        {
            try
            {
                // آماده سازی فولدر استخراج موقت
                if (Directory.Exists(extractFolder))
                {
                    try { Directory.Delete(extractFolder, true); } catch { }
                }
                Directory.CreateDirectory(extractFolder);

                // This returns before extraction, so in this case extractFolder is left empty.
                if (!File.Exists(existingExePath))
                {
                    // نسخه قدیمی وجود ندارد، نصب جدید باید انجام بشه
                    return true;
                }


                // استخراج فایل فشرده اینترنتی
                ZipFile.ExtractToDirectory(downloadedZipPath, extractFolder);

                // مسیر فایل exe داخل فولدر استخراج شده
                string newExePath = Path.Combine(extractFolder, exeNameInZip);
                if (!File.Exists(newExePath))
                {
                    return false; // فایل داخل زیپ وجود ندارد
                }

                // ZipFile extraction sets each file's last-write time from its zip entry, so this
                // is the time stored in the archive, not the extraction time.
                DateTime newFileTime = File.GetLastWriteTime(newExePath);
                DateTime existingFileTime = File.GetLastWriteTime(existingExePath);


                return newFileTime > existingFileTime;
            }
            catch
            {
                return false;
            }
        }





        /// <summary>
        /// Installs whatever sits at the top level of extractFolder into targetFolder. The same
        /// names in targetFolder are backed up first, then each is overwritten with the extracted
        /// copy. Returns false after a message on a failed backup, a missing or wrong-sized copy,
        /// or any exception. Files copied before a failure stay in place, and the backup folder
        /// holds their previous versions.
        /// </summary>
        private bool InstallFromZip(string zipPath, string targetFolder, string exeName)
        {
            try
            {
                // فهرست فایل‌هایی که باید بکاپ بگیریم
                string[] filesToBackup = Directory.GetFiles(extractFolder, "*", SearchOption.TopDirectoryOnly)
                                                  .Select(f => Path.GetFileName(f))
                                                  .ToArray();

                // پشتیبان‌گیری فایل‌ها
                if (!BackupOldFiles(targetFolder, filesToBackup))
                {
                    MessageBox.Show("❌ پشتیبان\u200Cگیری از فایل\u200Cها انجام نشد: " + targetFolder);
                    return false;
                }

                // کپی فایل‌های استخراج‌شده به فولدر مقصد
                foreach (string fileName in filesToBackup)
                {
                    string sourceFile = Path.Combine(extractFolder, fileName);
                    string destinationFile = Path.Combine(targetFolder, fileName);

                    File.Copy(sourceFile, destinationFile, overwrite: true);

                    // Equal length is the only check made on each copied file.
                    if (!File.Exists(destinationFile) || new FileInfo(destinationFile).Length != new FileInfo(sourceFile).Length)
                    {
                        MessageBox.Show("❌ خطا در کپی فایل " + fileName);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("❌ خطا در نصب از فایل زیپ: " + ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Disposes the designer components and the form first, then the font collection, and only
        /// then frees the font memory, which the collection uses until it is disposed. Zeroing
        /// fontPtr makes a later free a no-op, since FreeCoTaskMem ignores IntPtr.Zero.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
            _fonts.Dispose();
            Marshal.FreeCoTaskMem(fontPtr);
            fontPtr = IntPtr.Zero;
        }



        /// <summary>
        /// Container for non-control components such as timerBlink; it is created in
        /// InitializeComponent and disposed in Dispose.
        /// </summary>
        private IContainer components = null;
        /// <summary>
        /// Multi-select list of found install folders. Items are path strings, read back with
        /// ToString when installing.
        /// </summary>
        private ListBox lstPaths;
        /// <summary>
        /// Starts the install flow in BtnInstallUpgrade_Click. ProgramRadioChanged disables it
        /// while scanning.
        /// </summary>
        private Button btnInstallUpgrade;
        /// <summary>
        /// Written directly on the UI thread and from the scan thread only through Invoke. The
        /// blink timer toggles its visibility.
        /// </summary>
        private Label lblStatus;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            lstPaths = new ListBox();
            btnInstallUpgrade = new Button();
            lblStatus = new Label();
            groupBox1 = new GroupBox();
            rbhog = new RadioButton();
            rbhes = new RadioButton();
            rbbas = new RadioButton();
            textBox1 = new TextBox();
            timerBlink = new System.Windows.Forms.Timer(components);
            groupBox1.SuspendLayout();
            SuspendLayout();
            // 
            // lstPaths
            // 
            lstPaths.FormattingEnabled = true;
            lstPaths.ItemHeight = 21;
            lstPaths.Location = new Point(399, 203);
            lstPaths.Name = "lstPaths";
            lstPaths.RightToLeft = RightToLeft.No;
            lstPaths.SelectionMode = SelectionMode.MultiExtended;
            lstPaths.Size = new Size(790, 424);
            lstPaths.TabIndex = 0;
            // 
            // btnInstallUpgrade
            // 
            btnInstallUpgrade.Font = new Font("Vazir", 9.792F, FontStyle.Bold, GraphicsUnit.Point);
            btnInstallUpgrade.ForeColor = Color.Green;
            btnInstallUpgrade.Location = new Point(6, 549);
            btnInstallUpgrade.Name = "btnInstallUpgrade";
            btnInstallUpgrade.Size = new Size(387, 75);
            btnInstallUpgrade.TabIndex = 1;
            btnInstallUpgrade.Text = "نصب آخرین افزایش روی مسیرهای انتخاب شده";
            btnInstallUpgrade.UseVisualStyleBackColor = true;
            // 
            // lblStatus
            // 
            lblStatus.Font = new Font("Vazir", 9.792F, FontStyle.Regular, GraphicsUnit.Point);
            lblStatus.Location = new Point(12, 627);
            lblStatus.Name = "lblStatus";
            lblStatus.RightToLeft = RightToLeft.No;
            lblStatus.Size = new Size(1171, 32);
            lblStatus.TabIndex = 2;
            lblStatus.TextAlign = ContentAlignment.TopCenter;
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(rbhog);
            groupBox1.Controls.Add(rbhes);
            groupBox1.Controls.Add(rbbas);
            groupBox1.Location = new Point(6, 203);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(387, 167);
            groupBox1.TabIndex = 3;
            groupBox1.TabStop = false;
            // 
            // rbhog
            // 
            rbhog.AutoSize = true;
            rbhog.Font = new Font("Vazir", 9.792F, FontStyle.Regular, GraphicsUnit.Point);
            rbhog.ImageAlign = ContentAlignment.TopRight;
            rbhog.Location = new Point(100, 98);
            rbhog.Name = "rbhog";
            rbhog.Size = new Size(200, 29);
            rbhog.TabIndex = 2;
            rbhog.Text = "برلیان ویژه حقوق دستمزد";
            rbhog.UseVisualStyleBackColor = true;
            // 
            // rbhes
            // 
            rbhes.AutoSize = true;
            rbhes.Font = new Font("Vazir", 9.792F, FontStyle.Regular, GraphicsUnit.Point);
            rbhes.Location = new Point(126, 63);
            rbhes.Name = "rbhes";
            rbhes.Size = new Size(174, 29);
            rbhes.TabIndex = 1;
            rbhes.Text = "برلیان ویژه حسابداران";
            rbhes.UseVisualStyleBackColor = true;
            // 
            // rbbas
            // 
            rbbas.AutoSize = true;
            rbbas.Checked = true;
            rbbas.Font = new Font("Vazir", 9.792F, FontStyle.Regular, GraphicsUnit.Point);
            rbbas.Location = new Point(108, 28);
            rbbas.Name = "rbbas";
            rbbas.Size = new Size(192, 29);
            rbbas.TabIndex = 0;
            rbbas.TabStop = true;
            rbbas.Text = "سیستم حسابداری برلیان";
            rbbas.UseVisualStyleBackColor = true;
            // 
            // textBox1
            // 
            textBox1.BackColor = Color.White;
            textBox1.Font = new Font("Vazir", 12.096F, FontStyle.Regular, GraphicsUnit.Point);
            textBox1.ForeColor = Color.Navy;
            textBox1.Location = new Point(0, 12);
            textBox1.Multiline = true;
            textBox1.Name = "textBox1";
            textBox1.Size = new Size(1189, 185);
            textBox1.TabIndex = 4;
            textBox1.TextAlign = HorizontalAlignment.Center;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(9F, 21F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1195, 668);
            Controls.Add(textBox1);
            Controls.Add(groupBox1);
            Controls.Add(lblStatus);
            Controls.Add(btnInstallUpgrade);
            Controls.Add(lstPaths);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            Name = "MainForm";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "نصب آخرین افزایش نرم افزارهای برلیان ";
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private TextBox textBox1;
        /// <summary>
        /// Holds the three program radio buttons. Disabling it blocks a program change while a scan
        /// runs.
        /// </summary>
        private GroupBox groupBox1;
        private RadioButton rbhog;
        private RadioButton rbhes;
        /// <summary>
        /// Checked by default in InitializeComponent, so the first scan in MainForm_Load looks for
        /// bas90 files.
        /// </summary>
        private RadioButton rbbas;
        /// <summary>
        /// A Forms timer, so Tick runs on the UI thread and may touch lblStatus directly. It is
        /// started and stopped around network waits.
        /// </summary>
        private System.Windows.Forms.Timer timerBlink;
        /// <summary>
        /// Holds the P/Invoke declaration used to check for the C runtime at load.
        /// </summary>
        internal static class NativeMethods
        {
            /// <summary>
            /// LoadLibrary returns IntPtr.Zero when the DLL or one of its dependencies cannot be
            /// loaded. SetLastError keeps the error code available to Marshal.GetLastWin32Error.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern IntPtr LoadLibrary(string lpFileName);
        }
    }
}
