/*
 * Runs single plan steps through Actions.Run with a Ctx built from given answers. LogSink collects
 * what the program shows in _log, while installs.log and tools.log under Var record the commands
 * that really ran. Tests change the recipe in place, which is safe because each test gets its own
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Podgotvitelyat.Tests
{
    /// <summary>Running the plan's steps: install and ps, for real and as a dry run.</summary>
    public class RunTests
    {
        readonly Recipe _r = Stand.Recipe();
        readonly StringBuilder _log = new StringBuilder();

        /// <summary>
        /// Arguments are key/value pairs. sql.password is always marked secret, so its masking in
        /// the log can be checked.
        /// </summary>
        Ctx Ctx(bool dry, params object[] answers)
        {
            var a = Stand.Answers(answers);
            a.Secret.Add("sql.password");
            return new Ctx { R = _r, A = a, DryRun = dry, LogSink = s => _log.AppendLine(s) };
        }

        /// <summary>
        /// Picks the first step of the plan for these answers whose title starts with the given
        /// prefix.
        /// </summary>
        PlanStep Step(Ctx ctx, string title) { return Logic.Plan(_r, ctx.A).First(p => p.Title.StartsWith(title)); }

        [Fact]
        public void InstallRunsTheCheckedFileWithItsArguments()
        {
            var ctx = Ctx(false, "client", "Клиент 1", "sql.server", true, "sql.instance", "SQLEXPRESS", "sql.password", "Тайна-123");
            Actions.Run(ctx, Step(ctx, "SQL Server 2022"));
            // The real command line carries the password, while the shown log replaces it with
            // ***.
            Assert.Contains("SQLEXPR_x64_BGR.exe /Q /ACTION=Install /FEATURES=SQLEngine /INSTANCENAME=SQLEXPRESS /SECURITYMODE=SQL /SAPWD=Тайна-123", Stand.Log("installs.log"));
            Assert.Contains("/SAPWD=*** ", _log.ToString());
            Assert.DoesNotContain("Тайна", _log.ToString());
            Assert.False(ctx.StepRestart);

            // Giving the recipe a checksum the file cannot match makes the step throw, and
            // installs.log proves the installer never ran.
            J.D(_r.Body.D("files")["smetaloto"])["sha256"] = new string('0', 64);
            ctx.A.Values["smetaloto"] = true;
            Assert.Contains("контролната сума", Assert.Throws<Exception>(() => Actions.Run(ctx, Step(ctx, "Сметалото"))).Message);
            Assert.DoesNotContain("Smetaloto-setup.exe", Stand.Log("installs.log"));
        }

        [Fact]
        public void DryRunChecksLinksAndRunsNothing()
        {
            var ctx = Ctx(true, "client", "Суха проба", "sql.server", true, "smetaloto", true, "mi.products", new List<string> { "DeltaPro" });
            // Deleting the cached download first shows that a dry run does not download the file
            // either.
            File.Delete(Path.Combine(Path.GetTempPath(), "Podgotvitelyat", "DeltaPro-setup.exe"));
            string before = Stand.Log("installs.log") + Stand.Log("tools.log");
            foreach (var s in Logic.Plan(_r, ctx.A)) Actions.Run(ctx, s);
            // Both logs are unchanged, so no step executed anything.
            Assert.Equal(before, Stand.Log("installs.log") + Stand.Log("tools.log"));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "Podgotvitelyat", "DeltaPro-setup.exe")));
            // A dry run writes each command line with the "[проба]" prefix instead of running it.
            Assert.Contains("[проба] Smetaloto-setup.exe /S /client=\"Суха проба\"", _log.ToString());

            // A URL that the file server does not serve makes the dry run throw "не отговаря", so
            // links are still checked.
            J.D(_r.Body.D("files")["DeltaPro"])["url"] = "http://127.0.0.1:8765/files/Nyama.exe";
            Assert.Contains("не отговаря", Assert.Throws<Exception>(() => Actions.Run(ctx, Step(ctx, "Микроинвест DeltaPro"))).Message);
        }

        [Fact]
        public void PsStepLogsItsOutputAndFailsOnItsCode()
        {
            var ctx = Ctx(false, "sql.server", true, "sql.instance", "SKLAD");
            Actions.Run(ctx, Step(ctx, "SQL Server: мрежа"));
            // The step's script output, which names instance SKLAD, is copied into the log.
            Assert.Contains("Защитна стена за SQL Server (SKLAD)", _log.ToString());
            Assert.Contains("name=SQL Browser", Stand.Log("tools.log"));

            // netsh, който отказва, пред заместителя в PATH
            string dir = Path.Combine(Stand.Var, "failing");
            Directory.CreateDirectory(dir);
            // A shell script named netsh.exe is put first in PATH with the Unix ":" separator. Its
            // exit code 5 must become an exception that says "код 5", and its output must still be
            // logged.
            File.WriteAllText(Path.Combine(dir, "netsh.exe"), "#!/bin/sh\necho отказано\nexit 5\n");
            Exec.Run("chmod", "+x \"" + Path.Combine(dir, "netsh.exe") + "\"", null, 30);
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try { Assert.Contains("код 5", Assert.Throws<Exception>(() => Actions.Run(ctx, Step(ctx, "SQL Server: мрежа"))).Message); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            Assert.Contains("отказано", _log.ToString());
        }

        [Fact]
        public void AStepThatLeavesARebootPendingAsksForARestart()
        {
            var ctx = Ctx(false);
            // The Windows step leaves a reboot pending, so Run sets both StepRestart and
            // NeedsRestart.
            Actions.Run(ctx, Step(ctx, "Windows"));
            Assert.Contains("dism: код 0", _log.ToString());
            Assert.NotNull(RunState.PendingReboot());
            Assert.True(ctx.StepRestart && ctx.NeedsRestart);
            // The restart command clears the pending state, so later tests start without it.
            Exec.Run("shutdown.exe", "/r /t 0", null, 30);
            Assert.Null(RunState.PendingReboot());
        }
    }
}
