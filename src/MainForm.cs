/*
 * Runs a technician through signing in, answering a recipe's questions, reviewing the resulting
 * plan of steps and running it, with the log shown live and sent in pieces to the server. Sign-in
 * and the bundle download run on a worker thread; on success the form either builds the questions
 * page or, when a saved run is pending, restores the earlier answers and plan and resumes.
 * Execution runs on its own thread and goes back to the UI through Ui. When a step needs Windows
 * restarted, RestartMidway saves a RunState and schedules a continuation, and StartUp picks it up
 * on the next launch. The recipe, answers, plan and signed bundle parts are kept in fields so that
 * later pages and the saved state share them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Windows.Forms;

namespace Podgotvitelyat
{
    /// <summary>Главен прозорец — вход, въпроси, план, изпълнение.</summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// One client instance holds the signed-in session for the whole form: Who and
        /// RestartMidway read its User, run steps report through it, and the Exit button logs it
        /// out.
        /// </summary>
        readonly Api _api = new Api();
        readonly HeaderBar _head = new HeaderBar();
        /// <summary>
        /// Content area between header and footer; Page empties it and puts in the current page's
        /// body.
        /// </summary>
        readonly Panel _page = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Back };
        /// <summary>
        /// Right-to-left flow, so the first button passed to Page is the rightmost and later ones
        /// line up to its left.
        /// </summary>
        readonly FlowLayoutPanel _foot = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 62, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(16, 12, 16, 10), BackColor = Color.White
        };

        /// <summary>
        /// Holder for an optional control at the footer's left. Page adds it after the buttons, so
        /// in the right-to-left flow it lands to their left.
        /// </summary>
        readonly Panel _footLeft = new Panel { Width = 520, Height = 40, BackColor = Color.White };

        Recipe _recipe;
        QuestionsView _questions;
        Answers _answers;
        /// <summary>
        /// Built by Logic.Plan from the recipe and answers. On resume its Count must equal the
        /// saved Total, because the saved Next indexes into it.
        /// </summary>
        List<PlanStep> _plan;
        /// <summary>
        /// True when the program was started to resume. StartUp then skips asking and goes straight
        /// to resuming.
        /// </summary>
        readonly bool _resumeArg;
        /// <summary>
        /// Set only by StartUp when a saved run is accepted. While it is non-null the login page
        /// switches to resume mode and a successful login goes to ContinueResume.
        /// </summary>
        RunState _resume;
        /// <summary>
        /// The chosen recipe profile, or null for none. It is kept across page changes so the
        /// profile picker and QuestionsView stay in step.
        /// </summary>
        Dictionary<string, object> _profile;
        /// <summary>
        /// Key id, payload and signature of the verified bundle. They are saved in RunState so the
        /// recipe can be verified again after a restart.
        /// </summary>
        string _bundleKeyId, _bundlePayload, _bundleSig;

        public MainForm(bool resumeArg = false)
        {
            _resumeArg = resumeArg;
            Text = "Подготвителят " + AppInfo.Full;
            // If the icon can't be extracted, the form keeps its default icon rather than failing.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
            Font = Theme.Base;
            BackColor = Theme.Back;
            ClientSize = new Size(920, 760);
            MinimumSize = new Size(760, 600);
            StartPosition = FormStartPosition.CenterScreen;

            // хедър и подножие са на място — страниците сменят само съдържанието между тях
            var rule = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Theme.Border };
            // Order matters for docking: the last control added docks first. The header takes the
            // top, the footer the bottom, the one-pixel rule sits just above the footer, and
            // _page, added first, fills what is left.
            Controls.Add(_page);
            Controls.Add(rule);
            Controls.Add(_foot);
            Controls.Add(_head);

            // The login page is built before the form appears. StartUp waits for Shown so its
            // message boxes have a visible owner window.
            ShowLogin();
            Shown += delegate { StartUp(); };
        }

        /// <summary>Старт: дали има прекъсната работа от рестарта (или ключът /resume).</summary>
        void StartUp()
        {
            // Load returns null when there is no interrupted run. A file that can't be read is
            // reported, deleted and treated as none.
            RunState st = null;
            try { st = RunState.Load(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Файлът с прекъснатата работа не се чете (" + ex.Message +
                    ") — започваме отначало.", "Подготвителят",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                RunState.Clear();
            }
            // With nothing to resume, a /resume launch still calls Clear, and the normal login
            // page already on screen stays.
            if (st == null) { if (_resumeArg) RunState.Clear(); return; }
            // Progress is shown 1-based: saved Next = 2 and Total = 10 read as "стъпка 3 от 10".
            var where = "стъпка " + (st.Next + 1) + " от " + st.Total + ", започната " + st.Created +
                        " (" + st.Email + ")";
            // The saved state belongs to another Windows account. The user may delete it, but can
            // never continue it from here.
            if (st.Sid != RunState.CurrentSid())
            {
                // друг потребител на Windows — старият вход е шифриран за него; не може да продължи
                if (MessageBox.Show(this, "На " + Environment.MachineName + " има прекъсната работа — " + where +
                        ", от потребителя " + st.User + " на Windows. Продължава само с него (паролите в нея са шифровани за него)." +
                        "\n\nДа я изтрия ли и да започнем отначало?",
                        "Подготвителят", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    RunState.Clear();
                return;
            }
            // Without the resume switch the technician is asked. Any answer but Yes deletes the
            // saved run.
            if (!_resumeArg && MessageBox.Show(this, "На " + Environment.MachineName + " има прекъсната работа — " + where +
                    ".\nПричина: " + st.Reason + "\n\nДа продължа ли? (Не — изтривам я и започваме отначало.)",
                    "Подготвителят", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            { RunState.Clear(); return; }
            // Setting _resume and rebuilding the login page gives the resume caption, the saved
            // email filled in, focus on the password and no registration link.
            _resume = st;
            ShowLogin(); // логинът е на място; след него продължаваме
        }

        /// <summary>След логин в рестартиралия се Windows — взима клиента по запис и продължава плана.</summary>
        void ContinueResume(Dictionary<string, object> fresh)
        {
            try
            {
                // запазената подписана рецепта се проверява отново; файловете се опресняват от новия вход
                _recipe = new Recipe(Api.VerifyBundle(_resume.KeyId, _resume.Payload, _resume.Sig));
                // File entries are taken from the bundle just fetched after login, while questions
                // and steps stay those of the saved bundle.
                _recipe.RefreshFiles(fresh);
                _bundleKeyId = _resume.KeyId; _bundlePayload = _resume.Payload; _bundleSig = _resume.Sig;
                // Saved answers are rebuilt against the recipe's questions, so the plan below is
                // computed from the same inputs as before the restart.
                _answers = _resume.GetAnswers(_recipe.Questions);
                _plan = Logic.Plan(_recipe, _answers);
                // A plan of a different length would make the saved step index meaningless. For
                // example, 11 steps now against a saved Total of 12 aborts the resume.
                if (_plan.Count != _resume.Total)
                    throw new Exception("планът след рестарта е друг (" + _plan.Count + " стъпки, а бяха " + _resume.Total + ")");
                // The wait cursor was turned on by the login click and is not turned off in the
                // login success path, so it is cleared here on both outcomes.
                UseWaitCursor = false;
                ShowRun(false, _resume);
            }
            catch (Exception ex)
            {
                UseWaitCursor = false;
                MessageBox.Show(this, "Продължението не тръгна: " + ex.Message +
                    "\n\nЗатвори и пусни Подготвителя отново — ще предложи да започнем отначало.",
                    "Подготвителят", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The in-memory resume is dropped, but the saved file is not cleared, so the next
                // launch finds it again in StartUp.
                _resume = null;
                Close();
            }
        }

        /// <summary>
        /// Every page goes through here: it sets the header, replaces body and footer contents, and
        /// hides the footer when there are neither buttons nor a left control, as on the login
        /// page.
        /// </summary>
        void Page(string title, string sub, Control body, Control left, params Button[] buttons)
        {
            _head.Set(title, sub);
            _page.Controls.Clear();
            if (body != null) { body.Dock = DockStyle.Fill; _page.Controls.Add(body); }
            _foot.Controls.Clear();
            foreach (var b in buttons) { b.Margin = new Padding(8, 0, 0, 0); _foot.Controls.Add(b); }
            _footLeft.Controls.Clear();
            // The left control sits 9 pixels down inside the 40-pixel holder, roughly level with
            // the buttons.
            if (left != null) { left.Location = new Point(0, 9); _footLeft.Controls.Add(left); _foot.Controls.Add(_footLeft); }
            _foot.Visible = (buttons.Length > 0 || left != null);
        }

        /// <summary>
        /// Reads _recipe.Body, so it may only be called once a recipe is loaded, that is on the
        /// questions, plan and run pages.
        /// </summary>
        string Who()
        { return J.S(_api.User, "name", null) + " · " + J.S(_api.User, "email", null) + "   ·   машина " + Environment.MachineName + "   ·   рецепта v" + J.S(_recipe.Body, "v", null); }

        // ---------------------------------------------------------------- вход

        void ShowLogin()
        {
            var holder = new Panel { BackColor = Theme.Back };
            // In resume mode the card asks to sign in to continue, and the email is filled in from
            // the saved state.
            var card = new CardPanel(_resume != null ? "Влез, за да продължа" : "Влез с профила си") { Padding = new Padding(26, 16, 26, 20) };
            var email = new TextBox { Width = 340, Font = Theme.Base, Text = _resume != null ? _resume.Email : "" };
            var pw = new SecretBox { Width = 340, Font = Theme.Base };
            var msg = new Label { AutoSize = true, ForeColor = Theme.Bad, MaximumSize = new Size(340, 0), Margin = new Padding(0, 8, 0, 0) };
            var login = Theme.Primary("Вход");
            var change = new LinkLabel { Text = "Смяна на паролата", AutoSize = true, LinkColor = Theme.Accent, Margin = new Padding(0, 12, 0, 0) };
            card.Controls.Add(new Label { Text = "Имейл", Font = Theme.Label, AutoSize = true, Margin = new Padding(0, 6, 0, 2) });
            card.Controls.Add(email);
            card.Controls.Add(new Label { Text = "Парола", Font = Theme.Label, AutoSize = true, Margin = new Padding(0, 10, 0, 2) });
            card.Controls.Add(pw);
            login.Margin = new Padding(0, 16, 0, 0);
            card.Controls.Add(login);
            card.Controls.Add(change);
            var register = new LinkLabel { Text = "Нямаш профил? Регистрация", AutoSize = true, LinkColor = Theme.Accent, Margin = new Padding(0, 8, 0, 0) };
            register.LinkClicked += delegate { Register(email.Text.Trim()); };
            // Registering makes no sense while resuming, so the link is left out then.
            if (_resume == null) card.Controls.Add(register);
            card.Controls.Add(msg);
            holder.Controls.Add(card);
            // Keeps the card centred horizontally and a third of the way down, never closer than
            // 10 pixels to the top-left edge.
            holder.Resize += delegate { card.Location = new Point(Math.Max(10, (holder.Width - card.Width) / 2), Math.Max(10, (holder.Height - card.Height) / 3)); };
            // Enter in either field presses Вход.
            AcceptButton = login;
            login.Click += delegate
            {
                msg.Text = "";
                login.Enabled = false;
                UseWaitCursor = true;
                var em = email.Text.Trim();
                // The password is copied out and the box emptied before the worker starts, so it
                // doesn't stay on screen after a try.
                var pw1 = pw.Secret; pw.Secret = "";
                // Login and bundle download run off the UI thread; Background sends the success or
                // failure handler back to the UI thread.
                Background(() => { _api.Login(em, pw1); return _api.GetBundle(); },
                    delegate(Dictionary<string, object> b)
                    {
                        // опит за продължение след рестарт: клиент/ред по запис — без въпроси
                        if (_resume != null) { ContinueResume(b); return; }
                        _recipe = new Recipe(b);
                        // After GetBundle the client exposes the signed parts of that bundle. They
                        // are kept for a later RestartMidway.
                        _bundleKeyId = _api.LastKeyId; _bundlePayload = _api.LastPayload; _bundleSig = _api.LastSig;
                        ShowQuestions();
                    },
                    delegate(Exception ex)
                    {
                        // On failure the server's message is shown, and the button and cursor are
                        // restored for another try.
                        msg.Text = ex.Message;
                        login.Enabled = true;
                        UseWaitCursor = false;
                        pw.Focus();
                    });
            };
            change.LinkClicked += delegate { ChangePassword(email.Text.Trim()); };

            Page("Подготвителят",
                _resume != null
                    ? "Продължение след рестарт — от стъпка " + (_resume.Next + 1) + " от " + _resume.Total + "   ·   " + AppInfo.Full
                    : "Подготовка на работно място — Микроинвест, Сметалото, SQL Server, Windows   ·   " + AppInfo.Full,
                holder, null);
            if (_resume != null) pw.Focus(); else email.Focus();
        }

        void Register(string email)
        {
            // Modal dialog. Api.Register's returned text is shown and the dialog closes. An
            // exception shows its message and keeps the dialog open so the input can be corrected.
            using (var f = new Form
            {
                Text = "Регистрация", ClientSize = new Size(460, 330),
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false, Font = Theme.Base, BackColor = Color.White
            })
            {
                var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Fill, Padding = new Padding(20, 12, 20, 12), WrapContents = false };
                var em = new TextBox { Width = 400, Text = email };
                var nm = new TextBox { Width = 400 };
                var note = new TextBox { Width = 400 };
                var send = Theme.Primary("Изпрати заявката");
                panel.Controls.Add(new Label { Text = "Заявка за профил — ще получиш писмо, когато е одобрен.", AutoSize = true, ForeColor = Theme.Muted, MaximumSize = new Size(400, 0), Margin = new Padding(0, 0, 0, 6) });
                foreach (var row in new[] { Tuple.Create("Имейл", (Control)em), Tuple.Create("Име и фамилия", (Control)nm), Tuple.Create("Фирма / обект (по желание)", (Control)note) })
                {
                    panel.Controls.Add(new Label { Text = row.Item1, Font = Theme.Label, AutoSize = true, Margin = new Padding(0, 6, 0, 2) });
                    panel.Controls.Add(row.Item2);
                }
                send.Margin = new Padding(0, 14, 0, 0);
                panel.Controls.Add(send);
                f.Controls.Add(panel);
                f.AcceptButton = send;
                send.Click += delegate
                {
                    try { MessageBox.Show(f, Api.Register(em.Text.Trim(), nm.Text.Trim(), note.Text.Trim()), "Регистрация", MessageBoxButtons.OK, MessageBoxIcon.Information); f.Close(); }
                    catch (Exception ex) { MessageBox.Show(f, ex.Message, "Регистрация", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                };
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Works in a separate modal dialog and does not touch the main form's session.
        /// </summary>
        void ChangePassword(string email)
        {
            using (var f = new Form
            {
                Text = "Смяна на паролата", ClientSize = new Size(460, 300),
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false, Font = Theme.Base, BackColor = Color.White
            })
            {
                var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Fill, Padding = new Padding(20, 12, 20, 12), WrapContents = false };
                var em = new TextBox { Width = 400, Text = email };
                var old = new SecretBox { Width = 400 };
                var nw = new SecretBox { Width = 400 };
                var nw2 = new SecretBox { Width = 400 };
                var go = Theme.Primary("Смени");
                foreach (var row in new[] { Tuple.Create("Имейл", (Control)em), Tuple.Create("Сегашна парола", (Control)old), Tuple.Create("Нова парола (поне 12 знака)", (Control)nw), Tuple.Create("Новата още веднъж", (Control)nw2) })
                {
                    panel.Controls.Add(new Label { Text = row.Item1, Font = Theme.Label, AutoSize = true, Margin = new Padding(0, 6, 0, 2) });
                    panel.Controls.Add(row.Item2);
                }
                go.Margin = new Padding(0, 14, 0, 0);
                panel.Controls.Add(go);
                f.Controls.Add(panel);
                f.AcceptButton = go;
                go.Click += delegate
                {
                    // Only the two new passwords are compared here. The 12-character minimum
                    // appears in the label text and is not checked in this method.
                    if (nw.Secret != nw2.Secret) { MessageBox.Show(f, "Новите пароли не съвпадат."); return; }
                    // A fresh client is signed in with the current password just to change it, so
                    // _api and its session stay untouched.
                    try { var a = new Api(); a.Login(em.Text.Trim(), old.Secret); MessageBox.Show(f, a.ChangePassword(old.Secret, nw.Secret)); f.Close(); }
                    catch (Exception ex) { MessageBox.Show(f, ex.Message); }
                };
                f.ShowDialog(this);
            }
        }

        // ---------------------------------------------------------------- въпроси

        void ShowQuestions()
        {
            // Clears the wait cursor left from login, and the AcceptButton so Enter doesn't
            // trigger the stale login button.
            UseWaitCursor = false;
            AcceptButton = null;
            // The view is kept between visits, so going back from the plan keeps the answers
            // already entered.
            if (_questions == null)
            {
                // A recipe with exactly one profile gets it chosen automatically the first time.
                if (_profile == null && _recipe.Profiles.Count == 1) _profile = _recipe.Profiles[0];
                _questions = new QuestionsView(_recipe, _profile);
            }
            var next = Theme.Primary("Напред  →");
            var out_ = Theme.Secondary("Изход");
            // Exit logs out and forgets the view and profile, so the next login starts with empty
            // questions.
            out_.Click += delegate { _api.Logout(); _questions = null; _profile = null; ShowLogin(); };

            // при профили в рецептата — видимо място за избор или смяна на профила
            Control right = null;
            if (_recipe.Profiles.Count > 0)
            {
                var bar = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = Color.White };
                bar.Controls.Add(new Label { Text = "Профил:", AutoSize = true, Font = Theme.Label, ForeColor = Theme.Text, Margin = new Padding(0, 6, 8, 0) });
                var pick = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360, Font = Theme.Base };
                pick.Items.Add("(без профил)");
                foreach (var pf in _recipe.Profiles) pick.Items.Add(J.S(pf, "name", null));
                // Item 0 is "(без профил)", so profiles are shifted by one: the second profile,
                // list index 1, shows as item 2. IndexOf returning -1 would select item 0.
                pick.SelectedIndex = _profile == null ? 0 : _recipe.Profiles.IndexOf(_profile) + 1;
                pick.SelectedIndexChanged += delegate
                {
                    // Changing the profile rebuilds the questions view, discarding typed answers,
                    // and redraws the page so the picker shows the new choice.
                    _profile = pick.SelectedIndex <= 0 ? null : _recipe.Profiles[pick.SelectedIndex - 1];
                    _questions = new QuestionsView(_recipe, _profile);
                    ShowQuestions();
                };
                bar.Controls.Add(pick);
                right = bar;
            }

            // Answers are checked before planning; only valid answers reach Logic.Plan and the
            // plan page.
            next.Click += delegate
            {
                var ans = _questions.Collect();
                var err = _questions.Validate(ans);
                // An empty string from Validate means stay on the page without a message; null
                // means the answers are valid.
                if (err == "") return;
                if (err != null) { MessageBox.Show(this, err, "Подготвителят", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // The chosen profile's name is stored among the answer values under "profile".
                if (_profile != null) ans.Values["profile"] = J.S(_profile, "name", null);
                _answers = ans;
                _plan = Logic.Plan(_recipe, _answers);
                ShowPlan();
            };

            // The profile picker, if any, goes in the footer's left slot. Next is rightmost, with
            // Exit to its left.
            Page("Какво ще правим на " + Environment.MachineName, Who(), _questions, right, next, out_);
        }

        void ShowPlan()
        {
            var flow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
                Padding = new Padding(18, 16, 18, 8), BackColor = Theme.Back
            };
            // Card title is the step count and the answer for "client".
            var card = new CardPanel(_plan.Count + " стъпки — " + _answers.Str("client"));
            // Step numbers on the badges run from 1 in plan order.
            int n = 0;
            foreach (var p in _plan)
            {
                var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0, 3, 0, 3) };
                row.Controls.Add(new Label
                {
                    Text = (++n).ToString(), AutoSize = false, Size = new Size(30, 24), TextAlign = ContentAlignment.MiddleCenter,
                    Font = Theme.Label, ForeColor = Color.White, BackColor = Theme.Accent, Margin = new Padding(0, 0, 10, 0)
                });
                row.Controls.Add(new Label { Text = p.Title, AutoSize = true, Font = Theme.Base, ForeColor = Theme.Text, Margin = new Padding(0, 3, 0, 0) });
                card.Controls.Add(row);
            }
            flow.Controls.Add(card);
            // The card widens with the window but never below 520 pixels. For example, a 900-pixel
            // client area with a 17-pixel scrollbar gives 900 − 40 − 17 = 843.
            flow.Resize += delegate { card.MinimumSize = new Size(Math.Max(520, flow.ClientSize.Width - 40 - SystemInformation.VerticalScrollBarWidth), 0); };

            var dry = new CheckBox { Text = "Проба — без промени (проверява линковете и показва какво ще направи)", AutoSize = true, Font = Theme.Base, ForeColor = Theme.Text };
            var go = Theme.Primary("Изпълни");
            var back = Theme.Secondary("←  Назад");
            back.Click += delegate { ShowQuestions(); };
            // The button caption follows the checkbox, so it is clear whether the run will change
            // anything.
            dry.CheckedChanged += delegate { go.Text = dry.Checked ? "Пробвай" : "Изпълни"; };
            go.Click += delegate
            {
                // Only a real run asks for confirmation; a dry run starts at once.
                if (!dry.Checked && MessageBox.Show(this, "Започвам на " + Environment.MachineName + " — " + _plan.Count + " стъпки. Продължавам ли?",
                        "Подготвителят", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                ShowRun(dry.Checked);
            };
            // The dry-run checkbox sits in the footer's left slot.
            Page("План", Who(), flow, dry, go, back);
        }

        /// <summary>
        /// Runs the plan from step 0, or from resumed.Next when continuing after a restart. The
        /// steps run on a background thread; the page only shows progress and the log.
        /// </summary>
        void ShowRun(bool dryRun, RunState resumed = null)
        {
            var top = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Theme.Back, Padding = new Padding(18, 10, 18, 6) };
            var status = new Label { Dock = DockStyle.Top, Height = 26, Font = Theme.Label, ForeColor = Theme.Text };
            // A Maximum of at least 1 keeps the bar valid for an empty plan.
            var bar = new ProgressBar { Dock = DockStyle.Top, Height = 10, Maximum = Math.Max(1, _plan.Count) };
            top.Controls.Add(bar);
            top.Controls.Add(status);
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 0, 18, 12), BackColor = Theme.Back };
            var log = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, Font = Theme.Mono, BackColor = Color.White, BorderStyle = BorderStyle.None, DetectUrls = false };
            body.Controls.Add(log);
            // The top panel is added after the body, so it docks at the top first and the log
            // fills the rest.
            var content = new Panel();
            content.Controls.Add(body);
            content.Controls.Add(top);

            var close = Theme.Secondary("Затвори");
            // Close stays disabled until the run ends or stops for a restart.
            close.Enabled = false;
            var reboot = Theme.Primary("Рестарт сега");
            reboot.Visible = false;
            var attach = Theme.Secondary("Закачи бази…");
            attach.Visible = false;
            close.Click += delegate { Close(); };
            // Assigned on the worker thread; until then the attach handler skips sending.
            Action push = null; // изпраща новата част от дневника до сървъра
            // A restart already needed before a midway restart is carried over from the saved
            // state.
            var ctx = new Ctx { R = _recipe, A = _answers, DryRun = dryRun, NeedsRestart = resumed != null && resumed.NeedsRestart };
            attach.Click += delegate
            {
                // Only local SQL Server instances can be chosen. The dialog writes to the same run
                // log, and the new lines are sent afterwards.
                var insts = SqlAttach.LocalInstances();
                if (insts.Count == 0) { MessageBox.Show(this, "На тази машина няма SQL Server.", "Закачи бази", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                using (var af = new SqlAttachForm(insts, _answers.Str("sql.instance"), ctx.Log)) af.ShowDialog(this);
                if (push != null) push();
            };
            reboot.Click += delegate
            {
                if (MessageBox.Show(this, "Рестарт на " + Environment.MachineName + " след 15 секунди?", "Подготвителят",
                        MessageBoxButtons.YesNo) == DialogResult.Yes)
                { Exec.Run(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r /t 15 /c \"Подготвителят: рестарт, за да влязат промените в сила\"", null, 120); Close(); }
            };

            // Reboot is rightmost, then Attach, then Close. The first two stay hidden until the
            // end.
            Page(dryRun ? "Проба — без промени" : resumed != null ? "Изпълнение — продължение след рестарт" : "Изпълнение", Who(), content, null, reboot, attach, close);

            // дневникът се пази за рестарта по средата и се изпраща до сървъра
            var sb = new StringBuilder();
            // The log from before the restart starts the buffer and is replayed line by line, so
            // Append colours it as it did the first time.
            if (resumed != null)
            {
                sb.Append(resumed.LogText);
                foreach (var ln in resumed.LogText.Replace("\r", "").TrimEnd('\n').Split('\n')) Append(log, ln);
            }
            // Log lines come from the worker thread, so the buffer is locked here and in push, and
            // the text box is updated through Ui without waiting.
            ctx.LogSink = delegate(string s) { lock (sb) sb.AppendLine(s); Ui(delegate { Append(log, s); }); };
            ctx.Status = delegate(string s) { Ui(delegate { status.Text = s; }); };

            // Background thread, so a run still going does not keep the process alive after the
            // form closes.
            new Thread(delegate()
            {
                // The server log id survives a restart. A value of 0 means no server log, and push
                // then does nothing.
                long id = resumed != null ? resumed.InstallId : 0;
                // When resuming, the replayed text counts as already sent. Only text added from
                // now on goes to the server.
                int sent = resumed != null ? sb.Length : 0;
                // Sends only the tail added since the last successful send: with 1200 characters
                // sent and 1500 buffered, 300 go out. On failure sent stays put, so the same text
                // is retried next time.
                push = delegate
                {
                    if (id == 0) return;
                    string logText;
                    lock (sb) logText = sb.ToString();
                    if (logText.Length <= sent) return;
                    try { _api.InstallLog(id, logText.Substring(sent), null); sent = logText.Length; } catch (Exception) { }
                };
                // The result carries over a restart, so a failure before it still marks the whole
                // run as failed.
                string result = resumed != null && !string.IsNullOrEmpty(resumed.Result) ? resumed.Result : "ok";
                // Per-step restart counts, saved with the state, so a step never causes the same
                // restart twice.
                var restarts = resumed != null ? resumed.Restarts : new Dictionary<string, int>();
                int from = resumed != null ? resumed.Next : 0;
                if (resumed == null)
                {
                    // A real or dry first run writes a header with machine, OS and chosen
                    // products; a resumed run writes a separator instead.
                    var products = _answers.Get("mi.products") as List<string> ?? new List<string>();
                    ctx.Log("Подготвителят " + AppInfo.Full + " — " + Environment.MachineName + ", " + OsName() + ", " + (Environment.Is64BitOperatingSystem ? "64" : "32") + " бита");
                    ctx.Log("клиент: " + _answers.Str("client") + (products.Count > 0 ? "; Микроинвест: " + string.Join(", ", products) : "") +
                            (_answers.Str("smetaloto") == "true" ? "; Сметалото" : "") + (_answers.Str("sql.server") == "true" ? "; SQL сървър" : "") +
                            (dryRun ? "; ПРОБА — без промени" : ""));
                    // If the server log can't be opened, the run goes on with id 0 and a note in
                    // the local log.
                    try { id = _api.InstallStart(Environment.MachineName + " · " + AppInfo.Os(), (dryRun ? "[проба] " : "") + _answers.Str("client"), _answers.Public()); }
                    catch (Exception ex) { ctx.Log("(дневникът на сървъра не тръгна: " + ex.Message + ")"); }
                }
                else
                {
                    ctx.Log("");
                    ctx.Log("── продължение след рестарта, " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + " — " + AppInfo.Full + " ──");
                }
                int restartAt = -1; string rkey = null, why = null;
                // Each step is logged and shown as "[i/n]", with the bar at the number of steps
                // already done.
                for (int i = from; i < _plan.Count; i++)
                {
                    var st = _plan[i];
                    int num = i + 1;
                    ctx.Log("");
                    ctx.Log("[" + num + "/" + _plan.Count + "] " + st.Title);
                    Ui(delegate { status.Text = "[" + num + "/" + _plan.Count + "]  " + st.Title; bar.Value = num - 1; });
                    // ако Windows чака рестарт ПРЕДИ стъпка, която го иска — първо рестарт
                    if (J.S(st.Def, "restart_before", null) == "if_pending")
                    {
                        // A non-null value describes why Windows wants a restart. Null means none
                        // is pending, and the step runs.
                        var pend = RunState.PendingReboot();
                        if (pend != null)
                        {
                            // A dry run only reports the restart. If this step already forced one,
                            // the key "b:i" stops a second. Otherwise the loop stops and the
                            // restart happens before step i.
                            if (dryRun) { ctx.Log("  [проба] Windows чака рестарт (" + pend + ") — тук ще рестартирам и ще продължа след входа"); }
                            else if (Count(restarts, "b:" + i) > 0) { ctx.Log("  Windows пак чака рестарт (" + pend + "), но за тази стъпка вече рестартирах — продължавам"); }
                            else { restartAt = i; rkey = "b:" + i; why = "Windows чака рестарт (" + pend + ") преди „" + st.Title + "“"; break; }
                        }
                    }
                    // Reset before every step, so only a restart request made by this step counts
                    // below.
                    ctx.StepRestart = false;
                    try { Actions.Run(ctx, st); ctx.Log("  ✓"); }
                    catch (Exception x)
                    {
                        // A failing step marks the run failed and blocks on the UI thread (wait:
                        // true) for the technician's choice. No stops everything and marks it
                        // aborted.
                        ctx.Log("  ✗ " + x.Message);
                        result = "failed";
                        bool stop = false;
                        Ui(delegate { stop = MessageBox.Show(this, st.Title + ":\n\n" + x.Message + "\n\nПродължавам ли със следващите стъпки?", "Подготвителят", MessageBoxButtons.YesNo, MessageBoxIcon.Error) != DialogResult.Yes; }, wait: true);
                        if (stop) { ctx.Log("спряно от техника"); result = "aborted"; break; }
                    }
                    // The log is sent after each step. Then, in a real run, a step whose
                    // definition says restart_after "if_needed" and which asked for a restart
                    // causes one before the next step. This happens only when the step isn't last
                    // and only once per step (key "a:i").
                    push();
                    // стъпката е поискала рестарт и не е последна — рестарт преди следващата
                    if (!dryRun && ctx.StepRestart && J.S(st.Def, "restart_after", null) == "if_needed" && i + 1 < _plan.Count && Count(restarts, "a:" + i) == 0)
                    { restartAt = i + 1; rkey = "a:" + i; why = "„" + st.Title + "“ иска рестарт, преди да продължа"; break; }
                }
                // A restart is due and its state was saved, so the thread ends here without the
                // final summary. If saving failed, it falls through and finishes as usual.
                if (restartAt >= 0 && RestartMidway(ctx, sb, push, resumed, id, result, restarts, restartAt, rkey, why, status, bar, close, reboot)) return;
                ctx.Log("");
                ctx.Log(result == "ok" ? "ГОТОВО." : result == "aborted" ? "СПРЯНО." : "ГОТОВО С ГРЕШКИ — виж ✗ по-горе.");
                if (ctx.NeedsRestart && !dryRun) ctx.Log("Нужен е рестарт, за да влязат промените в сила.");
                push();
                // An empty text with the result closes the server log for this run.
                try { if (id != 0) _api.InstallLog(id, "", result); } catch (Exception) { }
                // A finished real run removes any saved state. A dry run never reaches
                // RestartMidway, so it has none to remove.
                if (!dryRun) RunState.Clear();
                Ui(delegate
                {
                    // The bar fills even after a stop, and the status colour is Ok only for a
                    // clean run.
                    bar.Value = bar.Maximum;
                    status.Text = result == "ok" ? "Готово" : result == "aborted" ? "Спряно" : "Готово с грешки";
                    status.ForeColor = result == "ok" ? Theme.Ok : Theme.Bad;
                    close.Enabled = true;
                    reboot.Visible = ctx.NeedsRestart && !dryRun;
                    // Attaching databases is offered only after a real run on a machine with a
                    // local SQL Server.
                    attach.Visible = !dryRun && SqlAttach.LocalInstances().Count > 0;
                    if (reboot.Visible) reboot.Focus();
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>Колко пъти вече е рестартирано за дадена стъпка — пази от зацикляне.</summary>
        static int Count(Dictionary<string, int> d, string key)
        { int n; return d.TryGetValue(key, out n) ? n : 0; }

        /// <summary>Рестарт по средата: пази състоянието, насрочва продължаване след входа в Windows и предлага рестарт.</summary>
        bool RestartMidway(Ctx ctx, StringBuilder sb, Action push, RunState resumed, long id, string result,
                           Dictionary<string, int> restarts, int next, string key, string why,
                           Label status, ProgressBar bar, Button close, Button reboot)
        {
            // The Windows account name is logged and shown so the technician signs back in as the
            // same user. The saved state is tied to that account's SID.
            string user = RunState.CurrentUser();
            // The counter goes up before saving, so after the restart the same step's key blocks a
            // repeat of this restart.
            restarts[key] = Count(restarts, key) + 1;
            ctx.Log("  РЕСТАРТ ПО СРЕДАТА: " + why + ".");
            ctx.Log("  След рестарта влез в Windows като " + user + " — Подготвителят тръгва сам и продължава от стъпка " + (next + 1) + "/" + _plan.Count + ".");
            try
            {
                // Everything needed to resume without questions is saved: the signed bundle to
                // verify again, the next step index and total, server log id, result, restart flag
                // and counters.
                var state = new RunState
                {
                    Email = J.S(_api.User, "email", null), Sid = RunState.CurrentSid(), User = user, Machine = Environment.MachineName,
                    Created = resumed == null ? DateTime.Now.ToString("dd.MM.yyyy HH:mm") : resumed.Created,
                    KeyId = _bundleKeyId, Payload = _bundlePayload, Sig = _bundleSig,
                    Next = next, Total = _plan.Count, InstallId = id,
                    NeedsRestart = ctx.NeedsRestart, Result = result, Reason = why, Restarts = restarts
                };
                state.PutAnswers(_answers);
                // The log line below describes the continuation task that runs at logon with
                // administrator rights.
                RunState.Schedule();
                ctx.Log("  задачата за продължаване: „Подготвителят - продължение“ (при вход, с права на администратор)");
                // Sending first and then saving the whole buffer keeps the saved log equal to what
                // the server already has. The resumed run counts all of it as sent.
                push();
                lock (sb) state.LogText = sb.ToString();
                state.Save();
            }
            catch (Exception ex)
            {
                // If saving or scheduling fails, the partial state is removed and false makes the
                // caller finish normally.
                ctx.Log("  ✗ продължаването не се насрочи: " + ex.Message);
                ctx.Log("  Рестартирай ръчно и пусни Подготвителя отново — ще мине стъпките, които вече са направени, бързо.");
                RunState.Clear();
                return false;
            }
            Ui(delegate
            {
                // The bar shows the steps done before the restart point.
                bar.Value = next;
                status.Text = "Нужен е рестарт — продължава сам след входа в Windows";
                status.ForeColor = Theme.Warn;
                close.Enabled = true;
                if (MessageBox.Show(this, why + ".\n\nСлед рестарта влез в Windows като " + user + " —" +
                        " Подготвителят ще тръгне сам и ще продължи от стъпка " + (next + 1) + " от " + _plan.Count +
                        " (ще поиска отново паролата за профила).\n\nРестартирам ли сега (след 30 секунди)?",
                    "Подготвителят — рестарт по средата", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                { Exec.Run(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r /t 30 /c \"Подготвителят: рестарт по средата — продължава след входа\"", null, 120); Close(); }
                else { ctx.Log("  рестартът е отложен — продължава след следващия рестарт (или пусни Подготвителя отново)"); reboot.Visible = true; }
            });
            return true;
        }

        /// <summary>
        /// Bold variant of the monospace font, made once and shared by all step headers.
        /// </summary>
        static readonly Font MonoBold = new Font(Theme.Mono, FontStyle.Bold);
        static void Append(RichTextBox log, string s)
        {
            // Moving the caret to the end with an empty selection makes the colour and font below
            // apply to the appended text.
            log.SelectionStart = log.TextLength;
            log.SelectionLength = 0;
            Color c = Theme.Text;
            Font f = Theme.Mono;
            // Leading spaces are ignored, so indented lines such as "  ✓" or "  ✗ …" still get
            // their colour.
            var t = s.TrimStart();
            // Step headers such as "[3/12]" are bold and accent-coloured. Their ']' comes before
            // position 8, as does that of "[проба] ...", so those lines are named apart and get the
            // muted colour below.
            if (t.StartsWith("[") && !t.StartsWith("[проба]") && t.Contains("/") && t.IndexOf(']') > 0 && t.IndexOf(']') < 8) { c = Theme.Accent; f = MonoBold; }
            else if (t.StartsWith("✓") || t.StartsWith("ГОТОВО.")) c = Theme.Ok;
            else if (t.StartsWith("✗") || t.StartsWith("ГОТОВО С ГРЕШКИ") || t.StartsWith("СПРЯНО")) c = Theme.Bad;
            else if (t.StartsWith("[проба]")) c = Theme.Muted;
            else if (t.StartsWith("Нужен е рестарт")) c = Theme.Warn;
            log.SelectionColor = c;
            log.SelectionFont = f;
            log.AppendText(s + Environment.NewLine);
            // Scrolls so the newest line stays visible.
            log.ScrollToCaret();
        }

        static string OsName()
        {
            // Builds text like "ProductName DisplayVersion (CurrentBuild)". If the key can't be
            // opened, k is null, the call throws, and the .NET OS version string is used instead.
            try { using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                { return k.GetValue("ProductName") + " " + k.GetValue("DisplayVersion") + " (" + k.GetValue("CurrentBuild") + ")"; } }
            catch (Exception) { return Environment.OSVersion.ToString(); }
        }

        void Ui(Action a, bool wait = false)
        {
            // Calls arriving after the form is disposed are dropped.
            if (IsDisposed) return;
            // With wait the worker blocks until the UI thread has run the action, as needed when
            // the action's result is read right after. Otherwise it is queued and the worker moves
            // on.
            if (InvokeRequired) { if (wait) Invoke(a); else BeginInvoke(a); } else a();
        }

        void Background<T>(Func<T> work, Action<T> done, Action<Exception> fail)
        {
            // Result and exception alike go back to the UI thread, so the handlers may touch
            // controls directly.
            new Thread(delegate()
            {
                try { var r = work(); Ui(delegate { done(r); }); }
                catch (Exception ex) { Ui(delegate { fail(ex); }); }
            }) { IsBackground = true }.Start();
        }
    }
}
