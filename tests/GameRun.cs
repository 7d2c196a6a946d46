using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

// Game runs share port 7777 and the engine's static state: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the built host as a child process with the game's own flags, its own config folder and
/// services folder, and reads the player log lines it prints.
/// </summary>
public sealed class GameRun : IDisposable
{
    public readonly string ConfigHome;
    public readonly List<string> Lines = new List<string>();
    readonly Process proc;

    public GameRun(string flags, string configHome = null, string servicesDir = null)
    {
        ConfigHome = configHome ?? NewDir("cfg");
        var dir = AppContext.BaseDirectory;
        var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(dir, "Host.dll") + "\" " + flags)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            WorkingDirectory = ConfigHome,
        };
        psi.Environment["XDG_CONFIG_HOME"] = ConfigHome;
        psi.Environment["STANDIN_SERVICES_DIR"] = servicesDir ?? NewDir("svc");
        proc = new Process { StartInfo = psi };
        proc.OutputDataReceived += (_, e) => { if (e.Data != null) lock (Lines) Lines.Add(e.Data); };
        proc.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (Lines) Lines.Add(e.Data); };
        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
    }

    public static string NewDir(string tag)
    {
        var d = Path.Combine(Path.GetTempPath(), "gametest-" + tag + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }

    public string ProfileDir => Path.Combine(ConfigHome, "unity3d", "DefaultCompany", "Game");

    /// <summary>The first line matching the pattern, waiting up to the given seconds; null if none came.</summary>
    public string WaitFor(string pattern, double seconds = 60)
    {
        var re = new Regex(pattern);
        var until = DateTime.UtcNow.AddSeconds(seconds);
        int seen = 0;
        while (true)
        {
            lock (Lines)
                for (; seen < Lines.Count; seen++)
                    if (re.IsMatch(Lines[seen])) return Lines[seen];
            if (DateTime.UtcNow > until || (proc.HasExited && Drained(seen))) return null;
            Thread.Sleep(50);
        }
    }

    bool Drained(int seen) { proc.WaitForExit(); lock (Lines) return seen >= Lines.Count; }

    /// <summary>Waits for the run to end by itself; its exit code, or null if it had not ended in time.</summary>
    public int? WaitExit(double seconds = 90)
    {
        if (!proc.WaitForExit((int)(seconds * 1000))) return null;
        proc.WaitForExit();
        return proc.ExitCode;
    }

    public string Log { get { lock (Lines) return string.Join("\n", Lines); } }

    public void Dispose()
    {
        try { if (!proc.HasExited) { proc.Kill(true); proc.WaitForExit(5000); } } catch (InvalidOperationException) { }
        proc.Dispose();
    }
}
