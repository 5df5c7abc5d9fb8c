using System.IO;

namespace PelraRix;

/// <summary>
/// Every setup message in the one language the person chose.
/// English is the default; Spanish is the alternative.
/// </summary>
internal static partial class L
{
    internal const string DefaultLanguage = "en";

    // Declared before Language: static initializers run in order, and Load reads it.
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DormeDor",
        "language.txt");

    /// <summary>
    /// Initialized when L is first used. Load's result decides the language for the whole session
    /// until Select is called.
    /// </summary>
    internal static string Language { get; private set; } = Load();
    internal static bool Es => Language == "es";

    /// <summary>
    /// Spanish only when the language is exactly "es". Anything else gets English.
    /// </summary>
    internal static string T(string es, string en) => Es ? es : en;

    /// <summary>
    /// True when every keyed message has both its Spanish and its English text.
    /// </summary>
    internal static bool IsComplete => MessageCatalog.Entries.Values.All(text => text.Es.Length > 0 && text.En.Length > 0);

    /// <summary>
    /// The saved choice: "es" in language.txt gives Spanish; anything else, or a file that is
    /// missing or unreadable, gives the default.
    /// </summary>
    private static string Load()
    {
        try
        {
            return File.Exists(FilePath) && File.ReadAllText(FilePath).Trim() == "es" ? "es" : DefaultLanguage;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return DefaultLanguage;
        }
    }

    internal static void Select(string language)
    {
        // Any value other than "es" falls back to English, so a stray code is never saved.
        Language = language == "es" ? "es" : DefaultLanguage;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, Language);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The choice still applies to this session; only its memory is lost.
        }
    }

    /// <summary>
    /// Sets the language in memory only. Nothing is written to language.txt.
    /// </summary>
    internal static void SetForTesting(string language)
    {
        Language = language == "es" ? "es" : DefaultLanguage;
    }
}
