/*
 * JSON for the page's messages and the licence server, on the framework's JavaScriptSerializer:
 * objects parse to Dictionary<string, object> and arrays to object[].
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace RalvoVel {
    internal static class Json {
        /// <summary>
        /// The length limit is lifted so a 64 MiB read still encodes.
        /// </summary>
        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        /// <summary>
        /// Text that is not a JSON object throws.
        /// </summary>
        public static Dictionary<string, object> Object(string raw) { return (Dictionary<string, object>)Serializer().DeserializeObject(raw); }

        public static List<string> Strings(object array) {
            return ((IEnumerable)array).Cast<object>().Select(x => System.Convert.ToString(x, CultureInfo.InvariantCulture)).ToList();
        }

        public static string Encode(object value) { return Serializer().Serialize(value); }
    }
}
