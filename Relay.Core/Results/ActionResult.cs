namespace Relay.Core.Results;

/// <summary>How an action came out, in words a person can read.</summary>
public sealed record ActionResult(ActionOutcome Outcome, string Message);
