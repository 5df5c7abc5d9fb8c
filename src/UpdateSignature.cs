/*
 * Signs and checks update manifests with an ECDSA key and SHA-256. Generate makes a key pair: the
 * private key is stored encrypted with DPAPI for the current user, and the public key is written
 * as Base64. Sign decrypts that key, signs the manifest payload, and checks the result against the
 * embedded public key before writing it out. Verify rebuilds the same payload and checks the
 * manifest's Signature against it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelraRix;

static class UpdateSignature
{
    internal const string PublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiy1Py0CIe/ONQTQIZL+8dNM1EOQCXFxtlrcl4iNcSz5yTW6kwKYOaNpSeHj23BRYeIgJOlfpSwA1micwdT4zVw==";
    /// <summary>
    /// Extra DPAPI entropy that Protect and Unprotect must derive identically, so changing this
    /// string makes existing private key files unreadable.
    /// </summary>
    static byte[] Entropy() => SHA256.HashData(Encoding.UTF8.GetBytes("DormeDor-SFShuttle-update-signing-v1"));
    /// <summary>
    /// Joins the fields with newlines in a fixed order and leaves Signature out. The hash is
    /// uppercased and Size uses the invariant culture, so Size 1234 always becomes "1234".
    /// </summary>
    internal static byte[] Payload(UpdateService.UpdateManifest manifest) =>
        Encoding.UTF8.GetBytes(manifest.Version + "\n" + manifest.ExeUrl + "\n" + manifest.Sha256.ToUpperInvariant() + "\n" + manifest.Size.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + manifest.PublishedAt);
    /// <summary>
    /// Returns false instead of throwing when the signature is blank, the Base64 is malformed or
    /// the key is bad. A null key falls back to the embedded one.
    /// </summary>
    internal static bool Verify(UpdateService.UpdateManifest manifest, string? publicKeyBase64 = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(manifest.Signature)) return false;
            using var ecdsa = EcdsaP256.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64 ?? PublicKeyBase64), out _);
            return ecdsa.VerifyData(Payload(manifest), Convert.FromBase64String(manifest.Signature), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return false; }
    }
    internal static void Generate(string privateFile, string publicFile)
    {
        // Refuses to overwrite an existing private key.
        if (File.Exists(privateFile)) throw new IOException("The private update key already exists.");
        using var ecdsa = EcdsaP256.Create(ECCurve.NamedCurves.nistP256);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(privateFile))!);
        File.WriteAllBytes(privateFile, ProtectedData.Protect(ecdsa.ExportPkcs8PrivateKey(), Entropy(), DataProtectionScope.CurrentUser));
        File.WriteAllText(publicFile, Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
    }
    internal static byte[] UnprotectPrivateKey(string privateFile) =>
        ProtectedData.Unprotect(File.ReadAllBytes(privateFile), Entropy(), DataProtectionScope.CurrentUser);
    internal static void Sign(string unsignedManifestFile, string privateFile, string outputFile)
    {
        var manifest = JsonSerializer.Deserialize<UpdateService.UpdateManifest>(File.ReadAllText(unsignedManifestFile)) ?? throw new InvalidDataException("The update manifest is empty.");
        using var ecdsa = EcdsaP256.Create();
        ecdsa.ImportPkcs8PrivateKey(UnprotectPrivateKey(privateFile), out _);
        // The record copy replaces only Signature, which Payload ignores, so the signed copy
        // yields the same payload.
        var signed = manifest with { Signature = Convert.ToBase64String(ecdsa.SignData(Payload(manifest), HashAlgorithmName.SHA256)) };
        // Checking against the embedded key stops a mismatched private key before any output is
        // written.
        if (!Verify(signed)) throw new CryptographicException("The private key does not match SFShuttle's embedded public key.");
        File.WriteAllText(outputFile, JsonSerializer.Serialize(signed, new JsonSerializerOptions { WriteIndented = true }));
    }
}
