/*
 * This is the program entry point; it chooses a mode from the first argument. Several console
 * modes exist: a self-test against the server bundle, a PowerShell syntax check of the step
 * scripts, a state-file round trip, an attach check or attach, and a wait test. Each one attaches
 * to the parent console, switches output to UTF-8 and returns its exit code. With no matching mode
 * the main window starts, resuming if --resume appears anywhere in the arguments.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Podgotvitelyat
{
    static class Program
    {
        /// <summary>
        /// AttachConsole with -1 attaches to the console of the parent process, so this windowed
        /// program can print to the prompt that started it. The returned bool is ignored.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool AttachConsole(int pid);

        [STAThread]
        static int Main(string[] args)
        {
            // Only args[0] selects a mode. --attach and --wait-test need at least three arguments;
            // with fewer they fall through to the GUI like an unknown argument.
            if (args.Length > 0 && args[0] == "--selftest") return SelfTest(args);
            if (args.Length > 0 && args[0] == "--ps-check") return PsCheck();
            if (args.Length > 0 && args[0] == "--state-check") return StateCheck();
            if (args.Length > 0 && args[0] == "--attach-check")
            {
                AttachConsole(-1);
                Console.OutputEncoding = System.Text.Encoding.UTF8;
                // The second argument is optional and null when absent. Any exception becomes a
                // printed message and exit code 2.
                try { return SqlAttach.ConsoleCheck(args.Length > 1 ? args[1] : null); }
                catch (Exception e)
                {
                    Console.WriteLine("ГРЕШКА: " + e.Message);
                    return 2;
                }
            }
            if (args.Length > 2 && args[0] == "--attach")
            {
                AttachConsole(-1);
                Console.OutputEncoding = System.Text.Encoding.UTF8;
                try { return SqlAttach.ConsoleAttach(args[1], args[2]); }
                catch (Exception e)
                {
                    Console.WriteLine("ГРЕШКА: " + e.Message);
                    return 2;
                }
            }
            // Starts args[1] with args[2] as its argument string, without the shell, and waits for
            // it to exit. It then passes its process id to Actions.WaitDescendants and prints the
            // elapsed seconds at both points. The context has empty answers and console sinks for
            // log and status.
            if (args.Length > 2 && args[0] == "--wait-test")
            {
                AttachConsole(-1);
                Console.OutputEncoding = System.Text.Encoding.UTF8;
                var t0 = DateTime.Now;
                var ctx = new Ctx
                {
                    A = new Answers(),
                    LogSink = s => Console.WriteLine(s),
                    Status = s => Console.WriteLine("  статус: " + s),
                };
                using (var p = System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(args[1], args[2]) { UseShellExecute = false }))
                {
                    p.WaitForExit();
                    Console.WriteLine("стартерът излезе след " + (DateTime.Now - t0).TotalSeconds.ToString("0.0") +
                        " с, код " + p.ExitCode);
                    Actions.WaitDescendants(p.Id, ctx);
                }
                Console.WriteLine("всичко свърши след " + (DateTime.Now - t0).TotalSeconds.ToString("0.0") + " с");
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(new System.Collections.Generic.List<string>(args).Contains("--resume")));
            return 0;
        }

        /// <summary>
        /// Writes a sample RunState to a temp folder, reads it back and compares every field. It
        /// also checks that the secret is encrypted on disk and that a file with a different schema
        /// marker is rejected. It returns 0 when all checks pass, 1 when any fails and 2 on an
        /// exception; the temp folder is removed in every case.
        /// </summary>
        static int StateCheck()
        {
            AttachConsole(-1);
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "prep-state-check");
            string f = System.IO.Path.Combine(dir, "state.json");
            try
            {
                var a = new Answers();
                // The sample answers mix a string, a bool, a list and a string dictionary, so each
                // value kind goes through the save and load path.
                a.Values["client"] = "Проба ЕООД";
                a.Values["sql.server"] = true;
                a.Values["mi.products"] = new System.Collections.Generic.List<string> { "WarehousePro", "DeltaPro" };
                a.Values["mi.versions"] = new System.Collections.Generic.Dictionary<string, string> { { "WarehousePro", "3.07.075" } };
                a.Values["sql.password"] = "Тайна-Парола-123!";
                a.Secret.Add("sql.password");
                // Next, Total, Result and the restart counter are arbitrary sample values,
                // compared after reloading.
                var s = new RunState { Email = "proba@prep.invalid", Sid = RunState.CurrentSid(), User = RunState.CurrentUser(), Next = 9, Total = 23, Result = "failed" };
                s.Restarts["b:9"] = 1;
                s.PutAnswers(a);
                s.SaveTo(f, false);

                // В диска паролата не бива да я има в явен вид.
                string json = System.IO.File.ReadAllText(f);
                // Finding the plain password throws, so this case ends with exit code 2 rather
                // than 1.
                if (json.Contains("Тайна-Парола")) throw new Exception("паролата е във файла в явен вид");

                var r = RunState.LoadFrom(f);
                var b = r.GetAnswers(new System.Collections.Generic.Dictionary<string, object>[0]);
                bool secretOk = b.Str("sql.password") == "Тайна-Парола-123!" && b.Secret.Contains("sql.password");
                bool restartOk = r.Count("b:9") == 1;
                string apps = string.Join(",", (System.Collections.Generic.List<string>)b.Get("mi.products"));
                var versions = b.Get("mi.versions") as System.Collections.Generic.Dictionary<string, string>;
                string ver = Logic.VersionFor(b, "WarehousePro");
                bool stateOk = r.Next == 9 && r.Total == 23 && r.Result == "failed";

                var checks = new[]
                {
                    Tuple.Create("клиент", b.Str("client") == "Проба ЕООД"),
                    Tuple.Create("отметка", b.Str("sql.server") == "true"),
                    Tuple.Create("програми", apps == "WarehousePro,DeltaPro"),
                    Tuple.Create("версии", ver == "3.07.075" && versions != null),
                    Tuple.Create("парола (DPAPI)", secretOk),
                    Tuple.Create("стъпка, общо, резултат", stateOk),
                    Tuple.Create("рестарти", restartOk),
                };
                foreach (var c in checks) Console.WriteLine((c.Item2 ? "ОК    " : "ГРЕШКА ") + c.Item1);

                // Файл със старата схема не бива да се чете.
                string legacy = System.IO.Path.Combine(dir, "legacy.json");
                // Only the schema marker string is changed; the rest of the saved JSON is left
                // intact. LoadFrom must return null for the result.
                System.IO.File.WriteAllText(legacy, json.Replace("\"podgotvitelyat.state\"", "\"nashlyakvachat.state\""));
                bool rejects = RunState.LoadFrom(legacy) == null;
                Console.WriteLine((rejects ? "ОК    " : "ГРЕШКА ") + "файл от 0.3.2 не се чете");
                // A rejection failure is appended so that the final All check returns 1.
                if (!rejects) checks = checks.Concat(new[] { Tuple.Create("0.3.2", false) }).ToArray();

                // PendingReboot returns null when no restart is pending.
                Console.WriteLine("чака ли Windows рестарт сега: " + (RunState.PendingReboot() ?? "не"));
                return checks.All(c => c.Item2) ? 0 : 1;
            }
            catch (Exception e)
            {
                Console.WriteLine("ГРЕШКА: " + e);
                return 2;
            }
            finally
            {
                try { System.IO.Directory.Delete(dir, true); } catch { }
            }
        }

        /// <summary>
        /// Parses every script returned by Actions.Scripts with the PowerShell parser without
        /// running it. The script text goes in through the PREP_S environment variable, so it needs
        /// no quoting inside the command. The exit code is the number of scripts whose output,
        /// after trimming, is not exactly the OK marker.
        /// </summary>
        static int PsCheck()
        {
            AttachConsole(-1);
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            int bad = 0;
            foreach (var kv in Actions.Scripts())
            {
                var res = Exec.Ps(
                    "$e = $null; [void][System.Management.Automation.Language.Parser]::ParseInput($env:PREP_S, [ref]$null, [ref]$e); " +
                    "if ($e) { $e | ForEach-Object { 'ред ' + $_.Extent.StartLineNumber + ': ' + $_.Message } } else { 'ОК' }",
                    new System.Collections.Generic.Dictionary<string, string> { { "PREP_S", kv.Value } }, 60);
                Console.WriteLine(kv.Key + ": " + res.Out + res.Err);
                if (res.Out.Trim() != "ОК") bad++;
            }
            return bad;
        }

        /// <summary>
        /// args[1] is the login, the password comes from PREP_TEST_PW and args[2] is a JSON answers
        /// file. Indexing them inside the try means missing arguments also end with code 2. Exit
        /// codes: 0 success, 1 failed steps, 2 exception, 3 unknown profile, 4 profile mismatches;
        /// the finally block logs out on every path.
        /// </summary>
        static int SelfTest(string[] args)
        {
            AttachConsole(-1);   // иначе обвиващият .cmd не вижда нищо от това
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Api api = new Api();
            try
            {
                api.Login(args[1], Environment.GetEnvironmentVariable("PREP_TEST_PW"));
                Recipe recipe = new Recipe(api.GetBundle());
                Console.WriteLine("пакет: подписът е валиден; рецепта v" + recipe.Body.S("v") +
                    ", въпроси " + recipe.Questions.Count + ", стъпки " + recipe.Steps.Count +
                    ", профили " + recipe.Profiles.Count);

                string pn = Environment.GetEnvironmentVariable("PREP_TEST_PROFILE");
                if (!string.IsNullOrEmpty(pn))
                {
                    // When PREP_TEST_PW is accompanied by PREP_TEST_PROFILE, that profile's
                    // answers are collected through QuestionsView and compared as text. Arrays
                    // join with commas, for example ["a","b"] becomes "a,b", and bools become
                    // "true" or "false".
                    var prof = recipe.Profiles.FirstOrDefault(p => p.S("name") == pn);
                    if (prof == null) { Console.WriteLine("ГРЕШКА: профилът „" + pn + "“ не е в пакета"); return 3; }
                    Answers pa = new QuestionsView(recipe, prof).Collect();
                    int bad = 0;
                    foreach (var kv in prof.D("answers"))
                    {
                        object[] arr = kv.Value as object[];
                        string want = arr != null ? string.Join(",", arr.Select(Convert.ToString))
                            : kv.Value is bool ? ((bool)kv.Value ? "true" : "false") : Convert.ToString(kv.Value);
                        object have = pa.Get(kv.Key);
                        string got = have == null ? null : have is System.Collections.Generic.List<string>
                            ? string.Join(",", (System.Collections.Generic.List<string>)have) : pa.Str(kv.Key);
                        bool ok = got == want;
                        // A null result means the question was not collected, so it is reported
                        // but not counted as a mismatch.
                        if (!ok && got != null) bad++;
                        Console.WriteLine("  профил: " + kv.Key + " = " + want + (ok ? "  ОК" : got == null ? "  (скрит от условие — не се ползва)" : "  РАЗЛИКА: " + got));
                    }
                    Console.WriteLine("  заключени: " + string.Join(", ", prof.A("locked").Select(Convert.ToString)));
                    if (bad > 0) return 4;
                }

                Answers a = new Answers();
                // Each top-level key of the answers file becomes an answer, converted by
                // Answers.Plain.
                foreach (var kv in J.D(J.Parse(System.IO.File.ReadAllText(args[2]))))
                    a.Values[kv.Key] = Answers.Plain(kv.Value);
                // Локалните въпроси и паролите се пазят като тайни.
                foreach (var q in recipe.Questions)
                    if (Answers.IsSecret(q)) a.Secret.Add(q.S("id"));
                // For each answered choice question, the chosen option's "sets" fill other answers
                // only when those keys are still absent, so values from the file take priority.
                foreach (var q in recipe.Questions)
                {
                    string v = a.Str(q.S("id"));
                    if (q.S("type") != "choice" || v == null) continue;
                    foreach (var o in q.A("options").Select(J.D).FirstOrDefault(o => o.S("value") == v).D("sets"))
                        if (!a.Values.ContainsKey(o.Key)) a.Values[o.Key] = Convert.ToString(o.Value);
                }

                var steps = Logic.Plan(recipe, a);
                Console.WriteLine("план: " + steps.Count + " стъпки");
                // DryRun is set on the context passed to Actions.Run for every step.
                var ctx = new Ctx { R = recipe, A = a, DryRun = true, LogSink = s => Console.WriteLine(s) };
                int n = 0, errors = 0;
                foreach (var s in steps)
                {
                    Console.WriteLine("[" + (++n) + "/" + steps.Count + "] " + s.Title + "  (" + s.Do + ")");
                    // Restart conditions are only announced here; no restart happens.
                    if (s.Def.S("restart_before") == "if_pending")
                        Console.WriteLine("  [проба] чака ли Windows рестарт: " + (RunState.PendingReboot() ?? "не") +
                            " — ако да, тук рестарт и продължение");
                    if (s.Def.S("restart_after") == "if_needed")
                        Console.WriteLine("  [проба] ако стъпката поиска рестарт — рестарт тук и продължение");
                    // A failing step is counted and the loop moves on, so one run reports every
                    // failing step.
                    try { Actions.Run(ctx, s); }
                    catch (Exception e) { errors++; Console.WriteLine("  ✗ " + e.Message); }
                }
                Console.WriteLine(errors == 0 ? "ПРОБАТА МИНА" : "ГРЕШКИ: " + errors);
                return errors == 0 ? 0 : 1;
            }
            catch (Exception e)
            {
                Console.WriteLine("ГРЕШКА: " + e.Message);
                return 2;
            }
            finally { api.Logout(); }   // и при грешка, и при изход 3 и 4: сесията на сървъра не остава отворена
        }
    }
}
