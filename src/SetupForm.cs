/*
 * Builds the setup window that installs an expert advisor into a chosen MetaTrader 5 terminal,
 * with a second tab listing broker accounts remembered from earlier installs. The constructor
 * fills the setup tab as a one-column table, row by row, wires each button to a handler, and on
 * first show loads the best advisor build and the detected terminals. A single install validates
 * the options and runs Installer.Install off the UI thread. It then keeps the receipt, the
 * terminal and the time in fields, creates shortcuts, launches MT5 and starts a two-second timer
 * that polls a status file the advisor writes. The reopen button, the selection handler and the
 * timer all read those three fields, so they only matter after a successful single install.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace PelraRix;

internal sealed class SetupForm : Form
{
    /// <summary>
    /// Holds Terminal objects, not strings. The selected item is the target of a single install,
    /// and changing it re-evaluates whether the reopen button applies.
    /// </summary>
    private readonly ComboBox terminals = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly TextBox token = new() { UseSystemPasswordChar = true, Dock = DockStyle.Fill, PlaceholderText = L.T("Token del asesor en tu panel DormeDor", "EA token from your DormeDor dashboard") };
    private readonly TextBox symbol = new() { Text = "EURUSD", Width = 145 };
    private readonly TextBox brokerLogin = new() { Width = 145, PlaceholderText = "MT5 login" };
    /// <summary>
    /// The password only ever goes into BrokerCredentials for one install. Neither AccountHistory
    /// nor the accounts tab receives it.
    /// </summary>
    private readonly TextBox brokerPassword = new() { Width = 180, UseSystemPasswordChar = true, PlaceholderText = L.T("Contrasena del broker", "Broker password") };
    private readonly TextBox brokerServer = new() { Width = 220, PlaceholderText = L.T("Servidor exacto", "Exact server") };
    private readonly ComboBox period = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
    private readonly CheckBox consent = new Theme.DarkCheck { Text = L.T("Permitir que DormeDor opere en este MetaTrader 5", "Allow DormeDor to trade in this MetaTrader 5"), AutoSize = true };
    private readonly CheckBox windowsStart = new Theme.DarkCheck { Text = L.T("Abrir este MT5 al iniciar sesion en Windows", "Open this MT5 when I sign in to Windows"), AutoSize = true };
    private readonly CheckBox dashboardApp = new Theme.DarkCheck { Text = L.T("Instalar la app del dashboard con acceso directo en Inicio y escritorio", "Install the dashboard app with Start menu and desktop shortcuts"), AutoSize = true, Checked = true };
    private readonly Button install = new() { Text = L.T("Instalar y abrir el MT5 seleccionado", "Install and open selected MT5"), AutoSize = true, Padding = new Padding(12, 5, 12, 5) };
    private readonly Button reopen = new() { Text = L.T("Abrir MT5 con DormeDor", "Open MT5 with DormeDor"), AutoSize = true, Enabled = false };
    private readonly Button installAll = new() { Text = L.T("Instalar en todos sin abrir MT5", "Install in all without opening MT5"), AutoSize = true };
    private readonly Label status = new() { Text = L.T("Selecciona el terminal que quieres conectar.", "Select the terminal you want to connect."), AutoSize = true, MaximumSize = new Size(720, 0), Padding = new Padding(0, 8, 0, 8) };
    private readonly Label version = new() { AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0) };
    /// <summary>
    /// Calls CheckStatus every 2000 ms. It is started only by a single install and stopped on a
    /// confirmed connection or after 10 minutes. It is disposed when the form closes.
    /// </summary>
    private readonly System.Windows.Forms.Timer statusTimer = new() { Interval = 2000 };
    private readonly TabControl tabs = new() { Dock = DockStyle.Fill };
    private readonly ListBox savedAccounts = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Set only by the last successful single install, never by the bulk install. While it is null,
    /// LaunchInstalled and CheckStatus return at once and reopen stays disabled.
    /// </summary>
    private InstallReceipt? receipt;
    private Terminal? installedTerminal;
    /// <summary>
    /// UTC start of the 10-minute window in which CheckStatus waits for the advisor's handshake.
    /// </summary>
    private DateTimeOffset installedAt;

    /// <summary>
    /// With preview true no Shown handler is attached, so terminal discovery and the advisor lookup
    /// never run and RenderPreview can fill the controls itself. initialAccountsTab opens on the
    /// second tab, and initialToken prefills the token box and changes the dashboard link text.
    /// </summary>
    internal SetupForm(bool preview = false, bool initialAccountsTab = false, string? initialToken = null)
    {
        Text = UpdateService.TituloVentana;
        if (initialToken != null) token.Text = initialToken;
        Font = new Font("Segoe UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(820, 800);
        MinimumSize = new Size(780, 720);
        // If the resource is missing, the form keeps its default icon.
        using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.ico"))
            if (icon != null) Icon = new Icon(icon);
        var setup = new TabPage(L.T("Instalacion", "Setup"));
        var accounts = new TabPage(L.T("Cuentas MT5", "MT5 accounts"));
        tabs.TabPages.AddRange([setup, accounts]);
        // Index 1 is the accounts page, the second tab added just above.
        if (initialAccountsTab) tabs.SelectedIndex = 1;
        Controls.Add(tabs);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26), ColumnCount = 1, AutoScroll = true };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        setup.Controls.Add(layout);
        // Each call appends one auto-sized row and places the control in it, so rows appear in the
        // order Add is called. RowCount - 1 is the row just created.
        void Add(Control control)
        {
            layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Margin = new Padding(0, 4, 0, 4);
            layout.Controls.Add(control, 0, layout.RowCount - 1);
        }
        // The accounts tab has its own layout, so building it here does not affect the row order
        // of the setup tab.
        BuildAccountsPage(accounts);
        var language = new Button { Text = L.Es ? "Castellano" : "English", AutoSize = true, Width = 132 };
        Theme.Tips.SetToolTip(language, L.T("Cambia el idioma. El instalador se reinicia para aplicarlo y lo recuerda la proxima vez.", "Switch the language. Setup restarts to apply it and remembers it next time."));
        // Picking the language already in use does nothing. Any other choice is stored and the
        // application restarts, because every caption was resolved through L.T once, during
        // construction.
        var languageMenu = Theme.LanguageMenu(codigo =>
        {
            if (codigo == L.Language) return;
            L.Select(codigo);
            MessageBox.Show(L.T("El instalador se reiniciara para aplicar el idioma.", "Setup will restart to apply the language."), "DormeDor");
            Application.Restart();
        });
        // Point(0, Height) is the button's bottom-left corner, so the menu drops down directly
        // under it.
        language.Click += (_, _) => languageMenu.Show(language, new Point(0, language.Height));
        var header = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 3, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 12) };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // GDI+ reads a bitmap's stream again when it paints, so the resource stream stays open for
        // as long as the logo is shown.
        var logo = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png");
        // The logo takes column 0, the title block column 1 (the 100% column, which absorbs extra
        // width) and the language button column 2, anchored right.
        if (logo != null) header.Controls.Add(new PictureBox
        {
            Image = new Bitmap(logo),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(48, 48),
            Margin = new Padding(0, 2, 14, 0)
        }, 0, 0);
        var titleBlock = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, BackColor = Color.Transparent, Margin = new Padding(0) };
        titleBlock.Controls.Add(new Label { Text = "SFShuttle", Font = Theme.Title(20), ForeColor = Theme.Ink, AutoSize = true, Margin = new Padding(0, 0, 0, 2) });
        var whatsNew = Theme.Info(L.T("Ver las novedades del asesor experto.", "See the Expert Advisor release notes."));
        whatsNew.Cursor = Cursors.Hand;
        whatsNew.Margin = new Padding(9, 1, 0, 0);
        whatsNew.Click += (_, _) => EaChangelog.Show(this);
        var versionRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.Transparent, Margin = new Padding(0) };
        versionRow.Controls.Add(version);
        versionRow.Controls.Add(whatsNew);
        titleBlock.Controls.Add(versionRow);
        header.Controls.Add(titleBlock, 1, 0);
        language.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        header.Controls.Add(language, 2, 0);
        Add(header);
        Add(Step(L.T("1. Tu terminal", "1. Your terminal"), L.T("Aqui salen los MetaTrader 5 instalados en este ordenador. Si operas con varios brokers veras uno por cada uno: elige el que vas a usar con DormeDor. Si el tuyo no aparece, abrelo una vez y pulsa Volver a detectar.", "These are the MetaTrader 5 installations found on this computer. If you trade with several brokers you will see one per broker: pick the one you will use with DormeDor. If yours is missing, open it once and press Detect again.")));
        Add(terminals);
        // This also fires when RefreshTerminals or BrowseTerminal set the selection in code, so
        // reopen is re-checked after every reload.
        terminals.SelectedIndexChanged += (_, _) => SyncSelectedTerminal();
        // Routes the click through Guard, so an exception from the action shows up in the status
        // label instead of leaving the handler.
        Button Make(string label, Action action) { var button = new Button { Text = label, AutoSize = true }; button.Click += (_, _) => Guard(action); return button; }
        var actions = Flow(); actions.Controls.Add(Make(L.T("Volver a detectar", "Detect again"), RefreshTerminals));
        actions.Controls.Add(Make(L.T("Buscar otro MT5...", "Find another MT5..."), BrowseTerminal));
        var installMt5 = new Button { Text = L.T("Instalar MetaTrader 5", "Install MetaTrader 5"), AutoSize = true };
        // Not wrapped by Make, because InstallMt5Async is asynchronous, reports its own errors and
        // disables its own button while it runs.
        installMt5.Click += async (_, _) => await InstallMt5Async(installMt5);
        actions.Controls.Add(installMt5);
        actions.Controls.Add(Make(L.T("Usar el MT5 de mi broker...", "Use my broker's MT5..."), () => OpenUrl("https://www.metatrader5.com/en/download")));
        Add(actions);
        Add(Step(L.T("2. Tu token DormeDor", "2. Your DormeDor token"), L.T("Es la llave que une este MetaTrader con tu cuenta de DormeDor. La copias en el dashboard, pagina Setup. Es personal: no la compartas con nadie.", "This is the key that links this MetaTrader to your DormeDor account. Copy it from the dashboard, page Setup. It is personal: never share it.")));
        Add(token);
        var openDashboard = new LinkLabel { Text = L.T("Abrir mi panel para copiar el token", "Open my dashboard to copy the token"), AutoSize = true };
        openDashboard.Text = initialToken != null ? L.T("Token cargado de tu cuenta. Volver a la app", "Token loaded from your account. Return to the app") : L.T("Iniciar sesion en SFShuttle para configurar MT5", "Sign in to SFShuttle to configure MT5");
        openDashboard.LinkClicked += (_, _) =>
        {
            // When opened from the app, return to it instead of stacking another dashboard window.
            if (Owner is DashboardForm dashboard)
            {
                dashboard.Activate();
                Close();
            }
            else new DashboardForm().Show();
        };
        Add(openDashboard);
        var symbols = Flow(); symbols.Controls.Add(new Label { Text = L.T("Simbolo del broker", "Broker symbol"), AutoSize = true, Margin = new Padding(0, 7, 8, 0) }); symbols.Controls.Add(symbol);
        symbols.Controls.Add(new Label { Text = L.T("Periodo", "Timeframe"), AutoSize = true, Margin = new Padding(16, 7, 8, 0) });
        // H1 is preselected, and period.Text is what InstallOptions receives as the timeframe.
        period.Items.AddRange(["M1", "M5", "M15", "M30", "H1", "H4", "D1"]); period.SelectedItem = "H1";
        symbols.Controls.Add(period);
        symbols.Controls.Add(Theme.Info(L.T("Es solo el grafico donde se engancha el asesor. Da igual cual elijas: desde ese unico grafico opera CUALQUIER simbolo que le mandes por alerta. Escribe el nombre tal cual lo ves en tu MT5, por ejemplo EURUSD, EURUSD.a o BTCUSD.", "This is only the chart the EA attaches to. It does not matter which one you pick: from that single chart it trades ANY symbol you send by alert. Type the name exactly as shown in your MT5, for example EURUSD, EURUSD.a or BTCUSD.")));
        Add(symbols);
        Add(new Label { Text = L.T("Usa el nombre exacto que ves en MT5, por ejemplo EURUSD, EURUSD.a o BTCUSD.", "Use the exact name shown in MT5, for example EURUSD, EURUSD.a or BTCUSD."), AutoSize = true, ForeColor = SystemColors.GrayText });
        Add(Step(L.T("3. Inicio de sesion del broker (opcional)", "3. Broker sign-in (optional)"), L.T("Opcional. Si rellenas los tres campos, MT5 entra solo en tu cuenta cada vez que se abre. La contrasena se borra del fichero de arranque en cuanto MT5 ha abierto: no se guarda en ningun sitio.", "Optional. Fill the three fields and MT5 will sign into your account on its own every time it opens. The password is removed from the startup file as soon as MT5 has opened: it is not stored anywhere.")));
        var broker = Flow(); broker.Controls.Add(brokerLogin); broker.Controls.Add(brokerPassword); broker.Controls.Add(brokerServer); Add(broker);
        Add(new Label { Text = L.T("Completa los tres campos para que MT5 inicie la cuenta automaticamente. La contrasena se elimina del archivo de arranque despues de abrir MT5.", "Complete all three fields to sign the account into MT5 automatically. The password is removed from the startup file after MT5 opens."), AutoSize = true, MaximumSize = new Size(720, 0), ForeColor = SystemColors.GrayText });
        Add(consent);
        Add(windowsStart);
        Add(dashboardApp);
        var dashboardOnly = new Button { Text = L.T("Instalar solo la app del dashboard", "Install only the dashboard app"), AutoSize = true };
        // The button stays disabled until the install ends, which prevents a second parallel
        // install. The Progress<string> is created on the UI thread, so its callbacks run there
        // and may set status.Text directly.
        dashboardOnly.Click += async (_, _) =>
        {
            dashboardOnly.Enabled = false;
            try
            {
                var app = await DashboardApp.InstallAsync(new Progress<string>(s => status.Text = s));
                status.Text = L.T("App instalada. Abrela desde Inicio o el escritorio y anclala a la barra de tareas con clic derecho.", "App installed. Open it from Start or the desktop and right-click it to pin it to the taskbar.");
                // Hand the session over to the installed application.
                if (Owner is DashboardForm dashboard) dashboard.Activate(); else Process.Start(new ProcessStartInfo(app, "--dashboard") { UseShellExecute = false })?.Dispose();
            }
            catch (Exception e) { status.Text = e.Message; }
            finally { dashboardOnly.Enabled = true; }
        };
        Add(dashboardOnly);
        var installActions = Flow(); installActions.Controls.Add(install); installActions.Controls.Add(reopen); installActions.Controls.Add(installAll);
        // Single install; the reopen and bulk buttons are wired next to it and share the same
        // status label.
        install.Click += async (_, _) => await InstallAsync();
        installAll.Click += async (_, _) => await InstallAllAsync();
        reopen.Click += (_, _) => Guard(LaunchInstalled);
        Add(installActions);
        Add(Step(L.T("4. Autoriza la conexion en MT5", "4. Authorize the connection in MT5"), L.T("MT5 bloquea las conexiones a internet de los asesores salvo que autorices la direccion a mano. El asesor tambien funciona por el canal push sin esto, pero conviene anadirla. Y el boton Algo Trading de MT5 tiene que estar encendido.", "MT5 blocks expert advisors from reaching the internet unless you allow the address by hand. The EA also works over the push channel without it, but it is worth adding. The Algo Trading button in MT5 must be on as well.")));
        Add(new Label { Text = L.T("En MT5: Herramientas > Opciones > Asesores Expertos. Activa Permitir WebRequest y anade esta URL. Si esta desactivado, activa tambien Algo Trading.", "In MT5: Tools > Options > Expert Advisors. Enable WebRequest and add this URL. Also enable Algo Trading if it is off."), AutoSize = true, MaximumSize = new Size(720, 0) });
        var row = Flow(); row.Controls.Add(new TextBox { Text = Installer.ServiceUrl, ReadOnly = true, Width = 360 }); row.Controls.Add(Make(L.T("Copiar URL", "Copy URL"), () => System.Windows.Forms.Clipboard.SetText(Installer.ServiceUrl))); Add(row);
        Add(status); Add(new Label { Text = L.T("Las cuentas y perfiles del broker se conservan. El asesor necesita que el ordenador y MT5 permanezcan encendidos.", "Broker accounts and profiles are preserved. The computer and MT5 must remain running for the EA to work."), AutoSize = true, MaximumSize = new Size(720, 0), ForeColor = SystemColors.GrayText });
        statusTimer.Tick += (_, _) => CheckStatus();
        // Running on Shown lets the window appear before the advisor lookup and terminal discovery
        // run. A failure in either ends in the status label through Guard.
        if (!preview) Shown += (_, _) => Guard(() => {
            // A manifest whose channel is exactly "candidate" is labelled as a release candidate.
            // Any other channel value, including an empty one, is labelled as the published
            // version.
            var artifact = EaService.Best(); version.Text = $"EA {artifact.Manifest.EaVersion} | {(artifact.Manifest.Channel == "candidate" ? L.T("Version candidata para validar", "Release candidate") : L.T("Version publicada", "Published version"))}";
            RefreshTerminals();
        });
        // The timer may still be running when the window closes, so it is disposed here rather
        // than by a stop in CheckStatus.
        FormClosed += (_, _) => statusTimer.Dispose();
        Theme.Apply(this);
        Theme.DropdownLook(language);
        Theme.Primary(install);
    }

    /// <summary>
    /// One section heading: a bold title followed by Theme.Info with the help text. Wrapping is
    /// off, so both stay on one line.
    /// </summary>
    private static FlowLayoutPanel Step(string titulo, string ayuda) => new()
    {
        AutoSize = true,
        WrapContents = false,
        Margin = new Padding(0),
        BackColor = Color.Transparent,
        Controls = { Label(titulo), Theme.Info(ayuda) }
    };

    /// <summary>
    /// Inside this class, Label(...) calls this method. The 9-pixel top padding sets the title's
    /// vertical position in a section row.
    /// </summary>
    private static Label Label(string text) => new() { Text = text, AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold), Padding = new Padding(0, 9, 0, 0) };

    /// <summary>
    /// Captures the form to a PNG without the user seeing it. It adds one example terminal and a
    /// sample token, shows the form fully transparent and outside the taskbar, and lets pending
    /// messages and layout run so every control has a size. It then draws the whole form to a
    /// bitmap and hides it again. It needs a form built with preview true, or the Shown handler
    /// would clear the example through RefreshTerminals.
    /// </summary>
    internal void RenderPreview(string path, Terminal example)
    {
        terminals.Items.Add(example);
        terminals.SelectedIndex = 0;
        version.Text = $"EA 4.11 | {L.T("Version publicada", "Published version")}";
        token.Text = "demo_token_not_a_credential";
        ShowInTaskbar = false;
        Opacity = 0;
        Show();
        // Processes the messages queued by Show so the controls are created and laid out before
        // DrawToBitmap copies them.
        Application.DoEvents();
        PerformLayout();
        using var bitmap = new Bitmap(Width, Height);
        DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
        bitmap.Save(path, ImageFormat.Png);
        Hide();
    }

    private static FlowLayoutPanel Flow() => new() { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };

    /// <summary>
    /// Reloads the list from TerminalDiscovery and keeps the user's choice when the same data
    /// folder is still found. Otherwise it falls back to the first terminal, or shows the "open MT5
    /// once" hint when none are found.
    /// </summary>
    private void RefreshTerminals()
    {
        var selected = (terminals.SelectedItem as Terminal)?.DataFolder;
        terminals.Items.Clear();
        foreach (var terminal in TerminalDiscovery.Find()) terminals.Items.Add(terminal);
        if (terminals.Items.Count > 0)
        {
            // Example: with folder B selected and discovery returning A, B, C, B is selected
            // again. If B has disappeared, A is selected. The match here uses ==, so it is exact.
            terminals.SelectedItem = terminals.Items.Cast<Terminal>().FirstOrDefault(t => t.DataFolder == selected) ?? terminals.Items[0];
            status.Text = L.T("Selecciona tu terminal. Cierra solo ese MT5 antes de instalar.", "Select your terminal. Close only that MT5 before installing.");
        }
        else status.Text = L.T("Abre MT5 una vez y pulsa Volver a detectar, o selecciona su terminal64.exe.", "Open MT5 once and select Detect again, or choose its terminal64.exe.");
    }

    /// <summary>
    /// Lets the user point at a terminal64.exe that discovery missed. A data folder already in the
    /// list, compared ignoring case, is selected instead of added twice. Cancelling the dialog
    /// changes nothing, and errors reach the status label through Guard.
    /// </summary>
    private void BrowseTerminal()
    {
        using var dialog = new OpenFileDialog { Title = L.T("Selecciona tu MetaTrader 5", "Select your MetaTrader 5"), Filter = "MetaTrader 5 (terminal64.exe)|terminal64.exe", CheckFileExists = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var terminal = TerminalDiscovery.FromSelectedExe(dialog.FileName);
        var existing = terminals.Items.Cast<Terminal>().FirstOrDefault(t => t.DataFolder.Equals(terminal.DataFolder, StringComparison.OrdinalIgnoreCase));
        if (existing is null) terminals.Items.Add(terminal);
        terminals.SelectedItem = existing ?? terminal;
    }

    private async Task InstallAsync()
    {
        install.Enabled = false;
        try
        {
            // Without a selection, this throw lands in the catch below, so the message simply
            // appears in the status label.
            var terminal = terminals.SelectedItem as Terminal ?? throw new InvalidOperationException(L.T("Selecciona un terminal MT5.", "Select an MT5 terminal."));
            BrokerCredentials? broker = null;
            // Any non-blank field creates credentials, even if the other two are empty. Only a
            // complete set, checked through Complete, is added to the saved accounts afterwards.
            if (!string.IsNullOrWhiteSpace(brokerLogin.Text) || !string.IsNullOrWhiteSpace(brokerPassword.Text) || !string.IsNullOrWhiteSpace(brokerServer.Text))
                broker = new BrokerCredentials(brokerLogin.Text.Trim(), brokerPassword.Text, brokerServer.Text.Trim());
            // Every install gets a new session id in the "N" format: 32 hex digits with no dashes.
            // CheckStatus looks for the status file named after receipt.Session, so ids never
            // repeat between installs.
            var options = new InstallOptions(token.Text.Trim(), symbol.Text.Trim(), period.Text, consent.Checked, Guid.NewGuid().ToString("N"), broker);
            // Validation runs before any file is touched, so invalid input stops here and its
            // message reaches the status label.
            options.Validate();
            var artifact = EaService.Best();
            status.Text = L.T("Instalando el asesor y guardando una copia de seguridad...", "Installing the EA and creating a backup...");
            // Installer.Install runs on a pool thread so the window stays responsive. The
            // assignment to receipt happens back on the UI thread after the await.
            receipt = await Task.Run(() => Installer.Install(terminal, artifact, options));
            // Also add it to the saved accounts without keeping the password.
            if (options.Broker?.Complete == true)
            {
                AccountHistory.Remember(options.Broker.Login, options.Broker.Server, terminal.Name);
                RefreshSavedAccounts();
            }
            // These fields enable reopen, SyncSelectedTerminal and CheckStatus. installedAt starts
            // the 10-minute clock before the reminder dialog opens, so time spent in the dialog
            // counts against the window.
            installedTerminal = terminal;
            installedAt = DateTimeOffset.UtcNow;
            // A failed confirmation email must never spoil a successful setup.
            var registered = true;
            try { DashboardApp.RememberSetup(receipt); } catch (IOException) { registered = false; }
            // The desktop shortcut is always created. The Startup folder copy, which opens MT5 at
            // Windows sign-in, exists only when that box is checked.
            CreateShortcut(terminal, receipt, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            if (windowsStart.Checked) CreateShortcut(terminal, receipt, Environment.GetFolderPath(Environment.SpecialFolder.Startup));
            reopen.Enabled = true;
            // MT5 starts first, so it can load while the modal reminder is open. The polling timer
            // starts only after that dialog is dismissed.
            LaunchInstalled();
            ShowPermissionReminder();
            statusTimer.Start();
            status.Text = L.T("EA adjuntado. Falta autorizar la URL copiada en MT5; comprobaremos la conexion automaticamente.", "EA attached. Authorize the copied URL in MT5; we will verify the connection automatically.");
            // Appended rather than replacing the text, so the user still sees the main success
            // message.
            if (!registered) status.Text += L.T(" El email de confirmacion no pudo quedar programado en este equipo.", " The confirmation email could not be scheduled on this computer.");
            // A failure here is reported after the advisor is already installed, and it undoes
            // nothing.
            if (dashboardApp.Checked)
            {
                try
                {
                    DashboardApp.RememberLoginToken(options.Token);
                    var app = await DashboardApp.InstallAsync(new Progress<string>(s => status.Text = s));
                    // When this form was opened from the dashboard window, that window is brought
                    // forward. Otherwise the installed app is started directly, without the shell,
                    // with --dashboard. Dispose only frees the process handle.
                    if (Owner is DashboardForm dashboard) dashboard.Activate(); else Process.Start(new ProcessStartInfo(app, "--dashboard") { UseShellExecute = false })?.Dispose();
                }
                catch (Exception e) { status.Text = L.T("El asesor esta instalado. La app del dashboard queda pendiente: ", "The EA is installed. The dashboard app is still pending: ") + e.Message; }
            }
        }
        catch (Exception e) { status.Text = e.Message; }
        finally { install.Enabled = true; }
    }

    /// <summary>
    /// After the MetaTrader 5 installer finishes, polls discovery up to 30 times, 2 seconds apart.
    /// That is a wait of at most about 60 seconds, ending as soon as one terminal is found, and the
    /// final message depends on whether any was found.
    /// </summary>
    private async Task InstallMt5Async(Button button)
    {
        button.Enabled = false;
        try
        {
            // The token passed is default, so a cancellation can only come from inside
            // Mt5Bootstrap, for example from its own installer being cancelled.
            await Mt5Bootstrap.InstallAsync(new Progress<string>(s => status.Text = s), default);
            for (var attempt = 0; attempt < 30 && TerminalDiscovery.Find().Count == 0; attempt++)
            {
                status.Text = L.T("Esperando a que MetaTrader 5 termine de preparar su carpeta...", "Waiting for MetaTrader 5 to finish preparing its folder...");
                await Task.Delay(2000);
            }
            RefreshTerminals();
            status.Text = terminals.Items.Count == 0
                ? L.T("MT5 esta instalado. Abrelo una vez, inicia sesion con tu broker y pulsa Volver a detectar.", "MT5 is installed. Open it once, sign in to your broker and select Detect again.")
                : L.T("MT5 esta instalado. Inicia sesion con tu broker, cierra ese terminal y continua aqui.", "MT5 is installed. Sign in to your broker, close that terminal and continue here.");
        }
        catch (OperationCanceledException) { status.Text = L.T("La instalacion de MetaTrader 5 se cancelo.", "MetaTrader 5 installation was cancelled."); }
        catch (Exception e) { status.Text = e.Message; }
        finally { button.Enabled = true; }
    }

    /// <summary>
    /// Does nothing before a single install. When the installed terminal is already running, it
    /// starts no second copy and only asks the user to close it and use this button. Otherwise it
    /// starts MT5 from the install's launch info and then begins removing the broker password from
    /// the startup file.
    /// </summary>
    private void LaunchInstalled()
    {
        if (receipt is null || installedTerminal is null) return;
        if (Installer.IsRunning(installedTerminal))
        {
            status.Text = L.T("MT5 ya esta abierto. Si no aparece el asesor, cierra ese terminal y vuelve a abrirlo con este boton.", "MT5 is already open. If the EA does not appear, close that terminal and reopen it with this button.");
            return;
        }
        Process.Start(Installer.LaunchInfo(installedTerminal, receipt))?.Dispose();
        Installer.ForgetBrokerPasswordAsync(receipt);
    }

    /// <summary>
    /// Installs in every detected terminal without opening any of them and without broker
    /// credentials. Running terminals are skipped. Each terminal gets its own session id, and a
    /// failure is recorded per terminal so the loop goes on. It never sets receipt or
    /// installedTerminal, and never starts the status timer.
    /// </summary>
    private async Task InstallAllAsync()
    {
        installAll.Enabled = false;
        try
        {
            // This local list from discovery hides the combo box field of the same name inside
            // this method.
            var terminals = TerminalDiscovery.Find();
            if (terminals.Count == 0) throw new InvalidOperationException(L.T("No se ha detectado ningun terminal MT5.", "No MT5 terminal was detected."));
            // Broker credentials are intentionally left out of this command: one password cannot apply to every broker account.
            var baseOptions = new InstallOptions(token.Text.Trim(), symbol.Text.Trim(), period.Text, consent.Checked, Guid.NewGuid().ToString("N"));
            baseOptions.Validate();
            var artifact = EaService.Best();
            var installed = 0; var skipped = 0; var failed = new List<string>();
            foreach (var terminal in terminals)
            {
                // Never overwrite the EA the end user may currently be trading with on a running terminal.
                if (Installer.IsRunning(terminal)) { skipped++; continue; }
                try
                {
                    // The record copy changes only Session, so each terminal writes its own status
                    // file name while sharing token, symbol, period and consent.
                    var options = baseOptions with { Session = Guid.NewGuid().ToString("N") };
                    var setup = await Task.Run(() => Installer.Install(terminal, artifact, options));
                    // As in the single install, a pending setup that cannot be recorded does not fail a finished install.
                    try { DashboardApp.RememberSetup(setup); } catch (IOException) { }
                    CreateShortcut(terminal, setup, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                    if (windowsStart.Checked) CreateShortcut(terminal, setup, Environment.GetFolderPath(Environment.SpecialFolder.Startup));
                    installed++;
                }
                catch (Exception e) { failed.Add($"{terminal.Name}: {e.Message}"); }
            }
            // Example: three terminals found, one running and one that throws gives "Installed in
            // 1 terminal(s)... Skipped because they were running: 1.", followed by "Errors:
            // <name>: <message>".
            status.Text = string.Format(L.T("Instalado en {0} terminal(es) sin abrirlos. Omitidos por estar abiertos: {1}.", "Installed in {0} terminal(s) without opening them. Skipped because they were running: {1}."), installed, skipped);
            if (failed.Count > 0) status.Text += " " + L.T("Errores: ", "Errors: ") + string.Join(" | ", failed);
            // The dashboard app is installed only when at least one terminal succeeded. Any
            // exception here ends in the outer catch and replaces the summary.
            if (dashboardApp.Checked && installed > 0)
            {
                DashboardApp.RememberLoginToken(baseOptions.Token);
                await DashboardApp.InstallAsync(new Progress<string>(s => status.Text = s));
            }
        }
        catch (Exception e) { status.Text = e.Message; }
        finally { installAll.Enabled = true; }
    }
    /// <summary>
    /// Enables reopen only when the selection is the terminal last installed, matched on both data
    /// folder and exe path ignoring case, and a receipt exists. The "different terminal" hint
    /// appears only after an install, so before the first one the status text is left alone.
    /// </summary>
    private void SyncSelectedTerminal()
    {
        var selected = terminals.SelectedItem as Terminal;
        var sameAsInstalled = selected is not null && installedTerminal is not null && selected.DataFolder.Equals(installedTerminal.DataFolder, StringComparison.OrdinalIgnoreCase) && selected.ExePath.Equals(installedTerminal.ExePath, StringComparison.OrdinalIgnoreCase);
        reopen.Enabled = sameAsInstalled && receipt is not null;
        if (!sameAsInstalled && installedTerminal is not null) status.Text = L.T("Has cambiado de terminal. Pulsa Instalar y abrir el MT5 seleccionado para configurar este terminal.", "You selected a different terminal. Select Install and open selected MT5 to configure it.");
    }

    /// <summary>
    /// Copies the service URL again and blocks on a modal dialog until the user confirms the
    /// WebRequest steps.
    /// </summary>
    private void ShowPermissionReminder()
    {
        // The clipboard can be held by another process, which raises ExternalException. The dialog
        // below still shows regardless.
        try { System.Windows.Forms.Clipboard.SetText(Installer.ServiceUrl); } catch (ExternalException) { /* The user can still copy the visible URL manually. */ }
        // Show a prominent modal so the user cannot miss the WebRequest permission MT5 requires.
        MessageBox.Show(this,
            L.T("El EA ya esta adjuntado al grafico. Ahora, dentro de MT5:\r\n\r\n1. Herramientas > Opciones > Asesores Expertos.\r\n2. Activa Permitir WebRequest.\r\n3. Anade la URL que hemos copiado: https://api.dormedor-ai.com\r\n4. Comprueba que Trading algoritmico esta activado.\r\n\r\nMT5 puede reiniciarse una vez si necesita actualizarse.",
              "The EA is attached to the chart. Now, inside MT5:\r\n\r\n1. Tools > Options > Expert Advisors.\r\n2. Enable WebRequest.\r\n3. Add the URL we copied: https://api.dormedor-ai.com\r\n4. Make sure Algo Trading is enabled.\r\n\r\nMT5 may restart once if it needs an update."),
            L.T("Completa la autorizacion en MT5", "Complete authorization in MT5"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Runs on each timer tick. Past 10 minutes since installedAt it stops polling and shows the
    /// unconfirmed message: at 10.03 minutes it stops, at exactly 10.0 it polls once more because
    /// the test is a strict &gt;. At two-second ticks that allows roughly 300 checks.
    /// </summary>
    private void CheckStatus()
    {
        if (receipt is null || installedTerminal is null) return;
        const int handshakeTimeoutMinutes = 10;
        var elapsed = DateTimeOffset.UtcNow - installedAt;
        if (elapsed.TotalMinutes > handshakeTimeoutMinutes)
        {
            statusTimer.Stop();
            status.Text = L.T("El asesor esta instalado, pero no hemos confirmado la conexion. Revisa los permisos de MT5 y la cuenta en tu panel.", "The EA is installed, but the connection is not confirmed. Check MT5 permissions and the account in your dashboard.");
            return;
        }
        var path = Installer.Under(installedTerminal.DataFolder, "MQL5/Files/DormeDor/setup-" + receipt.Session + ".json");
        // No file yet means the advisor has not reported, so the timer simply tries again on the
        // next tick.
        if (!File.Exists(path)) return;
        try
        {
            var json = File.ReadAllText(path);
            status.Text = SetupStatus.Describe(json, receipt.Session, DateTimeOffset.UtcNow);
            // Polling stops only when the described text begins with the localized "connected"
            // sentence. This relies on SetupStatus.Describe producing that same L.T text in the
            // current language.
            if (status.Text.StartsWith(L.T("Conectado y autorizado.", "Connected and authorized."), StringComparison.Ordinal)) statusTimer.Stop();
        }
        catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException or InvalidOperationException) { /* This is only advisory UI status. */ }
    }


    /// <summary>
    /// Creates a .lnk in the folder that starts the terminal with the install's config file. The
    /// name comes from the terminal's data folder, so reinstalling into the same terminal
    /// overwrites one stable shortcut. A blank folder path creates nothing.
    /// </summary>
    private static void CreateShortcut(Terminal terminal, InstallReceipt receipt, string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return;
        // A desktop folder may not exist yet (Mono on Linux); the shortcut needs it.
        Directory.CreateDirectory(folder);
        // SHA-256 of the folder path's UTF-8 bytes gives 64 uppercase hex characters, and the
        // first 8 become the profile tag, for example "DormeDor MT5 1A2B3C4D.lnk".
        var profile = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(terminal.DataFolder))).Substring(0, 8);
        var linkPath = Path.Combine(folder, $"DormeDor MT5 {profile}.lnk");
        // WScript.Shell is reached through COM late binding. Both COM objects are released in the
        // finally blocks even when Save throws.
        dynamic? shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        try
        {
            dynamic? shortcut = shell!.CreateShortcut(linkPath);
            try
            {
                shortcut.TargetPath = terminal.ExePath;
                // Example: a portable terminal whose IniPath is C:\MT5\dd.ini gets /portable
                // /config:"C:\MT5\dd.ini". The quotes keep paths with spaces as one argument.
                shortcut.Arguments = (terminal.Portable ? "/portable " : "") + $"/config:\"{receipt.IniPath}\"";
                shortcut.WorkingDirectory = Path.GetDirectoryName(terminal.ExePath);
                shortcut.Description = L.T("Abrir MetaTrader 5 con DormeDor", "Open MetaTrader 5 with DormeDor");
                // ",0" selects the first icon embedded in the terminal's exe.
                shortcut.IconLocation = $"{terminal.ExePath},0";
                shortcut.Save();
            }
            finally { if (Marshal.IsComObject(shortcut!)) Marshal.FinalReleaseComObject(shortcut!); }
        }
        finally { if (Marshal.IsComObject(shell!)) Marshal.FinalReleaseComObject(shell!); }
    }

    private static void OpenUrl(string url) => Process.OpenAddress(url);

    /// <summary>
    /// Used only for synchronous actions. An exception's message replaces the status text and is
    /// not rethrown.
    /// </summary>
    private void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            status.Text = e.Message;
        }
    }

    /// <summary>
    /// Lays out three rows: a caption, the saved accounts list taking all remaining height, and the
    /// Use and Delete buttons.
    /// </summary>
    private void BuildAccountsPage(TabPage page)
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), RowCount = 3, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label { Text = L.T("Cuentas utilizadas con SFShuttle. Las contrasenas no se guardan.", "Accounts used with SFShuttle. Passwords are not saved."), AutoSize = true, Padding = new Padding(0, 0, 0, 12) }, 0, 0);
        layout.Controls.Add(savedAccounts, 0, 1);
        var actions = Flow();
        var use = new Button { Text = L.T("Usar cuenta", "Use account"), AutoSize = true };
        var delete = new Button { Text = L.T("Eliminar", "Delete"), AutoSize = true };
        // Copies login and server into the setup tab, clears the password and moves the focus to
        // it. Passwords are never stored, so the user must type it again.
        use.Click += (_, _) =>
        {
            if (savedAccounts.SelectedItem is not SavedMt5Account account) return;
            brokerLogin.Text = account.Login;
            brokerServer.Text = account.Server;
            brokerPassword.Clear();
            tabs.SelectedIndex = 0;
            brokerPassword.Focus();
            status.Text = L.T("Cuenta cargada. Introduce la contrasena del broker para continuar.", "Account loaded. Enter the broker password to continue.");
        };
        // Nothing is selected means nothing happens. After removal, the list is rebuilt from
        // storage rather than edited in place.
        delete.Click += (_, _) =>
        {
            if (savedAccounts.SelectedItem is not SavedMt5Account account) return;
            AccountHistory.Remove(account); RefreshSavedAccounts();
        };
        actions.Controls.AddRange([use, delete]);
        layout.Controls.Add(actions, 0, 2);
        page.Controls.Add(layout);
        RefreshSavedAccounts();
    }

    /// <summary>
    /// Rebuilds the list from AccountHistory.Load on every call, so it shows whatever Remember and
    /// Remove last stored. Each row's text comes from the item's ToString, since no DisplayMember
    /// is set.
    /// </summary>
    private void RefreshSavedAccounts()
    {
        savedAccounts.Items.Clear();
        foreach (var account in AccountHistory.Load()) savedAccounts.Items.Add(account);
    }
}
