using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PelraRix.Tests;

/// <summary>
/// The dashboard window (the default start), with what a test needs to act as the page as well:
/// the browser stand-in's core.
/// </summary>
internal sealed class DashboardUi : FormUi<DashboardForm>
{
    private DashboardUi(DashboardForm form) : base(form) { }

    internal CoreWebView2 Core => Field<WebView2>("browser").CoreWebView2;
    internal string Source => Core.Source;

    internal static SfPilotPaths Pilot => SfPilotPaths.Default;

    /// <summary>Runs the test on a UI thread: a fresh SFPilot folder, the form shown and initialized.</summary>
    internal static void Run(Action<DashboardUi> test)
    {
        SfPilotFiles.TryDeleteDirectory(Pilot.Base);
        try
        {
            RunShown(() => new DashboardUi(new DashboardForm()),
                ui => ui.Field<WebView2>("browser").CoreWebView2?.Source.StartsWith("https://") == true, "the dashboard to start", test);
        }
        finally { SfPilotFiles.TryDeleteDirectory(Pilot.Base); }
    }

    internal Task Call(string method) => (Task)typeof(DashboardForm).GetMethod(method, Private)!.Invoke(Form, null)!;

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
        IEnumerable<int> Mine() => TestHome.Running(exe).Where(p => p.Value.Contains("--sfpilot-motor")).Select(p => p.Key);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (Mine().Any() && DateTime.UtcNow < deadline) Thread.Sleep(100);
        foreach (var pid in Mine()) { try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { } }
    }
}
