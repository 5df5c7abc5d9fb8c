/*
 * Tests of the dashboard window's SFPilot controls, run through DashboardUi's Run helper: they
 * click buttons and menu items as a person would and post JSON as the page would through
 * ui.Core.PostFromPage. Pair and state answers count only with the nonce the window issued, so
 * each test first triggers a request, reads its nonce back with LastNonce and then answers it.
 * Supervisors started here are ended in finally blocks with EndSupervisors, and state kept outside
 * the test home (the Mono registry Run value, the pending setup list) is saved first and put back
 * afterwards. The last two tests call ShuttleAuthSession and DashboardApp's static rules directly,
 * with no window.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using static PelraRix.Tests.DashboardUi;

namespace PelraRix.Tests;

/// <summary>
/// The SFPilot controls of the dashboard window (job 8): the SFPilot button, its "▾" menu and the
/// local script bridge, driven as a person and as the page (the stand-in runs no JavaScript, so the
/// test posts the page's answers).
/// </summary>
public class SfPilotControlsTests
{
    /// <summary>
    /// The saved key and the key inside 200 pair replies; tests compare the key file's content
    /// against it.
    /// </summary>
    private const string Key = "sfk_TEST_only_0123456789abcdefXYZ";

    /// <summary>
    /// With System.Text.Json's defaults a missing key or error is written as null, so PairReply(n,
    /// 401) gives {"op":"sfpilot_pair","nonce":n,"code":401,"key":null,"error":null}.
    /// </summary>
    private static string PairReply(string nonce, int code, string? key = null, string? error = null) =>
        JsonSerializer.Serialize(new { op = "sfpilot_pair", nonce, code, key, error });

    [Fact]
    public void Pairing_with_no_answer_gives_up_after_45_seconds_and_drops_the_late_reply() => Run(ui =>
    {
        ui.AllowSfPilot();
        ui.Click("SFPilot");
        var nonce = ui.LastNonce("sfpilot_pair");
        // Nothing answers the pair request, so the only dialog expected is the timeout message.
        ui.Pump(() => ui.Dialogs.Count > 0, "the timeout message", 50);
        Assert.Equal("DormeDor did not answer in time. Press SFPilot again.", Assert.Single(ui.Dialogs));

        // A correctly nonced reply with a valid key, arriving after the give-up, must write no key
        // file: the nonce no longer counts.
        ui.Core.PostFromPage(PairReply(nonce, 200, Key));
        ui.Settle();
        Assert.False(File.Exists(Pilot.KeyFile));
    });

    [Fact]
    public void A_pair_reply_with_a_key_saves_it_starts_the_supervisor_and_opens_the_SFPilot_page()
    {
        // The reply starts a supervisor process, so EndSupervisors runs even when an assertion
        // fails.
        try
        {
            Run(ui =>
            {
                ui.AllowSfPilot();
                ui.Click("SFPilot");
                // Answers at once with the nonce of the request the click just sent.
                ui.Core.PostFromPage(PairReply(ui.LastNonce("sfpilot_pair"), 200, Key));
                Assert.True(ui.OpenedOutside(SfPilotUi.PageUrl));
                Assert.Equal(Key, SfPilotKey.Read(Pilot.KeyFile));
                // The supervisor started with the saved key stops at the missing MT5 choice.
                ui.Pump(() => SfPilotStatus.Read(Pilot)?.State == "error", "the supervisor's status", 30);
                // Waits for the status label to catch up with the status file's error state.
                ui.Pump(() => ui.Shows("Error"), "the status label");
                Assert.Empty(ui.Dialogs);
            });
        }
        finally { EndSupervisors(); }
    }

    [Fact]
    public void A_paired_PC_starts_the_supervisor_shows_it_running_and_Stop_ends_it_and_its_motor()
    {
        try
        {
            Run(ui =>
            {
                // Pairs the PC beforehand: a saved key, settings naming a terminal, and a motor
                // that reads the key from stdin and then sleeps for 600 seconds, so it is still
                // running when Stop is pressed.
                SfPilotKey.Save(Key, Pilot.KeyFile);
                new SfPilotSettings(SfPilotTests.Terminal(), false).Write(Pilot);
                SfPilotTests.InstallMotor("read key\nexec sleep 600");
                ui.AllowSfPilot();
                ui.Click("SFPilot");
                Assert.True(ui.OpenedOutside(SfPilotUi.PageUrl));
                ui.Pump(() => ui.Shows("Running"), "the running supervisor", 30);
                // The motor's pid comes from the status file, so the test can check below that
                // Stop ended it as well.
                var motor = Process.GetProcessById(SfPilotStatus.Read(Pilot)!.Pid!.Value);

                ui.MenuClick("Stop SFPilot");
                ui.Pump(() => ui.Shows("Stopped"), "the stopped supervisor", 30);
                Assert.True(motor.WaitForExit(5000), "the motor outlived its supervisor");
                Assert.Equal("stopped", SfPilotStatus.Read(Pilot)?.State);
                Assert.Empty(ui.Dialogs);
            });
        }
        finally { EndSupervisors(); }
    }

    [Fact]
    public void A_refused_pairing_saves_no_key_shows_why_and_a_401_sends_the_page_to_login() => Run(ui =>
    {
        ui.AllowSfPilot();
        // Notes the dialog count, clicks SFPilot for a fresh nonce unless one is given, posts the
        // reply and returns the first dialog shown after it.
        string Reply(int code, string? key = null, string? nonce = null)
        {
            var count = ui.Dialogs.Count;
            if (nonce == null) { ui.Click("SFPilot"); nonce = ui.LastNonce("sfpilot_pair"); }
            ui.Core.PostFromPage(PairReply(nonce, code, key));
            ui.Pump(() => ui.Dialogs.Count > count, "the pairing message");
            return ui.Dialogs.Last();
        }

        // A reply carrying another nonce is not the answer; the real one still is.
        ui.Click("SFPilot");
        var nonce = ui.LastNonce("sfpilot_pair");
        // This reply carries a nonce that matches none issued, so it is ignored even though its
        // key is valid; the reply on the next line, with the real nonce, is the one that gets the
        // message.
        ui.Core.PostFromPage(PairReply(new string('0', 32), 200, Key));
        // "sfk_short" is refused as not a valid key, so no key file appears.
        Assert.Equal("DormeDor's reply did not contain a valid key. Press SFPilot again.", Reply(200, "sfk_short", nonce));
        Assert.False(File.Exists(Pilot.KeyFile));

        Assert.Equal("Sign in to the dashboard and press SFPilot again.", Reply(401));
        // Besides the message, a 401 sends the window to the dashboard's /login page.
        ui.Pump(() => ui.Source == DashboardApp.Origin + "/login", "the login page");

        Assert.Equal("Your plan does not include SFPilot.", Reply(403));
        // A 403 hides the SFPilot button.
        Assert.False(ui.Find("SFPilot").Visible);
        Assert.False(File.Exists(Pilot.KeyFile));
    });

    [Fact]
    public void The_SFPilot_button_appears_only_for_a_200_state_answer_carrying_the_latest_nonce() => Run(ui =>
    {
        string State(string nonce, int code) => JsonSerializer.Serialize(new { op = "sfpilot_state", nonce, code });
        var nonce = ui.LastNonce("sfpilot_state");
        // A wrong nonce is ignored.
        ui.Core.PostFromPage(State(new string('0', 32), 200));
        // The right nonce posted from another origin is ignored too, so the button stays hidden.
        ui.PostFrom("https://example.com/setup", State(nonce, 200));
        Assert.False(ui.Find("SFPilot").Visible);

        // The 403 is the first answer with this nonce and uses it up; the 200 after it is dropped.
        ui.Core.PostFromPage(State(nonce, 403));
        ui.Core.PostFromPage(State(nonce, 200)); // the nonce is spent by the first answer
        Assert.False(ui.Find("SFPilot").Visible);
    });

    [Fact]
    public void Start_with_Windows_turns_the_Run_value_and_the_setting_on_and_off()
    {
        // Mono keeps the registry under $HOME/.mono, outside the test home: the value is put back.
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "DormeDor SFPilot";
        // Reads the Run value under HKCU; it is null when the key or the value is absent.
        string? Value() { using var run = Registry.CurrentUser.OpenSubKey(RunKey); return run?.GetValue(Name) as string; }
        var before = Value();
        try
        {
            Run(ui =>
            {
                ui.AllowSfPilot();
                ui.MenuClick("Start SFPilot with Windows");
                // The value is a quoted absolute path ending in DormeDor.exe, followed by
                // --sfpilot-motor.
                Assert.Matches("^\"/.+/DormeDor\\.exe\" --sfpilot-motor$", Value());
                Assert.True(SfPilotSettings.Read(Pilot).Autostart);

                // The same menu item toggles: a second click removes the value and clears
                // Autostart.
                ui.MenuClick("Start SFPilot with Windows");
                Assert.Null(Value());
                Assert.False(SfPilotSettings.Read(Pilot).Autostart);
                Assert.Empty(ui.Dialogs);
            });
        }
        finally
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            // CreateSubKey opens the key or creates it; DeleteValue with false does not throw when
            // the value is absent.
            if (before == null) run.DeleteValue(Name, false); else run.SetValue(Name, before);
        }
    }

    [Fact]
    public void Change_MT5_saves_the_terminal_picked_and_nothing_when_the_picker_is_cancelled()
    {
        var terminal = NewTerminal();
        try
        {
            Run(ui =>
            {
                ui.AllowSfPilot();
                // No OnDialog handler is set yet, so the picker closes unanswered and no
                // TerminalPath is saved.
                ui.MenuClick("Change MT5"); // the picker is closed unanswered
                Assert.Null(SfPilotSettings.Read(Pilot).TerminalPath);

                // Picks the terminal whose ExePath matches the one made for this test, then
                // presses the picker's confirm button.
                ui.OnDialog = picker =>
                {
                    var list = ui.Controls(picker).OfType<ListBox>().Single();
                    list.SelectedItem = list.Items.Cast<Terminal>().Single(t => t.ExePath == terminal.ExePath);
                    ui.Controls(picker).OfType<Button>().Single(b => b.Text == "Use this MT5").PerformClick();
                };
                ui.MenuClick("Change MT5");
                Assert.Equal(terminal.ExePath, SfPilotSettings.Read(Pilot).TerminalPath);
                // Each opening of the picker adds its text to Dialogs, so the two openings give
                // two equal entries.
                Assert.Equal(new[] { "MT5 that SFPilot reads prices from", "MT5 that SFPilot reads prices from" }, ui.Dialogs);
            });
        }
        finally { Directory.Delete(terminal.DataFolder, true); }
    }

    [Fact]
    public void Unpair_without_the_service_forgets_the_key_and_says_to_revoke_it_by_hand() => Run(ui =>
    {
        SfPilotKey.Save(Key, Pilot.KeyFile);
        // A saved key alone is enough for the button to show.
        ui.Pump(() => ui.Find("SFPilot").Visible, "the SFPilot button of a paired PC");
        // Declining the confirmation leaves the key in place.
        ui.Answer = _ => DialogResult.No;
        ui.MenuClick("Unpair this PC");
        Assert.Equal(Key, SfPilotKey.Read(Pilot.KeyFile));

        // Without an Answer override the confirmation goes through.
        ui.Answer = null;
        ui.MenuClick("Unpair this PC");
        // Three dialogs: the declined confirmation, the accepted one and the report.
        ui.Pump(() => ui.Dialogs.Count == 3, "the unpair report");
        Assert.StartsWith("This PC is unpaired, but DormeDor did not confirm its key was revoked.", ui.Dialogs[2]);
        Assert.False(File.Exists(Pilot.KeyFile));
    });

    [Fact]
    public void SFPilot_pressed_while_an_unpair_waits_for_the_runner_starts_nothing()
    {
        // A runner that holds its name until the test lets go keeps the unpair waiting.
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The mutex is created owned and released on the same thread, because a Mutex must be
        // released by the thread that owns it; held tells the test it is taken.
        var runner = new Thread(() =>
        {
            using var mutex = new Mutex(true, SfPilotSupervisor.MutexName);
            held.Set();
            release.Wait();
            mutex.ReleaseMutex();
        });
        runner.Start();
        held.Wait();
        try
        {
            Run(ui =>
            {
                SfPilotKey.Save(Key, Pilot.KeyFile);
                ui.AllowSfPilot();
                ui.MenuClick("Unpair this PC");
                // Two presses while the unpair waits for the runner to let go.
                ui.Click("SFPilot");
                ui.Click("SFPilot");
                ui.Settle();
                release.Set();
                // Two dialogs: the confirmation and the unpair report.
                ui.Pump(() => ui.Dialogs.Count == 2, "the unpair report", 30);
                Assert.False(File.Exists(Pilot.KeyFile));
                // TestHome.Opened lists the opened addresses; the SFPilot page must not be among
                // them.
                Assert.False(File.Exists(TestHome.Opened) && File.ReadAllLines(TestHome.Opened).Contains(SfPilotUi.PageUrl));
            });
        }
        finally { release.Set(); runner.Join(); }
    }

    [Fact]
    public void Revoking_before_forgetting_deletes_the_key_only_once_the_service_confirms()
    {
        var file = Path.Combine(TestHome.NewFolder("key"), "motor.key");
        SfPilotKey.Save(Key, file);
        // The revoke delegate returns false, so the method returns false and the key file stays.
        Assert.False(SfPilotKey.RevokeBeforeForgetAsync(file, _ => Task.FromResult(false)).GetAwaiter().GetResult());
        Assert.Equal(Key, SfPilotKey.Read(file));
        // The delegate receives the saved key; it returns true only for that key, and the file is
        // then deleted.
        Assert.True(SfPilotKey.RevokeBeforeForgetAsync(file, key => Task.FromResult(key == Key)).GetAwaiter().GetResult());
        Assert.False(File.Exists(file));
    }

    // ---- the local script bridge -------------------------------------------------------------

    /// <summary>Posts a bridge request as the page and returns the program's answer, if any.</summary>
    private static JsonElement? Ask(DashboardUi ui, object request, Action<DashboardUi, string>? post = null)
    {
        // The bridge's nonce is the 32 hex characters inside the document-created script that
        // mentions __sfLocalNonce.
        var nonce = Regex.Match(ui.Core.DocumentCreatedScripts.Single(s => s.Contains("__sfLocalNonce")), "[a-f0-9]{32}").Value;
        // Puts the nonce in front of the op field: {"op":"sfpilot_local",...} becomes
        // {"nonce":"<nonce>","op":"sfpilot_local",...}.
        var json = JsonSerializer.Serialize(request).Replace("\"op\":", "\"nonce\":\"" + nonce + "\",\"op\":");
        var count = ui.Core.PostedToPage.Count;
        (post ?? ((u, j) => u.Core.PostFromPage(j)))(ui, json);
        // No new posted message means no answer; Clone keeps the element usable apart from its
        // JsonDocument.
        return ui.Core.PostedToPage.Count == count ? null : JsonDocument.Parse(ui.Core.PostedToPage[^1]).RootElement.Clone();
    }

    [Fact]
    public void The_SFPilot_page_saves_loads_with_confirmation_and_deletes_scripts_keeping_previous_copies() => Run(ui =>
    {
        // The bridge answers only once the window is on the SFPilot page.
        ui.Core.FollowLink(SfPilotUi.PageUrl);
        Ask(ui, new { op = "sfpilot_local", req = "req_0001", action = "save", id = 42, pine = "v1" });
        var saved = Ask(ui, new { op = "sfpilot_local", req = "req_0002", action = "save", id = 42, pine = "v2" })!.Value;
        var sha = saved.GetProperty("sha256").GetString()!;
        // A second save of the same id overwrites the file; the earlier content is checked under
        // .prev below.
        Assert.Equal("v2", File.ReadAllText(Path.Combine(Pilot.Scripts, "42.pine")));

        var loaded = Ask(ui, new { op = "sfpilot_local", req = "req_0003", action = "load", id = 42 })!.Value;
        Assert.Equal("v2", loaded.GetProperty("pine").GetString());
        // A load asks for consent, and the dialog names the script by the first 8 characters of
        // the hash that the save returned.
        Assert.Contains("read private script 42 (sha256 " + sha[..8] + ")", Assert.Single(ui.Dialogs));

        Assert.True(Ask(ui, new { op = "sfpilot_local", req = "req_0004", action = "delete", id = 42 })!.Value.GetProperty("ok").GetBoolean());
        Assert.False(File.Exists(Path.Combine(Pilot.Scripts, "42.pine")));
        // After the delete, .prev holds both earlier contents, which the assertion expects in
        // ordinal file-name order.
        Assert.Equal(new[] { "v1", "v2" }, Directory.GetFiles(Path.Combine(Pilot.Scripts, ".prev")).OrderBy(f => f, StringComparer.Ordinal).Select(File.ReadAllText));
        var hello = Ask(ui, new { op = "sfpilot_local", req = "req_0005", action = "hello" })!.Value;
        // hello lists no scripts once the only one is deleted.
        Assert.Empty(hello.GetProperty("scripts").EnumerateObject());
    });

    [Fact]
    public void The_local_bridge_answers_only_the_SFPilot_page_and_a_declined_read_returns_no_script() => Run(ui =>
    {
        var save = new { op = "sfpilot_local", req = "req_0001", action = "save", id = 7, pine = "x" };
        // Still on the setup page, so there is no answer.
        Assert.Null(Ask(ui, save)); // the setup page
        ui.Core.FollowLink(SfPilotUi.PageUrl);
        // A post from another origin, even to an /sfpilot path, gets no answer and creates no
        // scripts folder.
        Assert.Null(Ask(ui, save, (u, json) => u.PostFrom("https://example.com/sfpilot", json)));
        Assert.False(Directory.Exists(Pilot.Scripts));

        Ask(ui, save);
        // Declining the read gives an error of "denied" and no pine field.
        ui.Answer = _ => DialogResult.No;
        var denied = Ask(ui, new { op = "sfpilot_local", req = "req_0002", action = "load", id = 7 })!.Value;
        Assert.Equal("denied", denied.GetProperty("error").GetString());
        Assert.False(denied.TryGetProperty("pine", out _));
    });

    // ---- rules under the dashboard window ----------------------------------------------------

    [Fact]
    public void Google_callback_answers_the_preflight_refuses_bad_requests_and_closes_after_one_sign_in_or_on_dispose()
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        // Every request carries the dashboard Origin; a POST sends the nonce cut from LoginUrl
        // after "sfshuttle_nonce=".
        HttpResponseMessage Send(ShuttleAuthSession auth, HttpMethod method, string path, string token = "test_token_0123456789")
        {
            var request = new HttpRequestMessage(method, "http://127.0.0.1:" + auth.Port + path);
            request.Headers.Add("Origin", "https://dashboard.dormedor-ai.com");
            var nonce = auth.LoginUrl.Split("sfshuttle_nonce=")[1];
            if (method == HttpMethod.Post)
                request.Content = new StringContent(JsonSerializer.Serialize(new { nonce, token, email = "a@example.com", plan = "cloud" }));
            return client.SendAsync(request).GetAwaiter().GetResult();
        }
        // The listener closes just after its answer, so a refused connection is waited for.
        bool Closed(ShuttleAuthSession auth) => SpinWait.SpinUntil(() =>
        {
            // A connection that succeeds means the listener is still open.
            try { using var probe = new System.Net.Sockets.TcpClient("127.0.0.1", auth.Port); return false; }
            catch (System.Net.Sockets.SocketException) { return true; }
        }, 5000);
        // Counted with Interlocked, since Completed may run on the listener's thread.
        var signedIn = 0;
        using (var auth = new ShuttleAuthSession())
        {
            auth.Completed += _ => Interlocked.Increment(ref signedIn);
            auth.Start();
            // The CORS preflight gets 204 with the allow-origin and private-network headers.
            using var preflight = Send(auth, HttpMethod.Options, "/dormedor-auth");
            Assert.Equal(204, (int)preflight.StatusCode);
            Assert.Equal("https://dashboard.dormedor-ai.com", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("true", preflight.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
            // Another path and a short token are both refused with 403 and do not close the
            // listener; the valid post gets 200.
            Assert.Equal(403, (int)Send(auth, HttpMethod.Post, "/other").StatusCode);
            Assert.Equal(403, (int)Send(auth, HttpMethod.Post, "/dormedor-auth", "short").StatusCode);
            Assert.Equal(200, (int)Send(auth, HttpMethod.Post, "/dormedor-auth").StatusCode);
            Assert.True(Closed(auth));
            // After one sign-in the listener closes and Completed has fired exactly once.
            Assert.Equal(1, signedIn);
        }
        // A session disposed without any sign-in closes as well.
        var replaced = new ShuttleAuthSession();
        replaced.Start();
        replaced.Dispose();
        Assert.True(Closed(replaced));
    }

    [Fact]
    public void Dashboard_rules_for_the_SFPilot_page_outside_addresses_the_login_token_file_and_pending_setups()
    {
        // The rule is case-insensitive and admits subpaths, but not /sfpilotx and not another
        // host.
        Assert.True(DashboardApp.IsSfPilotPage("https://dashboard.dormedor-ai.com/sfpilot"));
        Assert.True(DashboardApp.IsSfPilotPage("https://dashboard.dormedor-ai.com/SFPilot/scripts/1"));
        Assert.False(DashboardApp.IsSfPilotPage("https://dashboard.dormedor-ai.com/sfpilotx"));
        Assert.False(DashboardApp.IsSfPilotPage("https://example.com/sfpilot"));
        // Mono can't open these (Win32Exception), so returning quietly shows they were never tried.
        Assert.Null(Record.Exception(() => DashboardApp.OpenExternal("file:///etc/passwd")));
        Assert.Null(Record.Exception(() => DashboardApp.OpenExternal("javascript:alert(1)")));

        var file = Path.Combine(TestHome.NewFolder("login"), "shuttle-login.bin");
        // A malformed token throws ArgumentException and no file is written.
        Assert.Throws<ArgumentException>(() => DashboardApp.RememberLoginToken("not a token!", file));
        Assert.False(File.Exists(file));
        // Plain text is not data protected for this user, so reading it gives null.
        File.WriteAllText(file, "test_token_0123456789"); // not protected by this user's key
        Assert.Null(DashboardApp.ReadLoginToken(file));

        // One pending setup per data folder; one older than a day goes at the next remember.
        var folder = TestHome.NewFolder("setup");
        string[] sessions = [Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N")];
        // The real pending list is kept here and restored in the finally block.
        var saved = DashboardApp.Pending();
        try
        {
            // A single entry two days old, which the next remember drops.
            DashboardApp.SavePending([new(sessions[0], TestHome.NewFolder("old"), DateTimeOffset.UtcNow.AddDays(-2))]);
            DashboardApp.RememberSetup(new InstallReceipt(folder, sessions[1], "", "", "", "", ""));
            DashboardApp.RememberSetup(new InstallReceipt(folder, sessions[2], "", "", "", "", ""));
            // Two remembers for one folder leave only the later session, and the old entry is
            // gone.
            Assert.Equal(sessions[2], Assert.Single(DashboardApp.Pending()).Session);
        }
        finally { DashboardApp.SavePending(saved); }
    }
}
