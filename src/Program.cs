/*
 * Entry point that dispatches on command-line arguments before any window is created. Exact-form
 * commands are checked first and each returns at once: key generation, manifest signing and
 * verification, and the headless motor supervisor. Their return values become the process exit
 * code. Next, flags found anywhere in the arguments select self-tests, applying an update, or a
 * JSON inspection dump. Otherwise the UI starts as the dashboard or the setup form.
 */
using System.Text.Json;

namespace PelraRix;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Matched on exact argument count and first position, so extra or misplaced arguments fall
        // through to the later checks.
        if (args.Length == 3 && args[0] == "--generate-update-key")
        {
            UpdateSignature.Generate(args[1], args[2]);
            return 0;
        }
        if (args.Length == 4 && args[0] == "--sign-update-manifest")
        {
            UpdateSignature.Sign(args[1], args[2], args[3]);
            return 0;
        }
        if (args.Length == 4 && args[0] == "--sign-ea-manifest")
        {
            EaSignature.Sign(args[1], args[2], args[3]);
            return 0;
        }
        if (args.Length == 2 && args[0] == "--verify-ea-manifest")
        {
            return EaService.VerifyFile(args[1]);
        }
        // --sign-motor-manifest IN OUT PRIV [PUB]: PUB, a base64 public key to check the signature
        // against, is optional; without it the embedded channel key is required.
        if (args.Length is 4 or 5 && args[0] == "--sign-motor-manifest")
        {
            SfPilotSignature.SignFile(args[1], args[2], args[3], args.Length == 5 ? args[4] : null);
            return 0;
        }
        if (args.Length == 2 && args[0] == "--verify-motor-manifest")
        {
            return SfPilotSignature.VerifyFile(args[1]);
        }
        if (args.Length == 1 && args[0] == "--sfpilot-motor")
        {
            return SfPilotSupervisor.RunHeadless();
        }
        // From here flags may sit anywhere; the first match in this order wins, so --self-test
        // beats --apply-update and --inspect.
        if (args.Contains("--self-test", StringComparer.Ordinal))
        {
            return SelfTests.Run(args);
        }
        if (args.Contains("--apply-update", StringComparer.Ordinal))
        {
            return UpdateService.ApplyPendingUpdate(args);
        }
        if (args.Contains("--inspect", StringComparer.Ordinal))
        {
            var manifest = EaService.Best().Manifest;
            var terminals = TerminalDiscovery.Find();
            // Takes the argument right after --output; with no --output, or nothing after it, the
            // JSON goes to standard output.
            var outputName = args.SkipWhile(arg => arg != "--output").Skip(1).FirstOrDefault();
            var json = JsonSerializer.Serialize(new { manifest, terminals }, new JsonSerializerOptions { WriteIndented = true });
            if (outputName is null)
            {
                Console.WriteLine(json);
            }
            else
            {
                File.WriteAllText(Path.GetFullPath(outputName), json);
            }
            return 0;
        }
        var dashboardMode = IsDashboardMode(args, Environment.ProcessPath);
        // A pending update is started only in dashboard mode, and when it starts the process exits
        // without showing any UI.
        if (dashboardMode && UpdateService.TryStartPendingUpdate())
        {
            return 0;
        }

        ApplicationConfiguration.Initialize();
        if (dashboardMode) { Application.Run(new DashboardForm()); } else { Application.Run(new SetupForm(false, args.Contains("--accounts", StringComparer.Ordinal))); }
        return 0;
    }

    /// <summary>
    /// True unless --setup or --accounts appears anywhere in the arguments.
    /// </summary>
    internal static bool IsDashboardMode(string[] args, string? processPath)
    {
        return !args.Contains("--setup", StringComparer.Ordinal) &&
               !args.Contains("--accounts", StringComparer.Ordinal);
    }
}
