/*
 * The start of RalvoVelCDR.exe: reads the arguments the docker passes, builds the panel and runs
 * it, floating or as a child of the docker's window. Home is the per-user data folder and Log
 * appends to a log file in it from any thread.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace RalvoVel {
    internal static class Program {
        static readonly object logLock = new object();

        /// <summary>
        /// Arguments as DockerUI writes them: --parent &lt;pid&gt; --host "&lt;path&gt;" --dock
        /// &lt;handle&gt;; a missing or zero --dock means a floating panel.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            int parent = 0;
            string host = null;
            long dock = 0;
            for (int i = 0; i + 1 < args.Length; i++) {
                if (args[i] == "--parent") parent = int.Parse(args[++i]);
                else if (args[i] == "--host") host = args[++i];
                else if (args[i] == "--dock") dock = long.Parse(args[++i]);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Log("start parent=" + parent + " host=" + host + " dock=" + dock);
            Panel panel;
            try {
                panel = new Panel(Path.GetDirectoryName(Application.ExecutablePath), host, parent, new IntPtr(dock));
            } catch (Exception e) {
                Log("start-error " + e.Message);
                MessageBox.Show(e.Message, "字迹");
                return;
            }
            if (!panel.Docked) { Application.Run(panel); return; }
            // A docked panel is never shown as a top-level form: creating its handle starts it,
            // and the panel ends this loop itself.
            IntPtr created = panel.Handle;
            Application.Run();
        }

        public static string Home {
            get {
                string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalvoVel");
                Directory.CreateDirectory(home);
                return home;
            }
        }

        public static void Log(string line) {
            try {
                lock (logLock) File.AppendAllText(Path.Combine(Home, "RalvoVelCDR.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + Environment.NewLine);
            } catch (Exception) { }
        }
    }
}
