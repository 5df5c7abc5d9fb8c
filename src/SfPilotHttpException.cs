namespace PelraRix;

/// <summary>
/// A motor endpoint answered outside 2xx. The status is kept because the supervisor acts on it:
/// 401 means pair again, 403 the plan, 404 not available yet, anything else a passing failure.
/// </summary>
internal sealed class SfPilotHttpException(int status, string message) : Exception(message)
{
    internal int Status { get; } = status;
}
