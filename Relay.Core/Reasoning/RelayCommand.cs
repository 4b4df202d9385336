using Relay.Core.Results;

namespace Relay.Core.Reasoning;

/// <summary>One capability a model chose, with its arguments in the order the model gave them.</summary>
public sealed record RelayCommand(string Capability, IReadOnlyDictionary<string, string> Arguments)
{
    /// <summary>The command as <c>capability(key=value,...)</c>, for logs and output.</summary>
    public string Signature() =>
        Capability + "(" + string.Join(",", Arguments.Select(pair => pair.Key + "=" + pair.Value)) + ")";
}

/// <summary>One step already taken and what its result said.</summary>
public sealed record ReasoningEvent(RelayCommand Command, ActionOutcome Outcome, string Message);

/// <summary>How many capabilities one reasoning call may return as a single ordered segment.</summary>
public static class RelayCommandSegment
{
    public const int MaximumCount = 4;
}
