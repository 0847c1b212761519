/*
 * Stand-in for CorelDRAW, the host program, which does not exist here. Its file version is 20, and
 * its main window, once shown, starts the RalvoVelCDR.exe given as its argument with --parent and
 * --host as the docker does (no --dock: a native child window needs Win32), sharing its standard
 * input and output. Closing it leaves the panel to close by itself. It offers no automation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace CorelDRAW {
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            if (args.Length < 1) { Console.Error.WriteLine("usage: CorelDRAW.exe <path of RalvoVelCDR.exe>"); return; }
            Form main = new Form { Text = "CorelDRAW (stand-in)", Width = 640, Height = 400 };
            main.Shown += (s, e) => {
                string self = Assembly.GetEntryAssembly().Location;
                ProcessStartInfo psi = new ProcessStartInfo(Path.GetFullPath(args[0]), "--parent " + Process.GetCurrentProcess().Id + " --host \"" + self + "\"") { UseShellExecute = false };
                Process.Start(psi);
            };
            Application.Run(main);
        }
    }
}
