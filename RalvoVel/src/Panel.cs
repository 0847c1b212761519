/*
 * Hosts a local web page in a form that either floats or is embedded as a child of an editor
 * window, and answers the page's requests. The page posts JSON messages carrying an id, a method
 * name and arguments; Receive routes them through HandleRequest to file, dialog, clipboard,
 * licence or editor-command code and posts back a reply carrying the same id. Three UI timers run
 * beside this: one closes the panel when the parent process exits, one keeps the docked form sized
 * to its container, and one polls the screen colour and the document key so the page can be told
 * of theme and document changes. The closing flag, set once the form closes, stops any further
 * posts to a disposed browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalvoVel {
    internal sealed class Panel : Form {
        readonly WebView2 web = new WebView2();
        readonly string resources;
        readonly int parent;
        readonly CdrHost host;
        readonly License license;
        /// <summary>
        /// Checks every 1.5 seconds whether the parent process still exists.
        /// </summary>
        readonly System.Windows.Forms.Timer lifetime = new System.Windows.Forms.Timer { Interval = 1500 };
        /// <summary>
        /// Drives Watch every 1.2 seconds once Initialize has navigated the page.
        /// </summary>
        readonly System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer { Interval = 1200 };
        /// <summary>
        /// Only wired up when docked; every 250 ms it keeps this form filling the container's
        /// client area.
        /// </summary>
        readonly System.Windows.Forms.Timer follow = new System.Windows.Forms.Timer { Interval = 250 };
        bool closing;
        bool dev;
        IntPtr dock;
        const long WS_CHILD = 0x40000000, WS_POPUP = 0x80000000, WS_CLIPCHILDREN = 0x02000000, WS_CLIPSIBLINGS = 0x04000000;
        const long WS_CAPTION = 0x00C00000, WS_THICKFRAME = 0x00040000;
        bool started;
        string lastSize;
        string lastDoc;

        public Panel(string resources, string hostPath, int parentPid, IntPtr dockWindow) {
            this.resources = resources;
            parent = parentPid;
            // A handle that no longer names a live window is treated as standalone, so every later
            // dock check sees zero.
            dock = dockWindow != IntPtr.Zero && IsWindow(dockWindow) ? dockWindow : IntPtr.Zero;
            // A marker file named DEV in the resource folder turns on developer tools and context
            // menus; in that mode the licence server address may also come from a second file, and
            // a read failure leaves it null.
            dev = File.Exists(Path.Combine(resources, "DEV"));
            string server = null;
            if (dev) {
                try { server = File.ReadAllText(Path.Combine(resources, "DEV-SERVER")).Trim(); } catch (Exception) { }
            }
            license = new License(server);
            host = new CdrHost(hostPath, parent);
            Text = "字迹 · CorelDRAW 版";
            ClientSize = new Size(340, 720);
            MinimumSize = new Size(280, 420);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            web.Dock = DockStyle.Fill;
            Controls.Add(web);
            // Standalone start only; a docked panel starts from OnHandleCreated instead, because
            // it is never shown as a top-level form.
            Shown += async (s, e) => {
                if (dock != IntPtr.Zero) return;
                try {
                    await Initialize();
                } catch (Exception ex) {
                    MessageBox.Show("面板无法启动：" + ex.Message + "\n请安装 Microsoft Edge WebView2 Runtime。", "字迹");
                    Close();
                }
            };
            lifetime.Tick += (s, e) => {
                bool gone;
                // GetProcessById throws ArgumentException when no process has that id, which
                // counts the same as an exited parent.
                try { using (Process p = Process.GetProcessById(parent)) gone = p.HasExited; }
                catch (ArgumentException) { gone = true; }
                if (gone) { Program.Log("coreldraw-exited"); Quit(); }
            };
            lifetime.Start();
            watch.Tick += async (s, e) => await Watch();
            if (dock != IntPtr.Zero) {
                TopLevel = false;
                FormBorderStyle = FormBorderStyle.None;
                MinimumSize = Size.Empty;
                Location = Point.Empty;
                follow.Tick += (s, e) => Follow();
            }
            // Stops the timers before disposing the browser so no tick can touch it afterwards; a
            // docked panel also ends this thread's message loop.
            FormClosed += (s, e) => {
                closing = true;
                lifetime.Stop(); follow.Stop(); watch.Stop();
                try { web.Dispose(); } catch (Exception) { }
                if (dock != IntPtr.Zero) Application.ExitThread();
            };
        }

        public bool Docked { get { return dock != IntPtr.Zero; } }

        void Quit() {
            try { Close(); }
            catch (Exception e) { Program.Log("quit " + e.GetType().Name); }
            // Close alone does not end the loop of a docked panel, so the message loop is ended
            // here even if Close threw.
            if (dock != IntPtr.Zero) Application.ExitThread();
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                if (dock != IntPtr.Zero) {
                    cp.Parent = dock;
                    // Turns the docked form into a plain child window of the container: child and
                    // clipping styles are added, and the popup, caption and resizable frame are
                    // removed so nothing is drawn around the page.
                    cp.Style = (int)((cp.Style | WS_CHILD | WS_CLIPCHILDREN | WS_CLIPSIBLINGS) & ~(WS_POPUP | WS_CAPTION | WS_THICKFRAME));
                    // Two extended style bits are also cleared for the docked case.
                    cp.ExStyle &= ~(0x00040000 | 0x00000080);
                }
                return cp;
            }
        }
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // The handle can be created more than once, so the started flag makes the docked
            // start-up run only once.
            if (dock == IntPtr.Zero || started) return;
            started = true;
            Follow();
            follow.Start();
            // Initialize is posted rather than awaited here so it runs after handle creation
            // finishes; failures are logged and shown, but unlike the standalone path the panel is
            // not closed.
            BeginInvoke(new Action(async () => {
                try { await Initialize(); Program.Log("webview-ready"); }
                catch (Exception ex) { Program.Log("webview-error " + ex); MessageBox.Show("面板无法启动：" + ex.Message + "\n请安装 Microsoft Edge WebView2 Runtime。", "字迹"); }
            }));
        }

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr window, out RECT rect);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window, out RECT rect);
        [DllImport("user32.dll")] static extern bool MoveWindow(IntPtr window, int x, int y, int width, int height, bool repaint);
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr window);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr window, IntPtr dc);
        [DllImport("gdi32.dll")] static extern uint GetPixel(IntPtr dc, int x, int y);

        sealed class WindowOwner : IWin32Window {
            public WindowOwner(IntPtr h) { Handle = h; }
            public IntPtr Handle { get; private set; }
        }

        /// <summary>
        /// Gives dialogs the editor's main window as owner so they open above it; if the process or
        /// its main window can't be found, this form is the owner.
        /// </summary>
        IWin32Window TopLevelOwner() {
            try {
                using (Process p = Process.GetProcessById(parent)) {
                    if (p.MainWindowHandle != IntPtr.Zero) return new WindowOwner(p.MainWindowHandle);
                }
            } catch (Exception) { }
            return this;
        }

        void Follow() {
            if (dock == IntPtr.Zero) return;
            // A container window that has been destroyed ends the panel through Quit.
            if (!IsWindow(dock)) { Program.Log("container-gone"); Quit(); return; }
            RECT rc;
            if (!GetClientRect(dock, out rc)) return;
            int width = rc.Right - rc.Left, height = rc.Bottom - rc.Top;
            string size = width + "x" + height;
            if (size != lastSize) { lastSize = size; Program.Log("container " + size); }
            // Moves only on a real size and only when position or size differ, so the 250 ms tick
            // does no work while nothing changes.
            if (width > 0 && height > 0 && (Left != 0 || Top != 0 || Width != width || Height != height)) {
                MoveWindow(Handle, 0, 0, width, height, true);
            }
            // A docked form starts hidden and becomes visible on the first Follow.
            if (!Visible) Visible = true;
        }

        async Task Initialize() {
            // Must be set before the environment is created, so the WebView2 loader is taken from
            // the resource folder.
            CoreWebView2Environment.SetLoaderDllFolderPath(resources);
            // The browser data folder is keyed by the parent process id, so panels for different
            // editor processes get separate folders.
            string data = Path.Combine(Program.Home, "WebView2", parent.ToString());
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, data, null);
            await web.EnsureCoreWebView2Async(env);
            CoreWebView2 core = web.CoreWebView2;
            // Serves the resource folder under a virtual https host; every navigation and resource
            // check below compares against that host.
            core.SetVirtualHostNameToFolderMapping("ralvovel.local", resources, CoreWebView2HostResourceAccessKind.DenyCors);
            core.Settings.AreDevToolsEnabled = dev;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = dev;
            core.Settings.IsZoomControlEnabled = false;
            core.NavigationStarting += (s, e) => {
                Uri target;
                // Cancels every navigation that is not https to the virtual host, so the page can
                // never leave its own content.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target) || target.Scheme != "https" || target.Host != "ralvovel.local") {
                    e.Cancel = true;
                }
            };
            // Marking new-window requests handled with no new window given means popups simply do
            // not open.
            core.NewWindowRequested += (s, e) => { e.Handled = true; };
            core.PermissionRequested += (s, e) => { e.State = CoreWebView2PermissionState.Deny; };
            // The wildcard filter sends every request through the handler below; anything not from
            // the virtual host, a data URI or a blob of the local origin gets an empty 403
            // response.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (s, e) => {
                Uri u;
                bool ours = Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out u) && u.Scheme == "https" && u.Host == "ralvovel.local";
                if (ours) return;
                if (e.Request.Uri.StartsWith("data:") || e.Request.Uri.StartsWith("blob:https://ralvovel.local/")) return;
                e.Response = env.CreateWebResourceResponse(new MemoryStream(), 403, "Blocked", "");
            };
            core.WebMessageReceived += async (s, e) => {
                // Messages from any other origin are dropped without a reply.
                if (!e.Source.StartsWith("https://ralvovel.local/", StringComparison.Ordinal)) return;
                string raw;
                try { raw = e.WebMessageAsJson; } catch (Exception) { return; }
                await Receive(raw);
            };
            core.Navigate("https://ralvovel.local/web/index.html");
            // Theme and document polling start only after the browser exists, since Watch posts
            // events to it.
            watch.Start();
        }

        /// <summary>
        /// Callable from any thread: the value is encoded on the caller's thread, then the call is
        /// re-run on the UI thread, where closing is checked again because the form may have closed
        /// in between.
        /// </summary>
        void Post(object value) {
            if (closing || IsDisposed) return;
            string raw = Json.Encode(value);
            if (InvokeRequired) { BeginInvoke(new Action(() => Post(value))); return; }
            try { if (!closing) web.CoreWebView2.PostWebMessageAsJson(raw); }
            catch (Exception e) { Program.Log("post " + e.Message); }
        }

        void Event(string name) { Post(new Dictionary<string, object> { { "event", name } }); }

        uint lastColor;
        /// <summary>
        /// Stays -1 until the page first asks for the theme, and Watch raises no theme event before
        /// then.
        /// </summary>
        int reportedTheme = -1;

        int ReportTheme() {
            reportedTheme = ThemeNo();
            Program.Log("theme " + reportedTheme + " color=" + lastColor.ToString("X6"));
            return reportedTheme;
        }
        int themeSeen = -1, themeStreak;
        bool watching;

        /// <summary>
        /// The timer fires even while an earlier await is pending, so the watching flag skips
        /// overlapping runs; all errors are swallowed so one failed poll stops nothing.
        /// </summary>
        async Task Watch() {
            if (watching || closing) return;
            watching = true;
            try {
                int no = Sample();
                // A failed sample reuses the last reading, which lengthens the current streak
                // instead of breaking it.
                if (no == 0) no = themeSeen;
                if (no == themeSeen) themeStreak++; else { themeSeen = no; themeStreak = 1; }
                // A new theme is reported only after two readings in a row agree; for example with
                // 2 reported, readings 3 then 3 give a streak of 2 and one themeChanged event,
                // while a single 3 between 2s does nothing.
                if (reportedTheme > 0 && no > 0 && themeStreak >= 2 && no != reportedTheme) {
                    Program.Log("theme-changed " + reportedTheme + "→" + no + " color=" + lastColor.ToString("X6"));
                    reportedTheme = no;
                    Event("themeChanged");
                }
                // While the host is in trial mode the document key is not polled, so no document
                // events are raised.
                if (host.TrialOn) return;
                string key = (await host.Execute("docKey", new Dictionary<string, object>()) as string) ?? "";
                if (lastDoc != null && key != lastDoc) {
                    // Compares only the first two '|'-separated fields: a|b|5 to a|b|6 gives
                    // docChanged, while a|b|5 to c|b|5 gives docSwitched. The first poll only
                    // records the key.
                    Func<string, string> clip = x => string.Join("|", x.Split('|').Take(2));
                    Event(clip(lastDoc) == clip(key) ? "docChanged" : "docSwitched");
                }
                lastDoc = key;
            } catch (Exception) { } finally { watching = false; }
        }

        int Sample() {
            try {
                RECT rc;
                // Reads one screen pixel 3 pixels in from the left and 4 above the top of the
                // container, or of this form when standalone, clamped to row 0.
                if (!GetWindowRect(dock != IntPtr.Zero ? dock : Handle, out rc)) return 0;
                IntPtr dc = GetDC(IntPtr.Zero);
                uint c;
                try { c = GetPixel(dc, rc.Left + 3, Math.Max(0, rc.Top - 4)); }
                finally { ReleaseDC(IntPtr.Zero, dc); }
                lastColor = c;
                // An all-ones colour is treated as no reading.
                if (c == 0xFFFFFFFFu) return 0;
                // The colour holds red in the low byte, then green, then blue; for 0x808080 each
                // channel is 128, so luminance is about 0.50 and the theme is 2, while 0x303030
                // gives about 0.19 and theme 1.
                double lum = (0.299 * (c & 0xFF) + 0.587 * ((c >> 8) & 0xFF) + 0.114 * ((c >> 16) & 0xFF)) / 255.0;
                // Near-black also counts as no reading, so 0 always means the sample could not be
                // used.
                if (lum < 0.07) return 0;
                if (lum < 0.25) return 1;
                if (lum < 0.60) return 2;
                if (lum < 0.85) return 3;
                return 4;
            } catch (Exception) { return 0; }
        }

        /// <summary>
        /// Falls back to the last reported theme, then to 2, so callers never get 0.
        /// </summary>
        public int ThemeNo() {
            int no = Sample();
            if (no > 0) return no;
            return reportedTheme > 0 ? reportedTheme : 2;
        }

        /// <summary>
        /// A missing or null key gives an empty string; other values are converted with invariant
        /// culture.
        /// </summary>
        internal static string S(Dictionary<string, object> a, string key) {
            object v;
            return a.TryGetValue(key, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : "";
        }
        /// <summary>
        /// A missing or null key gives 0; a value that is not numeric throws, which reaches the
        /// page as an error reply.
        /// </summary>
        static long L(Dictionary<string, object> a, string key) {
            object v;
            return a.TryGetValue(key, out v) && v != null ? Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture) : 0;
        }
        /// <summary>
        /// Whole seconds since the Unix epoch in UTC, rounded down; 1.5 seconds after the epoch
        /// gives 1 here and 1500 from Millis.
        /// </summary>
        static double Seconds(DateTime t) { return Math.Floor((t.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds); }
        static double Millis(DateTime t) { return Math.Floor((t.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds); }
        /// <summary>
        /// A reply always echoes the request id with ok true and data, or ok false and the
        /// exception message; messages with no id or no method name get no reply, and errors before
        /// the id is read are dropped.
        /// </summary>
        async Task Receive(string raw) {
            object id = null;
            try {
                Dictionary<string, object> message = Json.Object(raw);
                message.TryGetValue("id", out id);
                object meth;
                if (id == null || !message.TryGetValue("m", out meth)) return;
                object av;
                // Arguments that are missing or not an object become an empty dictionary, so
                // handlers can read them through S and L without null checks.
                Dictionary<string, object> args = message.TryGetValue("a", out av) && av is Dictionary<string, object> ? (Dictionary<string, object>)av : new Dictionary<string, object>();
                object data = await HandleRequest((string)meth, args);
                Post(new Dictionary<string, object> { { "id", id }, { "ok", true }, { "data", data } });
            } catch (Exception e) {
                if (id != null) Post(new Dictionary<string, object> { { "id", id }, { "ok", false }, { "error", e.Message } });
            }
        }
        async Task<object> HandleRequest(string m, Dictionary<string, object> a) {
            switch (m) {
            case "info":
                return new Dictionary<string, object> {
                    { "home", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) },
                    { "support", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) },
                    { "local", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) },
                    { "windir", Environment.GetEnvironmentVariable("windir") ?? @"C:\Windows" },
                    { "tmp", Path.GetTempPath() },
                    { "version", "0.1.2" },
                    { "dev", dev },
                };
            case "list":
                // File work runs on the thread pool so the UI thread stays free; each entry is a
                // four-item array of name, directory flag, size and seconds time, with size 0 for
                // folders.
                return await Task.Run(() => {
                    string dir = S(a, "dir");
                    DirectoryInfo folder = new DirectoryInfo(dir);
                    if (!folder.Exists) throw new Exception("没有这个文件夹：" + dir);
                    List<object> items = new List<object>();
                    foreach (FileSystemInfo info in folder.EnumerateFileSystemInfos()) {
                        try {
                            bool isDir = (info.Attributes & FileAttributes.Directory) != 0;
                            items.Add(new object[] { info.Name, isDir, isDir ? 0L : ((FileInfo)info).Length, Seconds(info.LastWriteTime) });
                        } catch (Exception) { }
                    }
                    return items;
                });
            case "stat":
                return await Task.Run(() => {
                    string path = S(a, "path");
                    if (Directory.Exists(path)) {
                        DirectoryInfo d = new DirectoryInfo(path);
                        return new Dictionary<string, object> {
                            { "dir", true }, { "size", 0 }, { "mtime", Seconds(d.LastWriteTime) }, { "mtimeMs", Millis(d.LastWriteTime) }
                        };
                    }
                    FileInfo f = new FileInfo(path);
                    // A missing path gives null rather than an error.
                    if (!f.Exists) return null;
                    return new Dictionary<string, object> {
                        { "dir", false }, { "size", f.Length }, { "mtime", Seconds(f.LastWriteTime) }, { "mtimeMs", Millis(f.LastWriteTime) }
                    };
                });
            case "read":
                return await Task.Run(() => {
                    string path = S(a, "path"); long offset = L(a, "offset"); int length = (int)L(a, "length");
                    // Caps a single read at 64 MiB, 67108864 bytes, and rejects negative lengths.
                    if (length < 0 || length > 64 * 1024 * 1024) throw new Exception("读取长度无效");
                    // The share mode allows other writers and deleters, so a file still open
                    // elsewhere can be read.
                    using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                        if (offset > f.Length) return "";
                        f.Position = offset;
                        // For a 10-byte file, offset 4 and length 100 give a 6-byte buffer; an
                        // offset equal to the length gives an empty buffer and an empty string.
                        byte[] buffer = new byte[(int)Math.Min(length, f.Length - offset)];
                        int got = 0;
                        // Read may return fewer bytes than asked, so the loop continues until the
                        // buffer is full or the end is reached, and only the bytes got are
                        // encoded.
                        while (got < buffer.Length) { int n = f.Read(buffer, got, buffer.Length - got); if (n <= 0) break; got += n; }
                        return Convert.ToBase64String(buffer, 0, got);
                    }
                });
            case "readText":
                return await Task.Run(() => {
                    string path = S(a, "path");
                    // A missing file or an I/O error gives null; other exceptions reach the page
                    // as errors.
                    try { return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null; }
                    catch (IOException) { return null; }
                });
            case "writeText":
                return await Task.Run(() => {
                    string path = S(a, "path");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Writes to a sibling file with a random six-character suffix first, so the
                    // target is only ever swapped in whole and never holds half a write.
                    string tmp = path + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                    File.WriteAllText(tmp, S(a, "text"), new UTF8Encoding(false));
                    // Replace swaps the finished file in over an existing target without keeping a
                    // backup; a new target is simply moved into place.
                    if (File.Exists(path)) File.Replace(tmp, path, null, true);
                    else File.Move(tmp, path);
                    return true;
                });
            case "remove":
                return await Task.Run(() => {
                    string path = S(a, "path");
                    // Directories are deleted with all their contents; I/O errors are swallowed
                    // and the reply is still true.
                    try { if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path); }
                    catch (IOException) { }
                    return true;
                });
            case "saveDialog":
                using (SaveFileDialog save = new SaveFileDialog { Title = S(a, "title"), FileName = S(a, "name"), Filter = "JSON 文件 (*.json)|*.json|所有文件 (*.*)|*.*", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop), OverwritePrompt = true }) {
                    // The dialog runs modally on the UI thread; the chosen path is returned, or
                    // null on cancel.
                    return save.ShowDialog(TopLevelOwner()) == DialogResult.OK ? save.FileName : null;
                }
            case "openDialog": {
                List<string> types = a.ContainsKey("types") ? Json.Strings(a["types"]) : new List<string>();
                // Types such as svg and png give the pattern *.svg;*.png; the first filter is
                // labelled with the upper-cased types and an all-files filter always follows.
                string patterns = types.Count > 0 ? string.Join(";", types.Select(t => "*." + t)) : "*.*";
                using (OpenFileDialog dialog = new OpenFileDialog { Title = S(a, "title"), Filter = (types.Count > 0 ? string.Join("、", types).ToUpperInvariant() + " 文件|" + patterns + "|" : "") + "所有文件 (*.*)|*.*", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) }) {
                    return dialog.ShowDialog(TopLevelOwner()) == DialogResult.OK ? dialog.FileName : null;
                }
            }
            case "copy":
                // Clipboard.SetText rejects empty text, so an empty request copies a single space.
                Clipboard.SetText(S(a, "text") == "" ? " " : S(a, "text"));
                return true;
            case "reveal": {
                string path = S(a, "path");
                // A file opens its folder with the file selected, a folder opens itself, and
                // anything else does nothing; the reply is true in every case.
                if (File.Exists(path)) Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else if (Directory.Exists(path)) Process.Start("explorer.exe", "\"" + path + "\"");
                return true;
            }
            case "theme":
                // Samples now and also records the value that Watch compares against, turning on
                // theme-change events.
                return ReportTheme();
            case "license":
                return await license.Perform(a);
            case "shop":
                License.OpenShop(S(a, "url"));
                return true;
            case "cdr":
                // Editor commands need a usable licence; otherwise the page gets an error reply.
                if (!license.Usable()) throw new Exception("字迹还没有激活。");
                Dictionary<string, object> args;
                object withArgs;
                args = a.TryGetValue("args", out withArgs) && withArgs is Dictionary<string, object> ? (Dictionary<string, object>)withArgs : new Dictionary<string, object>();
                string action = S(a, "action");
                DateTime begin = DateTime.Now;
                try {
                    object result = await host.Execute(action, args);
                    // The document key is polled often, so its timing is not logged.
                    if (action != "docKey") Program.Log("cdr " + action + " " + (int)(DateTime.Now - begin).TotalMilliseconds + "ms");
                    return result;
                } catch (Exception e) {
                    Program.Log("cdr-error " + action + " " + e.Message);
                    // Rethrowing sends the host's message back to the page as the error reply.
                    throw;
                }
            default:
                // Unknown method names reach the page as error replies.
                throw new Exception("不支持的操作：" + m);
            }
        }
    }
}
