using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelraRix;

/// <summary>
/// Pine payloads kept on this machine for the apply page, and the requests behind them.
/// Only messages carrying this session's nonce are answered, every id and payload is
/// re-checked here, and a load can be confirmed by a reader the host injects.
/// </summary>
internal static class SfPilotLocal
{
    /// <summary>
    /// Message tag the page must send and every reply echoes; any message with another op is
    /// ignored, not answered.
    /// </summary>
    internal const string Op = "sfpilot_local";
    /// <summary>
    /// Byte limit for one script, checked on save, on load and when building the hello manifest, so
    /// a file over it is never reported or returned.
    /// </summary>
    internal const int MaxBytes = 800_000;
    /// <summary>
    /// Previous copies kept per id; older ones are deleted after each new copy.
    /// </summary>
    internal const int KeepPrevious = 10;
    /// <summary>
    /// Fixed-width UTC stamp down to ticks (seven fraction digits), so ordinal string order equals
    /// time order.
    /// </summary>
    private const string StampFormat = "yyyyMMdd'T'HHmmssfffffff'Z'";

    private static readonly Regex ReqFormat = new("^[A-Za-z0-9_-]{8,64}\\z", RegexOptions.CultureInvariant);
    private static readonly Regex NonceFormat = new("^[a-f0-9]{32}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only plain positive ids without leading zeros count as scripts, which also keeps backups and
    /// temp files out.
    /// </summary>
    private static readonly Regex FileFormat = new("^([1-9][0-9]{0,9})\\.pine\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Backup name: the id, a dash and the stamp; the stamp part must match StampFormat for
    /// ParseExact to succeed.
    /// </summary>
    private static readonly Regex PrevFormat = new("^([1-9][0-9]{0,9})-([0-9]{8}T[0-9]{13}Z)\\.pine\\z", RegexOptions.CultureInvariant);
    private static readonly UTF8Encoding Utf8 = new(false);

    internal static string Sha256(byte[] bytes)
    {
        // Lowercase hex, 64 characters; the page compares these strings directly.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    internal static string NewNonce()
    {
        // 16 random bytes give 32 lowercase hex characters, the only shape NonceFormat accepts.
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    }

    internal static bool NonceMatches(string? given, string? expected)
    {
        if (string.IsNullOrEmpty(given) || string.IsNullOrEmpty(expected)) return false;
        // Both sides are then known 32-byte ASCII, so FixedTimeEquals compares equal lengths
        // without leaking where they differ.
        if (!NonceFormat.IsMatch(given)) return false;
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(given), Encoding.UTF8.GetBytes(expected));
    }

    internal static string PathFor(SfPilotPaths paths, long id)
    {
        return Path.Combine(paths.Scripts, id.ToString(CultureInfo.InvariantCulture) + ".pine");
    }

    internal static string PreviousDir(SfPilotPaths paths)
    {
        return Path.Combine(paths.Scripts, ".prev");
    }

    /// <summary>
    /// With move set the live file is taken away (delete); otherwise it is copied before being
    /// overwritten (save). Does nothing when there is no live file.
    /// </summary>
    private static void KeepPreviousCopy(SfPilotPaths paths, long id, bool move)
    {
        var file = PathFor(paths, id);
        if (!File.Exists(file)) return;
        var dir = PreviousDir(paths);
        Directory.CreateDirectory(dir);
        var existing = Previous(dir, id);
        var at = DateTime.UtcNow;
        if (existing.Count > 0)
        {
            var last = DateTime.ParseExact(existing[^1].Stamp, StampFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            // Clock went back or stood still: stay one tick after the newest copy so the new one
            // still sorts last.
            if (at <= last) at = last.AddTicks(1);
        }
        string backup;
        // Bumps a tick until the name is free, so two copies in the same tick never overwrite each
        // other.
        while (File.Exists(backup = Path.Combine(dir, id.ToString(CultureInfo.InvariantCulture)
            + "-" + at.ToString(StampFormat, CultureInfo.InvariantCulture) + ".pine"))) at = at.AddTicks(1);
        if (move) File.Move(file, backup); else File.Copy(file, backup);
        // Listed again so the new copy is counted; with 12 copies and KeepPrevious 10 the two
        // oldest are removed.
        existing = Previous(dir, id);
        for (var i = 0; i < existing.Count - KeepPrevious; i++)
        {
            // A copy that cannot be removed now is left for a later pass rather than failing the
            // save or delete.
            try { File.Delete(existing[i].File); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Oldest -> newest; the stamp has a fixed width, so the lexical order is the time order.</summary>
    private static List<(string File, string Stamp)> Previous(string dir, long id)
    {
        var wanted = id.ToString(CultureInfo.InvariantCulture);
        var found = new List<(string File, string Stamp)>();
        foreach (var file in Directory.EnumerateFiles(dir, "*.pine"))
        {
            var m = PrevFormat.Match(Path.GetFileName(file));
            // Compares the id text exactly, so id 1 never picks up copies of id 12.
            if (m.Success && m.Groups[1].Value == wanted) found.Add((file, m.Groups[2].Value));
        }
        found.Sort((a, b) => string.CompareOrdinal(a.Stamp, b.Stamp));
        return found;
    }

    /// <summary>
    /// Every reply carries the request's id, so the apply page can tell its answer apart
    /// from a stale tab's, and a failure never leaves a half-built reply behind. Returns
    /// null when the message is not ours, well-formed or not; JsonException is the one
    /// expected garbage. IO and permission failures become io_error; any other exception
    /// propagates to the host's own bridge handler.
    /// </summary>
    internal static string? Handle(string webMessageAsJson, SfPilotPaths paths, string sessionNonce,
        Func<long, string, bool>? confirmRead = null)
    {
        JsonDocument doc;
        // Malformed JSON is treated as not ours and gets no reply.
        try { doc = JsonDocument.Parse(webMessageAsJson); }
        catch (JsonException) { return null; }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("op", out var op)
                || op.ValueKind != JsonValueKind.String || op.GetString() != Op) return null;
            if (!root.TryGetProperty("nonce", out var nonce) || nonce.ValueKind != JsonValueKind.String
                || !NonceMatches(nonce.GetString(), sessionNonce)) return null;
            if (!root.TryGetProperty("req", out var req) || req.ValueKind != JsonValueKind.String) return null;
            var requestId = req.GetString() ?? "";
            // The req is validated before any reply exists, because it is echoed back in every
            // one.
            if (!ReqFormat.IsMatch(requestId)) return null;

            var action = root.TryGetProperty("action", out var a) && a.ValueKind == JsonValueKind.String
                ? a.GetString() : null;
            var reply = new Dictionary<string, object?> { ["op"] = Op, ["req"] = requestId };
            try
            {
                switch (action)
                {
                    case "hello": Hello(paths, reply); break;
                    case "save": Save(root, paths, reply); break;
                    case "load": Load(root, paths, reply, confirmRead); break;
                    case "delete": Delete(root, paths, reply); break;
                    default: Fail(reply, "bad_request"); break;
                }
            }
            catch (InvalidOperationException)
            {
                // A half-filled reply is cleared first so an error never carries fields such as
                // pine or sha256.
                Reset(reply, requestId);
                Fail(reply, "bad_request");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Reset(reply, requestId);
                Fail(reply, "io_error");
            }
            return JsonSerializer.Serialize(reply);
        }
    }

    /// <summary>
    /// Removes every key a prior attempt on this reply dictionary may have written, so a
    /// failure can never be preceded in the serialized reply by stale fields. Each copy of
    /// this dictionary is created by its own message, so the scope is exactly one message.
    /// </summary>
    private static void Reset(Dictionary<string, object?> reply, string req)
    {
        reply.Clear();
        reply["op"] = Op;
        reply["req"] = req;
    }

    private static void Fail(Dictionary<string, object?> reply, string error)
    {
        reply["ok"] = false;
        reply["error"] = error;
    }

    /// <summary>
    /// The caller's id, limited to 1..2147483647, so the one number always maps to the
    /// same file name.
    /// </summary>
    private static bool TryId(JsonElement root, out long id)
    {
        // Also rejects numbers with fractions or beyond Int64, since TryGetInt64 fails on them.
        id = 0;
        return root.TryGetProperty("id", out var e)
            && e.ValueKind == JsonValueKind.Number
            && e.TryGetInt64(out id)
            && id >= 1 && id <= int.MaxValue;
    }

    /// <summary>
    /// Page handshake. The id says WHO this is, without letting the page pick a folder:
    /// the server builds every path from DormeDor\SFPilot itself. The manifest is a
    /// directory snapshot (id -> SHA-256) the page uses to decide whether its copy is
    /// stale — after a factory reset, after a manual delete — before trusting a single
    /// fingerprint.
    /// </summary>
    private static void Hello(SfPilotPaths paths, Dictionary<string, object?> reply)
    {
        string? runnerId = null;
        try
        {
            // A missing or malformed runner id file reads as null; hello never creates one.
            var raw = File.ReadAllText(paths.RunnerIdFile).Trim();
            if (SfPilotRunnerId.IsValid(raw)) runnerId = raw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Ordinal sorted keys give the same manifest order for the same directory.
        var manifest = new SortedDictionary<string, string>(StringComparer.Ordinal);
        if (Directory.Exists(paths.Scripts))
            foreach (var file in Directory.EnumerateFiles(paths.Scripts, "*.pine"))
            {
                var m = FileFormat.Match(Path.GetFileName(file));
                if (!m.Success) continue;
                try
                {
                    // Over the limit is as good as gone: loading it fails for size, and
                    // the page must never keep believing in a copy it cannot get back.
                    if (new FileInfo(file).Length > MaxBytes) continue;
                    // Key is the file name's id text, matching what PathFor produces for that id.
                    manifest[m.Groups[1].Value] = Sha256(File.ReadAllBytes(file));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

        reply["ok"] = true;
        reply["version"] = UpdateService.VersionVisible;
        // Only reports that the key file exists; it is not read or decrypted here.
        reply["paired"] = File.Exists(paths.KeyFile);
        reply["runner_id"] = runnerId;
        reply["scripts"] = manifest;
    }

    private static void Save(JsonElement root, SfPilotPaths paths, Dictionary<string, object?> reply)
    {
        if (!TryId(root, out var id)
            || !root.TryGetProperty("pine", out var p) || p.ValueKind != JsonValueKind.String)
        { Fail(reply, "bad_request"); return; }
        var bytes = Utf8.GetBytes(p.GetString() ?? "");
        // An empty script is refused so a save can never leave a zero-byte file.
        if (bytes.Length == 0) { Fail(reply, "bad_request"); return; }
        if (bytes.Length > MaxBytes) { Fail(reply, "too_large"); return; }

        var path = PathFor(paths, id);
        // A copy is kept only when the content changes, so re-saving the same text does not push
        // real history out.
        if (File.Exists(path) && !((ReadOnlySpan<byte>)File.ReadAllBytes(path)).SequenceEqual(bytes))
            KeepPreviousCopy(paths, id, move: false);
        SfPilotFiles.WriteAtomic(path, bytes);

        reply["ok"] = true;
        reply["sha256"] = Sha256(bytes);
    }

    private static void Load(JsonElement root, SfPilotPaths paths, Dictionary<string, object?> reply,
        Func<long, string, bool>? confirmRead)
    {
        if (!TryId(root, out var id))
        { Fail(reply, "bad_request"); return; }
        var path = PathFor(paths, id);
        if (!File.Exists(path)) { Fail(reply, "not_found"); return; }
        // Size is checked before reading so an oversized file is never loaded into memory.
        if (new FileInfo(path).Length > MaxBytes) { Fail(reply, "too_large"); return; }

        var bytes = File.ReadAllBytes(path);
        // The user confirms the fingerprint of what was actually read.
        if (confirmRead is not null && !confirmRead(id, Sha256(bytes)))
        { Fail(reply, "denied"); return; }

        reply["ok"] = true;
        reply["pine"] = Utf8.GetString(bytes);
        reply["sha256"] = Sha256(bytes);
    }

    private static void Delete(JsonElement root, SfPilotPaths paths, Dictionary<string, object?> reply)
    {
        if (!TryId(root, out var id))
        { Fail(reply, "bad_request"); return; }
        // Move, not delete: the removed script is kept among the previous copies.
        KeepPreviousCopy(paths, id, move: true);
        reply["ok"] = true;
    }

}
