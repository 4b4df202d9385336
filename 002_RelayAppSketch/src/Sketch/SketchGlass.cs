using System.Text.Json;
using Relay.Core.Sketch;
using Windows.Graphics;

namespace Relay.App.Sketch;

/// <summary>The ink marks that the glass over the monitor may show, and the region they are kept
/// to.</summary>
internal sealed record SketchGlass(IReadOnlyList<SketchMark> Marks, (double Left, double Top, double Width, double Height) Fractions)
{
    /// <summary>The sketch's ink marks that reach into the region; the region as fractions of the
    /// monitor.</summary>
    internal static SketchGlass OnGlass(SketchScene sketch, RectInt32 bounds, RectInt32 region) => new(
        (sketch.Ink ?? []).Where(mark => mark.At.X < region.X + region.Width && region.X < mark.At.X + mark.At.Width
            && mark.At.Y < region.Y + region.Height && region.Y < mark.At.Y + mark.At.Height).ToArray(),
        ((region.X - bounds.X) / (double)bounds.Width, (region.Y - bounds.Y) / (double)bounds.Height,
            region.Width / (double)bounds.Width, region.Height / (double)bounds.Height));

    /// <summary>The scene the page draws, each mark placed in the page's coordinates.</summary>
    internal string ToPageJson(Func<SketchMark, SketchMark> place) =>
        JsonSerializer.Serialize(new { marks = Marks.Select(place) }, JsonSerializerOptions.Web);
}
