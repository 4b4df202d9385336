namespace Relay.Core.Models;

/// <summary>A rectangle on the desktop, in physical pixels.</summary>
public readonly record struct ScreenRect(int X, int Y, int Width, int Height);
