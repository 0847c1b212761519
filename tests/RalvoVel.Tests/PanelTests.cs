/*
 * Tests that drive the panel through Page by sending JSON request lines and checking the replies.
 * One Page is shared by every test in the class through the Shared fixture. Each test gets its own
 * temporary folder, builds its arguments with A and reads back either data or an error text. File
 * dialogs are answered by finding their forms on the UI thread. Opening a path or link is checked
 * through an explorer.exe script put on PATH that records its arguments. The licence test starts a
 * separate server and a second Page of its own. Parallel runs are turned off because Console, PATH
 * and the UI thread are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalvoVel.Tests {
    /// <summary>
    /// Built once per test class through IClassFixture, with the test output folder as the panel's
    /// resource folder, and disposed after the last test in the class.
    /// </summary>
    public sealed class Shared : IDisposable {
        internal readonly Page Page = new Page(Page.Folder);
        public void Dispose() { Page.Dispose(); }
    }

    public class PanelTests : IClassFixture<Shared>, IDisposable {
        readonly Page page;
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets a fresh folder; the "N"
        /// format leaves the hyphens out of the name.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "ralvovel-" + Guid.NewGuid().ToString("N"));

        public PanelTests(Shared shared) { page = shared.Page; Directory.CreateDirectory(dir); }
        /// <summary>
        /// Deletes recursively, so files and subfolders the panel created are removed as well.
        /// </summary>
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Pairs the arguments up as key, value, key, value; for example A("path", p, "offset", 4)
        /// gives {path: p, offset: 4}. An odd count runs past the end of the array.
        /// </summary>
        static Dictionary<string, object> A(params object[] pairs) {
            Dictionary<string, object> a = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) a[(string)pairs[i]] = pairs[i + 1];
            return a;
        }

        /// <summary>
        /// WriteAllText writes UTF-8 with no byte-order mark, so "hello" is 5 bytes on disk and
        /// later size checks rely on that.
        /// </summary>
        string File(string name, string text) {
            string path = Path.Combine(dir, name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void StartsFromTheHostFindsItsPageAndEndsWithTheHost() {
            // Runs the real host executable with the quoted panel executable path as its argument,
            // instead of using the in-process Page.
            ProcessStartInfo psi = new ProcessStartInfo(Page.Host, "\"" + Path.Combine(Page.Folder, "RalvoVelCDR.exe") + "\"") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            StringBuilder errors = new StringBuilder();
            using (Process host = Process.Start(psi)) {
                // The handler runs on a reader thread, so each append and the later read of errors
                // hold the same lock.
                host.ErrorDataReceived += (s, e) => { lock (errors) errors.AppendLine(e.Data); };
                host.BeginErrorReadLine();
                host.StandardInput.WriteLine("{\"id\":1,\"m\":\"info\"}");
                host.StandardInput.Flush();
                Dictionary<string, object> reply = Json.Object(host.StandardOutput.ReadLine());
                Assert.Equal(1, reply["id"]);
                Assert.Equal("0.1.2", ((Dictionary<string, object>)reply["data"])["version"]);
                // The host must report on standard error which index.html page it loaded.
                lock (errors) Assert.Contains("WebView2 stand-in: page " + Path.Combine(Page.Folder, "web", "index.html"), errors.ToString());
                host.Kill();
                // The panel's own lifetime check closes it, which ends its output.
                Thread reader = new Thread(() => host.StandardOutput.ReadToEnd());
                reader.Start();
                Assert.True(reader.Join(15000), "the panel outlived its host");
            }
        }

        [Fact]
        public void RefusesAHostOlderThanVersion20() {
            // Passes the test assembly itself as the host path, which the constructor rejects as
            // too old with a plain Exception.
            Exception e = Assert.Throws<Exception>(() => new Panel(Page.Folder, typeof(PanelTests).Assembly.Location, Process.GetCurrentProcess().Id, IntPtr.Zero));
            Assert.Contains("CorelDRAW 2018（20）", e.Message);
        }

        [Fact]
        public void StaysOnItsOwnPage() {
            // Assumes the panel's first control is its WebView2; CoreWebView2 is read on the UI
            // thread that owns it.
            var core = Page.Ui(() => ((WebView2)page.Panel.Controls[0]).CoreWebView2);
            // Tries a foreign site and then the http form of the local page; the source is
            // expected to end on the https local page.
            Page.Ui(() => { core.Navigate("https://elsewhere.example/"); core.Navigate("http://ralvovel.local/web/index.html"); return true; });
            Assert.Equal("https://ralvovel.local/web/index.html", core.Source);
        }

        [Fact]
        public void RepliesOnlyToMessagesWithAnId() {
            // Neither this message (no id) nor the next one (not JSON) may produce a line, because
            // Next must return the reply to the third message.
            page.Send("{\"m\":\"info\"}");
            page.Send("not json");
            page.Send("{\"id\":\"x\",\"m\":\"nope\",\"a\":[1]}");
            Dictionary<string, object> reply = page.Next();
            Assert.Equal("x", reply["id"]);
            Assert.Equal(false, reply["ok"]);
            // The error text ends with the name of the unknown method.
            Assert.Equal("不支持的操作：nope", reply["error"]);
        }

        [Fact]
        public void ListsAFolder() {
            File("a.txt", "hello");
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            // Each entry is an array whose first three fields are the name, whether it is a
            // folder, and its size; sorting by name makes the order fixed.
            object[][] items = ((object[])page.Data("list", A("dir", dir))).Cast<object[]>().OrderBy(x => (string)x[0]).ToArray();
            Assert.Equal(new object[] { "a.txt", false, 5 }, items[0].Take(3));
            Assert.Equal(new object[] { "sub", true, 0 }, items[1].Take(3));
            Assert.StartsWith("没有这个文件夹", page.Error("list", A("dir", Path.Combine(dir, "none"))));
        }

        [Fact]
        public void StatsAPath() {
            var stat = (Dictionary<string, object>)page.Data("stat", A("path", File("a.txt", "hello")));
            Assert.Equal(false, stat["dir"]);
            Assert.Equal(5, stat["size"]);
            Assert.Equal(true, ((Dictionary<string, object>)page.Data("stat", A("path", dir)))["dir"]);
            // A missing path is a success with null data, not an error.
            Assert.Null(page.Data("stat", A("path", Path.Combine(dir, "none"))));
        }

        [Fact]
        public void ReadsAByteRangeWithinTheFile() {
            string path = File("ten.bin", "0123456789");
            // Length is cut to what is left of the file: offset 4 in a 10-byte file leaves 6
            // bytes, "456789". Offset 10 (at the end) and offset 11 (past it) both give an empty
            // string, not an error.
            Assert.Equal("456789", Encoding.ASCII.GetString(Convert.FromBase64String((string)page.Data("read", A("path", path, "offset", 4, "length", 100)))));
            Assert.Equal("", page.Data("read", A("path", path, "offset", 10, "length", 5)));
            Assert.Equal("", page.Data("read", A("path", path, "offset", 11, "length", 5)));
            // A reply past the serializer's default length limit still goes out.
            System.IO.File.WriteAllBytes(path, new byte[3 << 20]);
            // 3 << 20 is 3,145,728 bytes; the offset is left out here and the whole file comes
            // back.
            Assert.Equal(3 << 20, Convert.FromBase64String((string)page.Data("read", A("path", path, "length", 3 << 20))).Length);
            Assert.Equal("读取长度无效", page.Error("read", A("path", path, "length", -1)));
            // The upper limit is 64 MiB: 67,108,865 bytes is refused with the same text as a
            // negative length.
            Assert.Equal("读取长度无效", page.Error("read", A("path", path, "length", 64 * 1024 * 1024 + 1)));
        }

        [Fact]
        public void ReadsText() {
            Assert.Equal("字迹", page.Data("readText", A("path", File("a.txt", "字迹"))));
            // A missing file gives null data, as stat does.
            Assert.Null(page.Data("readText", A("path", Path.Combine(dir, "none"))));
        }

        [Fact]
        public void WritesTextWholeAndReplacesIt() {
            // The folder "new" does not exist yet, so the first write must create it.
            string path = Path.Combine(dir, "new", "a.json");
            Assert.Equal(true, page.Data("writeText", A("path", path, "text", "first")));
            Assert.Equal(true, page.Data("writeText", A("path", path, "text", "第二")));
            Assert.Equal("第二", System.IO.File.ReadAllText(path));
            // Exactly one file must remain after both writes.
            Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)));
        }

        [Fact]
        public void RemovesAFolderWithItsContents() {
            string sub = Path.Combine(dir, "sub");
            Directory.CreateDirectory(sub);
            System.IO.File.WriteAllText(Path.Combine(sub, "a.txt"), "x");
            Assert.Equal(true, page.Data("remove", A("path", sub)));
            Assert.False(Directory.Exists(sub));
        }

        /// <summary>
        /// Waits for the dialog with this title, types the name into it and accepts it; gives the
        /// dialog's filter labels.
        /// </summary>
        static string[] Answer(string title, string name) {
            // Tries up to 100 times, sleeping 100 ms after each miss, which gives about 10 seconds
            // before the timeout.
            for (int i = 0; i < 100; i++, Thread.Sleep(100)) {
                string[] filters = Page.Ui(() => {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title);
                    if (dialog == null || !dialog.Visible) return null;
                    // Mono's file dialog: an editable box for the name, a fixed list of filters.
                    ComboBox[] boxes = dialog.Controls.OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).ToArray();
                    boxes.Single(c => c.DropDownStyle != ComboBoxStyle.DropDownList).Text = name;
                    string[] labels = boxes.Single(c => c.DropDownStyle == ComboBoxStyle.DropDownList).Items.Cast<object>().Select(x => x.ToString()).ToArray();
                    ((Button)dialog.AcceptButton).PerformClick();
                    return labels;
                });
                if (filters != null) return filters;
            }
            throw new TimeoutException(title);
        }

        [Fact]
        public void SaveDialogGivesThePathChosen() {
            string path = Path.Combine(dir, "fonts.json");
            // Post does not wait; the dialog stays open until Answer accepts it, and only then is
            // the reply read.
            int id = page.Post("saveDialog", A("title", "导出字体", "name", "fonts.json"));
            Assert.Contains("JSON 文件 (*.json)", Answer("导出字体", path));
            Assert.Equal(path, page.Reply(id)["data"]);
        }

        [Fact]
        public void OpenDialogFiltersByType() {
            string path = File("a.svg", "<svg/>");
            int id = page.Post("openDialog", A("title", "打开", "types", new[] { "svg", "png" }));
            // Two types share one combined label, and an all-files entry is added after it.
            Assert.Equal(new[] { "SVG、PNG 文件", "所有文件 (*.*)" }, Answer("打开", path));
            Assert.Equal(path, page.Reply(id)["data"]);
        }

        [Fact]
        public void CopiesToTheClipboard() {
            Assert.Equal(true, page.Data("copy", A("text", "思源黑体")));
            // The clipboard is read on the STA UI thread.
            Assert.Equal("思源黑体", Page.Ui(() => Clipboard.GetText()));
        }

        /// <summary>
        /// Puts an explorer.exe on PATH that writes what it was asked into a file.
        /// </summary>
        string Explorer() {
            string bin = Path.Combine(dir, "bin"), said = Path.Combine(dir, "said");
            Directory.CreateDirectory(bin);
            // The script appends its arguments as one line to the file named by said, so each call
            // the panel makes adds one line.
            System.IO.File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$*\" >> '" + said + "'\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
            // Putting bin first on PATH makes this script the one found; the change holds for the
            // rest of the process.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            return said;
        }

        static string Said(string said, int lines) {
            // Polls for up to about 10 seconds until the file exists and has at least the expected
            // number of lines.
            for (int i = 0; i < 100 && (!System.IO.File.Exists(said) || System.IO.File.ReadAllLines(said).Length < lines); i++) Thread.Sleep(100);
            return System.IO.File.ReadAllText(said);
        }

        [Fact]
        public void RevealsAFileInItsFolder() {
            string said = Explorer(), path = File("a.txt", "x");
            Assert.Equal(true, page.Data("reveal", A("path", path)));
            Assert.Equal(true, page.Data("reveal", A("path", dir)));
            // A file is passed with a "/select," prefix, while a folder is passed as a bare path.
            Assert.Equal("/select," + path + "\n" + dir + "\n", Said(said, 2));
        }

        [Fact]
        public void OpensTheShop() {
            string said = Explorer();
            Assert.Equal(true, page.Data("shop", A("url", "https://shop.ralvovel.example/")));
            Assert.Equal("https://shop.ralvovel.example/\n", Said(said, 1));
            // A plain file path is refused as a shop address.
            Assert.StartsWith("购买页地址无效", page.Error("shop", A("url", "C:\\Windows")));
        }

        [Fact]
        public void ThemeFallsBackAndStaysWithoutAReading() {
            // With no theme reading available, theme gives 2.
            Assert.Equal(2, page.Data("theme"));
            Thread.Sleep(3000);
            // Events only fills while Reply reads lines, so this round trip collects anything sent
            // during the 3-second wait.
            page.Data("info");
            Assert.DoesNotContain("themeChanged", page.Events);
        }

        [Fact]
        public void EditorCommandsWaitForTheLicence() {
            // Editor commands fail with this text until a licence is active.
            Assert.Equal("字迹还没有激活。", page.Error("cdr", A("action", "version")));
        }

        [Fact]
        public void LicenceServerRefusalReachesThePage() {
            // Port 0 asks the system for a free port; the listener is stopped at once so the
            // server can bind to that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // This folder becomes the second Page's resource folder; DEV-SERVER holds the local
            // server's address.
            System.IO.File.WriteAllText(Path.Combine(dir, "DEV"), "");
            System.IO.File.WriteAllText(Path.Combine(dir, "DEV-SERVER"), "http://127.0.0.1:" + port + "\n");
            using (Process server = Process.Start(new ProcessStartInfo(Path.Combine(Page.Folder, "LicenseServer.exe"), "http://127.0.0.1:" + port) { UseShellExecute = false, RedirectStandardError = true }))
            using (Page own = new Page(dir)) {
                try {
                    // Waits for the server's first line on standard error before sending anything.
                    server.StandardError.ReadLine();
                    Assert.Equal(false, ((Dictionary<string, object>)own.Data("license", A("action", "status")))["active"]);
                    Assert.Equal("请输入激活码。", own.Error("license", A("action", "activate", "code", " ")));
                    // The error text repeats the code that was rejected.
                    Assert.Equal("激活码 RV-123 无效。", own.Error("license", A("action", "activate", "code", "RV-123")));
                    Assert.Equal("字迹还没有激活。", own.Error("cdr", A("action", "fonts")));
                } finally { server.Kill(); }
            }
        }
    }
}
