// Stands in for the Windows shell's WScript.Shell COM object, which these machines lack.
// Under Mono, Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell") makes this class:
// it looks for the ProgId in the calling assembly (this program) and the assemblies in its
// folder. Only the members the program uses are here: a shortcut's Save writes its fields as
// "Name=value" text lines at the .lnk path, and creates nothing else.
using System.IO;
using System.Runtime.InteropServices;

namespace PelraRix.Stubs;

[ProgId("WScript.Shell")]
public sealed class WScriptShell
{
    public WScriptShortcut CreateShortcut(string path) => new(path);
}

public sealed class WScriptShortcut(string path)
{
    public string TargetPath { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public string IconLocation { get; set; } = "";
    public string Description { get; set; } = "";

    public void Save() => File.WriteAllLines(path,
    [
        "TargetPath=" + TargetPath,
        "Arguments=" + Arguments,
        "WorkingDirectory=" + WorkingDirectory,
        "IconLocation=" + IconLocation,
        "Description=" + Description,
    ]);
}
