/*
 * Builds a fixed-size prompt dialog with a label, a prefilled text box and OK and cancel buttons.
 * InputText is set only when OK is clicked; cancelling or closing leaves it null. Setting
 * DialogResult closes a form shown with ShowDialog, so callers check the returned result before
 * they read InputText.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SmartLabelManager
{
    public class SimpleInputForm : Form
    {
        private TextBox txtInput;

        public string InputText { get; private set; }

        public SimpleInputForm(string prompt, string title, string defaultText)
        {
            this.Text = title;
            this.ClientSize = new Size(350, 120);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            Label lblPrompt = new Label { Text = prompt, Location = new Point(10, 10), AutoSize = true };
            txtInput = new TextBox { Text = defaultText, Location = new Point(10, 30), Width = 315 };
            Button btnOk = new Button { Text = "确定", Location = new Point(170, 60), Width = 70, Height = 25 };
            // The text is copied before DialogResult is set, so it is in place by the time
            // ShowDialog returns.
            btnOk.Click += (s, e) => { InputText = txtInput.Text; this.DialogResult = DialogResult.OK; };
            Button btnCancel = new Button { Text = "取消", Location = new Point(250, 60), Width = 70, Height = 25 };
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; };

            this.Controls.Add(lblPrompt);
            this.Controls.Add(txtInput);
            this.Controls.Add(btnOk);
            this.Controls.Add(btnCancel);
        }
    }
}
