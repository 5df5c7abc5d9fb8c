using System.Text.Json;

namespace PelraRix.Tests;

/// <summary>
/// The command-line jobs, each started as its users start it: `mono DormeDor.exe ARGS` through
/// Program's own branches, on files the test makes in a temporary folder.
/// </summary>
public class ProgramTests
{
    [Fact]
    public void Inspect_writes_the_manifest_and_the_detected_terminals_to_the_output_file()
    {
        // An MT5 data folder under the temporary home, as MT5's first start leaves it.
        var terminal = DashboardUi.NewTerminal();
        try
        {
            var output = Path.Combine(TestHome.NewFolder("inspect"), "inspect.json");

            var (code, _) = TestHome.RunProgram("--inspect", "--output", output);

            Assert.Equal(0, code);
            using var json = JsonDocument.Parse(File.ReadAllText(output));
            Assert.Equal("4.00", json.RootElement.GetProperty("manifest").GetProperty("EaVersion").GetString());
            var found = json.RootElement.GetProperty("terminals").EnumerateArray()
                .Where(t => t.GetProperty("DataFolder").GetString() == terminal.DataFolder).ToList();
            Assert.Single(found);
            Assert.Equal(terminal.ExePath, found[0].GetProperty("ExePath").GetString());
            Assert.False(found[0].GetProperty("Portable").GetBoolean());
        }
        finally { Directory.Delete(terminal.DataFolder, true); }
    }

    [Fact]
    public void Inspect_lists_a_portable_MT5_outside_the_application_data_only_while_it_runs()
    {
        var output = Path.Combine(TestHome.NewFolder("inspect"), "inspect.json");
        List<(string?, string?)> Portable()
        {
            Assert.Equal(0, TestHome.RunProgram("--inspect", "--output", output).ExitCode);
            using var json = JsonDocument.Parse(File.ReadAllText(output));
            return json.RootElement.GetProperty("terminals").EnumerateArray().Where(t => t.GetProperty("Portable").GetBoolean())
                .Select(t => (t.GetProperty("DataFolder").GetString(), t.GetProperty("ExePath").GetString())).ToList();
        }
        var mt5 = StandIn.Start(portable: true);
        var listed = (mt5.Terminal.DataFolder, mt5.Terminal.ExePath);
        using (mt5) Assert.Contains(listed, Portable());
        Assert.DoesNotContain(listed, Portable());
    }

    [Fact]
    public void Inspect_without_output_prints_the_json_on_the_console()
    {
        var (code, output) = TestHome.RunProgram("--inspect");

        Assert.Equal(0, code);
        // The console gets the same document the output file would: it parses as a whole.
        using var json = JsonDocument.Parse(output);
        Assert.Equal("4.00", json.RootElement.GetProperty("manifest").GetProperty("EaVersion").GetString());
        Assert.Equal(JsonValueKind.Array, json.RootElement.GetProperty("terminals").ValueKind);
    }

    [Fact]
    public void Signing_tools_refuse_a_key_that_is_not_the_channel_key_and_write_nothing()
    {
        var folder = TestHome.NewFolder("signing-refused");
        var (priv, pub) = (Path.Combine(folder, "key.dpapi"), Path.Combine(folder, "key.pub"));
        Assert.Equal(0, TestHome.RunProgram("--generate-update-key", priv, pub).ExitCode);
        var privateBytes = File.ReadAllBytes(priv);

        // A second generation would lose the first private key: refused, the key stays as it was.
        Assert.NotEqual(0, TestHome.RunProgram("--generate-update-key", priv, Path.Combine(folder, "other.pub")).ExitCode);
        Assert.Equal(privateBytes, File.ReadAllBytes(priv));
        Assert.False(File.Exists(Path.Combine(folder, "other.pub")));

        // Each manifest is one its client would accept but for the signature, so the refusal is
        // the key's and not a field's.
        var update = Write(folder, "update.json", new UpdateService.UpdateManifest("2.0.0",
            "https://downloads.dormedor-ai.com/windows/SFShuttle-2.0.0.exe", new string('A', 64), 2_000_000, "2026-09-13T12:00:00Z"));
        var ea = Write(folder, "ea.json", EaManifest());
        var motor = Write(folder, "motor.json", MotorManifest());
        foreach (var (args, output) in new[]
        {
            (new[] { "--sign-update-manifest", update, priv }, Path.Combine(folder, "update-signed.json")),
            (new[] { "--sign-ea-manifest", ea, priv }, Path.Combine(folder, "ea-signed.json")),
        })
        {
            var (code, text) = TestHome.RunProgram([.. args, output]);
            Assert.NotEqual(0, code);
            Assert.Contains("CryptographicException", text);
            Assert.False(File.Exists(output), args[0] + " wrote " + output);
        }
        // Without a public key the motor manifest must verify with the embedded channel key.
        var motorOutput = Path.Combine(folder, "motor-signed.json");
        var refused = TestHome.RunProgram("--sign-motor-manifest", motor, motorOutput, priv);
        Assert.NotEqual(0, refused.ExitCode);
        Assert.Contains("CryptographicException", refused.Output);
        Assert.False(File.Exists(motorOutput));
    }

    [Fact]
    public void Signing_tools_sign_a_motor_manifest_with_a_generated_key_that_clients_still_refuse()
    {
        var folder = TestHome.NewFolder("signing-chain");
        var (priv, pub) = (Path.Combine(folder, "key.dpapi"), Path.Combine(folder, "key.pub"));
        Assert.Equal(0, TestHome.RunProgram("--generate-update-key", priv, pub).ExitCode);
        var publicKey = File.ReadAllText(pub).Trim();

        var unsigned = MotorManifest();
        var input = Write(folder, "motor.json", unsigned);
        var output = Path.Combine(folder, "motor-latest.json");
        var (code, text) = TestHome.RunProgram("--sign-motor-manifest", input, output, priv, publicKey);
        Assert.True(code == 0, text);

        var signed = JsonSerializer.Deserialize<MotorManifest>(File.ReadAllText(output))!;
        Assert.True(SfPilotSignature.Verify(signed, publicKey), "the signature does not verify with the given key");
        var stripped = signed with { };
        stripped.Signature = "";
        Assert.Equal(unsigned, stripped);

        // Clients only trust the embedded channel key: the manifest is refused, with the reason.
        var verified = TestHome.RunProgram("--verify-motor-manifest", output);
        Assert.Equal(1, verified.ExitCode);
        Assert.StartsWith("RECHAZADO: ", verified.Output);
        Assert.True(verified.Output.Contains("signature") || verified.Output.Contains("firma"), verified.Output);

        // An EA manifest with sound fields and no channel signature is refused with its reason.
        var ea = Write(folder, "ea.json", EaManifest());
        var eaVerified = TestHome.RunProgram("--verify-ea-manifest", ea);
        Assert.Equal(1, eaVerified.ExitCode);
        Assert.Contains("RECHAZADO: La firma del manifiesto del asesor no es valida.", eaVerified.Output);
    }

    [Fact]
    public void Self_test_passes_every_check_and_writes_the_two_installer_previews()
    {
        var root = TestHome.NewFolder("self-test");
        // The self test's motor commands need cmd.exe: the stand-in in stubs/bin, as the README's
        // test command puts it on PATH. The repository is four folders above tests/bin/Debug/net48
        // (CodeBase: the runner loads a shadow copy from elsewhere).
        var stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(ProgramTests).Assembly.CodeBase).LocalPath)!,
            "..", "..", "..", "..", "stubs", "bin"));
        Assert.True(File.Exists(Path.Combine(stubs, "cmd.exe")), "no cmd.exe stand-in at " + stubs);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        try
        {
            var (code, output) = TestHome.RunProgram("--self-test", "--test-root", root);

            Assert.True(File.Exists(Path.Combine(root, "setup-self-tests.txt")), "no results (exit " + code + "): " + output);
            var results = File.ReadAllLines(Path.Combine(root, "setup-self-tests.txt"));
            Assert.Empty(results.Where(line => line.StartsWith("FAIL")));
            Assert.Contains(results, line => line.StartsWith("PASS "));
            Assert.True(code == 0, output);
            foreach (var language in new[] { "es", "en" })
            {
                var png = File.ReadAllBytes(Path.Combine(root, "installer-preview-" + language + ".png"));
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    private static MotorManifest MotorManifest() => new("0.2.0",
        "https://downloads.dormedor-ai.com/sfpilot/runtime-1.zip", new string('a', 64), 1234,
        "https://api.dormedor-ai.com/api/sfpilot/motor/app?v=0.2.0", new string('b', 64), 5678, "2026-11-08T10:00:00Z", "");

    private static EaManifest EaManifest() => new("4.00", "https://api.dormedor-ai.com/static/ea/DormeDorEA.ex5",
        new string('A', 64), 465584, "released", "2026-09-20T10:00:00+00:00");

    private static string Write(string folder, string name, object manifest)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, JsonSerializer.Serialize(manifest));
        return path;
    }
}
