/*
 * Hosts a companion panel inside a WPF docking surface: the user control's content is an HwndHost
 * that, when WPF builds it, creates a native child window and starts a companion executable from
 * this assembly's folder. The companion receives the current process id, its executable path and
 * the child window handle as command-line arguments. Launch failures are reported in a message
 * box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using SysMessageBox = System.Windows.MessageBox;

namespace RalvoVel.Cdr
{
    public class DockerUI : UserControl
    {
        /// <summary>
        /// Setting a PanelHost as Content makes WPF call BuildWindowCore once the control is placed
        /// under a parent window.
        /// </summary>
        public DockerUI(object app)
        {
            Content = new PanelHost();
        }
    }

    // Creates the dock's HWND and launches the child process.
    internal sealed class PanelHost : System.Windows.Interop.HwndHost
    {
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int WS_CLIPCHILDREN = 0x02000000;
        private const int WS_CLIPSIBLINGS = 0x04000000;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowExW(int ex, string cls, string name, int style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr window);

        protected override HandleRef BuildWindowCore(HandleRef parent)
        {
            // A plain "static" child window, 340 by 640 at the origin; its handle is what the
            // companion is given as --dock.
            IntPtr hwnd = CreateWindowExW(0, "static", "", WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | WS_CLIPSIBLINGS, 0, 0, 340, 640, parent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

            try
            {
                Process host = Process.GetCurrentProcess();
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string panel = Path.Combine(dir, "RalvoVelCDR.exe");
                if (File.Exists(panel))
                {
                    // With process id 1234 the arguments read --parent 1234 --host "<path>" --dock
                    // <handle>; quoting keeps spaces in the host path intact.
                    ProcessStartInfo psi = new ProcessStartInfo(
                        panel,
                        "--parent " + host.Id + " --host \"" + host.MainModule.FileName + "\" --dock " + hwnd.ToInt64());
                    psi.UseShellExecute = false;
                    psi.WorkingDirectory = Path.GetDirectoryName(panel);
                    Process.Start(psi).Dispose();
                }
                else
                {
                    SysMessageBox.Show("字迹安装不完整：找不到 RalvoVelCDR.exe。请重新安装。", "字迹");
                }
                host.Dispose();
            }
            catch (Exception ex)
            {
                SysMessageBox.Show("字迹面板无法启动：" + ex.Message, "字迹");
            }
            return new HandleRef(this, hwnd);
        }

        protected override void DestroyWindowCore(HandleRef window)
        {
            // This closes only the native window; nothing in this code stops the started companion
            // process.
            DestroyWindow(window.Handle);
        }
    }
}
