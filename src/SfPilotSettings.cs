using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelraRix;

/// <summary>
/// Page settings as ONE JSON object.
/// Two plain fields, so "wrote the wrong property" or "concatenated two writes" becomes
/// unrepresentable: every write goes through this type's single method, which rewrites the
/// whole object. A missing or half-written file reads as "nothing set".
/// </summary>
internal sealed record SfPilotSettings(
    [property: JsonPropertyName("terminal_path")] string? TerminalPath = null,
    [property: JsonPropertyName("autostart")] bool Autostart = false)
{
    internal static SfPilotSettings Read(SfPilotPaths paths)
    {
        try
        {
            // A file with JSON null also falls back to defaults through the ?? branch.
            return !File.Exists(paths.Settings)
                ? new SfPilotSettings()
                : JsonSerializer.Deserialize<SfPilotSettings>(SfPilotFiles.ReadShared(paths.Settings)) ?? new SfPilotSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable or corrupt file gives defaults instead of stopping the caller.
            return new SfPilotSettings();
        }
    }

    internal void Write(SfPilotPaths paths)
    {
        SfPilotFiles.WriteAtomic(paths.Settings, JsonSerializer.Serialize(this));
    }

    /// <summary>
    /// True only for a path that is at least THERE and is the terminal itself:
    /// fully qualified, named terminal64.exe, and a file.
    /// </summary>
    internal static bool ValidTerminal(string? path)
    {
        // File.Exists last, so the cheap name checks run before touching the disk.
        return !string.IsNullOrWhiteSpace(path)
            && Path.IsPathFullyQualified(path)
            && Path.GetFileName(path).Equals("terminal64.exe", StringComparison.OrdinalIgnoreCase)
            && File.Exists(path);
    }
}
