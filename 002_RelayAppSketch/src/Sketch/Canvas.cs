using System.Text.Json;
using Relay.Core.Sketch;
using Windows.Graphics;

namespace Relay.App.Sketch;

/// <summary>The window that shows a sketch's figure and its caption.</summary>
internal interface ICanvasHost
{
    /// <summary>Shows the figure and caption, and returns once the page has drawn them.</summary>
    Task ShowAsync(SketchScene sketch, bool playMark, bool immediate);

    /// <summary>Ends any animation at once.</summary>
    void Settle();
}

/// <summary>Which sketches have a figure for the canvas.</summary>
internal static class CanvasFigure
{
    internal static bool Wants(SketchScene sketch) => !string.IsNullOrWhiteSpace(sketch.Figure);
}

/// <summary>A sketch that could not be drawn; its message says why in plain words.</summary>
internal sealed class SketchDrawException(string message) : Exception(message);

internal static class CanvasWait
{
    internal static SketchDrawException Failure(string what, string why) => new($"Could not show {what}: {why}");
}

/// <summary>Shows the figure and its caption in a Canvas pane beside the work area's right
/// edge.</summary>
internal sealed class RealCanvas : ICanvasHost
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(8);
    private SketchPane pane;

    /// <summary>Whether the Canvas pane is up.</summary>
    internal bool IsShown => pane is not null;

    public async Task ShowAsync(SketchScene sketch, bool playMark, bool immediate)
    {
        pane?.Close();
        var work = SketchSurroundings.Read().Work;
        var shown = pane = new SketchPane(SketchPane.Role.Canvas,
            new RectInt32(work.X + work.Width * 2 / 3, work.Y, work.Width / 3, work.Height / 2));
        var drawn = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        shown.Message += message =>
        {
            var kind = message.TryGetProperty("kind", out var value) ? value.GetString() : null;
            if (kind == "drawn") drawn.TrySetResult();
            else if (kind == "done") Close(shown);
        };
        try
        {
            await shown.LoadAsync(await SketchPane.CreateEnvironmentAsync(), Patience);
            shown.PostJson(JsonSerializer.Serialize(new { cmd = "canvas", figure = sketch.Figure, caption = sketch.Caption, play = playMark, reduce = immediate }));
            await drawn.Task.WaitAsync(Patience);
        }
        catch (Exception error)
        {
            Close(shown);
            if (error is TimeoutException) throw CanvasWait.Failure("the figure", "the page did not report drawing it in time.");
            throw;
        }
    }

    public void Settle() => pane?.PostJson("""{"cmd":"settle"}""");

    private void Close(SketchPane shown)
    {
        shown.Close();
        if (pane == shown) pane = null;
    }
}
