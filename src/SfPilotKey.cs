using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PelraRix;

/// <summary>
/// The SFPilot per-device motor key, at rest as DPAPI CurrentUser.
/// The optional entropy separates the motor namespace from every other secret DPAPI
/// protects for this account — and it is DERIVED, not stored.
/// </summary>
internal static class SfPilotKey
{
    /// <summary>
    /// Prefix sfk_ then 16 to 128 URL-safe characters; anything else is refused on save and on
    /// read.
    /// </summary>
    private static readonly Regex Format = new("^sfk_[A-Za-z0-9_-]{16,128}\\z", RegexOptions.CultureInvariant);

    internal static bool IsValid(string? key)
    {
        return key is not null && Format.IsMatch(key);
    }

    /// <summary>
    /// A derived, constant DPAPI entropy keeps the motor namespace separate from every
    /// other secret DPAPI protects for this account WITHOUT storing anything extra.
    /// </summary>
    private static byte[] Entropy()
    {
        // Changing this string makes every stored key undecryptable, which Read then reports as
        // not paired.
        return SHA256.HashData(Encoding.UTF8.GetBytes("DormeDor-SFPilot-motor-key-v1"));
    }

    internal static void Save(string key, string file)
    {
        // Refuses before writing, so an invalid key never replaces a stored one.
        if (!IsValid(key)) throw new ArgumentException("Invalid SFPilot motor key.");
        SfPilotFiles.WriteAtomic(file,
            ProtectedData.Protect(Encoding.UTF8.GetBytes(key), Entropy(), DataProtectionScope.CurrentUser));
    }

    /// <summary>Null means "not paired" — including a file that cannot be read back, which must read as that and not as an error.</summary>
    internal static string? Read(string file)
    {
        try
        {
            if (!File.Exists(file)) return null;
            // A key that decrypts but fails the format also counts as not paired.
            var key = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy(), DataProtectionScope.CurrentUser));
            return IsValid(key) ? key : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    internal static void Delete(string file)
    {
        SfPilotFiles.TryDeleteFile(file);
    }

    /// <summary>
    /// Single place that knows the order, so the call site cannot reorder it: the key must
    /// be revoked before it is forgotten, because a key deleted before a rejected revoke
    /// can never be revoked again.
    /// </summary>
    internal static async Task<bool> RevokeBeforeForgetAsync(string file, Func<string, Task<bool>> revoke)
    {
        if (!File.Exists(file)) return true;          // no copy left to revoke – nothing to lose
        var key = Read(file);
        // False leaves the file in place so a later attempt can still revoke it; a confirmed
        // revocation forgets the key.
        if (key == null || !await revoke(key)) return false;      // unreadable -> keep it, do not report success
        Delete(file);
        return true;
    }

}
