using Relay.Core.Models;

namespace Relay.Core.Sketch;

/// <summary>One hand-drawn mark (a circle, box, underline or arrow) at a place on the screen.</summary>
public sealed record SketchMark(string Shape, ScreenRect At);

/// <summary>
/// What to draw: ink marks on the screen, around a target where there is one, and a figure with
/// its caption.
/// </summary>
public sealed record SketchScene(
    IReadOnlyList<SketchMark>? Ink, ScreenRect? Target = null, string? Figure = null, string? Caption = null)
{
    public bool HasInk => Ink is { Count: > 0 };

    /// <summary>A few words about the sketch, for messages.</summary>
    public string Summary() => string.Join(", ", new[]
    {
        $"{Ink?.Count ?? 0} ink marks",
        Figure is null ? null : "a figure",
        Caption is null ? null : $"captioned \"{Caption}\""
    }.OfType<string>());
}
