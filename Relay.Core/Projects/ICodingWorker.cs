using Relay.Core.Models;
using Relay.Core.Results;

namespace Relay.Core.Projects;

/// <summary>A coding app that Relay binds to a workspace and hands instructions.</summary>
public interface ICodingWorker
{
    string Name { get; }

    /// <summary>Binds the worker to the folder; null when it can't be bound.</summary>
    Task<CodingWorkerIdentity?> PrepareAsync(string workspace, CancellationToken cancellationToken);

    Task<CodingWorkerResult> ExecuteAsync(
        string workspace, string instruction, IProgress<CapabilityProgress>? progress, CancellationToken cancellationToken);
}

/// <summary>A worker bound to a workspace.</summary>
public sealed record CodingWorkerIdentity(string Id, string Worker, string Kind, string Workspace);

/// <summary>How an instruction handed to a worker came out.</summary>
public sealed record CodingWorkerResult(
    ActionOutcome Outcome, CodingWorkerState State, string Message, string? Report, TimeSpan Waited, int Polls);

/// <summary>Where a coding worker stands.</summary>
public enum CodingWorkerState
{
    Unknown,
    Working,
    ReportAvailable,
    NeedsApproval,
    NeedsClarification,
    Unavailable,
    UnsafeScope,
    Failed,
    Timeout
}
