using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PelraRix.Tests;

/// <summary>
/// One DashboardForm, shown on a UI thread of its own, with what a test needs to act as the
/// person and as the page: controls found by text, the browser stand-in's core, a timer that
/// answers the program's modal dialogs and records their text, and a log of the addresses the
/// program opened outside.
/// </summary>
internal sealed class DashboardUi
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    private static readonly string OutsideLog = Path.Combine(TestHome.NewFolder("outside-log"), "opened.txt");
    private readonly HashSet<Form> answered = [];

    private DashboardUi(DashboardForm form) => Form = form;

    internal DashboardForm Form { get; }
    internal CoreWebView2 Core => Field<WebView2>("browser").CoreWebView2;
    internal string Source => Core.Source;
    /// <summary>The text of every dialog the program showed, oldest first.</summary>
    internal List<string> Dialogs { get; } = [];
    /// <summary>How a message box is answered, by its text (default: Yes on Yes/No, else OK).</summary>
    internal Func<string, DialogResult>? Answer { get; set; }
    /// <summary>Drives any other modal form the program opens.</summary>
    internal Action<Form>? OnDialog { get; set; }

    internal static SfPilotPaths Pilot => SfPilotPaths.Default;

    /// <summary>
    /// Runs the test on a UI thread: a fresh SFPilot folder, the form shown and initialized. The
    /// addresses given are the ones the program may open outside: Mono 6.8 shell-executes a URL by
    /// first running it as a program looked up in PATH (its xdg-open fallback is broken), so each
    /// gets an executable at PATH/https:/host/path that logs it.
    /// </summary>
    internal static void Run(Action<DashboardUi> test, params string[] outside)
    {
        var bin = TestHome.NewFolder("outside");
        File.Delete(OutsideLog);
        foreach (var address in outside)
        {
            var fake = Path.Combine(bin, address.Replace("://", ":/"));
            Directory.CreateDirectory(Path.GetDirectoryName(fake)!);
            File.WriteAllText(fake, "#!/bin/sh\necho '" + address + "' >> '" + OutsideLog + "'\n");
            Process.Start("chmod", "+x '" + fake + "'")!.WaitForExit();
        }
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            // Mono's WindowsFormsSynchronizationContext posts through one static control made on
            // the first thread that used it (an earlier test's, gone by now), and every new control
            // puts it back as the current context. So auto-install is turned off and this thread
            // gets a context of its own, posting through a control of its own (the setting is
            // process-wide, so it is put back when the window closes).
            var autoInstall = WindowsFormsSynchronizationContext.AutoInstall;
            WindowsFormsSynchronizationContext.AutoInstall = false;
            using var poster = new Control();
            poster.CreateControl();
            SynchronizationContext.SetSynchronizationContext(new UiContext(poster));
            L.SetForTesting("en");
            SfPilotFiles.TryDeleteDirectory(Pilot.Base);
            var form = new DashboardForm();
            var ui = new DashboardUi(form);
            using var closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += (_, _) => ui.AnswerDialogs();
            closer.Start();
            try
            {
                form.Show();
                ui.Pump(() => ui.Field<WebView2>("browser").CoreWebView2?.Source.StartsWith("https://") == true, "the dashboard to start");
                test(ui);
            }
            catch (Exception ex) { failure = ex; }
            finally
            {
                form.Close();
                form.Dispose();
                SfPilotFiles.TryDeleteDirectory(Pilot.Base);
                WindowsFormsSynchronizationContext.AutoInstall = autoInstall;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try { thread.Start(); thread.Join(); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        if (failure != null) throw new Xunit.Sdk.XunitException("UI test failed: " + failure);
    }

    /// <summary>True once the program has opened this address outside.</summary>
    internal bool OpenedOutside(string address) =>
        TryPump(() => File.Exists(OutsideLog) && File.ReadAllLines(OutsideLog).Contains(address), 10);

    internal void Pump(Func<bool> until, string what, int seconds = 10)
    {
        if (!TryPump(until, seconds)) throw new TimeoutException("Waited " + seconds + " s for " + what + "; dialogs: " + string.Join(" | ", Dialogs));
    }

    internal bool TryPump(Func<bool> until, double seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!until())
        {
            if (DateTime.UtcNow > deadline) return false;
            Application.DoEvents();
            Thread.Sleep(15);
        }
        return true;
    }

    /// <summary>Lets pending work run for a while (to show that something does NOT happen).</summary>
    internal void Settle(double seconds = 0.7) => TryPump(() => false, seconds);

    internal T Field<T>(string name) => (T)typeof(DashboardForm).GetField(name, Private)!.GetValue(Form)!;

    internal Task Call(string method) => (Task)typeof(DashboardForm).GetMethod(method, Private)!.Invoke(Form, null)!;

    internal IEnumerable<Control> Controls(Control? root = null)
    {
        foreach (Control child in (root ?? Form).Controls)
        {
            yield return child;
            foreach (var inner in Controls(child)) yield return inner;
        }
    }

    internal Control Find(string text) => Controls().First(c => c.Text == text);

    internal bool Shows(string text) => Controls().Any(c => c.Visible && c.Text.StartsWith(text, StringComparison.Ordinal));

    internal void Click(string text) => ((Button)Find(text)).PerformClick();

    /// <summary>Opens the "▾" menu as a person does and clicks the item with this text.</summary>
    internal void MenuClick(string text)
    {
        Click("▾");
        var menu = Field<ContextMenuStrip>("sfpilotMenu");
        menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text).PerformClick();
        menu.Close();
    }

    /// <summary>The page answers the state check with 200: the account may use SFPilot.</summary>
    internal void AllowSfPilot()
    {
        var nonce = LastNonce("sfpilot_state");
        Core.PostFromPage("{\"op\":\"sfpilot_state\",\"nonce\":\"" + nonce + "\",\"code\":200}");
        Pump(() => Find("SFPilot").Visible, "the SFPilot button");
    }

    /// <summary>The nonce of the newest executed script that carries this op.</summary>
    internal string LastNonce(string op)
    {
        var pattern = new Regex("op:\"" + op + "\",nonce:\"([a-f0-9]{32})\"|op:'" + op + "',session:\"[a-f0-9]{32}\",nonce:\"([a-f0-9]{32})\"");
        string? nonce = null;
        Pump(() => (nonce = Core.ExecutedScripts.Select(s => pattern.Match(s)).LastOrDefault(m => m.Success) is { } m
            ? (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) : null) != null, "a " + op + " script");
        return nonce!;
    }

    /// <summary>Raises a web message as a page at another address would (the stand-in posts from its own).</summary>
    internal void PostFrom(string source, string json)
    {
        var handler = (EventHandler<CoreWebView2WebMessageReceivedEventArgs>?)typeof(CoreWebView2)
            .GetField("WebMessageReceived", Private)!.GetValue(Core);
        handler?.Invoke(Core, new CoreWebView2WebMessageReceivedEventArgs(source, json));
    }

    private void AnswerDialogs()
    {
        foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != Form && !answered.Contains(f)).ToList())
        {
            answered.Add(dialog);
            var text = dialog.GetType().GetField("msgbox_text", Private)?.GetValue(dialog) as string;
            if (text == null)
            {
                Dialogs.Add(dialog.GetType().Name);
                if (OnDialog != null) { OnDialog(dialog); continue; }
                dialog.Close();
                continue;
            }
            Dialogs.Add(text);
            var yesNo = (MessageBoxButtons)dialog.GetType().GetField("msgbox_buttons", Private)!.GetValue(dialog)! == MessageBoxButtons.YesNo;
            dialog.DialogResult = Answer?.Invoke(text) ?? (yesNo ? DialogResult.Yes : DialogResult.OK);
        }
    }

    /// <summary>An MT5 data folder under the home's MetaQuotes/Terminal whose origin.txt names a folder with terminal64.exe.</summary>
    internal static Terminal NewTerminal()
    {
        var data = Path.Combine(TestHome.Config, "MetaQuotes", "Terminal", Guid.NewGuid().ToString("N").ToUpperInvariant());
        var install = TestHome.NewFolder("MT5 install");
        Directory.CreateDirectory(Path.Combine(data, "MQL5"));
        File.WriteAllBytes(Path.Combine(install, "terminal64.exe"), [0x4d, 0x5a]);
        File.WriteAllText(Path.Combine(data, "origin.txt"), install, Encoding.Unicode);
        return new Terminal(data, Path.Combine(install, "terminal64.exe"), false);
    }

    /// <summary>Waits for the supervisors this build started (mono DormeDor.exe --sfpilot-motor) to end; kills what is left.</summary>
    internal static void EndSupervisors()
    {
        var exe = typeof(DashboardForm).Assembly.Location;
        IEnumerable<int> Mine() => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(p => p!.All(char.IsDigit)).Select(int.Parse!)
            .Where(pid => { try { var c = File.ReadAllText("/proc/" + pid + "/cmdline"); return c.Contains(exe) && c.Contains("--sfpilot-motor"); } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; } });
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (Mine().Any() && DateTime.UtcNow < deadline) Thread.Sleep(100);
        foreach (var pid in Mine()) { try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { } }
    }

    private sealed class UiContext(Control control) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => control.BeginInvoke(d, state);
        public override void Send(SendOrPostCallback d, object? state) => control.Invoke(d, state);
        public override SynchronizationContext CreateCopy() => this;
    }
}
