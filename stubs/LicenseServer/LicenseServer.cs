/*
 * Stand-in for the licence server, which cannot be reached from here: it listens on the loopback
 * address given as its argument, reads each activation request and always refuses it, naming the
 * code in its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace LicenseServer {
    /// <summary>
    /// Answers every request, whatever its path or method, with ok set to false, so
    /// License.Activate always throws the returned error and never saves a code or makes the
    /// licence usable against this stub.
    /// </summary>
    static class Program {
        static void Main(string[] args) {
            string prefix = (args.Length > 0 ? args[0] : "http://127.0.0.1:8765").TrimEnd('/') + "/";
            JavaScriptSerializer json = new JavaScriptSerializer();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.Error.WriteLine("licence server stand-in on " + prefix);
            while (true) {
                HttpListenerContext context = listener.GetContext();
                string code = "";
                try {
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) {
                        Dictionary<string, object> request = json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                        object value;
                        if (request != null && request.TryGetValue("code", out value)) code = Convert.ToString(value);
                    }
                } catch (Exception) { }
                Console.Error.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " code=" + code);
                string error = context.Request.Url.AbsolutePath == "/activate" ? "激活码 " + code + " 无效。" : "没有这个地址。";
                byte[] body = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "ok", false }, { "error", error } }));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
