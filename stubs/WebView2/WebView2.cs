/*
 * Stand-in for the WebView2 runtime (Microsoft Edge), which does not exist off Windows; it holds
 * only the members the panel uses. It keeps the virtual host to folder mapping, raises
 * NavigationStarting before a navigation and honours Cancel, resolves a page on a mapped host to
 * its file and says on standard error whether that file is there, and stands in for the page's
 * script: each line on standard input is one message the page posts, raised as WebMessageReceived
 * on the UI thread, and each message posted to the page is written as one line on standard output.
 * It renders nothing and runs no JavaScript.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebResourceContext { All }

    public sealed class CoreWebView2Environment {
        public static void SetLoaderDllFolderPath(string folder) { }
        public static Task<CoreWebView2Environment> CreateAsync(string browserFolder, string userDataFolder, object options) {
            return Task.FromResult(new CoreWebView2Environment());
        }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
            return new CoreWebView2WebResourceResponse { StatusCode = statusCode };
        }
    }

    public sealed class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }
    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public bool Handled { get; set; }
    }
    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public CoreWebView2PermissionState State { get; set; }
    }
    public sealed class CoreWebView2WebResourceRequest {
        public string Uri { get; internal set; }
    }
    public sealed class CoreWebView2WebResourceResponse {
        public int StatusCode { get; internal set; }
    }
    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }
    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public sealed class CoreWebView2 {
        readonly Control owner;
        // Taken when the browser is created, so each panel keeps the page it was started with.
        readonly TextReader input = Console.In;
        readonly TextWriter output = Console.Out;
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Thread script;

        internal CoreWebView2(Control owner) { this.owner = owner; Settings = new CoreWebView2Settings(); Source = "about:blank"; }

        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
#pragma warning disable 67 // no script here opens windows, asks permissions or loads resources
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
#pragma warning restore 67
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string host, string folder, CoreWebView2HostResourceAccessKind kind) { folders[host] = folder; }
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { }

        public void Navigate(string uri) {
            CoreWebView2NavigationStartingEventArgs e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, e);
            if (e.Cancel) return;
            Source = uri;
            Uri u;
            string folder;
            if (Uri.TryCreate(uri, UriKind.Absolute, out u) && folders.TryGetValue(u.Host, out folder)) {
                string file = Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
                Console.Error.WriteLine(File.Exists(file) ? "WebView2 stand-in: page " + file : "WebView2 stand-in: page not found: " + file);
            }
            if (script != null) return;
            script = new Thread(Script) { IsBackground = true, Name = "page" };
            script.Start();
        }

        /// <summary>
        /// The page's script: every input line is posted to the UI thread as one web message; the
        /// thread ends at the end of input or once the control is gone.
        /// </summary>
        void Script() {
            string line;
            while ((line = input.ReadLine()) != null) {
                string raw = line;
                try {
                    owner.BeginInvoke(new Action(() => {
                        if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = raw });
                    }));
                } catch (Exception) { return; }
            }
        }

        public void PostWebMessageAsJson(string json) {
            lock (output) { output.WriteLine(json); output.Flush(); }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(true);
        }
    }
}
