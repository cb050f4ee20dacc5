/*
 * Checks the program as a user meets it. The main window is built in-process, while the console
 * switches run in a child process through Stand.Run, which returns the exit code and the captured
 * standard output. Each switch test checks the code and fixed phrases of the output. The attach
 * tests change the stand's databases, and SqlTests reads that same state.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Podgotvitelyat.Tests
{
    /// <summary>The window's first page and the console switches, as the program runs them.</summary>
    public class ProgramTests
    {
        [Fact]
        public void WindowOpensOnTheLoginPage()
        {
            using (var f = new MainForm())
            {
                // Show followed by DoEvents lets the form handle its load messages, so the login
                // controls exist before Stand.Find walks the tree.
                f.Show();
                Application.DoEvents();
                Assert.NotNull(Stand.Find<Button>(f, b => b.Text == "Вход"));
                Assert.NotNull(Stand.Find<LinkLabel>(f, l => l.Text == "Нямаш профил? Регистрация"));
            }
        }

        [Fact]
        public void SelfTestChecksTheProfileAndDryRunsThePlan()
        {
            string answers = Path.Combine(Stand.Var, "answers.json");
            File.WriteAllText(answers, "{ \"client\": \"Проба\", \"sql.server\": true, \"sql.edition\": \"standard\", \"mi.products\": [\"DeltaPro\"] }");
            // The password reaches the child only through the PREP_TEST_PW variable. A wrong one
            // ends the self-test with exit code 2.
            Assert.Equal(2, Stand.Run("--selftest " + Stand.Email + " \"" + answers + "\"", "PREP_TEST_PW", "грешна").Item1);
            var r = Stand.Run("--selftest " + Stand.Email + " \"" + answers + "\"", "PREP_TEST_PW", Stand.Password);
            Assert.Equal(0, r.Item1);
            // This profile (server on, standard edition, one product) gives a four-step dry-run
            // plan that installs the default instance MSSQLSERVER.
            Assert.Contains("план: 4 стъпки", r.Item2);
            Assert.Contains("/INSTANCENAME=MSSQLSERVER ", r.Item2);
            Assert.EndsWith("ПРОБАТА МИНА\n", r.Item2);
            // A profile that is not in the bundle ends with 3, and the server session is still closed.
            System.Environment.SetEnvironmentVariable("PREP_TEST_PROFILE", "Няма такъв");
            // ProcessStartInfo copies the current process environment, so the child sees
            // PREP_TEST_PROFILE. The finally block unsets it so later runs do not inherit it.
            try { Assert.Equal(3, Stand.Run("--selftest " + Stand.Email + " \"" + answers + "\"", "PREP_TEST_PW", Stand.Password).Item1); }
            finally { System.Environment.SetEnvironmentVariable("PREP_TEST_PROFILE", null); }
            // The server log must end with the logout, so even the exit-3 path closes the session.
            Assert.EndsWith("POST /api/logout 200", Stand.Log("server/server.log").Trim());
        }

        [Fact]
        public void PsCheckParsesEveryScript()
        {
            var r = Stand.Run("--ps-check");
            Assert.Equal(0, r.Item1);
            Assert.Contains("windows: ОК", r.Item2);
            Assert.Contains("sql-network: ОК", r.Item2);
        }

        [Fact]
        public void StateCheckPasses()
        {
            var r = Stand.Run("--state-check");
            Assert.Equal(0, r.Item1);
            // Exactly eight output lines must start with "ОК".
            Assert.Equal(8, r.Item2.Split('\n').Count(l => l.StartsWith("ОК")));
        }

        [Fact]
        public void AttachCheckSortsTheFilesAndAttachAttachesOne()
        {
            // Each file gets a line made of two spaces, the file name, a space, a status and " —
            // ".
            var before = Stand.Run("--attach-check").Item2;
            foreach (var fs in new[] { "Arhiv.mdf непълна", "Nova.mdf по-нова", "Sklad.mdf закачена", "Sklad_kopie.mdf заето име", "Smetki.mdf готова", "Zaklyuchena.mdf проблем" })
            {
                // Each entry is split at the first space. For example, "Arhiv.mdf непълна" expects
                // " непълна — " on the single line starting "  Arhiv.mdf ".
                string file = fs.Substring(0, fs.IndexOf(' '));
                Assert.Contains(fs.Substring(file.Length) + " — ", before.Split('\n').Single(l => l.StartsWith("  " + file + " ")));
            }
            var a = Stand.Run("--attach MSSQLSERVER Smetki.mdf");
            Assert.Equal(0, a.Item1);
            Assert.Contains("закачена: „Сметки2025“ — ONLINE, вътрешна версия 957, съвместимост 150, собственик sa", a.Item2);
            Assert.Contains("като „Сметки2025“", Stand.Run("--attach-check").Item2);
            // Attaching the same file a second time exits with 1.
            Assert.Equal(1, Stand.Run("--attach MSSQLSERVER Smetki.mdf").Item1);
        }

        [Fact]
        public void WaitTestWaitsForTheStartersOrphan()
        {
            // sh starts "sleep 2" in the background and exits at once. The switch must report the
            // starter leaving after about 0 s, then wait for the orphaned sleep and finish after
            // about 2 s.
            var r = Stand.Run("--wait-test sh \"-c 'sleep 2 & exit 0'\"");
            Assert.Contains("стартерът излезе след 0", r.Item2);
            Assert.Contains("чакам sleep", r.Item2);
            Assert.Contains("всичко свърши след 2", r.Item2);
        }
    }
}
