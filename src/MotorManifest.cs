using System.Text.Json.Serialization;

namespace PelraRix;

/// <summary>
/// The motor the account may run, as the backend publishes it and the channel key signs it:
/// one shared runtime package and one app package per version, each with its SHA-256 and size.
/// </summary>
internal sealed record MotorManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("runtime_url")] string RuntimeUrl,
    [property: JsonPropertyName("runtime_sha256")] string RuntimeSha256,
    [property: JsonPropertyName("runtime_size")] long RuntimeSize,
    [property: JsonPropertyName("app_url")] string AppUrl,
    [property: JsonPropertyName("app_sha256")] string AppSha256,
    [property: JsonPropertyName("app_size")] long AppSize,
    [property: JsonPropertyName("published_at")] string PublishedAt,
    string Signature)
{
    /// <summary>
    /// Settable so a signed copy can be stripped back to the unsigned one; still part of the
    /// record's equality.
    /// </summary>
    [JsonPropertyName("signature")]
    public string Signature { get; set; } = Signature;
}
