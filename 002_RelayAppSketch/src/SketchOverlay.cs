using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.Web.WebView2.Core;
using Relay.App.Surface.Lists;
using Relay.App.Notch;
using Relay.Core.Contracts;
using Relay.Core.Models;
using Relay.Core.Results;
using Relay.Core.Sketch;
using Windows.Graphics;

namespace Relay.App.Sketch;

/// <summary>
/// Draws a <see cref="SketchScene"/> on Solen's own screen: the hand-drawn ink
/// mark in a pane, and the figure, which goes on Canvas. It refuses when the
/// person is in a full-screen app, has quiet time on, or has a private or
/// password-manager window in front. The pane is cut out around every other
/// Solen window and the notch. Escape, a <see cref="Clear"/>, or surroundings
/// that stop allowing it take the drawing down.
/// </summary>
internal sealed class SketchOverlay : ISketchSurface
{
    public event Action<string> AskRequested;

    /// <summary>How long the drawing is waited on before it is given up on.
    /// A page whose script died would otherwise keep the show waiting until
    /// the caller's own deadline.</summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(8);

    private readonly SemaphoreSlim showing = new SemaphoreSlim(1, 1);
    private readonly ICanvasHost canvas;
    private readonly DispatcherQueue queue;
    private readonly ISketchPaneFactory panes;
    private readonly Func<SketchLook> look;
    private readonly Func<bool> reduceMotion;
    private readonly Func<bool> escapeDown;
    private ISketchPane ink;
    private TaskCompletionSource<string> inkDrawn;
    private DispatcherQueueTimer watch;
    private SketchLook last;
    private bool escapeWasDown;
    private int ticks;
    private int epoch;

    /// <param name="look">Read at the start of each <see cref="ShowAsync"/>,
    /// and its answer is kept: that one places the drawing, and the Tick reads
    /// it again afterwards.</param>
    internal SketchOverlay(DispatcherQueue queue, ISketchPaneFactory panes = null, Func<SketchLook> look = null, Func<bool> reduceMotion = null, Func<bool> escapeDown = null, ICanvasHost canvas = null)
    {
        this.canvas = canvas ?? new RealCanvas();
        this.queue = queue;
        this.panes = panes ?? new RealPanes();
        this.look = look ?? RealLook;
        this.reduceMotion = reduceMotion ?? (() => false);
        this.escapeDown = escapeDown ?? SketchChrome.EscapeIsDown;
    }

    /// <summary>Whether the ink mark is up or the Escape watch still runs.</summary>
    internal bool IsShown => ink is not null || watch is not null;

    /// <summary>Whether the ink mark is up.</summary>
    internal bool InkOpen => ink is not null;

    /// <summary>The ink mark's window, or 0.</summary>
    internal nint InkHandle => ink?.Handle ?? 0;

    /// <summary>Draws the sketch on Solen's thread and reports whether the page
    /// said it was drawn, or why nothing was shown.</summary>
    public async Task<SketchShown> ShowAsync(SketchScene sketch, CancellationToken cancellationToken)
    {
        // Read before the queue runs, so a Clear in between stops this show.
        var mine = Volatile.Read(ref epoch);
        if (queue is null) return await ShowSafelyAsync(sketch, mine, cancellationToken);
        var done = new TaskCompletionSource<SketchShown>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The show runs on the dispatcher thread because the panes and the timer belong to it; the
        // result comes back through done, which continues asynchronously so the caller does not
        // resume on that thread.
        if (!queue.TryEnqueue(async () => done.TrySetResult(await ShowSafelyAsync(sketch, mine, cancellationToken))))
            return new SketchShown(false, "Solen's window is closing, so nothing was shown.");
        // A cancel here only stops waiting: the queued show may still run to the end on Solen's
        // thread.
        return await done.Task.WaitAsync(cancellationToken);
    }

    private async Task<SketchShown> ShowSafelyAsync(SketchScene sketch, int mine, CancellationToken cancellationToken)
    {
        try { return await ShowOnThreadAsync(sketch, mine, cancellationToken); }
        catch (SketchDrawException error) { CloseAll(); return new SketchShown(false, error.Message); }
        // A cancel while waiting for its turn stopped this show, which has nothing up: another
        // show's drawing stays.
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return Stopped(); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            CloseAll();
            return new SketchShown(false, "Solen could not draw it: " + PlainFailure.Of(error));
        }
    }

    /// <summary>Stops any show and takes down what is up. Safe from any
    /// thread; the teardown runs on Solen's own.</summary>
    public void Clear()
    {
        void Everything()
        {
            CloseAll();
            canvas.Settle();
        }
        Interlocked.Increment(ref epoch);
        // Clear can come from any thread; bumping the epoch first means a show already queued or
        // mid-await sees the change at its next epoch check and returns Stopped, even before the
        // teardown runs.
        if (queue is null || queue.HasThreadAccess) Everything();
        else queue.TryEnqueue(Everything);
    }

    private async Task<SketchShown> ShowOnThreadAsync(SketchScene sketch, int mine, CancellationToken cancellationToken)
    {
        // One show at a time: the overlay is a single thing and closes whatever is
        // up before it starts.
        await showing.WaitAsync(cancellationToken);
        try { return await DrawAsync(sketch, mine, cancellationToken); }
        // A cancel while its own drawing waits on the page takes that drawing down.
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { CloseAll(); return Stopped(); }
        finally { showing.Release(); }
    }

    private async Task<SketchShown> DrawAsync(SketchScene sketch, int mine, CancellationToken cancellationToken)
    {
        // Earlier, while a slow start was being waited out.
        if (Volatile.Read(ref epoch) != mine) return Stopped();
        var seen = look();
        if (!seen.MayShow)
        {
            // This refuses the previous drawing too, and that is the point of it.
            CloseAll();
            return new SketchShown(false, "The person is in a full-screen app, has quiet time on, or has a private or password-manager window in front, so nothing was shown.");
        }

        CloseAll();
        last = seen;
        var scale = NotchPlacement.ScaleFor(seen.Dpi);
        var reduced = reduceMotion();
        var waits = new List<Task<string>>();
        // The figure goes on Canvas rather than in here (see CanvasFigure).
        if (CanvasFigure.Wants(sketch))
        {
            // A figure that does not show is the call failing to draw something it
            // was trusted with, and is worded as such.
            try { await canvas.ShowAsync(sketch, playMark: !reduced, immediate: reduced); }
            // Only what the window failed of; a show cut off by the caller's
            // deadline (or a cancel) is not the figure having been refused.
            catch (Exception error) when (error is not SketchDrawException and not OperationCanceledException and not OutOfMemoryException) { throw CanvasWait.Failure("the figure (" + sketch.Summary() + ")", "the Canvas window could not show it."); }
            // The figure and caption are dropped once Canvas has them, so a sketch with only a
            // figure has no ink and returns success without waiting on any page.
            sketch = sketch with { Figure = null, Caption = null };
            // The Canvas show was awaited, so a Clear or Escape may have come in meanwhile;
            // anything opened so far is taken down before returning.
            if (Volatile.Read(ref epoch) != mine) { CloseAll(); return Stopped(); }
        }
        if (sketch.HasInk)
        {
            // The mark is placed in the region it may reach around its target and
            // Solen's own windows, and sent to the ink pane as one command.
            RectInt32? target = sketch.Target is { } spot ? new RectInt32(spot.X, spot.Y, spot.Width, spot.Height) : null;
            var region = SketchRules.GlassRegion(seen.Bounds, seen.Work, scale, target, HolesFor(seen, 0));
            var glass = SketchGlass.OnGlass(sketch, seen.Bounds, region);
            var pane = await panes.OpenAsync(SketchPane.Role.Ink, SketchRules.InkRect(seen.Bounds));
            ink = pane;
            // Opening the pane is awaited and can take up to Patience; ink is set before this
            // check so CloseAll closes the new pane as well.
            if (Volatile.Read(ref epoch) != mine) { CloseAll(); return Stopped(); }
            // The wait is made before the handler is attached and before the command is posted, so
            // a "drawn" reply cannot come before anything is waiting for it.
            var drawn = inkDrawn = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            pane.Message += OnInkMessage;
            // The pane's own handle is left out of the holes, or it would cut a hole in itself.
            pane.CutOut(HolesFor(seen, pane.Handle));
            pane.PostJson(Command(glass.ToPageJson(mark => SketchRules.Place(mark, glass.Fractions, seen.Bounds, scale)), reduced));
            waits.Add(drawn.Task);
        }

        if (ink is not null) StartWatching();
        try
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            limit.CancelAfter(Patience);
            // Patience limits only the wait for the page, not the pane load, which has its own
            // limit; a cancelled inkDrawn from CloseAll ends this wait as a cancel too.
            await Task.WhenAll(waits).WaitAsync(limit.Token);
            return new SketchShown(true, "The page reported drawing it.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A "done" from the page before "drawn" also cancels the wait, and with the epoch
            // unchanged it is reported as not drawn in time.
            return Volatile.Read(ref epoch) != mine ? Stopped() : new SketchShown(false, "The page did not report drawing it in time.");
        }
    }

    private static string Command(string sceneJson, bool reduced) => $$"""{"cmd":"scene","reduce":{{(reduced ? "true" : "false")}},"scene":{{sceneJson}}}""";

    private IReadOnlyList<RectInt32> HolesFor(SketchLook seen, nint ignore)
    {
        // The set always holds 0 and the ignored handle, so neither a missing pane nor the pane
        // itself is punched out.
        var wanted = new HashSet<nint> { ink?.Handle ?? 0, ignore };
        var holes = SketchChrome.SolenWindows(wanted).Select(window => window.Rect).ToList();
        // The notch is always a hole, whether or not a Solen window covers it.
        holes.Add(SketchRules.NotchRect(seen.Bounds, seen.Work, seen.Dpi, 0));
        return holes;
    }

    /// <summary>Starts the watch that reads Escape and, every sixth tick, the
    /// surroundings.</summary>
    private void StartWatching()
    {
        // Escape's state at the start is recorded so a key held when the show begins is not taken
        // as a new press.
        escapeWasDown = escapeDown();
        if (watch is null && queue is not null)
        {
            watch = queue.CreateTimer();
            watch.Interval = TimeSpan.FromMilliseconds(80);
            watch.Tick += (_, _) => Tick();
            watch.Start();
        }
    }

    /// <summary>Takes the drawing down when Escape is newly pressed or the
    /// surroundings no longer allow it, and otherwise keeps the ink pane cut out
    /// around Solen's windows.</summary>
    internal void Tick()
    {
        if (!IsShown) return;
        var escape = escapeDown();
        // Only the change from up to down counts, so a held key closes the drawing once.
        if (escape && !escapeWasDown)
        {
            // The epoch is bumped along with the close, so a show still waiting on the page
            // reports Stopped.
            Interlocked.Increment(ref epoch);
            CloseAll();
            return;
        }
        escapeWasDown = escape;
        // The surroundings are read on every sixth tick of 80 ms, about every half second, and
        // only while the ink pane is up.
        if (++ticks % 6 != 0 || ink is null) return;
        var seen = look();
        if (!seen.MayShow)
        {
            Interlocked.Increment(ref epoch);
            CloseAll();
            return;
        }
        last = seen;
        ink?.CutOut(HolesFor(seen, ink.Handle));
    }

    /// <summary>The page spoke: a drawn mark completes the wait for it, and a
    /// finished one is closed here. Any other message does nothing.</summary>
    private void OnInkMessage(JsonElement message)
    {
        switch (Kind(message))
        {
            case "drawn":
                // TrySetResult ignores a second "drawn" or one that comes after the wait was
                // cancelled.
                inkDrawn?.TrySetResult("ink");
                break;
            case "done":
                // The page finishing closes the ink, which also cancels any wait still running for
                // "drawn".
                CloseInk();
                break;
        }
    }

    private static string Kind(JsonElement message)
    {
        return message.TryGetProperty("kind", out var kind) && kind.ValueKind is JsonValueKind.String
            ? kind.GetString() : null;
    }

    /// <summary>The mark is done: closes it and lets the panes go when nothing
    /// else is up.</summary>
    private void CloseInk()
    {
        ink?.Close();
        ink = null;
        inkDrawn?.TrySetCanceled();
        inkDrawn = null;
        ReleaseIfIdle();
    }

    private void CloseAll()
    {
        ink?.Close();
        ink = null;
        inkDrawn?.TrySetCanceled();
        inkDrawn = null;
        ReleaseIfIdle();
    }

    /// <summary>Stops the Escape watch and lets the panes go when nothing is up
    /// any more.</summary>
    private void ReleaseIfIdle()
    {
        // With ink still up, the watch and the shared environment stay, so that Escape handling
        // goes on.
        if (ink is not null) return;
        watch?.Stop();
        watch = null;
        // ticks is reset so the next show first reads the surroundings after six ticks again.
        ticks = 0;
        panes.Release();
    }

    private static SketchLook RealLook()
    {
        return SketchSurroundings.Read();
    }

    internal static SketchShown Stopped() => new SketchShown(false, "Stopped before it was drawn.");

    /// <summary>Opens real WebView2 panes, sharing one environment until
    /// released.</summary>
    private sealed class RealPanes : ISketchPaneFactory
    {
        private CoreWebView2Environment environment;

        public async Task<ISketchPane> OpenAsync(SketchPane.Role role, RectInt32 rect)
        {
            // One environment is shared by the panes until Release clears it; the next open then
            // creates a new one.
            environment ??= await SketchPane.CreateEnvironmentAsync();
            var pane = new SketchPane(role, rect);
            // A pane that fails to load is closed before the error goes on, so no half-made window
            // is left behind.
            try { await pane.LoadAsync(environment, Patience); }
            catch (Exception)
            {
                pane.Close();
                throw;
            }
            return new Adapter(pane);
        }

        public void Release()
        {
            environment = null;
        }
    }

    /// <summary>A <see cref="SketchPane"/> behind the pane seam.</summary>
    private sealed class Adapter : ISketchPane
    {
        private readonly SketchPane pane;

        public Adapter(SketchPane pane)
        {
            this.pane = pane;
        }

        public event Action<JsonElement> Message
        {
            add => pane.Message += value;
            remove => pane.Message -= value;
        }

        public nint Handle => pane.Handle;

        public RectInt32 Rect => pane.Rect;

        public void PostJson(string json) => pane.PostJson(json);

        public void MoveTo(RectInt32 rect) => pane.MoveTo(rect);

        public void SetShown(bool shown) => pane.SetShown(shown);

        public void CutOut(IReadOnlyList<RectInt32> holes) => pane.CutOut(holes);

        public void Close() => pane.Close();
    }
}
