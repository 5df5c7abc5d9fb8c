using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelraRix;

/// <summary>
/// What the supervisor last said about itself, in paths.Status. SFShuttle only reads it; the
/// supervisor is its only writer.
/// </summary>
internal sealed record SfPilotStatus(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("version")] string? Version,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("pid")] int? Pid,
    [property: JsonPropertyName("updated_at")] string UpdatedAt)
{
    internal static void Write(SfPilotPaths paths, string state, string? version, string message, int? pid)
    {
        // Messages can carry exception text; redacting here keeps any key out of the file.
        SfPilotFiles.WriteAtomic(paths.Status, JsonSerializer.Serialize(new SfPilotStatus(
            state, version, SfPilotLog.Redact(message), pid,
            DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture))));
    }

    /// <summary>Null when there is no status yet or it cannot be read; the card then shows what it knows without it.</summary>
    internal static SfPilotStatus? Read(SfPilotPaths paths)
    {
        try
        {
            if (!File.Exists(paths.Status)) return null;
            var status = JsonSerializer.Deserialize<SfPilotStatus>(SfPilotFiles.ReadShared(paths.Status));
            // A file without a state is as good as unreadable.
            return status?.State is null ? null : status;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
