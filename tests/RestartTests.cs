/*
 * Checks RunState, the progress saved to disk so an interrupted run can resume after a restart. It
 * round-trips answers with their secrets, step counters, restart counts and log text, and a logon
 * task is set up to start the program again with --resume.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Podgotvitelyat.Tests
{
    /// <summary>Restart midway and resume: the saved state and the logon task.</summary>
    public class RestartTests
    {
        [Fact]
        public void StateRoundTripKeepsSecretsProtected()
        {
            string f = Path.Combine(Stand.Var, "state", "state.json");
            var a = Stand.Answers("client", "Клиент", "sql.server", true, "sql.password", "Тайна-Парола-9",
                "mi.products", new List<string> { "DeltaPro" }, "mi.versions", new Dictionary<string, string> { { "DeltaPro", "2.1" } });
            a.Secret.Add("sql.password");
            var s = new RunState { Email = "e@prep.invalid", Sid = RunState.CurrentSid(), Next = 2, Total = 5, InstallId = 7, NeedsRestart = true, LogText = "[1/5] x\n" };
            s.Restarts["a:1"] = 1;
            s.PutAnswers(a);
            // The second save overwrites the first one, and the file it leaves must still load.
            s.SaveTo(f, true);
            s.SaveTo(f, true);
            // The secret answer must not appear in the file as plain text.
            Assert.DoesNotContain("Тайна", File.ReadAllText(f));

            var r = RunState.LoadFrom(f);
            // GetAnswers takes question definitions. A local_only question is treated as secret on
            // load, so "client" joins "sql.password" in Secret.
            var b = r.GetAnswers(new[] { new Dictionary<string, object> { { "id", "client" }, { "local_only", true } } });
            Assert.Equal("Тайна-Парола-9", b.Str("sql.password"));
            Assert.Equal(new[] { "client", "sql.password" }, b.Secret.OrderBy(x => x));
            Assert.Equal(new List<string> { "DeltaPro" }, b.Get("mi.products"));
            Assert.Equal("2.1", Logic.VersionFor(b, "DeltaPro"));
            Assert.Equal("true", b.Str("sql.server"));
            // Count returns 0 for a key that was never recorded.
            Assert.True(r.Next == 2 && r.Total == 5 && r.InstallId == 7 && r.NeedsRestart && r.LogText == "[1/5] x\n" && r.Count("a:1") == 1 && r.Count("b:1") == 0);

            // A file whose marker string differs loads as null, just like a missing file. Broken
            // JSON throws instead.
            File.WriteAllText(f, File.ReadAllText(f).Replace("podgotvitelyat.state", "nashlyakvachat.state"));
            Assert.Null(RunState.LoadFrom(f));
            Assert.Null(RunState.LoadFrom(f + ".няма"));
            File.WriteAllText(f, "{повреден");
            Assert.ThrowsAny<System.Exception>(() => RunState.LoadFrom(f));
        }

        [Fact]
        public void ScheduleAddsTheLogonTaskAndClearRemovesIt()
        {
            string tasks = Path.Combine(Stand.Var, "tasks");
            RunState.Schedule();
            // Schedule writes exactly one task file, whose text holds the task name and ends with
            // the command line that passes --resume.
            string task = File.ReadAllText(Directory.GetFiles(tasks).Single());
            Assert.StartsWith("Подготвителят - продължение\n", task);
            Assert.EndsWith("Podgotvitelyat.exe\" --resume\n", task);
            Assert.Contains("/SC ONLOGON /RL HIGHEST", Stand.Log("tools.log"));
            // Clear deletes the task file again.
            RunState.Clear();
            Assert.Empty(Directory.GetFiles(tasks));
        }
    }
}
