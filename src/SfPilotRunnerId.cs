using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace PelraRix;

/// <summary>
/// The runner's own id, kept in its own file (SfPilotPaths.RunnerIdFile) beside the key
/// rather than replacing it. Minted lazily the first time it is needed and persisted
/// before it is returned: twelve random lowercase hex digits, derived from neither the
/// key nor the account.
/// </summary>
internal static class SfPilotRunnerId
{
    private static readonly Regex Format = new("^[0-9a-f]{12}\\z", RegexOptions.CultureInvariant);

    internal static bool IsValid(string? id) => id != null && Format.IsMatch(id);

    internal static string GetOrCreate(SfPilotPaths paths)
    {
        try
        {
            if (File.Exists(paths.RunnerIdFile))
            {
                var fromFile = File.ReadAllText(paths.RunnerIdFile).Trim();
                // An invalid or empty file is replaced with a fresh id below.
                if (IsValid(fromFile)) return fromFile;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // Written before returning so the next call and hello see the same id.
        var id = RandomNumberGenerator.GetHexString(12, lowercase: true);
        SfPilotFiles.WriteAtomic(paths.RunnerIdFile, id);
        return id;
    }

    /// <summary>
    /// The machine name, cut to at most 40 characters, or "PC" when there is none.
    /// </summary>
    internal static string RunnerName()
    {
        var name = string.IsNullOrWhiteSpace(Environment.MachineName) ? "PC" : Environment.MachineName;
        // Substring by UTF-16 units; 40 is the limit even if it cuts a surrogate pair.
        return name.Length <= 40 ? name : name[..40];
    }
}
