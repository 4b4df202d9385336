using Relay.Core.Reasoning;

namespace Relay.Core.Contracts;

/// <summary>A model that chooses Relay's next step.</summary>
public interface IReasoningModel
{
    string ModelName { get; }

    Task<ReasoningStep> NextStepAsync(
        string request,
        IReadOnlyList<RelayCapability> capabilities,
        IReadOnlyList<ReasoningEvent> history,
        CancellationToken cancellationToken);
}

/// <summary>Something Relay can do, as offered to a model.</summary>
public sealed record RelayCapability(string Name, string Description, IReadOnlyList<CapabilityParameter> Parameters);

/// <summary>One argument a capability takes.</summary>
public sealed record CapabilityParameter(string Name, string Description);

/// <summary>A month of cloud reasoning: how many calls and what they cost.</summary>
public sealed record ReasoningSpend(int Calls, decimal CostUsd);
