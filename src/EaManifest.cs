using System.Text.Json.Serialization;

namespace PelraRix;

/// <summary>Manifest of the latest EA published by the backend.</summary>
internal sealed record EaManifest(
    [property: JsonPropertyName("ea_version")] string EaVersion,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("published_at")] string PublishedAt,
    [property: JsonPropertyName("changelog")] EaManifestEntry[]? Changelog = null,
    [property: JsonPropertyName("signature")] string Signature = "");

/// <summary>One version of the published changelog.</summary>
internal sealed record EaManifestEntry(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("title_es")] string TitleEs,
    [property: JsonPropertyName("title_en")] string TitleEn,
    [property: JsonPropertyName("es")] string[] Es,
    [property: JsonPropertyName("en")] string[] En);
