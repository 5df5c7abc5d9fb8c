using Microsoft.Win32;

namespace PelraRix;

/// <summary>
/// Starting SFPilot at logon: one value under the user's Run key that launches the supervisor.
/// Per user, so it needs no elevation and goes with the account.
/// </summary>
internal static class SfPilotAutostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "DormeDor SFPilot";

    /// <summary>
    /// The quoted launcher and the supervisor argument. A relative path would resolve against
    /// whatever folder Windows starts in, and a quote would end the quoting early, so both are refused.
    /// </summary>
    internal static string Value(string launcher)
    {
        if (string.IsNullOrWhiteSpace(launcher) || !Path.IsPathFullyQualified(launcher) || launcher.Contains('"'))
            throw new ArgumentException(L.T("La ruta de SFShuttle no vale para el arranque con Windows: ",
                "SFShuttle's path cannot be used to start with Windows: ") + launcher);
        return "\"" + launcher + "\" " + SfPilotSupervisor.Argument;
    }

    internal static bool IsEnabled()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
        return run?.GetValue(ValueName) is string value && value.Length > 0;
    }

    internal static void Set(bool enabled, string launcher)
    {
        if (!enabled)
        {
            using var existing = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            existing?.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }
        // Built before the key is opened, so a refused path leaves the registry untouched.
        var value = Value(launcher);
        using var run = Registry.CurrentUser.CreateSubKey(RunKey)
            ?? throw new IOException(L.T("No se pudo abrir la clave Run de Windows.", "The Windows Run key could not be opened."));
        run.SetValue(ValueName, value, RegistryValueKind.String);
    }
}
