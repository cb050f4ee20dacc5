/*
 * Shared helpers for the tests: logging in and fetching the recipe, building Answers from pairs,
 * running the program under Mono as a child process, reading logs under Var and searching control
 * trees. The assembly attribute turns off parallel runs because tests share the server, the files
 * and environment variables.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Podgotvitelyat.Tests
{
    /// <summary>What the tests share: the stand-ins that stubs/test.sh started, and the program.</summary>
    static class Stand
    {
        public const string Email = "tehnik@prep.invalid", Password = "Proba-Parola-2026";
        /// <summary>
        /// Read on every access. If PREP_STUBS_VAR is unset this is null, and Path.Combine then
        /// throws.
        /// </summary>
        public static string Var { get { return Environment.GetEnvironmentVariable("PREP_STUBS_VAR"); } }

        public static Recipe Recipe()
        {
            var api = new Api();
            api.Login(Email, Password);
            return new Recipe(api.GetBundle());
        }

        public static Answers Answers(params object[] kv)
        {
            var a = new Answers();
            // Keys are at even indexes and values follow them. Answers("a", 1, "b", true) sets a=1
            // and b=true, a repeated key keeps its last value, and an odd count throws.
            for (int i = 0; i < kv.Length; i += 2) a.Values[(string)kv[i]] = kv[i + 1];
            return a;
        }

        /// <summary>The program itself under Mono, as its console switches are run.</summary>
        public static Tuple<int, string> Run(string args, string env = null, string value = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + args)
            { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            // The variable is set only in the child's environment.
            if (env != null) psi.EnvironmentVariables[env] = value;
            using (var p = Process.Start(psi))
            {
                // All output is read before WaitForExit, so a full pipe cannot stall the child.
                // Standard error is not captured.
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return Tuple.Create(p.ExitCode, o);
            }
        }

        public static string Log(string file) { string f = Path.Combine(Var, file); return File.Exists(f) ? File.ReadAllText(f) : ""; }

        public static T Find<T>(Control c, Func<T, bool> ok) where T : Control
        {
            // Searches depth-first. Each child counts either as itself, if it matches, or as the
            // result from inside it, and the first non-null wins, so earlier siblings' subtrees
            // come first. Returns null when nothing matches.
            return c.Controls.Cast<Control>().Select(x => x is T && ok((T)x) ? (T)x : Find(x, ok)).FirstOrDefault(x => x != null);
        }
    }
}
