using System.Reflection;

namespace PelraRix.Tests;

/// <summary>
/// One of the program's windows, shown on a UI thread of its own, with what a test needs to act as
/// the person: controls found by text or field, and a timer that answers the program's modal
/// dialogs and records their text.
/// </summary>
internal abstract class FormUi<TForm> where TForm : Form
{
    protected const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    private static readonly FieldInfo InvokeControl = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)!;
    private readonly HashSet<Form> answered = [];

    protected FormUi(TForm form) => Form = form;

    internal TForm Form { get; }
    /// <summary>The text of every dialog the program showed (a message box's text, another form's title), oldest first.</summary>
    internal List<string> Dialogs { get; } = [];
    /// <summary>How a message box is answered, by its text (default: Yes on Yes/No, else OK).</summary>
    internal Func<string, DialogResult>? Answer { get; set; }
    /// <summary>Drives any modal form other than a message box; without it the form is closed.</summary>
    internal Action<Form>? OnDialog { get; set; }

    /// <summary>Runs the test on a UI thread once the window made by create is shown and started.</summary>
    protected static void RunShown<TUi>(Func<TUi> create, Func<TUi, bool> started, string what, Action<TUi> test) where TUi : FormUi<TForm>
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
            File.Delete(TestHome.Opened);
            var ui = create();
            using var closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += (_, _) => ui.AnswerDialogs();
            closer.Start();
            try
            {
                ui.Form.Show();
                ui.Pump(() => started(ui), what);
                test(ui);
            }
            catch (Exception ex) { failure = ex; }
            finally { ui.Form.Close(); ui.Form.Dispose(); InvokeControl.SetValue(null, UiKeeper.Control); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        lock (UiKeeper.Between)
        {
            thread.Start();
            thread.Join();
        }
        if (failure != null) throw new Xunit.Sdk.XunitException("UI test failed: " + failure);
    }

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

    /// <summary>True once the program has opened this address in the browser.</summary>
    internal bool OpenedOutside(string address) =>
        TryPump(() => File.Exists(TestHome.Opened) && File.ReadAllLines(TestHome.Opened).Contains(address), 10);

    /// <summary>Lets pending work run for a while (to show that something does NOT happen).</summary>
    internal void Settle(double seconds = 0.7) => TryPump(() => false, seconds);

    internal T Field<T>(string name) => (T)typeof(TForm).GetField(name, Private)!.GetValue(Form)!;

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

    internal void Click(string text) => ((Button)Controls().First(c => c is Button && c.Text == text)).PerformClick();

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
            var yesNo = (MessageBoxButtons)dialog.GetType().GetField("msgbox_buttons", Private)!.GetValue(dialog)! == MessageBoxButtons.YesNo;
            dialog.DialogResult = Answer?.Invoke(text) ?? (yesNo ? DialogResult.Yes : DialogResult.OK);
        }
    }
}

/// <summary>One keeper for every window type's tests, so no two threads ever pump at once.</summary>
internal static class UiKeeper
{
    /// <summary>Held by a test while its window runs, and by the keeper while it runs posted work.</summary>
    internal static readonly object Between = new();

    /// <summary>
    /// A control on a UI thread that lives as long as the test run: work the program posts after a
    /// test has ended (the password scrub 15 s after MT5 opens) runs there, instead of failing
    /// on a control that is gone and taking the test host down. It runs only between tests: two
    /// threads reading X events at once take each other's, and a text box scrolling on the test's
    /// thread then waits forever for its expose event.
    /// </summary>
    private static readonly Lazy<Control> Keeper = new(() =>
    {
        Control? control = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            control = new Control();
            control.CreateControl();
            ready.Set();
            while (true)
            {
                lock (Between) Application.DoEvents();
                Thread.Sleep(15);
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control!;
    });

    internal static Control Control => Keeper.Value;
}
