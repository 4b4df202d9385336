using Relay.App.Notch;
using Relay.Core.Models;
using Relay.Core.Sketch;
using Windows.Graphics;

namespace Relay.App.Sketch;

/// <summary>Where the sketch's windows go and where its ink may reach.</summary>
internal static class SketchRules
{
    /// <summary>How far past its target, in device-independent pixels, the ink may reach.</summary>
    private const int TargetMargin = 48;
    private const int NotchWidth = 320, NotchHeight = 36;

    /// <summary>The ink pane covers the whole monitor.</summary>
    internal static RectInt32 InkRect(RectInt32 bounds) => bounds;

    /// <summary>Where the ink may reach: around the target by a margin scaled for the DPI, inside the
    /// work area; the work area without a target. The holes are cut out of the pane itself
    /// (<see cref="ISketchPane.CutOut"/>), so the region does not leave them out.</summary>
    internal static RectInt32 GlassRegion(RectInt32 bounds, RectInt32 work, double scale, RectInt32? target, IReadOnlyList<RectInt32> holes)
    {
        if (target is not { } spot) return work;
        var margin = (int)Math.Round(TargetMargin * scale);
        var left = Math.Max(spot.X - margin, work.X);
        var top = Math.Max(spot.Y - margin, work.Y);
        var right = Math.Min(spot.X + spot.Width + margin, work.X + work.Width);
        var bottom = Math.Min(spot.Y + spot.Height + margin, work.Y + work.Height);
        return new RectInt32(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    /// <summary>The notch at the top centre of the work area, grown by extra on every side but the
    /// top.</summary>
    internal static RectInt32 NotchRect(RectInt32 bounds, RectInt32 work, int dpi, int extra)
    {
        var scale = NotchPlacement.ScaleFor(dpi);
        var width = (int)Math.Round((NotchWidth + 2 * extra) * scale);
        var height = (int)Math.Round((NotchHeight + extra) * scale);
        return new RectInt32(bounds.X + (bounds.Width - width) / 2, work.Y, width, height);
    }

    /// <summary>A mark in the ink page's own coordinates (device-independent pixels from the
    /// monitor's corner), kept inside the region given as fractions of the monitor.</summary>
    internal static SketchMark Place(SketchMark mark, (double Left, double Top, double Width, double Height) fractions, RectInt32 bounds, double scale)
    {
        double Page(double pixels) => pixels / scale;
        var (regionLeft, regionTop) = (Page(fractions.Left * bounds.Width), Page(fractions.Top * bounds.Height));
        var (regionRight, regionBottom) = (regionLeft + Page(fractions.Width * bounds.Width), regionTop + Page(fractions.Height * bounds.Height));
        var left = Math.Clamp(Page(mark.At.X - bounds.X), regionLeft, regionRight);
        var top = Math.Clamp(Page(mark.At.Y - bounds.Y), regionTop, regionBottom);
        var right = Math.Clamp(Page(mark.At.X + mark.At.Width - bounds.X), regionLeft, regionRight);
        var bottom = Math.Clamp(Page(mark.At.Y + mark.At.Height - bounds.Y), regionTop, regionBottom);
        return mark with { At = new ScreenRect((int)Math.Round(left), (int)Math.Round(top), (int)Math.Round(right - left), (int)Math.Round(bottom - top)) };
    }
}
