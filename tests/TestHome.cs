using System.Diagnostics;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelraRix.Tests;

/// <summary>
/// The user's folders (application data, local data, desktop) point into one temporary home for
/// the whole run, before the program reads any of them, so no test touches the real ones.
/// </summary>
internal static class TestHome
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "pelrarix-tests-" + Guid.NewGuid().ToString("N"));
    internal static string Config => Path.Combine(Root, "config");
    internal static string Data => Path.Combine(Root, "data");
    internal static string Desktop => Path.Combine(Root, "Desktop");

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Desktop);
        // The program opens addresses in the browser through xdg-open: a recording one comes first
        // on PATH, so no browser starts and a test sees what was opened.
        var bin = Path.GetDirectoryName(Opened)!;
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + Opened + "'\n");
        Process.Start("chmod", "+x '" + Path.Combine(bin, "xdg-open") + "'")!.WaitForExit();
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>The addresses given to xdg-open, one a line.</summary>
    internal static string Opened => Path.Combine(Root, "xdg-open", "opened.txt");

    /// <summary>A fresh folder of the test's own inside the temporary home.</summary>
    internal static string NewFolder(string name)
    {
        var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>The program's exe, started as its users start it (mono EXE ARGS), with this home.</summary>
    internal static (int ExitCode, string Output) RunProgram(params string[] args) => RunExe(typeof(Program).Assembly.Location, args);

    /// <summary>A copy of the program's exe, started as its users start it, with this home.</summary>
    internal static (int ExitCode, string Output) RunExe(string exe, params string[] args)
    {
        var info = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(exe);
        foreach (var argument in args) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(120_000)) { process.Kill(); Assert.Fail("the program did not exit"); }
        return (process.ExitCode, output.GetAwaiter().GetResult() + error.GetAwaiter().GetResult());
    }

    /// <summary>The command lines (arguments joined by spaces) of the processes running this file.</summary>
    internal static Dictionary<int, string> Running(string file)
    {
        var found = new Dictionary<int, string>();
        foreach (var dir in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
        {
            try
            {
                var line = File.ReadAllText(Path.Combine(dir, "cmdline")).TrimEnd('\0').Replace('\0', ' ');
                if (line.Contains(file)) found[int.Parse(Path.GetFileName(dir))] = line;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return found;
    }

    /// <summary>Ends the processes the program started from this file, so no window or sleeper stays.</summary>
    internal static void KillStarted(string file)
    {
        foreach (var pid in Running(file).Keys)
        {
            try { using var started = Process.GetProcessById(pid); started.Kill(); started.WaitForExit(5000); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
        }
    }
}
