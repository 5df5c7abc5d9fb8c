using System.Diagnostics;

namespace PelraRix.Tests;

/// <summary>
/// The setup window, constructed as Program's --setup / --accounts branch does.
/// </summary>
internal sealed class SetupUi : FormUi<SetupForm>
{
    private SetupUi(SetupForm form) : base(form) { }

    internal string Status => Field<Label>("status").Text;

    internal static void Run(Action<SetupUi> test, bool accounts = false)
    {
        try
        {
            // The EA version line is filled by the form's Shown handler, with the detection.
            RunShown(() => new SetupUi(new SetupForm(false, accounts)), ui => ui.Field<Label>("version").Text.Length > 0, "the setup window to start", test);
        }
        // Other tests count the terminals in the shared home: the ones made here go.
        finally { NoTerminals(); }
    }

    /// <summary>Removes the MT5 data folders left in the shared home, so a test sees only its own.</summary>
    internal static void NoTerminals()
    {
        var terminals = Path.Combine(TestHome.Config, "MetaQuotes", "Terminal");
        if (Directory.Exists(terminals)) Directory.Delete(terminals, true);
    }

    /// <summary>Fills the token and the consent as a person does before installing.</summary>
    internal void Fill(string token, bool consent, bool dashboardApp = false)
    {
        Field<TextBox>("token").Text = token;
        Field<CheckBox>("consent").Checked = consent;
        Field<CheckBox>("dashboardApp").Checked = dashboardApp;
    }

    /// <summary>Types a path into Mono's open-file dialog and presses its Open button.</summary>
    internal static void ChooseFile(Form dialog, string path)
    {
        var owner = dialog.GetType().GetField("owner", Private)!.GetValue(dialog)!;
        ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Private)!.GetValue(owner)!).Text = path;
        ((Button)typeof(FileDialog).GetField("openSaveButton", Private)!.GetValue(owner)!).PerformClick();
    }
}

/// <summary>
/// The MT5 stand-in (stubs/mt5/terminal64.exe, built from terminal64.c) copied into an install
/// folder of its own and started once, so it makes its data folder as MT5's first start does.
/// </summary>
internal sealed class StandIn : IDisposable
{
    private readonly Process process;

    private StandIn(Process process, Terminal terminal) { this.process = process; Terminal = terminal; }

    internal Terminal Terminal { get; }

    private static string Stub
    {
        get
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "mt5", "terminal64.exe"))) return Path.Combine(dir.FullName, "stubs", "mt5", "terminal64.exe");
            throw new FileNotFoundException("stubs/mt5/terminal64.exe");
        }
    }

    /// <summary>A running stand-in whose data folder exists (it stays open until disposed); a portable one keeps it beside itself.</summary>
    internal static StandIn Start(bool portable = false)
    {
        var install = TestHome.NewFolder("MT5 install");
        var exe = Path.Combine(install, "terminal64.exe");
        File.Copy(Stub, exe);
        Process.Start("chmod", "+x '" + exe + "'")!.WaitForExit();
        var process = Process.Start(new ProcessStartInfo(exe, portable ? "/portable" : "") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var deadline = DateTime.UtcNow.AddSeconds(10);
        string? data;
        while ((data = portable ? (Directory.Exists(Path.Combine(install, "MQL5")) ? install : null) : DataFolderOf(install)) == null)
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("the MT5 stand-in made no data folder");
            Thread.Sleep(20);
        }
        return new StandIn(process, new Terminal(data, exe, portable));
    }

    // The stand-in names its data folder by a hash of its own folder, as MT5 does: the folder is
    // found by its origin.txt instead.
    private static string? DataFolderOf(string install)
    {
        var terminals = Path.Combine(TestHome.Config, "MetaQuotes", "Terminal");
        return !Directory.Exists(terminals) ? null : Directory.GetDirectories(terminals).FirstOrDefault(dir =>
        {
            try { return File.ReadAllText(Path.Combine(dir, "origin.txt")) == install; }
            catch (IOException) { return false; }
        });
    }

    /// <summary>A terminal opened once and closed again, as a person leaves MT5 before installing.</summary>
    internal static Terminal OpenedOnce()
    {
        using var standIn = Start();
        return standIn.Terminal;
    }

    public void Dispose()
    {
        try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
        process.Dispose();
    }
}
