namespace PelraRix;

/// <summary>What the supervisor does after the motor exits: the state to show, whether to start it
/// again, and whether the motor key must be forgotten.</summary>
internal sealed record SfPilotExitDecision(string State, bool Retry, bool DeleteKey);

/// <summary>
/// The motor's exit codes and the restart backoff. Only the codes the motor documents end the
/// supervisor; every other code, a crash included, is retried.
/// </summary>
internal static class SfPilotExit
{
    internal static SfPilotExitDecision Map(int exitCode) => exitCode switch
    {
        0 => new("stopped", false, false),
        3 => new("plan", false, false),
        // The backend refused the key: keeping it would only fail again on every start.
        4 => new("login", false, true),
        // Another motor already owns this PC's state folder; starting again would fight it.
        5 => new("duplicate", false, false),
        _ => new("error", true, false),
    };

    /// <summary>5, 10, 20, 40, then 60 seconds for every further failure in a row.</summary>
    internal static int BackoffSeconds(int failures) => failures switch
    {
        <= 1 => 5,
        2 => 10,
        3 => 20,
        4 => 40,
        _ => 60,
    };

    /// <summary>
    /// A run that lasted at least healthyRun starts the count again, so a motor that crashes once a
    /// day is not held back by yesterday's failures.
    /// </summary>
    internal static int NextFailures(int failures, TimeSpan lived, TimeSpan healthyRun)
        => lived >= healthyRun ? 1 : failures + 1;
}
