using System.Text;

namespace PelraRix;

/// <summary>
/// The ONE place that folder structure is written down.
/// Every path is built from <see cref="Base"/>, so nothing in here may ever become a
/// caller-controlled path.
/// </summary>
internal sealed record SfPilotPaths(string Base)
{
    /// <summary>%LOCALAPPDATA%\DormeDor\SFPilot — the single root.</summary>
    internal static SfPilotPaths Default => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DormeDor", "SFPilot"));

    /// <summary>Where the motor is installed.</summary>
    internal string Motor => Path.Combine(Base, "motor");

    /// <summary>The motor's state folder.</summary>
    internal string State => Path.Combine(Base, "state");

    /// <summary>
    /// Written whole by SfPilotSettings.Write through WriteAtomic.
    /// </summary>
    internal string Settings => Path.Combine(Base, "settings.json");

    /// <summary>The motor key, DPAPI-protected by SfPilotKey.</summary>
    internal string KeyFile => Path.Combine(Base, "motor-key.dpapi");

    /// <summary>The runner's id — never the motor key.</summary>
    internal string RunnerIdFile => Path.Combine(Base, "runner_id");

    /// <summary>
    /// Status file kept at the root, beside the settings.
    /// </summary>
    internal string Status => Path.Combine(Base, "status.json");

    internal string Log => Path.Combine(Base, "motor.log");

    internal string RunnerStatus => Path.Combine(State, "runner_status.json");

    /// <summary>
    /// Holds the numbered .pine scripts and the .prev folder of previous copies.
    /// </summary>
    internal string Scripts => Path.Combine(Base, "scripts");

    /// <summary>The motor's current.txt.</summary>
    internal string CurrentFile => Path.Combine(Motor, "current.txt");
}

/// <summary>
/// Every file this product writes — scripts, settings, the key — goes through here.
/// The single-copy contract depends on it: a reader of the directory, the directory's
/// owner and the operating system never observe a half-written file.
/// </summary>
internal static class SfPilotFiles
{
    /// <summary>
    /// Reads the whole file as text while letting other writers, readers and deleters keep
    /// their access to it.
    /// </summary>
    internal static string ReadShared(string path)
    {
        // FileShare.Delete and ReadWrite let a concurrent WriteAtomic move replace the file while
        // this read holds it open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }


    /// <summary>
    /// Writes to a guid.tmp sibling and then MOVES it over the target. A second writer
    /// cannot collide with the first on the temp name, and cannot truncate a file someone is halfway through
    /// reading — the move either lands the complete content or leaves the old one in place.
    ///
    /// A single move attempt may fail while another process holds the target, so after the
    /// first failure this retries with a short, BOUNDED backoff — never a busy loop.
    /// </summary>
    internal static void WriteAtomic(string path, string text)
    {
        // No BOM, so readers see the text from its first byte.
        WriteAtomic(path, new UTF8Encoding(false).GetBytes(text));
    }

    internal static void WriteAtomic(string path, byte[] bytes)
    {
        // GetFullPath first, so a bare file name still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A random suffix per call, so two writers never share a temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            // Nine moves in all; waits add up to 25+50+...+200 = 900 ms before the last error is
            // rethrown.
            const int Attempts = 1 + 8; // the first move, then at most 8 retries
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    // Same-volume rename, so readers see either the old file or the complete new
                    // one.
                    File.Move(temp, path, overwrite: true);
                    return;
                }
                catch (Exception ex)
                    when (ex is IOException or UnauthorizedAccessException && attempt < Attempts - 1)
                {
                    Thread.Sleep(25 * (attempt + 1)); // 25..200 ms, then give up and rethrow
                }
            }
        }
        finally
        {
            // Runs on success too, where the temp no longer exists; on failure it removes the
            // leftover temp.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    internal static void TryDeleteDirectory(string path)
    {
        // Failures are swallowed; callers cannot tell whether anything was removed.
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    internal static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
