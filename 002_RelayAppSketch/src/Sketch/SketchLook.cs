using System.Diagnostics;
using System.Text;
using Windows.Graphics;
using static Relay.App.Win32;

namespace Relay.App.Sketch;

/// <summary>What the screen around the person looks like: whether a sketch may be shown, and the
/// monitor's DPI, bounds and work area.</summary>
internal sealed record SketchLook(bool MayShow, int Dpi, RectInt32 Bounds, RectInt32 Work);

/// <summary>Reads the monitor of the foreground window and whether a sketch may go on it.</summary>
internal static class SketchSurroundings
{
    // SHQueryUserNotificationState: busy (full screen), Direct3D full screen, presenting, quiet time.
    private static readonly int[] Refusing = [2, 3, 4, 6];
    private static readonly string[] PrivateTitles = ["InPrivate", "Incognito", "Private Browsing", "Private window"];
    private static readonly string[] PasswordManagers = ["1Password", "Bitwarden", "KeePass", "LastPass", "Dashlane", "Keeper", "NordPass", "RoboForm"];

    internal static SketchLook Read()
    {
        var front = GetForegroundWindow();
        var monitor = MonitorFromWindow(front, MONITOR_DEFAULTTONEAREST);
        var info = new MONITORINFO { Size = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfo(monitor, ref info);
        var dpi = GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 ? (int)dpiX : 96;
        var quiet = SHQueryUserNotificationState(out var state) == 0 && Refusing.Contains(state);
        return new SketchLook(!quiet && !IsPrivate(front), dpi, info.Monitor.ToRect(), info.Work.ToRect());
    }

    /// <summary>A private-browsing window by its title, or a password manager by its process.</summary>
    private static bool IsPrivate(nint window)
    {
        var title = new StringBuilder(512);
        GetWindowText(window, title, title.Capacity);
        GetWindowThreadProcessId(window, out var processId);
        string process;
        try { process = Process.GetProcessById((int)processId).ProcessName; }
        catch (ArgumentException) { process = ""; }
        return PrivateTitles.Any(words => title.ToString().Contains(words, StringComparison.OrdinalIgnoreCase))
            || PasswordManagers.Any(name => process.Contains(name, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>The program's own windows and keys, as the overlay needs them.</summary>
internal static class SketchChrome
{
    internal static bool EscapeIsDown() => (GetAsyncKeyState(VK_ESCAPE) & 0x8000) != 0;

    /// <summary>The program's own visible top-level windows, less those in except; none where there
    /// are no Win32 windows.</summary>
    internal static IReadOnlyList<(nint Handle, RectInt32 Rect)> SolenWindows(ISet<nint> except)
    {
        var found = new List<(nint Handle, RectInt32 Rect)>();
        if (!OperatingSystem.IsWindows()) return found;
        EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out var processId);
            if (processId == Environment.ProcessId && IsWindowVisible(window) && !except.Contains(window)
                && GetWindowRect(window, out var rect))
                found.Add((window, rect.ToRect()));
            return true;
        }, 0);
        return found;
    }
}
