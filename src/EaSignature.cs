/*
 * Builds the canonical payload that the advisor manifest signature covers, and signs or verifies
 * it with ECDSA P-256 over SHA-256. Payload joins a fixed prefix, the manifest fields and a
 * changelog digest with newlines. Verify checks the manifest's Signature against the embedded
 * public key or a supplied one. Sign validates an unsigned manifest without checking its
 * signature, signs it with a key read from a file, confirms the result verifies against the
 * embedded key, and writes indented JSON.
 */
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelraRix;

/// <summary>Firma ECDSA P-256 del manifiesto del asesor; la verificacion usa solo la clave publica embebida.</summary>
internal static class EaSignature
{
    /// <summary>
    /// Field order and separators are fixed, and Signature is excluded. The hash is uppercased so
    /// its hex case does not change the payload, and Size is formatted invariantly so the bytes do
    /// not depend on culture.
    /// </summary>
    internal static byte[] Payload(EaManifest manifest) => Encoding.UTF8.GetBytes(
        "sfshuttle-ea-v1\n" +
        $"{manifest.EaVersion}\n{manifest.Url}\n{manifest.Sha256.ToUpperInvariant()}\n" +
        $"{manifest.Size.ToString(CultureInfo.InvariantCulture)}\n{manifest.Channel}\n{manifest.PublishedAt}\n" +
        $"{ChangelogDigest(manifest.Changelog)}");

    // sha256 hex en mayusculas del changelog: version y titulos ES/EN separados por 1F, cada linea precedida de 1F
    // y cada bloque de lineas (ES y EN) cerrado con 1E. La firma lo cubre.
    internal static string ChangelogDigest(EaManifestEntry[] entradas)
    {
        if (entradas is null || entradas.Length == 0) return "-"; // lote vacio UNIVOCO: ninguna entrada vale "-"
        var sb = new StringBuilder();
        foreach (var entrada in entradas)
        {
            sb.Append(entrada.Version).Append(US).Append(entrada.TitleEs).Append(US).Append(entrada.TitleEn);
            foreach (var linea in entrada.Es) sb.Append(US).Append(linea);
            sb.Append(RS);
            foreach (var linea in entrada.En) sb.Append(US).Append(linea);
            sb.Append(RS);
        }
        // The digest is always 64 hex characters, so it can never collide with the "-" used for an
        // empty changelog.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    private const char US = (char)0x1F, RS = (char)0x1E;

    private const string EmbeddedPublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiy1Py0CIe/ONQTQIZL+8dNM1EOQCXFxtlrcl4iNcSz5yTW6kwKYOaNpSeHj23BRYeIgJOlfpSwA1micwdT4zVw==";

    /// <summary>
    /// A blank signature, malformed base64 or a bad key gives false instead of throwing, because
    /// FormatException and CryptographicException are caught.
    /// </summary>
    internal static bool Verify(EaManifest manifest, string? publicKeyBase64 = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(manifest.Signature)) return false;
            using var ecdsa = EcdsaP256.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64 ?? EmbeddedPublicKeyBase64), out _);
            return ecdsa.VerifyData(Payload(manifest), Convert.FromBase64String(manifest.Signature), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return false; }
    }

    internal static void Sign(string unsignedManifestFile, string privateFile, string outputFile)
    {
        var manifest = JsonSerializer.Deserialize<EaManifest>(File.ReadAllText(unsignedManifestFile))
            ?? throw new InvalidDataException("El manifiesto del asesor esta vacio.");
        EaService.ValidateManifest(manifest, verificarFirma: false);
        using var ecdsa = EcdsaP256.Create();
        ecdsa.ImportPkcs8PrivateKey(UpdateSignature.UnprotectPrivateKey(privateFile), out _);
        var signed = manifest with { Signature = Convert.ToBase64String(ecdsa.SignData(Payload(manifest), HashAlgorithmName.SHA256)) };
        // Re-verifying with the embedded key ensures the written file will pass Verify; a
        // mismatched private key throws before anything is written.
        if (!Verify(signed)) throw new CryptographicException("La clave privada no corresponde con la clave publica embebida en SFShuttle.");
        File.WriteAllText(outputFile, JsonSerializer.Serialize(signed, new JsonSerializerOptions { WriteIndented = true }));
    }
}
