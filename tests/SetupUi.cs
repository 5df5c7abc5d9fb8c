using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace PelraRix.Tests;

/// <summary>
/// One SetupForm, constructed as Program's --setup / --accounts branch does and shown on a UI
/// thread of its own, with controls found by text or field, and a timer that answers the
/// program's modal dialogs and records their text (the pattern of DashboardUi).
/// </summary>
internal sealed class SetupUi
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    private static readonly FieldInfo InvokeControl = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)!;
    private readonly HashSet<Form> answered = [];

    /// <summary>
    /// A control on a UI thread that lives as long as the test run: work the program posts after a
    /// test has ended (the password scrub 15 s after MT5 opens) runs there, instead of failing
    /// on a control that is gone and taking the test host down.
    /// </summary>
    private static readonly Lazy<Control> Keeper = new(() =>
    {
        Control? control = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() => { control = new Control(); control.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control!;
    });

    private SetupUi(SetupForm form) => Form = form;

    internal SetupForm Form { get; }
    /// <summary>The text of every dialog the program showed (a message box's text, another form's title).</summary>
    internal List<string> Dialogs { get; } = [];
    /// <summary>Drives any modal form other than a message box; without it the form is closed.</summary>
    internal Action<Form>? OnDialog { get; set; }
    internal string Status => Field<Label>("status").Text;

    internal static void Run(Action<SetupUi> test, bool accounts = false)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            // Mono's WinForms context (which every new control installs) posts through one static
            // control, made on the first thread that used WinForms, long gone by now in a test run:
            // it is pointed at a control of this thread while the test runs.
            using var poster = new Control();
            poster.CreateControl();
            InvokeControl.SetValue(null, poster);
            L.SetForTesting("en");
            var form = new SetupForm(false, accounts);
            var ui = new SetupUi(form);
            using var closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += (_, _) => ui.AnswerDialogs();
            closer.Start();
            try
            {
                form.Show();
                // The EA version line is filled by the form's Shown handler, with the detection.
                ui.Pump(() => ui.Field<Label>("version").Text.Length > 0, "the setup window to start");
                test(ui);
            }
            catch (Exception ex) { failure = ex; }
            finally { form.Close(); form.Dispose(); InvokeControl.SetValue(null, Keeper.Value); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // Other tests count the terminals in the shared home: the ones made here go.
        NoTerminals();
        if (failure != null) throw new Xunit.Sdk.XunitException("UI test failed: " + failure);
    }

    /// <summary>Removes the MT5 data folders left in the shared home, so a test sees only its own.</summary>
    internal static void NoTerminals()
    {
        var terminals = Path.Combine(TestHome.Config, "MetaQuotes", "Terminal");
        if (Directory.Exists(terminals)) Directory.Delete(terminals, true);
    }

    internal void Pump(Func<bool> until, string what, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!until())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Waited " + seconds + " s for " + what + "; status: " + Status + "; dialogs: " + string.Join(" | ", Dialogs));
            Application.DoEvents();
            Thread.Sleep(15);
        }
    }

    internal T Field<T>(string name) => (T)typeof(SetupForm).GetField(name, Private)!.GetValue(Form)!;

    internal IEnumerable<Control> Controls(Control? root = null)
    {
        foreach (Control child in (root ?? Form).Controls)
        {
            yield return child;
            foreach (var inner in Controls(child)) yield return inner;
        }
    }

    internal void Click(string text) => ((Button)Controls().First(c => c is Button && c.Text == text)).PerformClick();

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

    private void AnswerDialogs()
    {
        foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible && !answered.Contains(f)).ToList())
        {
            answered.Add(dialog);
            if (dialog.GetType().GetField("msgbox_text", Private)?.GetValue(dialog) is not string text)
            {
                Dialogs.Add(dialog.Text);
                if (OnDialog != null) OnDialog(dialog); else dialog.Close();
                continue;
            }
            Dialogs.Add(text);
            dialog.DialogResult = DialogResult.OK;
        }
    }
}

/// <summary>
/// The MT5 stand-in (stubs/mt5/terminal64.exe) copied into an install folder of its own and
/// started once, so it makes its data folder as MT5's first start does; and the processes the
/// program starts, found by their command line.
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

    /// <summary>A running stand-in whose data folder exists (it stays open until disposed).</summary>
    internal static StandIn Start()
    {
        var install = TestHome.NewFolder("MT5 install");
        var exe = Path.Combine(install, "terminal64.exe");
        File.Copy(Stub, exe);
        Process.Start("chmod", "+x '" + exe + "'")!.WaitForExit();
        var process = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true })!;
        // The stand-in names its data folder by the MD5 of its own folder, as MT5 hashes its path.
        var id = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(install)));
        var data = Path.Combine(TestHome.Config, "MetaQuotes", "Terminal", id);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!Origin(Path.Combine(data, "origin.txt")).Equals(install, StringComparison.Ordinal))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("the MT5 stand-in made no data folder");
            Thread.Sleep(20);
        }
        return new StandIn(process, new Terminal(data, exe, false));
    }

    // The stand-in writes origin.txt in two steps (the BOM, then the folder): read until complete.
    private static string Origin(string file)
    {
        try { return File.Exists(file) ? File.ReadAllText(file) : ""; }
        catch (IOException) { return ""; }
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

    /// <summary>The command lines (arguments joined by spaces) of the processes running this file.</summary>
    internal static Dictionary<int, string> Running(string file)
    {
        var found = new Dictionary<int, string>();
        foreach (var dir in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
        {
            try
            {
                var line = File.ReadAllText(Path.Combine(dir, "cmdline")).TrimEnd('\0').Replace('\0', ' ');
                if (line.Contains(file)) found[int.Parse(Path.GetFileName(dir))] = line;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return found;
    }

    /// <summary>Ends the processes the program started from this file, so no window or sleeper stays.</summary>
    internal static void KillStarted(string file)
    {
        foreach (var pid in Running(file).Keys)
        {
            try { using var started = Process.GetProcessById(pid); started.Kill(); started.WaitForExit(5000); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
        }
    }
}
