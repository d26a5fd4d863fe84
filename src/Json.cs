/*
 * Wraps JavaScriptSerializer so callers can walk untyped JSON without casts. Parse yields nested
 * dictionaries, arrays and primitives. Each accessor returns null when the object is not a
 * dictionary, when the key is absent, or when the value can't be read as the requested kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace IStateBar {
    internal static class Json {
        public static object Parse(string text) {
            // MaxJsonLength is raised to int.MaxValue so large bodies are not rejected for length.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return serializer.DeserializeObject(text);
        }

        static object Get(object o, string key) {
            var dict = o as Dictionary<string, object>;
            object v; return dict != null && dict.TryGetValue(key, out v) ? v : null;
        }

        public static Dictionary<string, object> Obj(object o, string key) {
            return Get(o, key) as Dictionary<string, object>;
        }

        public static string Str(object o, string key) {
            object v = Get(o, key);
            return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static double? Num(object o, string key) {
            object v = Get(o, key);
            if (v == null) return null;
            // Numbers sent as strings, e.g. "42.5", are parsed with the invariant culture; an
            // unparseable string gives null.
            var s = v as string;
            if (s != null) {
                double d;
                return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (double?)d : null;
            }
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return null; }
        }
    }
}
