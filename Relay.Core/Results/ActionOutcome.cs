namespace Relay.Core.Results;

/// <summary>How an action that Relay took came out.</summary>
public enum ActionOutcome
{
    Succeeded,
    Failed,
    NeedsClarification
}
