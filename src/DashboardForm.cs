/*
 * Hosts the web dashboard in a WebView2 control and keeps navigation on internal dashboard
 * addresses; any other address is handed to the external browser or to the Google sign-in flow. A
 * toolbar above it holds navigation, MT5 setup, EA update, language and SFPilot runner controls.
 * The form talks to the page in two directions: scripts injected with ExecuteScriptAsync ask for
 * something, and WebMessageReceived brings answers back. Each answer is matched to its request by
 * a nonce kept in a field. Two timers drive background work: one refreshes the local SFPilot
 * status every 3 s, the other confirms pending MT5 setups and rechecks SFPilot access every 10 s.
 * Most actions do nothing until InitializeAsync, run from Shown, has created CoreWebView2.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PelraRix;

internal sealed class DashboardForm : Form
{
    private readonly WebView2 browser = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Covers the browser while WebView2 starts and whenever a load or process fails;
    /// NavigationCompleted hides it on success and ProcessFailed shows it again.
    /// </summary>
    private readonly Label message = new() { Text = L.T("Abriendo tu dashboard...", "Opening your dashboard..."), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(30) };
    /// <summary>
    /// Only started once InitializeAsync has created the WebView2 core and begun navigation, so its
    /// ticks never run against a null CoreWebView2 from the start.
    /// </summary>
    private readonly System.Windows.Forms.Timer onboardingTimer = new() { Interval = 10000 };
    private readonly Label updateStatus = new() { AutoSize = true, ForeColor = SystemColors.GrayText, Padding = new Padding(14, 7, 0, 0) };
    /// <summary>
    /// Maps a setup session id to the nonce sent in its confirmation script and the time it was
    /// sent; a setup_ack counts only when its nonce matches, and an entry younger than 30 s blocks
    /// a resend.
    /// </summary>
    private readonly Dictionary<string, (string Nonce, DateTimeOffset StartedUtc)> pendingConfirmations = new();
    /// <summary>
    /// ConfirmSetupAsync awaits inside its loop, so this flag keeps a 10 s tick from starting a
    /// second pass while the first is still running.
    /// </summary>
    private bool onboardingBusy;
    /// <summary>
    /// Replaced on every Google sign-in, and the previous session is disposed first, so only the
    /// latest session can deliver credentials.
    /// </summary>
    private ShuttleAuthSession? shuttleAuth;
    /// <summary>
    /// Set when setup was asked for without a token; SourceChanged and NavigationCompleted retry
    /// OpenSetupAsync once the page reaches an internal page other than /login.
    /// </summary>
    private bool setupRequested;
    private SetupForm? setupForm;
    /// <summary>
    /// OpenSetupAsync awaits the token read before it creates the window, so this flag drops clicks
    /// that arrive during that await.
    /// </summary>
    private bool openingSetup;
    private readonly SfPilotPaths sfpilotPaths = SfPilotPaths.Default;
    /// <summary>
    /// Injected into every dashboard document as window.__sfLocalNonce and passed to
    /// SfPilotLocal.Handle, which ties local read requests to this page instance.
    /// </summary>
    private string? sfpilotLocalNonce;
    /// <summary>
    /// Hidden until RefreshSfPilotStatus finds the runner allowed, paired or running.
    /// </summary>
    private readonly Button sfpilot = new() { Text = "SFPilot", AutoSize = true, Visible = false };
    private readonly Button sfpilotOptions = new() { Text = "▾", AutoSize = true, Visible = false };
    private readonly Label sfpilotStatus = new() { AutoSize = true, Visible = false, Padding = new Padding(2, 9, 0, 0) };
    private readonly ContextMenuStrip sfpilotMenu = new()
    {
        Renderer = new Theme.DarkMenuRenderer(),
        BackColor = Theme.Surface,
        ForeColor = Theme.Ink,
        ShowImageMargin = false,
        ShowCheckMargin = true,
        Font = Theme.Body(10f),
    };
    private readonly ToolStripMenuItem sfpilotAutostartItem = new();
    private readonly ToolStripMenuItem sfpilotStopItem = new();
    private readonly ToolStripMenuItem sfpilotTerminalItem = new();
    private readonly ToolStripMenuItem sfpilotUnpairItem = new();
    /// <summary>
    /// Runs from construction onward and needs no WebView2; it only reads local files and the
    /// supervisor mutex.
    /// </summary>
    private readonly System.Windows.Forms.Timer sfpilotTimer = new() { Interval = 3000 };
    /// <summary>
    /// Becomes true only on a state reply with code 200, and becomes false again on such a reply
    /// with another code or on a pair reply with 403.
    /// </summary>
    private bool sfpilotAllowed;
    /// <summary>
    /// Shared by the SFPilot click, the terminal change and unpairing so that no two of them start,
    /// stop or repair the runner at once.
    /// </summary>
    private bool sfpilotBusy;
    /// <summary>
    /// -1 means no state reply yet; CheckSfPilotStateAsync uses this value to choose how long to
    /// wait before it asks again.
    /// </summary>
    private int sfpilotLastCode = -1;
    /// <summary>
    /// Replaced on each state request, so only the reply to the newest request is accepted; it is
    /// cleared once used, so a repeated reply is ignored.
    /// </summary>
    private string? sfpilotStateNonce;
    /// <summary>
    /// MinValue lets the first state check pass the throttle at once.
    /// </summary>
    private DateTimeOffset sfpilotLastCheck = DateTimeOffset.MinValue;
    /// <summary>
    /// Set only while PairSfPilotAsync waits; OnSfPilotReply uses it to match the pair reply and
    /// complete sfpilotPairWaiter.
    /// </summary>
    private string? sfpilotPairNonce;
    private TaskCompletionSource<SfPilotReply>? sfpilotPairWaiter;
    /// <summary>
    /// Builds the toolbar and menus and wires every handler; WebView2 itself is not created here
    /// but on Shown.
    /// </summary>
    internal DashboardForm()
    {
        Text = UpdateService.TituloVentana;
        Font = new Font("Segoe UI", 11f);
        ClientSize = new Size(1240, 850);
        MinimumSize = new Size(800, 600);
        StartPosition = FormStartPosition.CenterParent;

        using var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.ico");
        // Without the embedded icon resource the form keeps the default icon.
        if (icon != null) Icon = new Icon(icon);
        var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 8, 12, 8), BackColor = Theme.Surface };
        var back = new Button { Text = L.T("Atras", "Back"), AutoSize = true };
        var reload = new Button { Text = L.T("Recargar", "Reload"), AutoSize = true };
        var home = new Button { Text = L.T("Mi dashboard", "My dashboard"), AutoSize = true };
        var google = new Button { Text = L.T("Google en navegador", "Google in browser"), AutoSize = true };
        var configure = new Button { Text = L.T("Configurar MT5", "Configure MT5"), AutoSize = true };
        var accounts = new Button { Text = L.T("Cuentas MT5", "MT5 accounts"), AutoSize = true };
        var updateEa = new Button { AutoSize = true };
        var language = new Button { AutoSize = true };
        // The callback is empty on purpose in effect: language changes are handled by the
        // ItemClicked handler below.
        var languageMenu = Theme.LanguageMenu(codigo => { });
        // Resets every caption and tooltip so that a language change relabels the toolbar in
        // place; it ends by refreshing the SFPilot status label.
        void actualizarBarra()
        {
            language.Text = L.Es ? "Castellano" : "English";
            updateEa.Text = L.T("Actualizar asesor", "Update EA");
            Theme.Tips.SetToolTip(updateEa, L.T("Instala en tus MT5 el asesor que trae esta version de SFShuttle. Cierra MetaTrader 5 antes: un terminal abierto no se puede actualizar.",
                "Installs the EA shipped with this version of SFShuttle into your MT5 terminals. Close MetaTrader 5 first: a running terminal cannot be updated."));
            back.Text = L.T("Atras", "Back");
            reload.Text = L.T("Recargar", "Reload");
            home.Text = L.T("Mi dashboard", "My dashboard");
            google.Text = L.T("Google en navegador", "Google in browser");
            configure.Text = L.T("Configurar MT5", "Configure MT5");
            accounts.Text = L.T("Cuentas MT5", "MT5 accounts");
            Theme.Tips.SetToolTip(sfpilot, L.T("Ejecuta tus scripts de SFPilot en este PC y abre su panel.", "Runs your SFPilot scripts on this PC and opens its page."));
            Theme.Tips.SetToolTip(sfpilotOptions, L.T("Opciones de SFPilot", "SFPilot options"));
            sfpilotAutostartItem.Text = L.T("Arrancar SFPilot con Windows", "Start SFPilot with Windows");
            sfpilotStopItem.Text = L.T("Parar SFPilot", "Stop SFPilot");
            sfpilotTerminalItem.Text = L.T("Cambiar MT5", "Change MT5");
            sfpilotUnpairItem.Text = L.T("Desvincular este PC", "Unpair this PC");
            RefreshSfPilotStatus();
        }

        // updateEa and language get their first text only through this call.
        actualizarBarra();
        languageMenu.ItemClicked += (_, e) =>
        {
            // An item without a string Tag gives "", and picking the language already in use does
            // nothing.
            var seleccionado = e.ClickedItem?.Tag as string ?? "";
            if (seleccionado != "" && seleccionado != L.Language) { L.Select(seleccionado); actualizarBarra(); }
        };
        language.Click += (_, _) => languageMenu.Show(language, new Point(0, language.Height));
        // Disables the button while the update runs on the thread pool, and restores its text and
        // state in finally even when UpdateEaNow throws; the message box shows a warning icon only
        // when the report carries an Error.
        updateEa.Click += async (_, _) =>
        {
            updateEa.Enabled = false;
            var textoPrevio = updateEa.Text;
            updateEa.Text = L.T("Actualizando...", "Updating...");
            try
            {
                var reporte = await Task.Run(UpdateService.UpdateEaNow);
                MessageBox.Show(this, DescribeEaUpdate(reporte), L.T("Actualizar asesor", "Update EA"), MessageBoxButtons.OK, reporte.Error == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            finally
            {
                updateEa.Text = textoPrevio;
                updateEa.Enabled = true;
            }
        };
        // Before InitializeAsync finishes, CoreWebView2 is null, so Reload and Home do nothing
        // through the null-conditional calls.
        back.Click += (_, _) => { if (browser.CanGoBack) browser.GoBack(); };
        reload.Click += (_, _) => browser.CoreWebView2?.Reload();
        home.Click += (_, _) => browser.CoreWebView2?.Navigate(DashboardApp.Url);
        google.Click += (_, _) => BeginGoogleLogin();
        configure.Click += async (_, _) => await OpenSetupAsync();
        accounts.Click += async (_, _) => await OpenSetupAsync(initialAccountsTab: true);
        sfpilotOptions.Margin = new Padding(0, 3, 3, 3);
        sfpilot.Margin = new Padding(3, 3, 0, 3);
        // The order of this array is the left-to-right order of the toolbar.
        row.Controls.AddRange(new Control[] { back, reload, home, configure, accounts, updateEa, sfpilot, sfpilotOptions, sfpilotStatus, google, language, updateStatus });
        updateStatus.Padding = new Padding(18, 9, 0, 0);
        Controls.Add(browser);
        Controls.Add(message);
        Controls.Add(row);
        Theme.Apply(this);
        Theme.Primary(configure);
        Theme.DropdownLook(language);
        Theme.DropdownLook(sfpilotOptions);
        sfpilotOptions.Padding = new Padding(4, 6, 18, 6);
        message.ForeColor = Theme.Ink2;
        sfpilotMenu.Items.AddRange([
            sfpilotAutostartItem, sfpilotStopItem, sfpilotTerminalItem,
            new ToolStripSeparator(), sfpilotUnpairItem]);
        // Recomputed each time the menu opens because autostart, the running supervisor and the
        // key file can all change between openings.
        sfpilotMenu.Opening += (_, _) =>
        {
            sfpilotAutostartItem.Checked = SafeAutostartEnabled();
            // Stop is offered only while the supervisor mutex exists, and Unpair only while a key
            // can be read from the key file.
            sfpilotStopItem.Enabled = SfPilotSupervisor.IsRunning(SfPilotSupervisor.MutexName);
            sfpilotUnpairItem.Enabled = SfPilotKey.Read(sfpilotPaths.KeyFile) != null;
        };
        sfpilotOptions.Click += (_, _) => sfpilotMenu.Show(sfpilotOptions, new Point(0, sfpilotOptions.Height));
        sfpilot.Click += async (_, _) => await SfPilotClickAsync();
        sfpilotAutostartItem.Click += (_, _) => ToggleSfPilotAutostart();
        sfpilotStopItem.Click += async (_, _) => await StopSfPilotAsync();
        sfpilotTerminalItem.Click += async (_, _) => await ChangeSfPilotTerminalAsync();
        sfpilotUnpairItem.Click += async (_, _) => await UnpairSfPilotAsync();
        sfpilotTimer.Tick += (_, _) => RefreshSfPilotStatus();
        // Fills the status at once instead of waiting 3 s for the first tick.
        RefreshSfPilotStatus();
        sfpilotTimer.Start();

        Shown += async (_, _) => await InitializeAsync();
        // Setup confirmation runs first, then a throttled state check (force false), so ticks
        // mostly skip the state check between its intervals.
        onboardingTimer.Tick += async (_, _) => { await ConfirmSetupAsync(); await CheckSfPilotStateAsync(false); };
        // The timers are disposed together with the browser, so no tick runs against a disposed
        // WebView2 after the form closes.
        FormClosed += (_, _) => { onboardingTimer.Dispose(); sfpilotTimer.Dispose(); sfpilotMenu.Dispose(); shuttleAuth?.Dispose(); browser.Dispose(); };
    }

    // Lectura auxiliar no autoritativa: una firma rota del autostart no debe impedir gestionar SFPilot.
    private static bool SafeAutostartEnabled()
    {
        // A failed read reports false, so ToggleSfPilotAutostart would then try to enable
        // autostart.
        try { return SfPilotAutostart.IsEnabled(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return false; }
    }

    /// <summary>
    /// Asks the page for the SFPilot state, but only on an internal page and no more often than the
    /// last reply allows. With no reply yet or code 0 the gap is 5 s, after 200 it is 5 min, and
    /// after any other code 2 min. For example, after a 403 and a check 90 s ago, an unforced call
    /// returns without asking. The last-check time is stamped before the script runs, so a failing
    /// script still waits a full gap before the next try.
    /// </summary>
    private async Task CheckSfPilotStateAsync(bool force = false)
    {
        if (browser.CoreWebView2 == null || !DashboardApp.IsInternalUrl(browser.Source?.AbsoluteUri ?? "")) return;
        var min = sfpilotLastCode switch { -1 or 0 => TimeSpan.FromSeconds(5), 200 => TimeSpan.FromMinutes(5), _ => TimeSpan.FromMinutes(2) };
        if (!force && DateTimeOffset.UtcNow - sfpilotLastCheck < min) return;
        sfpilotLastCheck = DateTimeOffset.UtcNow;
        var nonce = SfPilotUi.NewNonce();
        sfpilotStateNonce = nonce;
        try { await browser.CoreWebView2.ExecuteScriptAsync(SfPilotUi.BuildStateScript(nonce)); }
        catch (Exception ex) when (ex is InvalidOperationException or COMException or ArgumentException) { }
    }

    /// <summary>
    /// Routes a page reply by its op. A state reply updates the last code and the allowed flag only
    /// if its nonce is the outstanding one. A pair reply clears the pair nonce before completing
    /// the waiter, so a duplicate reply cannot complete it again.
    /// </summary>
    private void OnSfPilotReply(SfPilotReply reply)
    {
        if (reply.Op == "sfpilot_state")
        {
            if (sfpilotStateNonce == null || reply.Nonce != sfpilotStateNonce) return;
            sfpilotStateNonce = null; sfpilotLastCode = reply.Code; sfpilotAllowed = reply.Code == 200;
            RefreshSfPilotStatus(); return;
        }
        if (reply.Op != "sfpilot_pair" || sfpilotPairNonce == null || reply.Nonce != sfpilotPairNonce) return;
        sfpilotPairNonce = null;
        sfpilotPairWaiter?.TrySetResult(reply);
    }

    /// <summary>
    /// Reads the two status files, the supervisor mutex and whether the key file exists, then lets
    /// SfPilotUi.DescribeStatus choose the label. Paired here means only that the file exists, not
    /// that the key is valid. An I/O or mutex error returns early and leaves the previous controls
    /// as they were until the next tick.
    /// </summary>
    private void RefreshSfPilotStatus()
    {
        if (IsDisposed) return;
        SfPilotLabel label;
        bool sirve, emparejado;
        try
        {
            sirve = SfPilotSupervisor.IsRunning(SfPilotSupervisor.MutexName);
            emparejado = File.Exists(sfpilotPaths.KeyFile);
            label = SfPilotUi.DescribeStatus(SfPilotStatus.Read(sfpilotPaths), SfPilotRunnerStatus.Read(sfpilotPaths), sirve, emparejado);
        }
        // Se invoca desde el tic del temporizador; una limpieza concurrente puede borrar el archivo
        // antes o durante su lectura.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or WaitHandleCannotBeOpenedException) { return; }
        // A PC that is paired or running keeps its buttons even when the last state reply did not
        // allow SFPilot.
        var visible = sfpilotAllowed || emparejado || sirve;
        sfpilot.Visible = visible;
        sfpilotOptions.Visible = visible;
        // A label whose Kind is empty hides the status text.
        sfpilotStatus.Visible = visible && label.Kind.Length > 0;
        if (!sfpilotStatus.Visible) return;
        // The text is set only when it changes, so the AutoSize label is not laid out again on
        // every 3 s tick.
        if (sfpilotStatus.Text != label.Text) sfpilotStatus.Text = label.Text;
        sfpilotStatus.ForeColor = label.Kind switch
        {
            "running" => Theme.Lime,
            "error" or "plan" or "login" => Theme.Danger,
            _ => Theme.Ink2,
        };
        Theme.Tips.SetToolTip(sfpilotStatus, label.Tip);
    }

    private string? PickSfPilotTerminal(string? current)
    {
        using var picker = new SfPilotTerminalForm(current);
        // Returns null when the dialog is cancelled; SfPilotClickAsync is not involved, only the
        // terminal change uses it.
        return picker.ShowDialog(this) == DialogResult.OK ? picker.SelectedExe : null;
    }

    /// <summary>
    /// The with-expression keeps every other saved setting and replaces only TerminalPath before
    /// writing the file back.
    /// </summary>
    private void SaveSfPilotTerminal(string exe) => (SfPilotSettings.Read(sfpilotPaths) with { TerminalPath = exe }).Write(sfpilotPaths);

    private void ShowSfPilotMessage(string text, MessageBoxIcon icon = MessageBoxIcon.Warning) =>
        MessageBox.Show(this, text, "SFPilot", MessageBoxButtons.OK, icon);

    /// <summary>
    /// Pairs first when no valid key is stored, then takes the busy flag, starts the supervisor on
    /// the thread pool and opens the runner page. Only the listed exception types become an error
    /// message; the status is refreshed in finally on every path.
    /// </summary>
    private async Task SfPilotClickAsync()
    {
        if (browser.CoreWebView2 == null || !DashboardApp.IsInternalUrl(browser.Source?.AbsoluteUri ?? ""))
        { ShowSfPilotMessage(L.T("Abre tu dashboard e inicia sesion antes de vincular SFPilot.", "Open your dashboard and sign in before pairing SFPilot.")); return; }
        // Only a click that set the busy flag clears it, so one that finds another action busy
        // leaves that action's flag in place.
        var ownsBusy = false;
        try
        {
            // With a valid key, pairing is skipped; without one, a busy flag aborts at once and a
            // failed pairing also ends the click.
            if (!SfPilotKey.IsValid(SfPilotKey.Read(sfpilotPaths.KeyFile))
                && (sfpilotBusy || !await PairSfPilotAsync()))
            {
                RefreshSfPilotStatus();
                return;
            }
            if (sfpilotBusy) return;
            sfpilotBusy = ownsBusy = true;
            await StartSfPilotAsync();
            // Reached only after StartSfPilotAsync has returned without throwing.
            Process.OpenAddress(SfPilotUi.PageUrl);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.ComponentModel.Win32Exception or System.Security.SecurityException)
        { ShowSfPilotMessage(L.T("No se pudo iniciar SFPilot: ", "SFPilot could not be started: ") + ex.Message, MessageBoxIcon.Error); }
        finally { if (ownsBusy) sfpilotBusy = false; RefreshSfPilotStatus(); }
    }

    /// <summary>
    /// Sends a pair request carrying a fresh nonce, this PC's runner id and a sanitized runner
    /// name, then waits up to 45 s for the matching web message. The waiter uses
    /// RunContinuationsAsynchronously, so completing it inside the WebMessageReceived handler does
    /// not run this method's continuation inline there. The finally block clears the nonce and
    /// waiter on every path, so a reply arriving after the timeout is ignored.
    /// </summary>
    private async Task<bool> PairSfPilotAsync()
    {
        if (browser.CoreWebView2 == null || !DashboardApp.IsInternalUrl(browser.Source?.AbsoluteUri ?? ""))
        { ShowSfPilotMessage(L.T("Abre tu dashboard e inicia sesion antes de vincular SFPilot.", "Open your dashboard and sign in before pairing SFPilot.")); return false; }
        var id = SfPilotRunnerId.GetOrCreate(sfpilotPaths);
        var nonce = SfPilotUi.NewNonce();
        var waiter = new TaskCompletionSource<SfPilotReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        sfpilotPairWaiter = waiter; sfpilotPairNonce = nonce;
        updateStatus.Text = L.T("Vinculando este PC con SFPilot...", "Pairing this PC with SFPilot...");
        SfPilotReply reply;
        try
        {
            await browser.CoreWebView2.ExecuteScriptAsync(SfPilotUi.BuildPairScript(nonce, id, SfPilotUi.SafeRunnerName(SfPilotRunnerId.RunnerName())));
            if (await Task.WhenAny(waiter.Task, Task.Delay(TimeSpan.FromSeconds(45))) != waiter.Task)
            {
                updateStatus.Text = "";
                ShowSfPilotMessage(L.T("DormeDor no ha contestado a tiempo. Vuelve a pulsar SFPilot.", "DormeDor did not answer in time. Press SFPilot again."));
                return false;
            }
            // The waiter task has already completed here, so this await only takes its result.
            reply = await waiter.Task;
        }
        finally { sfpilotPairWaiter = null; sfpilotPairNonce = null; }
        updateStatus.Text = "";
        // A 2xx reply alone is not enough; the returned key must also pass SfPilotKey.IsValid
        // before it is saved.
        if (reply.Code is >= 200 and < 300 && SfPilotKey.IsValid(reply.Key)) { SfPilotKey.Save(reply.Key!, sfpilotPaths.KeyFile); return true; }
        // A 403 clears the allowed flag, so the next refresh hides the buttons unless the PC is
        // paired or the runner is running.
        if (reply.Code == 403) sfpilotAllowed = false;
        ShowSfPilotMessage(SfPilotUi.PairFailure(reply.Code, reply.Error));
        // An expired session, seen as the no_session error or a 401, sends the view to the login
        // page after the message.
        if (reply.Error == "no_session" || reply.Code == 401)
            browser.CoreWebView2?.Navigate(DashboardApp.Origin + "/login");
        return false;
    }

    /// <summary>Comunica a DormeDor que la clave local se va a borrar; un fallo de red devuelve false.</summary>
    private async Task<bool> RevokeSfPilotKeyAsync(string key)
    {
        // The status text stays for the length of the revoke call and is cleared in finally
        // whether it succeeds or fails.
        updateStatus.Text = L.T("Dando de baja la clave de este PC en DormeDor...", "Revoking this PC's key at DormeDor...");
        try
        {
            // The store is disposed once RevokeKeyAsync finishes; network, timeout, I/O and
            // bad-data failures all count as not revoked.
            using var motorStore = new SfPilotMotorStore(sfpilotPaths);
            return await motorStore.RevokeKeyAsync(key, CancellationToken.None);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException)
        { return false; }
        finally { updateStatus.Text = ""; }
    }

    /// <summary>
    /// The supervisor calls run on the thread pool so the UI stays responsive while they block.
    /// </summary>
    private static async Task StartSfPilotAsync() => await Task.Run(SfPilotSupervisor.EnsureStarted);
    /// <summary>
    /// Waits up to 20 s; the bool result of StopAndWait is discarded here, while
    /// ChangeSfPilotTerminalAsync calls it directly because it needs that result.
    /// </summary>
    private static async Task StopSfPilotAsync() => await Task.Run(() => SfPilotSupervisor.StopAndWait(TimeSpan.FromSeconds(20), SfPilotSupervisor.MutexName, SfPilotSupervisor.StopEventName));

    /// <summary>
    /// Inverts the current autostart state, applies it through SfPilotAutostart, and only then
    /// records it in the settings, so a failing Set leaves the saved settings untouched.
    /// </summary>
    private void ToggleSfPilotAutostart()
    {
        try
        {
            var activado = !SafeAutostartEnabled();
            SfPilotAutostart.Set(activado, SfPilotSupervisor.LauncherExe());
            (SfPilotSettings.Read(sfpilotPaths) with { Autostart = activado }).Write(sfpilotPaths);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        { ShowSfPilotMessage(L.T("No se pudo cambiar el arranque con Windows: ", "Starting with Windows could not be changed: ") + ex.Message); }
    }

    /// <summary>
    /// Silently returns when another SFPilot action holds the busy flag; otherwise it takes the
    /// flag and releases it in finally.
    /// </summary>
    private async Task ChangeSfPilotTerminalAsync()
    {
        if (sfpilotBusy) return;
        sfpilotBusy = true;
        try
        {
            // A cancelled picker returns null and leaves both the settings and the runner
            // unchanged.
            var seleccionado = PickSfPilotTerminal(SfPilotSettings.Read(sfpilotPaths).TerminalPath);
            if (seleccionado == null) return;
            SaveSfPilotTerminal(seleccionado);
            // Sin un motor en ejecución solo se guarda la preferencia. Si estaba arrancado, Start resuelve la ruta nueva.
            if (await Task.Run(() => SfPilotSupervisor.StopAndWait(TimeSpan.FromSeconds(20), SfPilotSupervisor.MutexName, SfPilotSupervisor.StopEventName)) && SfPilotKey.Read(sfpilotPaths.KeyFile) != null)
                await StartSfPilotAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.ComponentModel.Win32Exception)
        { ShowSfPilotMessage(L.T("No se pudo cambiar el MT5 de SFPilot: ", "SFPilot's MT5 could not be changed: ") + ex.Message); }
        finally { sfpilotBusy = false; RefreshSfPilotStatus(); }
    }

    /// <summary>
    /// Asks first; Yes is required to go on. The runner is stopped before the key is revoked and
    /// deleted. The key file is deleted whether or not the server confirms the revocation, and only
    /// a failed revocation adds the warning. Exceptions are not caught here; finally still releases
    /// the busy flag and refreshes the status.
    /// </summary>
    private async Task UnpairSfPilotAsync()
    {
        if (sfpilotBusy) return;
        if (MessageBox.Show(this, L.T("SFPilot dejara de ejecutar tus scripts en este PC hasta que lo vuelvas a vincular. Seguir?", "SFPilot will stop running your scripts on this PC until you pair it again. Continue?"),
            "SFPilot", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        sfpilotBusy = true;
        try
        {
            await StopSfPilotAsync();
            var revocada = await SfPilotKey.RevokeBeforeForgetAsync(sfpilotPaths.KeyFile, RevokeSfPilotKeyAsync);
            SfPilotKey.Delete(sfpilotPaths.KeyFile);
            if (!revocada) ShowSfPilotMessage(L.T("Este PC queda desvinculado, pero DormeDor no ha confirmado la baja de su clave. Revocala en API keys de tu dashboard (la que se llama sfpilot:...).",
                "This PC is unpaired, but DormeDor did not confirm its key was revoked. Revoke it in API keys on your dashboard (the one named sfpilot:...)."));
        }
        finally { sfpilotBusy = false; RefreshSfPilotStatus(); }
    }

    /// <summary>
    /// An error replaces the whole summary. Otherwise each non-zero count adds one sentence and the
    /// sentences are joined with a blank line. For example, Updated 2 and Running 1 give "EA
    /// updated in 2 terminals." followed by "1 terminal is open: close MetaTrader 5 and press
    /// again."; all counts at zero give the not-found line.
    /// </summary>
    private static string DescribeEaUpdate(UpdateService.EaUpdateReport report)
    {
        if (report.Error != null) return report.Error;
        var lines = new List<string>();
        if (report.Updated > 0) lines.Add(L.T("Asesor actualizado en ", "EA updated in ") + report.Updated + L.T(report.Updated == 1 ? " terminal." : " terminales.", report.Updated == 1 ? " terminal." : " terminals."));
        if (report.AlreadyCurrent > 0) lines.Add(report.AlreadyCurrent + L.T(report.AlreadyCurrent == 1 ? " terminal ya tenia la ultima version." : " terminales ya tenian la ultima version.", report.AlreadyCurrent == 1 ? " terminal already had the latest version." : " terminals already had the latest version."));
        if (report.Running > 0) lines.Add(report.Running + L.T(report.Running == 1 ? " terminal esta abierto: cierra MetaTrader 5 y vuelve a pulsar." : " terminales estan abiertos: cierra MetaTrader 5 y vuelve a pulsar.", report.Running == 1 ? " terminal is open: close MetaTrader 5 and press again." : " terminals are open: close MetaTrader 5 and press again."));
        if (report.TooOld > 0) lines.Add(report.TooOld + L.T(report.TooOld == 1 ? " terminal es demasiado antiguo para este asesor: actualiza MetaTrader 5 y vuelve a pulsar." : " terminales son demasiado antiguos para este asesor: actualiza MetaTrader 5 y vuelve a pulsar.", report.TooOld == 1 ? " terminal is too old for this EA: update MetaTrader 5 and press again." : " terminals are too old for this EA: update MetaTrader 5 and press again."));
        if (report.NotInstalled > 0) lines.Add(report.NotInstalled + L.T(report.NotInstalled == 1 ? " terminal no lo instalo SFShuttle: usa Configurar MT5." : " terminales no los instalo SFShuttle: usa Configurar MT5.", report.NotInstalled == 1 ? " terminal was not installed by SFShuttle: use Configure MT5." : " terminals were not installed by SFShuttle: use Configure MT5."));
        if (lines.Count == 0) lines.Add(L.T("No se ha encontrado ningun MetaTrader 5 en este ordenador.", "No MetaTrader 5 was found on this computer."));
        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    /// <summary>
    /// Starts the current executable again with the given argument, falling back to DormeDor.exe in
    /// the app folder when ProcessPath is null; the Process handle is disposed at once and the call
    /// does not wait.
    /// </summary>
    private static void OpenLauncher(string argument)
    {
        var info = new ProcessStartInfo(Environment.ProcessPath ?? Path.Combine(DashboardApp.AppFolder, "DormeDor.exe"), argument)
        { UseShellExecute = false, WorkingDirectory = DashboardApp.AppFolder };
        Process.Start(info)?.Dispose();
    }

    /// <summary>
    /// Opens the setup window with the dashboard token read from the page's localStorage. Reentry
    /// is dropped, and an open window is only brought forward. With no token, it marks setup as
    /// requested and sends the view to /login; the navigation handlers call this method again
    /// afterwards.
    /// </summary>
    private async Task OpenSetupAsync(bool initialAccountsTab = false)
    {
        if (openingSetup) return;
        if (setupForm is { IsDisposed: false })
        {
            setupForm.Activate();
            return;
        }
        openingSetup = true;
        try
        {
            // The script yields null on any origin but the dashboard's. ExecuteScriptAsync returns
            // JSON, so "\"abc\"" deserializes to abc and "null" to null; whitespace-only tokens
            // are also treated as missing.
            var token = browser.CoreWebView2 is null || !DashboardApp.IsInternalUrl(browser.Source?.AbsoluteUri ?? "")
                ? null
                : JsonSerializer.Deserialize<string?>(await browser.CoreWebView2.ExecuteScriptAsync(
                    "location.origin === " + JsonSerializer.Serialize(DashboardApp.Origin)
                    + " ? localStorage.getItem('sf_token') : null"));
            if (string.IsNullOrWhiteSpace(token))
            {
                setupRequested = true;
                updateStatus.Text = L.T("Inicia sesion para cargar tu token y configurar MT5.", "Sign in to load your token and configure MT5.");
                browser.CoreWebView2?.Navigate(DashboardApp.Origin + "/login");
                return;
            }
            setupRequested = false;
            setupForm = new SetupForm(false, initialAccountsTab, token);
            setupForm.Show(this);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or COMException)
        {
            updateStatus.Text = L.T("No se pudo leer tu sesion. Recarga la app e inicia sesion.", "Your session could not be read. Reload the app and sign in.");
        }
        finally
        {
            openingSetup = false;
        }
    }

    /// <summary>
    /// Disposes any earlier session, subscribes to Completed, starts the new session and only then
    /// opens its login URL in the external browser. Completed may fire off the UI thread, so the
    /// handler marshals through BeginInvoke and skips it once the form is closing.
    /// </summary>
    private void BeginGoogleLogin()
    {
        shuttleAuth?.Dispose();
        shuttleAuth = new ShuttleAuthSession();
        shuttleAuth.Completed += credentials =>
        {
            if (!IsDisposed && !Disposing)
                BeginInvoke(async () => await AcceptShuttleLoginAsync(credentials));
        };
        shuttleAuth.Start();
        DashboardApp.OpenExternal(shuttleAuth.LoginUrl);
        updateStatus.Text = L.T("Completa Google en tu navegador; volveras aqui automaticamente.", "Complete Google in your browser; you will return here automatically.");
    }

    /// <summary>
    /// Writes the returned credentials and the current language into localStorage, but only if the
    /// page is on the dashboard origin. Each value passes through JsonSerializer.Serialize so it
    /// becomes a valid JavaScript string literal. It then reloads the dashboard so the page picks
    /// them up, and brings this window forward after the external browser.
    /// </summary>
    private async Task AcceptShuttleLoginAsync(ShuttleCredentials credentials)
    {
        if (browser.CoreWebView2 == null) return;
        // Solo se sustituye el token donde ya está localStorage: el login sigue creándose en el dashboard.
        var script = "if(location.origin===" + JsonSerializer.Serialize(DashboardApp.Origin)
            + "){localStorage.setItem('sf_token'," + JsonSerializer.Serialize(credentials.Token)
            + ");localStorage.setItem('sf_email'," + JsonSerializer.Serialize(credentials.Email)
            + ");localStorage.setItem('sf_plan'," + JsonSerializer.Serialize(credentials.Plan)
            + ");localStorage.setItem('sf_locale'," + JsonSerializer.Serialize(L.Language) + ");}";
        await browser.CoreWebView2.ExecuteScriptAsync(script);
        browser.CoreWebView2.Navigate(DashboardApp.Url);
        updateStatus.Text = L.T("Sesion de Google conectada.", "Google session connected.");
        Activate();
        BringToFront();
    }

    /// <summary>
    /// Shows the first eight characters of the hash, or all of a shorter one. No is the default
    /// button, so pressing Enter declines the read.
    /// </summary>
    private bool ConfirmSfPilotRead(long id, string sha256)
    {
        var prefix = sha256.Length > 8 ? sha256[..8] : sha256;
        return MessageBox.Show(this,
            L.T($"El panel quiere leer el script privado {id} (sha256 {prefix}).\n\nSi no lo has pedido tu, pulsa No.",
                $"The dashboard wants to read private script {id} (sha256 {prefix}).\n\nIf you did not ask for it, select No."),
            L.T("Scripts privados de SFPilot", "SFPilot private scripts"),
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    /// <summary>
    /// The order matters: install the runtime if it is missing, create the environment with its own
    /// user-data folder, create the core, and register the document-created scripts before the
    /// first Navigate so that they apply to it. Settings and handlers are set up next, then
    /// navigation, the onboarding timer and the update check start. Any failure leaves the message
    /// label showing the error, and the onboarding timer never starts.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            if (!DashboardApp.RuntimePresent())
                await DashboardApp.InstallAsync(new Progress<string>(s => message.Text = s));

            // The profile lives under LocalApplicationData, so cookies and localStorage persist
            // between runs.
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DormeDor", "Dashboard", "WebView2");
            var environment = await CoreWebView2Environment.CreateAsync(null, userData);
            await browser.EnsureCoreWebView2Async(environment);
            // Este nonce opaco enlaza la página y el instalador sin dar a JavaScript otro secreto del login.
            sfpilotLocalNonce = SfPilotLocal.NewNonce();
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "if(location.origin===" + JsonSerializer.Serialize(DashboardApp.Origin) + "){window.__sfLocalNonce=" + JsonSerializer.Serialize(sfpilotLocalNonce) + ";}");
            // A login token handed over at startup is planted by a document-created script whose
            // id is kept, so NavigationCompleted can later remove it.
            string? bootstrapToken = DashboardApp.ReadLoginToken();
            string? bootstrapScriptId = null;
            if (bootstrapToken != null)
            {
                // El documento de DormeDor guarda el token antes de evaluar su módulo.
                var script = "if(location.origin===" + JsonSerializer.Serialize(DashboardApp.Origin)
                    + "){localStorage.setItem('sf_token'," + JsonSerializer.Serialize(bootstrapToken)
                    + ");localStorage.setItem('sf_locale'," + JsonSerializer.Serialize(L.Language) + ");}";
                bootstrapScriptId = await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
            }
            // DevTools and host objects are off; web messages must stay on because every SFPilot
            // and setup reply arrives through them.
            browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            browser.CoreWebView2.Settings.AreHostObjectsAllowed = false;
            browser.CoreWebView2.Settings.IsWebMessageEnabled = true;
            // Ignores messages from non-internal sources. It then tries, in order: an SFPilot
            // reply; a local read request, but only from the SFPilot page, whose answer is posted
            // back; and last a setup_ack. A setup_ack whose session and nonce match drops the
            // outstanding confirmation, and a 2xx code also removes the pending setup. Other codes
            // leave the setup pending, so a later tick sends a new confirmation.
            browser.CoreWebView2.WebMessageReceived += (_, args) =>
            {
                if (!DashboardApp.IsInternalUrl(args.Source)) return;
                var reply = SfPilotUi.ParseReply(args.WebMessageAsJson);
                if (reply != null) { OnSfPilotReply(reply); return; }
                // Solo la página de SFPilot puede autorizar una lectura.
                if (DashboardApp.IsSfPilotPage(args.Source))
                {
                    var authorized = SfPilotLocal.Handle(args.WebMessageAsJson, sfpilotPaths, sfpilotLocalNonce, ConfirmSfPilotRead);
                    if (authorized != null) { browser.CoreWebView2.PostWebMessageAsJson(authorized); return; }
                }
                try
                {
                    using var document = JsonDocument.Parse(args.WebMessageAsJson);
                    var message = document.RootElement;
                    if (message.GetProperty("op").GetString() != "setup_ack") return;
                    var session = message.GetProperty("session").GetString() ?? "";
                    if (!pendingConfirmations.TryGetValue(session, out var confirmation) || message.GetProperty("nonce").GetString() != confirmation.Nonce) return;
                    pendingConfirmations.Remove(session);
                    var code = message.GetProperty("code").GetInt32();
                    if (code is >= 200 and < 300) DashboardApp.RemovePending(session);
                }
                catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or IOException) { }
            };
            // Every navigation away from internal addresses is cancelled; Google sign-in URLs
            // start the external flow and everything else opens in the system browser.
            browser.CoreWebView2.NavigationStarting += (_, args) =>
            {
                if (!DashboardApp.IsInternalUrl(args.Uri))
                {
                    args.Cancel = true;
                    if (DashboardApp.IsGoogleAuthUrl(args.Uri)) BeginGoogleLogin(); else DashboardApp.OpenExternal(args.Uri);
                }
            };
            // Also runs a throttled state check on every address change.
            browser.CoreWebView2.SourceChanged += async (_, _) =>
            {
                // DOMContentLoaded no es suficientemente estable entre versiones; el cambio de dirección sí.
                if (setupRequested && DashboardApp.IsInternalUrl(browser.Source?.AbsoluteUri ?? "") && browser.Source?.AbsolutePath != "/login")
                    await OpenSetupAsync();
                await CheckSfPilotStateAsync();
            };
            // Pop-ups never open: internal targets load in this view and the rest go to the Google
            // flow or the external browser.
            browser.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                if (DashboardApp.IsInternalUrl(args.Uri))
                    browser.CoreWebView2.Navigate(args.Uri);
                else if (DashboardApp.IsGoogleAuthUrl(args.Uri))
                    BeginGoogleLogin();
                else
                    DashboardApp.OpenExternal(args.Uri);
            };
            // Shows or hides the failure message. Once an internal page is confirmed to hold
            // sf_token, it removes the bootstrap script and forgets the stored login token. It
            // then retries a requested setup and forces a state check unless the last reply was
            // 200.
            browser.CoreWebView2.NavigationCompleted += async (_, args) =>
            {
                message.Visible = !args.IsSuccess;
                if (!args.IsSuccess) message.Text = L.T("No se pudo cargar el dashboard. Comprueba tu conexion y pulsa Recargar.", "The dashboard could not be loaded. Check your connection and select Reload.");
                // Si la página ya guardó su token, el script de arranque deja de hacer falta. Solo se retira
                // tras comprobarlo en una página interna del dashboard.
                if (args.IsSuccess && bootstrapToken != null && bootstrapScriptId != null
                    && DashboardApp.IsInternalUrl(browser.Source?.AbsoluteUri ?? "")
                    && await browser.CoreWebView2.ExecuteScriptAsync("Boolean(localStorage.getItem('sf_token'))") == "true")
                {
                    browser.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(bootstrapScriptId);
                    DashboardApp.ForgetLoginToken();
                    // These captured locals are shared with later completions, so clearing them
                    // keeps the removal from running twice.
                    bootstrapToken = null;
                    bootstrapScriptId = null;
                }
                if (args.IsSuccess && setupRequested && DashboardApp.IsInternalUrl(browser.Source?.AbsoluteUri ?? "") && browser.Source?.AbsolutePath != "/login")
                    await OpenSetupAsync();
                if (args.IsSuccess) await CheckSfPilotStateAsync(force: sfpilotLastCode != 200);
            };
            browser.CoreWebView2.ProcessFailed += (_, _) =>
            {
                message.Text = L.T("La ventana del dashboard necesita reiniciarse. Cierra y vuelve a abrir DormeDor.", "The dashboard window must restart. Close and reopen DormeDor.");
                message.Visible = true;
            };
            message.Visible = false;
            browser.CoreWebView2.Navigate(DashboardApp.Url);
            onboardingTimer.Start();
            // Runs without being awaited; CheckUpdatesAsync handles its own network, file and JSON
            // errors.
            _ = CheckUpdatesAsync();
        }
        catch (Exception ex)
        {
            message.Text = L.T("No se pudo abrir el dashboard: ", "The dashboard could not be opened: ") + ex.Message;
            message.Visible = true;
        }
    }

    /// <summary>
    /// Refreshes the EA files, applies published EA updates to closed terminals on the thread pool,
    /// and then stages an app update. The staged-update message wins over the EA count: with
    /// nothing staged and 3 terminals updated, the status reads "EA updated in 3 closed
    /// terminal(s)."
    /// </summary>
    private async Task CheckUpdatesAsync()
    {
        try
        {
            await EaService.RefreshAsync();
            var eaActualizados = await Task.Run(UpdateService.ApplyPublishedEaUpdates);
            if (await UpdateService.CheckAndStageAsync())
                updateStatus.Text = L.T("Actualizacion lista; se instalara al volver a abrir DormeDor.", "Update ready; it will install when DormeDor is opened again.");
            else if (eaActualizados > 0)
                updateStatus.Text = L.T("Asesor actualizado en ", "EA updated in ") + eaActualizados + L.T(" terminal(es) cerrados.", " closed terminal(s).");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// For each pending MT5 setup, checks whether the terminal reports the session connected and
    /// authorized, and if so asks the dashboard page to confirm the account. The acknowledgement
    /// comes back through WebMessageReceived. Any listed exception ends the whole pass for this
    /// tick, and the busy flag is released in finally.
    /// </summary>
    private async Task ConfirmSetupAsync()
    {
        if (onboardingBusy || browser.CoreWebView2 == null || !DashboardApp.IsInternalUrl(browser.Source?.AbsoluteUri ?? "")) return;
        onboardingBusy = true;
        try
        {
            // Pending entries created more than one day ago are skipped.
            foreach (var pending in DashboardApp.Pending().Where(p => p.CreatedUtc > DateTimeOffset.UtcNow.AddDays(-1)))
            {
                // Only 32 lowercase hex characters are accepted as a session id, and that id is
                // then built into a file path and a script.
                if (!System.Text.RegularExpressions.Regex.IsMatch(pending.Session, "^[a-f0-9]{32}$")) continue;
                // A confirmation sent 20 s ago is left alone; after 30 s a new nonce replaces the
                // old one, so an ack to the old nonce is then ignored.
                if (pendingConfirmations.TryGetValue(pending.Session, out var previous) && (DateTimeOffset.UtcNow - previous.StartedUtc).TotalSeconds < 30) continue;
                var path = Installer.Under(pending.DataFolder, "MQL5/Files/DormeDor/setup-" + pending.Session + ".json");
                if (!File.Exists(path)) continue;
                var json = File.ReadAllText(path);
                // The status text is compared with the connected-and-authorized prefix in the
                // current language, so Describe must produce its text in that same language.
                if (!SetupStatus.Describe(json, pending.Session, DateTimeOffset.UtcNow).StartsWith(L.T("Conectado y autorizado.", "Connected and authorized."), StringComparison.Ordinal))
                    continue;
                using var document = JsonDocument.Parse(json);
                // ToString gives the raw digits for a numeric account_login and the plain text for
                // a string, and the check below accepts only 1 to 20 digits.
                var account = document.RootElement.GetProperty("account_login").ToString();
                if (!System.Text.RegularExpressions.Regex.IsMatch(account, "^[0-9]{1,20}$"))
                    continue;
                var nonce = Guid.NewGuid().ToString("N");
                // The nonce is recorded before the script runs, so an ack that arrives during the
                // await can still match it.
                pendingConfirmations[pending.Session] = (nonce, DateTimeOffset.UtcNow);
                var confirm = DashboardApp.BuildSetupConfirmationScript(pending.Session, account, nonce);
                await browser.CoreWebView2.ExecuteScriptAsync(confirm);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException or COMException) { }
        finally { onboardingBusy = false; }
    }
}
