using System.Text.Json;

namespace PelraRix;

/// <summary>
/// One motor version on disk, paths.Motor/VERSION: the runtime (Python and Node) and the app.
/// The manifest it came from is the one given, or else the copy the store wrote beside it.
/// </summary>
internal sealed record InstalledMotor(string Version, string Dir, MotorManifest? Manifest)
{
    /// <summary>The store's copy of the manifest a version was installed from.</summary>
    internal const string ManifestFile = "manifest.json";

    internal string PythonExe => Path.Combine(Dir, "runtime", "python", "python.exe");
    internal string NodeExe => Path.Combine(Dir, "runtime", "node", "node.exe");
    internal string RunnerPy => Path.Combine(Dir, "app", "sfpilot_runner", "runner.py");
    internal string ResinDir => Path.Combine(Dir, "app", "resin");
    /// <summary>The motor's working folder.</summary>
    internal string AppDir => Path.Combine(Dir, "app");

    internal bool IsComplete => File.Exists(PythonExe) && File.Exists(NodeExe)
        && File.Exists(RunnerPy) && Directory.Exists(ResinDir);

    /// <summary>Null when neither was given nor can be read back.</summary>
    internal MotorManifest? Source
    {
        get
        {
            if (Manifest != null) return Manifest;
            try
            {
                var file = Path.Combine(Dir, ManifestFile);
                return File.Exists(file) ? JsonSerializer.Deserialize<MotorManifest>(SfPilotFiles.ReadShared(file)) : null;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Same packages as the manifest: both hashes (either case) and both sizes. A version whose
    /// source is unknown matches nothing, so it is never taken for a published one.
    /// </summary>
    internal bool Matches(MotorManifest manifest)
    {
        return Source is { } source
            && string.Equals(source.RuntimeSha256, manifest.RuntimeSha256, StringComparison.OrdinalIgnoreCase)
            && string.Equals(source.AppSha256, manifest.AppSha256, StringComparison.OrdinalIgnoreCase)
            && source.RuntimeSize == manifest.RuntimeSize
            && source.AppSize == manifest.AppSize;
    }
}
