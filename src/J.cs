using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace Podgotvitelyat
{
    /// <summary>JSON и помощници за речниците, в които той се чете.</summary>
    internal static class J
    {
        /// <summary>
        /// Objects become Dictionary&lt;string, object&gt; and arrays object[]; the default limit of
        /// the serializer is raised, since a saved state carries the whole log.
        /// </summary>
        public static object Parse(string json)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json);
        }

        public static string Write(object o)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(o);
        }

        /// <summary>Речник или празен речник, ако обектът не е такъв.</summary>
        public static Dictionary<string, object> D(object o)
        {
            return o as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        /// <summary>A value as text; bools as "true"/"false", numbers in the invariant culture.</summary>
        public static string S(this Dictionary<string, object> d, string key, string def = null)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return def;
            if (v is bool) return (bool)v ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static bool B(this Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && (v is bool ? (bool)v : string.Equals(Convert.ToString(v), "true", StringComparison.OrdinalIgnoreCase));
        }

        public static object[] A(this Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v is object[] ? (object[])v : new object[0];
        }

        /// <summary>Also on null, as after FirstOrDefault: an empty dictionary.</summary>
        public static Dictionary<string, object> D(this Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? D(v) : new Dictionary<string, object>();
        }
    }

    internal static class AppInfo
    {
        public const string Full = "0.4.0";

        /// <summary>Кратко за сървъра: версия на Windows и битове.</summary>
        public static string Os()
        {
            return Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? ", 64 бита" : ", 32 бита");
        }
    }
}
