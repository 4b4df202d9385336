namespace Relay.Core.Models;

/// <summary>A top-level window's handle.</summary>
public readonly record struct WindowId(long Value);

/// <summary>A top-level window on the desktop and the process that owns it.</summary>
public sealed record WindowInfo(WindowId Id, string Title, string ProcessName, string? ExecutablePath);
