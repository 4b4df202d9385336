namespace Relay.Core.Projects;

/// <summary>What one reading of a coding worker's window showed.</summary>
public sealed record CodingWorkerObservation(
    bool WorkspaceProved,
    bool PromptVisible,
    string? PromptText,
    bool SendEnabled,
    bool TaskVisible,
    bool Busy,
    string? PermissionRequest,
    string? ClarificationRequest,
    bool SignedOut,
    string? Report);

/// <summary>Reads a coding worker's state from what its window showed.</summary>
public static class CodingWorkerStateClassifier
{
    public static CodingWorkerState Current(CodingWorkerObservation observation) => observation switch
    {
        { WorkspaceProved: false } => CodingWorkerState.UnsafeScope,
        { SignedOut: true } => CodingWorkerState.Unavailable,
        { PermissionRequest: not null } => CodingWorkerState.NeedsApproval,
        { ClarificationRequest: not null } => CodingWorkerState.NeedsClarification,
        { Busy: true } => CodingWorkerState.Working,
        { Report: not null } => CodingWorkerState.ReportAvailable,
        _ => CodingWorkerState.Unknown
    };

    /// <summary>
    /// A state that hands control back comes back as it is; Working once the task has started;
    /// otherwise Failed, which means no change has been seen yet.
    /// </summary>
    public static CodingWorkerState AfterSubmission(
        CodingWorkerObservation before, CodingWorkerObservation after, string instruction)
    {
        var current = Current(after);
        if (current is CodingWorkerState.NeedsApproval or CodingWorkerState.NeedsClarification
            or CodingWorkerState.Unavailable or CodingWorkerState.UnsafeScope)
            return current;
        var composerHoldsInstruction = after.PromptText?.Trim() is { Length: > 0 } text
            && instruction.Trim().StartsWith(text, StringComparison.Ordinal);
        return (after.Busy && !before.Busy) || (after.TaskVisible && !composerHoldsInstruction)
            ? CodingWorkerState.Working
            : CodingWorkerState.Failed;
    }
}
