/*
 * Runs the client only once per session: a named local mutex makes any second launch show a
 * message and exit, otherwise RemoteForm runs, told whether --minimized was passed.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace WeCodexRemote {
    internal static class Program {
        [STAThread]
        private static void Main(string[] args) {
            bool createdNew;
            // The using block holds the mutex until Application.Run returns, so the name stays
            // taken while the form is open.
            using (Mutex mutex = new Mutex(true, "Local\\WeCodexRemoteClient", out createdNew)) {
                if (!createdNew) {
                    MessageBox.Show("客户端已在运行。请从任务栏右下角的托盘图标打开。", "WeCodex Remote");
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new RemoteForm(Array.IndexOf(args, "--minimized") >= 0));
            }
        }
    }
}
