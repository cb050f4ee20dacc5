/*
 * Runs one recipe step in one of two ways. It can download an installer listed in the bundle's
 * file table and start it, or it can run an embedded PowerShell script. Either way it records in
 * the shared Ctx whether the step led to a restart. Run dispatches on step.Do and samples the
 * pending-reboot reason before and after the step; Install and Ps return true when the program's
 * exit code asks for a restart. Install starts a download only if its SHA-256 matches the bundle,
 * then waits for the whole process tree. In dry-run mode nothing is downloaded or executed:
 * Install only sends a HEAD request, and both log a marked line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace Podgotvitelyat
{
    /// <summary>Какво вижда една стъпка: рецепта, отговори, проба ли е и къде пише.</summary>
    internal sealed class Ctx
    {
        /// <summary>
        /// Recipe whose Body holds the "files" table that Install looks up by key.
        /// </summary>
        public Recipe R;
        /// <summary>
        /// Answers used to fill templates and installer arguments, and passed to scripts as
        /// environment variables.
        /// </summary>
        public Answers A;
        public bool DryRun;
        /// <summary>
        /// May be null; Log then drops the text silently.
        /// </summary>
        public Action<string> LogSink;
        /// <summary>
        /// Optional progress callback; each caller checks it for null before use.
        /// </summary>
        public Action<string> Status;
        /// <summary>Set by a step whose program asked for a restart; NeedsRestart keeps it for the run.</summary>
        public bool StepRestart;
        public bool NeedsRestart;

        public void Log(string s) { if (LogSink != null) LogSink(s); }
    }

    /// <summary>Стъпките от рецептата: инсталация (install) и вграден скрипт (ps).</summary>
    internal static class Actions
    {
        public static void Run(Ctx ctx, PlanStep step)
        {
            // Reboot reason sampled before the step, where null means none is pending. The
            // after-check below counts only when this was null, so a reboot pending before the
            // step is not blamed on it.
            string before = ctx.DryRun ? null : RunState.PendingReboot();
            bool asked;
            // An unknown Do value throws here, before either restart flag is touched.
            if (step.Do == "install") asked = Install(ctx, step);
            else if (step.Do == "ps") asked = Ps(ctx, step);
            else throw new Exception("непозната стъпка „" + step.Do + "“");
            // Рестарт иска програмата (3010, 1641) или Windows е започнал да го чака по време на стъпката.
            if (!ctx.DryRun && (asked || (before == null && RunState.PendingReboot() != null)))
            {
                // Run only sets these flags and never clears them.
                ctx.StepRestart = true;
                ctx.NeedsRestart = true;
            }
        }

        /// <summary>Вградените скриптове: име → текст.</summary>
        public static Dictionary<string, string> Scripts()
        {
            var asm = typeof(Actions).Assembly;
            var d = new Dictionary<string, string>();
            // Only resources starting with "Scripts." are taken, in name order. Substring(8)
            // strips exactly that eight-character prefix, so "Scripts.setup.ps1" is stored as
            // "setup.ps1". Each call reads every script again.
            foreach (var n in asm.GetManifestResourceNames().Where(n => n.StartsWith("Scripts.")).OrderBy(n => n))
                using (var r = new StreamReader(asm.GetManifestResourceStream(n))) d[n.Substring(8)] = r.ReadToEnd();
            return d;
        }

        static bool Install(Ctx ctx, PlanStep step)
        {
            // The file key from the step, with {item} and {version} filled. For example "{item}
            // {version}" with item "sql" and no pinned version becomes "sql " and is trimmed to
            // "sql".
            string key = Logic.Fill(step.Def.S("file"), ctx.A, step.Def.S("item"));
            // D returns an empty dictionary for a missing key, so an unknown file surfaces as a
            // null url on the next lines rather than as an exception.
            var f = ctx.R.Body.D("files").D(key);
            string url = f.S("url");
            if (url == null) throw new Exception("файлът „" + key + "“ не е в пакета");
            // The local name is the last path segment of the link, percent-decoded, so
            // ".../My%20Setup.exe" becomes "My Setup.exe".
            string name = Uri.UnescapeDataString(new Uri(url).Segments.Last());
            // Unmasked values are used for the real command line; only the logged copy masks
            // secrets.
            string args = Args(step.Def.S("args"), ctx.A, false);
            if (ctx.DryRun)
            {
                // Пробата само проверява линка — нищо не се тегли и не се пуска.
                var req = WebRequest.Create(url);
                // Thirty-second timeout; any WebException is rethrown with the file key in the
                // message.
                req.Method = "HEAD";
                req.Timeout = 30000;
                try { using (req.GetResponse()) { } }
                catch (WebException ex) { throw new Exception("линкът на „" + key + "“ не отговаря: " + ex.Message); }
                ctx.Log("  [проба] " + name + " " + Args(step.Def.S("args"), ctx.A, true));
                return false;
            }
            // A shared temp folder, so a file with the same name as an earlier download overwrites
            // it.
            string dir = Path.Combine(Path.GetTempPath(), "Podgotvitelyat");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            ctx.Log("  тегля " + name + "…");
            if (ctx.Status != null) ctx.Status("тегля " + name);
            using (var wc = new WebClient()) wc.DownloadFile(url, path);
            string hash;
            using (var sha = SHA256.Create()) using (var s = File.OpenRead(path))
                hash = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "");
            // A bundle entry without sha256 yields null, which never matches, so the file is
            // deleted and not started.
            if (!string.Equals(hash, f.S("sha256"), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                throw new Exception("контролната сума на " + name + " не съвпада — файлът не се пуска");
            }
            ctx.Log("  " + name + " " + Args(step.Def.S("args"), ctx.A, true));
            int code;
            using (var p = Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                // Инсталаторите често пускат други процеси и излизат — чакаме и тях.
                WaitDescendants(p.Id, ctx);
                code = p.ExitCode;
            }
            // Both codes mean success with a restart request; any other nonzero code fails the
            // step.
            if (code == 3010 || code == 1641) { ctx.Log("  " + name + " иска рестарт (код " + code + ")"); return true; }
            if (code != 0) throw new Exception(name + " излезе с код " + code);
            return false;
        }

        static bool Ps(Ctx ctx, PlanStep step)
        {
            string name = step.Def.S("script");
            string text;
            // "?? \"\"" keeps TryGetValue from receiving a null key.
            if (!Scripts().TryGetValue(name ?? "", out text)) throw new Exception("няма вграден скрипт „" + name + "“");
            if (ctx.DryRun) { ctx.Log("  [проба] скрипт „" + name + "“"); return false; }
            // Всеки отговор отива в PREP_<ID>: главни букви, '.' като '_'.
            var env = ctx.A.Values.Keys.ToDictionary(k => "PREP_" + k.ToUpperInvariant().Replace('.', '_'), k => ctx.A.Str(k) ?? "");
            if (ctx.Status != null) ctx.Status("скрипт „" + name + "“");
            // The limit is 3600 seconds; past it Exec kills PowerShell and throws.
            var res = Exec.Ps(text, env, 3600);
            // Stdout comes first and then stderr, not interleaved; blank lines are dropped.
            foreach (var ln in (res.Out + res.Err).Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0)) ctx.Log("  " + ln);
            // For scripts only 3010 counts as a restart request; 1641 or any other nonzero code
            // throws.
            if (res.Code == 3010) return true;
            if (res.Code != 0) throw new Exception("скриптът „" + name + "“ излезе с код " + res.Code);
            return false;
        }

        /// <summary>{id} filled from the answers; for the log the secret values are shown as ***.</summary>
        static string Args(string args, Answers a, bool masked)
        {
            // Each {id} without nested braces is replaced, and an unknown id becomes "". For
            // example "/q /pw={pw}" with pw secret logs as "/q /pw=***".
            return Regex.Replace(args ?? "", @"\{([^{}]+)\}", m =>
                masked && a.Secret.Contains(m.Groups[1].Value) ? "***" : a.Str(m.Groups[1].Value) ?? "");
        }

        /// <summary>
        /// Sequential Unicode layout matching the Toolhelp entry; szExeFile is a fixed
        /// 260-character buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PROCESSENTRY32W
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
        }

        const uint TH32CS_SNAPPROCESS = 2;
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool Process32FirstW(IntPtr snap, ref PROCESSENTRY32W e);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool Process32NextW(IntPtr snap, ref PROCESSENTRY32W e);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Waits until no process descended from pid is alive. The Toolhelp snapshot keeps the parent
        /// id of an orphan, so the children of an installer that has already exited still count.
        /// </summary>
        public static void WaitDescendants(int pid, Ctx ctx)
        {
            var t0 = DateTime.Now;
            while (true)
            {
                var all = new List<PROCESSENTRY32W>();
                IntPtr snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
                // The snapshot call signals failure with either a null or an INVALID_HANDLE_VALUE
                // (-1) handle, so both are checked.
                if (snap == IntPtr.Zero || snap == new IntPtr(-1)) throw new Exception("списъкът на процесите не се чете");
                try
                {
                    // dwSize must hold the struct size before the first call. Each entry is copied
                    // into the list because the struct is reused.
                    var e = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32W)) };
                    for (bool ok = Process32FirstW(snap, ref e); ok; ok = Process32NextW(snap, ref e)) all.Add(e);
                }
                finally { CloseHandle(snap); }
                // Seeded with the root id, which is not put in left, so only descendants keep the
                // wait going. The pass repeats until nothing new is added, because a grandchild
                // can come before its parent in the snapshot. For example, with 100→200→300 and
                // 300 listed first, pass one adds 200, pass two adds 300, and pass three adds
                // nothing.
                var tree = new HashSet<uint> { (uint)pid };
                var left = new List<PROCESSENTRY32W>();
                for (bool grew = true; grew; )
                {
                    grew = false;
                    foreach (var e in all)
                        if (!tree.Contains(e.th32ProcessID) && tree.Contains(e.th32ParentProcessID))
                        { tree.Add(e.th32ProcessID); left.Add(e); grew = true; }
                }
                // The loop has no time limit; the status line only shows elapsed seconds.
                if (left.Count == 0) return;
                if (ctx.Status != null)
                    ctx.Status("чакам " + string.Join(", ", left.Select(e => e.szExeFile).Distinct()) + " (" +
                        (int)(DateTime.Now - t0).TotalSeconds + " с)");
                // Polls every half second with a fresh snapshot.
                Thread.Sleep(500);
            }
        }
    }
}
