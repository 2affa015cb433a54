/*
 * Monitor starts a background thread and returns at once. Every 500 ms while running() is true,
 * the thread samples the whole process's CPU time and the console's line count, classifies the
 * script's state and appends one log line. The heartbeat callback fires at most every five
 * seconds, starting on the first tick.
 */
using System.Diagnostics;

namespace SELTERO.Addin.Services;

// Runs on a background thread while a script executes and reports progress (elapsed seconds,
// output lines so far, whether the script is computing or waiting). Appends a heartbeat line to a log.
// IMPORTANT: touches only .NET primitives and the thread-safe ScriptConsole — no UI, no Revit API.
public static class ScriptWatchdog
{
    public static void Monitor(Func<bool> running, ScriptConsole console, string logPath,
        Action<TimeSpan, int, bool, string> onHeartbeat)
    {
        var sw = Stopwatch.StartNew();
        var proc = Process.GetCurrentProcess();
        double lastCpu = proc.TotalProcessorTime.TotalSeconds;
        int lastLines = -1;
        DateTime lastActivity = DateTime.Now;
        DateTime lastHeartbeat = DateTime.MinValue;

        // As a background thread it never keeps the process alive.
        var t = new Thread(() =>
        {
            while (running())
            {
                Thread.Sleep(500);
                double cpu = proc.TotalProcessorTime.TotalSeconds;
                double deltaCpu = cpu - lastCpu;
                lastCpu = cpu;
                int lines = console.LineCount;
                if (lines != lastLines) { lastLines = lines; lastActivity = DateTime.Now; }

                // More than 0.05 s of CPU time in one tick counts as computing; otherwise, more
                // than 20 s without a new console line reads as possibly stalled.
                bool busy = deltaCpu > 0.05;
                double idle = (DateTime.Now - lastActivity).TotalSeconds;
                string state = busy ? "computing" : (idle > 20 ? "possibly stalled" : "waiting on Revit");

                if ((DateTime.Now - lastHeartbeat).TotalSeconds >= 5)
                {
                    lastHeartbeat = DateTime.Now;
                    // Exceptions from the callback and from the log write are swallowed so the
                    // monitor thread keeps running.
                    try { onHeartbeat?.Invoke(sw.Elapsed, lines, busy, console.LastLine); } catch { }
                }

                try
                {
                    File.AppendAllText(logPath,
                        $"[{DateTime.Now:HH:mm:ss}] elapsed={sw.Elapsed.TotalSeconds:F1}s cpu={deltaCpu:F2}s lines={lines} state={state} last=\"{console.LastLine.Replace("\"", "'")}\"\n");
                }
                catch { }
            }
        })
        { IsBackground = true };
        t.Start();
    }
}
