/*
 * Installs an EA binary, its preset and a startup profile into one MT5 terminal's data folder, and
 * can later replace only the binary. Install and UpdateEa take the same named mutex, derived from
 * a hash of the full data-folder path, so only one setup runs per terminal. Both also refuse
 * terminals whose build is lower than the EA's or whose process is running. Every target path
 * passes Under and EnsureNoLinks, and every write goes through AtomicWrite. Earlier contents are
 * backed up and restored in reverse if a write fails. receipt.json records the outcome, and
 * LaunchInfo and ForgetBrokerPasswordAsync later use its profile path.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace PelraRix;

internal static class Installer
{
    internal const string ServiceUrl = "https://api.dormedor-ai.com";
    /// <summary>
    /// Shared encoder for the preset, the startup profile, the stripped profile and the path text
    /// hashed into the mutex name.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>
    /// The token and setup session go into DormeDorEA.set as two CRLF-terminated lines, inserted
    /// exactly as given.
    /// </summary>
    internal static string Preset(InstallOptions options) =>
        $"InpToken={options.Token}\r\nInpSetupSession={options.Session}\r\n";

    /// <summary>
    /// The [Common] broker section appears only when the broker details are complete. Without it
    /// the profile only enables experts and starts DormeDorEA with the preset written alongside.
    /// </summary>
    internal static string Startup(InstallOptions options) =>
        (options.Broker?.Complete == true
            ? $"[Common]\r\nLogin={options.Broker.Login}\r\nPassword={options.Broker.Password}\r\nServer={options.Broker.Server}\r\nKeepPrivate=1\r\n\r\n"
            : "") +
        "[Experts]\r\nEnabled=1\r\nAllowLiveTrading=1\r\nAllowDllImport=0\r\n" +
        "[StartUp]\r\nExpert=DormeDor\\DormeDorEA\r\nExpertParameters=DormeDorEA.set\r\n" +
        $"Symbol={options.Symbol}\r\nPeriod={options.Period}\r\n";

    // The build an .ex5 was compiled against: two bytes at offset 6,
    // after its "EX5" signature.
    internal static int? Ex5Build(byte[] ex5)
    {
        // At least 8 bytes are needed so offsets 6 and 7 exist, plus the signature; anything else
        // counts as an unknown build.
        if (ex5.Length < 8 || ex5[0] != (byte)'E' || ex5[1] != (byte)'X' || ex5[2] != (byte)'5')
        {
            return null;
        }
        // BitConverter reads in machine byte order, little-endian on x86/x64: bytes 0x6C, 0x10 at
        // offsets 6 and 7 give 0x106C = 4204.
        var build = BitConverter.ToUInt16(ex5, 6);
        // A zero build is treated as unstamped, so it never takes part in a comparison.
        return build > 0 ? build : null;
    }

    // The terminal's build number, as stamped in its executable's FilePrivatePart.
    internal static int? TerminalBuild(Terminal terminal)
    {
        try
        {
            // FilePrivatePart is the fourth component of the file version; zero is treated as
            // unknown.
            var build = FileVersionInfo.GetVersionInfo(terminal.ExePath).FilePrivatePart;
            return build > 0 ? build : null;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException)
        {
            // A missing executable or a malformed path gives an unknown build instead of an
            // exception.
            return null;
        }
    }

    // A terminal or EA whose build cannot be read is let through rather than
    // blocked.
    internal static bool TerminalTooOld(
        Terminal terminal,
        Artifact artifact,
        Func<Terminal, int?>? terminalBuild = null)
    {
        // Callers can substitute the build lookup; by default the executable's version stamp is
        // read.
        var terminalVersion = (terminalBuild ?? TerminalBuild)(terminal);
        var eaBuild = Ex5Build(artifact.Bytes);
        // True only when both builds are known and the terminal's is strictly lower. With a
        // terminal at 4100 and an EA at 4200 it is true; equal builds pass.
        return terminalVersion is { } built && eaBuild is { } required && built < required;
    }

    /// <summary>
    /// Returns the receipt after all three files and receipt.json are written. It throws on a held
    /// lock, an old terminal, a running terminal, a vanished installation, a link in a path or a
    /// path outside the data folder. beforeWrite receives each target path just before that path is
    /// written.
    /// </summary>
    internal static InstallReceipt Install(
        Terminal terminal,
        Artifact artifact,
        InstallOptions options,
        Func<Terminal, bool>? isRunning = null,
        Action<string>? beforeWrite = null,
        Func<Terminal, int?>? terminalBuild = null)
    {
        // Both inputs are validated before any lock is taken or any file is touched.
        options.Validate();
        artifact.Validate();
        // The first 24 hex characters of the SHA-256 of the full data-folder path. UpdateEa
        // derives its name the same way, so the two share one lock per folder.
        var terminalHash = Convert.ToHexString(SHA256.HashData(Utf8.GetBytes(Path.GetFullPath(terminal.DataFolder))))[..24];
        // The Local\ prefix scopes the mutex to the current Windows session.
        using var mutex = new Mutex(false, $@"Local\PelraRix-{terminalHash}");
        var owned = false;
        try
        {
            // A zero timeout tests the lock without waiting, so a concurrent setup is refused at
            // once.
            owned = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // An earlier owner ended without releasing; the wait still grants ownership to this
            // thread.
            owned = true;
        }
        if (!owned)
        {
            throw new IOException("Ya hay una instalacion de DormeDor en curso para este MT5.");
        }
        try
        {
            // Checked once more under the single-instance lock, not just at
            // the start of preparation: a terminal replaced or downgraded
            // between the moment its folder was chosen and an installation
            // starting here must be refused just the same.
            if (TerminalTooOld(terminal, artifact, terminalBuild))
            {
                throw new IOException(L.T(
                    "Este MetaTrader 5 es demasiado antiguo para este asesor. Actualizalo y vuelve a instalar.",
                    "This MetaTrader 5 is too old for this EA. Update it and install again."));
            }
            if ((isRunning ?? IsRunning)(terminal))
            {
                throw new IOException("Cierra el MT5 seleccionado antes de instalar. Los demas pueden seguir abiertos.");
            }
            // The folder must still hold MQL5 and the executable at the moment of installing.
            if (!Directory.Exists(Path.Combine(terminal.DataFolder, "MQL5")) || !File.Exists(terminal.ExePath))
            {
                throw new DirectoryNotFoundException("La instalacion de MetaTrader 5 ya no esta disponible.");
            }
            var root = Path.GetFullPath(terminal.DataFolder);
            // The root and each new directory are checked for reparse points before anything is
            // created beneath them.
            EnsureNoLinks(root);
            var stateDirectory = Under(root, "PelraRix");
            EnsureNoLinks(stateDirectory);
            Directory.CreateDirectory(stateDirectory);
            // Owner-only access, because the state folder later holds the profile and receipt.
            RestrictDirectory(stateDirectory);
            // The session becomes a path segment, and Under throws if it resolves outside the data
            // folder.
            var backupDirectory = Under(root, "PelraRix/backups/" + options.Session);
            EnsureNoLinks(backupDirectory);
            Directory.CreateDirectory(backupDirectory);
            RestrictDirectory(backupDirectory);
            var files = new Dictionary<string, byte[]>
            {
                ["MQL5/Experts/DormeDor/DormeDorEA.ex5"] = artifact.Bytes,
                ["MQL5/Presets/DormeDorEA.set"] = Utf8.GetBytes(Preset(options)),
                ["PelraRix/start.ini"] = Utf8.GetBytes(Startup(options))
            };
            var backups = new Dictionary<string, byte[]?>();
            // Every existing target is snapshotted before the first write. The copy goes both to
            // memory and to the backup folder, under its bare file name; the three file names
            // differ, so copies never collide. A null entry means the file did not exist, which
            // rollback turns into a delete.
            foreach (var (relative, _) in files)
            {
                var path = Under(root, relative);
                EnsureNoLinks(path);
                backups[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
                if (backups[path] is { } previous)
                {
                    AtomicWrite(Path.Combine(backupDirectory, Path.GetFileName(path)), previous);
                }
            }
            // Only completed writes are recorded, so rollback never touches a file this run has
            // not written.
            var written = new List<string>();
            try
            {
                foreach (var (relative, bytes) in files)
                {
                    var path = Under(root, relative);
                    beforeWrite?.Invoke(path);
                    // Checked again before each file. A terminal that started mid-install throws
                    // here, and the catch below restores what was already written.
                    if ((isRunning ?? IsRunning)(terminal))
                    {
                        throw new IOException("MT5 se ha abierto durante la instalacion. Se restauraran los archivos anteriores.");
                    }
                    EnsureNoLinks(path);
                    // The .set carries the token, so AtomicWrite restricts its temporary file
                    // before the bytes go in. Access is restricted again on the final path after
                    // the move.
                    AtomicWrite(path, bytes, path.EndsWith(".set", StringComparison.OrdinalIgnoreCase));
                    written.Add(path);
                    if (path.EndsWith(".set", StringComparison.OrdinalIgnoreCase))
                    {
                        RestrictFile(path);
                    }
                }
                var receipt = new InstallReceipt(
                    root,
                    options.Session,
                    backupDirectory,
                    Under(root, "PelraRix/start.ini"),
                    Under(root, "MQL5/Presets/DormeDorEA.set"),
                    artifact.Manifest.Sha256,
                    DateTimeOffset.UtcNow.ToString("O"),
                    artifact.Manifest.EaVersion);
                // The receipt is written last and inside the try, so a failure here still rolls
                // back the three files.
                AtomicWrite(Under(root, "PelraRix/receipt.json"), JsonSerializer.SerializeToUtf8Bytes(receipt));
                return receipt;
            }
            catch
            {
                // Files are restored newest first. Each restore catches its own failure, so one
                // failed file does not stop the others.
                var restoreFailures = new List<Exception>();
                foreach (var path in written.AsEnumerable().Reverse())
                {
                    try
                    {
                        if (backups[path] is { } previous)
                        {
                            AtomicWrite(path, previous, path.EndsWith(".set", StringComparison.OrdinalIgnoreCase));
                            if (path.EndsWith(".set", StringComparison.OrdinalIgnoreCase))
                            {
                                RestrictFile(path);
                            }
                        }
                        else
                        {
                            // The file did not exist before this run, so removing it returns the
                            // folder to its previous state.
                            File.Delete(path);
                        }
                    }
                    catch (Exception restore)
                    {
                        restoreFailures.Add(restore);
                    }
                }
                // If any restore failed, the thrown error names the backup folder that still holds
                // the earlier copies. Otherwise the original exception is rethrown unchanged.
                if (restoreFailures.Count > 0)
                {
                    throw new IOException("No se pudo restaurar todo. Conserva la copia de seguridad en " + backupDirectory, new AggregateException(restoreFailures));
                }
                throw;
            }
        }
        finally
        {
            // ReleaseMutex throws when called by a non-owner, so the lock is released only after a
            // successful acquire.
            if (owned)
            {
                mutex.ReleaseMutex();
            }
        }
    }

    // Replaces only the EA binary and keeps every other setting. Never
    // installs a version older than the one recorded or than the floor.
    // Returns false, untouched, whenever the terminal's setup lock is held
    // or the MT5 terminal is open.
    internal static bool UpdateEa(
        Terminal terminal,
        Artifact artifact,
        InstallReceipt receipt,
        Func<Terminal, bool>? isRunning = null,
        string? floor = null,
        Func<Terminal, int?>? terminalBuild = null)
    {
        // Version and floor checks run before any lock, so a refused update changes nothing.
        artifact.Validate();
        if (!artifact.Manifest.Channel.Equals("released", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Solo una version publicada puede actualizar el asesor automaticamente.");
        }
        // If the recorded version fails EaService.EsVersionValida, this comparison is skipped and
        // does not block the update.
        if (EaService.EsVersionValida(receipt.EaVersion) && EaService.EsMasNuevo(receipt.EaVersion, artifact.Manifest.EaVersion))
        {
            return false;
        }
        // A supplied floor replaces the one from EaService.Floor.
        var minimum = floor ?? EaService.Floor();
        if (EaService.EsVersionValida(minimum) && EaService.EsMasNuevo(minimum, artifact.Manifest.EaVersion))
        {
            return false;
        }
        // An EA is never written onto a terminal too old for it. Skipping
        // before any lock is taken means being refused changes nothing.
        if (TerminalTooOld(terminal, artifact, terminalBuild))
        {
            return false;
        }

        var dataFolder = Path.GetFullPath(terminal.DataFolder);
        // The full paths are compared without regard to case, so a receipt from another terminal
        // is refused.
        if (!Path.GetFullPath(receipt.DataFolder).Equals(dataFolder, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("El registro de instalacion no pertenece a este MT5.");
        }

        // A terminal that already runs the release this EA was built from
        // has nothing to update; returning before anything changes on disk
        // also spares the backup folders a byte-identical copy per launch.
        var eaFile = Under(dataFolder, "MQL5/Experts/DormeDor/DormeDorEA.ex5");
        // Convert.ToHexString yields uppercase, so the manifest hash matches in either case.
        if (File.Exists(eaFile) &&
            Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(eaFile))).Equals(artifact.Manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // An open terminal keeps the previous .ex5 loaded; the update is
        // deferred rather than half-applied.
        if ((isRunning ?? IsRunning)(terminal))
        {
            return false;
        }

        // This is the same name Install builds, because dataFolder is the same full path.
        var terminalHash = Convert.ToHexString(SHA256.HashData(Utf8.GetBytes(dataFolder)))[..24];
        using var mutex = new Mutex(false, $@"Local\PelraRix-{terminalHash}");
        bool owned;
        try
        {
            owned = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            owned = true;
        }
        if (!owned)
        {
            // Contention defers the update instead of throwing, as the summary above states.
            return false;
        }

        try
        {
            // Checked again under the lock so this still holds if MT5 opened
            // after the early check and before ownership was taken.
            if ((isRunning ?? IsRunning)(terminal))
            {
                return false;
            }

            EnsureNoLinks(dataFolder);
            EnsureNoLinks(eaFile);

            // Each update gets a fresh GUID folder, so repeated updates never overwrite an earlier
            // backup.
            var backupDirectory = Under(dataFolder, "PelraRix/backups/update-" + Guid.NewGuid().ToString("N"));
            EnsureNoLinks(backupDirectory);
            Directory.CreateDirectory(backupDirectory);
            RestrictDirectory(backupDirectory);
            // The previous binary is kept in memory for rollback; null means there was none to
            // restore.
            var previousEa = File.Exists(eaFile) ? File.ReadAllBytes(eaFile) : null;
            if (previousEa is not null)
            {
                AtomicWrite(Path.Combine(backupDirectory, "DormeDorEA.ex5"), previousEa);
            }

            try
            {
                AtomicWrite(eaFile, artifact.Bytes);
                // The with-expression keeps the data folder, session and the profile and preset
                // paths from the original installation.
                var updated = receipt with
                {
                    BackupDirectory = backupDirectory,
                    EaSha256 = artifact.Manifest.Sha256,
                    CreatedUtc = DateTimeOffset.UtcNow.ToString("O"),
                    EaVersion = artifact.Manifest.EaVersion
                };
                // A failed receipt write leaves the old receipt intact, since AtomicWrite only
                // replaces it on success. The catch then puts the old binary back.
                AtomicWrite(Under(dataFolder, "PelraRix/receipt.json"), JsonSerializer.SerializeToUtf8Bytes(updated));
                return true;
            }
            catch
            {
                // With no earlier binary the new one is deleted; otherwise the earlier bytes are
                // rewritten. The original exception is rethrown either way.
                if (previousEa is null)
                {
                    File.Delete(eaFile);
                }
                else
                {
                    AtomicWrite(eaFile, previousEa);
                }
                throw;
            }
        }
        finally
        {
            if (owned)
            {
                mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Returns true if any terminal64 process runs this terminal's executable, or if a live one
    /// cannot be identified. It returns false only when every such process is shown to be different
    /// or already gone.
    /// </summary>
    internal static bool IsRunning(Terminal terminal)
    {
        foreach (var process in Process.GetProcessesByName("terminal64"))
        {
            // Each Process handle is disposed whether or not it matched.
            using (process)
            {
                try
                {
                    var path = process.MainModule?.FileName;
                    if (path is null)
                    {
                        // A process with no readable main module is counted as running, never as
                        // absent.
                        return true;
                    }
                    if (Path.GetFullPath(path).Equals(Path.GetFullPath(terminal.ExePath), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
                {
                    // Access-protected and elevated terminals can refuse the
                    // module query, so an unidentifiable terminal64 can never
                    // be treated as absent. A process that exists no more is
                    // nobody's terminal and never blocks an installation.
                    if (!process.HasExited)
                    {
                        return true;
                    }
                    continue;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Builds the start command for the terminal with the profile recorded in the receipt, which
    /// points the terminal at the startup profile.
    /// </summary>
    internal static ProcessStartInfo LaunchInfo(Terminal terminal, InstallReceipt receipt)
    {
        var info = new ProcessStartInfo(terminal.ExePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(terminal.ExePath)!
        };
        if (terminal.Portable)
        {
            info.ArgumentList.Add("/portable");
        }
        info.ArgumentList.Add("/config:" + receipt.IniPath);
        return info;
    }

    /// <summary>
    /// Waits 15 seconds by default, then rewrites the profile without any line starting with
    /// "Password=" (ignoring case). The result stays owner-only. For example,
    /// "Login=1\r\nPassword=x\r\n" becomes "Login=1\r\n". A missing profile is left alone.
    /// </summary>
    internal static async Task ForgetBrokerPasswordAsync(InstallReceipt receipt, TimeSpan? delay = null)
    {
        await Task.Delay(delay ?? TimeSpan.FromSeconds(15));
        try
        {
            if (!File.Exists(receipt.IniPath))
            {
                return;
            }
            var lines = File.ReadAllLines(receipt.IniPath);
            AtomicWrite(receipt.IniPath, Utf8.GetBytes(string.Join("\r\n", lines.Where(line => !line.StartsWith("Password=", StringComparison.OrdinalIgnoreCase))) + "\r\n"), true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The terminal may still be reading the file; an otherwise
            // completed setup is never aborted.
        }
    }

    // Joins root with a relative path and refuses anything that, after
    // normalization, resolves outside root.
    internal static string Under(string root, string relative)
    {
        // The prefix always ends in exactly one separator, so root C:\T does not accept the
        // sibling C:\TX. For example, "../X/a" resolves to C:\X\a and throws. A rooted relative
        // path replaces the prefix in Path.Combine and is caught by the same check.
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(prefix, relative));
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Ruta fuera del terminal seleccionado.");
        }
        return full;
    }

    /// <summary>
    /// Walks from the path up through each parent to the drive root and throws at the first
    /// existing component marked as a reparse point. Components that do not exist yet are skipped,
    /// so paths can be checked before they are created.
    /// </summary>
    private static void EnsureNoLinks(string path)
    {
        var current = new FileInfo(Path.GetFullPath(path));
        while (current is not null)
        {
            if ((File.Exists(current.FullName) || Directory.Exists(current.FullName)) &&
                (File.GetAttributes(current.FullName) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException(L.T("La carpeta contiene un enlace. Selecciona la carpeta fisica de MT5.", "That folder contains a link. Select the real MT5 folder."));
            }
            // FileInfo.Directory is null at the root, which ends the walk.
            current = current.Directory is { } directory ? new FileInfo(directory.FullName) : null;
        }
    }

    /// <summary>
    /// The temporary file sits beside the target, so the final move is a rename within one volume.
    /// The target therefore holds either its old bytes or all the new ones.
    /// </summary>
    private static void AtomicWrite(string target, byte[] bytes, bool restricted = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temp = target + ".sf-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails if the temporary name already exists. The file is created empty
            // first, so restriction applies before any content lands in it.
            using (new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
            }
            if (restricted)
            {
                RestrictFile(temp);
            }
            using (var stream = new FileStream(temp, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // The bytes are flushed to disk before the rename that publishes them.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, target, overwrite: true);
        }
        finally
        {
            // If anything failed before the move, the leftover temporary file is removed.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Replaces the file's ACL with a protected one that drops inherited entries. Full control goes
    /// only to the current user, LocalSystem and the Administrators group. Elsewhere the mode is
    /// set to 0600.
    /// </summary>
    private static void RestrictFile(string path)
    {
        // Where the OS has no Windows ACLs, owner-only permissions keep the same intent.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return;
        }
        var security = new FileSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in AllowedSids())
        {
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));
        }
        new FileInfo(path).SetAccessControl(security);
    }

    /// <summary>
    /// Same as RestrictFile, but the entries are inherited by child folders and files, and the Unix
    /// mode is 0700.
    /// </summary>
    private static void RestrictDirectory(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return;
        }
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in AllowedSids())
        {
            security.AddAccessRule(new FileSystemAccessRule(
                sid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
        new DirectoryInfo(path).SetAccessControl(security);
    }

    /// <summary>
    /// Reached only from the Windows branches above, where the current identity is available.
    /// </summary>
    private static IEnumerable<SecurityIdentifier> AllowedSids() =>
    [
        WindowsIdentity.GetCurrent().User!,
        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
    ];
}
