/*
 * Loads the advisor binary and its JSON manifest from the assembly's embedded resources and checks
 * them against each other before anything uses them. Load reads both resources, builds the record
 * and calls Validate. Validate rejects a binary below a fixed minimum length, or one whose length
 * or SHA-256 hex differs from the manifest.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelraRix;

/// <summary>Contrato del paquete empaquetado y comprobacion de integridad del binario incluido.</summary>
internal sealed record ArtifactManifest(string EaVersion, string Sha256, long Size, string Channel);

internal sealed record Artifact(byte[] Bytes, ArtifactManifest Manifest)
{
    internal static Artifact Load()
    {
        // A missing resource throws InvalidDataException instead of returning null, so Load either
        // yields a validated artifact or fails.
        byte[] Read(string name)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
                ?? throw new InvalidDataException("El instalador no contiene un asesor valido.");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }

        var manifest = JsonSerializer.Deserialize<ArtifactManifest>(Read("artifact.json"))
            ?? throw new InvalidDataException("Falta el manifiesto del asesor.");
        var artifact = new Artifact(Read("DormeDorEA.ex5"), manifest);
        artifact.Validate();
        return artifact;
    }

    internal void Validate()
    {
        var hash = Convert.ToHexString(SHA256.HashData(Bytes));
        // The hash compares without regard to case, so a manifest holding lowercase hex still
        // matches the uppercase output of ToHexString.
        if (Bytes.Length < 100_000 || Bytes.Length != Manifest.Size
            || !hash.Equals(Manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("El asesor incluido no supera la comprobacion de integridad.");
    }
}
