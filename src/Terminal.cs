/*
 * Describes one terminal install; its name is the executable's folder name, or "MetaTrader 5" when
 * that is missing or empty.
 */
using System.IO;

namespace PelraRix;

internal sealed record Terminal(string DataFolder, string ExePath, bool Portable)
{
    public string Name => Path.GetFileName(Path.GetDirectoryName(ExePath)) is { Length: > 0 } name ? name : "MetaTrader 5";
    public override string ToString() => Name + (Portable ? " (portable)" : "") + " - " + DataFolder;
}
