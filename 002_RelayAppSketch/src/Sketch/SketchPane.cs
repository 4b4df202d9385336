using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using static Relay.App.Win32;

namespace Relay.App.Sketch;

/// <summary>Opens sketch panes and lets them go.</summary>
internal interface ISketchPaneFactory
{
    Task<ISketchPane> OpenAsync(SketchPane.Role role, RectInt32 rect);

    /// <summary>Lets go of what the panes share once none is up.</summary>
    void Release();
}

/// <summary>A window on the screen that shows the sketch page.</summary>
internal interface ISketchPane
{
    /// <summary>What the page posted.</summary>
    event Action<JsonElement> Message;

    nint Handle { get; }
    RectInt32 Rect { get; }
    void PostJson(string json);
    void MoveTo(RectInt32 rect);
    void SetShown(bool shown);

    /// <summary>Takes the holes, in screen pixels, out of the window.</summary>
    void CutOut(IReadOnlyList<RectInt32> holes);

    void Close();
}

/// <summary>A borderless, topmost window that never takes the focus and hosts a transparent
/// WebView2 with the sketch page; the ink one lets clicks through to what is under it.</summary>
internal sealed class SketchPane
{
    internal enum Role { Ink, Canvas }

    private const string ClassName = "RelaySketchPane";
    private static readonly WindowProcedure Procedure = DefWindowProc;
    private static bool registered;
    private CoreWebView2Controller controller;

    public event Action<JsonElement> Message;

    internal SketchPane(Role role, RectInt32 rect)
    {
        if (!registered)
        {
            var windowClass = new WNDCLASSEX { Size = Marshal.SizeOf<WNDCLASSEX>(), Procedure = Procedure, Instance = GetModuleHandle(null), ClassName = ClassName };
            registered = RegisterClassEx(ref windowClass) != 0;
        }
        var style = WS_EX_TOPMOST | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | (role == Role.Ink ? WS_EX_LAYERED | WS_EX_TRANSPARENT : 0);
        Handle = CreateWindowEx(style, ClassName, "Relay sketch", WS_POPUP, rect.X, rect.Y, rect.Width, rect.Height, 0, 0, GetModuleHandle(null), 0);
        if (Handle == 0) throw new SketchDrawException("The sketch window could not be made (error " + Marshal.GetLastPInvokeError() + ").");
        if (role == Role.Ink) SetLayeredWindowAttributes(Handle, 0, 255, LWA_ALPHA);
        // The window is never painted, so DWM is asked to compose its surface as transparent: only
        // what the page draws shows.
        var empty = CreateRectRgn(0, 0, -1, -1);
        var blur = new DWM_BLURBEHIND { Flags = DWM_BB_ENABLE | DWM_BB_BLURREGION, Enable = true, BlurRegion = empty };
        DwmEnableBlurBehindWindow(Handle, ref blur);
        DeleteObject(empty);
        Rect = rect;
    }

    public nint Handle { get; }

    public RectInt32 Rect { get; private set; }

    internal static Task<CoreWebView2Environment> CreateEnvironmentAsync() => CoreWebView2Environment.CreateAsync(null,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Relay", "WebView2"));

    /// <summary>Hosts the page and shows the window once the page has loaded; fails after
    /// patience.</summary>
    internal async Task LoadAsync(CoreWebView2Environment environment, TimeSpan patience)
    {
        try { await LoadPageAsync(environment).WaitAsync(patience); }
        catch (TimeoutException) { throw new SketchDrawException($"The sketch page did not load within {patience.TotalSeconds:0} seconds."); }
        SetShown(true);
    }

    private async Task LoadPageAsync(CoreWebView2Environment environment)
    {
        controller = await environment.CreateCoreWebView2ControllerAsync(Handle);
        controller.DefaultBackgroundColor = System.Drawing.Color.Transparent;
        controller.Bounds = new System.Drawing.Rectangle(0, 0, Rect.Width, Rect.Height);
        controller.CoreWebView2.WebMessageReceived += (_, e) =>
        {
            using var message = JsonDocument.Parse(e.WebMessageAsJson);
            Message?.Invoke(message.RootElement.Clone());
        };
        var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        controller.CoreWebView2.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
        using var page = new StreamReader(typeof(SketchPane).Assembly.GetManifestResourceStream("sketch.html"));
        controller.CoreWebView2.NavigateToString(await page.ReadToEndAsync());
        if (!await loaded.Task) throw new SketchDrawException("The sketch page did not load.");
    }

    public void PostJson(string json) => controller?.CoreWebView2.PostWebMessageAsJson(json);

    public void MoveTo(RectInt32 rect)
    {
        Rect = rect;
        SetWindowPos(Handle, HWND_TOPMOST, rect.X, rect.Y, rect.Width, rect.Height, SWP_NOACTIVATE);
        if (controller is not null) controller.Bounds = new System.Drawing.Rectangle(0, 0, rect.Width, rect.Height);
    }

    public void SetShown(bool shown)
    {
        ShowWindow(Handle, shown ? SW_SHOWNOACTIVATE : SW_HIDE);
        if (controller is not null) controller.IsVisible = shown;
    }

    /// <summary>Sets the window's region to the window less the holes.</summary>
    public void CutOut(IReadOnlyList<RectInt32> holes)
    {
        var region = CreateRectRgn(0, 0, Rect.Width, Rect.Height);
        foreach (var hole in holes)
        {
            var cut = CreateRectRgn(hole.X - Rect.X, hole.Y - Rect.Y, hole.X - Rect.X + hole.Width, hole.Y - Rect.Y + hole.Height);
            CombineRgn(region, region, cut, RGN_DIFF);
            DeleteObject(cut);
        }
        // The window owns the region from here on.
        SetWindowRgn(Handle, region, true);
    }

    public void Close()
    {
        controller?.Close();
        controller = null;
        DestroyWindow(Handle);
    }
}
