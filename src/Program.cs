/*
 * Entry point: it enables visual styles, then requires activation before the main window opens.
 * When the software is not activated, it shows the machine code, asks for a license code, saves
 * the trimmed input and checks again. Cancelling or entering an invalid code exits without
 * starting MainForm.
 */
using System;
using System.Windows.Forms;

namespace SmartLabelManager
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 授权检查：未激活时输入授权码，无效则退出
            if (!LicenseHelper.IsActivated())
            {
                string hw = LicenseHelper.FormatHardwareCode(LicenseHelper.GetHardwareCode());
                using (var dlg = new SimpleInputForm("机器码: " + hw, "软件激活 - 请输入授权码", ""))
                {
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    LicenseHelper.SaveActivation((dlg.InputText ?? "").Trim());
                }
                if (!LicenseHelper.IsActivated())
                {
                    MessageBox.Show("授权码无效", "软件激活", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            Application.Run(new MainForm());
        }
    }
}
