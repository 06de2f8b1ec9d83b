/*
 * Builds a modal right-to-left confirmation dialog entirely in code, with a message label docked
 * above a Yes and a No button, and returns whichever answer closed it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace mivotec
{
    public class FrmYesNo : Form
    {
        // دیالوگ فارسی بله / خیر
        public static DialogResult Show(string message, string title)
        {
            // The using block disposes the dialog after ShowDialog returns; the result is already
            // taken by then, so callers get it even though the form is gone.
            using (FrmYesNo prompt = new FrmYesNo())
            {
                prompt.Text = title;
                prompt.StartPosition = FormStartPosition.CenterParent;
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                prompt.MinimizeBox = false;
                prompt.MaximizeBox = false;
                // RightToLeftLayout mirrors the form only when RightToLeft is also Yes, so both
                // are set.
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

                // Buttons sit at fixed positions below the 90-high label: Yes spans 100 to 200 and
                // No 230 to 330 across the 440-wide form.
                Button btnYes = new Button
                {
                    Text = "بله",
                    DialogResult = DialogResult.Yes,
                    Width = 100,
                    Height = 35,
                    Left = 100,
                    Top = 110
                };

                Button btnNo = new Button
                {
                    Text = "خیر",
                    DialogResult = DialogResult.No,
                    Width = 100,
                    Height = 35,
                    Left = 230,
                    Top = 110
                };

                prompt.Controls.Add(lblMessage);
                prompt.Controls.Add(btnYes);
                prompt.Controls.Add(btnNo);

                // Enter triggers Yes and Escape triggers No; because each button carries a
                // DialogResult, a click sets the form's result and ends the modal loop.
                prompt.AcceptButton = btnYes;
                prompt.CancelButton = btnNo;

                return prompt.ShowDialog();
            }
        }
    }
}
