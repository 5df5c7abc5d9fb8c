/*
 * Checks a fixed manifest address for a newer signed launcher build, downloads it into a per-user
 * updates folder, and records it in a marker file. On the next start of the installed exe,
 * TryStartPendingUpdate checks that marker again and launches the staged exe with --apply-update,
 * its own process id and the expected hash, and tells the caller to exit. ApplyPendingUpdate runs
 * inside that staged copy: it waits for the parent to exit, hashes itself again, swaps itself in
 * for the installed exe and relaunches it with --dashboard. The marker file is the only state
 * shared by these steps, and each step reads and checks it again. Separate methods push the best
 * EA artifact into each detected terminal that already has an install receipt.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PelraRix;

/// <summary>Actualiza el launcher portable y, al arrancarlo, los EA de los terminales (un clic, sin la terminal).</summary>
internal static class UpdateService
{
    /// <summary>
    /// The manifest must come from exactly this address, because CheckAndStageAsync compares the
    /// final request URI against this string and rejects any redirect.
    /// </summary>
    internal const string ManifestUrl = "https://api.dormedor-ai.com/api/setup/windows/latest.json";
    /// <summary>Firma actual.</summary>
    internal const string ExpectedPublisher = "DormeDor AI";

    /// <summary>Identidad visible de esta build: deriva de su versión de ensamblado
    /// (alineada con la tienda: versión = tag del release). 1.3.12 → "1.3.12".</summary>
    internal static string VersionVisible =>
        (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
         ?? new Version(0, 0)).ToString(3);

    /// <summary>Título de la ventana del launcher con su versión (p. ej. "SFShuttle 1.3.13 - DormeDor Launcher").</summary>
    internal static string TituloVentana => "SFShuttle " + VersionVisible + " - DormeDor Launcher";

    /// <summary>
    /// Properties map to snake_case JSON keys. Signature defaults to empty, so a manifest without
    /// it still deserializes, and whether it is accepted is left to the signature check in
    /// ValidateManifest.
    /// </summary>
    internal sealed record UpdateManifest(
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("exe_url")] string ExeUrl,
        [property: JsonPropertyName("sha256")] string Sha256,
        [property: JsonPropertyName("size")] long Size,
        [property: JsonPropertyName("published_at")] string PublishedAt,
        [property: JsonPropertyName("signature")] string Signature = "");

    /// <summary>
    /// Path is the staged exe. The pair is serialized to pending.json and read back on a later
    /// start.
    /// </summary>
    internal sealed record PendingUpdate(UpdateManifest Manifest, string Path);

    /// <summary>
    /// The staged helper must run from under this per-user folder, or ApplyPendingUpdate refuses
    /// with code 3.
    /// </summary>
    private static string UpdateFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DormeDor", "Updates");
    private static string MarkerFile => Path.Combine(UpdateFolder, "pending.json");
    private static string InstalledExe => Path.Combine(DashboardApp.AppFolder, "DormeDor.exe");

    /// <summary>
    /// Returns true only when a newer, validated exe is on disk and the marker points to it.
    /// Nothing is applied here. Network, HTTP and validation failures propagate as exceptions.
    /// </summary>
    internal static async Task<bool> CheckAndStageAsync(CancellationToken cancellationToken = default)
    {
        // The same client fetches both the manifest and the exe.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DormeDorDashboard/1.1");

        using var response = await client.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // A 404 means nothing is published. Any other non-success status throws on the next line.
        if (response.StatusCode == HttpStatusCode.NotFound) { return false; } // nada publicado = nada que actualizar
        response.EnsureSuccessStatusCode();
        // RequestUri holds the address after any redirects HttpClient followed, so a redirect
        // fails this exact string comparison.
        if (response.RequestMessage?.RequestUri?.AbsoluteUri != ManifestUrl)
        {
            throw new IOException("El manifiesto de actualizacion fue redirigido fuera de su origen fijo.");
        }
        // A missing Content-Length passes, because the pattern does not match null. Only a
        // declared length above 64 KiB is rejected.
        if (response.Content.Headers.ContentLength is > 65_536)
        {
            throw new IOException("El manifiesto de actualizacion es demasiado grande.");
        }

        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // A JSON literal null deserializes to null and becomes this exception. Malformed JSON
        // throws JsonException to the caller.
        var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, cancellationToken: cancellationToken)
            ?? throw new InvalidDataException("El manifiesto de actualizacion esta vacio.");

        // el manifiesto se ejecuta en el siguiente arranque: sin firma, ni se lee
        ValidateManifest(manifest);

        // If the assembly has no version, it counts as 0.0, so any valid remote version is newer.
        var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
        if (!Version.TryParse(manifest.Version, out var remote) || remote <= current) { return false; }

        Directory.CreateDirectory(UpdateFolder);
        // The name depends only on the version. A file left by an earlier run with the right size
        // and hash is reused without downloading.
        var destination = Path.Combine(UpdateFolder, $"PelraRix-{remote}.exe");
        if (!ValidFile(destination, manifest.Sha256, manifest.Size))
        {
            // Bytes go to a unique temp name, so a partial download never sits at destination. The
            // finally block removes it if it was not moved.
            var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using var download = await client.GetAsync(manifest.ExeUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                download.EnsureSuccessStatusCode();
                var finalUri = download.RequestMessage?.RequestUri
                    ?? throw new IOException("La descarga no tiene un origen verificable.");
                // The address reached after redirects must pass the same scheme, host and path
                // rules as the manifest's URL.
                EnsureDownloadUri(finalUri);
                // A declared length is only a hint. When it is absent, the byte count in the loop
                // enforces the size.
                if (download.Content.Headers.ContentLength is { } lengthHint
                    && lengthHint != manifest.Size)
                {
                    throw new IOException("El tamano anunciado de la actualizacion no coincide.");
                }
                long total = 0;
                using (var input = await download.Content.ReadAsStreamAsync(cancellationToken))
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81_920];
                    int count;
                    while ((count = await input.ReadAsync(buffer, cancellationToken)) > 0)
                    {
                        total += count;
                        // Stops as soon as the running total passes the manifest size or 512 MiB,
                        // so an oversized body is never fully written.
                        if (total > manifest.Size || total > 512L * 1024 * 1024)
                        {
                            throw new IOException("La actualizacion supera el tamano autorizado.");
                        }
                        await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                    }
                    await output.FlushAsync(cancellationToken);
                }
                // A stream that ends early leaves total below Size and is rejected before hashing.
                if (total != manifest.Size) { throw new IOException("La descarga de la actualizacion esta incompleta."); }

                if (!ValidFile(temporary, manifest.Sha256, manifest.Size)) { throw new IOException("El hash de la actualizacion no coincide."); }
                // The file is moved only after its hash matches. Overwrite replaces a stale file
                // of the same version.
                File.Move(temporary, destination, overwrite: true);
            }
            finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
        }

        // The marker is rewritten even when the file was already valid, so an earlier staged
        // version is superseded.
        SaveMarker(new PendingUpdate(manifest, destination));
        return true;
    }

    /// <summary>Si hay marca pendiente válida, lanza el helper de relevo; true = este proceso debe salir.</summary>
    internal static bool TryStartPendingUpdate()
    {
        try
        {
            // Only a process running from the installed exe's path hands over. Started from any
            // other path, it returns false and keeps running.
            if (!Path.GetFullPath(Environment.ProcessPath ?? "").Equals(Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase)) { return false; }
            var pending = ReadMarker();
            // The marker comes from disk, so its signature is verified again here rather than
            // trusted from staging.
            if (pending is null || !Version.TryParse(pending.Manifest.Version, out var remote) || !UpdateSignature.Verify(pending.Manifest)) { return false; }
            var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
            // A marker for a version at or below the running one is stale and is removed.
            if (remote <= current) { TryDeleteMarker(); return false; }

            // The trailing separator stops a sibling folder such as ...\Updates2 from passing the
            // prefix test.
            var root = Path.GetFullPath(UpdateFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(pending.Path).StartsWith(root, StringComparison.OrdinalIgnoreCase)
                || !ValidFile(pending.Path, pending.Manifest.Sha256, pending.Manifest.Size))
            {
                TryDeleteMarker(); return false;
            }

            // The helper takes its position-based arguments: flag, parent pid, expected hash.
            var startInfo = new ProcessStartInfo(pending.Path) { UseShellExecute = false };
            startInfo.ArgumentList.Add("--apply-update");
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
            startInfo.ArgumentList.Add(pending.Manifest.Sha256);
            Process.Start(startInfo)?.Dispose();
            // True tells the caller to exit, so the helper's wait for this pid can finish and the
            // exe can be replaced.
            return true;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or ArgumentException or System.Security.Cryptography.CryptographicException)
        {
            // Any of the listed failures drops the marker so the next start does not retry it.
            // Other exception types propagate.
            TryDeleteMarker();
            return false;
        }
    }

    /// <summary>
    /// Exit codes: 2 bad arguments, 3 helper outside the updates folder, 7 marker mismatch, 4
    /// parent still running, 5 or 6 hash mismatch, 0 swapped and relaunched.
    /// </summary>
    internal static int ApplyPendingUpdate(string[] args)
    {
        // Values are read by position after the flag. Example: "--apply-update 4321 <hash>" gives
        // 4321 and the hash. A missing value is null and fails the checks below.
        var parentText = args.SkipWhile(a => a != "--apply-update").Skip(1).FirstOrDefault();
        var expectedHash = args.SkipWhile(a => a != "--apply-update").Skip(2).FirstOrDefault();
        if (!int.TryParse(parentText, out var parentPid) || parentPid <= 0
            || expectedHash is null || !Regex.IsMatch(expectedHash, "^[A-Fa-f0-9]{64}$")) { return 2; }

        var helperPath = Path.GetFullPath(Environment.ProcessPath ?? "");
        var root = Path.GetFullPath(UpdateFolder);
        if (!helperPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { return 3; }
        var pending = ReadMarker();
        // The helper must be the exact file the signed marker names, and the command-line hash
        // must equal the manifest's hash.
        if (pending is null
            || !UpdateSignature.Verify(pending.Manifest)
            || !Path.GetFullPath(pending.Path).Equals(helperPath, StringComparison.OrdinalIgnoreCase)
            || !pending.Manifest.Sha256.Equals(expectedHash, StringComparison.OrdinalIgnoreCase)) { return 7; }

        try
        {
            // GetProcessById throws ArgumentException when no such process exists. The parent has
            // then already exited, so the code goes on.
            using var parent = Process.GetProcessById(parentPid);
            parent.WaitForExit(30_000);
            if (!parent.HasExited) { return 4; }
        }
        catch (ArgumentException) { }

        // The size is taken from the file itself. The SHA-256 comparison is what binds it to the
        // manifest.
        var helperLength = new FileInfo(helperPath).Length;
        if (!ValidFile(helperPath, expectedHash, helperLength)) { return 5; }

        Directory.CreateDirectory(DashboardApp.AppFolder);
        // The staging copy sits in the installed exe's folder under a unique name, so the move
        // below stays within one directory.
        var staging = InstalledExe + "." + Guid.NewGuid().ToString("N") + ".new";
        try
        {
            File.Copy(helperPath, staging);
            // The copy is hashed again, so a damaged copy never replaces the installed exe.
            if (!ValidFile(staging, expectedHash, helperLength)) { return 6; }
            // The swap is passed as a callback, so SfPilotSupervisor.AroundExeReplace decides when
            // it runs.
            SfPilotSupervisor.AroundExeReplace(InstalledExe, () => File.Move(staging, InstalledExe, overwrite: true));
            // The marker is removed only after a successful swap. If the move throws, the marker
            // stays and the finally block deletes the staging file.
            TryDeleteMarker();
            var relaunch = new ProcessStartInfo(InstalledExe, "--dashboard") { UseShellExecute = false };
            Process.Start(relaunch)?.Dispose();
            return 0;
        }
        finally { if (File.Exists(staging)) { File.Delete(staging); } }
    }

    /// <summary>Actualiza los EA ya instalados en cada terminal detectado.</summary>
    internal static int ApplyPublishedEaUpdates()
    {
        var artifact = EaService.Best();
        // Any channel other than "released" updates nothing and returns 0.
        if (!artifact.Manifest.Channel.Equals("released", StringComparison.Ordinal)) { return 0; }
        var done = 0;
        // Terminals without a receipt are skipped. A listed failure on one terminal is swallowed,
        // so the others still run. Only successful updates are counted.
        foreach (var terminal in TerminalDiscovery.Find())
        {
            try
            {
                var receiptPath = Installer.Under(terminal.DataFolder, "PelraRix/receipt.json");
                if (!File.Exists(receiptPath)) { continue; }
                var receipt = JsonSerializer.Deserialize<InstallReceipt>(File.ReadAllText(receiptPath));
                if (receipt is not null && Installer.UpdateEa(terminal, artifact, receipt)) { done++; }
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { }
        }
        return done;
    }

    /// <summary>Resultado de una actualización explícita del EA, para avisar al usuario.</summary>
    internal readonly record struct EaUpdateReport(
        int Updated, int AlreadyCurrent, int Running, int NotInstalled, string? Error, int TooOld = 0);

    /// <summary>
    /// Fuerza ahora mismo (sin esperar al arranque) la actualización del EA en los terminales
    /// donde ya está instalado, para que el asesor corrija huecos o incompatibilidades al instante.
    /// Respeta terminales en ejecución y versiones demasiado antiguas.
    /// </summary>
    internal static EaUpdateReport UpdateEaNow()
    {
        // A failure loading the artifact becomes a report with only Error set, not an exception.
        Artifact artifact;
        try { artifact = EaService.Best(); }
        catch (Exception exc) when (exc is IOException or JsonException or InvalidDataException)
        {
            return new EaUpdateReport(0, 0, 0, 0, exc.Message);
        }
        if (!artifact.Manifest.Channel.Equals("released", StringComparison.Ordinal))
        {
            return new EaUpdateReport(0, 0, 0, 0,
                L.T("El asesor que trae esta version aun no esta publicado, asi que no se instala.",
                    "The EA shipped with this version is not published yet, so it will not be installed."));
        }
        // Checks run in order: receipt, too old, running, update. A terminal is counted once,
        // under the first check that stops it.
        int done = 0, current = 0, running = 0, notInstalled = 0, antiguos = 0;
        foreach (var terminal in TerminalDiscovery.Find())
        {
            try
            {
                var receiptPath = Installer.Under(terminal.DataFolder, "PelraRix/receipt.json");
                if (!File.Exists(receiptPath)) { notInstalled++; continue; }
                var receipt = JsonSerializer.Deserialize<InstallReceipt>(File.ReadAllText(receiptPath));
                if (receipt is null) { notInstalled++; continue; }
                if (Installer.TerminalTooOld(terminal, artifact)) { antiguos++; continue; }
                if (Installer.IsRunning(terminal)) { running++; continue; }
                // UpdateEa returning false is counted as already current.
                if (Installer.UpdateEa(terminal, artifact, receipt)) { done++; } else { current++; }
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException)
            {
                // Listed failures are counted with terminals that have no usable receipt.
                notInstalled++;
            }
        }
        // antiguos fills TooOld, the last argument, which is optional.
        return new EaUpdateReport(done, current, running, notInstalled, null, antiguos);
    }

    /// <summary>La identidad firmada del manifiesto autoriza el fichero descargado antes de ejecutarlo.</summary>
    internal static void ValidateManifest(UpdateManifest manifest, Func<UpdateManifest, bool>? verifySignature = null)
    {
        if (!Version.TryParse(manifest.Version, out var version)
            || version.Major < 1 || version.Major > 20 || version.Build < 0 || version.Revision >= 0)
        {
            throw new InvalidDataException("La version de actualizacion no es estable o no es valida.");
        }
        // Size must be between 1,000,000 bytes and 512 MiB. A non-null verifySignature replaces
        // UpdateSignature.Verify.
        if (!Regex.IsMatch(manifest.Sha256 ?? "", "^[A-Fa-f0-9]{64}$")
            || manifest.Size is < 1_000_000 or > 512L * 1024 * 1024
            || !DateTimeOffset.TryParse(manifest.PublishedAt, out _)
            || !(verifySignature is not null ? verifySignature(manifest) : UpdateSignature.Verify(manifest)))
        {
            throw new InvalidDataException("El manifiesto de actualizacion no es valido.");
        }
        // y si el origen firmado no es uno del dominio de descargas, se rechaza sin llegar a conectar
        EnsureDownloadUri(new Uri(manifest.ExeUrl, UriKind.Absolute));
    }

    internal static void EnsureDownloadUri(Uri uri)
    {
        // Accepted only with https on port 443, no user info, query or fragment, one of two fixed
        // hosts, and a path ending in .exe.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 || uri.UserInfo.Length > 0
            || uri.Query.Length > 0 || uri.Fragment.Length > 0
            || (!uri.Host.Equals("downloads.dormedor-ai.com", StringComparison.OrdinalIgnoreCase)
                && !uri.Host.Equals("api.dormedor-ai.com", StringComparison.OrdinalIgnoreCase))
            || !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("El origen de la actualizacion no esta autorizado.");
        }
    }

    private static bool ValidFile(string path, string expectedHash, long expectedSize)
    {
        // Checking the size first avoids hashing a file of the wrong length.
        if (!File.Exists(path) || new FileInfo(path).Length != expectedSize) { return false; }
        using var stream = File.OpenRead(path);
        // ToHexString returns uppercase, so the comparison ignores case to accept lowercase
        // manifest hashes.
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
    }

    private static PendingUpdate? ReadMarker()
    {
        // A missing marker raises FileNotFoundException, an IOException, so it reads as null, the
        // same as unreadable JSON.
        try { return JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(MarkerFile)); }
        catch (Exception exc) when (exc is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    private static void SaveMarker(PendingUpdate pending)
    {
        Directory.CreateDirectory(UpdateFolder);
        var tmp = MarkerFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Writing to a temp file and then moving it over means a reader sees either the old marker
        // or the whole new one.
        try { File.WriteAllText(tmp, JsonSerializer.Serialize(pending)); File.Move(tmp, MarkerFile, true); }
        finally { if (File.Exists(tmp)) { File.Delete(tmp); } }
    }

    private static void TryDeleteMarker()
    {
        // Only IOException is swallowed. Other failures reach the caller.
        try { if (File.Exists(MarkerFile)) { File.Delete(MarkerFile); } }
        catch (IOException) { }
    }
}
