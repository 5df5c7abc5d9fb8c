/*
 * Keeps the MT5 advisor current by fetching a signed remote manifest, getting the binary it names
 * and caching both on disk. RefreshAsync validates the manifest's fields, signature and origin. It
 * requires a version newer than the embedded one and not below the persisted floor, then gets the
 * binary from a hash-named cache file or by download. It stores the binary in the static cache,
 * raises the floor and persists the manifest. Best picks between the embedded artifact and the
 * cached or disk-verified one, which LoadVerified rebuilds by revalidating the stored manifest and
 * rehashing the file.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelraRix;

/// <summary>Actualizacion del asesor MT5: manifiesto propio, cache protegido por hash y confianza
/// transitiva del binario confirmado por la firma ECDSA del manifiesto.</summary>
internal static class EaService
{
    internal const string ManifestUrl = "https://api.dormedor-ai.com/static/ea/latest.json";
    /// <summary>
    /// These bounds apply to the manifest's declared Size in ValidateManifest; Artifact.Validate
    /// separately enforces its own smaller minimum on the actual bytes.
    /// </summary>
    internal const long MinBytes = 250_000, MaxBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Shared across calls: set by RefreshAsync or lazily by Best from disk.
    /// </summary>
    private static Artifact? cached;
    /// <summary>
    /// LoadVerified fills this only when it is still null, so a changelog from a fresh RefreshAsync
    /// is not replaced by the stored one.
    /// </summary>
    private static EaManifestEntry[]? cachedChangelog;
    internal static EaManifestEntry[]? PublishedChangelog => cachedChangelog;
    private static string CacheFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DormeDor", "EA");
    private static string VerifiedManifestFile => Path.Combine(CacheFolder, "latest-verified.json");
    private static string FloorFile => Path.Combine(CacheFolder, "ea-floor.txt");

    // El suelo anti-rollback se persiste en fichero propio: la config se regenera y olvidaria el suelo, reabriendo la
    // ventana de instalar un binario mas antiguo. Solo crece; un fichero corrupto cae a "sin suelo" (reinstalacion limpia).
    internal static string Floor() { try { var v = File.Exists(FloorFile) ? File.ReadAllText(FloorFile).Trim() : ""; return EsVersionValida(v) ? v : ""; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; } }
    /// <summary>
    /// Only a strictly newer valid version is written: with floor 3.05, raising to 3.04 or 3.05
    /// does nothing. The file is written to a unique temp name and moved over the old one, and I/O
    /// failures leave the floor unchanged.
    /// </summary>
    internal static void RaiseFloor(string version)
    {
        if (!EsVersionValida(version)) return;
        var actual = Floor(); if (actual != "" && !EsMasNuevo(version, actual)) return;
        try { Directory.CreateDirectory(CacheFolder); var tmp = FloorFile + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllText(tmp, version); File.Move(tmp, FloorFile, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The stored manifest passes through the full ValidateManifest, signature included, and the
    /// file is rehashed. So an edited manifest or binary on disk yields null rather than an
    /// artifact, as do any of the caught exceptions.
    /// </summary>
    private static Artifact? LoadVerified()
    {
        try
        {
            if (!(File.Exists(VerifiedManifestFile) && JsonSerializer.Deserialize<EaManifest>(File.ReadAllText(VerifiedManifestFile)) is { } m)) return null;
            ValidateManifest(m);
            // This name must match the one ObtenerBinarioAsync writes: the manifest's hash in
            // uppercase.
            var file = Path.Combine(CacheFolder, "DormeDorEA-" + m.Sha256.ToUpperInvariant() + ".ex5");
            if (!File.Exists(file)) return null;
            var bytes = File.ReadAllBytes(file);
            if (!Coincide(bytes, m)) return null;
            var valid = new Artifact(bytes, new ArtifactManifest(m.EaVersion, m.Sha256, m.Size, m.Channel)); valid.Validate();
            cachedChangelog ??= m.Changelog;
            return valid;
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or UnauthorizedAccessException
            or CryptographicException or NotSupportedException or ArgumentException or FormatException) { return null; }
    }

    /// <summary>
    /// Embedded wins unless the verified artifact is strictly newer, e.g. embedded 2.10 and cached
    /// 2.10 returns embedded. Because Artifact.Load runs on every call, a failing embedded check
    /// throws here instead of falling back.
    /// </summary>
    internal static Artifact Best()
    {
        var embedded = Artifact.Load();
        // A null from LoadVerified is not remembered, so the disk is read again on the next call
        // until something valid appears.
        var verified = cached ?? (cached = LoadVerified());
        return verified is null || !EsMasNuevo(verified.Manifest.EaVersion, embedded.Manifest.EaVersion) ? embedded : verified;
    }

    /// <summary>
    /// True only when a newer binary was accepted and cached; a 404, an older or equal version, a
    /// version under the floor, or any caught failure gives false.
    /// </summary>
    internal static async Task<bool> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var embedded = Artifact.Load();
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd($"SFShuttle/{UpdateService.VersionVisible}");
            using var response = await client.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.NotFound) return false;
            response.EnsureSuccessStatusCode();
            // The final request URI after any redirects must equal the fixed manifest URL exactly;
            // otherwise the IOException ends in false.
            if (response.RequestMessage?.RequestUri?.AbsoluteUri != ManifestUrl) throw new IOException("El manifiesto del asesor fue redirigido fuera de su origen fijo.");
            // Rejects responses whose declared Content-Length exceeds 256 KiB.
            if (response.Content.Headers.ContentLength is > 256 * 1024) throw new IOException("El manifiesto del asesor es demasiado grande.");
            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var manifest = await JsonSerializer.DeserializeAsync<EaManifest>(stream, cancellationToken: cancellationToken)
                        ?? throw new InvalidDataException("El manifiesto del asesor esta vacio.");
            ValidateManifest(manifest);
            // El asesor evoluciona con el producto, no con la version comercial del usuario: no se compara con la version
            // comercial instalada (X.XX), sino contra la version del asesor empaquetada. Una respuesta antigua se ignora.
            if (!EsMasNuevo(manifest.EaVersion, embedded.Manifest.EaVersion)) return false;
            // EsMasNuevo is strict, so a manifest equal to the floor passes; with floor 3.05, a
            // manifest at 3.04 is refused.
            var floor = Floor(); if (floor != "" && EsMasNuevo(floor, manifest.EaVersion)) return false;
            var binario = await ObtenerBinarioAsync(client, manifest, cancellationToken);
            // Validate re-applies the artifact-level minimum length and hash check to the obtained
            // bytes.
            var artifact = new Artifact(binario, new ArtifactManifest(manifest.EaVersion, manifest.Sha256, manifest.Size, manifest.Channel)); artifact.Validate();
            cached = artifact;
            cachedChangelog = manifest.Changelog;
            RaiseFloor(manifest.EaVersion); // el suelo sube solo al validar un manifiesto firmado
            // The manifest is persisted only after its binary was cached, so LoadVerified can find
            // the matching file; a failed write keeps the in-memory cache only.
            try { Directory.CreateDirectory(CacheFolder); var tmp = VerifiedManifestFile + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(manifest)); File.Move(tmp, VerifiedManifestFile, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or InvalidDataException or TaskCanceledException
            or UnauthorizedAccessException or CryptographicException or NotSupportedException or ArgumentException or FormatException) { return false; }
    }

    /// <summary>
    /// Reuses the hash-named cache file when its length and hash match; otherwise downloads, checks
    /// the final origin and the declared length, and caps the read at manifest.Size.
    /// </summary>
    private static async Task<byte[]> ObtenerBinarioAsync(HttpClient client, EaManifest manifest, CancellationToken cancellationToken)
    {
        var destino = Path.Combine(CacheFolder, "DormeDorEA-" + manifest.Sha256.ToUpperInvariant() + ".ex5");
        if (File.Exists(destino))
        {
            var existente = await File.ReadAllBytesAsync(destino, cancellationToken);
            if (Coincide(existente, manifest)) return existente;
        }

        using var download = await client.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        download.EnsureSuccessStatusCode();
        var queObtuvo = download.RequestMessage?.RequestUri ?? throw new IOException("La descarga del asesor no tiene un origen verificable.");
        // Redirects are allowed, but the URI actually fetched must satisfy the same origin rules
        // as the manifest's Url.
        EnsureEaUri(queObtuvo);
        if (download.Content.Headers.ContentLength is { } anunciado && anunciado != manifest.Size)
            throw new IOException("El tamano anunciado del asesor no coincide.");

        using var memoria = new MemoryStream();
        using var input = await download.Content.ReadAsStreamAsync(cancellationToken);
        var buffer = new byte[81920]; int leidos;
        while ((leidos = await input.ReadAsync(buffer, cancellationToken)) != 0)
        {
            // With Size 300,000, reading stops with an error as soon as a chunk would push the
            // total past 300,000; a short body is caught later by Coincide.
            if (memoria.Length + leidos > manifest.Size) throw new IOException("El asesor supera el tamano anunciado.");
            memoria.Write(buffer, 0, leidos);
        }
        var bytes = memoria.ToArray();
        if (!Coincide(bytes, manifest)) throw new IOException("El hash del asesor descargado no coincide.");
        // Caching the file is best effort: the bytes are already verified, so they are returned
        // even if the write fails.
        try { Directory.CreateDirectory(CacheFolder); var temporal = destino + "." + Guid.NewGuid().ToString("N") + ".tmp"; await File.WriteAllBytesAsync(temporal, bytes, cancellationToken); File.Move(temporal, destino, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return bytes;
    }

    /// <summary>
    /// Length is compared first, so the hash is computed only for bytes of the declared size.
    /// </summary>
    private static bool Coincide(byte[] bytes, EaManifest manifest) => bytes.Length == manifest.Size
        && Convert.ToHexString(SHA256.HashData(bytes)).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns 0 and prints a summary, including the first 16 hex characters of the hash, when the
    /// manifest file passes all checks including the signature. Returns 1 with the exception
    /// message when it is rejected.
    /// </summary>
    internal static int VerifyFile(string path)
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<EaManifest>(File.ReadAllText(path))
                ?? throw new InvalidDataException("El manifiesto del asesor esta vacio.");
            ValidateManifest(manifest);
            Console.WriteLine($"EA {manifest.EaVersion} | {manifest.Channel} | {manifest.Size} B | sha {manifest.Sha256[..16].ToLowerInvariant()}... | firma OK");
            Console.WriteLine($"changelog: {manifest.Changelog?.Length ?? 0} entrada(s)");
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or UriFormatException or ArgumentException)
        {
            Console.WriteLine("RECHAZADO: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Checks run in order: version, 64-character hex hash, size range, exact channel "released",
    /// parsable publish date, absolute URL, signature and URL origin. Sign passes verificarFirma
    /// false; verificador replaces the signature check when given.
    /// </summary>
    internal static void ValidateManifest(EaManifest manifest, bool verificarFirma = true, Func<EaManifest, bool>? verificador = null)
    {
        if (!EsVersionValida(manifest.EaVersion)) throw new InvalidDataException("La version del asesor no es valida.");
        // A null hash is matched as an empty string and so fails.
        if (!Regex.IsMatch(manifest.Sha256 ?? "", "^[A-Fa-f0-9]{64}$")) throw new InvalidDataException("El hash del asesor no es valido.");
        if (manifest.Size is < MinBytes or > MaxBytes) throw new InvalidDataException("El tamano del asesor esta fuera de rango.");
        if (!string.Equals(manifest.Channel, "released", StringComparison.Ordinal)) throw new InvalidDataException("El asesor ofrecido no esta publicado.");
        if (!DateTimeOffset.TryParse(manifest.PublishedAt, out _)) throw new InvalidDataException("La fecha de publicacion del asesor no es valida.");
        // uri is only assigned when TryCreate succeeds, which is what lets EnsureEaUri below use
        // it.
        if (string.IsNullOrWhiteSpace(manifest.Url) || !Uri.TryCreate(manifest.Url, UriKind.Absolute, out var uri)) throw new InvalidDataException("La URL del asesor no es valida.");
        if (verificarFirma && !(verificador ?? (m => EaSignature.Verify(m)))(manifest)) throw new InvalidDataException("La firma del manifiesto del asesor no es valida.");
        EnsureEaUri(uri);
    }

    /// <summary>
    /// Requires HTTPS on port 443, no user info, query or fragment, the fixed host, and a path
    /// ending in ".ex5" in any case.
    /// </summary>
    internal static void EnsureEaUri(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)
            || !uri.Host.Equals("api.dormedor-ai.com", StringComparison.OrdinalIgnoreCase)
            || !uri.AbsolutePath.EndsWith(".ex5", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("El origen del asesor no esta autorizado.");
    }

    /// <summary>
    /// One or two digits on each side of the dot, so "3.5" and "03.05" are both valid while "3" or
    /// "3.100" are not.
    /// </summary>
    internal static bool EsVersionValida(string? version) => Regex.IsMatch(version ?? "", @"^[0-9]{1,2}\.[0-9]{1,2}$");
    /// <summary>
    /// Returns false if either side is invalid, so an unparsable version never counts as newer.
    /// </summary>
    internal static bool EsMasNuevo(string candidata, string actual)
        => EsVersionValida(candidata) && EsVersionValida(actual)
        && (VersionCode(candidata) > VersionCode(actual));
    /// <summary>
    /// Major times 100 plus minor: "3.10" is 310 and "3.9" is 309, so 3.10 is newer. "3.5" and
    /// "3.05" both give 305 and compare equal.
    /// </summary>
    private static int VersionCode(string version) { var p = version.Split('.'); return int.Parse(p[0], CultureInfo.InvariantCulture) * 100 + int.Parse(p[1], CultureInfo.InvariantCulture); }
}
