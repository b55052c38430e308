using System;
using System.IO;
using System.Windows.Forms;

namespace MineFen
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Config cfg;
            try
            {
                cfg = Config.Load(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "game_client.ini"));
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法读取 game_client.ini：" + ex.Message, "启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            MainForm.EnsureShortcut(cfg);
            MainForm form = new MainForm(cfg);
            form.StartUpdateCheck();
            Application.Run(form);
        }
    }
}
