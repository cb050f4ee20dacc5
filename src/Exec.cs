/*
 * Starts an external program with redirected output and collects stdout and stderr asynchronously
 * into separate buffers. It returns the exit code together with both texts. Ps wraps a PowerShell
 * script for Run: it prepends an output-encoding line and passes the whole text as Base64 of its
 * UTF-16 bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Podgotvitelyat
{
    /// <summary>Пуска външна програма и събира изхода ѝ.</summary>
    internal static class Exec
    {
        internal sealed class Result
        {
            public int Code;
            public string Out;
            public string Err;
        }

        /// <summary>Output in UTF-8; past the timeout the program is killed and an exception thrown.</summary>
        public static Result Run(string file, string args, Dictionary<string, string> env, int timeoutSeconds)
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            // Entries are added to the inherited environment and override any variable with the
            // same name.
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            var o = new StringBuilder();
            var e = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                // Callbacks run on other threads, so each buffer is locked. A null Data marks the
                // end of the stream and is skipped.
                p.OutputDataReceived += (_, d) => { if (d.Data != null) lock (o) o.AppendLine(d.Data); };
                p.ErrorDataReceived += (_, d) => { if (d.Data != null) lock (e) e.AppendLine(d.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit(timeoutSeconds * 1000))
                {
                    // A failed Kill is ignored, for instance when the process has just exited; the
                    // timeout error is thrown either way.
                    try { p.Kill(); } catch (Exception) { }
                    throw new Exception(file + " не свърши за " + timeoutSeconds + " с и е спрян");
                }
                // Без параметър WaitForExit изчаква и изхода, който още се чете.
                p.WaitForExit();
                // Both locks are taken so that building the result cannot race a last output
                // callback.
                lock (o) lock (e) return new Result { Code = p.ExitCode, Out = o.ToString(), Err = e.ToString() };
            }
        }

        /// <summary>A PowerShell script, handed over encoded so that no quoting can break it.</summary>
        public static Result Ps(string script, Dictionary<string, string> env, int timeoutSeconds)
        {
            // Switching PowerShell's output to UTF-8 matches the UTF-8 decoding set on the
            // redirected streams. -EncodedCommand expects Base64 of UTF-16LE, which
            // Encoding.Unicode gives.
            string full = "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\n" + script;
            return Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " +
                Convert.ToBase64String(Encoding.Unicode.GetBytes(full)), env, timeoutSeconds);
        }
    }
}
