/*
 * Builds one input row per recipe question, prefilled from the profile's answers or the question's
 * default. Every change to an input calls Collect, which rebuilds the Answers from scratch and
 * shows or hides rows by their "when" conditions. Validate relies on the _hidden set left by the
 * latest Collect, which is why the constructor ends with a Collect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Podgotvitelyat
{
    /// <summary>
    /// Въпросите на рецептата: по едно поле на въпрос, попълнено от профила. Заключените от
    /// профила са само за четене, а въпрос, чието условие (when) не е изпълнено, е скрит и не
    /// влиза в отговорите.
    /// </summary>
    internal sealed class QuestionsView : FlowLayoutPanel
    {
        readonly Recipe _recipe;
        readonly Dictionary<string, object> _profile;
        readonly List<Field> _fields = new List<Field>();
        /// <summary>
        /// Ids whose rows the latest Collect hid; Validate skips them.
        /// </summary>
        readonly HashSet<string> _hidden = new HashSet<string>();

        /// <summary>
        /// Options keeps the parsed options in the same order as the combo or list items, so an
        /// item index maps back to its option's value.
        /// </summary>
        sealed class Field { public Dictionary<string, object> Q; public List<Dictionary<string, object>> Options; public Control Row, Input; }

        public QuestionsView(Recipe recipe, Dictionary<string, object> profile)
        {
            _recipe = recipe;
            _profile = profile;
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            AutoScroll = true;
            Padding = new Padding(18, 16, 18, 8);
            BackColor = Theme.Back;
            // The extension methods return empties for a null dictionary, so a null profile gives
            // no prefilled answers and no locked ids.
            var card = new CardPanel(profile != null ? "Профил: " + profile.S("name") : "Отговори");
            var given = profile.D("answers");
            var locked = new HashSet<string>(profile.A("locked").Select(Convert.ToString));
            foreach (var q in recipe.Questions)
            {
                string id = q.S("id"), type = q.S("type", "text");
                object v;
                // A profile answer wins over the default, even when that answer is null.
                if (!given.TryGetValue(id, out v)) v = q.ContainsKey("default") ? q["default"] : null;
                var row = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 4, 0, 4) };
                string label = q.S("label", id) + (q.B("required") ? " *" : "");
                Control input;
                var options = q.A("options").Select(J.D).ToList();
                if (type == "check")
                    input = new CheckBox { Text = label, AutoSize = true, Checked = v is bool ? (bool)v : Convert.ToString(v) == "true" };
                else if (type == "choice")
                {
                    var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
                    foreach (var o in options) c.Items.Add(o.S("label", o.S("value")));
                    // FindIndex gives -1 when no option matches, which leaves the box with no
                    // selection; Value then reads it as null.
                    c.SelectedIndex = options.FindIndex(o => o.S("value") == Convert.ToString(v));
                    input = c;
                }
                else if (type == "multi")
                {
                    // The option count is clamped to 2–8 visible rows of 22 px plus 6; for
                    // example, 5 options give 5*22+6 = 116 px.
                    var l = new CheckedListBox { Width = 360, Height = Math.Min(8, Math.Max(2, options.Count)) * 22 + 6, CheckOnClick = true };
                    var chosen = (v as object[] ?? new object[0]).Select(Convert.ToString).ToList();
                    foreach (var o in options) l.Items.Add(o.S("label", o.S("value")), chosen.Contains(o.S("value")));
                    input = l;
                }
                else if (type == "password") input = new SecretBox { Width = 360, Secret = Convert.ToString(v) };
                else input = new TextBox { Width = 360, Text = Convert.ToString(v) };
                // A check box shows its label as its own text, so it gets no separate label.
                if (type != "check") row.Controls.Add(new Label { Text = label, Font = Theme.Label, AutoSize = true, Margin = new Padding(0, 4, 0, 2) });
                row.Controls.Add(input);
                if (locked.Contains(id))
                {
                    // Text boxes stay readable and selectable; other controls are disabled
                    // instead.
                    if (input is TextBoxBase) ((TextBoxBase)input).ReadOnly = true; else input.Enabled = false;
                }
                // Всяка промяна може да покаже или скрие въпрос, който зависи от нея.
                EventHandler changed = delegate { Collect(); };
                input.TextChanged += changed;
                if (input is CheckBox) ((CheckBox)input).CheckedChanged += changed;
                if (input is ComboBox) ((ComboBox)input).SelectedIndexChanged += changed;
                // ItemCheck идва преди отметката да се смени — условията се смятат след нея.
                if (input is CheckedListBox) ((CheckedListBox)input).ItemCheck += delegate { if (IsHandleCreated) BeginInvoke((Action)delegate { Collect(); }); };
                _fields.Add(new Field { Q = q, Options = options, Row = row, Input = input });
                card.Controls.Add(row);
            }
            Controls.Add(card);
            Collect();
        }

        static object Value(Field f)
        {
            Control input = f.Input;
            var options = f.Options;
            if (input is CheckBox) return ((CheckBox)input).Checked;
            // The selected index is valid for options because the items were added in the same
            // order.
            if (input is ComboBox) { int i = ((ComboBox)input).SelectedIndex; return i < 0 ? null : options[i].S("value"); }
            if (input is CheckedListBox) return ((CheckedListBox)input).CheckedIndices.Cast<int>().Select(i => options[i].S("value")).ToList();
            // Text is trimmed but a secret is not; an empty result becomes null and is not stored.
            string s = input is SecretBox ? ((SecretBox)input).Secret : input.Text.Trim();
            return s.Length == 0 ? null : s;
        }

        /// <summary>
        /// The visible answers in order (a hidden question is left out and its row hidden); then the
        /// chosen options' "sets" for ids not yet answered, the profile's answers that are not
        /// questions (such as mi.versions), and the password and local_only ids marked secret.
        /// </summary>
        public Answers Collect()
        {
            var a = new Answers();
            _hidden.Clear();
            foreach (var f in _fields)
            {
                string id = f.Q.S("id");
                // The condition sees only the answers gathered so far in this loop. A condition on
                // a later or hidden question therefore finds no answer and fails unless it wants
                // "".
                bool on = Logic.When(f.Q.D("when"), a);
                f.Row.Visible = on;
                if (!on) { _hidden.Add(id); continue; }
                object v = Value(f);
                if (v != null) a.Values[id] = v;
                if (Answers.IsSecret(f.Q)) a.Secret.Add(id);
            }
            // A visible choice's "sets" fill only ids that still have no answer, so a direct
            // answer wins. If two choices set the same id, the earlier field wins.
            foreach (var f in _fields.Where(f => !_hidden.Contains(f.Q.S("id")) && f.Input is ComboBox && ((ComboBox)f.Input).SelectedIndex >= 0))
                foreach (var kv in f.Options[((ComboBox)f.Input).SelectedIndex].D("sets"))
                    if (!a.Values.ContainsKey(kv.Key)) a.Values[kv.Key] = Answers.Plain(kv.Value);
            var ids = new HashSet<string>(_recipe.Questions.Select(q => q.S("id")));
            // These assignments are unconditional, so a profile value overwrites any "sets" value
            // with the same key.
            foreach (var kv in _profile.D("answers").Where(kv => !ids.Contains(kv.Key)))
                a.Values[kv.Key] = Answers.Plain(kv.Value);
            return a;
        }

        /// <summary>
        /// Null when valid; a message for an empty required visible question. An empty password
        /// question with "generate" gets a generated password, shown once, and "" keeps the page
        /// without a message.
        /// </summary>
        public string Validate(Answers a)
        {
            foreach (var f in _fields)
            {
                var q = f.Q;
                string id = q.S("id");
                // Hidden questions and questions already answered are skipped.
                if (_hidden.Contains(id) || !string.IsNullOrEmpty(a.Str(id))) continue;
                if (q.S("type") == "password" && q.ContainsKey("generate"))
                {
                    // The "generate" value is converted to an int and passed as the argument. The
                    // cast holds because a password question always gets a SecretBox.
                    string pw = Passwords.Generate(Convert.ToInt32(q["generate"]));
                    ((SecretBox)f.Input).Secret = pw;
                    a.Values[id] = pw;
                    Passwords.Show(FindForm(), pw);
                    // Returns on the first generated password, so the remaining fields are checked
                    // only on a later call.
                    return "";
                }
                // Questions are checked in field order, and only the first empty required one is
                // reported.
                if (q.B("required")) return "Попълни „" + q.S("label", id) + "“.";
            }
            return null;
        }
    }
}
