/*
 * Keeps a most-recent-first list of saved accounts in a per-user file encrypted with Windows
 * DPAPI. Load decrypts the JSON, keeps only entries that pass Valid, sorts them newest first and
 * caps them at 100. Remember and Remove each reload the list, drop entries matching by Login and
 * case-insensitive Server, and rewrite the whole file through Write.
 */
namespace PelraRix;

using System.Security.Cryptography;
using System.Text.Json;

internal sealed record SavedMt5Account(string Login, string Server, string TerminalName, DateTimeOffset LastUsedUtc)
{
    public override string ToString() => $"{Login} | {Server} | {TerminalName}";
}

internal static class AccountHistory
{
    internal static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DormeDor", "mt5-accounts.bin");

    /// <summary>
    /// Unprotect needs the same entropy bytes that Protect used, so changing this string makes
    /// existing files fail to decrypt, and Load then returns an empty list.
    /// </summary>
    private static byte[] Entropy() => SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("DormeDor-SFShuttle-mt5-accounts-v1"));

    internal static List<SavedMt5Account> Load(string? file = null)
    {
        try
        {
            file ??= FilePath;
            if (!File.Exists(file)) return [];
            var encrypted = File.ReadAllBytes(file);
            var plain = ProtectedData.Unprotect(encrypted, Entropy(), DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<List<SavedMt5Account>>(System.Text.Encoding.UTF8.GetString(plain)) is { } values
                ? values
                    .Where(Valid)
                    .OrderByDescending(x => x.LastUsedUtc)
                    .Take(100)
                    .ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return [];
        }
    }

    internal static void Remember(string login, string server, string terminalName, string? file = null)
    {
        var entry = new SavedMt5Account(login, server, terminalName, DateTimeOffset.UtcNow);
        if (!Valid(entry)) throw new ArgumentException("Invalid MT5 account history entry.");
        file ??= FilePath;
        // A login of "123" on "Demo" and on "demo" counts as one account, so the older entry is
        // dropped and the new one goes to index 0.
        var current = Load(file).Where(x => x.Login != login || !x.Server.Equals(server, StringComparison.OrdinalIgnoreCase)).ToList();
        current.Insert(0, entry);
        Write(current.Take(100).ToList(), file);
    }

    internal static void Remove(SavedMt5Account account, string? file = null)
    {
        file ??= FilePath;
        Write(Load(file).Where(x => x.Login != account.Login || !x.Server.Equals(account.Server, StringComparison.OrdinalIgnoreCase)).ToList(), file);
    }

    private static void Write(List<SavedMt5Account> accounts, string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(accounts);
        var encrypted = ProtectedData.Protect(plain, Entropy(), DataProtectionScope.CurrentUser);
        // The unique temp file is moved over the target in one step, and finally deletes the temp
        // only if the move did not happen.
        var temp = $"{file}.{Guid.NewGuid():N}.tmp";
        try { File.WriteAllBytes(temp, encrypted); File.Move(temp, file, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// "12345" passes the Login check and "12a45" fails it.
    /// </summary>
    private static bool Valid(SavedMt5Account account) =>
        System.Text.RegularExpressions.Regex.IsMatch(account.Login, "^[0-9]{1,20}$") &&
        System.Text.RegularExpressions.Regex.IsMatch(account.Server, "^[A-Za-z0-9 ._()/-]{1,100}$") &&
        account.TerminalName.Length is > 0 and <= 200 && account.TerminalName.All(c => c != '\r' && c != '\n' && c != '\0');
}
