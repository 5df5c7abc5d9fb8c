namespace PelraRix;

/// <summary>
/// Everything a supervisor run may differ in. Production uses the defaults; the self tests swap
/// the folder, the names, the network and the motor command.
/// </summary>
internal sealed class SfPilotSupervisorOptions
{
    internal SfPilotPaths Paths { get; init; } = SfPilotPaths.Default;
    internal string MutexName { get; init; } = SfPilotSupervisor.MutexName;
    internal string StopEventName { get; init; } = SfPilotSupervisor.StopEventName;
    /// <summary>Null: the store's own handler, which follows no redirect.</summary>
    internal HttpMessageHandler? Handler { get; init; }
    /// <summary>Null: the embedded channel key.</summary>
    internal string? PublicKey { get; init; }
    internal Func<int, TimeSpan> Backoff { get; init; } = failures => TimeSpan.FromSeconds(SfPilotExit.BackoffSeconds(failures));
    /// <summary>How often a running motor asks for a newer one.</summary>
    internal TimeSpan CheckInterval { get; init; } = TimeSpan.FromHours(1);
    /// <summary>Retry gap while nothing is installed and the manifest cannot be reached.</summary>
    internal TimeSpan OfflineRetry { get; init; } = TimeSpan.FromMinutes(1);
    /// <summary>A run at least this long resets the backoff.</summary>
    internal TimeSpan HealthyRun { get; init; } = TimeSpan.FromMinutes(10);
    /// <summary>Replaces the motor's command line (tests run a stand-in process).</summary>
    internal Func<InstalledMotor, (string FileName, List<string> Arguments)>? CommandOverride { get; init; }
}
