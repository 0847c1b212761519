/*
 * The licence: an activation code is checked with the licence server, and only a code the server
 * accepted in this run makes the editor commands usable. An accepted code is kept in Home so the
 * next start can check it with the server again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace RalvoVel {
    internal sealed class License {
        /// <summary>
        /// The built-in licence server; developer mode may point the panel at another one.
        /// </summary>
        const string Server = "https://license.ralvovel.example";
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        readonly string server;
        volatile bool usable;

        public License(string server) {
            this.server = (string.IsNullOrEmpty(server) ? Server : server).TrimEnd('/');
        }

        static string CodeFile { get { return Path.Combine(Program.Home, "license.txt"); } }

        public bool Usable() { return usable; }

        /// <summary>
        /// status gives { active, code }; activate checks the code with the server and throws the
        /// server's or the connection's message when it is not accepted.
        /// </summary>
        public async Task<object> Perform(Dictionary<string, object> a) {
            string action = Panel.S(a, "action");
            switch (action) {
            case "status": {
                string code = File.Exists(CodeFile) ? File.ReadAllText(CodeFile).Trim() : "";
                // A saved code counts only once the server accepts it again; no answer leaves it
                // inactive.
                if (!usable && code != "") {
                    try { await Activate(code); } catch (Exception e) { Program.Log("license-check " + e.Message); }
                }
                return new Dictionary<string, object> { { "active", usable }, { "code", code } };
            }
            case "activate": {
                string code = Panel.S(a, "code").Trim();
                if (code == "") throw new Exception("请输入激活码。");
                await Activate(code);
                return new Dictionary<string, object> { { "active", usable }, { "code", code } };
            }
            default:
                throw new Exception("不支持的授权操作：" + action);
            }
        }

        async Task Activate(string code) {
            string body = Json.Encode(new Dictionary<string, object> { { "code", code }, { "machine", Environment.MachineName } });
            string answer;
            try {
                using (HttpResponseMessage response = await http.PostAsync(server + "/activate", new StringContent(body, Encoding.UTF8, "application/json"))) {
                    answer = await response.Content.ReadAsStringAsync();
                }
            } catch (Exception e) {
                throw new Exception("无法连接授权服务器：" + e.GetBaseException().Message);
            }
            Dictionary<string, object> reply = null;
            try { reply = Json.Object(answer); } catch (Exception) { }
            if (reply == null) throw new Exception("授权服务器的回答无法识别。");
            object ok, error;
            if (!(reply.TryGetValue("ok", out ok) && ok is bool && (bool)ok)) {
                throw new Exception(reply.TryGetValue("error", out error) && error != null ? error.ToString() : "激活码无效。");
            }
            File.WriteAllText(CodeFile, code);
            usable = true;
        }

        /// <summary>
        /// Opens the purchase page in the default browser through the Windows shell.
        /// </summary>
        public static void OpenShop(string url) {
            Uri target;
            if (!Uri.TryCreate(url, UriKind.Absolute, out target) || (target.Scheme != "https" && target.Scheme != "http")) throw new Exception("购买页地址无效：" + url);
            Process.Start("explorer.exe", "\"" + target.AbsoluteUri + "\"");
        }
    }
}
