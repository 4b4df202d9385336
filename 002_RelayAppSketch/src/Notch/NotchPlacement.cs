namespace Relay.App.Notch;

/// <summary>Places the notch, the program's small bar at the top centre of the screen.</summary>
internal static class NotchPlacement
{
    /// <summary>Physical pixels per device-independent pixel at this DPI.</summary>
    internal static double ScaleFor(int dpi) => dpi / 96.0;
}
