using System;
using System.Diagnostics;
using System.IO;

namespace LogisticsHub.Tests;

// Starts the host in a fresh process (the plug-in's static state and Harmony patches are process-wide),
// feeds it a script and returns what it printed.
internal static class Host
{
    private static string HostDll()
    {
        string dir = AppContext.BaseDirectory;
        string config = new DirectoryInfo(dir).Parent!.Name;                 // Debug / Release
        string root = Path.GetFullPath(Path.Combine(dir, "../../../.."));
        return Path.Combine(root, "host", "bin", config, "net10.0", "LogisticsHub.Host.dll");
    }

    public static string NewDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "lh-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // Runs SCRIPT in game folder DIR (a new one when null) and returns stdout + stderr.
    public static string Run(string script, string dir = null)
    {
        dir ??= NewDir();
        string file = Path.Combine(dir, "script.txt");
        File.WriteAllText(file, script);
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add(HostDll());
        psi.ArgumentList.Add("--dir");
        psi.ArgumentList.Add(Path.Combine(dir, "game"));
        psi.ArgumentList.Add(file);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException(output); }
        return output + err.Result;
    }
}
