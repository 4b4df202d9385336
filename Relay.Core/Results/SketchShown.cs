namespace Relay.Core.Results;

/// <summary>Whether a sketch was shown on screen, and why not when it wasn't.</summary>
public sealed record SketchShown(bool Shown, string Message);
