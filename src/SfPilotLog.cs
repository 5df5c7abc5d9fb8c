using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PelraRix;

/// <summary>
/// motor.log: the supervisor's own lines and everything the motor prints, one file capped at
/// maxBytes. Every line is redacted before it is written, so no motor key ever reaches the disk
/// through here. The motor's stdout and stderr callbacks write from their own threads, hence
/// the lock.
/// </summary>
internal sealed class SfPilotLog : IDisposable
{
    private const string Mask = "sfk_***";
    /// <summary>Looser than SfPilotKey's format on purpose: a cut or malformed key is hidden too.</summary>
    private static readonly Regex KeyPattern = new("sfk_[A-Za-z0-9_-]+", RegexOptions.CultureInvariant);
    /// <summary>A runaway motor line is cut so one line can never rotate the whole log away.</summary>
    private const int MaxLineChars = 8192;
    private static readonly UTF8Encoding Utf8 = new(false);

    private readonly object gate = new();
    private readonly string path;
    private readonly long maxBytes;
    private string? key;
    private FileStream? stream;
    private bool disposed;

    internal SfPilotLog(string path, long maxBytes)
    {
        this.path = path;
        this.maxBytes = maxBytes;
    }

    internal static string Redact(string text, string? key = null)
    {
        // The exact key first, in case it ever stops looking like sfk_...; then every key shape.
        if (!string.IsNullOrEmpty(key)) text = text.Replace(key, Mask);
        return KeyPattern.Replace(text, Mask);
    }

    /// <summary>From now on this key is masked as well, whatever its shape.</summary>
    internal void Protect(string key)
    {
        lock (gate) this.key = key;
    }

    /// <summary>A line of the supervisor itself.</summary>
    internal void Info(string text) => Append("[sfpilot] " + text);

    /// <summary>A line the motor printed.</summary>
    internal void Write(string text) => Append("[motor] " + text);

    private void Append(string text)
    {
        lock (gate)
        {
            // Output callbacks can still arrive after the supervisor closed the log.
            if (disposed) return;
            var line = Redact(text, key);
            // Cut after redacting, so the cut can never leave part of a key readable.
            if (line.Length > MaxLineChars) line = line.Substring(0, MaxLineChars) + "...";
            var bytes = Utf8.GetBytes(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                + " " + line + Environment.NewLine);
            try
            {
                stream ??= Open();
                if (stream.Length + bytes.Length > maxBytes) Shrink();
                stream!.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A log that cannot be written must never stop the supervisor or the motor.
                stream?.Dispose();
                stream = null;
            }
        }
    }

    private FileStream Open()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Readers (and the atomic replace in Shrink) keep working while the log is open.
        return new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
    }

    /// <summary>Keeps the newer half, from a line start, so the file stays under the cap and still reads from its first byte.</summary>
    private void Shrink()
    {
        stream!.Dispose();
        stream = null;
        var data = File.ReadAllBytes(path);
        var from = (int)Math.Max(0, data.Length - maxBytes / 2);
        while (from > 0 && from < data.Length && data[from - 1] != (byte)'\n') from++;
        SfPilotFiles.WriteAtomic(path, data.AsSpan(from).ToArray());
        stream = Open();
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            stream?.Dispose();
            stream = null;
        }
    }
}
