namespace PelraRix;

/// <summary>
/// The signed-in user's token, e-mail and plan.
/// </summary>
internal sealed record ShuttleCredentials(string Token, string Email, string Plan);
