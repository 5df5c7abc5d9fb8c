/*
 * Runs a self-test suite for the setup tool and its motor-supervisor code, then writes a
 * plain-text pass/fail report. Run reads the folder after --test-root and builds a throwaway
 * fixture tree under a new GUID-named subfolder. It then runs named checks through a local Test
 * wrapper that records PASS or FAIL for each check and carries on. Later checks reuse state left
 * by earlier ones, such as the fixture terminal, the first install receipt, receipt.json on disk,
 * the status dictionary and the current UI language, so the order of the Test calls matters.
 * SfPilotTests adds a second block that uses its own throwaway ECDSA key and FakeMotorHttp, an
 * in-memory handler that logs every request and answers from a URL route table. Assert and Throws
 * turn each expectation into an exception or a silent return.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace PelraRix;

internal static class SelfTests
{
    /// <summary>
    /// Fixed 32-hex-character session nonce passed to SfPilotLocal.Handle as the expected value;
    /// WithNonce appends it by default, so bridge requests carry the matching nonce unless a test
    /// passes another one or null.
    /// </summary>
    const string SessionNonce = "00112233445566778899aabbccddeeff";

    /// <summary>
    /// Returns 2 when no --test-root value follows the flag, 1 when any recorded result starts with
    /// FAIL, and 0 otherwise. The report, the confirmation script and the preview images go to the
    /// requested folder itself, not to the fixture subfolder.
    /// </summary>
    internal static int Run(string[] args)
    {
        // SkipWhile drops everything before the flag and Skip(1) drops the flag itself, so the
        // value is the next argument; if the flag is absent or is the last argument,
        // FirstOrDefault yields null.
        var requested = args.SkipWhile(a => a != "--test-root").Skip(1).FirstOrDefault();
        if (requested is null) return 2;
        // A fresh GUID subfolder per run keeps files from an earlier run out of this run's
        // discovery, install and history checks.
        var root = Path.Combine(Path.GetFullPath(requested), "setup-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var results = new List<string>();
        // Every exception thrown by a check, Assert failures included, is caught and stored with
        // its full text, so one failing check never stops the ones after it.
        void Test(string name, Action test)
        {
            try { test(); results.Add("PASS " + name); } catch (Exception ex) { results.Add("FAIL " + name + ": " + ex); }
        }

        // Imitates a terminal data folder: a 32-character folder name under Terminal, an MQL5
        // folder, and an origin.txt in UTF-16 whose text is the install path; TerminalDiscovery
        // uses this to pair the data folder with its executable.
        var data = Path.Combine(root, "AppData", "MetaQuotes", "Terminal", new string('A', 32));
        var install = Path.Combine(root, "Broker MT5");
        Directory.CreateDirectory(Path.Combine(data, "MQL5"));
        Directory.CreateDirectory(install);
        // The executable is a two-byte stub with no version resource, which is why
        // Installer.TerminalBuild later returns null for it.
        File.WriteAllBytes(Path.Combine(install, "terminal64.exe"), [0x4d, 0x5a]);
        File.WriteAllText(Path.Combine(data, "origin.txt"), install, Encoding.Unicode);
        // The third argument is false, so this fixture terminal is the non-portable,
        // standard-layout case; Terminal is a record (the code copies it with `with`), so the ==
        // in the discovery check compares field values.
        var terminal = new Terminal(data, Path.Combine(install, "terminal64.exe"), false);

        // A 120000-byte random payload whose manifest hash and length are computed from the same
        // bytes, so artifact.Validate passes and each rejection check can change exactly one of
        // the two sides.
        var bytes = new byte[120000];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        var artifact = new Artifact(bytes, new ArtifactManifest("test",
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), bytes.LongLength, "test"));
        // Baseline options that pass Validate: a token, a symbol with a suffix, trading consent
        // set to true, a 32-hex-character session and no broker login; each rejection check
        // changes one field with `with`.
        var options = new InstallOptions("test_token_0123456789", "EURUSD.a", "H1", true, Guid.NewGuid().ToString("N"), null);

        // Three POSTs to the local callback: a foreign Origin with the real nonce, the allowed
        // Origin with a forged nonce, and then the allowed Origin with the real nonce. Only the
        // last must succeed and fire Completed.
        Test("shuttle callback rejects invalid requests and accepts one valid session", () =>
        {
            using var auth = new ShuttleAuthSession();
            // RunContinuationsAsynchronously keeps TrySetResult, called from the session's
            // Completed handler, from running this thread's waiting continuation inline on the
            // callback's thread.
            var done = new TaskCompletionSource<ShuttleCredentials>(TaskCreationOptions.RunContinuationsAsynchronously);
            auth.Completed += value => done.TrySetResult(value);
            auth.Start();
            // The nonce is whatever follows the query parameter name in LoginUrl; if the parameter
            // were absent, indexing [1] would throw and the check would fail.
            var nonce = auth.LoginUrl.Split("sfshuttle_nonce=")[1];
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var endpoint = "http://127.0.0.1:" + auth.Port + "/dormedor-auth";
            // Builds each request from scratch because an HttpRequestMessage can be sent only
            // once; the body is JSON with a text/plain content type and carries the nonce under
            // test.
            HttpResponseMessage Post(string origin, string value)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                request.Headers.Add("Origin", origin);
                request.Content = new StringContent(JsonSerializer.Serialize(new
                {
                    nonce = value, token = "test_token_0123456789", email = "test@example.com", plan = "cloud",
                }), Encoding.UTF8, "text/plain");
                return client.SendAsync(request).GetAwaiter().GetResult();
            }
            using var foreign = Post("https://example.com", nonce);
            Assert(foreign.StatusCode == HttpStatusCode.Forbidden);
            // A nonce of 64 zeros has the right shape but is not the session's, so a 403 here
            // shows the callback compares the value and not just its format.
            using var forged = Post("https://dashboard.dormedor-ai.com", new string('0', 64));
            Assert(forged.StatusCode == HttpStatusCode.Forbidden);
            // Neither rejected request may complete the session; checking before the valid POST
            // proves that Completed fired on the accepted request alone.
            Assert(!done.Task.IsCompleted);
            using var accepted = Post("https://dashboard.dormedor-ai.com", nonce);
            Assert(accepted.IsSuccessStatusCode);
            // WaitAsync throws TimeoutException if Completed has not fired within five seconds,
            // which the Test wrapper records as a failure.
            Assert(done.Task.WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult().Token == "test_token_0123456789");
        });
        // Single throws on zero or several matches, so this proves the standard folder under
        // AppData yields exactly one terminal equal to the fixture.
        Test("detect standard UTF16 origin", () =>
            Assert(TerminalDiscovery.Find(Path.Combine(root, "AppData"), []).Single() == terminal));
        Test("detect portable and deduplicate", () =>
        {
            // An MQL5 folder next to the executable makes the install folder count as portable.
            // The folder is left in place for the later checks, and because the terminal record is
            // built once, later checks still see it as non-portable unless they copy it with
            // `with`.
            Directory.CreateDirectory(Path.Combine(install, "MQL5"));
            // The data root does not exist and the same install path is passed twice; Single
            // succeeds only if the duplicate collapses to one entry and the missing root adds
            // none.
            Assert(TerminalDiscovery.Find(Path.Combine(root, "missing"), [install, install]).Single().Portable);
        });
        Test("reject placeholder or changed binary", () =>
        {
            // First the bytes shrink to two while the manifest keeps the old hash and length; then
            // the bytes are kept and only the hash is replaced. Both must fail Validate.
            Throws(() => new Artifact([1, 2], artifact.Manifest).Validate());
            Throws(() => new Artifact(bytes, artifact.Manifest with { Sha256 = new string('0', 64) }).Validate());
        });
        Test("reject token INI injection and consent missing", () =>
        {
            // Each case breaks one rule: a line break plus an extra key in the token, a line break
            // plus a section header in the symbol, no trading consent, a relative path as the
            // session, a line break in the broker password, and an empty broker server. Throws
            // accepts any exception type.
            Throws(() => (options with { Token = "token\r\nInpLots=100" }).Validate());
            Throws(() => (options with { Symbol = "EURUSD\n[Common]" }).Validate());
            Throws(() => (options with { AllowTrading = false }).Validate());
            Throws(() => (options with { Session = "../../escape" }).Validate());
            Throws(() => (options with { Broker = new("123", "pass\nword", "Broker-Server") }).Validate());
            Throws(() => (options with { Broker = new("123", "password", "") }).Validate());
        });
        Test("optional broker login is transient and injection-safe", () =>
        {
            // A broker login whose server name contains a space must still pass Validate; only the
            // line breaks in the previous check were refused.
            var broker = options with { Broker = new BrokerCredentials("12345678", "secret-value", "Broker-Live 01") };
            broker.Validate();
            // Startup returns the start-up INI text; the check writes it itself and builds a
            // receipt by hand whose fourth argument is that file, because
            // ForgetBrokerPasswordAsync gets only the receipt and a delay.
            var startup = Installer.Startup(broker);
            Assert(startup.Contains("Login=12345678") && startup.Contains("Password=secret-value") &&
                startup.Contains("Server=Broker-Live 01"));
            var startPath = Path.Combine(root, "transient-start.ini");
            File.WriteAllText(startPath, startup);
            var receipt = new InstallReceipt(data,
                broker.Session, "backup", startPath, "preset", "hash", "now", null);
            // The receipt that gets persisted must not serialize the password; it lives only in
            // the start-up file until it is scrubbed.
            Assert(!JsonSerializer.Serialize(receipt).Contains("secret-value"));
            // With a zero delay the scrub runs at once. It must remove the password line's value
            // and keep the login and the Expert line, so the terminal can still start the same
            // account and expert.
            Installer.ForgetBrokerPasswordAsync(receipt, TimeSpan.Zero).GetAwaiter().GetResult();
            var scrubbed = File.ReadAllText(startPath);
            Assert(!scrubbed.Contains("secret-value") && scrubbed.Contains("Login=12345678") &&
                scrubbed.Contains("Expert=DormeDor"));
        });
        Test("refuse selected running terminal without writing", () =>
        {
            // The running-terminal predicate answers true, so Install must throw before writing
            // anything; the missing start.ini confirms that no file was created first.
            Throws(() => Installer.Install(terminal, artifact, options, _ => true));
            Assert(!File.Exists(Path.Combine(data, "PelraRix", "start.ini")));
        });
        var account = Path.Combine(data, "accounts.dat");
        File.WriteAllText(account, "preserve broker database");
        // Filled by the next check and reused by the launch, upgrade and update checks; if that
        // install fails, those checks hit a null receipt and are recorded as failures too.
        InstallReceipt? receipt = null;
        Test("install token, correct preset path, no broker login override", () =>
        {
            // The predicate answers false (terminal not running), so the install proceeds; the
            // returned receipt points at the preset and INI that Install wrote.
            receipt = Installer.Install(terminal, artifact, options, _ => false);
            var preset = File.ReadAllText(receipt.PresetPath);
            Assert(preset.Contains("InpToken=test_token_0123456789"));
            Assert(preset.Contains("InpSetupSession=" + options.Session));
            // The preset must not carry server-URL or push keys, so the expert falls back to its
            // own defaults for them.
            Assert(!preset.Contains("InpServerURL") && !preset.Contains("InpUsePush"));
            Assert(receipt.PresetPath.Contains(Path.Combine("MQL5", "Presets")));
            Assert(File.ReadAllText(receipt.IniPath).Contains("ExpertParameters=DormeDorEA.set"));
            // The INI names the preset by file name and carries no [Common] section, so installing
            // does not replace the terminal's login settings; the account file check backs this
            // up.
            Assert(!File.ReadAllText(receipt.IniPath).Contains("[Common]"));
            Assert(File.ReadAllText(account) == "preserve broker database");
            // The token goes into the preset only; receipt.json on disk must not contain it.
            Assert(!File.ReadAllText(Path.Combine(data, "PelraRix", "receipt.json"))
                .Contains(options.Token));
        });
        Test("launch arguments handle spaces and portable flag", () =>
        {
            // LaunchInfo is given a portable copy of the terminal. Because the arguments are in
            // ProcessStartInfo.ArgumentList, each item is passed as one argument, so the INI path
            // under "Broker MT5" needs no manual quoting.
            var info = Installer.LaunchInfo(terminal with { Portable = true }, receipt!);
            Assert(info.ArgumentList.Count == 2 && info.ArgumentList[0] == "/portable");
            Assert(info.ArgumentList[1] == "/config:" + receipt!.IniPath);
            Assert(!info.ArgumentList.Any(a => a.Contains(options.Token)));
        });
        // The fifth Install argument is a hook that the check counts; the third call throws an
        // IOException, and afterwards the preset and the expert binary must equal the bytes
        // captured before the attempt.
        Test("failed upgrade restores previous files", () =>
        {
            var previousPreset = File.ReadAllBytes(receipt!.PresetPath);
            var previousExpert = File.ReadAllBytes(Path.Combine(data, "MQL5", "Experts",
                "DormeDor", "DormeDorEA.ex5"));
            var writes = 0;
            // A new session and token make the attempt a real change, so if the previous files
            // survive it is because of the restore and not because the content was identical.
            Throws(() => Installer.Install(terminal, artifact, options with { Session = Guid.NewGuid().ToString("N"),
                Token = "different_test_token" }, _ => false, _ =>
            {
                writes++;
                if (writes == 3) throw new IOException("Simulated disk error");
            }));
            Assert(File.ReadAllBytes(receipt.PresetPath).SequenceEqual(previousPreset));
            Assert(File.ReadAllBytes(Path.Combine(data, "MQL5", "Experts", "DormeDor",
                "DormeDorEA.ex5")).SequenceEqual(previousExpert));
        });
        // The background install blocks inside its hook until released, holding the terminal's
        // lock; a second install started meanwhile must throw instead of waiting or interleaving.
        Test("concurrent install for one terminal is rejected", () =>
        {
            using var entered = new ManualResetEventSlim();
            using var release = new ManualResetEventSlim();
            var background = Task.Run(() => Installer.Install(terminal, artifact,
                options with { Session = Guid.NewGuid().ToString("N") }, _ => false, _ =>
                {
                    entered.Set();
                    release.Wait(TimeSpan.FromSeconds(5));
                }));
            // entered is set only on the first hook call, so once it fires the first install is
            // already inside its critical section.
            Assert(entered.Wait(TimeSpan.FromSeconds(5)), "First install did not acquire its lock");
            try
            {
                // The finally block releases the background install even if this call unexpectedly
                // succeeds or the assertion fails; the hook's own five-second wait caps the block
                // in any case.
                Throws(() => Installer.Install(terminal, artifact,
                    options with { Session = Guid.NewGuid().ToString("N") }, _ => false));
            }
            finally
            {
                release.Set();
            }
            // Blocking on the background task surfaces its exception, so the first install must
            // itself complete; its success also rewrites receipt.json with a new session.
            background.GetAwaiter().GetResult();
        });
        // A 130000-byte released artifact at version 3.80. With the running predicate true,
        // UpdateEa returns false and leaves the binary alone; with false it installs, keeps the
        // preset, records the new hash in receipt.json and copies the old binary into the backup
        // folder.
        Test("released EA auto-update preserves preset and backs up binary", () =>
        {
            var previousPreset = File.ReadAllBytes(receipt!.PresetPath);
            var previousExpert = File.ReadAllBytes(Path.Combine(
                data, "MQL5", "Experts", "DormeDor", "DormeDorEA.ex5"));
            var candidate = new byte[130000];
            System.Security.Cryptography.RandomNumberGenerator.Fill(candidate);
            var released = new Artifact(candidate, new ArtifactManifest("3.80",
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(candidate)), candidate.LongLength, "released"));
            // Unlike Install, which throws for a running terminal, UpdateEa reports the skip by
            // returning false.
            Assert(!Installer.UpdateEa(terminal, released, receipt, _ => true));
            Assert(File.ReadAllBytes(Path.Combine(data, "MQL5", "Experts", "DormeDor", "DormeDorEA.ex5"))
                .SequenceEqual(previousExpert));
            Assert(Installer.UpdateEa(terminal, released, receipt, _ => false));
            Assert(File.ReadAllBytes(receipt.PresetPath).SequenceEqual(previousPreset));
            // Reads receipt.json back from disk instead of trusting the in-memory receipt, so the
            // check covers what UpdateEa persisted.
            var updated = JsonSerializer.Deserialize<InstallReceipt>(
                File.ReadAllText(Path.Combine(data, "PelraRix", "receipt.json")))!;
            Assert(updated.EaSha256 == released.Manifest.Sha256);
            Assert(File.Exists(Path.Combine(updated.BackupDirectory, "DormeDorEA.ex5")));
            // Only the manifest's channel changes to "candidate", with the hash still valid, so
            // the exception can only come from the channel rule.
            Throws(() => Installer.UpdateEa(terminal, released with { Manifest = released.Manifest with {
                Channel = "candidate" } }, updated, _ => false));
        });
        Test("EA auto-update never goes back to an older version", () =>
        {
            // El canal publica 3.80; la instalación ya está en ese número.
            var receipt = JsonSerializer.Deserialize<InstallReceipt>(
                File.ReadAllText(Path.Combine(data, "PelraRix", "receipt.json")))!;
            // The previous check installed 3.80 and wrote that version into receipt.json, and this
            // check starts from that state.
            Assert(receipt.EaVersion == "3.80", "receipt keeps the installed EA version");
            var expert = Path.Combine(data, "MQL5", "Experts", "DormeDor", "DormeDorEA.ex5");
            var before = File.ReadAllBytes(expert);

            // Versión anterior a la instalada: se rechaza y el archivo no se toca.
            Assert(!Installer.UpdateEa(terminal, SelfTests.Candidate("3.70"), receipt, _ => false),
                "older than the installed EA");
            Assert(File.ReadAllBytes(expert).SequenceEqual(before));

            // Mismo caso por el suelo local, sin versión en el recibo.
            Assert(!Installer.UpdateEa(terminal, SelfTests.Candidate("3.90"), receipt with
                { EaVersion = null }, _ => false, floor: "4.00"), "older than the local floor");
            Assert(File.ReadAllBytes(expert).SequenceEqual(before));

            // Subir sigue funcionando con normalidad.
            Assert(Installer.UpdateEa(terminal, SelfTests.Candidate("3.90"), receipt, _ => false), "newer EA still installs");
            // Comparison goes by parts, not by text position: 4.04 is newer than 4.02 and not the
            // other way round.
            Assert(EaService.EsMasNuevo("4.04", "4.02") && !EaService.EsMasNuevo("4.02", "4.04"));
        });

        // A terminal build below the EA's build; these values are handed to the terminalBuild
        // hooks below in place of a build read from the fixture executable.
        var olderTerminalBuild = 5320;
        var eaBuild = 5660;
        Test("EA is not written over a terminal older than its build", () =>
        {
            // EA antiguo instalado y registrado, para medir si se toca.
            var receipt = JsonSerializer.Deserialize<InstallReceipt>(
                File.ReadAllText(Path.Combine(data, "PelraRix", "receipt.json")))!;
            var expert = Path.Combine(data, "MQL5", "Experts", "DormeDor", "DormeDorEA.ex5");
            var before = File.ReadAllBytes(expert);

            // Cabecera EX5: la build va en los bytes 6-7.
            var highBytes = SelfTests.Candidate("3.91", eaBuild).Bytes;
            var build = Installer.Ex5Build(highBytes);
            Assert(build.GetValueOrDefault() == eaBuild, "build read from bytes 6-7");
            // A buffer with no header marker yields null instead of a guessed build.
            Assert(Installer.Ex5Build(new byte[130000]) == null, "not an EX5 header");
            // The artifact returned by Artifact.Load must have a readable header with a positive
            // build, so the build check works on the real binary and not just on the hand-made
            // headers.
            var real = Installer.Ex5Build(Artifact.Load().Bytes);
            Assert(real.HasValue && real.GetValueOrDefault() > 0, "real EA header is readable");
            Assert(Installer.TerminalBuild(terminal) == null, "exe without version info");

            // Terminal build 5320 rechaza un EA build 5660.
            Assert(!Installer.UpdateEa(terminal, SelfTests.Candidate("3.91", eaBuild), receipt,
                _ => false, terminalBuild: _ => olderTerminalBuild), "older terminal is skipped");
            Assert(File.ReadAllBytes(expert).SequenceEqual(before), "EA untouched on the older terminal");
            // receipt.json is captured here so the fresh-install attempt below can be shown to
            // leave it byte-for-byte unchanged.
            var receiptText = File.ReadAllText(Path.Combine(data, "PelraRix", "receipt.json"));

            // La instalación nueva tampoco sortea el rechazo.
            void NewInstall()
            {
                // A full install with the same older-terminal hook must throw, so starting over
                // does not get past the build rule that UpdateEa applies.
                Installer.Install(terminal, SelfTests.Candidate("3.91", eaBuild),
                    options with { Session = Guid.NewGuid().ToString("N") },
                    _ => false, terminalBuild: _ => olderTerminalBuild);
            }
            Throws(NewInstall);
            Assert(File.ReadAllBytes(expert).SequenceEqual(before), "install does not overwrite on the older terminal");
            Assert(File.ReadAllText(Path.Combine(data, "PelraRix", "receipt.json")) == receiptText,
                "receipt untouched");

            // Mismo build: se instala. Build desconocida (exe sin versión): también.
            Assert(Installer.UpdateEa(terminal, SelfTests.Candidate("3.91", eaBuild), receipt,
                _ => false, terminalBuild: _ => eaBuild), "same build installs");
            receipt = JsonSerializer.Deserialize<InstallReceipt>(
                File.ReadAllText(Path.Combine(data, "PelraRix", "receipt.json")))!;
            // When the hook returns null (build unknown), the build rule does not block, matching
            // the stub executable whose version cannot be read.
            Assert(Installer.UpdateEa(terminal, SelfTests.Candidate("3.92", eaBuild), receipt,
                _ => false, terminalBuild: _ => null), "unknown terminal build does not block");
        });
        // A relative path that climbs out of the data folder must make Under throw instead of
        // returning a path outside it.
        Test("path traversal rejected", () => Throws(() => Installer.Under(data, "../escape")));
        Test("dashboard stays on trusted HTTPS origin", () =>
        {
            // The dashboard's request host and path prefix are fixed constants and are checked as
            // exact strings.
            Assert(DashboardApp.AllowedRequestHost == "api.dormedor-ai.com");
            Assert(DashboardApp.AllowedRequestPathPrefix == "/api/");
            Assert(DashboardApp.IsInternalUrl("https://dashboard.dormedor-ai.com/setup"));
            // Rejected: the allowed host followed by another domain, plain http, a non-default
            // port and a file URL. Only https on the exact host and default port is internal.
            Assert(!DashboardApp.IsInternalUrl("https://dashboard.dormedor-ai.com.attacker.test"));
            Assert(!DashboardApp.IsInternalUrl("http://dashboard.dormedor-ai.com"));
            Assert(!DashboardApp.IsInternalUrl("https://dashboard.dormedor-ai.com:444"));
            Assert(!DashboardApp.IsInternalUrl("file:///C:/Windows/win.ini"));
            // The same exact-host rule holds for the sign-in URL check: a host that only starts
            // with the allowed name is refused.
            Assert(DashboardApp.IsGoogleAuthUrl("https://accounts.google.com/gsi/transform"));
            Assert(!DashboardApp.IsGoogleAuthUrl("https://accounts.google.com.attacker.test/gsi/transform"));
        });

        // ---- Publicación automática de la EA: el manifiesto firmado --------
        Test("the published EA manifest is rejected unless everything checks out", () =>
        {
            // A manifest that passes: two-part version, https URL for the expected file name, 64
            // hex characters, released channel, a parseable timestamp, no changelog and an empty
            // signature. The verifier delegate stands in for the real check and returns true.
            var good = new EaManifest(
                "4.00",
                "https://api.dormedor-ai.com/static/ea/DormeDorEA.ex5",
                new string('A', 64), 465584, "released", "2026-09-20T10:00:00+00:00", null, "");
            EaService.ValidateManifest(good, verificarFirma: true, verificador: _ => true);

            // Each line changes one field: candidate channel, a size of 1000 (465584 passes), a
            // non-hex hash, a three-part version, an unparseable timestamp, http, a foreign host
            // and a different file name. The last line keeps the manifest and makes the verifier
            // return false.
            Throws(() => EaService.ValidateManifest(good with { Channel = "candidate" }, true, _ => true));
            Throws(() => EaService.ValidateManifest(good with { Size = 1000 }, true, _ => true));
            Throws(() => EaService.ValidateManifest(good with { Sha256 = "no-es-un-hash" }, true, _ => true));
            Throws(() => EaService.ValidateManifest(good with { EaVersion = "4.0.0" }, true, _ => true));
            Throws(() => EaService.ValidateManifest(good with { PublishedAt = "ayer" }, true, _ => true));
            Throws(() => EaService.ValidateManifest(good with { Url = "http://api.dormedor-ai.com/static/ea/DormeDorEA.ex5" }, true, _ => true));
            Throws(() => EaService.ValidateManifest(good with { Url = "https://evil.test/static/ea/DormeDorEA.ex5" }, true, _ => true));
            Throws(() => EaService.ValidateManifest(good with { Url = "https://api.dormedor-ai.com/static/ea/payload.exe" }, true, _ => true));
            Throws(() => EaService.ValidateManifest(good, true, _ => false)); // firma inválida
        });
        Test("a published EA can only move forward, never back", () =>
        {
            // Strictly newer only: equal versions return false, so republishing the installed
            // version is not treated as an update.
            Assert(EaService.EsMasNuevo("4.00", "3.80"));
            Assert(EaService.EsMasNuevo("3.81", "3.80"));
            Assert(!EaService.EsMasNuevo("3.80", "3.80"));
            Assert(!EaService.EsMasNuevo("3.79", "3.80"));
            // 10.00 beats 9.00 although "10.00" sorts before "9.00" as text, so the parts are
            // compared as numbers.
            Assert(EaService.EsMasNuevo("10.00", "9.00"));
            // Text that does not parse as a version is never newer, so a malformed value cannot
            // trigger an update.
            Assert(!EaService.EsMasNuevo("basura", "3.80"));
        });
        Test("the EA changelog travels inside the signature", () =>
        {
            // Two manifests that differ only in one Spanish changelog line must give different
            // signed payloads, so changelog text cannot be changed without breaking the signature.
            var changelog = new[]
            {
                new EaManifestEntry("4.00", "Novedades", "What is new", new[] { "primera" }, new[] { "first" }),
            };
            var manifest = new EaManifest("4.00", "https://api.dormedor-ai.com/static/ea/DormeDorEA.ex5",
                new string('A', 64), 465584, "released", "2026-09-20T10:00:00+00:00", changelog, "");
            var altered = manifest with
            {
                Changelog = new[] { new EaManifestEntry("4.00", "Novedades", "What is new", new[] { "otra cosa" }, new[] { "first" }) },
            };
            Assert(!EaSignature.Payload(manifest).SequenceEqual(EaSignature.Payload(altered)));
            // A null changelog and an empty one digest the same, so a signer and a verifier that
            // disagree only on that representation still produce the same payload.
            Assert(EaSignature.ChangelogDigest(null) == EaSignature.ChangelogDigest(Array.Empty<EaManifestEntry>()));
        });
        Test("an update-channel signature is not valid for the EA channel", () =>
        {
            // El manifiesto del instalador y el de la EA no comparten carga
            // firmada; reutilizar una firma entre ambos debe fallar siempre.
            var shuttle = new UpdateService.UpdateManifest("1.3.1",
                "https://downloads.dormedor-ai.com/windows/SFShuttle-1.3.1.exe",
                new string('A', 64), 119669672, "2026-09-20T10:00:00+00:00", "");
            // Both manifests share the hash and the publication time; the assertion checks only
            // that the two payloads differ for these inputs.
            var ea = new EaManifest("4.00", "https://api.dormedor-ai.com/static/ea/DormeDorEA.ex5",
                new string('A', 64), 465584, "released", "2026-09-20T10:00:00+00:00", null, "");
            Assert(!UpdateSignature.Payload(shuttle).SequenceEqual(EaSignature.Payload(ea)));
        });

        // ---- Versión del ejecutable ----------------------------------------
        Test("the window title shows the version this binary really is", () =>
        {
            // The expected text is the assembly version cut to three parts (major.minor.build), so
            // VersionVisible must come from the running binary and not from a separate constant.
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            Assert(version is not null);
            Assert(UpdateService.VersionVisible == version!.ToString(3));
            Assert(UpdateService.TituloVentana.Contains(UpdateService.VersionVisible));
            Assert(UpdateService.TituloVentana.StartsWith("SFShuttle "));
        });

        Test("installed launcher can reopen setup and accounts", () =>
        {
            // With no arguments, dashboard mode is chosen whatever the executable is called, both
            // for an installed launcher name and a downloaded versioned name.
            Assert(Program.IsDashboardMode([], @"C:\Programs\DormeDor.exe"));
            Assert(Program.IsDashboardMode([], @"C:\Downloads\SFShuttle-1.2.6.exe"));
            // --setup and --accounts turn dashboard mode off for the launcher; --dashboard turns
            // it on even for the downloaded file.
            Assert(!Program.IsDashboardMode(["--setup"], @"C:\Programs\DormeDor.exe"));
            Assert(!Program.IsDashboardMode(["--accounts"], @"C:\Programs\DormeDor.exe"));
            Assert(Program.IsDashboardMode(["--dashboard"], @"C:\Downloads\SFShuttle.exe"));
        });
        // The script must read the token and the locale from the page's localStorage and send them
        // with JSON.stringify, so the token literal never appears in script text built on the
        // native side.
        Test("dashboard confirmation keeps token in origin and sends UI language", () =>
        {
            var session = Guid.NewGuid().ToString("N");
            var nonce = Guid.NewGuid().ToString("N");
            var script = DashboardApp.BuildSetupConfirmationScript(session, "12345", nonce);
            Assert(script.Contains("localStorage.getItem('sf_token')"));
            Assert(script.Contains("localStorage.getItem('sf_locale')"));
            Assert(script.Contains("JSON.stringify(body)"));
            Assert(!script.Contains("test_token_0123456789"));
            // The generated script is kept in the requested folder for inspection after the run.
            File.WriteAllText(Path.Combine(Path.GetFullPath(requested), "dashboard-confirmation.js"), script);
            // A session that is not the expected format and a second argument containing a quote
            // and script text must both throw, so neither value can break out of the script's
            // string literals.
            Throws(() => DashboardApp.BuildSetupConfirmationScript("bad", "12345", nonce));
            Throws(() => DashboardApp.BuildSetupConfirmationScript(session, "12\";alert(1)", nonce));
        });
        Test("MT5 download is pinned to the official HTTPS file", () =>
        {
            // The pinned DownloadUrl must pass; a lookalike host, plain http and a different path
            // on the right host must throw.
            Mt5Bootstrap.EnsureOfficialUri(new Uri(Mt5Bootstrap.DownloadUrl));
            Throws(() => Mt5Bootstrap.EnsureOfficialUri(new Uri(
                "https://download.terminal.free.attacker.test/cdn/web/metaquotes.ltd/mt5/mt5setup.exe")));
            Throws(() => Mt5Bootstrap.EnsureOfficialUri(new Uri(
                "http://download.terminal.free/cdn/web/metaquotes.ltd/mt5/mt5setup.exe")));
            Throws(() => Mt5Bootstrap.EnsureOfficialUri(new Uri(
                "https://download.terminal.free/other.exe")));
        });
        Test("automatic update manifest rejects downgrade channels and foreign hosts", () =>
        {
            // A baseline update manifest that passes with a verifier returning true.
            var valid = new UpdateService.UpdateManifest("1.2.0",
                "https://downloads.dormedor-ai.com/windows/PelraRix-1.2.0.exe",
                new string('A', 64), 2_000_000, "2026-09-13T00:00:00Z", "");
            UpdateService.ValidateManifest(valid, _ => true);
            // Refused in turn: a pre-release version, a host that only starts with the allowed
            // domain, plain http, the valid URL plus a query string, a 600 MiB size, and a null
            // verifier.
            Throws(() => UpdateService.ValidateManifest(valid with { Version = "1.2.0-beta.1" }, _ => true));
            Throws(() => UpdateService.ValidateManifest(valid with {
                ExeUrl = "https://dormedor-ai.com.attacker.test/update.exe" }, _ => true));
            Throws(() => UpdateService.ValidateManifest(valid with {
                ExeUrl = "http://downloads.dormedor-ai.com/update.exe" }, _ => true));
            Throws(() => UpdateService.ValidateManifest(valid with { ExeUrl = valid.ExeUrl + "?token=x" }, _ => true));
            Throws(() => UpdateService.ValidateManifest(valid with { Size = 600L * 1024 * 1024 }, _ => true));
            Throws(() => UpdateService.ValidateManifest(valid, null));
        });
        Test("update signature rejects every manifest mutation", () =>
        {
            // A throwaway key on the NIST P-256 curve; the public half is exported as
            // SubjectPublicKeyInfo in Base64, the form Verify takes here.
            using var key = EcdsaP256.Create(
                System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            var unsigned = new UpdateService.UpdateManifest("2.0.0",
                "https://downloads.dormedor-ai.com/windows/SFShuttle-2.0.0.exe",
                new string('A', 64), 2_000_000, "2026-09-13T12:00:00Z", "");
            // Signs the exact payload bytes with SHA-256, then stores the Base64 signature in the
            // manifest; changing the version, the hash or the URL afterwards must make Verify
            // fail.
            var signature = Convert.ToBase64String(key.SignData(
                UpdateSignature.Payload(unsigned), System.Security.Cryptography.HashAlgorithmName.SHA256));
            var signed = unsigned with { Signature = signature };
            var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

            Assert(UpdateSignature.Verify(signed, publicKey));
            Assert(!UpdateSignature.Verify(signed with { Version = "2.0.1" }, publicKey));
            Assert(!UpdateSignature.Verify(signed with { Sha256 = new string('B', 64) }, publicKey));
            Assert(!UpdateSignature.Verify(signed with { ExeUrl =
                "https://api.dormedor-ai.com/evil.exe" }, publicKey));
        });

        // The Authenticode check runs only when --signed-mt5 names a signed installer; without it
        // the check is neither run nor recorded.
        var signedMt5 = args.SkipWhile(a => a != "--signed-mt5").Skip(1).FirstOrDefault();
        if (signedMt5 is not null)
        {
            Test("downloaded MT5 has a trusted MetaQuotes signature", () =>
            {
                var signed = Path.GetFullPath(signedMt5);
                // The file must carry a valid signature from the named publisher, and the same
                // file must be refused when a different publisher name is expected.
                Authenticode.RequireTrustedPublisher(signed, "MetaQuotes Ltd.");
                Throws(() => Authenticode.RequireTrustedPublisher(signed, "DormeDor AI"));
                var changed = Path.Combine(root, "changed-mt5setup.exe");
                File.Copy(signed, changed);
                using (var file = new FileStream(changed, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    // Flips one byte in a copy, at byte 4096 or at half the length for files under
                    // 8192 bytes; for a 6000-byte file that is byte 3000.
                    file.Position = Math.Min(4096, file.Length / 2);
                    var value = file.ReadByte();
                    // ReadByte moves the position forward by one, so stepping back makes WriteByte
                    // overwrite the byte just read; XOR with 0xff inverts every bit, so the byte
                    // always changes.
                    file.Position--;
                    file.WriteByte((byte)(value ^ 0xff));
                }
                Throws(() => Authenticode.RequireTrustedPublisher(changed, "MetaQuotes Ltd."));
            });
        }
        // A ready status for the baseline session with every flag true and an updated_at of now.
        // Describe serializes it and hands the same now to SetupStatus.Describe, so freshness is
        // measured against a fixed clock.
        var now = DateTimeOffset.UtcNow;
        var status = new Dictionary<string, object?>
        {
            ["session"] = options.Session, ["updated_at"] = now.ToUnixTimeSeconds(),
            ["terminal_connected"] = true, ["license_valid"] = true,
            ["terminal_trade_allowed"] = true, ["ea_trade_allowed"] = true,
            ["remote_config_ready"] = true, ["delivery_ready"] = true
        };
        string Describe() => SetupStatus.Describe(JsonSerializer.Serialize(status), options.Session, now);
        Test("only fresh, same-session authorized state is ready", () =>
        {
            // Forces Spanish so the expected ready prefix is known; the later language check
            // switches to English.
            L.SetForTesting("es");
            Assert(Describe().StartsWith("Conectado y autorizado."));
            // A different session, a timestamp two minutes old, and each flag set to false one at
            // a time must all lose the ready prefix; each change is undone so the dictionary is
            // ready again for the later language check.
            status["session"] = new string('0', 32);
            Assert(!Describe().StartsWith("Conectado"));
            status["session"] = options.Session;
            status["updated_at"] = now.AddMinutes(-2).ToUnixTimeSeconds();
            Assert(!Describe().StartsWith("Conectado"));
            status["updated_at"] = now.ToUnixTimeSeconds();
            foreach (var name in new[] {
                "terminal_connected", "license_valid", "terminal_trade_allowed",
                "ea_trade_allowed", "remote_config_ready", "delivery_ready" })
            {
                status[name] = false;
                Assert(!Describe().StartsWith("Conectado"), name);
                status[name] = true;
            }
        });
        // The stored file must not contain the token's UTF-8 bytes, ReadLoginToken must still
        // return it, and ForgetLoginToken must delete the file.
        Test("SFShuttle direct login token is DPAPI protected and one-time", () =>
        {
            var path = Path.Combine(root, "shuttle-login.bin");
            var token = "test_token_0123456789";
            DashboardApp.RememberLoginToken(token, path);
            Assert(File.ReadAllBytes(path).AsSpan().IndexOf(Encoding.UTF8.GetBytes(token)) < 0);
            Assert(DashboardApp.ReadLoginToken(path) == token);
            DashboardApp.ForgetLoginToken(path);
            Assert(!File.Exists(path));
        });
        // The login must not appear as UTF-8 on disk, remembering the same login and server twice
        // must keep one entry, and removing the saved entry must leave none.
        Test("MT5 account history is encrypted reusable and deletable", () =>
        {
            var path = Path.Combine(root, "mt5-accounts.bin");
            AccountHistory.Remember("67209693", "RoboForex-ECN", "RoboForex MT5", path);
            Assert(File.ReadAllBytes(path).AsSpan().IndexOf(Encoding.UTF8.GetBytes("67209693")) < 0);
            var saved = AccountHistory.Load(path).Single();
            Assert(saved.Login == "67209693" && saved.Server == "RoboForex-ECN");
            AccountHistory.Remember("67209693", "RoboForex-ECN", "RoboForex MT5", path);
            Assert(AccountHistory.Load(path).Count == 1);
            AccountHistory.Remove(saved, path);
            Assert(AccountHistory.Load(path).Count == 0);
        });
        Test("Spanish and English setup status are complete", () =>
        {
            // IsComplete must hold before either language is checked; the ready prefix is then
            // checked in Spanish and in English.
            Assert(L.IsComplete);
            L.SetForTesting("es"); Assert(Describe().StartsWith("Conectado y autorizado."));
            L.SetForTesting("en"); Assert(Describe().StartsWith("Connected and authorized."));
        });
        Test("installer window renders in both languages with original logo", () =>
        {
            // Sets up the Windows Forms defaults before any form is created; each form is disposed
            // right after rendering its preview image to the requested folder.
            ApplicationConfiguration.Initialize();
            L.SetForTesting("es");
            using (var form = new SetupForm(true, false, null))
                form.RenderPreview(Path.Combine(Path.GetFullPath(requested), "installer-preview-es.png"), terminal);
            L.SetForTesting("en");
            using (var form = new SetupForm(true, false, null))
                form.RenderPreview(Path.Combine(Path.GetFullPath(requested), "installer-preview-en.png"), terminal);
        });
        // With a token passed in, some masked TextBox must already hold it, so the user does not
        // paste it. Every trading-consent box, matched by English or Spanish label text, must
        // start unchecked.
        Test("Configure MT5 receives the session token without clipboard or trading consent", () =>
        {
            using var form = new SetupForm(true, false, "test_token_0123456789");
            var controls = ControlTree(form).ToList();
            Assert(controls.OfType<TextBox>().Any(field => field.UseSystemPasswordChar &&
                field.Text == "test_token_0123456789"));
            Assert(controls.OfType<CheckBox>()
                .Where(box => box.Text.Contains("trade in") || box.Text.Contains("opere en"))
                .All(box => !box.Checked));
        });
        // Flattens the control tree depth-first, each child before its own children, so nested
        // panels are searched as well.
        static IEnumerable<Control> ControlTree(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(ControlTree(child)));
        // Resets the language so the SfPilot tests start from English whatever language an earlier
        // check left behind after a failure.
        L.SetForTesting("en");
        SfPilotTests(root, Test);
        // Counts FAIL lines and appends a passed/total summary and the fixture path; the fixture
        // folder is left on disk afterwards.
        var failures = results.Count(r => r.StartsWith("FAIL"));
        File.WriteAllLines(Path.Combine(Path.GetFullPath(requested), "setup-self-tests.txt"),
            results.Concat([$"{results.Count - failures}/{results.Count} passed", "Fixture: " + root]));
        return failures != 0 ? 1 : 0;
    }

    // ---- SFPilot self tests -------------------------------------------------
    // Toda la prueba corre en una carpeta temporal propia, nunca bajo
    // %LOCALAPPDATA%\DormeDor real.
    static HttpResponseMessage Ok(byte[] bytes) => new(System.Net.HttpStatusCode.OK)
    {
        Content = new ByteArrayContent(bytes),
    };
    /// <summary>
    /// Serializes the manifest with its own JSON property names, the same names the signed-payload
    /// check expects.
    /// </summary>
    static HttpResponseMessage OkJson(MotorManifest manifest) =>
        Ok(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest)));
    /// <summary>
    /// Builds a zip in memory from name and text pairs; leaveOpen keeps the buffer usable after the
    /// archive is disposed, and the disposal is what writes the zip's central directory, so ToArray
    /// has to come after the inner using block.
    /// </summary>
    static byte[] MakeZip(params (string Name, string Content)[] entries)
    {
        using var buffer = new MemoryStream();
        using (var zip = new System.IO.Compression.ZipArchive(buffer,
            System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, content) in entries)
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(Encoding.UTF8.GetBytes(content));
            }
        }
        return buffer.ToArray();
    }
    /// <summary>
    /// Uppercase hex of the SHA-256 of the bytes, the form the manifests carry.
    /// </summary>
    static string Hex(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    /// <summary>
    /// Runs the async work on the thread pool and blocks for it, so its awaits do not try to resume
    /// on this thread's synchronization context (one may exist after the forms above) while this
    /// thread waits.
    /// </summary>
    static T Sync<T>(Func<Task<T>> work) => Task.Run(work).GetAwaiter().GetResult();
    /// <summary>
    /// Polls every 100 ms until the deadline and then checks once more, so a condition that became
    /// true during the final sleep still counts.
    /// </summary>
    static bool WaitFor(Func<bool> condition, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (condition()) return true;
            Thread.Sleep(100);
        }
        return condition();
    }
    /// <summary>
    /// Gets the caller's Test delegate so these results land in the same list and report as the
    /// setup checks.
    /// </summary>
    static void SfPilotTests(string root, Action<string, Action> Test)
    {
        const string UnpairUrl = "https://api.dormedor-ai.com/api/sfpilot/runner/unpair";
        const string ManifestUrl = "https://api.dormedor-ai.com/api/sfpilot/motor/manifest";
        // A throwaway signing key for motor manifests; its public half is given to stores and
        // supervisors so manifests signed here verify, while a null key means the store's own
        // channel key, which these manifests do not match.
        var signer = EcdsaP256.Create(
            System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        try
        {
            var publicKey = Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo());
            // The runtime package has its entries under runtime/ and each app package under app/;
            // the three app versions differ in content, so their hashes and sizes differ.
            var runtime1 = MakeZip([
                ("runtime/python/python.exe", "py"), ("runtime/node/node.exe", "node"),
                ("runtime/python/Lib/os.py", "x")]);
            var app1 = MakeZip([
                ("app/sfpilot_runner/runner.py", "print(1)"), ("app/resin/r.js", "1")]);
            var app2 = MakeZip([
                ("app/sfpilot_runner/runner.py", "print(2)"), ("app/resin/r.js", "2")]);
            var app3 = MakeZip([
                ("app/sfpilot_runner/runner.py", "print(3)"), ("app/resin/r.js", "3")]);
            var counter = 0;
            // Each call gives a new base folder numbered by a counter; Interlocked keeps the
            // numbers unique even if a supervisor thread calls it.
            SfPilotPaths Paths() => new(Path.Combine(root, "sfpilot-" + Interlocked.Increment(ref counter)));
            // Builds an unsigned manifest from the real package hashes and sizes, then signs it
            // with the test key.
            MotorManifest Sign(string version, byte[] runtime, byte[] app) =>
                SfPilotSignature.Sign(UnsignedManifest(version, runtime, app), signer);
            bool Verify(MotorManifest manifest) => SfPilotSignature.Verify(manifest, publicKey);
            // Sends one revoke request to a fresh fake handler whose unpair route returns the
            // given status, and returns RevokeKeyAsync's answer; the handler is handed back so the
            // caller can inspect the request.
            bool Revoke(HttpStatusCode code, out FakeMotorHttp http)
            {
                http = new FakeMotorHttp();
                http.Set(UnpairUrl, () => new HttpResponseMessage(code));
                using var store = new SfPilotMotorStore(Paths(), http, null);
                return store.RevokeKeyAsync("sfk_TEST_only_0123456789abcdefXYZ", CancellationToken.None)
                    .GetAwaiter().GetResult();
            }

            // ---- desvincular revoca la llave en el backend ------------------
            Test("SFPilot unpair revokes the motor key at the backend before forgetting it", () =>
            {
                // Only the statuses checked here are pinned down: 200 and 401 count as revoked,
                // 500 and 429 do not.
                Assert(Revoke(System.Net.HttpStatusCode.OK, out var http), "200 must count as revoked");
                var sent = http.Snapshot();
                Assert(sent.Count == 1 && sent[0].Url == UnpairUrl, "one call to the unpair URL");
                Assert(sent[0].Auth == "Bearer sfk_TEST_only_0123456789abcdefXYZ", "the motor key goes as Bearer");
                // Methods is read under the lock on Requests because SendAsync fills both lists
                // under that lock.
                lock (http.Requests) Assert(http.Methods.SequenceEqual(["POST"]), "unpair is a POST");

                // 401 = la llave ya no existe en el backend: da igual, se olvida.
                Assert(Revoke(System.Net.HttpStatusCode.Unauthorized, out http), "401 = already revoked or unknown");
                Assert(!Revoke(System.Net.HttpStatusCode.InternalServerError, out http), "500 is not a confirmation");
                Assert(!Revoke(System.Net.HttpStatusCode.TooManyRequests, out http), "429 is not a confirmation");

                // una redirección no se sigue y no es una confirmación
                var redirecting = new FakeMotorHttp();
                // The unpair route answers 302 toward another host; RevokeKeyAsync must return
                // false, and the fake handler never follows redirects itself, so any request to
                // the Location would have to come from the store.
                redirecting.Set(UnpairUrl, () => new(System.Net.HttpStatusCode.Found)
                    { Headers = { Location = new("https://evil.example/steal") } });
                using (var store = new SfPilotMotorStore(Paths(), redirecting, null))
                    Assert(!store.RevokeKeyAsync("sfk_TEST_only_0123456789abcdefXYZ", CancellationToken.None)
                        .GetAwaiter().GetResult(), "a redirect is not a confirmation");
                Assert(redirecting.Snapshot().All(r => r.Url == UnpairUrl),
                    "the Bearer never follows a redirect");
                // The handler used outside tests has automatic redirects turned off, so the fake's
                // behavior matches it.
                using (var handler = SfPilotMotorStore.CreateDefaultHandler())
                    Assert(!handler.AllowAutoRedirect, "the real handler does not follow redirects");

                // RevokeBeforeForget: sin revocación confirmada no hay
                // desvinculación — la llave del disco se conserva.
                var paths = Paths();
                Directory.CreateDirectory(Path.GetDirectoryName(paths.KeyFile)!);
                var calls = new List<string>();
                Assert(SfPilotKey.RevokeBeforeForgetAsync(paths.KeyFile, k =>
                {
                    calls.Add(k);
                    return Task.FromResult(true);
                }).GetAwaiter().GetResult() && calls.Count == 0, "no key file = nothing to revoke");
                // Three raw bytes are not a readable protected key, so RevokeBeforeForgetAsync
                // returns false without calling the delegate and the file is kept.
                File.WriteAllBytes(paths.KeyFile, [1, 2, 3]);
                Assert(!SfPilotKey.RevokeBeforeForgetAsync(paths.KeyFile, k =>
                {
                    calls.Add(k);
                    return Task.FromResult(true);
                }).GetAwaiter().GetResult() && calls.Count == 0, "an unreadable key file is NOT taken as revoked");
                SfPilotKey.Save("sfk_TEST_only_0123456789abcdefXYZ", paths.KeyFile);
                Assert(SfPilotKey.RevokeBeforeForgetAsync(paths.KeyFile, k =>
                {
                    calls.Add(k);
                    return Task.FromResult(true);
                }).GetAwaiter().GetResult() &&
                    calls.SequenceEqual(["sfk_TEST_only_0123456789abcdefXYZ"]),
                    "a readable key is revoked with itself");
            });

            // ---- contrato de firma ----------------------------------------------
            Test("SFPilot motor manifest signature round-trips and every signed field is tamper-proof", () =>
            {
                // Verify with null uses the embedded channel key, so a manifest signed with the
                // test key must fail there.
                var signed = Sign("0.2.0", runtime1, app1);
                Assert(SfPilotSignature.Verify(signed, publicKey), "valid signature rejected");
                Assert(!SfPilotSignature.Verify(signed, null), "a test key must not pass the embedded channel key");
                // Lowercasing the runtime hash still verifies because the payload uppercases
                // hashes, as the byte-for-byte check below shows ('a' repeated 64 times becomes
                // 'A' repeated 64 times).
                Assert(SfPilotSignature.Verify(signed with
                {
                    RuntimeSha256 = signed.RuntimeSha256.ToLowerInvariant(),
                }, publicKey), "sha case must not matter");
                // One field changes per case, covering every signed field plus an empty and a
                // non-Base64 signature; each must fail against the right key.
                foreach (var changed in new[]
                {
                    signed with { Version = "0.2.1" },
                    signed with { RuntimeUrl = signed.RuntimeUrl + "x" },
                    signed with { RuntimeSha256 = new string('C', 64) },
                    signed with { RuntimeSize = signed.RuntimeSize + 1 },
                    signed with { AppUrl = UrlFor("0.2.1") },
                    signed with { AppSha256 = new string('D', 64) },
                    signed with { AppSize = signed.AppSize + 1 },
                    signed with { PublishedAt = "2026-11-08T10:00:01Z" },
                    signed with { Signature = "" },
                    signed with { Signature = "not-base64" },
                })
                    Assert(!SfPilotSignature.Verify(changed, publicKey), "tampered manifest accepted");

                // Signs the payload with the domain line stripped; Verify must reject this, so the
                // domain line is part of the signed bytes and a signature made for another purpose
                // over the same fields does not carry over.
                var payload = Encoding.UTF8.GetBytes(
                    SfPilotSignature.PayloadText(signed).Substring("sfpilot-motor-v1\n".Length));
                // una firma sobre la carga sin el prefijo de dominio no vale
                Assert(!SfPilotSignature.Verify(signed with
                {
                    Signature = Convert.ToBase64String(signer.SignData(payload,
                        System.Security.Cryptography.HashAlgorithmName.SHA256)),
                }, publicKey));
            });
            Test("SFPilot signed payload matches the contract byte for byte", () =>
            {
                var manifest = new MotorManifest("0.2.0", "https://downloads.dormedor-ai.com/sfpilot/runtime-1.zip",
                    new string('a', 64), 1234, "https://api.dormedor-ai.com/api/sfpilot/motor/app?v=0.2.0",
                    new string('b', 64), 5678, "2026-11-08T10:00:00Z", "");
                // The payload is the domain line followed by the fields in a fixed order, one per
                // line, with hashes uppercased, sizes in decimal and no trailing newline; the
                // signature is not included.
                var expected = "sfpilot-motor-v1\n0.2.0\nhttps://downloads.dormedor-ai.com/sfpilot/runtime-1.zip\n" +
                    new string('A', 64) + "\n1234\nhttps://api.dormedor-ai.com/api/sfpilot/motor/app?v=0.2.0\n" +
                    new string('B', 64) + "\n5678\n2026-11-08T10:00:00Z";
                Assert(SfPilotSignature.PayloadText(manifest) == expected, "payload differs from the contract");
                Assert(SfPilotSignature.Payload(manifest).SequenceEqual(Encoding.UTF8.GetBytes(expected)));
                // The manifest JSON uses snake_case names for every field, signature included.
                var json = JsonSerializer.Serialize(manifest);
                foreach (var key in new[]
                {
                    "\"version\"", "\"runtime_url\"", "\"runtime_sha256\"", "\"runtime_size\"", "\"app_url\"",
                    "\"app_sha256\"", "\"app_size\"", "\"published_at\"", "\"signature\"",
                })
                    Assert(json.Contains(key), "manifest JSON lacks " + key);
            });
            Test("SFPilot signing CLI refuses a key that is not the channel key and signs with the right one", () =>
            {
                var folder = Path.Combine(root, "sfpilot-sign");
                Directory.CreateDirectory(folder);
                var privateFile = Path.Combine(folder, "test-key.dpapi");
                var publicFile = Path.Combine(folder, "test-key.pub");
                // Generates a test key pair into the folder; the public half is read back and
                // trimmed so it compares as Base64 text.
                UpdateSignature.Generate(privateFile, publicFile);
                var testPublic = File.ReadAllText(publicFile).Trim();
                var input = Path.Combine(folder, "motor-unsigned.json");
                var unsigned = UnsignedManifest("0.2.0", runtime1, app1);
                File.WriteAllText(input, JsonSerializer.Serialize(unsigned));

                // sin clave pública de prueba se exige la del canal: la de prueba no firma
                var refused = Path.Combine(folder, "refused.json");
                // With no expected public key, SignFile requires the channel key; the test key
                // does not match, so it throws and must not leave an output file.
                Throws(() => SfPilotSignature.SignFile(input, refused, privateFile, null));
                Assert(!File.Exists(refused), "a manifest signed with a foreign key was written");

                var output = Path.Combine(folder, "motor-latest.json");
                SfPilotSignature.SignFile(input, output, privateFile, testPublic);
                var written = JsonSerializer.Deserialize<MotorManifest>(File.ReadAllText(output))!;
                // `with { }` makes a copy so that clearing Signature on the copy leaves `written`
                // signed for the Verify call on the next line; the record equality then shows
                // SignFile changed nothing but the signature.
                var relaid = written with { };
                relaid.Signature = "";
                Assert(relaid == unsigned && SfPilotSignature.Verify(written, testPublic), "signed output");
                // VerifyFile checks against the channel key, so a file signed with the test key
                // gives 1 instead of success.
                Assert(SfPilotSignature.VerifyFile(output) == 1,
                    "clients must reject a manifest not signed by the channel key");

                // solo acepta manifiestos válidos
                File.WriteAllText(input, JsonSerializer.Serialize(unsigned with
                {
                    AppUrl = "https://evil.example.com/app.zip",
                }));
                Throws(() => SfPilotSignature.SignFile(input, Path.Combine(folder, "evil.json"), privateFile, testPublic));
                Assert(!File.Exists(Path.Combine(folder, "evil.json")), "an invalid manifest must not be signed");
            });

            // ---- manifiesto y HTTP ----------------------------------------------
            Test("SFPilot manifest validation rejects foreign hosts, plain http, bad hashes and bad versions", () =>
            {
                var signed = Sign("0.2.0", runtime1, app1);
                // The third argument says whether a signature is required: with it, a null
                // verifier or an empty signature throws; without it, an unsigned manifest passes.
                SfPilotMotorStore.ValidateManifest(signed, Verify, true);
                Throws(() => SfPilotMotorStore.ValidateManifest(signed, null, true));
                Throws(() => SfPilotMotorStore.ValidateManifest(signed with { Signature = "" }, Verify, true));
                // sin verificación el manifiesto pasa sin firma
                SfPilotMotorStore.ValidateManifest(signed with { Signature = "" }, Verify, false);
                // Plain http, a foreign host, a lookalike host, a user-info part, a non-default
                // port, a fragment, ftp and a relative path. Each is signed afresh, so only the
                // URL rule can reject it, and it must be rejected both as runtime and as app URL.
                foreach (var url in new[]
                {
                    "http://downloads.dormedor-ai.com/sfpilot/r.zip",
                    "https://evil.example.com/sfpilot/r.zip",
                    "https://downloads.dormedor-ai.com.evil.com/r.zip",
                    "https://user@downloads.dormedor-ai.com/r.zip",
                    "https://downloads.dormedor-ai.com:8443/r.zip",
                    "https://api.dormedor-ai.com/api/sfpilot/motor/app?v=1#x",
                    "ftp://downloads.dormedor-ai.com/r.zip",
                    "/sfpilot/r.zip",
                })
                {
                    var unsigned = UnsignedManifest("0.2.0", runtime1, app1);
                    Throws(() => SfPilotMotorStore.ValidateManifest(
                        SfPilotSignature.Sign(unsigned with { RuntimeUrl = url }, signer), Verify, true));
                    Throws(() => SfPilotMotorStore.ValidateManifest(
                        SfPilotSignature.Sign(unsigned with { AppUrl = url }, signer), Verify, true));
                }
                // la app del motor es ruta propia: su origen se comprueba en sí mismo
                SfPilotMotorStore.EnsureMotorUri(new Uri("https://api.dormedor-ai.com/api/sfpilot/motor/app?v=0.2.0"));
                // Only three numeric parts pass: two or four parts, a path, a trailing space, a
                // leading v or an empty string are refused. Then a 63-character hash, a zero app
                // size and an unparseable timestamp are refused.
                foreach (var version in new[] { "0.2", "0.2.0.1", "../0.2.0", "0.2.0 ", "v0.2.0", "" })
                    Throws(() => SfPilotMotorStore.ValidateManifest(SfPilotSignature.Sign(
                        UnsignedManifest("0.2.0", runtime1, app1) with { Version = version }, signer), Verify, true));
                Throws(() => SfPilotMotorStore.ValidateManifest(SfPilotSignature.Sign(
                    UnsignedManifest("0.2.0", runtime1, app1) with { RuntimeSha256 = new string('a', 63) }, signer), Verify, true));
                Throws(() => SfPilotMotorStore.ValidateManifest(SfPilotSignature.Sign(
                    UnsignedManifest("0.2.0", runtime1, app1) with { AppSize = 0 }, signer), Verify, true));
                Throws(() => SfPilotMotorStore.ValidateManifest(SfPilotSignature.Sign(
                    UnsignedManifest("0.2.0", runtime1, app1) with { PublishedAt = "tomorrow" }, signer), Verify, true));
            });
            Test("SFPilot manifest request sends the motor key and maps HTTP errors", () =>
            {
                var paths = Paths();
                var signed = Sign("0.2.0", runtime1, app1);
                var http = new FakeMotorHttp();
                // The route returns the test-signed manifest, and a store given the test public
                // key must return an equal record.
                http.Set(ManifestUrl, () => OkJson(signed));
                using (var store = new SfPilotMotorStore(paths, http, publicKey))
                {
                    Assert(Sync(() => store.FetchManifestAsync("sfk_TEST_only_0123456789abcdefXYZ")) == signed,
                        "manifest round trip");
                    Assert(http.Snapshot().Single().Auth == "Bearer sfk_TEST_only_0123456789abcdefXYZ",
                        "manifest without the motor key");
                    // Each status must raise SfPilotHttpException carrying that status; if no
                    // exception comes, the InvalidOperationException thrown instead is not caught
                    // by that catch clause and fails the check.
                    foreach (var status in new[] { 401, 403, 404, 500 })
                    {
                        http.Set(ManifestUrl, () => new((System.Net.HttpStatusCode)status));
                        try
                        {
                            Sync(() => store.FetchManifestAsync("sfk_TEST_only_0123456789abcdefXYZ"));
                            throw new InvalidOperationException("no error for " + status);
                        }
                        catch (SfPilotHttpException error)
                        {
                            Assert(error.Status == status);
                        }
                    }
                    // The size is changed after signing, so the fetched manifest no longer
                    // verifies and must be refused.
                    http.Set(ManifestUrl, () => OkJson(signed with { AppSize = signed.AppSize + 1 }));
                    Throws(() => Sync(() => store.FetchManifestAsync("sfk_TEST_only_0123456789abcdefXYZ")));
                }
                // A store with no public key falls back to the channel key, which rejects the
                // test-signed manifest.
                using (var embedded = new SfPilotMotorStore(paths, http, null))
                {
                    http.Set(ManifestUrl, () => OkJson(signed));
                    Throws(() => Sync(() => embedded.FetchManifestAsync("sfk_TEST_only_0123456789abcdefXYZ")));
                }
            });

            // ---- descarga verificada, instalación e historial -------------------
            Test("SFPilot install verifies size and sha256, sends the key only to the app and reuses the runtime", () =>
            {
                var paths = Paths();
                var m1 = Sign("0.1.0", runtime1, app1);
                var m2 = Sign("0.2.0", runtime1, app2);
                var m3 = Sign("0.3.0", runtime1, app3);
                // All three manifests share runtime1, and RuntimeUrlFor derives the URL from its
                // hash, so every runtime download hits one route and Count sees them all.
                var http = Packages((m1, runtime1, app1), (m2, runtime1, app2), (m3, runtime1, app3));
                using (var store = new SfPilotMotorStore(paths, http, publicKey))
                {
                    var first = Sync(() => store.InstallAsync(m1, "sfk_TEST_only_0123456789abcdefXYZ"));
                    Assert(first.IsComplete && store.Current()?.Version == "0.1.0", "first install");
                    Assert(File.ReadAllText(first.RunnerPy) == "print(1)");
                    var sent = http.Snapshot();
                    // The runtime is fetched without an Authorization header; only the app
                    // download carries the motor key as Bearer.
                    Assert(sent.Single(r => r.Url == m1.RuntimeUrl).Auth == null,
                        "the runtime must be downloaded without the key");
                    Assert(sent.Single(r => r.Url == m1.AppUrl).Auth == "Bearer sfk_TEST_only_0123456789abcdefXYZ",
                        "the app needs the motor key");

                    // una versión nueva reutiliza el runtime ya instalado
                    Sync(() => store.InstallAsync(m2, "sfk_TEST_only_0123456789abcdefXYZ"));
                    Assert(http.Count(m1.RuntimeUrl) == 1, "same runtime sha must not be downloaded twice");
                    Assert(store.Current()?.Version == "0.2.0" && store.Installed().Count == 2);

                    // una descarga corrompida no deja basura ni toca lo instalado
                    var badSha = SfPilotSignature.Sign(UnsignedManifest("0.3.0", runtime1, app3) with { AppSha256 = Hex(app1) }, signer);
                    Throws(() => Sync(() => store.InstallAsync(badSha, "sfk_TEST_only_0123456789abcdefXYZ")));
                    var badSize = SfPilotSignature.Sign(UnsignedManifest("0.3.0", runtime1, app3) with { AppSize = app3.Length + 7 }, signer);
                    Throws(() => Sync(() => store.InstallAsync(badSize, "sfk_TEST_only_0123456789abcdefXYZ")));
                    // After both failures the current version is still 0.2.0, no 0.3.0 folder
                    // exists, and no dot-prefixed working folder or zip file is left in the motor
                    // folder.
                    Assert(store.Current()?.Version == "0.2.0" &&
                        !Directory.Exists(Path.Combine(paths.Motor, "0.3.0")), "a failed install changed the motor");
                    Assert(!Directory.GetDirectories(paths.Motor).Any(d => Path.GetFileName(d).StartsWith('.')) &&
                        Directory.GetFiles(paths.Motor, "*.zip").Length == 0, "leftovers after a failed install");

                    // limpieza: actual más anterior (por rollback)
                    Sync(() => store.InstallAsync(m3, "sfk_TEST_only_0123456789abcdefXYZ"));
                    store.Cleanup("0.3.0", "0.2.0");
                    Assert(!Directory.Exists(Path.Combine(paths.Motor, "0.1.0")) &&
                        Directory.Exists(Path.Combine(paths.Motor, "0.2.0")) &&
                        store.Current()?.Version == "0.3.0", "cleanup");
                }
            });
            Test("SFPilot downloads follow redirects only to our hosts and drop the key after the first hop", () =>
            {
                var paths = Paths();
                var m1 = Sign("0.1.0", runtime1, app1);
                var http = Packages((m1, runtime1, app1));
                // The app URL answers 302 to a download host; the store follows it, and the
                // request to that second URL must not carry the key.
                http.Set(m1.AppUrl, () => new(System.Net.HttpStatusCode.Found)
                {
                    Headers = { Location = new("https://downloads.dormedor-ai.com/sfpilot/app-0.1.0.zip") },
                });
                http.Set("https://downloads.dormedor-ai.com/sfpilot/app-0.1.0.zip", () => Ok(app1));
                using var store = new SfPilotMotorStore(paths, http, publicKey);
                Sync(() => store.InstallAsync(m1, "sfk_TEST_only_0123456789abcdefXYZ"));
                Assert(http.Snapshot().Single(r =>
                    r.Url == "https://downloads.dormedor-ai.com/sfpilot/app-0.1.0.zip").Auth == null,
                    "the key followed a redirect");

                // un salto fuera de dominio: se rechaza y no se deja nada a medias
                var m2 = Sign("0.2.0", runtime1, app2);
                // A 307 to a foreign host must fail the install without any request reaching that
                // host, leaving 0.1.0 as current.
                http.Set(m2.AppUrl, () => new(System.Net.HttpStatusCode.RedirectKeepVerb)
                {
                    Headers = { Location = new("https://evil.example.com/app.zip") },
                });
                Throws(() => Sync(() => store.InstallAsync(m2, "sfk_TEST_only_0123456789abcdefXYZ")));
                Assert(http.Count("https://evil.example.com/app.zip") == 0 && store.Current()?.Version == "0.1.0",
                    "redirect to a foreign host was followed");
            });

            // ---- descompresión segura -------------------------------------------
            Test("SFPilot extraction rejects traversal, absolute paths, streams and wrong roots", () =>
            {
                var folder = Path.Combine(root, "sfpilot-zip");
                Directory.CreateDirectory(folder);
                // Each name tests one rule: parent segments with either slash, a drive path,
                // rooted paths, a foreign root, a bare root entry, a colon (alternate data
                // stream), a dot segment, a segment ending in a dot, and a runtime path inside an
                // app package.
                string[] bad = [
                    "app/../evil.txt", "app/..\\evil.txt", "app\\..\\..\\evil.txt", "C:/evil.txt",
                    "/abs.txt", "\\abs.txt", "other/file.txt", "app", "app/ok.txt:evil",
                    "app/./x.txt", "app/x./y.txt", "runtime/python/python.exe",
                ];
                var n = 0;
                foreach (var name in bad)
                {
                    var zip = Path.Combine(folder, "bad" + n++ + ".zip");
                    // The valid runner.py entry comes first in each zip, so the empty destination
                    // afterwards shows that ExtractZip checks every name before writing any file.
                    File.WriteAllBytes(zip, MakeZip([("app/sfpilot_runner/runner.py", "ok"), (name, "evil")]));
                    var destination = Path.Combine(folder, "out" + n);
                    Directory.CreateDirectory(destination);
                    Throws(() => SfPilotMotorStore.ExtractZip(zip, destination, "app"));
                    Assert(Directory.GetFileSystemEntries(destination).Length == 0,
                        "an unsafe package wrote files: " + name);
                }
                // Nothing named evil.txt may appear next to the zips or at the fixture root, where
                // the parent-segment names would lead.
                Assert(!File.Exists(Path.Combine(folder, "evil.txt")) &&
                    !File.Exists(Path.Combine(root, "evil.txt")));

                // y un paquete bueno se extrae con sus nombres
                var good = Path.Combine(folder, "good.zip");
                File.WriteAllBytes(good, app1);
                var destinationRoot = Path.Combine(folder, "good");
                SfPilotMotorStore.ExtractZip(good, destinationRoot, "app");
                Assert(File.ReadAllText(Path.Combine(destinationRoot, "app", "sfpilot_runner", "runner.py")) ==
                    "print(1)");

                // y la raíz tiene que ser exactamente la que pide el manifiesto
                Throws(() => SfPilotMotorStore.ExtractZip(good, Path.Combine(folder, "wrong-root"), "runtime"));
            });
            Test("SFPilot exit codes and restart backoff follow the contract", () =>
            {
                // Exit 0 stops without retry, 3 and 5 stop with the plan and duplicate states, and
                // only 4 deletes the key.
                Assert(SfPilotExit.Map(0) == new SfPilotExitDecision("stopped", false, false));
                Assert(SfPilotExit.Map(3) == new SfPilotExitDecision("plan", false, false));
                Assert(SfPilotExit.Map(4) == new SfPilotExitDecision("login", false, true));
                Assert(SfPilotExit.Map(5) == new SfPilotExitDecision("duplicate", false, false));
                // Every other code, including negative ones, retries and keeps the key.
                foreach (var code in new[] { 1, 2, 6, 7, 255, -1, -1073741510 })
                    Assert(SfPilotExit.Map(code).Retry && !SfPilotExit.Map(code).DeleteKey, "code " + code);
                // Backoff doubles from 5 seconds and is capped at 60: 5, 10, 20, 40, then 80
                // capped to 60 for every later failure.
                Assert(Enumerable.Range(1, 7).Select(SfPilotExit.BackoffSeconds)
                    .SequenceEqual([5, 10, 20, 40, 60, 60, 60]), "backoff");
                // A run longer than the healthy threshold (11 min against 10) restarts the count
                // at 1; a short run adds one (4 becomes 5), and zero failures becomes 1.
                Assert(SfPilotExit.NextFailures(4, TimeSpan.FromMinutes(11), TimeSpan.FromMinutes(10)) == 1,
                    "a healthy run resets the backoff");
                Assert(SfPilotExit.NextFailures(4, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10)) == 5);
                Assert(SfPilotExit.NextFailures(0, TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(10)) == 1);
            });

            // ---- arranque automático, llave y supervisor ------------------------
            Test("SFPilot Run key value, motor key format and command line without the key", () =>
            {
                var launcher = Path.Combine(root, "Programs", "DormeDor", "DormeDor.exe");
                // The Run value is the quoted absolute launcher path followed by the motor flag; a
                // relative path or a path containing a quote must throw.
                Assert(SfPilotAutostart.Value(launcher) == "\"" + launcher + "\" --sfpilot-motor", "Run key value");
                Throws(() => SfPilotAutostart.Value(@"DormeDor.exe"));
                Throws(() => SfPilotAutostart.Value(Path.Combine(root, "a\"b", "DormeDor.exe")));

                // From these cases a key is "sfk_" then 16 to 128 characters of letters, digits,
                // '-' or '_': 15 and 129 are refused, as are trailing whitespace, a wrong prefix
                // or case, a dot, empty and null.
                Assert(SfPilotKey.IsValid("sfk_" + new string('a', 16)) &&
                    SfPilotKey.IsValid("sfk_" + new string('Z', 128)) &&
                    SfPilotKey.IsValid("sfk_A-b_c0123456789xyz"));
                foreach (var bad in new[]
                {
                    "sfk_" + new string('a', 15), "sfk_" + new string('a', 129),
                    "sfk_" + new string('a', 20) + "\n", "sfk_" + new string('a', 20) + " ",
                    "sfk-" + new string('a', 20), "SFK_" + new string('a', 20), "sfk_aaaaaaaaaaaaaaaaa.b", "", null,
                })
                    Assert(!SfPilotKey.IsValid(bad), "accepted key " + bad);

                var paths = Paths();
                var motor = new InstalledMotor("0.2.0", Path.Combine(paths.Motor, "0.2.0"), null);
                // The last three arguments are the terminal path, the runner id and the runner
                // name; they reach the command line in those positions.
                var (exe, args) = SfPilotSupervisor.BuildCommand(motor, paths,
                    @"C:\MT5\terminal64.exe", "0123456789ab", "MYPC");
                Assert(exe == motor.PythonExe);
                // Python is started isolated (-I) and in UTF-8 mode (-X utf8); the key appears
                // neither in the arguments nor in the motor environment, where OpenBLAS is limited
                // to one thread.
                Assert(args.SequenceEqual([
                    "-I", "-X", "utf8", motor.RunnerPy,
                    "--user-mode", "--state-dir", paths.State,
                    "--mt5-path", @"C:\MT5\terminal64.exe",
                    "--node", motor.NodeExe, "--resin", motor.ResinDir,
                    "--runner-id", "0123456789ab", "--runner-name", "MYPC",
                ]), "command line");
                Assert(!args.Any(a => a.Contains("sfk_")), "the key must never be on the command line");
                Assert(SfPilotSupervisor.MotorEnvironment.TryGetValue("OPENBLAS_NUM_THREADS", out var openblas) &&
                    openblas == "1", "OpenBLAS must run single-threaded");
                Assert(!SfPilotSupervisor.MotorEnvironment.Values.Any(v => v.Contains("sfk_")),
                    "the key must never be in the environment");

                // Redact masks any sfk_ token by pattern and also masks the exact key when it is
                // given, leaving the surrounding text in place.
                Assert(SfPilotLog.Redact("token sfk_ABCdef0123456789_- end") == "token sfk_*** end");
                Assert(SfPilotLog.Redact("x sfk_TEST_only_0123456789abcdefXYZ y",
                    "sfk_TEST_only_0123456789abcdefXYZ") == "x sfk_*** y");
            });
            Test("SFPilot keeps the motor key under DPAPI and a stable runner id", () =>
            {
                var paths = Paths();
                SfPilotKey.Save("sfk_TEST_only_0123456789abcdefXYZ", paths.KeyFile);
                var stored = File.ReadAllBytes(paths.KeyFile);
                // The file must contain the key in neither UTF-8 nor UTF-16, and Read must still
                // return it.
                Assert(stored.AsSpan().IndexOf(Encoding.UTF8.GetBytes("sfk_TEST_only_0123456789abcdefXYZ")) < 0 &&
                    stored.AsSpan().IndexOf(Encoding.Unicode.GetBytes("sfk_TEST_only_0123456789abcdefXYZ")) < 0,
                    "plain key on disk");
                Assert(SfPilotKey.Read(paths.KeyFile) == "sfk_TEST_only_0123456789abcdefXYZ");
                Throws(() => SfPilotKey.Save("sfk_short", paths.KeyFile));
                // A key written as plain bytes fails to unprotect, so Read returns null instead of
                // accepting an unprotected file.
                File.WriteAllBytes(paths.KeyFile, Encoding.UTF8.GetBytes("sfk_TEST_only_0123456789abcdefXYZ"));
                Assert(SfPilotKey.Read(paths.KeyFile) == null, "an unprotected file must not be read as a key");
                SfPilotKey.Delete(paths.KeyFile);
                Assert(!File.Exists(paths.KeyFile) && SfPilotKey.Read(paths.KeyFile) == null);

                // The runner id is 12 lowercase characters and is persisted, so a second
                // GetOrCreate returns the same value.
                var id = SfPilotRunnerId.GetOrCreate(paths);
                Assert(SfPilotRunnerId.IsValid(id) && id.Length == 12 && id == id.ToLowerInvariant(), "runner id format");
                Assert(SfPilotRunnerId.GetOrCreate(paths) == id, "runner id must not change");
                // SafeRunnerName drops quote and angle-bracket characters, gives "PC" for empty
                // input and cuts a 60-character name to 40.
                Assert(SfPilotUi.SafeRunnerName("PC-\"Ben\" <x>") == "PC-Ben x" &&
                    SfPilotUi.SafeRunnerName("") == "PC" && SfPilotUi.SafeRunnerName(new string('a', 60)).Length == 40);
                // Settings round-trip through a JSON file with snake_case names; ValidTerminal
                // refuses a path to a file that does not exist, a bare file name, and null.
                new SfPilotSettings(@"C:\MT5\terminal64.exe", true).Write(paths);
                var settings = SfPilotSettings.Read(paths);
                Assert(settings.TerminalPath == @"C:\MT5\terminal64.exe" && settings.Autostart);
                Assert(File.ReadAllText(paths.Settings).Contains("\"terminal_path\"") &&
                    File.ReadAllText(paths.Settings).Contains("\"autostart\""));
                // una ruta a un terminal que no existe no se acepta
                Assert(!SfPilotSettings.ValidTerminal(Path.Combine(root, "MT5", "terminal64.exe")) &&
                    !SfPilotSettings.ValidTerminal("terminal64.exe") && !SfPilotSettings.ValidTerminal(null));
            });
            Test("SFPilot WebView scripts carry the nonce and keep the dashboard token inside the page", () =>
            {
                // The state script returns at once on any other page origin, calls only the state
                // endpoint, and posts back nothing but op, nonce and code.
                var nonce = SfPilotUi.NewNonce();
                var state = SfPilotUi.BuildStateScript(nonce);
                Assert(state.Contains("location.origin!==\"https://dashboard.dormedor-ai.com\")return;"));
                Assert(state.Contains("\"https://api.dormedor-ai.com/api/dashboard/sfpilot/state\""));
                Assert(state.Contains("postMessage({op:\"sfpilot_state\",nonce:\"" + nonce + "\",code})"),
                    "state reply must carry only op, nonce and code");
                // The pair script POSTs the runner id and name, and its reply carries code, key
                // and error; it reads the key only when the response is ok and has a key field.
                var pair = SfPilotUi.BuildPairScript(nonce, "0123456789ab", "MYPC");
                Assert(pair.Contains("\"https://api.dormedor-ai.com/api/dashboard/sfpilot/runner/pair\"") &&
                    pair.Contains("method:'POST'"));
                Assert(pair.Contains("postMessage({op:\"sfpilot_pair\",nonce:\"" + nonce + "\",code,key,error})"),
                    "pair reply shape");
                Assert(pair.Contains("runner_id") && pair.Contains("0123456789ab") && pair.Contains("MYPC") &&
                    pair.Contains("r.ok&&typeof j.key"));
                // Neither script may write the dashboard token back into localStorage.
                Assert(!state.Contains("sf_token',") && !pair.Contains("sf_token',"), "the scripts must not write the token");
                // A malformed nonce, an uppercase runner id and a name containing a quote must all
                // throw before any script text is built.
                Throws(() => SfPilotUi.BuildStateScript("x"));
                Throws(() => SfPilotUi.BuildPairScript(nonce, "0123456789AB", "MYPC"));
                Throws(() => SfPilotUi.BuildPairScript(nonce, "0123456789ab", "a\"b"));
                // ParseReply returns a record only for its own ops with a nonce; setup_ack, a
                // missing nonce, non-JSON text and a bare JSON string all give null.
                Assert(SfPilotUi.ParseReply("{\"op\":\"sfpilot_pair\",\"nonce\":\"" + nonce +
                    "\",\"code\":200,\"key\":\"sfk_TEST_only_0123456789abcdefXYZ\",\"error\":null}") ==
                    new SfPilotReply("sfpilot_pair", nonce, 200, "sfk_TEST_only_0123456789abcdefXYZ", null),
                    "pair reply parse");
                Assert(SfPilotUi.ParseReply("{\"op\":\"sfpilot_state\",\"nonce\":\"" + nonce + "\",\"code\":403}")?.Code == 403);
                Assert(SfPilotUi.ParseReply("{\"op\":\"setup_ack\",\"nonce\":\"a\",\"code\":200}") == null,
                    "setup_ack must stay with its own handler");
                Assert(SfPilotUi.ParseReply("{\"op\":\"sfpilot_pair\",\"code\":200}") == null &&
                    SfPilotUi.ParseReply("not json") == null && SfPilotUi.ParseReply("\"text\"") == null);
                L.SetForTesting("es");
                // The plan_required message is localized. Every other code and error pair checked
                // gets a non-empty message that never contains the key prefix.
                Assert(SfPilotUi.PairFailure(403, "plan_required") == "Tu plan no incluye SFPilot.");
                L.SetForTesting("en");
                Assert(SfPilotUi.PairFailure(403, "plan_required") == "Your plan does not include SFPilot.");
                foreach (var (code, error) in new (int, string?)[]
                {
                    (401, null), (0, "no_session"), (0, "network"), (404, null), (409, "too_many_keys"), (500, null), (200, null),
                })
                    Assert(SfPilotUi.PairFailure(code, error).Length > 0 && !SfPilotUi.PairFailure(code, error).Contains("sfk_"));
            });
            Test("SFPilot local bridge keeps private code on disk with its sha256 and answers only well-formed requests", () =>
            {
                // The bridge works inside its own fixture folder; the confirmation callback in Ask
                // always approves, so only the message rules decide the reply.
                var local = new SfPilotPaths(Path.Combine(root, "sfpilot-local"));
                JsonElement Ask(object message)
                {
                    // Clone is needed because the JsonDocument is disposed when Ask returns, and a
                    // JsonElement from a disposed document can no longer be read.
                    var reply = SfPilotLocal.Handle(WithNonce(message), local, SessionNonce, (_, _) => true);
                    Assert(reply is not null, "no reply for " + WithNonce(message));
                    using var document = JsonDocument.Parse(reply!);
                    return document.RootElement.Clone();
                }

                // el saludo: únicos campos que pide el contrato
                var hello = Ask(new { op = "sfpilot_local", req = "abcdefgh", action = "hello" });
                Assert(hello.GetProperty("ok").GetBoolean() && hello.GetProperty("op").GetString() == "sfpilot_local" && hello.GetProperty("req").GetString() == "abcdefgh");
                Assert(!hello.GetProperty("paired").GetBoolean() &&
                    hello.GetProperty("runner_id").ValueKind == JsonValueKind.Null);
                Assert(!hello.GetProperty("scripts").EnumerateObject().Any() &&
                    hello.GetProperty("version").GetString() == UpdateService.VersionVisible);

                // save: el sha256 es el del texto UTF-8 exacto y el archivo guarda esos bytes
                const string Pine = "//@version=6\nstrategy(\"x\")\n// café <&> '\n";
                // The hash is lowercase hex of the UTF-8 bytes without a BOM; the sample includes
                // accented and markup characters so the hash and the stored bytes depend on exact
                // encoding.
                var bytes = new UTF8Encoding(false).GetBytes(Pine);
                var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
                var saved = Ask(new { op = "sfpilot_local", req = "req_0001", action = "save", id = 42, pine = Pine });
                Assert(saved.GetProperty("ok").GetBoolean() && saved.GetProperty("sha256").GetString() == sha, "save sha");
                var path = Path.Combine(local.Base, "scripts", "42.pine");
                Assert(File.ReadAllBytes(path).SequenceEqual(bytes), "exact UTF-8 bytes on disk, no BOM");

                // vector conocido: sha256("abc")
                saved = Ask(new { op = "sfpilot_local", req = "req_0002", action = "save", id = 7, pine = "abc" });
                Assert(saved.GetProperty("sha256").GetString() ==
                    "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", "known sha256 vector");

                // load: devuelve lo guardado y su sha
                var loaded = Ask(new { op = "sfpilot_local", req = "req_0003", action = "load", id = 42 });
                Assert(loaded.GetProperty("pine").GetString() == Pine && loaded.GetProperty("sha256").GetString() == sha,
                    "load round trip");
                // Loading an id that was never saved gives the not_found error instead of an empty
                // script.
                Assert(Code(Ask(new { op = "sfpilot_local", req = "req_0004", action = "load", id = 99 })) == "not_found");

                // hello lista los scripts: solo <id>.pine, con su sha
                File.WriteAllText(Path.Combine(local.Base, "scripts", "007.pine"), "x");
                File.WriteAllText(Path.Combine(local.Base, "scripts", "notes.txt"), "x");
                // Creating the runner id makes hello report it, and the value must equal the
                // trimmed contents of the id file.
                SfPilotRunnerId.GetOrCreate(local);
                hello = Ask(new { op = "sfpilot_local", req = "abcdefgh", action = "hello" });
                var scripts = hello.GetProperty("scripts").EnumerateObject()
                    .ToDictionary(p => p.Name, p => p.Value.GetString());
                Assert(scripts.Count == 2 && scripts["42"] == sha && scripts.ContainsKey("7"),
                    "only <id>.pine files are listed");
                Assert(hello.GetProperty("runner_id").GetString() == File.ReadAllText(local.RunnerIdFile).Trim());

                // id fuera de 1..2147483647, "42" y 1.5 son mensajes malos
                foreach (var message in new object[]
                {
                    new { op = "sfpilot_local", req = "req_0005", action = "save", id = 0, pine = Pine },
                    new { op = "sfpilot_local", req = "req_0005", action = "save", id = -3, pine = Pine },
                    new { op = "sfpilot_local", req = "req_0005", action = "save", id = 2147483648L, pine = Pine },
                    new { op = "sfpilot_local", req = "req_0005", action = "save", id = 1.5, pine = Pine },
                    new { op = "sfpilot_local", req = "req_0005", action = "save", id = "42", pine = Pine },
                    new { op = "sfpilot_local", req = "req_0005", action = "save", id = 43 },
                    new { op = "sfpilot_local", req = "req_0005", action = "save", id = 43, pine = "" },
                    new { op = "sfpilot_local", req = "req_0005", action = "load" },
                    new { op = "sfpilot_local", req = "req_0005", action = "format" },
                    new { op = "sfpilot_local", req = "req_0005" },
                })
                    Assert(Code(Ask(message)) == "bad_request", "bad_request for " + WithNonce(message));
                // 800 000 bytes es el tope inclusive
                Assert(Code(Ask(new
                {
                    op = "sfpilot_local", req = "req_0006", action = "save", id = 5, pine = new string('a', 800001),
                })) == "too_large");
                Assert(!File.Exists(Path.Combine(local.Base, "scripts", "5.pine")), "a refused save writes nothing");

                // delete: mutación, idempotente y siempre ok
                var deleted = Ask(new { op = "sfpilot_local", req = "req_0007", action = "delete", id = 42 });
                Assert(deleted.GetProperty("ok").GetBoolean() && !File.Exists(path));
                Assert(Ask(new { op = "sfpilot_local", req = "req_0008", action = "delete", id = 42 })
                    .GetProperty("ok").GetBoolean(), "deleting twice is fine");
                Assert(Ask(new { op = "sfpilot_local", req = "req_0009", action = "delete", id = 8 })
                    .GetProperty("ok").GetBoolean());

                // lo que se ignora en silencio: que el resto de dashboard.js pueda convivir
                foreach (var inert in new[]
                {
                    "not json", "\"text\"", "[1]", "{\"op\":\"setup_ack\",\"req\":\"abcdefgh\"}",
                    "{\"op\":\"sfpilot_local\",\"action\":\"hello\"}",
                    "{\"op\":\"sfpilot_local\",\"req\":\"short\",\"action\":\"hello\"}",
                    "{\"op\":\"sfpilot_local\",\"req\":\"abcdefg!\",\"action\":\"hello\"}",
                    "{\"op\":\"sfpilot_local\",\"req\":7,\"action\":\"hello\"}",
                })
                    Assert(SfPilotLocal.Handle(inert, local, SessionNonce, null) is null, "must ignore " + inert);
                // A missing nonce, a wrong nonce, or a bridge given no session nonce of its own
                // all lead to no reply.
                Assert(SfPilotLocal.Handle(WithNonce(new
                {
                    op = "sfpilot_local", req = "abcdefgh", action = "hello",
                }, null), local, SessionNonce, null) is null,
                    "a message without the session nonce is ignored");
                Assert(SfPilotLocal.Handle(WithNonce(new
                {
                    op = "sfpilot_local", req = "abcdefgh", action = "hello",
                }, "ffffffffffffffffffffffffffffffff"), local, SessionNonce, null) is null,
                    "a forged nonce is ignored");
                Assert(SfPilotLocal.Handle(WithNonce(new
                {
                    op = "sfpilot_local", req = "abcdefgh", action = "hello",
                }, SessionNonce), local, null, null) is null, "without a session nonce the bridge answers nothing");
                // When the native confirmation declines, the reply is the denied error and the
                // script file keeps its content.
                Assert(Code(JsonDocument.Parse(SfPilotLocal.Handle(WithNonce(new
                {
                    op = "sfpilot_local", req = "req_0010", action = "load", id = 7,
                }, SessionNonce), local, SessionNonce,
                    (_, _) => false)!).RootElement) == "denied", "declining the native confirmation returns no code");
                Assert(File.ReadAllText(Path.Combine(local.Base, "scripts", "7.pine")) == "abc",
                    "a declined read leaves the script intact");
                // The pair parser ignores local bridge messages even when they carry the session
                // nonce.
                Assert(SfPilotUi.ParseReply(WithNonce(new { op = "sfpilot_local", req = "abcdefgh", action = "hello" }, SessionNonce)) is null,
                    "the pair handler leaves it alone");

                // delete sin carpeta ni nada: ok de todas formas
                var bare = new SfPilotPaths(Path.Combine(root, "sfpilot-local-empty"));
                Assert(Code(JsonDocument.Parse(SfPilotLocal.Handle(WithNonce(new
                {
                    op = "sfpilot_local", req = "abcdefgh", action = "delete", id = 3,
                }, SessionNonce), bare, SessionNonce, null)!).RootElement) == "", "delete without a scripts folder is fine");
            });

            // Cada guardado que cambia el código guarda antes una copia del
            // anterior; un guardado igual no deja copia.
            Test("SFPilot local bridge keeps the previous version of a private script when it is overwritten or deleted", () =>
            {
                // Copies of earlier versions live in a .prev folder inside the scripts folder.
                var local = new SfPilotPaths(Path.Combine(root, "sfpilot-local-prev"));
                var prev = Path.Combine(local.Scripts, ".prev");
                JsonElement Ask(object message)
                {
                    var reply = SfPilotLocal.Handle(WithNonce(message), local, SessionNonce, (_, _) => true);
                    Assert(reply is not null, "no reply for " + WithNonce(message));
                    using var document = JsonDocument.Parse(reply!);
                    return document.RootElement.Clone();
                }
                string[] Copies(long id)
                {
                    // Matches copies named id-yyyymmddThhmmss plus milliseconds and a Z, followed
                    // by .pine; the digits are fixed-width, so ordinal order is oldest first.
                    return !Directory.Exists(prev) ? [] : Directory.GetFiles(prev)
                        .Where(f => System.Text.RegularExpressions
                            .Regex.IsMatch(Path.GetFileName(f), "^" + id + "-[0-9]{8}T[0-9]{13}Z\\.pine\\z"))
                        .OrderBy(f => f, StringComparer.Ordinal).ToArray();
                }
                bool Save(long id, string pine)
                {
                    return Ask(new { op = "sfpilot_local", req = "prev_0001", action = "save", id, pine })
                        .GetProperty("ok").GetBoolean();
                }
                var script = Path.Combine(local.Scripts, "9.pine");

                // The first save and a save of identical text make no copy; changing the text
                // copies the old version, and deleting copies the last version.
                Assert(Save(9, "v1") && Copies(9).Length == 0,
                    "a first save has nothing to keep");
                Assert(Save(9, "v1") && Copies(9).Length == 0,
                    "saving the same code keeps no copy");
                Assert(Save(9, "v2") && Copies(9).Length == 1 &&
                    File.ReadAllText(Copies(9)[0]) == "v1", "overwrite keeps the old code");
                Assert(File.ReadAllText(script) == "v2", "the new code is in place");

                Assert(Ask(new { op = "sfpilot_local", req = "prev_0002", action = "delete", id = 9 })
                    .GetProperty("ok").GetBoolean() && !File.Exists(script));
                Assert(Copies(9).Length == 2 && File.ReadAllText(Copies(9)[1]) == "v2",
                    "delete keeps the last code");

                // las copias no aparecen en el hola
                Assert(!Ask(new { op = "sfpilot_local", req = "prev_0003", action = "hello" })
                    .GetProperty("scripts").EnumerateObject().Any(),
                    "copies are never listed as scripts");
                // A deleted script reads as not_found even though its copies remain.
                Assert(Code(Ask(new { op = "sfpilot_local", req = "prev_0004", action = "load", id = 9 })) == "not_found",
                    "a deleted script does not load from its copy");

                // diez copias por script, nunca más
                for (var i = 0; i < 15; i++)
                    Assert(Save(10, "w" + i));
                var copies = Copies(10);
                Assert(copies.Length == 10, "only the last 10 copies per script, got " + copies.Length);
                Assert(File.ReadAllText(copies[0]) == "w4" && File.ReadAllText(copies[^1]) == "w13",
                    "the oldest copies go first");
                // Pruning script 10 leaves script 9's two copies alone.
                Assert(Copies(9).Length == 2 && Copies(1).Length == 0,
                    "pruning one script leaves the others alone");
            });
            Test("SFPilot status label covers every supervisor state in both languages", () =>
            {
                foreach (var lang in new[] { "en", "es" })
                {
                    L.SetForTesting(lang);
                    // A live supervisor with running state shows running, or standby when the
                    // runner status reports another PC; a supervisor that is not alive shows
                    // stopped even if the file says running.
                    Assert(SfPilotUi.DescribeStatus(Status("running"), null, true, true).Kind == "running");
                    Assert(SfPilotUi.DescribeStatus(Status("running"),
                        new SfPilotRunnerStatus(true, 0, null, null), true, true).Kind == "standby");
                    Assert(SfPilotUi.DescribeStatus(Status("running"), null, false, true).Kind == "stopped",
                        "a dead supervisor is not running");
                    Assert(SfPilotUi.DescribeStatus(Status("downloading"), null, true, true).Kind == "starting");
                    Assert(SfPilotUi.DescribeStatus(Status("plan"), null, false, true).Kind == "plan");
                    Assert(SfPilotUi.DescribeStatus(Status("login"), null, false, false).Kind == "login");
                    Assert(SfPilotUi.DescribeStatus(Status("duplicate"), null, false, true).Kind == "error");
                    Assert(SfPilotUi.DescribeStatus(Status("error"), null, false, true).Kind == "error");
                    Assert(SfPilotUi.DescribeStatus(Status("stopped"), null, false, true).Kind == "stopped");
                    // With no status file, the last flag decides: false gives an empty label and
                    // true gives stopped.
                    Assert(SfPilotUi.DescribeStatus(null, null, false, false).Kind == "", "never paired = no label");
                    Assert(SfPilotUi.DescribeStatus(null, null, false, true).Kind == "stopped");
                }
                L.SetForTesting("es");
                // Spanish texts are pinned for the main states, including standby.
                Assert(SfPilotUi.DescribeStatus(Status("running"), null, true, true).Text == "Corriendo" &&
                    SfPilotUi.DescribeStatus(Status("plan"), null, false, true).Text == "Plan sin SFPilot" &&
                    SfPilotUi.DescribeStatus(Status("login"), null, false, true).Text == "Vincula de nuevo" &&
                    SfPilotUi.DescribeStatus(Status("stopped"), null, false, true).Text == "Parado" &&
                    SfPilotUi.DescribeStatus(Status("running"), new SfPilotRunnerStatus(true, 0, null, null),
                        true, true).Text == "En espera (otro PC)" &&
                    SfPilotUi.DescribeStatus(Status("error"), null, false, true).Text == "Error");
                L.SetForTesting("en");
            });

            // ---- el ciclo completo contra un motor de un único uso --------------
            // Un ejecutable real (cmd.exe) toma el papel del motor verificado: cada
            // motor se ejecuta una vez y termina con el código que se le pide, que
            // es exactamente la interfaz que SFPilot debe interpretar.
            var terminalExe = Path.Combine(root, "sfpilot-mt5", "terminal64.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(terminalExe)!);
            File.WriteAllBytes(terminalExe, [0x4d, 0x5a]);
            var m1Sup = Sign("0.1.0", runtime1, app1);
            var m2Sup = Sign("0.2.0", runtime1, app2);
            (SfPilotPaths Paths, FakeMotorHttp Http) Installed()
            {
                var paths = Paths();
                var http = Packages((m1Sup, runtime1, app1), (m2Sup, runtime1, app2));
                using (var store = new SfPilotMotorStore(paths, http, publicKey))
                    Sync(() => store.InstallAsync(m1Sup, "sfk_TEST_only_0123456789abcdefXYZ"));
                http.Set(ManifestUrl, () => OkJson(m1Sup));
                SfPilotKey.Save("sfk_TEST_only_0123456789abcdefXYZ", paths.KeyFile);
                new SfPilotSettings(terminalExe, false).Write(paths);
                return (paths, http);
            }
            // Unique mutex and stop-event names keep the supervisors in different checks from
            // seeing each other or a real instance; backoff is 50 ms, and the six-hour default
            // check interval means no second manifest check within a check unless it passes check.
            SfPilotSupervisorOptions Options(SfPilotPaths paths, FakeMotorHttp http,
                Func<InstalledMotor, (string, List<string>)> command, TimeSpan? check = null)
            {
                return new SfPilotSupervisorOptions
                {
                    Paths = paths,
                    MutexName = @"Local\DormeDor.SFPilot.SelfTest." + Guid.NewGuid().ToString("N"),
                    StopEventName = @"Local\DormeDor.SFPilot.SelfTestStop." + Guid.NewGuid().ToString("N"),
                    Handler = http, PublicKey = publicKey,
                    Backoff = _ => TimeSpan.FromMilliseconds(50),
                    CheckInterval = check ?? TimeSpan.FromHours(6),
                    CommandOverride = command,
                };
            }
            Test("SFPilot supervisor maps motor exits 3, 4 and 5 and runs the installed motor when the manifest fails", () =>
            {
                var (paths, http) = Installed();

                // el manifiesto no responde: se lanza el motor instalado del disco
                http.Set(ManifestUrl, () => new(System.Net.HttpStatusCode.ServiceUnavailable));
                // A 503 from the manifest route must not block start-up: the installed 0.1.0 runs
                // from disk, exits 3, Run returns 0 and the status reads plan with 0.1.0.
                Assert(new SfPilotSupervisor(Options(paths, http, _ => NewCommand("exit 3"))).Run() == 0);
                Assert(SfPilotStatus.Read(paths)?.State == "plan" && SfPilotStatus.Read(paths)?.Version == "0.1.0",
                    "exit 3 = plan with the installed motor");

                // exit 5: duplicado, el supervisor no vuelve a levantarlo y no borra la llave
                http.Set(ManifestUrl, () => OkJson(m1Sup));
                new SfPilotSupervisor(Options(paths, http, _ => NewCommand("exit 5"))).Run();
                Assert(SfPilotStatus.Read(paths)?.State == "duplicate" && SfPilotKey.Read(paths.KeyFile) != null,
                    "exit 5 = duplicate, key kept");

                // exit 4: login inválido, el supervisor borra la llave
                new SfPilotSupervisor(Options(paths, http, _ => NewCommand("exit 4"))).Run();
                Assert(SfPilotStatus.Read(paths)?.State == "login" && !File.Exists(paths.KeyFile),
                    "exit 4 = login and the key is deleted");

                // sin llave no hay arranque y no se le pide nada al motor
                new SfPilotSupervisor(Options(paths, http, _ => NewCommand("exit 3"))).Run();
                Assert(SfPilotStatus.Read(paths)?.State == "login", "no key = login without starting anything");

                // manifiesto 401/403 desde la llave guardada
                SfPilotKey.Save("sfk_TEST_only_0123456789abcdefXYZ", paths.KeyFile);
                // A 401 on the manifest maps to login and deletes the key, while a 403 maps to
                // plan; the key is saved again before each run.
                http.Set(ManifestUrl, () => new(System.Net.HttpStatusCode.Unauthorized));
                new SfPilotSupervisor(Options(paths, http, _ => NewCommand("exit 0"))).Run();
                Assert(SfPilotStatus.Read(paths)?.State == "login" && !File.Exists(paths.KeyFile),
                    "manifest 401 = login");
                SfPilotKey.Save("sfk_TEST_only_0123456789abcdefXYZ", paths.KeyFile);
                http.Set(ManifestUrl, () => new(System.Net.HttpStatusCode.Forbidden));
                new SfPilotSupervisor(Options(paths, http, _ => NewCommand("exit 0"))).Run();
                Assert(SfPilotStatus.Read(paths)?.State == "plan", "manifest 403 = plan");

                // sin MT5 instalado en la máquina: error, no se lanza nada
                new SfPilotSettings(Path.Combine(root, "missing", "terminal64.exe"), false).Write(paths);
                new SfPilotSupervisor(Options(paths, http, _ => NewCommand("exit 0"))).Run();
                Assert(SfPilotStatus.Read(paths)?.State == "error", "no valid MT5 = error");
            });
            Test("SFPilot supervisor retries a crashing motor with backoff and keeps the key out of the log", () =>
            {
                var (paths, http) = Installed();
                var runs = 0;
                // dos caídas y después "plan" (exit 3)
                new SfPilotSupervisor(Options(paths, http, _ => Interlocked.Increment(ref runs) < 3
                    ? NewDelayedCommand("set /p K=& echo got !K!& exit 7")
                    : NewCommand("exit 3"))).Run();
                Assert(runs == 3, "expected two retries, got " + runs);
                Assert(SfPilotStatus.Read(paths)?.State == "plan");
                var log = File.ReadAllText(paths.Log);
                // Split yields one more piece than there are matches, so subtracting one counts
                // the crash lines.
                Assert(log.Split("exited with code 7").Length - 1 == 2, "two crashes logged");
                // The echoed line shows the motor read the key from stdin, and its redacted form
                // shows that motor output is passed through Redact before it reaches the log.
                Assert(log.Contains("got sfk_***"), "the motor must receive the key on stdin, without BOM");
                Assert(!log.Contains("sfk_TEST_only_0123456789abcdefXYZ"), "the key reached motor.log");
                Assert(!File.ReadAllText(paths.Status).Contains("sfk_TEST_only_0123456789abcdefXYZ"));
            });
            Test("SFPilot stop event kills the motor tree and the supervisor exits", () =>
            {
                var (paths, http) = Installed();
                var options = Options(paths, http, _ => NewCommand(""));
                var exit = -1;
                // The supervisor runs on a background thread so this thread can observe its status
                // and stop it.
                var thread = new Thread(() => exit = new SfPilotSupervisor(options).Run()) { IsBackground = true };
                thread.Start();
                Assert(WaitFor(() =>
                {
                    var status = SfPilotStatus.Read(paths);
                    return status is { State: "running" } && status.Pid is not null;
                }, TimeSpan.FromSeconds(20)), "motor did not start");
                var pid = SfPilotStatus.Read(paths)!.Pid!.Value;
                Assert(SfPilotSupervisor.IsRunning(options.MutexName), "mutex not held");
                // The first supervisor holds the mutex, so a second one with the same names
                // returns 0 at once.
                Assert(new SfPilotSupervisor(options).Run() == 0, "a second supervisor must leave at once");

                // StopAndWait signals the named stop event and waits for the mutex holder to
                // leave; afterwards the thread exits with 0, the mutex is free and the status is
                // stopped.
                Assert(SfPilotSupervisor.StopAndWait(TimeSpan.FromSeconds(20), options.MutexName, options.StopEventName),
                    "stop");
                Assert(thread.Join(TimeSpan.FromSeconds(20)) && exit == 0, "supervisor did not exit");
                Assert(!SfPilotSupervisor.IsRunning(options.MutexName));
                Assert(SfPilotStatus.Read(paths)?.State == "stopped");
                // GetProcessById throws ArgumentException when no process has that id, which
                // counts as the motor having exited.
                Assert(WaitFor(() =>
                {
                    try
                    {
                        using var process = Process.GetProcessById(pid);
                        return process.HasExited;
                    }
                    catch (ArgumentException) { return true; }
                }, TimeSpan.FromSeconds(10)), "the motor survived the stop");
            });
            Test("SFPilot supervisor installs a new motor version and restarts the motor on it", () =>
            {
                var (paths, http) = Installed();
                var checks = 0;
                // The first manifest check returns 0.1.0 and every later one 0.2.0, and the
                // one-second interval makes the second check come quickly.
                http.Set(ManifestUrl, () => OkJson(
                    Interlocked.Increment(ref checks) == 1 ? m1Sup : m2Sup));
                var started = new List<string>();
                var options = Options(paths, http, motor =>
                {
                    lock (started) started.Add(motor.Version);
                    return NewCommand("");
                }, check: TimeSpan.FromSeconds(1));
                var thread = new Thread(() => new SfPilotSupervisor(options).Run()) { IsBackground = true };
                thread.Start();
                try
                {
                    Assert(WaitFor(() =>
                    {
                        var status = SfPilotStatus.Read(paths);
                        return status is { State: "running", Version: "0.2.0" };
                    }, TimeSpan.FromSeconds(30)), "the new version never ran");
                    lock (started) Assert(started.SequenceEqual(["0.1.0", "0.2.0"]),
                        "started " + string.Join(',', started));
                    // The only runtime download is the one made by Installed, so the update reused
                    // the unpacked runtime.
                    Assert(http.Count(m1Sup.RuntimeUrl) == 1, "the runtime was downloaded again");
                    Assert(Directory.Exists(Path.Combine(paths.Motor, "0.1.0")) &&
                        File.ReadAllText(paths.CurrentFile).Trim() == "0.2.0", "previous version kept, current switched");
                }
                finally
                {
                    // Stops the supervisor and its motor even when an assertion above fails, so
                    // neither outlives the check.
                    SfPilotSupervisor.StopAndWait(TimeSpan.FromSeconds(20), options.MutexName, options.StopEventName);
                    thread.Join(TimeSpan.FromSeconds(20));
                }
                Assert(SfPilotStatus.Read(paths)?.State == "stopped");
            });
        }
        finally
        {
            // Disposes the signing key after all SfPilot checks, whatever their outcome.
            signer.Dispose();
        }
    }

    /// <summary>
    /// Throws InvalidOperationException with the message, which the Test wrapper records as that
    /// check's failure.
    /// </summary>
    internal static void Assert(bool condition, string message = "Assertion failed")
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Any exception type satisfies the expectation; the "Expected failure" throw sits outside the
    /// try, so it is not swallowed by the catch.
    /// </summary>
    internal static void Throws(Action action)
    {
        try
        {
            action();
        }
        catch
        {
            return;
        }
        throw new InvalidOperationException("Expected failure");
    }

    /// <summary>
    /// A random 130000-byte released artifact whose manifest hash and size match; no header marker
    /// is written.
    /// </summary>
    internal static Artifact Candidate(string version)
    {
        var bytes = new byte[130000];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return new Artifact(bytes, new ArtifactManifest(version,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), bytes.LongLength, "released"));
    }

    /// <summary>
    /// Same as above, plus the header marker in bytes 0 to 2 and the build little-endian in bytes 6
    /// and 7; bytes 3 to 5 stay random, and only the low 16 bits of build are kept.
    /// </summary>
    internal static Artifact Candidate(string version, int build)
    {
        var bytes = new byte[130000];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        bytes[0] = (byte)'E';
        bytes[1] = (byte)'X';
        bytes[2] = (byte)'5';
        bytes[6] = (byte)build;
        bytes[7] = (byte)(build >> 8);
        return new Artifact(bytes, new ArtifactManifest(version,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), bytes.LongLength, "released"));
    }

    /// <summary>
    /// Takes the first 12 hex characters of the package hash, so the same runtime zip always maps
    /// to the same URL and shared-runtime manifests share one route.
    /// </summary>
    internal static string RuntimeUrlFor(byte[] zip) =>
        "https://downloads.dormedor-ai.com/sfpilot/runtime-" + Hex(zip).Substring(0, 12) + ".zip";

    internal static string UrlFor(string version) =>
        "https://api.dormedor-ai.com/api/sfpilot/motor/app?v=" + version;

    /// <summary>
    /// Hashes and sizes come from the real package bytes, with a fixed timestamp and an empty
    /// signature to be filled by SfPilotSignature.Sign.
    /// </summary>
    internal static MotorManifest UnsignedManifest(string version, byte[] runtime, byte[] app) =>
        new(version, RuntimeUrlFor(runtime), Hex(runtime), runtime.LongLength, UrlFor(version), Hex(app),
            app.LongLength, "2026-11-08T10:00:00Z", "");

    /// <summary>
    /// Routes each manifest's runtime and app URLs to their bytes; a later Set for the same URL
    /// replaces the earlier route.
    /// </summary>
    static FakeMotorHttp Packages(params (MotorManifest Manifest, byte[] Runtime, byte[] App)[] packages)
    {
        var http = new FakeMotorHttp();
        foreach (var (manifest, runtime, app) in packages)
        {
            http.Set(manifest.RuntimeUrl, () => Ok(runtime));
            http.Set(manifest.AppUrl, () => Ok(app));
        }
        return http;
    }

    /// <summary>
    /// Inserts the nonce field before the closing brace of the serialized text, so the value must
    /// serialize to a non-empty JSON object; {"op":"x"} becomes {"op":"x","nonce":"..."}. A null
    /// nonce returns the JSON unchanged.
    /// </summary>
    internal static string WithNonce(object value, string? nonce = SessionNonce)
    {
        var json = JsonSerializer.Serialize(value);
        if (nonce is null) return json;
        return json.Substring(0, json.Length - 1) + ",\"nonce\":\"" + nonce + "\"}";
    }

    /// <summary>
    /// Gives "" for an ok reply and the error text otherwise, so comparing with "" checks for
    /// success.
    /// </summary>
    internal static string Code(JsonElement reply) =>
        reply.GetProperty("ok").GetBoolean() ? "" : reply.GetProperty("error").GetString() ?? "";

    /// <summary>
    /// A status with a fixed version and timestamp; only the state varies across the label checks.
    /// </summary>
    internal static SfPilotStatus Status(string state) =>
        new(state, "0.2.0", "msg", null, "2026-11-08T10:00:00Z");

    /// <summary>
    /// /d skips cmd's AutoRun commands and /c runs the script and exits with its exit code.
    /// </summary>
    internal static (string, List<string>) NewCommand(string script) =>
        ("cmd.exe", ["/d", "/c", script]);

    /// <summary>
    /// /v:on turns on delayed expansion, so !K! is expanded after set /p has read the line, not
    /// when the line is parsed.
    /// </summary>
    internal static (string, List<string>) NewDelayedCommand(string script) =>
        ("cmd.exe", ["/v:on", "/d", "/c", script]);

    /// <summary>
    /// Records each request's absolute URI and Authorization header text, plus its method, under
    /// the lock on Requests; routes have their own lock. It never follows redirects, so a 3xx
    /// reaches the caller as a plain response.
    /// </summary>
    private sealed class FakeMotorHttp : HttpMessageHandler
    {
        internal readonly List<(string Url, string? Auth)> Requests = [];
        internal readonly List<string> Methods = [];
        internal readonly Dictionary<string, Func<HttpResponseMessage>> Routes = new(StringComparer.Ordinal);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // AbsoluteUri is the normalized URI text, and routes are matched against it with
            // ordinal comparison, so a route must be registered in that exact form.
            var url = request.RequestUri!.AbsoluteUri;
            lock (Requests)
            {
                Requests.Add((url, request.Headers.Authorization?.ToString()));
                Methods.Add(request.Method.Method);
            }
            Func<HttpResponseMessage>? route;
            lock (Routes) Routes.TryGetValue(url, out route);
            // The factory runs on every request, so each caller gets a new response object; an
            // unknown URL gets 404.
            var response = route?.Invoke() ?? new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
            return Task.FromResult(response);
        }

        internal int Count(string url)
        {
            lock (Requests) return Requests.Count(r => r.Url == url);
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while a supervisor
        /// thread is still sending requests.
        /// </summary>
        internal List<(string Url, string? Auth)> Snapshot()
        {
            lock (Requests) return Requests.ToList();
        }

        /// <summary>
        /// Replacing a route under its lock lets a check change a URL's answer while a supervisor
        /// thread is using the handler.
        /// </summary>
        internal void Set(string url, Func<HttpResponseMessage> route)
        {
            lock (Routes) Routes[url] = route;
        }
    }
}
