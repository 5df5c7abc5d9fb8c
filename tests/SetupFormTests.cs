using System.Text;
using System.Text.Json;
using static PelraRix.Tests.SetupUi;

namespace PelraRix.Tests;

/// <summary>
/// The setup window (--setup / --accounts), driven through its buttons as a person drives it,
/// against MT5 stand-ins in the temporary home; then the rules the setup jobs rest on that the
/// program's self test does not check.
/// </summary>
public class SetupFormTests
{
    /// <summary>
    /// A token the window accepts, where "short" is refused. The install tests find it again in the
    /// preset and the dashboard token.
    /// </summary>
    private const string Token = "test_token_0123456789";

    /// <summary>
    /// Files written with Windows line endings are compared against "\n" literals, so
    /// "InpToken=x\r\n" becomes "InpToken=x\n".
    /// </summary>
    private static string Lines(string path) => File.ReadAllText(path).Replace("\r\n", "\n");

    // ---- 1. the setup window -----------------------------------------------------------------

    [Fact]
    public void Setup_window_detects_a_started_MT5_refuses_a_wrong_file_and_shows_the_EA_version_and_release_notes() => Run(ui =>
    {
        // With no terminal detected, the first Detect again shows the empty list and the hint to
        // open MT5 once.
        NoTerminals();
        ui.Click("Detect again");
        var combo = ui.Field<ComboBox>("terminals");
        Assert.Equal(0, combo.Items.Count);
        Assert.Equal("Open MT5 once and select Detect again, or choose its terminal64.exe.", ui.Status);
        using var mt5 = StandIn.Start();
        ui.Click("Detect again");
        // The single detected terminal is also selected without any click, as the next assertion
        // checks.
        Assert.Equal(mt5.Terminal, Assert.IsType<Terminal>(Assert.Single(combo.Items.Cast<object>())));
        Assert.Same(combo.Items[0], combo.SelectedItem);
        Assert.Equal("Select your terminal. Close only that MT5 before installing.", ui.Status);

        // The version line shows the published EA version, the same 4.00 the inspect job reports.
        Assert.Equal("EA 4.00 | Published version", ui.Field<Label>("version").Text);
        // The tabs share the strip's width without overflowing it into scroll arrows.
        var tabs = ui.Field<TabControl>("tabs");
        // Each tab may round its width down by up to one pixel. For example, a 600-pixel strip
        // with 2 tabs accepts a total from 598 to 600.
        Assert.InRange(tabs.ItemSize.Width * tabs.TabCount, tabs.ClientSize.Width - tabs.TabCount, tabs.ClientSize.Width);
        ui.Click("Use my broker's MT5...");
        // The broker's MT5 is not downloaded here. The button only opens the public download page
        // outside the program.
        Assert.True(ui.OpenedOutside("https://www.metatrader5.com/en/download"));

        // The file has the installer's name but is plain text, so it is not a terminal64.exe.
        var wrong = Path.Combine(TestHome.NewFolder("downloads"), "mt5setup.exe");
        File.WriteAllText(wrong, "not MT5");
        // The file dialog is answered with the wrong file, as a person picking it would.
        ui.OnDialog = dialog => ChooseFile(dialog, wrong);
        ui.Click("Find another MT5...");
        Assert.Equal("Select MetaTrader 5's terminal64.exe.", ui.Status);
        // After the refusal the list still holds only the detected terminal.
        Assert.Single(combo.Items.Cast<object>());

        // The "i" beside the version line opens the release notes, newest version first.
        string[] shown = [];
        System.Drawing.Color[] rules = [];
        // The notes window is modal. The handler records its texts and its 1-pixel-high panels,
        // then closes the window so the click returns.
        ui.OnDialog = window =>
        {
            shown = ui.Controls(window).Select(c => c.Text).ToArray();
            rules = ui.Controls(window).OfType<Panel>().Where(p => p.Height == 1).Select(p => p.BackColor).ToArray();
            window.Close();
        };
        // The "i" is the only label with that text and a hand cursor.
        var notes = ui.Controls().OfType<Label>().Single(l => l.Text == "i" && l.Cursor == Cursors.Hand);
        // A Label has no PerformClick, so the protected Control.OnClick is invoked by reflection
        // to raise its Click event.
        typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(notes, [EventArgs.Empty]);
        // The last dialog title shown is the release-notes window.
        Assert.Equal("Expert Advisor release notes", ui.Dialogs.Last());
        // Entry 0 is the newest version, so its title must be among the shown texts.
        Assert.Contains(shown, t => t.Contains(EaChangelog.Entries[0].TitleEn));
        Assert.Contains(shown, t => t.Contains("Open the application and press Update EA."));
        // The theme keeps the rules between versions drawn in its line colour.
        Assert.NotEmpty(rules);
        Assert.All(rules, colour => Assert.Equal(Theme.Line, colour));
    });

    // ---- 2. install into the selected MT5 and open it ----------------------------------------

    [Fact]
    public void Install_and_open_refuses_a_wrong_token_missing_consent_and_a_half_filled_broker_sign_in()
    {
        NoTerminals();
        var terminal = StandIn.OpenedOnce();
        try
        {
            Run(ui =>
            {
                // The token is checked before consent, and consent before the broker fields. Each
                // later Fill clears the failure that came before it.
                ui.Fill("short", consent: true);
                ui.Click("Install and open selected MT5");
                Assert.Equal("Paste the EA token shown in your DormeDor dashboard.", ui.Status);
                ui.Fill(Token, consent: false);
                ui.Click("Install and open selected MT5");
                Assert.Equal("Confirma el permiso para operar antes de conectar el asesor.", ui.Status);
                ui.Fill(Token, consent: true);
                // Only the login is given, so the sign-in is half filled.
                ui.Field<TextBox>("brokerLogin").Text = "12345678";
                ui.Click("Install and open selected MT5");
                Assert.Equal("Complete broker login, password and server, or leave all three empty.", ui.Status);
                // All three refusals come before any write: neither the receipt folder nor the
                // Experts folder exists.
                Assert.False(Directory.Exists(Path.Combine(terminal.DataFolder, "PelraRix")));
                Assert.False(Directory.Exists(Path.Combine(terminal.DataFolder, "MQL5", "Experts")));
            });
        }
        finally { TestHome.KillStarted(terminal.ExePath); }
    }

    [Fact]
    public void Install_and_open_writes_the_EA_with_a_backup_opens_MT5_with_its_profile_and_scrubs_the_password()
    {
        NoTerminals();
        var terminal = StandIn.OpenedOnce();
        // A preset with an old token already exists, so the install must back it up before
        // overwriting it.
        var oldPreset = Path.Combine(terminal.DataFolder, "MQL5", "Presets", "DormeDorEA.set");
        Directory.CreateDirectory(Path.GetDirectoryName(oldPreset)!);
        File.WriteAllText(oldPreset, "InpToken=old_token_0123456789\r\n");
        // With the history emptied, the install's saved account is the only entry.
        File.Delete(AccountHistory.FilePath);
        try
        {
            Run(ui =>
            {
                ui.Fill(Token, consent: true);
                ui.Field<TextBox>("brokerLogin").Text = "12345678";
                ui.Field<TextBox>("brokerPassword").Text = "secret-value";
                ui.Field<TextBox>("brokerServer").Text = "Broker-Live 01";
                ui.Click("Install and open selected MT5");
                // The install finishes after the click returns, so the test waits until the status
                // reports it.
                ui.Pump(() => ui.Status.StartsWith("EA attached.", StringComparison.Ordinal), "the install");
                // A dialog tells the user to enable WebRequest for the API host.
                Assert.Contains(ui.Dialogs, d => d.Contains("Enable WebRequest.") && d.Contains("https://api.dormedor-ai.com"));

                // The receipt supplies the paths and the session that the assertions below use.
                var receipt = JsonSerializer.Deserialize<InstallReceipt>(File.ReadAllText(Path.Combine(terminal.DataFolder, "PelraRix", "receipt.json")))!;
                Assert.Equal(EaService.Best().Bytes, File.ReadAllBytes(Path.Combine(terminal.DataFolder, "MQL5", "Experts", "DormeDor", "DormeDorEA.ex5")));
                // The new preset holds just the token and this install's session. The old token is
                // gone.
                Assert.Equal("InpToken=" + Token + "\nInpSetupSession=" + receipt.Session + "\n", Lines(receipt.PresetPath));
                // The backup keeps the old preset byte for byte, CRLF included, so it is read
                // without Lines.
                Assert.Equal("InpToken=old_token_0123456789\r\n", File.ReadAllText(Path.Combine(receipt.BackupDirectory, "DormeDorEA.set")));
                var saved = Assert.Single(AccountHistory.Load());
                // Only the first 12 characters of the terminal name are compared. Just the "MT5
                // install-" prefix is fixed here.
                Assert.Equal(("12345678", "Broker-Live 01", "MT5 install-"), (saved.Login, saved.Server, saved.TerminalName[..12]));
                // The accounts list shows the new entry at once, with the same text as the saved
                // record.
                Assert.Equal(saved.ToString(), Assert.Single(ui.Field<ListBox>("savedAccounts").Items.Cast<object>()).ToString());
                // The dashboard app gets a pending entry that ties the session to this data
                // folder.
                Assert.Contains(DashboardApp.Pending(), p => p.Session == receipt.Session && p.DataFolder == terminal.DataFolder);
                // The desktop shortcut quotes the profile path in its arguments. The started
                // command line below has no quotes.
                Assert.Contains(Directory.GetFiles(TestHome.Desktop, "DormeDor MT5 *.lnk").Select(File.ReadAllText),
                    l => l.Contains("TargetPath=" + terminal.ExePath + "\n") && l.Contains("Arguments=/config:\"" + receipt.IniPath + "\"\n"));

                // MT5 was started with the written profile, which signs it into the broker account.
                ui.Pump(() => TestHome.Running(terminal.ExePath).Count == 1, "MT5 to open");
                // Exactly one process runs the terminal, and its command line ends with the
                // profile option.
                var started = Assert.Single(TestHome.Running(terminal.ExePath).Values);
                Assert.EndsWith(" /config:" + receipt.IniPath, started);
                // The profile's [Common] section signs MT5 into the broker with the three fields.
                Assert.StartsWith("[Common]\nLogin=12345678\nPassword=secret-value\nServer=Broker-Live 01\n", Lines(receipt.IniPath));

                // The status follows the EA's setup file.
                var setupFile = Path.Combine(terminal.DataFolder, "MQL5", "Files", "DormeDor", "setup-" + receipt.Session + ".json");
                // The test writes the setup file the EA would write, named by the session, with a
                // current Unix time.
                Directory.CreateDirectory(Path.GetDirectoryName(setupFile)!);
                File.WriteAllText(setupFile, JsonSerializer.Serialize(new
                {
                    session = receipt.Session, updated_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), terminal_connected = true, license_valid = false,
                }));
                // With terminal_connected true and license_valid false, the status asks to
                // authorize the API host.
                ui.Pump(() => ui.Status.StartsWith("Authorize https://api.dormedor-ai.com in MT5.", StringComparison.Ordinal), "the status of the setup file");

                // An open MT5 is not started twice; once closed, it opens again.
                ui.Click("Open MT5 with DormeDor");
                // The open check refuses to start a second MT5.
                Assert.StartsWith("MT5 is already open.", ui.Status);
                TestHome.KillStarted(terminal.ExePath);
                ui.Click("Open MT5 with DormeDor");
                // The second start is matched by the profile suffix of its command line.
                ui.Pump(() => TestHome.Running(" /config:" + receipt.IniPath).Count == 1, "MT5 to open again");
                // The password leaves the profile once MT5 has had time to read it (15 s).
                ui.Pump(() => !File.ReadAllText(receipt.IniPath).Contains("Password="), "the password to be scrubbed", 25);
                // Only the Password line is removed. Login and Server stay in the profile.
                Assert.StartsWith("[Common]\nLogin=12345678\nServer=Broker-Live 01\n", Lines(receipt.IniPath));
            });
        }
        finally { TestHome.KillStarted(terminal.ExePath); }
    }

    // ---- 3. install in all -------------------------------------------------------------------

    [Fact]
    public void Install_in_all_installs_every_detected_MT5_without_opening_any_and_skips_an_open_one()
    {
        // Two closed terminals should be installed, and one running terminal should be skipped.
        NoTerminals();
        var first = StandIn.OpenedOnce();
        var second = StandIn.OpenedOnce();
        using var open = StandIn.Start();
        try
        {
            Run(ui =>
            {
                ui.Fill(Token, consent: true);
                ui.Click("Install in all without opening MT5");
                ui.Pump(() => ui.Status.StartsWith("Installed in", StringComparison.Ordinal), "the installs");
                // The status counts both outcomes: 2 installed, 1 skipped.
                Assert.Equal("Installed in 2 terminal(s) without opening them. Skipped because they were running: 1.", ui.Status);
                // Nothing is written in the running terminal's data folder.
                Assert.False(Directory.Exists(Path.Combine(open.Terminal.DataFolder, "PelraRix")));
                var shortcuts = Directory.GetFiles(TestHome.Desktop, "DormeDor MT5 *.lnk").Select(File.ReadAllText).ToList();
                foreach (var terminal in new[] { first, second })
                {
                    var receipt = JsonSerializer.Deserialize<InstallReceipt>(File.ReadAllText(Path.Combine(terminal.DataFolder, "PelraRix", "receipt.json")))!;
                    Assert.Contains("InpToken=" + Token, File.ReadAllText(receipt.PresetPath));
                    Assert.True(File.Exists(Path.Combine(terminal.DataFolder, "MQL5", "Experts", "DormeDor", "DormeDorEA.ex5")));
                    Assert.Contains(DashboardApp.Pending(), p => p.Session == receipt.Session);
                    Assert.Contains(shortcuts, l => l.Contains("TargetPath=" + terminal.ExePath + "\n"));
                    // Install in all starts none of the terminals it installed into.
                    Assert.Empty(TestHome.Running(terminal.ExePath));
                }

                // Installing into the open one is refused.
                ui.Field<ComboBox>("terminals").SelectedItem = open.Terminal;
                ui.Click("Install and open selected MT5");
                ui.Pump(() => ui.Status.StartsWith("Cierra", StringComparison.Ordinal), "the refusal");
                Assert.Equal("Cierra el MT5 seleccionado antes de instalar. Los demas pueden seguir abiertos.", ui.Status);
                Assert.False(Directory.Exists(Path.Combine(open.Terminal.DataFolder, "PelraRix")));
            });
        }
        finally { TestHome.KillStarted(first.ExePath); TestHome.KillStarted(second.ExePath); }
    }

    // ---- 4. install MetaTrader 5 (offline here) ------------------------------------------------

    [Fact]
    public void Install_MetaTrader_5_offline_reports_the_failed_download_and_leaves_no_download_behind()
    {
        // The subfolders of the temporary PelraRix folder are listed before the download, so the
        // assertion after Run can show that none was left behind.
        var downloads = Path.Combine(Path.GetTempPath(), "PelraRix");
        var before = Directory.Exists(downloads) ? Directory.GetDirectories(downloads) : [];
        Run(ui =>
        {
            var button = ui.Controls().OfType<Button>().Single(b => b.Text == "Install MetaTrader 5");
            ui.Click("Install MetaTrader 5");
            // The button is disabled while downloading. Its re-enabling marks the end, with up to
            // 60 seconds allowed.
            ui.Pump(() => button.Enabled, "the download to end", 60);
            // The download host can't be resolved here: the status shows why, nothing is waited for.
            Assert.Equal("No such host is known", ui.Status);
        });
        Assert.Equal(before, Directory.Exists(downloads) ? Directory.GetDirectories(downloads) : []);
    }

    // ---- 5. saved MT5 accounts ---------------------------------------------------------------

    [Fact]
    public void Accounts_tab_lists_the_saved_accounts_and_uses_and_deletes_one()
    {
        File.Delete(AccountHistory.FilePath);
        // Remembered in this order, the newer entry (22222222) is listed first.
        AccountHistory.Remember("11111111", "Broker-Demo", "Old MT5");
        AccountHistory.Remember("22222222", "Broker-Live 01", "New MT5");
        Run(ui =>
        {
            var list = ui.Field<ListBox>("savedAccounts");
            // Opened with accounts: true, the window starts on the accounts tab, index 1.
            Assert.Equal(1, ui.Field<TabControl>("tabs").SelectedIndex);
            Assert.Equal(["22222222 | Broker-Live 01 | New MT5", "11111111 | Broker-Demo | Old MT5"], list.Items.Cast<object>().Select(i => i.ToString()));
            // Saved accounts hold no password, so using one clears the password typed before it.
            ui.Field<TextBox>("brokerPassword").Text = "typed before";
            list.SelectedIndex = 1;
            ui.Click("Use account");
            Assert.Equal(("11111111", "Broker-Demo", ""), (ui.Field<TextBox>("brokerLogin").Text, ui.Field<TextBox>("brokerServer").Text, ui.Field<TextBox>("brokerPassword").Text));
            // Using an account switches back to the install tab, index 0.
            Assert.Equal(0, ui.Field<TabControl>("tabs").SelectedIndex);
            Assert.Equal("Account loaded. Enter the broker password to continue.", ui.Status);

            ui.Field<TabControl>("tabs").SelectedIndex = 1;
            list.SelectedIndex = 0;
            // Deletes the selected first entry, 22222222.
            ui.Click("Delete");
            Assert.Equal(["11111111 | Broker-Demo | Old MT5"], list.Items.Cast<object>().Select(i => i.ToString()));
        }, accounts: true);
        // The deletion reaches the history file, not just the list.
        Assert.Equal("11111111", Assert.Single(AccountHistory.Load()).Login);
    }

    // ---- 6. the dashboard app ----------------------------------------------------------------

    [Fact]
    public void Installing_with_the_app_checkbox_copies_the_app_makes_its_shortcut_keeps_the_token_and_starts_it()
    {
        NoTerminals();
        var terminal = StandIn.OpenedOnce();
        var app = Path.Combine(DashboardApp.AppFolder, "DormeDor.exe");
        // Removes the app folder, the desktop shortcut and the login token, so the copy, the
        // shortcut and the handed-over token must all come from this install.
        if (Directory.Exists(DashboardApp.AppFolder)) Directory.Delete(DashboardApp.AppFolder, true);
        File.Delete(Path.Combine(TestHome.Desktop, "SFShuttle.lnk"));
        DashboardApp.ForgetLoginToken();
        try
        {
            Run(ui =>
            {
                ui.Fill(Token, consent: true, dashboardApp: true);
                ui.Click("Install and open selected MT5");
                // The copied app is started separately. Up to 30 seconds are allowed for it to
                // appear.
                ui.Pump(() => TestHome.Running(app).Count > 0, "the installed app to start", 30);
            });
            // The app runs from its installed copy with --dashboard.
            Assert.EndsWith(app + " --dashboard", Assert.Single(TestHome.Running(app).Values));
            // The installed app is a byte-for-byte copy of the assembly under test.
            Assert.Equal(File.ReadAllBytes(typeof(Program).Assembly.Location), File.ReadAllBytes(app));
            Assert.Contains("TargetPath=" + app + "\nArguments=--dashboard\n", File.ReadAllText(Path.Combine(TestHome.Desktop, "SFShuttle.lnk")));
            // Offline the started app never loads the dashboard, so the handed-over token stays for it.
            Assert.Equal(Token, DashboardApp.ReadLoginToken());
        }
        finally
        {
            // Both started processes and the token are cleared, even when an assertion fails.
            TestHome.KillStarted(app);
            TestHome.KillStarted(terminal.ExePath);
            DashboardApp.ForgetLoginToken();
        }
    }

    // ---- the rules the setup jobs rest on ----------------------------------------------------

    private static Terminal MadeTerminal(string appData, string name, string? origin = null, bool mql5 = true)
    {
        // Builds a data folder under MetaQuotes/Terminal/name and a separate install folder
        // holding a two-byte terminal64.exe.
        var data = Path.Combine(appData, "MetaQuotes", "Terminal", name);
        var install = Path.Combine(appData, "install " + name);
        Directory.CreateDirectory(install);
        // With mql5 false the data folder exists but has no MQL5 folder.
        if (mql5) Directory.CreateDirectory(Path.Combine(data, "MQL5")); else Directory.CreateDirectory(data);
        File.WriteAllBytes(Path.Combine(install, "terminal64.exe"), [0x4d, 0x5a]);
        // A null origin points origin.txt at the install folder. An empty origin writes no
        // origin.txt. Any other value is written as given.
        if (origin != "") File.WriteAllText(Path.Combine(data, "origin.txt"), origin ?? install);
        // The Terminal is not portable, and its data folder is under the application data.
        return new Terminal(data, Path.Combine(install, "terminal64.exe"), false);
    }

    [Fact]
    public void Discovery_lists_only_MT5_data_folders_whose_origin_names_an_existing_terminal()
    {
        var appData = TestHome.NewFolder("appdata");
        var quoted = MadeTerminal(appData, new string('B', 32));
        // The origin is rewritten in quotes with a trailing CRLF. Discovery must still read it as
        // the install folder.
        File.WriteAllText(Path.Combine(quoted.DataFolder, "origin.txt"), "\"" + Path.GetDirectoryName(quoted.ExePath) + "\"\r\n");
        MadeTerminal(appData, "Common");                                    // not 32 hex characters
        MadeTerminal(appData, new string('C', 32), mql5: false);            // no MQL5 folder
        MadeTerminal(appData, new string('D', 32), origin: "");             // no origin.txt
        // The origin names a folder that does not exist.
        MadeTerminal(appData, new string('E', 32), origin: Path.Combine(appData, "uninstalled"));
        // Of the five folders, only the quoted one is listed.
        Assert.Equal(quoted, Assert.Single(TerminalDiscovery.Find(appData, [])));
    }

    [Fact]
    public void Find_another_MT5_keeps_a_detected_terminal_takes_a_portable_one_and_refuses_one_never_opened()
    {
        var detected = StandIn.OpenedOnce();
        // An exe that discovery already knows yields the same Terminal.
        try { Assert.Equal(detected, TerminalDiscovery.FromSelectedExe(detected.ExePath)); }
        finally { NoTerminals(); }
        var portable = MadeTerminal(TestHome.NewFolder("portable"), "x");
        // An MQL5 folder beside the exe makes it portable. Its data folder is the exe's own
        // folder.
        Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(portable.ExePath)!, "MQL5"));
        Assert.Equal(new Terminal(Path.GetDirectoryName(portable.ExePath)!, portable.ExePath, true), TerminalDiscovery.FromSelectedExe(portable.ExePath));
        // The exe folder has no MQL5, and "x" is not a name discovery lists, so the terminal
        // counts as never opened.
        var never = MadeTerminal(TestHome.NewFolder("never"), "x");
        Assert.Equal("Abre este MT5 una vez para crear su carpeta de datos y vuelve a detectar.",
            Assert.Throws<InvalidDataException>(() => TerminalDiscovery.FromSelectedExe(never.ExePath)).Message);
    }

    [Fact]
    public void A_failed_first_install_removes_what_it_wrote_and_a_vanished_terminal_is_refused()
    {
        // A non-portable terminal in a fresh folder, so the install being tested is its first one.
        var terminal = MadeTerminal(TestHome.NewFolder("appdata"), new string('A', 32));
        var artifact = EaService.Best();
        var options = new InstallOptions(Token, "EURUSD", "H1", true, Guid.NewGuid().ToString("N"));
        // The hook passed last throws on its third call, partway through the install.
        var writes = 0;
        Assert.Throws<IOException>(() => Installer.Install(terminal, artifact, options, _ => false,
            _ => { if (++writes == 3) throw new IOException("disk full"); }));
        // After the failure, the EA, the preset and the receipt are all removed.
        Assert.False(File.Exists(Path.Combine(terminal.DataFolder, "MQL5", "Experts", "DormeDor", "DormeDorEA.ex5")));
        Assert.False(File.Exists(Path.Combine(terminal.DataFolder, "MQL5", "Presets", "DormeDorEA.set")));
        Assert.False(File.Exists(Path.Combine(terminal.DataFolder, "PelraRix", "receipt.json")));

        // With the exe gone, a new install is refused before writing anything.
        File.Delete(terminal.ExePath);
        Assert.Equal("La instalacion de MetaTrader 5 ya no esta disponible.",
            Assert.Throws<DirectoryNotFoundException>(() => Installer.Install(terminal, artifact, options, _ => false)).Message);
        Assert.False(File.Exists(Path.Combine(terminal.DataFolder, "MQL5", "Experts", "DormeDor", "DormeDorEA.ex5")));
    }

    [Fact]
    public void Install_keeps_the_token_preset_owner_only_and_writes_nowhere_outside_the_data_folder()
    {
        var terminal = MadeTerminal(TestHome.NewFolder("appdata"), new string('A', 32));
        var receipt = Installer.Install(terminal, EaService.Best(), new InstallOptions(Token, "EURUSD", "H1", true, Guid.NewGuid().ToString("N")), _ => false);
        // The preset holds the token, so only its owner may read and write it.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(receipt.PresetPath));
        // A sibling whose name starts with the data folder's name is outside it.
        Assert.Throws<IOException>(() => Installer.Under(terminal.DataFolder, "../" + Path.GetFileName(terminal.DataFolder) + "x/file"));
    }

    [Fact]
    public void Saved_accounts_treat_the_server_without_case_list_newest_first_and_refuse_bad_entries()
    {
        var file = Path.Combine(TestHome.NewFolder("accounts"), "mt5-accounts.bin");
        // The third call differs from the first only in the server's case, so it replaces that
        // entry and moves it to the front.
        AccountHistory.Remember("11111111", "Broker-Demo", "MT5 A", file);
        AccountHistory.Remember("22222222", "Broker-Live", "MT5 B", file);
        AccountHistory.Remember("11111111", "BROKER-DEMO", "MT5 C", file);
        Assert.Equal(["11111111 | BROKER-DEMO | MT5 C", "22222222 | Broker-Live | MT5 B"], AccountHistory.Load(file).Select(a => a.ToString()));
        // Removal matches the login with the server in any case, whatever the terminal name.
        AccountHistory.Remove(new SavedMt5Account("22222222", "broker-live", "", DateTimeOffset.UtcNow), file);
        Assert.Equal("11111111", Assert.Single(AccountHistory.Load(file)).Login);
        // A login with letters is refused, and so is a server with a semicolon.
        Assert.Throws<ArgumentException>(() => AccountHistory.Remember("12ab", "Broker-Demo", "MT5", file));
        Assert.Throws<ArgumentException>(() => AccountHistory.Remember("1234", "Broker;Demo", "MT5", file));
        // An unreadable history file loads as an empty list and does not throw.
        File.WriteAllText(file, "not an encrypted list");
        Assert.Empty(AccountHistory.Load(file));
    }

    [Fact]
    public void Setup_status_reads_text_times_refuses_future_ones_and_reports_the_first_missing_step()
    {
        // English is forced so the messages compare against the English texts.
        L.SetForTesting("en");
        var now = DateTimeOffset.UtcNow;
        // Each status is serialized as the EA's setup file for session "s1", judged against one
        // fixed now.
        string Describe(object status) => SetupStatus.Describe(JsonSerializer.Serialize(status), "s1", now);
        // An ISO 8601 text time is accepted. With the license valid, the first missing step is the
        // broker sign-in.
        Assert.Equal("Sign in to your broker inside MT5.", Describe(new { session = "s1", updated_at = now.ToString("O"), license_valid = true }));
        // A time that cannot be read is treated as no recent status.
        Assert.Equal("Waiting for a recent EA status.", Describe(new { session = "s1", updated_at = "yesterday" }));
        // A time 31 seconds ahead is refused as a clock problem.
        Assert.Equal("The EA status is not recent. Check the computer clock.", Describe(new { session = "s1", updated_at = now.AddSeconds(31).ToUnixTimeSeconds() }));
        // Every later step is ready, but terminal_trade_allowed is the string "true" and is not
        // taken as true, so that step is reported.
        Assert.Equal("Enable Algo Trading and the EA permission in MT5.", Describe(new
        {
            session = "s1", updated_at = now.ToUnixTimeSeconds(), terminal_connected = true, license_valid = true,
            terminal_trade_allowed = "true", ea_trade_allowed = true, remote_config_ready = true, delivery_ready = true,
        }));
    }

    [Fact]
    public void MT5_download_address_must_be_the_official_file_on_port_443()
    {
        // The host is matched without case, and a query string is allowed.
        Mt5Bootstrap.EnsureOfficialUri(new Uri("https://DOWNLOAD.terminal.free/cdn/web/metaquotes.ltd/mt5/mt5setup.exe?utm=1"));
        // A port other than 443 is refused.
        Assert.Throws<IOException>(() => Mt5Bootstrap.EnsureOfficialUri(new Uri("https://download.terminal.free:8443/cdn/web/metaquotes.ltd/mt5/mt5setup.exe")));
        // The file name is matched with case, so MT5SETUP.exe is refused.
        Assert.Throws<IOException>(() => Mt5Bootstrap.EnsureOfficialUri(new Uri("https://download.terminal.free/cdn/web/metaquotes.ltd/mt5/MT5SETUP.exe")));
    }

    [Fact]
    public void Publisher_check_refuses_an_installer_that_is_not_there()
    {
        // The installer path does not exist, and the error names it.
        var missing = Path.Combine(TestHome.NewFolder("download"), "mt5setup.exe");
        var error = Assert.Throws<FileNotFoundException>(() => Authenticode.RequireTrustedPublisher(missing, "MetaQuotes Ltd."));
        Assert.Equal(missing, error.FileName);
    }
}
