/*
 * The page as the WebView2 stand-in sees it: each message is one line on standard input and each
 * reply or event one line on standard output. Every panel runs on one shared UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RalvoVel.Tests {
    /// <summary>
    /// Owns a Panel on the shared UI thread and swaps standard input and output for two queues:
    /// Send and Post add lines for the panel to read, and Next and Reply take the lines it writes.
    /// Console redirection is process-wide, so the Page created last holds both streams.
    /// </summary>
    sealed class Page : IDisposable {
        /// <summary>
        /// The trailing separator is trimmed so that Path.Combine results match the paths the panel
        /// reports.
        /// </summary>
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        public static readonly string Host = Path.Combine(Folder, "CorelDRAW.exe");
        /// <summary>
        /// Made once in the static initializer, so every Page shares the same UI thread.
        /// </summary>
        static readonly SynchronizationContext ui = StartUi();
        readonly Input input = new Input();
        readonly Output output = new Output();
        /// <summary>
        /// Lines that Reply skips while waiting; for a line with an "event" key, only that value is
        /// stored.
        /// </summary>
        public readonly List<object> Events = new List<object>();
        public readonly Panel Panel;
        /// <summary>
        /// The last id Post gave out; the first Post sends id 1.
        /// </summary>
        int next;

        public Page(string resources) {
            // The stand-in takes standard input and output when the panel creates its browser.
            Console.SetIn(input);
            Console.SetOut(output);
            // The panel is built and shown on the UI thread and given this test process's id and a
            // zero handle.
            Panel = Ui(() => { Panel p = new Panel(resources, Host, Process.GetCurrentProcess().Id, IntPtr.Zero); p.Show(); return p; });
        }

        /// <summary>
        /// The context is created on the new STA thread itself and handed back through the
        /// collection; Take blocks until it exists. Application.Run then pumps messages, and
        /// IsBackground keeps the thread from holding the process open.
        /// </summary>
        static SynchronizationContext StartUi() {
            BlockingCollection<SynchronizationContext> ready = new BlockingCollection<SynchronizationContext>();
            Thread thread = new Thread(() => { ready.Add(new WindowsFormsSynchronizationContext()); Application.Run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return ready.Take();
        }

        /// <summary>
        /// Send is synchronous, so the caller waits until f has run on the UI thread and its result
        /// is stored in the closure.
        /// </summary>
        public static T Ui<T>(Func<T> f) {
            T result = default(T);
            ui.Send(_ => result = f(), null);
            return result;
        }

        /// <summary>
        /// Queued as it is, with no checks, so tests can send malformed lines.
        /// </summary>
        public void Send(string raw) { input.Lines.Add(raw); }

        /// <summary>
        /// Encodes {id, m, a} as one line and returns the id to pass to Reply.
        /// </summary>
        public int Post(string m, object a) {
            int id = ++next;
            Send(Json.Encode(new Dictionary<string, object> { { "id", id }, { "m", m }, { "a", a } }));
            return id;
        }

        public Dictionary<string, object> Next() {
            string line;
            // Waits up to 20 seconds and gives null if no line arrives in that time.
            return output.Lines.TryTake(out line, 20000) ? Json.Object(line) : null;
        }

        /// <summary>
        /// Lines that are not this reply are kept in Events.
        /// </summary>
        public Dictionary<string, object> Reply(int id) {
            Dictionary<string, object> line;
            while ((line = Next()) != null) {
                object got;
                // Equals compares the boxed type as well as the value, so only an int id that
                // decodes equal to the sent one matches.
                if (line.TryGetValue("id", out got) && Equals(got, id)) return line;
                Events.Add(line.ContainsKey("event") ? line["event"] : line);
            }
            // Reached when Next times out, that is, after 20 seconds with no line.
            throw new TimeoutException("no reply to " + id);
        }

        public object Data(string m, object a = null) {
            Dictionary<string, object> reply = Reply(Post(m, a));
            // The panel's error text, if any, becomes the assertion message.
            Assert.True((bool)reply["ok"], reply.ContainsKey("error") ? (string)reply["error"] : "");
            return reply["data"];
        }

        public string Error(string m, object a = null) {
            Dictionary<string, object> reply = Reply(Post(m, a));
            Assert.False((bool)reply["ok"]);
            return (string)reply["error"];
        }

        public void Dispose() {
            Ui(() => { Panel.Close(); return true; });
            // Completing the queue makes a ReadLine that is blocked in Take throw, which ReadLine
            // turns into null, the end of input.
            input.Lines.CompleteAdding();
        }

        sealed class Input : TextReader {
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
            public override string ReadLine() {
                // After CompleteAdding, once the queue is empty, Take throws and this returns null
                // to mark the end of the stream.
                try { return Lines.Take(); } catch (InvalidOperationException) { return null; }
            }
        }

        sealed class Output : TextWriter {
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            /// <summary>
            /// Only WriteLine(string) is overridden, and each call queues exactly one line.
            /// </summary>
            public override void WriteLine(string value) { Lines.Add(value); }
        }
    }
}
