/*
 * Finds MetaTrader 5 terminals and checks the inputs for installing an expert advisor. Find scans
 * the per-user MetaQuotes Terminal data folders and follows each origin.txt to terminal64.exe. It
 * then adds portable installs, either from the given candidates or from the folders of running
 * terminal64 processes. FromSelectedExe calls Find to map a chosen executable back to a detected
 * terminal. The records hold credentials, install options and a receipt, and each Validate method
 * throws on the first rule that fails.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace PelraRix;

internal static class TerminalDiscovery
{
    internal static List<Terminal> Find(string? appData = null, IEnumerable<string>? portableCandidates = null)
    {
        // Keyed by full folder path, ignoring case, so a folder found twice stays as one entry;
        // the later TryAdd keeps the data-folder entry over a portable one.
        Dictionary<string, Terminal> found = new(StringComparer.OrdinalIgnoreCase);

        var root = Path.Combine(appData ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MetaQuotes", "Terminal");
        foreach (var dir in SafeDirectories(root))
        {
            // Only folders named by exactly 32 hex characters that contain MQL5 count as data
            // folders.
            if (!Regex.IsMatch(Path.GetFileName(dir), "^[0-9a-fA-F]{32}$") || !Directory.Exists(Path.Combine(dir, "MQL5"))) continue;
            try
            {
                // origin.txt names the install directory, sometimes quoted, so whitespace is
                // trimmed before quotes. A read failure skips only this folder.
                var origin = File.ReadAllText(Path.Combine(dir, "origin.txt")).Trim().Trim('"');
                var exe = Path.Combine(origin, "terminal64.exe");
                if (File.Exists(exe)) found[Path.GetFullPath(dir)] = new(Path.GetFullPath(dir), Path.GetFullPath(exe), false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        }

        // When candidates are passed, even an empty list, the process scan is skipped.
        foreach (var dir in portableCandidates ?? RunningFolders())
        {
            string full = Path.GetFullPath(dir);
            if (Directory.Exists(Path.Combine(full, "MQL5")) && File.Exists(Path.Combine(full, "terminal64.exe")))
                found.TryAdd(full, new(full, Path.Combine(full, "terminal64.exe"), true));
        }
        // Sorted by Name for a stable display order.
        return found.Values.OrderBy(x => x.Name).ToList();
    }

    internal static Terminal FromSelectedExe(string exe)
    {
        exe = Path.GetFullPath(exe);
        if (!File.Exists(exe) || !Path.GetFileName(exe).Equals("terminal64.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(L.T(
                "Selecciona terminal64.exe de MetaTrader 5.",
                "Select MetaTrader 5's terminal64.exe."));
        // A terminal already detected through its data folder wins. Otherwise the exe's own folder
        // is treated as portable, provided it holds MQL5.
        var detected = Find().FirstOrDefault(t => t.ExePath.Equals(exe, StringComparison.OrdinalIgnoreCase));
        if (detected != null) return detected;
        var dir = Path.GetDirectoryName(exe)!;
        if (Directory.Exists(Path.Combine(dir, "MQL5"))) return new(dir, exe, true);
        throw new InvalidDataException("Abre este MT5 una vez para crear su carpeta de datos y vuelve a detectar.");
    }

    private static IEnumerable<string> SafeDirectories(string path)
    {
        // A missing or unreadable root yields no folders instead of an exception.
        try { return Directory.Exists(path) ? Directory.GetDirectories(path) : Array.Empty<string>(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    private static IEnumerable<string> RunningFolders()
    {
        var result = new List<string>();
        foreach (var process in Process.GetProcessesByName("terminal64"))
        {
            // Each Process is disposed, including ones whose module cannot be read.
            using (process)
            {
                // Reading MainModule can throw for processes this user cannot inspect or that have
                // exited; such processes are skipped.
                try { if (process.MainModule?.FileName is { } file) result.Add(Path.GetDirectoryName(file)!); }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
            }
        }
        return result;
    }
}

/// <summary>
/// Optional trade-account credentials. All fields must be supplied together.
/// </summary>
internal sealed record BrokerCredentials(string Login, string Password, string Server)
{
    /// <summary>
    /// Whitespace-only values count as missing.
    /// </summary>
    internal bool Complete => !string.IsNullOrWhiteSpace(Login) && !string.IsNullOrWhiteSpace(Password) && !string.IsNullOrWhiteSpace(Server);

    internal void Validate()
    {
        if (!Complete) throw new ArgumentException(L.T("Completa login, contrasena y servidor del broker, o deja los tres vacios.", "Complete broker login, password and server, or leave all three empty."));
        if (!Regex.IsMatch(Login, "^[0-9]{1,20}$")) throw new ArgumentException(L.T("El login de MT5 debe contener solo numeros.", "The MT5 login must contain numbers only."));
        // Passwords must be 1 to 128 characters with no NUL or line breaks.
        if (Password.Length is < 1 or > 128 || Password.Any(c => c is '\0' or '\n' or '\r')) throw new ArgumentException(L.T("La contrasena del broker no es valida.", "The broker password is invalid."));
        if (!Regex.IsMatch(Server, "^[A-Za-z0-9 ._()/-]{1,100}$")) throw new ArgumentException(L.T("El servidor del broker no es valido.", "The broker server is invalid."));
    }
}

internal sealed record InstallOptions(
    string Token,
    string Symbol,
    string Period,
    bool AllowTrading,
    string Session,
    BrokerCredentials? Broker = null)
{
    internal void Validate()
    {
        if (!Regex.IsMatch(Token, "^[A-Za-z0-9_-]{16,256}$")) throw new ArgumentException(L.T("Pega el token del asesor que aparece en tu panel DormeDor.", "Paste the EA token shown in your DormeDor dashboard."));
        if (!Regex.IsMatch(Symbol, "^[A-Za-z0-9_.#!+-]{1,40}$")) throw new ArgumentException(L.T("Introduce el nombre exacto de un simbolo disponible en tu broker.", "Enter the exact name of a symbol available at your broker."));
        // Only these seven timeframes are accepted, compared case-sensitively.
        if (!new[] { "M1", "M5", "M15", "M30", "H1", "H4", "D1" }.Contains(Period)) throw new ArgumentException(L.T("Selecciona un periodo valido.", "Select a valid timeframe."));
        if (!Regex.IsMatch(Session, "^[a-f0-9]{32}$")) throw new ArgumentException(L.T("Sesion de instalacion no valida.", "Invalid installation session."));
        if (!AllowTrading) throw new ArgumentException("Confirma el permiso para operar antes de conectar el asesor.");
        // Credentials are checked only if any field is non-blank, and all three blank means none.
        // For example, Login "123" with an empty Password reaches Validate, where Complete is
        // false, so it throws.
        if (Broker is { } broker && !(string.IsNullOrWhiteSpace(broker.Login) && string.IsNullOrWhiteSpace(broker.Password) && string.IsNullOrWhiteSpace(broker.Server))) broker.Validate();
    }
}

/// <summary>
/// Records one install as strings: data folder, session, backup, ini and preset paths, the EA's
/// SHA-256 and the UTC creation time.
/// </summary>
internal sealed record InstallReceipt(
    string DataFolder,
    string Session,
    string BackupDirectory,
    string IniPath,
    string PresetPath,
    string EaSha256,
    string CreatedUtc,
    string? EaVersion = null);
