using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelraRix;

/// <summary>
/// What the motor itself reports in paths.RunnerStatus: whether another PC of the account is
/// running the scripts (this one waits), how many scripts it runs and its last error.
/// </summary>
internal sealed record SfPilotRunnerStatus(
    [property: JsonPropertyName("standby")] bool Standby,
    [property: JsonPropertyName("scripts")] int Scripts,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("updated_at")] string? UpdatedAt)
{
    /// <summary>Null when the motor has not written it or it is mid-write or unreadable.</summary>
    internal static SfPilotRunnerStatus? Read(SfPilotPaths paths)
    {
        try
        {
            return File.Exists(paths.RunnerStatus)
                ? JsonSerializer.Deserialize<SfPilotRunnerStatus>(SfPilotFiles.ReadShared(paths.RunnerStatus))
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
