using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text.Json;
using static PelraRix.Tests.DashboardUi;

namespace PelraRix.Tests;

/// <summary>
/// Job 10 (launcher self-update: the pending marker handed over at start-up, --apply-update) and
/// job 11 (EA auto-update of installed terminals), plus the rules they rest on that SelfTests does
/// not check. The service's hosts are offline here, and no private key matches the embedded public
/// one, so a marker or manifest made here never verifies: the program's refusal is the result.
/// </summary>
public class UpdateTests
{
    private static readonly string Exe = typeof(Program).Assembly.Location;
    private static readonly string Hash = new('a', 64);
    private static string LocalData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Updates => Path.Combine(LocalData, "DormeDor", "Updates");
    private static string Marker => Path.Combine(Updates, "pending.json");
    private static string Installed => Path.Combine(DashboardApp.AppFolder, "DormeDor.exe");
    private static string EaCache => Path.Combine(LocalData, "DormeDor", "EA");

    // ---- job 10: launcher self-update ----------------------------------------------------------

    [Fact]
    public void Apply_update_run_from_the_updates_folder_refuses_a_marker_that_does_not_verify_and_leaves_the_installed_exe()
    {
        var helper = Path.Combine(Updates, "PelraRix-9.0.0.exe");
        var installed = InstallStandIn();
        try
        {
            File.Copy(Exe, helper, true);
            var helperHash = Sha(helper);
            // No marker at all: nothing authorizes this helper.
            Assert.Equal(7, TestHome.RunExe(helper, "--apply-update", Environment.ProcessId.ToString(), helperHash).ExitCode);

            // A marker naming this helper and its real hash, with a signature no key of ours made.
            WriteMarker(helper, "9.0.0");
            var (code, output) = TestHome.RunExe(helper, "--apply-update", Environment.ProcessId.ToString(), helperHash);
            Assert.True(code == 7, "exit " + code + ": " + output);
            Assert.Equal(installed, File.ReadAllBytes(Installed));
            Assert.Empty(Directory.GetFiles(DashboardApp.AppFolder, "DormeDor.exe.*.new"));
        }
        finally { CleanUpdates(); File.Delete(Installed); }
    }

    [Fact]
    public void Apply_update_checks_its_arguments_and_where_it_runs_from_before_anything_else()
    {
        // PID and hash are read by position after the flag; anything missing or malformed is 2.
        Assert.Equal(2, TestHome.RunProgram("--apply-update").ExitCode);
        Assert.Equal(2, TestHome.RunProgram("--apply-update", "0", Hash).ExitCode);
        Assert.Equal(2, TestHome.RunProgram("--apply-update", "123", "abc").ExitCode);
        Assert.Equal(2, TestHome.RunProgram("--apply-update", "123", Hash + "0").ExitCode);

        // A well-formed call from outside the updates folder is 3: the build folder, and a sibling
        // folder whose name only starts like the updates folder.
        Assert.Equal(3, TestHome.RunProgram("--apply-update", "123", Hash).ExitCode);
        var sibling = Path.Combine(LocalData, "DormeDor", "UpdatesOld");
        Directory.CreateDirectory(sibling);
        try
        {
            File.Copy(Exe, Path.Combine(sibling, "DormeDor.exe"), true);
            Assert.Equal(3, TestHome.RunExe(Path.Combine(sibling, "DormeDor.exe"), "--apply-update", "123", Hash).ExitCode);
        }
        finally { Directory.Delete(sibling, true); }
    }

    [Fact]
    public void Start_up_of_the_installed_app_ignores_a_pending_marker_that_does_not_verify_and_opens_the_dashboard()
    {
        // The program's exe installed where the dashboard app lives: only that copy hands over.
        Directory.CreateDirectory(DashboardApp.AppFolder);
        Directory.CreateDirectory(Updates);
        File.Copy(Exe, Installed, true);
        // The staged "update" is a script that records being started; the marker carries its real
        // hash and size and a newer version, so only the signature stands between it and a hand-over.
        var handedOver = Path.Combine(TestHome.NewFolder("handover"), "started.txt");
        var staged = Path.Combine(Updates, "PelraRix-9.0.0.exe");
        File.WriteAllText(staged, "#!/bin/sh\necho \"$@\" > '" + handedOver + "'\n");
        Process.Start("chmod", "+x '" + staged + "'")!.WaitForExit();
        WriteMarker(staged, "9.0.0");
        var before = File.ReadAllBytes(Installed);
        using var app = StartExe(Installed);
        try
        {
            var title = UpdateService.TituloVentana;
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!app.HasExited && !HasWindow(app.Id, title) && DateTime.UtcNow < deadline) Thread.Sleep(200);
            Assert.False(app.HasExited, "the app exited (code " + (app.HasExited ? app.ExitCode : 0) + ") instead of opening the dashboard");
            Assert.True(HasWindow(app.Id, title), "no dashboard window");
            Assert.False(File.Exists(handedOver), "the unverified staged file was started");
            Assert.Equal(before, File.ReadAllBytes(Installed));
        }
        finally
        {
            if (!app.HasExited) { app.Kill(); app.WaitForExit(10_000); }
            CleanUpdates();
            File.Delete(Installed);
        }
    }

    // ---- job 11: EA auto-update of installed terminals -----------------------------------------

    [Fact]
    public void Start_up_updates_an_installed_older_EA_to_the_shipped_one_while_the_service_is_offline()
    {
        var shipped = Artifact.Load();
        var (terminal, old) = InstalledAt("3.80");
        try
        {
            // The EA manifest host is offline, so the shipped 4.00 is what start-up installs; the
            // receipt is written last.
            Run(ui => ui.Pump(() => Receipt(terminal).EaSha256 == shipped.Manifest.Sha256, "the start-up EA update", 30));
            Assert.Equal(shipped.Bytes, File.ReadAllBytes(Expert(terminal)));
            var receipt = Receipt(terminal);
            Assert.Equal("4.00", receipt.EaVersion);
            Assert.Equal(old, File.ReadAllBytes(Path.Combine(receipt.BackupDirectory, "DormeDorEA.ex5")));
        }
        finally { Directory.Delete(terminal.DataFolder, true); }
    }

    [Fact]
    public void Update_EA_updates_installed_terminals_and_reports_too_old_and_never_installed_ones_untouched()
    {
        var shipped = Artifact.Load();
        var (sentinel, _) = InstalledAt("3.80");
        // An open MT5: neither start-up nor the button touches its EA.
        using var open = StandIn.Start();
        var (_, openEa) = InstalledAt("3.80", at: open.Terminal);
        var made = new List<Terminal> { sentinel, open.Terminal };
        try
        {
            Run(ui =>
            {
                // Start-up updates every terminal it finds; once it has reached this one, terminals
                // made from here on are left to the button.
                ui.Pump(() => File.ReadAllBytes(Expert(sentinel)).SequenceEqual(shipped.Bytes), "the start-up EA update", 30);
                var (older, _) = InstalledAt("3.80");
                var (tooOld, tooOldEa) = InstalledAt("3.80", terminalBuild: 4000);
                var bare = NewTerminal();
                made.AddRange([older, tooOld, bare]);

                ui.Click("Update EA");
                ui.Pump(() => ui.Dialogs.Count > 0, "the report", 30);
                var report = Assert.Single(ui.Dialogs);
                Assert.Contains("EA updated in 1 terminal.", report);
                // terminal64.exe stamped build 4000; the shipped EA needs build 4620.
                Assert.Contains("1 terminal is too old for this EA: update MetaTrader 5 and press again.", report);
                Assert.Contains("1 terminal is open: close MetaTrader 5 and press again.", report);
                Assert.Equal(openEa, File.ReadAllBytes(Expert(open.Terminal)));
                Assert.Matches("[0-9]+ terminals? (was|were) not installed by SFShuttle: use Configure MT5.", report);

                Assert.Equal(shipped.Bytes, File.ReadAllBytes(Expert(older)));
                Assert.Equal("4.00", Receipt(older).EaVersion);
                Assert.Equal(tooOldEa, File.ReadAllBytes(Expert(tooOld)));
                Assert.Equal("3.80", Receipt(tooOld).EaVersion);
                // Without an install receipt nothing is installed.
                Assert.False(Directory.Exists(Path.Combine(bare.DataFolder, "MQL5", "Experts")));
            });
        }
        finally { made.ForEach(t => Directory.Delete(t.DataFolder, true)); }
    }

    // ---- rules the updates rest on -------------------------------------------------------------

    [Fact]
    public async Task Offline_the_shipped_EA_is_kept_and_a_cached_EA_whose_manifest_does_not_verify_is_never_used()
    {
        // Offline the refresh fails quietly.
        Assert.False(await EaService.RefreshAsync());
        // A newer EA sits in the cache with its manifest, hash and size right but a forged signature.
        var bytes = new byte[300_000];
        RandomNumberGenerator.Fill(bytes);
        var sha = Convert.ToHexString(SHA256.HashData(bytes));
        Directory.CreateDirectory(EaCache);
        File.WriteAllBytes(Path.Combine(EaCache, "DormeDorEA-" + sha + ".ex5"), bytes);
        File.WriteAllText(Path.Combine(EaCache, "latest-verified.json"), JsonSerializer.Serialize(new EaManifest(
            "4.50", "https://api.dormedor-ai.com/static/ea/DormeDorEA.ex5", sha, bytes.Length, "released",
            "2026-01-01T00:00:00Z", null, Convert.ToBase64String(new byte[64]))));
        try
        {
            var best = EaService.Best();
            Assert.Equal("4.00", best.Manifest.EaVersion);
            Assert.Equal(Artifact.Load().Bytes, best.Bytes);
        }
        finally { Directory.Delete(EaCache, true); }
    }

    [Fact]
    public void The_persisted_EA_floor_only_rises_and_keeps_the_auto_update_from_going_below_it()
    {
        var (terminal, old) = InstalledAt("3.80");
        try
        {
            EaService.RaiseFloor("4.10");
            EaService.RaiseFloor("4.05");
            EaService.RaiseFloor("junk");
            Assert.Equal("4.10", EaService.Floor());
            // Shipped 4.00 is below the floor: the start-up pass leaves the terminal as it is.
            UpdateService.ApplyPublishedEaUpdates();
            Assert.Equal(old, File.ReadAllBytes(Expert(terminal)));

            // A corrupt floor counts as none, and the update goes ahead.
            File.WriteAllText(Path.Combine(EaCache, "ea-floor.txt"), "4.1.0");
            Assert.Equal("", EaService.Floor());
            UpdateService.ApplyPublishedEaUpdates();
            Assert.Equal("4.00", Receipt(terminal).EaVersion);
        }
        finally
        {
            Directory.Delete(terminal.DataFolder, true);
            if (Directory.Exists(EaCache)) Directory.Delete(EaCache, true);
        }
    }

    [Fact]
    public void Download_origins_allow_only_https_on_port_443_to_the_fixed_hosts_without_extras()
    {
        UpdateService.EnsureDownloadUri(new Uri("https://api.dormedor-ai.com/windows/PelraRix.exe"));
        foreach (var bad in new[]
        {
            "https://downloads.dormedor-ai.com:8443/windows/PelraRix.exe",
            "https://user:pass@downloads.dormedor-ai.com/windows/PelraRix.exe",
            "https://downloads.dormedor-ai.com/windows/PelraRix.exe#x",
            "https://downloads.dormedor-ai.com/windows/PelraRix.zip",
        })
            Assert.Throws<InvalidDataException>(() => UpdateService.EnsureDownloadUri(new Uri(bad)));

        EaService.EnsureEaUri(new Uri("https://api.dormedor-ai.com/static/ea/DormeDorEA.ex5"));
        foreach (var bad in new[]
        {
            "https://downloads.dormedor-ai.com/static/ea/DormeDorEA.ex5",
            "https://api.dormedor-ai.com:8443/static/ea/DormeDorEA.ex5",
            "https://user@api.dormedor-ai.com/static/ea/DormeDorEA.ex5",
            "https://api.dormedor-ai.com/static/ea/DormeDorEA.ex5?v=1",
            "https://api.dormedor-ai.com/static/ea/DormeDorEA.ex5#x",
        })
            Assert.Throws<InvalidDataException>(() => EaService.EnsureEaUri(new Uri(bad)));
    }

    [Fact]
    public void Manifests_need_a_stable_version_in_range_a_hash_a_date_and_a_size_within_bounds()
    {
        var launcher = new UpdateService.UpdateManifest("1.4.0", "https://downloads.dormedor-ai.com/windows/PelraRix-1.4.0.exe",
            Hash, 1_000_000, "2026-01-01T00:00:00Z");
        UpdateService.ValidateManifest(launcher, _ => true);
        foreach (var bad in new[]
        {
            launcher with { Version = "1.4" }, launcher with { Version = "1.4.0.1" }, launcher with { Version = "0.9.0" },
            launcher with { Version = "21.0.0" }, launcher with { Size = 999_999 }, launcher with { Sha256 = Hash[1..] },
            launcher with { PublishedAt = "soon" },
        })
            Assert.Throws<InvalidDataException>(() => UpdateService.ValidateManifest(bad, _ => true));

        var ea = new EaManifest("4.10", "https://api.dormedor-ai.com/static/ea/DormeDorEA.ex5", Hash,
            EaService.MinBytes, "released", "2026-01-01T00:00:00Z");
        EaService.ValidateManifest(ea, true, _ => true);
        EaService.ValidateManifest(ea with { Size = EaService.MaxBytes }, true, _ => true);
        Assert.Throws<InvalidDataException>(() => EaService.ValidateManifest(ea with { Size = EaService.MaxBytes + 1 }, true, _ => true));
        Assert.Throws<InvalidDataException>(() => EaService.ValidateManifest(ea with { Url = "" }, true, _ => true));
    }

    [Fact]
    public void EA_versions_are_one_or_two_digits_each_side_and_minor_parts_compare_as_numbers()
    {
        Assert.True(EaService.EsVersionValida("3.8"));
        Assert.False(EaService.EsVersionValida("3.800"));
        Assert.False(EaService.EsVersionValida("123.0"));
        Assert.False(EaService.EsVersionValida(null));
        Assert.True(EaService.EsMasNuevo("1.10", "1.9"));
        Assert.False(EaService.EsMasNuevo("1.05", "1.5"));
        Assert.False(EaService.EsMasNuevo("1.5", "1.05"));
    }

    [Fact]
    public void Signatures_ignore_hash_casing_need_the_embedded_key_and_refuse_malformed_ones_without_throwing()
    {
        using var key = EcdsaP256.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        string Sign(byte[] payload) => Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256));

        var launcher = new UpdateService.UpdateManifest("2.0.0", "https://downloads.dormedor-ai.com/windows/PelraRix.exe",
            Hash, 2_000_000, "2026-01-01T00:00:00Z");
        launcher = launcher with { Signature = Sign(UpdateSignature.Payload(launcher)) };
        Assert.True(UpdateSignature.Verify(launcher with { Sha256 = Hash.ToUpperInvariant() }, publicKey));
        // Without a key argument only the embedded key counts, and ours isn't it.
        Assert.False(UpdateSignature.Verify(launcher));
        Assert.False(UpdateSignature.Verify(launcher with { Signature = "not base64!" }, publicKey));
        Assert.False(UpdateSignature.Verify(launcher with { Signature = " " }, publicKey));
        Assert.False(UpdateSignature.Verify(launcher, "AAAA"));

        var ea = new EaManifest("4.10", "https://api.dormedor-ai.com/static/ea/DormeDorEA.ex5", Hash, 300_000,
            "released", "2026-01-01T00:00:00Z", [new EaManifestEntry("4.10", "t", "t", ["a", "b"], ["c"])]);
        ea = ea with { Signature = Sign(EaSignature.Payload(ea)) };
        Assert.True(EaSignature.Verify(ea with { Sha256 = Hash.ToUpperInvariant() }, publicKey));
        Assert.False(EaSignature.Verify(ea));
        Assert.False(EaSignature.Verify(ea with { Signature = "not base64!" }, publicKey));
        Assert.False(EaSignature.Verify(ea, "AAAA"));
        // Moving a line between the Spanish and English blocks changes what is signed.
        Assert.False(EaSignature.Verify(ea with { Changelog = [new EaManifestEntry("4.10", "t", "t", ["a"], ["b", "c"])] }, publicKey));
    }

    [Fact]
    public void Release_notes_lead_with_the_shipped_EA_and_a_published_changelog_replaces_the_bundled_one()
    {
        // Offline the window shows the bundled notes, so they must start with the EA this build installs.
        Assert.Equal(Artifact.Load().Manifest.EaVersion, EaChangelog.Entries[0].Version);
        // The published changelog is only ever set from a verified manifest, which can't be had
        // here, so it is set directly.
        var published = typeof(EaService).GetField("cachedChangelog", BindingFlags.NonPublic | BindingFlags.Static)!;
        try
        {
            published.SetValue(null, Array.Empty<EaManifestEntry>());
            Assert.Same(EaChangelog.Entries, EaChangelog.Efectivas());
            published.SetValue(null, new[] { new EaManifestEntry("4.10", "Nuevo", "New", ["uno"], ["one"]) });
            var shown = Assert.Single(EaChangelog.Efectivas());
            Assert.Equal(("4.10", "Nuevo", "New", "uno", "one"), (shown.Version, shown.TitleEs, shown.TitleEn, Assert.Single(shown.Es), Assert.Single(shown.En)));
        }
        finally { published.SetValue(null, null); }
    }

    // ---- helpers -------------------------------------------------------------------------------

    /// <summary>A terminal with an EA installed by the program and recorded as this version.</summary>
    private static (Terminal Terminal, byte[] Ea) InstalledAt(string version, int? terminalBuild = null, Terminal? at = null)
    {
        var terminal = at ?? NewTerminal();
        if (terminalBuild is { } build) StampBuild(terminal.ExePath, build);
        var candidate = SelfTests.Candidate(version);
        Installer.Install(terminal, candidate, new InstallOptions("test_token_0123456789", "EURUSD", "H1", true, Guid.NewGuid().ToString("N")), _ => false);
        return (terminal, candidate.Bytes);
    }

    /// <summary>Replaces terminal64.exe with a PE whose version resource carries this build, as MT5 stamps it.</summary>
    private static void StampBuild(string exe, int build)
    {
        var folder = Path.GetDirectoryName(exe)!;
        File.Delete(exe);
        var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(
            new AssemblyName("terminal64") { Version = new Version(5, 0, 0, build) }, AssemblyBuilderAccess.Save, folder);
        assembly.SetCustomAttribute(new CustomAttributeBuilder(
            typeof(AssemblyFileVersionAttribute).GetConstructor([typeof(string)])!, ["5.0.0." + build]));
        assembly.DefineVersionInfoResource();
        assembly.DefineDynamicModule("terminal64.exe", "terminal64.exe");
        assembly.Save("terminal64.exe");
    }

    private static string Expert(Terminal terminal) => Path.Combine(terminal.DataFolder, "MQL5", "Experts", "DormeDor", "DormeDorEA.ex5");

    private static InstallReceipt Receipt(Terminal terminal) =>
        JsonSerializer.Deserialize<InstallReceipt>(File.ReadAllText(Path.Combine(terminal.DataFolder, "PelraRix", "receipt.json")))!;

    private static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>A pending-update marker as the program writes it, for this staged file, signed by nobody.</summary>
    private static void WriteMarker(string staged, string version)
    {
        Directory.CreateDirectory(Updates);
        var manifest = new UpdateService.UpdateManifest(version, "https://downloads.dormedor-ai.com/windows/PelraRix-" + version + ".exe",
            Sha(staged), new FileInfo(staged).Length, "2026-01-01T00:00:00Z", Convert.ToBase64String(new byte[64]));
        File.WriteAllText(Marker, JsonSerializer.Serialize(new UpdateService.PendingUpdate(manifest, staged)));
    }

    /// <summary>A stand-in for the installed app (the exe a swap would replace), returned as its bytes.</summary>
    private static byte[] InstallStandIn()
    {
        Directory.CreateDirectory(DashboardApp.AppFolder);
        Directory.CreateDirectory(Updates);
        var bytes = Guid.NewGuid().ToByteArray();
        File.WriteAllBytes(Installed, bytes);
        return bytes;
    }

    private static void CleanUpdates()
    {
        if (Directory.Exists(Updates)) Directory.Delete(Updates, true);
    }

    /// <summary>Starts a copy of the program's exe as its users start it (mono EXE ARGS), with the test home.</summary>
    private static Process StartExe(string exe)
    {
        var info = new ProcessStartInfo("mono") { UseShellExecute = false };
        info.ArgumentList.Add(exe);
        return Process.Start(info)!;
    }

    /// <summary>True when the X server shows a window with this title belonging to this process.</summary>
    private static bool HasWindow(int pid, string title)
    {
        var info = new ProcessStartInfo("xdotool") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var argument in new[] { "search", "--pid", pid.ToString(), "--name", "^" + System.Text.RegularExpressions.Regex.Escape(title) + "$" })
            info.ArgumentList.Add(argument);
        using var search = Process.Start(info)!;
        var found = search.StandardOutput.ReadToEnd().Trim().Length > 0;
        search.WaitForExit();
        return found;
    }
}
