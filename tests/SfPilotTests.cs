using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelraRix.Tests;

/// <summary>
/// The headless SFPilot supervisor (`--sfpilot-motor`) started as the user's logon starts it, on
/// the SFPilot folder of the temporary home, and the rules it rests on that the program's own self
/// test leaves unchecked. The service's hosts are offline here, so every manifest check fails.
/// </summary>
public sealed class SfPilotTests : IDisposable
{
    private const string Key = "sfk_TEST_only_0123456789abcdefXYZ";
    private static SfPilotPaths Pilot => SfPilotPaths.Default;

    public SfPilotTests() => SfPilotFiles.TryDeleteDirectory(Pilot.Base);

    public void Dispose() => SfPilotFiles.TryDeleteDirectory(Pilot.Base);

    [Fact]
    public void Supervisor_without_a_saved_key_asks_to_pair_again_and_exits()
    {
        var (code, output) = TestHome.RunProgram("--sfpilot-motor");

        Assert.True(code == 0, output);
        var status = SfPilotStatus.Read(Pilot);
        Assert.Equal("login", status?.State);
        Assert.Null(status!.Pid);
        Assert.Contains("no motor key", File.ReadAllText(Pilot.Log));
    }

    [Fact]
    public void Supervisor_offline_runs_the_installed_motor_with_the_key_on_stdin_and_keeps_it_out_of_the_log()
    {
        SfPilotKey.Save(Key, Pilot.KeyFile);
        var terminal = Terminal();
        new SfPilotSettings(terminal, false).Write(Pilot);
        // An installed motor whose Python is a script: it prints the line it reads on stdin and its
        // arguments, then exits 4, the motor's "the backend refused the key".
        InstallMotor("read key\necho \"motor got $key\"\necho \"motor args $*\"\nexit 4");
        // What a crash in the middle of an install leaves behind.
        Directory.CreateDirectory(Path.Combine(Pilot.Motor, ".0.2.0-partial"));
        File.WriteAllText(Path.Combine(Pilot.Motor, "app-0.2.0.zip"), "half");

        var (code, output) = TestHome.RunProgram("--sfpilot-motor");

        Assert.True(code == 0, output);
        var log = File.ReadAllText(Pilot.Log);
        foreach (var line in new[] { "motor check: Transient", "[motor] motor got sfk_***", "--mt5-path " + terminal, "motor exited with code 4" })
            Assert.True(log.Contains(line), "no \"" + line + "\" in the log:\n" + log);
        Assert.DoesNotContain(Key, log);
        Assert.DoesNotContain(Key, File.ReadAllText(Pilot.Status));
        var status = SfPilotStatus.Read(Pilot);
        Assert.Equal(("login", "0.1.0"), (status?.State, status?.Version));
        Assert.False(File.Exists(Pilot.KeyFile), "a refused key was kept");
        Assert.Equal(new[] { "0.1.0" }, Directory.GetFileSystemEntries(Pilot.Motor).Select(Path.GetFileName).Where(n => n != "current.txt").ToArray());
    }

    [Fact]
    public void Supervisor_offline_with_nothing_installed_reports_no_connection_and_keeps_retrying()
    {
        SfPilotKey.Save(Key, Pilot.KeyFile);
        new SfPilotSettings(Terminal(), false).Write(Pilot);
        var info = new ProcessStartInfo("mono") { UseShellExecute = false };
        info.ArgumentList.Add(typeof(Program).Assembly.Location);
        info.ArgumentList.Add("--sfpilot-motor");
        using var supervisor = Process.Start(info)!;
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (SfPilotStatus.Read(Pilot)?.State != "error" && !supervisor.HasExited && DateTime.UtcNow < deadline)
                Thread.Sleep(100);
            Assert.Equal("error", SfPilotStatus.Read(Pilot)?.State);
            // Only a transient failure with nothing installed waits for the next try; every other
            // end leaves at once.
            Assert.False(supervisor.WaitForExit(2000), "the supervisor gave up instead of retrying");
            Assert.Contains("motor check: Transient", File.ReadAllText(Pilot.Log));
            Assert.True(SfPilotKey.Read(Pilot.KeyFile) == Key, "an unreachable service cost the key");

            // One supervisor a session: a second one answers 0 at once and the first keeps running,
            // until the stop event, set from this other process, ends it.
            var (code, output) = TestHome.RunProgram("--sfpilot-motor");
            Assert.True(code == 0 && !supervisor.HasExited, output);
            Assert.Single(Regex.Matches(File.ReadAllText(Pilot.Log), "supervisor .* started"));
            Assert.True(SfPilotSupervisor.StopAndWait(TimeSpan.FromSeconds(20)));
            Assert.True(supervisor.WaitForExit(10_000), "the stop event did not reach the supervisor");
            Assert.Equal((0, "stopped"), (supervisor.ExitCode, SfPilotStatus.Read(Pilot)?.State));
            Assert.False(SfPilotSupervisor.IsRunning());
        }
        finally
        {
            if (!supervisor.HasExited) supervisor.Kill();
            supervisor.WaitForExit(10_000);
        }
    }

    [Fact]
    public void Motor_log_stays_under_its_cap_and_cuts_runaway_lines_after_redacting()
    {
        var path = Path.Combine(TestHome.NewFolder("motor-log"), "motor.log");
        using (var log = new SfPilotLog(path, 20_000))
        {
            // A key of any shape is masked once it is protected, not only the sfk_ ones.
            log.Protect("odd-shaped-secret");
            for (var i = 0; i < 600; i++) log.Write("line " + i + " odd-shaped-secret");
            // The key straddles the 8192-character cut: cutting before redacting would leave
            // its start ("odd-") readable.
            log.Write(new string('x', 8180) + "odd-shaped-secret");
            log.Info("last line");
        }
        var text = File.ReadAllText(path);
        Assert.True(new FileInfo(path).Length <= 20_000, "the log grew past its cap: " + new FileInfo(path).Length);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[motor\] line \d+ sfk_\*\*\*\r?\n", text); // a whole line first
        Assert.DoesNotContain("line 0 ", text);
        Assert.Contains("[motor] " + new string('x', 8180) + "sfk_...", text);
        Assert.EndsWith("[sfpilot] last line" + Environment.NewLine, text);
        Assert.DoesNotContain("odd-", text);
    }

    [Fact]
    public void Status_file_never_holds_a_key_and_an_unreadable_one_reads_as_none()
    {
        SfPilotStatus.Write(Pilot, "error", "0.1.0", "HttpRequestException: refused for " + Key, 42);
        Assert.DoesNotContain(Key, File.ReadAllText(Pilot.Status));
        Assert.Equal("HttpRequestException: refused for sfk_***", SfPilotStatus.Read(Pilot)?.Message);

        File.WriteAllText(Pilot.Status, "{\"state\":");
        Assert.Null(SfPilotStatus.Read(Pilot));
        File.WriteAllText(Pilot.Status, "{\"message\":\"no state\",\"updated_at\":\"x\"}");
        Assert.Null(SfPilotStatus.Read(Pilot));
    }

    [Fact]
    public void Extraction_refuses_a_package_with_nothing_under_its_root_or_a_name_given_twice()
    {
        var folder = TestHome.NewFolder("motor-zip");
        string Zip(string name, params string[] entries)
        {
            var zip = Path.Combine(folder, name);
            using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
            foreach (var entry in entries)
                using (var writer = new StreamWriter(archive.CreateEntry(entry).Open(), Encoding.UTF8)) writer.Write("x");
            return zip;
        }

        var empty = Zip("empty.zip", "app/", "app/resin/");
        Assert.Throws<InvalidDataException>(() => SfPilotMotorStore.ExtractZip(empty, Path.Combine(folder, "empty"), "app"));

        // CreateNew: the second copy must not silently replace the first one's content.
        var twice = Zip("twice.zip", "app/sfpilot_runner/runner.py", "app/sfpilot_runner/runner.py");
        Assert.Throws<IOException>(() => SfPilotMotorStore.ExtractZip(twice, Path.Combine(folder, "twice"), "app"));
    }

    /// <summary>Motor 0.1.0 installed and current, its Python a shell script with this body.</summary>
    internal static void InstallMotor(string python)
    {
        var motor = new InstalledMotor("0.1.0", Path.Combine(Pilot.Motor, "0.1.0"), null);
        Executable(motor.PythonExe, "#!/bin/sh\n" + python + "\n");
        Executable(motor.NodeExe, "#!/bin/sh\n");
        Directory.CreateDirectory(Path.GetDirectoryName(motor.RunnerPy)!);
        File.WriteAllText(motor.RunnerPy, "print(1)");
        Directory.CreateDirectory(motor.ResinDir);
        File.WriteAllText(Pilot.CurrentFile, "0.1.0");
    }

    /// <summary>The MT5 the settings name: only its terminal64.exe has to be there.</summary>
    internal static string Terminal()
    {
        var exe = Path.Combine(TestHome.NewFolder("MT5 for SFPilot"), "terminal64.exe");
        File.WriteAllBytes(exe, [0x4d, 0x5a]);
        return exe;
    }

    private static void Executable(string path, string script)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, script);
        Process.Start("chmod", "+x '" + path + "'")!.WaitForExit();
    }
}
