using System;
using System.Collections.Generic;
using System.Linq;

namespace Podgotvitelyat
{
    /// <summary>Отговорите на въпросите; тайните не излизат от машината.</summary>
    internal sealed class Answers
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public readonly HashSet<string> Secret = new HashSet<string>();

        public object Get(string id)
        {
            object v;
            return Values.TryGetValue(id, out v) ? v : null;
        }

        /// <summary>Null when absent; bools "true"/"false"; lists joined with ",".</summary>
        public string Str(string id)
        {
            object v = Get(id);
            if (v is IEnumerable<string> && !(v is string)) return string.Join(",", (IEnumerable<string>)v);
            if (v is object[]) return string.Join(",", ((object[])v).Select(Convert.ToString));
            return Values.S(id);
        }

        /// <summary>Паролите и локалните въпроси не излизат от машината.</summary>
        public static bool IsSecret(Dictionary<string, object> question)
        {
            return question.B("local_only") || question.S("type") == "password";
        }

        /// <summary>A JSON array becomes List&lt;string&gt;, the form the planner reads; the rest stays.</summary>
        public static object Plain(object v)
        {
            var arr = v as object[];
            return arr != null ? arr.Select(Convert.ToString).ToList() : v;
        }

        /// <summary>Каквото отива до сървъра: всичко без тайните.</summary>
        public Dictionary<string, object> Public()
        {
            return Values.Where(kv => !Secret.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        }
    }
}
