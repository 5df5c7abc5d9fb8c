using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelraRix;

/// <summary>
/// ECDSA P-256 signature of the motor manifest with the channel key, the same key that signs
/// SFShuttle's updates and the EA. Clients verify with the embedded public key only.
/// </summary>
internal static class SfPilotSignature
{
    /// <summary>Domain tag: a signature made for an update or EA manifest can never pass as a motor one.</summary>
    private const string Tag = "sfpilot-motor-v1";

    /// <summary>
    /// The tag, then one field per line. Hashes are upper-cased so either case signs the same,
    /// sizes are invariant digits. Reordering or adding a field invalidates every signature.
    /// </summary>
    internal static string PayloadText(MotorManifest manifest) =>
        Tag + "\n" +
        manifest.Version + "\n" +
        manifest.RuntimeUrl + "\n" +
        (manifest.RuntimeSha256 ?? "").ToUpperInvariant() + "\n" +
        manifest.RuntimeSize.ToString(CultureInfo.InvariantCulture) + "\n" +
        manifest.AppUrl + "\n" +
        (manifest.AppSha256 ?? "").ToUpperInvariant() + "\n" +
        manifest.AppSize.ToString(CultureInfo.InvariantCulture) + "\n" +
        manifest.PublishedAt;

    internal static byte[] Payload(MotorManifest manifest) => Encoding.UTF8.GetBytes(PayloadText(manifest));

    internal static MotorManifest Sign(MotorManifest manifest, ECDsa signer) => manifest with
    {
        Signature = Convert.ToBase64String(signer.SignData(Payload(manifest), HashAlgorithmName.SHA256)),
    };

    /// <summary>
    /// False, never a throw, on a missing or malformed signature or key. A null key means the
    /// embedded channel key.
    /// </summary>
    internal static bool Verify(MotorManifest manifest, string? publicKeyBase64 = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(manifest.Signature)) return false;
            using var ecdsa = EcdsaP256.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64 ?? UpdateSignature.PublicKeyBase64), out _);
            return ecdsa.VerifyData(Payload(manifest), Convert.FromBase64String(manifest.Signature), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The release tool: signs the unsigned manifest in input with the DPAPI-protected private key
    /// UpdateSignature.Generate wrote. Refuses a manifest the client would refuse, and a key that
    /// does not match publicKey (or, without one, the embedded channel key); nothing is written then.
    /// </summary>
    internal static void SignFile(string input, string output, string privateKeyFile, string? publicKey)
    {
        var manifest = JsonSerializer.Deserialize<MotorManifest>(File.ReadAllText(input))
            ?? throw new InvalidDataException(L.T("El manifiesto del motor esta vacio.", "The motor manifest is empty."));
        SfPilotMotorStore.ValidateManifest(manifest, null, signed: false);
        var privateKey = UpdateSignature.UnprotectPrivateKey(privateKeyFile);
        MotorManifest signed;
        try
        {
            using var ecdsa = EcdsaP256.Create();
            ecdsa.ImportPkcs8PrivateKey(privateKey, out _);
            signed = Sign(manifest, ecdsa);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateKey);
        }
        // Checked against the key clients will use, not the one just used to sign.
        if (!Verify(signed, publicKey))
            throw new CryptographicException(L.T("La clave privada no corresponde con la clave publica del canal.",
                "The private key does not match the channel's public key."));
        SfPilotFiles.WriteAtomic(output, JsonSerializer.Serialize(signed, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>0 and a one-line summary when a client would accept the manifest; 1 and the reason otherwise.</summary>
    internal static int VerifyFile(string path)
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<MotorManifest>(File.ReadAllText(path))
                ?? throw new InvalidDataException(L.T("El manifiesto del motor esta vacio.", "The motor manifest is empty."));
            SfPilotMotorStore.ValidateManifest(manifest, null, signed: true);
            // The [..16] slices are safe: validation guarantees 64 hex characters.
            Console.WriteLine($"SFPilot motor {manifest.Version} | runtime {manifest.RuntimeSize} B sha {manifest.RuntimeSha256[..16].ToLowerInvariant()}... | " +
                $"app {manifest.AppSize} B sha {manifest.AppSha256[..16].ToLowerInvariant()}... | {manifest.PublishedAt} | firma OK");
            return 0;
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or UriFormatException
            or ArgumentException or UnauthorizedAccessException)
        {
            Console.WriteLine("RECHAZADO: " + ex.Message);
            return 1;
        }
    }
}
