namespace Relay.Core.Models;

/// <summary>The tokens one model call read and wrote.</summary>
public readonly record struct ModelUsage(int InputTokens, int OutputTokens);
