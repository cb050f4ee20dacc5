/*
 * Keeps an interrupted run across a restart as one JSON file in the common application data
 * folder, and manages the logon task that resumes it. PutAnswers splits the answers into plain
 * values and DPAPI-protected secrets. Save writes them with the plan position, the signed bundle
 * text and the log; Load reads them back, after which GetAnswers rebuilds an Answers object.
 * Schedule registers the resume task and Clear removes both the file and the task. PendingReboot
 * reads the registry markers that Actions.Run compares before and after each step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace Podgotvitelyat
{
    /// <summary>
    /// Прекъснатата работа за рестарта по средата: докъде стигна планът, подписаният пакет,
    /// отговорите (тайните — шифровани с DPAPI за текущия потребител) и дневникът.
    /// </summary>
    internal sealed class RunState
    {
        /// <summary>
        /// LoadFrom returns null for a file whose schema value differs from this.
        /// </summary>
        const string Schema = "podgotvitelyat.state";
        /// <summary>
        /// Both Schedule and Clear use this name, so they address the same task.
        /// </summary>
        public const string TaskName = "Подготвителят - продължение";

        /// <summary>
        /// KeyId, Payload and Sig hold the signed bundle exactly as received, so Api.VerifyBundle
        /// can check it again.
        /// </summary>
        public string Email, Sid, User, Machine, Created, KeyId, Payload, Sig, Result, Reason, LogText;
        public int Next, Total;
        public long InstallId;
        public bool NeedsRestart;
        /// <summary>
        /// Counts per key; Count gives 0 for a key never recorded.
        /// </summary>
        public Dictionary<string, int> Restarts = new Dictionary<string, int>();
        Dictionary<string, object> _answers = new Dictionary<string, object>();
        Dictionary<string, object> _secrets = new Dictionary<string, object>();

        static string DefaultPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Podgotvitelyat", "state.json"); }
        }

        public int Count(string key) { int n; return Restarts.TryGetValue(key, out n) ? n : 0; }

        /// <summary>Secret values are kept only in protected form, never as plain text.</summary>
        public void PutAnswers(Answers a)
        {
            // Both maps are replaced, so earlier answers are dropped rather than merged.
            _answers = new Dictionary<string, object>();
            _secrets = new Dictionary<string, object>();
            foreach (var kv in a.Values)
            {
                if (a.Secret.Contains(kv.Key))
                    _secrets[kv.Key] = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(a.Str(kv.Key) ?? ""), null, DataProtectionScope.CurrentUser));
                else _answers[kv.Key] = kv.Value;
            }
        }

        /// <summary>Lists come back as List&lt;string&gt;, objects as Dictionary&lt;string, string&gt;.</summary>
        public Answers GetAnswers(IEnumerable<Dictionary<string, object>> questions)
        {
            var a = new Answers();
            foreach (var kv in _answers)
            {
                var obj = kv.Value as Dictionary<string, object>;
                // Nested objects such as mi.versions come back as string maps and arrays as
                // List<string>. Logic.VersionFor reads through IDictionary, so either map form
                // works.
                a.Values[kv.Key] = obj != null ? obj.ToDictionary(x => x.Key, x => Convert.ToString(x.Value)) : Answers.Plain(kv.Value);
            }
            foreach (var kv in _secrets)
            {
                // Unprotect throws if another account runs this, or if the stored text is not
                // valid Base64.
                a.Values[kv.Key] = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Convert.ToString(kv.Value)), null, DataProtectionScope.CurrentUser));
                a.Secret.Add(kv.Key);
            }
            // Secret question ids are marked even without a stored value, so later logging still
            // masks them.
            foreach (var q in questions)
                if (Answers.IsSecret(q)) a.Secret.Add(q.S("id"));
            return a;
        }

        public void Save() { SaveTo(DefaultPath, true); }

        public void SaveTo(string path, bool hidden)
        {
            // Creates the folder on first save; it does nothing if the folder exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Скритият файл не се презаписва в Windows — атрибутът се маха и после се слага пак.
            if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
            var d = new Dictionary<string, object>
            {
                { "schema", Schema }, { "app", AppInfo.Full }, { "email", Email }, { "sid", Sid }, { "user", User },
                { "machine", Machine }, { "created", Created }, { "key_id", KeyId }, { "payload", Payload }, { "sig", Sig },
                { "next", Next }, { "total", Total }, { "install_id", InstallId }, { "needs_restart", NeedsRestart },
                { "result", Result }, { "reason", Reason }, { "restarts", Restarts }, { "answers", _answers },
                { "secrets", _secrets }, { "log", LogText },
            };
            File.WriteAllText(path, J.Write(d), Encoding.UTF8);
            // The hidden flag is set again after the write.
            if (hidden) File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
        }

        public static RunState Load() { return LoadFrom(DefaultPath); }

        /// <summary>Null when there is no file or it has another schema; an unreadable file throws.</summary>
        public static RunState LoadFrom(string path)
        {
            if (!File.Exists(path)) return null;
            // Malformed JSON throws here, unlike a missing file or a wrong schema.
            var d = J.D(J.Parse(File.ReadAllText(path, Encoding.UTF8)));
            if (d.S("schema") != Schema) return null;
            return new RunState
            {
                Email = d.S("email"), Sid = d.S("sid"), User = d.S("user"), Machine = d.S("machine"),
                Created = d.S("created"), KeyId = d.S("key_id"), Payload = d.S("payload"), Sig = d.S("sig"),
                Next = Convert.ToInt32(d["next"]), Total = Convert.ToInt32(d["total"]), InstallId = Convert.ToInt64(d["install_id"]),
                NeedsRestart = d.B("needs_restart"), Result = d.S("result"), Reason = d.S("reason"), LogText = d.S("log", ""),
                Restarts = d.D("restarts").ToDictionary(kv => kv.Key, kv => Convert.ToInt32(kv.Value)),
                _answers = d.D("answers"), _secrets = d.D("secrets"),
            };
        }

        /// <summary>Трие файла и задачата за продължаване; каквото го няма, не е грешка.</summary>
        public static void Clear()
        {
            // Each cleanup has its own try, so a failed file delete still lets the task removal
            // run.
            try { if (File.Exists(DefaultPath)) { File.SetAttributes(DefaultPath, FileAttributes.Normal); File.Delete(DefaultPath); } } catch (Exception) { }
            // /F skips confirmation; a task that does not exist only makes schtasks fail, which is
            // ignored.
            try { Exec.Run(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), "/Delete /TN \"" + TaskName + "\" /F", null, 60); } catch (Exception) { }
        }

        /// <summary>A logon task with the highest privileges that starts the program with --resume.</summary>
        public static void Schedule()
        {
            // The path is wrapped in escaped quotes so spaces in it survive, and --resume stays
            // outside them. /IT makes the task run only while the user is logged on interactively.
            var r = Exec.Run(Path.Combine(Environment.SystemDirectory, "schtasks.exe"),
                "/Create /F /TN \"" + TaskName + "\" /SC ONLOGON /RL HIGHEST /RU \"" + CurrentUser() + "\" /IT /TR \"\\\"" +
                typeof(RunState).Assembly.Location + "\\\" --resume\"", null, 60);
            // A nonzero exit code throws with schtasks' own output attached.
            if (r.Code != 0) throw new Exception("schtasks: " + (r.Err + r.Out).Trim());
        }

        /// <summary>SID на акаунта; където средата няма такъв (Mono) — името му.</summary>
        public static string CurrentSid()
        {
            try { using (var id = WindowsIdentity.GetCurrent()) if (id.User != null) return id.User.Value; }
            catch (Exception) { }
            return CurrentUser();
        }

        public static string CurrentUser() { return Environment.UserDomainName + "\\" + Environment.UserName; }

        /// <summary>Кратка причина, ако Windows чака рестарт, иначе null.</summary>
        public static string PendingReboot()
        {
            // Uses the 64-bit registry view, so a 32-bit process reads the real keys and not the
            // redirected ones. The first marker found gives the reason.
            using (var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (var k = hk.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
                    if (k != null) return "обслужване на компоненти";
                using (var k = hk.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                    if (k != null) return "Windows Update";
                using (var k = hk.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
                {
                    // The value is a multi-string that can hold empty entries, so only a non-empty
                    // entry counts as pending.
                    var v = k == null ? null : k.GetValue("PendingFileRenameOperations") as string[];
                    if (v != null && v.Any(s => !string.IsNullOrEmpty(s))) return "чакащи преименувания на файлове";
                }
            }
            return null;
        }
    }
}
