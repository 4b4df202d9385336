namespace Relay.Core.Models;

/// <summary>Where a long-running capability stands.</summary>
public enum JobState
{
    Running,
    Waiting
}

/// <summary>A progress report from a long-running capability.</summary>
public sealed record CapabilityProgress(JobState State, string Message);
