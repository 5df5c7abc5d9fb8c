using System.Globalization;

namespace PelraRix;

/// <summary>
/// The installer_* messages, one entry per key: the Spanish text as written at its call site
/// and the English beside it. Answers in L's language.
/// </summary>
internal static class MessageCatalog
{
    internal static readonly IReadOnlyDictionary<string, (string Es, string En)> Entries = new Dictionary<string, (string Es, string En)>(StringComparer.Ordinal)
    {
        ["installer_missing_authenticity"] = ("No se encontró el instalador que se debe verificar.", "The installer to verify was not found."),
        ["installer_signature_untrusted"] = ("Windows no confía en la firma digital del instalador (0x{0}).", "Windows does not trust the installer's digital signature (0x{0})."),
        ["installer_publisher_mismatch"] = ("La firma digital no pertenece a {0}.", "The digital signature does not belong to {0}."),
        ["installer_invalid_signature"] = ("El instalador no contiene una firma digital válida.", "The installer does not contain a valid digital signature."),
    };

    /// <summary>
    /// A key missing from the catalog answers with the call site's Spanish, so a message is never
    /// lost, only left untranslated.
    /// </summary>
    internal static string Text(string key, string spanish) =>
        Entries.TryGetValue(key, out var text) ? L.T(text.Es, text.En) : spanish;

    internal static string Format(string key, string spanish, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Text(key, spanish), args);
}

/// <summary>
/// The plain (unformatted) lookups of the same catalog.
/// </summary>
internal static class LocalizedStrings
{
    internal static string T(string key, string spanish) => MessageCatalog.Text(key, spanish);
}
