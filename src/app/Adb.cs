/*
 * Runs the adb executable at the path in Exe as a hidden child process and gathers stdout and
 * stderr into one text, passing each stdout line to an optional callback. Run checks for exit
 * every 100 ms so it can kill the process on timeout or cancellation. In that case it returns code
 * -1. Shell and Prop build device shell calls on top of Run and return only the trimmed text. Exe
 * must be set before any call.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace GlassInstaller;

internal static class Adb
{
    public static string Exe;

    /// <summary>
    /// Ok is true only for exit code 0. Out holds stdout and stderr lines interleaved in arrival
    /// order.
    /// </summary>
    public sealed class Result { public int Code; public bool Ok => Code == 0; public string Out = ""; }

    public static Result Run(string args, int timeoutMs = 30000,
        Action<string> line = null, CancellationToken cancel = default)
    {
        var psi = new ProcessStartInfo(Exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        var sb = new StringBuilder();
        using var p = new Process { StartInfo = psi };
        // The handlers run on other threads, so every append takes the builder's lock. Only stdout
        // lines reach the callback.
        p.OutputDataReceived += (_, e) => { if (e.Data != null) { lock (sb) sb.AppendLine(e.Data); line?.Invoke(e.Data); } };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) { lock (sb) sb.AppendLine(e.Data); } };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!p.WaitForExit(100))
        {
            if (DateTime.UtcNow > deadline || cancel.IsCancellationRequested)
            {
                try { p.Kill(); } catch {}
                // Out here is the untrimmed output followed directly by a marker word. The
                // cancellation marker wins when both conditions hold.
                lock (sb) return new Result { Code = -1, Out = sb + (cancel.IsCancellationRequested ? "abgebrochen" : "Zeitüberschreitung") };
            }
        }
        // The parameterless wait also waits for both redirected streams to reach their end, so the
        // builder is complete before it is read.
        p.WaitForExit(); // sichert das asynchrone Einlesen ab
        lock (sb) return new Result { Code = p.ExitCode, Out = sb.ToString().Trim() };
    }

    /// <summary>
    /// Escaping inner quotes keeps the whole command one quoted argument, e.g. echo "a" becomes
    /// shell "echo \"a\"". Callers get the text only, without the exit code.
    /// </summary>
    public static string Shell(string serial, string cmd, int timeoutMs = 20000) =>
        Run($"-s {serial} shell \"{cmd.Replace("\"", "\\\"")}\"", timeoutMs).Out.Trim();

    public static string Prop(string serial, string name) => Shell(serial, "getprop " + name, 8000);
}
