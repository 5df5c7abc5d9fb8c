// Plain stand-in for Microsoft's Edge WebView2 browser control, which these machines lack. It has
// only the members DashboardForm and DashboardApp use, under the namespaces they import.
//
// What it does: Navigate, a followed link, GoBack and Reload raise NavigationStarting (a
// cancelled one stops there), then move Source and the history (SourceChanged when the address
// changes), then fetch the address with an HTTP GET (10 s timeout) and raise NavigationCompleted,
// IsSuccess meaning a 2xx answer; a navigation replaced by a newer one reports nothing. Events are
// raised on the UI thread, and the program's calls must come from it, as with the real control.
// The control shows, as lines of text, the current address, every script it was given (whole, on
// one line) and the web messages both ways; its text field lets a person act as the
// page: an absolute http(s) address is followed as a link, anything else is posted to the program
// as a web message (text that is not JSON goes as a JSON string, as postMessage("text") would).
//
// What it doesn't do: draw pages, run JavaScript (ExecuteScriptAsync answers "null", as a script
// yielding nothing; document-created scripts are only kept), keep cookies or localStorage, open
// new windows, or fail: NewWindowRequested and ProcessFailed are declared but never raised, and
// WebView2RuntimeNotFoundException is never thrown because the stand-in is always "installed".
//
// For tests, on CoreWebView2: FollowLink(uri) and PostFromPage(webMessageAsJson) act as the page
// (callable from any thread; they run on the UI thread); ExecutedScripts, DocumentCreatedScripts
// (those not removed) and PostedToPage (PostWebMessageAsJson's messages) show what the program did.
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException(string message) : Exception(message);

    public sealed class CoreWebView2Environment
    {
        internal const string Version = "stand-in 1.0";

        private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

        internal string UserDataFolder { get; }

        public static string GetAvailableBrowserVersionString() => Version;

        /// <summary>Makes the user-data folder; the browser folder is ignored.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        /// <summary>When false, messages from the page are dropped.</summary>
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
    {
        public bool IsSuccess { get; } = isSuccess;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) : EventArgs
    {
        public string Source { get; } = source;
        public string WebMessageAsJson { get; } = webMessageAsJson;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2SourceChangedEventArgs : EventArgs;

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs;

    public sealed class CoreWebView2
    {
        private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
        private readonly SynchronizationContext ui;
        private readonly Thread uiThread;
        private readonly Action<string> show;
        private readonly List<string> history = [];
        private int current = -1;
        private CancellationTokenSource? loading;
        private readonly List<(string Id, string Script)> documentCreated = [];
        private readonly List<string> executed = [];
        private readonly List<string> posted = [];
        private int lastScriptId;
        private bool closed;

        internal CoreWebView2(SynchronizationContext ui, Thread uiThread, Action<string> show) =>
            (this.ui, this.uiThread, this.show) = (ui, uiThread, show);

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
#pragma warning disable CS0067 // declared for the program's handlers; the stand-in never raises them
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
#pragma warning restore CS0067

        public CoreWebView2Settings Settings { get; } = new();
        /// <summary>The current address; "about:blank" before the first navigation.</summary>
        public string Source => current < 0 ? "about:blank" : history[current];
        public bool CanGoBack => current > 0;

        /// <summary>Every script given to ExecuteScriptAsync, oldest first.</summary>
        public IReadOnlyList<string> ExecutedScripts => executed.AsReadOnly();
        /// <summary>The document-created scripts added and not removed, oldest first.</summary>
        public IReadOnlyList<string> DocumentCreatedScripts => documentCreated.ConvertAll(s => s.Script);
        /// <summary>Every message given to PostWebMessageAsJson, oldest first.</summary>
        public IReadOnlyList<string> PostedToPage => posted.AsReadOnly();

        public void Navigate(string uri)
        {
            CheckUi();
            Open("navigate", Absolute(uri));
        }

        public void GoBack()
        {
            CheckUi();
            if (CanGoBack) Start("back", history[current - 1], () => current--);
        }

        public void Reload()
        {
            CheckUi();
            if (current >= 0) Start("reload", Source, () => { });
        }

        /// <summary>Runs nothing: records the script and answers "null".</summary>
        public Task<string> ExecuteScriptAsync(string script)
        {
            CheckUi();
            executed.Add(script);
            show("script run (answered null): " + OneLine(script));
            return Task.FromResult("null");
        }

        /// <summary>Keeps the script under a new id, which it returns; the script never runs.</summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)
        {
            CheckUi();
            var id = (++lastScriptId).ToString();
            documentCreated.Add((id, script));
            show($"script {id} on document created: " + OneLine(script));
            return Task.FromResult(id);
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id)
        {
            CheckUi();
            if (documentCreated.RemoveAll(s => s.Id == id) > 0) show($"script {id} removed");
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            CheckUi();
            posted.Add(webMessageAsJson);
            show("app -> page: " + OneLine(webMessageAsJson));
        }

        /// <summary>The page follows a link: the same as Navigate, from any thread.</summary>
        public void FollowLink(string uri)
        {
            var target = Absolute(uri);
            OnUi(() => Open("link", target));
        }

        /// <summary>The page posts a message: WebMessageReceived carries it, with the current address as Source.</summary>
        public void PostFromPage(string webMessageAsJson) => OnUi(() =>
        {
            if (closed) return;
            if (!Settings.IsWebMessageEnabled) { show("page -> app, dropped (web messages are off): " + OneLine(webMessageAsJson)); return; }
            show("page -> app: " + OneLine(webMessageAsJson));
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, webMessageAsJson));
        });

        internal void Close()
        {
            closed = true;
            loading?.Cancel();
            loading = null;
        }

        /// <summary>A new history entry replaces any forward ones; the current address again adds none.</summary>
        private void Open(string why, string uri) => Start(why, uri, () =>
        {
            if (uri == Source) return;
            history.RemoveRange(current + 1, history.Count - current - 1);
            history.Add(uri);
            current++;
        });

        private void Start(string why, string uri, Action move)
        {
            if (closed) return;
            show(why + " " + uri);
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { show("  cancelled by the program"); return; }
            var before = Source;
            move();
            if (Source != before) SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
            _ = LoadAsync(uri);
        }

        private async Task LoadAsync(string uri)
        {
            loading?.Cancel();
            var mine = loading = new CancellationTokenSource();
            bool ok;
            string note;
            try
            {
                using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, mine.Token).ConfigureAwait(false);
                ok = response.IsSuccessStatusCode;
                note = (int)response.StatusCode + " " + response.ReasonPhrase;
            }
            catch (OperationCanceledException) { ok = false; note = "no answer in time"; }
            // A browser never throws a failed fetch at the program: any failure is a failed load.
            catch (Exception ex) { ok = false; note = ex.GetBaseException().Message; }
            OnUi(() =>
            {
                var replaced = mine != loading;
                mine.Dispose();
                if (replaced || closed) return;
                loading = null;
                show((ok ? "  loaded (" : "  not loaded (") + note + ")");
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
            });
        }

        private static string Absolute(string uri) => Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
            ? parsed.AbsoluteUri
            : throw new ArgumentException("Not an absolute address: " + uri, nameof(uri));

        private static string OneLine(string text) => Regex.Replace(text, @"\s+", " ").Trim();

        private void OnUi(Action action)
        {
            if (Thread.CurrentThread == uiThread) action();
            else ui.Post(_ => action(), null);
        }

        private void CheckUi()
        {
            if (Thread.CurrentThread != uiThread)
                throw new InvalidOperationException("CoreWebView2 can only be used from the UI thread.");
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox address = new() { Dock = DockStyle.Top, ReadOnly = true };
        private readonly TextBox lines = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical };
        private readonly TextBox entry = new() { Anchor = AnchorStyles.Left | AnchorStyles.Right, Enabled = false };
        private readonly Button send = new() { Text = "Send", AutoSize = true, Enabled = false };
        private readonly SynchronizationContext ui;
        private readonly Thread uiThread = Thread.CurrentThread;

        public WebView2()
        {
            // Creating a control installs the WinForms context on this thread; the fallback is for
            // a host that turned that off.
            ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            var page = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 3 };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            page.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            page.Controls.Add(new Label { Text = "As the page:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            page.Controls.Add(entry, 1, 0);
            page.Controls.Add(send, 2, 0);
            send.Click += (_, _) => SendEntry();
            entry.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                SendEntry();
            };
            // Docking goes from the last control added to the first, so the lines fill what is left.
            Controls.Add(lines);
            Controls.Add(address);
            Controls.Add(page);
            Show("WebView2 stand-in (" + CoreWebView2Environment.Version + "): no pages drawn, no JavaScript run");
        }

        // Null until EnsureCoreWebView2Async. Left without a nullable annotation, as in Microsoft's
        // library, so the program's uses after that call read as they do against the real control.
#nullable disable annotations
        public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore annotations
        public Uri? Source => CoreWebView2 is { } core ? new Uri(core.Source) : null;
        public bool CanGoBack => CoreWebView2?.CanGoBack ?? false;

        public void GoBack() => CoreWebView2?.GoBack();

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(ui, uiThread, Show);
                CoreWebView2.SourceChanged += (_, _) => ShowAddress();
                entry.Enabled = send.Enabled = true;
                Show("ready; user data in " + (environment?.UserDataFolder ?? "(none)"));
            }
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Close();
            base.Dispose(disposing);
        }

        private void ShowAddress() => address.Text = "Address: " + (CoreWebView2?.Source ?? "(no browser yet)");

        private void Show(string line)
        {
            if (IsDisposed) return;
            ShowAddress();
            lines.AppendText((lines.TextLength > 0 ? Environment.NewLine : "") + DateTime.Now.ToString("HH:mm:ss ") + line);
        }

        private void SendEntry()
        {
            var text = entry.Text.Trim();
            if (CoreWebView2 is not { } core || text.Length == 0) return;
            entry.Clear();
            if (Uri.TryCreate(text, UriKind.Absolute, out var link) && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
                core.FollowLink(text);
            else
                core.PostFromPage(IsJson(text) ? text : JsonSerializer.Serialize(text));
        }

        private static bool IsJson(string text)
        {
            try { using var _ = JsonDocument.Parse(text); return true; }
            catch (JsonException) { return false; }
        }
    }
}
