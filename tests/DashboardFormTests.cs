using System.Net.Http;
using System.Text;
using System.Text.Json;
using static PelraRix.Tests.DashboardUi;

namespace PelraRix.Tests;

/// <summary>
/// The dashboard window (the default start) and its SFPilot controls, driven as a person and as
/// the page drive them. The service's hosts are offline here, so every page load fails.
/// </summary>
public class DashboardFormTests
{
    private const string Key = "sfk_TEST_only_0123456789abcdefXYZ";

    // ---- the dashboard window ----------------------------------------------------------------

    [Fact]
    public void Start_opens_the_setup_page_with_the_local_nonce_and_reports_the_failed_load() => Run(ui =>
    {
        Assert.Equal(DashboardApp.Url, ui.Source);
        // The form must guard the nonce behind the dashboard origin and use 32 lowercase hex
        // digits; Assert.Single fails if no document-created script, or more than one, mentions
        // the nonce.
        Assert.Matches("^if\\(location.origin===\"https://dashboard.dormedor-ai.com\"\\)\\{window.__sfLocalNonce=\"[a-f0-9]{32}\";\\}$",
            Assert.Single(ui.Core.DocumentCreatedScripts, s => s.Contains("__sfLocalNonce")));
        ui.Pump(() => ui.Shows("The dashboard could not be loaded. Check your connection and select Reload."), "the offline message");
    });

    [Fact]
    public void Start_hands_a_remembered_login_token_to_the_page()
    {
        // The token is remembered before Run so it exists when the form adds its document-created
        // scripts.
        DashboardApp.RememberLoginToken("test_token_0123456789");
        try
        {
            Run(ui => Assert.Contains(ui.Core.DocumentCreatedScripts, s =>
                s.StartsWith("if(location.origin===\"https://dashboard.dormedor-ai.com\"){localStorage.setItem('sf_token',\"test_token_0123456789\");")));
        }
        finally { DashboardApp.ForgetLoginToken(); }
    }

    [Fact]
    public void Links_off_the_dashboard_open_outside_and_a_Google_link_starts_the_browser_sign_in() => Run(ui =>
    {
        ui.Core.FollowLink("https://example.com/x");
        Assert.True(ui.OpenedOutside("https://example.com/x"));
        Assert.Equal(DashboardApp.Url, ui.Source);

        ui.Core.FollowLink("https://accounts.google.com/gsi/select");
        // The login address must name the local port so the browser sign-in can call back to this
        // program.
        var login = ui.Field<ShuttleAuthSession>("shuttleAuth").LoginUrl;
        Assert.Contains("sfshuttle_port=", login);
        Assert.True(ui.OpenedOutside(login));
        Assert.Equal(DashboardApp.Url, ui.Source);
    });

    [Fact]
    public void Configure_MT5_without_a_token_sends_the_page_to_login() => Run(ui =>
    {
        ui.Click("Configure MT5");
        ui.Pump(() => ui.Source == DashboardApp.Origin + "/login", "the login page");
        Assert.True(ui.Shows("Sign in to load your token and configure MT5."));
    });

    [Fact]
    public void Google_sign_in_callback_puts_the_token_into_the_page_and_reopens_the_dashboard() => Run(ui =>
    {
        ui.Core.FollowLink(SfPilotUi.PageUrl);
        // Record.Exception swallows the failure to open the browser, so the session made before it
        // can still be read.
        Record.Exception(() => ui.Click("Google in browser")); // the sign-in address can't be opened here
        var session = ui.Field<ShuttleAuthSession>("shuttleAuth");
        // Taking everything after the marker assumes the nonce is the last query parameter.
        var nonce = session.LoginUrl.Split("sfshuttle_nonce=")[1];
        // The request runs on a pool thread so the UI thread can keep pumping while the form's
        // listener handles it; the Origin header and nonce match what the dashboard would send.
        var post = Task.Run(async () =>
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + session.Port + "/dormedor-auth");
            request.Headers.Add("Origin", "https://dashboard.dormedor-ai.com");
            request.Content = new StringContent(JsonSerializer.Serialize(new { nonce, token = "test_token_0123456789", email = "a@example.com", plan = "cloud" }), Encoding.UTF8, "text/plain");
            using var response = await client.SendAsync(request);
            return response.IsSuccessStatusCode;
        });
        ui.Pump(() => ui.Shows("Google session connected."), "the connected status");
        // Result is read only after the status shows, so the UI thread never blocks on the
        // request.
        Assert.True(post.Result);
        Assert.Contains(ui.Core.ExecutedScripts, s => s.Contains("localStorage.setItem('sf_token',\"test_token_0123456789\")"));
        Assert.Equal(DashboardApp.Url, ui.Source);
    });

    [Fact]
    public void Update_EA_reports_a_terminal_that_already_has_the_shipped_EA()
    {
        var terminal = NewTerminal();
        try
        {
            // Installing the shipped artifact first leaves Update EA nothing newer to put in.
            Installer.Install(terminal, Artifact.Load(), new InstallOptions("test_token_0123456789", "EURUSD", "H1", true, Guid.NewGuid().ToString("N")), _ => false);
            Run(ui =>
            {
                ui.Click("Update EA");
                ui.Pump(() => ui.Dialogs.Count > 0, "the report");
                Assert.Contains("terminal already had the latest version.", Assert.Single(ui.Dialogs));
            });
        }
        finally { Directory.Delete(terminal.DataFolder, true); }
    }

    [Fact]
    public void A_finished_setup_is_confirmed_to_the_dashboard_and_its_ack_clears_it() => Setup((ui, session) =>
    {
        ui.Call("ConfirmSetupAsync").Wait();
        var nonce = ui.LastNonce("setup_ack");
        // The expected script is rebuilt from the session, the account login 12345 in the status
        // file and the nonce the form sent.
        Assert.Contains(DashboardApp.BuildSetupConfirmationScript(session, "12345", nonce), ui.Core.ExecutedScripts);

        ui.Core.PostFromPage(Ack(session, nonce, 200));
        Assert.DoesNotContain(DashboardApp.Pending(), p => p.Session == session);
    });

    [Fact]
    public void A_setup_ack_counts_only_from_the_dashboard_with_its_nonce_and_a_2xx_code() => Setup((ui, session) =>
    {
        bool Pending() => DashboardApp.Pending().Any(p => p.Session == session);
        int Sent() => ui.Core.ExecutedScripts.Count(s => s.Contains(session));
        ui.Call("ConfirmSetupAsync").Wait();
        var nonce = ui.LastNonce("setup_ack");
        ui.Call("ConfirmSetupAsync").Wait();
        Assert.Equal(1, Sent()); // within 30 s of a send, no second one

        ui.Core.PostFromPage(Ack(session, new string('0', 32), 200));
        // A nonce that does not match, or the right nonce from another address, leaves the setup
        // pending.
        ui.PostFrom("https://example.com/setup", Ack(session, nonce, 200));
        Assert.True(Pending());

        // A non-2xx code keeps the setup pending but ends the 30 s wait.
        ui.Core.PostFromPage(Ack(session, nonce, 500));
        Assert.True(Pending());
        ui.Call("ConfirmSetupAsync").Wait();
        Assert.Equal(2, Sent()); // a failed ack lets the next pass send again at once
    });

    [Fact]
    public void A_setup_whose_EA_is_not_ready_is_not_confirmed() => Setup((ui, session) =>
    {
        ui.Call("ConfirmSetupAsync").Wait();
        // license_valid false makes the EA not ready, so no script naming the session runs.
        Assert.DoesNotContain(ui.Core.ExecutedScripts, s => s.Contains(session));
    }, licenseValid: false);

    private static string Ack(string session, string nonce, int code) =>
        JsonSerializer.Serialize(new { op = "setup_ack", session, nonce, code });

    /// <summary>A pending setup whose EA wrote a fresh status, then the window.</summary>
    private static void Setup(Action<DashboardUi, string> test, bool licenseValid = true)
    {
        var session = Guid.NewGuid().ToString("N");
        var data = TestHome.NewFolder("setup");
        // The receipt's data folder is the fresh folder, where the status file below is looked
        // for.
        DashboardApp.RememberSetup(new InstallReceipt(data, session, "", "", "", "", ""));
        try
        {
            Run(ui =>
            {
                var status = Path.Combine(data, "MQL5", "Files", "DormeDor", "setup-" + session + ".json");
                Directory.CreateDirectory(Path.GetDirectoryName(status)!);
                // updated_at is the current time, so the status counts as fresh.
                File.WriteAllText(status, JsonSerializer.Serialize(new
                {
                    session, updated_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), account_login = "12345",
                    terminal_connected = true, license_valid = licenseValid, terminal_trade_allowed = true,
                    ea_trade_allowed = true, remote_config_ready = true, delivery_ready = true,
                }));
                test(ui, session);
            });
        }
        finally { DashboardApp.RemovePending(session); }
    }
}
