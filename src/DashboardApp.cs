/*
 * Keeps the desktop side of a web dashboard on Windows. It stores a list of pending setups as JSON
 * in local app data, guarded by a named mutex, and stores a login token encrypted with the Windows
 * data protection API for the current user. Its installer makes sure the WebView2 runtime is
 * present, copies the running executable into a per-user program folder and creates shortcuts to
 * it. Every write to the pending list goes through UpdatePending, which reads, transforms and
 * replaces the file while holding the mutex; Pending only reads under that same mutex. Helper
 * methods classify URLs and build the JavaScript that reports a finished setup back through the
 * WebView message channel.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace PelraRix;

internal static class DashboardApp
{
    /// <summary>
    /// BuildSetupConfirmationScript injects this value as the exact location.origin the page must
    /// have. IsInternalUrl checks the same host as a separate literal, so changing the host means
    /// editing both places.
    /// </summary>
    internal const string Origin = "https://dashboard.dormedor-ai.com";
    internal const string Url = $"{Origin}/setup";
    /// <summary>
    /// The only host and path the dashboard's own requests go to: the service's API.
    /// </summary>
    internal const string AllowedRequestHost = "api.dormedor-ai.com";
    internal const string AllowedRequestPathPrefix = "/api/";

    /// <summary>
    /// InstallAsync copies the executable here as DormeDor.exe, and the shortcuts use this folder
    /// as their working directory.
    /// </summary>
    internal static string AppFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "DormeDor");

    /// <summary>
    /// Unlike AppFolder, this path has no "Programs" segment. Every process in the session shares
    /// it through PendingMutex.
    /// </summary>
    internal static string PendingFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DormeDor", "pending-setups.json");

    /// <summary>
    /// The file holds token bytes protected with DataProtectionScope.CurrentUser, not the plain
    /// token.
    /// </summary>
    internal static string BootstrapTokenFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DormeDor", "shuttle-login.bin");

    /// <summary>
    /// Each call opens a new handle to the same named mutex. The "Local\" prefix limits the name to
    /// the current logon session, so only processes in one session wait on each other.
    /// </summary>
    private static Mutex PendingMutex() => new(false, "Local\\PelraRix-PendingSetups");

    /// <summary>
    /// Waits up to 2 seconds for the lock and returns an empty list if it can't get it, so a caller
    /// sees lock contention the same way as having no entries.
    /// </summary>
    internal static List<PendingSetup> Pending()
    {
        using var mutex = PendingMutex();
        var owned = false;
        try
        {
            // An abandoned mutex still passes ownership to this thread, so it is treated as
            // acquired.
            try { owned = mutex.WaitOne(TimeSpan.FromSeconds(2)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) return [];
            return ReadPendingUnlocked();
        }
        finally { if (owned) mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Inside the lock, drops entries older than one day and any entry for the same data folder, so
    /// each folder keeps only its newest session. It then appends the new entry and keeps the last
    /// 100. For example, 100 fresh entries plus the new one make 101, and TakeLast drops the
    /// oldest.
    /// </summary>
    internal static void RememberSetup(InstallReceipt receipt)
    {
        UpdatePending(entries =>
        {
            entries = entries.Where(p => p.CreatedUtc > DateTimeOffset.UtcNow.AddDays(-1)
                                         && p.DataFolder != receipt.DataFolder).ToList();
            entries.Add(new PendingSetup(receipt.Session, receipt.DataFolder, DateTimeOffset.UtcNow));
            return entries.TakeLast(100).ToList();
        });
    }

    /// <summary>
    /// Replaces the whole stored list with the given entries and ignores what the file held.
    /// </summary>
    internal static void SavePending(List<PendingSetup> entries) => UpdatePending(_ => entries);

    /// <summary>
    /// Removes every entry with this session. If nothing matches, the file is still rewritten with
    /// the same contents.
    /// </summary>
    internal static void RemovePending(string session) => UpdatePending(entries => entries
        .Where(p => p.Session != session).ToList());

    internal static void RememberLoginToken(string token, string? file = null)
    {
        // Allows 16 to 256 letters, digits, underscores or hyphens. ReadLoginToken checks the same
        // pattern after decrypting.
        if (!Regex.IsMatch(token, "^[A-Za-z0-9_-]{16,256}$"))
            throw new ArgumentException("Invalid dashboard token.");
        file ??= BootstrapTokenFile;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var bytes = System.Text.Encoding.UTF8.GetBytes(token);
        // With CurrentUser scope, only the same Windows user can unprotect the bytes, and the
        // entropy passed on read must match this one.
        var protectedBytes = ProtectedData.Protect(bytes, TokenEntropy(), DataProtectionScope.CurrentUser);
        File.WriteAllBytes(file, protectedBytes);
    }

    /// <summary>
    /// Returns null for a missing file, a read or decrypt failure, or decrypted text that fails the
    /// pattern, so callers handle all of these as "no token".
    /// </summary>
    internal static string? ReadLoginToken(string? file = null)
    {
        try
        {
            file ??= BootstrapTokenFile;
            if (!File.Exists(file)) return null;
            var protectedBytes = File.ReadAllBytes(file);
            var bytes = ProtectedData.Unprotect(protectedBytes, TokenEntropy(),
                DataProtectionScope.CurrentUser);
            var token = System.Text.Encoding.UTF8.GetString(bytes);
            return Regex.IsMatch(token, "^[A-Za-z0-9_-]{16,256}$") ? token : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or CryptographicException) { return null; }
    }

    /// <summary>
    /// Deletion is best-effort: IO and access errors are swallowed, so a locked file simply stays.
    /// </summary>
    internal static void ForgetLoginToken(string? file = null)
    {
        file ??= BootstrapTokenFile;
        try { if (File.Exists(file)) File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The entropy is a fixed SHA-256 digest of a constant, so it is the same on every call.
    /// Changing the string makes stored tokens fail to unprotect, and ReadLoginToken then returns
    /// null.
    /// </summary>
    private static byte[] TokenEntropy() =>
        SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("DormeDor-SFShuttle-login-v1"));

    /// <summary>
    /// The caller must already hold the mutex. A missing file raises FileNotFoundException, which
    /// is an IOException, so the first run gets an empty list; a JSON null also becomes empty
    /// through ??.
    /// </summary>
    private static List<PendingSetup> ReadPendingUnlocked()
    {
        try
        {
            return JsonSerializer.Deserialize<List<PendingSetup>>(File.ReadAllText(PendingFile)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A corrupt pending-state file is operational data: recreate it on the next
            // successful write instead of blocking installation or startup.
            return [];
        }
    }

    /// <summary>
    /// Waits up to 5 seconds. Unlike Pending, it throws on timeout, so a write that can't happen
    /// reaches the caller instead of being dropped.
    /// </summary>
    private static void UpdatePending(Func<List<PendingSetup>, List<PendingSetup>> update)
    {
        using var mutex = PendingMutex();
        var owned = false;
        try
        {
            try { owned = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new IOException("No se pudo actualizar el estado local del dashboard.");
            // The read and the write happen under one lock, so concurrent updates can't overwrite
            // each other's changes.
            var updated = update(ReadPendingUnlocked());
            Directory.CreateDirectory(Path.GetDirectoryName(PendingFile)!);
            // A unique temporary name keeps a leftover from an interrupted earlier write from
            // colliding with this one. The overwrite-move then replaces the file in one step, so
            // readers see either the old list or the new one.
            var temporary = PendingFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(updated));
                File.Move(temporary, PendingFile, overwrite: true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        finally { if (owned) mutex.ReleaseMutex(); }
    }

    internal static bool RuntimePresent()
    {
        // An empty version string also counts as "runtime absent".
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (WebView2RuntimeNotFoundException) { return false; }
    }

    internal static async Task<string> InstallAsync(IProgress<string>? progress = null)
    {
        Directory.CreateDirectory(AppFolder);

        // The embedded bootstrapper is used only when the runtime is missing. Otherwise the method
        // goes straight to copying the executable.
        if (!RuntimePresent())
        {
            progress?.Report(L.T(
                "Preparando el componente de Microsoft para abrir tu dashboard...",
                "Preparing the Microsoft component that opens your dashboard..."));

            using var metaStream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("webview2.json")!;
            using var meta = JsonDocument.Parse(metaStream);
            using var resource = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("webview2-setup.exe")!;
            using var buffer = new MemoryStream();
            resource.CopyTo(buffer);
            var bytes = buffer.ToArray();
            // Before anything is written to disk, the installer must be at least 100000 bytes and
            // its SHA-256 hex must match "Sha256" in the embedded webview2.json, compared
            // case-insensitively.
            if (bytes.Length < 100000
                || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(
                    meta.RootElement.GetProperty("Sha256").GetString(),
                    StringComparison.OrdinalIgnoreCase))
                throw new IOException("No se pudo verificar el componente de Microsoft.");
            var bootstrap = Path.Combine(AppFolder, "MicrosoftEdgeWebview2Setup.exe");
            await File.WriteAllBytesAsync(bootstrap, bytes);
            // This check runs after the bytes are written and before the process starts, with the
            // expected publisher name.
            Authenticode.RequireTrustedPublisher(bootstrap, "Microsoft Corporation");
            using var process = Process.Start(new ProcessStartInfo(bootstrap, "/silent /install")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            }) ?? throw new IOException("No se pudo iniciar la instalacion de WebView2.");
            // The wait gives up after 4 minutes. That ends only the wait, not the installer
            // process, and produces the "still installing" message.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(4));
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException)
            {
                throw new IOException(
                    "Microsoft WebView2 sigue instalando. Vuelve a intentar abrir la app cuando termine.");
            }
            // The installer's exit code isn't read. Success is judged only by checking again for
            // the runtime.
            if (!RuntimePresent())
                throw new IOException(L.T(
                    "Microsoft WebView2 no esta disponible. Comprueba tu conexion y vuelve a instalar la app.",
                    "Microsoft WebView2 is not available. Check your connection and install the app again."));
            File.Delete(bootstrap);
        }

        var source = Environment.ProcessPath ?? throw new IOException("No se pudo encontrar el instalador.");
        // When the app runs under dotnet.exe, ProcessPath is the host rather than the app, so
        // copying it would install the wrong file.
        if (Path.GetFileName(source).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Publica primero el EXE completo antes de instalar la app.");
        var destination = Path.Combine(AppFolder, "DormeDor.exe");
        // If the app already runs from the destination, the copy is skipped and only the shortcuts
        // are refreshed.
        if (!Path.GetFullPath(source).Equals(destination, StringComparison.OrdinalIgnoreCase))
        {
            // The copy goes to a side file first, so a failed copy never leaves a partial
            // DormeDor.exe in place.
            var temporary = destination + ".new";
            File.Copy(source, temporary, overwrite: true);
            try
            {
                // The move runs on the thread pool inside SfPilotSupervisor.AroundExeReplace. Any
                // IOException from it becomes the "close the app" message.
                await Task.Run(() => SfPilotSupervisor.AroundExeReplace(destination,
                    () => File.Move(temporary, destination, overwrite: true)));
            }
            catch (IOException)
            {
                throw new IOException(
                    "Cierra la app DormeDor antes de actualizarla. MT5 puede seguir abierto.");
            }
        }
        // Both shortcuts are named SFShuttle.lnk, so installing again overwrites them.
        CreateShortcut(destination, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        CreateShortcut(destination, Environment.GetFolderPath(Environment.SpecialFolder.Programs));
        return destination;
    }

    private static void CreateShortcut(string target, string folder)
    {
        // GetFolderPath returns an empty string when a special folder doesn't exist, and that case
        // is skipped here.
        if (string.IsNullOrWhiteSpace(folder)) return;
        Directory.CreateDirectory(folder);
        // On Windows both are COM objects, released in finally blocks so the shell instance is freed
        // even if Save fails.
        dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        try
        {
            dynamic shortcut = shell.CreateShortcut(Path.Combine(folder, "SFShuttle.lnk"));
            try
            {
                shortcut.TargetPath = target;
                // IconLocation ",0" selects the first icon embedded in the executable.
                shortcut.Arguments = "--dashboard";
                shortcut.WorkingDirectory = AppFolder;
                shortcut.IconLocation = target + ",0";
                shortcut.Description = L.T("SFShuttle - lanzadera de DormeDor", "SFShuttle - DormeDor launcher");
                shortcut.Save();
            }
            finally { if (Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut); }
        }
        finally { if (Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell); }
    }

    internal static bool IsInternalUrl(string url)
    {
        // An https Uri reports port 443 when no port is given, so only an explicit different port
        // is rejected. For example, ":8443" fails.
        return Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            && parsed.Scheme == "https"
            && parsed.Port == 443
            && parsed.Host.Equals("dashboard.dormedor-ai.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts "/sfpilot" and paths under "/sfpilot/", but not "/sfpilotx".
    /// </summary>
    internal static bool IsSfPilotPage(string url) => IsInternalUrl(url)
        && Uri.TryCreate(url, UriKind.Absolute, out var parsed)
        && (parsed.AbsolutePath.Equals("/sfpilot", StringComparison.OrdinalIgnoreCase)
            || parsed.AbsolutePath.StartsWith("/sfpilot/", StringComparison.OrdinalIgnoreCase));

    internal static bool IsGoogleAuthUrl(string url)
    {
        // There is no port check here, unlike IsInternalUrl.
        return Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            && parsed.Scheme == "https"
            && parsed.Host.Equals("accounts.google.com", StringComparison.OrdinalIgnoreCase);
    }

    internal static string BuildSetupConfirmationScript(string session, string login, string nonce)
    {
        // Only hex and digit values are accepted, and JsonSerializer quotes each one, so a value
        // can't change the structure of the generated script.
        if (!Regex.IsMatch(session, "^[a-f0-9]{32}$")
            || !Regex.IsMatch(login, "^[0-9]{1,20}$")
            || !Regex.IsMatch(nonce, "^[a-f0-9]{32}$"))
            throw new ArgumentException("Invalid setup confirmation identity.");

        // The script does nothing unless the origin matches, and posts nothing if localStorage has
        // no sf_token. It sends the language it just stored only if that language is "es" or "en".
        // code stays 0 when fetch throws, and setup_ack is posted with the session, the nonce and
        // the status in every case that reaches the fetch.
        return "void(async()=>{if(location.origin!==" + JsonSerializer.Serialize(Origin) + ")return;"
            + "localStorage.setItem('sf_locale'," + JsonSerializer.Serialize(L.Language) + ");"
            + "const t=localStorage.getItem('sf_token');if(!t)return;"
            + "const body={session:" + JsonSerializer.Serialize(session)
            + ",account_login:" + JsonSerializer.Serialize(login) + "};"
            + "const lang=localStorage.getItem('sf_locale');if(lang==='es'||lang==='en')body.language=lang;"
            + "let code=0;try{const r=await fetch('https://api.dormedor-ai.com/api/setup/desktop-connected',{method:'POST',headers:{'Content-Type':'application/json','Authorization':'Bearer '+t},body:JSON.stringify(body)});code=r.status;}catch{}"
            + "chrome.webview.postMessage({op:'setup_ack',session:" + JsonSerializer.Serialize(session)
            + ",nonce:" + JsonSerializer.Serialize(nonce) + ",code});})()";
    }

    internal static void OpenExternal(string url)
    {
        // Only absolute http, https and mailto addresses are passed on; anything else is ignored
        // without an error.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp
                && parsed.Scheme != Uri.UriSchemeMailto))
            return;
        Process.OpenAddress(parsed.AbsoluteUri);
    }

    /// <summary>
    /// RememberSetup sets CreatedUtc, and its one-day cutoff is measured from that value.
    /// </summary>
    internal sealed record PendingSetup(string Session, string DataFolder, DateTimeOffset CreatedUtc);
}
