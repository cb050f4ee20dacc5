using System;
using System.Collections.Generic;
using System.Linq;

namespace Podgotvitelyat
{
    /// <summary>Една стъпка от плана; Def е речникът ѝ от рецептата (с item при each).</summary>
    internal sealed class PlanStep
    {
        public string Title;
        public string Do;
        public Dictionary<string, object> Def;
    }

    /// <summary>Планът от рецептата и отговорите.</summary>
    internal static class Logic
    {
        public static List<PlanStep> Plan(Recipe recipe, Answers a)
        {
            var plan = new List<PlanStep>();
            foreach (var s in recipe.Steps)
            {
                if (!When(s.D("when"), a)) continue;
                string each = s.S("each");
                // "each" прави по една стъпка за всеки избран елемент на списъка
                var items = each == null ? new string[] { null }
                    : (a.Str(each) ?? "").Split(',').Where(x => x.Trim().Length > 0).ToArray();
                foreach (var item in items)
                {
                    var def = new Dictionary<string, object>(s);
                    if (item != null) def["item"] = item;
                    plan.Add(new PlanStep { Title = Fill(s.S("title"), a, item), Do = s.S("do"), Def = def });
                }
            }
            return plan;
        }

        /// <summary>
        /// Every id of the condition must match: the answer's text equals the value, or a list answer
        /// contains it. No condition always matches.
        /// </summary>
        public static bool When(Dictionary<string, object> when, Answers a)
        {
            foreach (var kv in when)
            {
                string want = when.S(kv.Key, "");
                var list = a.Get(kv.Key) as IEnumerable<string>;
                if (list != null ? !list.Contains(want) : a.Str(kv.Key) != want) return false;
            }
            return true;
        }

        /// <summary>Закрепената версия от mi.versions; null — най-новата.</summary>
        public static string VersionFor(Answers a, string product)
        {
            // Dictionary<string, string> след рестарта, Dictionary<string, object> от профила.
            var versions = a.Get("mi.versions") as System.Collections.IDictionary;
            string s = versions != null && versions.Contains(product) ? Convert.ToString(versions[product]) : null;
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>{item} and {version} filled in; without a pinned version the text is trimmed.</summary>
        public static string Fill(string text, Answers a, string item)
        {
            if (text == null || item == null) return text;
            return text.Replace("{item}", item).Replace("{version}", VersionFor(a, item) ?? "").Trim();
        }
    }
}
