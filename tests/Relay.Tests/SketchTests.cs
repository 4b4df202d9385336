/*
 * Tests for the sketch overlay, using fake panes and a fake canvas that record what the overlay
 * asks of them, so tests can check what is opened, posted, cut out and closed. Each test builds
 * the overlay through a helper whose callbacks read the test's own fields. Tests can therefore
 * change what the overlay sees between ticks or shows. Later tests cover the pure region and
 * placement rules with traced numbers.
 */
using System.Text.Json;
using Relay.App.Sketch;
using Relay.Core.Models;
using Relay.Core.Sketch;
using Windows.Graphics;

namespace Relay.Tests;

/// <summary>
/// Stands in for a real pane. Posted JSON is recorded, and when saysDrawn is set a "drawn" message
/// is raised at once, so a show awaiting that reply finishes without waiting.
/// </summary>
sealed class FakePane(RectInt32 rect, bool saysDrawn) : ISketchPane
{
    public event Action<JsonElement>? Message;
    public nint Handle => 7;
    public RectInt32 Rect => rect;
    public List<string> Posted { get; } = [];
    public IReadOnlyList<RectInt32>? Holes { get; private set; }
    public bool Closed { get; private set; }

    public void PostJson(string json)
    {
        Posted.Add(json);
        if (saysDrawn) Say("drawn");
    }

    /// <summary>
    /// Builds a one-field message such as {"kind":"done"} and raises it the same way a page reply
    /// would arrive.
    /// </summary>
    public void Say(string kind) => Message?.Invoke(JsonDocument.Parse($$"""{"kind":"{{kind}}"}""").RootElement);
    public void MoveTo(RectInt32 rect) { }
    public void SetShown(bool shown) { }
    public void CutOut(IReadOnlyList<RectInt32> holes) => Holes = holes;
    public void Close() => Closed = true;
}

/// <summary>
/// Every opened pane is kept in order with its role, so tests can reach a show's pane by index.
/// </summary>
sealed class FakePanes(bool saysDrawn = true) : ISketchPaneFactory
{
    public List<(SketchPane.Role Role, FakePane Pane)> Opened { get; } = [];

    public Task<ISketchPane> OpenAsync(SketchPane.Role role, RectInt32 rect)
    {
        var pane = new FakePane(rect, saysDrawn);
        Opened.Add((role, pane));
        return Task.FromResult<ISketchPane>(pane);
    }

    public void Release() { }
}

/// <summary>
/// Records each figure and play flag; when given an exception, every show returns a failed task
/// instead.
/// </summary>
sealed class FakeCanvas(Exception? failure = null) : ICanvasHost
{
    public List<(string? Figure, bool PlayMark)> Shown { get; } = [];

    public Task ShowAsync(SketchScene sketch, bool playMark, bool immediate)
    {
        Shown.Add((sketch.Figure, playMark));
        return failure is null ? Task.CompletedTask : Task.FromException(failure);
    }

    public void Settle() { }
}

public class SketchTests
{
    /// <summary>
    /// The screen sits to the right of a primary one at x 1920; the work area is 40 pixels shorter
    /// than the bounds.
    /// </summary>
    static readonly RectInt32 Bounds = new(1920, 0, 2560, 1440), Work = new(1920, 0, 2560, 1400);
    static readonly ScreenRect Button = new(2220, 300, 100, 40);
    static readonly SketchScene Circled = new([new SketchMark("circle", Button)], Button);

    /// <summary>
    /// Read through the lambdas below on every call, so changing them after the overlay exists
    /// changes what it sees next.
    /// </summary>
    bool mayShow = true, escape;
    readonly FakePanes panes = new();
    readonly FakeCanvas canvas = new();

    SketchOverlay Overlay(FakePanes? with = null, FakeCanvas? canvasHost = null) =>
        new(null, with ?? panes, () => new SketchLook(mayShow, 144, Bounds, Work), () => false, () => escape, canvasHost ?? canvas);

    [Fact]
    public async Task InkOpensAPaneCutOutAndPostsThePlacedScene()
    {
        var shown = await Overlay().ShowAsync(Circled, default);

        Assert.Equal(new(true, "The page reported drawing it."), shown);
        var (role, pane) = Assert.Single(panes.Opened);
        Assert.Equal((SketchPane.Role.Ink, Bounds), (role, pane.Rect));
        // A single hole is cut along the top edge of the pane, 54 pixels tall.
        Assert.Equal([new RectInt32(2960, 0, 480, 54)], pane.Holes);
        var command = JsonDocument.Parse(Assert.Single(pane.Posted)).RootElement;
        Assert.Equal("scene", command.GetProperty("cmd").GetString());
        Assert.False(command.GetProperty("reduce").GetBoolean());
        var mark = command.GetProperty("scene").GetProperty("marks")[0];
        Assert.Equal("circle", mark.GetProperty("shape").GetString());
        // Page units are screen offsets from Bounds divided by 1.5: (2220-1920)/1.5 = 200, 300/1.5
        // = 200, 100/1.5 rounds to 67, 40/1.5 rounds to 27.
        Assert.Equal("""{"x":200,"y":200,"width":67,"height":27}""", mark.GetProperty("at").GetRawText());
        Assert.Empty(canvas.Shown);
    }

    [Fact]
    public async Task FigureGoesToTheCanvasFirst()
    {
        var both = await Overlay().ShowAsync(Circled with { Figure = "x = 1", Caption = "one" }, default);
        Assert.True(both.Shown);
        Assert.Equal([("x = 1", true)], canvas.Shown);
        Assert.Single(panes.Opened);

        var none = new FakePanes();
        // A scene with a figure but no marks goes only to the canvas and opens no pane.
        var figureOnly = await Overlay(none).ShowAsync(new SketchScene([], Figure: "y = 2"), default);
        Assert.True(figureOnly.Shown);
        Assert.Empty(none.Opened);
        Assert.Equal(2, canvas.Shown.Count);

        // A failing canvas makes the whole show fail, with a message that counts the ink marks and
        // the figure.
        var failing = await Overlay(canvasHost: new FakeCanvas(new InvalidOperationException("no window"))).ShowAsync(Circled with { Figure = "z" }, default);
        Assert.Equal(new(false, "Could not show the figure (1 ink marks, a figure): the Canvas window could not show it."), failing);
    }

    [Fact]
    public async Task RefusedOrSilentPagesShowNothing()
    {
        mayShow = false;
        var refused = await Overlay().ShowAsync(Circled, default);
        Assert.False(refused.Shown);
        Assert.Contains("full-screen", refused.Message);
        Assert.Empty(panes.Opened);

        mayShow = true;
        var silent = new FakePanes(saysDrawn: false);
        var late = await Overlay(silent).ShowAsync(Circled, default);
        Assert.Equal(new(false, "The page did not report drawing it in time."), late);
    }

    [Fact]
    public async Task ClearStopsAShowAndClosesThePane()
    {
        var silent = new FakePanes(saysDrawn: false);
        var overlay = Overlay(silent);
        var showing = overlay.ShowAsync(Circled, default);

        overlay.Clear();

        // Clear ends a show still waiting for "drawn" with the stopped result, not a timeout.
        Assert.Equal(SketchOverlay.Stopped(), await showing);
        Assert.True(silent.Opened[0].Pane.Closed);
        Assert.False(overlay.IsShown);
    }

    [Fact]
    public async Task ACancelStopsOnlyItsOwnShow()
    {
        var silent = new FakePanes(saysDrawn: false);
        var overlay = Overlay(silent);
        var first = overlay.ShowAsync(Circled, default);
        using var cancel = new CancellationTokenSource();
        var queued = overlay.ShowAsync(Circled, cancel.Token);

        cancel.Cancel();

        // The cancelled show was queued behind the first, so cancelling it leaves the first pane
        // open and never opens a pane of its own.
        Assert.Equal(SketchOverlay.Stopped(), await queued);
        Assert.False(silent.Opened[0].Pane.Closed);
        silent.Opened[0].Pane.Say("drawn");
        Assert.True((await first).Shown);

        using var own = new CancellationTokenSource();
        var waiting = overlay.ShowAsync(Circled, own.Token);
        own.Cancel();
        Assert.Equal(SketchOverlay.Stopped(), await waiting);
        // Index 1 belongs to this third show, which confirms that the cancelled queued show never
        // opened a pane.
        Assert.True(silent.Opened[1].Pane.Closed);
    }

    [Fact]
    public async Task EscapeClosesOnlyWhenNewlyPressed()
    {
        // Escape is already held when the show starts, so only a release followed by a new press
        // closes it.
        escape = true;
        var overlay = Overlay();
        await overlay.ShowAsync(Circled, default);

        overlay.Tick();
        Assert.True(overlay.IsShown);
        escape = false;
        overlay.Tick();
        escape = true;
        overlay.Tick();

        Assert.False(overlay.IsShown);
        Assert.True(panes.Opened[0].Pane.Closed);
    }

    [Fact]
    public async Task SurroundingsAreReadEverySixthTick()
    {
        var overlay = Overlay();
        await overlay.ShowAsync(Circled, default);
        mayShow = false;

        // Five ticks pass without a fresh read of the look; the sixth reads mayShow as false and
        // hides the overlay.
        for (var tick = 0; tick < 5; tick++) overlay.Tick();
        Assert.True(overlay.IsShown);
        overlay.Tick();
        Assert.False(overlay.IsShown);
    }

    [Fact]
    public async Task DonePageClosesThePane()
    {
        var overlay = Overlay();
        await overlay.ShowAsync(Circled, default);

        panes.Opened[0].Pane.Say("done");

        Assert.False(overlay.IsShown);
        Assert.True(panes.Opened[0].Pane.Closed);
    }

    [Fact]
    public void GlassRegionStaysAroundTheTargetInsideTheWorkArea()
    {
        // The target grows by 72 on each side: 2220-72 = 2148 and 100+144 = 244. In the second
        // case 4400-72 = 4328, and the width is cut at the work edge, 4480-4328 = 152; the height
        // is cut at 1400, 1400-1278 = 122. With no target the whole work area is used.
        Assert.Equal(new RectInt32(2148, 228, 244, 184), SketchRules.GlassRegion(Bounds, Work, 1.5, new RectInt32(2220, 300, 100, 40), []));
        Assert.Equal(new RectInt32(4328, 1278, 152, 122), SketchRules.GlassRegion(Bounds, Work, 1.5, new RectInt32(4400, 1350, 60, 40), []));
        Assert.Equal(Work, SketchRules.GlassRegion(Bounds, Work, 1.5, null, []));
    }

    [Fact]
    public void GlassKeepsMarksToTheRegionAndPlacesThemOnThePage()
    {
        // The region starts 640 and 360 in from the bounds and is 640 by 360, so each fraction is
        // 0.25 (640/2560, 360/1440).
        var region = new RectInt32(2560, 360, 640, 360);
        SketchScene sketch = new([new("box", new(2500, 400, 200, 100)), new("arrow", new(1920, 0, 50, 50))]);

        var glass = SketchGlass.OnGlass(sketch, Bounds, region);

        Assert.Equal("box", Assert.Single(glass.Marks).Shape);
        Assert.Equal((0.25, 0.25, 0.25, 0.25), glass.Fractions);
        // The box is cut to the region's left edge, then divided by 2: (2560-1920)/2 = 320, 400/2
        // = 200, (2700-2560)/2 = 70, 100/2 = 50. The arrow lies outside the region and is dropped.
        Assert.Equal(new ScreenRect(320, 200, 70, 50), SketchRules.Place(glass.Marks[0], glass.Fractions, Bounds, 2.0).At);
        Assert.Equal(new ScreenRect(0, 0, 25, 25), SketchRules.Place(sketch.Ink![1], (0, 0, 1, 1), Bounds, 2.0).At);
    }
}
