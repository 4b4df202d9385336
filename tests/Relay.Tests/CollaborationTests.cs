/*
 * Checks the desktop coding worker against StandInDesktop and small hand-built windows. Start
 * builds a worker whose grounded hands go through a CountingInput, so tests can assert how many
 * clicks and keystrokes reached the desktop. Prepare and Execute are driven end to end. The static
 * readers (ReadObservation, PendingPromptMatches, IsCodeSurface) and the state classifier are fed
 * control lists or observations built directly. The last test pins GroundedInteraction's name
 * matching and its rule of verifying after acting, on a window that never changes.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Relay.Core.Models;
using Relay.Core.Projects;
using Relay.Core.Results;
using Relay.Core.Vision;
using Relay.Stubs.Desktop;
using Relay.Windows.Collaboration;

namespace Relay.Tests;

/// <summary>Counts the actions that reach the desktop.</summary>
sealed class CountingInput(IDesktopInput inner) : IDesktopInput
{
    /// <summary>
    /// Counts every click and type call handed on, whether or not the desktop reacts to it; the
    /// count rises before the call is forwarded.
    /// </summary>
    public int Actions { get; private set; }

    public Task ClickAsync(WindowId window, UiElementInfo element, CancellationToken cancellationToken)
    {
        Actions++;
        return inner.ClickAsync(window, element, cancellationToken);
    }

    public Task TypeAsync(WindowId window, UiElementInfo element, string text, CancellationToken cancellationToken)
    {
        Actions++;
        return inner.TypeAsync(window, element, text, cancellationToken);
    }
}

/// <summary>A window whose controls never change; it keeps what was clicked.</summary>
sealed class FixedWindow(params UiElementInfo[] elements) : IUiAutomationInspector, IDesktopInput
{
    /// <summary>
    /// Names of clicked controls in call order; typing is not recorded.
    /// </summary>
    public List<string> Clicked { get; } = [];
    /// <summary>
    /// Hands back the same array on every inspection, so GroundedInteraction's before and after
    /// lists are always sequence-equal and any click on this window reports Failed.
    /// </summary>
    public Task<IReadOnlyList<UiElementInfo>> InspectAsync(WindowId window, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<UiElementInfo>>(elements);
    public Task ClickAsync(WindowId window, UiElementInfo element, CancellationToken cancellationToken) { Clicked.Add(element.Name); return Task.CompletedTask; }
    /// <summary>
    /// Typing changes nothing, so a control's Value stays what the test gave it, and TypeIntoAsync
    /// succeeds only when that fixed value already contains the text.
    /// </summary>
    public Task TypeAsync(WindowId window, UiElementInfo element, string text, CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>The stand-in's home screen with an Open folder button that stays up; the picker opens
/// on the fifth inspection after a click.</summary>
sealed class SlowPicker(StandInDesktop desktop) : IUiAutomationInspector, IDesktopInput
{
    /// <summary>
    /// Inspections still to go before the picker opens; zero means no opening is pending.
    /// </summary>
    int opening;
    /// <summary>
    /// How many times Open folder was clicked; the test expects the worker to click it only once
    /// while it waits.
    /// </summary>
    public int OpenClicks { get; private set; }

    public async Task<IReadOnlyList<UiElementInfo>> InspectAsync(WindowId window, CancellationToken cancellationToken = default)
    {
        // The countdown ticks on each inspection made through this class. On the inspection that
        // takes it from one to zero, Select folder is clicked on the desktop before the desktop is
        // read, so after a click the fifth inspection is the first to show the dialog.
        if (opening > 0 && --opening == 0) await desktop.ClickAsync(window, new("Select folder", "MenuItem", null, true, ""), cancellationToken);
        var elements = await desktop.InspectAsync(window, cancellationToken);
        // Open folder is added only while the desktop's home screen offers Select folder, so it
        // disappears once the folder dialog or a bound folder replaces that screen.
        return elements.Any(element => element.Name == "Select folder") ? [.. elements, new("Open folder", "Button", null, true, "")] : elements;
    }

    public Task ClickAsync(WindowId window, UiElementInfo element, CancellationToken cancellationToken)
    {
        // Every other control goes straight to the desktop; a click on Open folder only counts and
        // restarts the five-inspection countdown, so a second click would push the opening further
        // off.
        if (element.Name != "Open folder") return desktop.ClickAsync(window, element, cancellationToken);
        (OpenClicks, opening) = (OpenClicks + 1, 5);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Typing is forwarded untouched, so the folder path lands in the desktop's own dialog once it
    /// has opened.
    /// </summary>
    public Task TypeAsync(WindowId window, UiElementInfo element, string text, CancellationToken cancellationToken) =>
        desktop.TypeAsync(window, element, text, cancellationToken);
}

public class CollaborationTests
{
    /// <summary>
    /// Builds a control with an empty automation id, unlike StandInDesktop, which forms the id from
    /// type and name.
    /// </summary>
    static UiElementInfo Control(string type, string name, string? value = null, bool enabled = true) => new(name, type, value, enabled, "");

    static (ClaudeCodeDesktopWorker Worker, CountingInput Input, string Folder) Start()
    {
        // A fresh temporary folder holding exactly two files, a.cs and b.cs, which is why the
        // report is expected to say it holds 2 files.
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "a.cs"), "class A {}");
        File.WriteAllText(Path.Combine(folder, "b.cs"), "class B {}");
        var desktop = new StandInDesktop();
        var input = new CountingInput(desktop);
        // One StandInDesktop serves as the worker's window source and automation reader, and only
        // the grounded hands' input is wrapped in the counter, so Actions counts just what goes
        // through GroundedInteraction.
        return (new ClaudeCodeDesktopWorker(desktop, desktop, new GroundedInteraction(desktop, input), NullLogger<ClaudeCodeDesktopWorker>.Instance), input, folder);
    }

    [Fact]
    public async Task PrepareBindsAFolderThroughTheDialogAndReusesIt()
    {
        var (worker, input, folder) = Start();

        // The trailing separator is passed on purpose: Workspace is expected without it, and Id is
        // the prefix, window 1 and the folder in lower case.
        var identity = await worker.PrepareAsync(folder + Path.DirectorySeparatorChar, default);
        Assert.Equal($"claude-code:1:{folder.ToLowerInvariant()}", identity!.Id);
        Assert.Equal(folder, identity.Workspace);
        var actions = input.Actions;
        // Three actions bind an unbound window: click Select folder, type the path into Folder:,
        // click Select Folder.
        Assert.Equal(3, actions);

        // Preparing the same folder again must return an equal identity without touching the
        // desktop.
        Assert.Equal(identity, await worker.PrepareAsync(folder, default));
        Assert.Equal(actions, input.Actions);
        // A folder that does not exist yields null rather than an identity.
        Assert.Null(await worker.PrepareAsync(Path.Combine(folder, "missing"), default));

        // A window on a subfolder is not the folder itself: the folder is opened anew.
        await worker.PrepareAsync(Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName, default);
        // The pane now names the subfolder, whose path begins with the folder's own path, and the
        // worker still has to treat the folder as unbound.
        actions = input.Actions;
        Assert.Equal(folder, (await worker.PrepareAsync(folder, default))!.Workspace);
        // Rebinding costs the same three actions, this time starting from Add another folder,
        // because a folder is already shown.
        Assert.Equal(actions + 3, input.Actions);

        // An Open folder button that stays up is clicked once, and the picker waited for.
        var desktop = new StandInDesktop();
        var picker = new SlowPicker(desktop);
        // Only the grounded hands go through SlowPicker, so only their inspections advance the
        // countdown and see Open folder; the worker's first two arguments are the bare desktop.
        var slow = new ClaudeCodeDesktopWorker(desktop, picker, new GroundedInteraction(picker, picker), NullLogger<ClaudeCodeDesktopWorker>.Instance);
        Assert.Equal(folder, (await slow.PrepareAsync(folder, default))!.Workspace);
        Assert.Equal(1, picker.OpenClicks);
    }

    [Fact]
    public async Task ExecuteHandsOverTheInstructionAndReadsTheReport()
    {
        var (worker, input, folder) = Start();
        var unbound = await worker.ExecuteAsync(folder, "Add a test", null, default);
        // Before any Prepare, Execute must refuse with UnsafeScope and reach the desktop not at
        // all.
        Assert.Equal((ActionOutcome.Failed, CodingWorkerState.UnsafeScope, 0), (unbound.Outcome, unbound.State, input.Actions));
        await worker.PrepareAsync(folder, default);

        // A two-line instruction: StandInDesktop reports only the first line, so the report names
        // "Add a test for B" and not the second line.
        var result = await worker.ExecuteAsync(folder, "Add a test for B\nKeep it short", null, default);

        Assert.Equal((ActionOutcome.Succeeded, CodingWorkerState.ReportAvailable), (result.Outcome, result.State));
        Assert.Contains("Finished: Add a test for B", result.Report);
        Assert.Contains("holds 2 files", result.Report);
        // StandInDesktop's busy display is used up by inspections from any caller, so the test
        // pins only a lower bound on polls, not an exact count.
        Assert.True(result.Polls >= 4);
    }

    [Fact]
    public void ReadObservationTellsRequestsBusyAndReports()
    {
        // A control that merely mentions permissions, such as Bypass permissions, is not a
        // request.
        var bypass = ClaudeCodeDesktopWorker.ReadObservation([Control("Button", "Bypass permissions")], true, true);
        Assert.Null(bypass.PermissionRequest);
        // Shown request text becomes the request itself; a lone Approve button gets a generic
        // message instead.
        var asking = ClaudeCodeDesktopWorker.ReadObservation([Control("Text", "Claude needs permission to edit a.cs"), Control("Button", "Allow once")], true, true);
        Assert.Equal("Claude needs permission to edit a.cs", asking.PermissionRequest);
        Assert.Equal("Claude Code is asking for permission.", ClaudeCodeDesktopWorker.ReadObservation([Control("Button", "Approve")], true, true).PermissionRequest);

        UiElementInfo[] running = [Control("Button", "Stop"), Control("Text", "Half of the answer")];
        // An enabled Stop button means busy, and no report is read while it is.
        Assert.True(ClaudeCodeDesktopWorker.ReadObservation(running, true, true).Busy);
        Assert.Null(ClaudeCodeDesktopWorker.ReadObservation(running, true, true).Report);
        // Once Stop is disabled, the answer text is the report, and the plain "Code" text beside
        // it is not taken.
        UiElementInfo[] stopped = [Control("Button", "Stop", enabled: false), Control("Text", "The whole answer"), Control("Text", "Code")];
        Assert.False(ClaudeCodeDesktopWorker.ReadObservation(stopped, true, true).Busy);
        Assert.Equal("The whole answer", ClaudeCodeDesktopWorker.ReadObservation(stopped, true, true).Report);
        // With the third argument false, the same controls yield no report.
        Assert.Null(ClaudeCodeDesktopWorker.ReadObservation(stopped, true, false).Report);
        // A Sign in button marks the worker as signed out.
        Assert.True(ClaudeCodeDesktopWorker.ReadObservation([Control("Button", "Sign in")], true, false).SignedOut);
    }

    /// <summary>
    /// Each '|' in the visible string becomes a separate Document control. The rows show the rule:
    /// a multi-line instruction matches when its first and last lines are both visible, even with a
    /// middle line missing. Losing either end fails, and a one-line instruction fails even when
    /// shown in full.
    /// </summary>
    [Theory]
    [InlineData("Rename the widget class everywhere\nand update the tests that use it", "Rename the widget class everywhere|and update the tests that use it", true)]
    [InlineData("Rename the widget class everywhere\nand update the tests that use it", "Rename the widget class everywhere", false)]
    [InlineData("Rename it", "Rename it", false)]
    [InlineData("STEP: rename the widget class now\nand update the tests that use it\nthen run the whole test suite", "and update the tests that use it|then run the whole test suite", false)]
    [InlineData("STEP: rename the widget class now\nand update the tests that use it\nthen run the whole test suite", "STEP: rename the widget class now|then run the whole test suite", true)]
    public void PendingPromptNeedsItsAnchors(string instruction, string visible, bool matches) =>
        Assert.Equal(matches, ClaudeCodeDesktopWorker.PendingPromptMatches(visible.Split('|').Select(text => Control("Document", text)).ToArray(), instruction));

    [Fact]
    public void CodeSurfaceNeedsCodeAndAWayIn()
    {
        // A surface counts with a Code button plus a way in: a Prompt edit, an enabled Send
        // button, or a Select folder… menu item written with its ellipsis.
        Assert.True(ClaudeCodeDesktopWorker.IsCodeSurface([Control("Button", "Code"), Control("Edit", "Prompt")]));
        Assert.True(ClaudeCodeDesktopWorker.IsCodeSurface([Control("Button", "Code"), Control("Button", "Send")]));
        Assert.True(ClaudeCodeDesktopWorker.IsCodeSurface([Control("Button", "Code"), Control("MenuItem", "Select folder…")]));
        // A disabled Send is no way in, and a Code that is plain text rather than a button does
        // not qualify.
        Assert.False(ClaudeCodeDesktopWorker.IsCodeSurface([Control("Button", "Code"), Control("Button", "Send", enabled: false)]));
        Assert.False(ClaudeCodeDesktopWorker.IsCodeSurface([Control("Text", "Code"), Control("Edit", "Prompt")]));
    }

    /// <summary>
    /// Builds an observation positionally: the second value is true exactly when a prompt is given,
    /// and the fourth is always false here.
    /// </summary>
    static CodingWorkerObservation Seen(bool proved = true, string? prompt = null, bool task = false, bool busy = false,
        string? permission = null, string? question = null, bool signedOut = false, string? report = null) =>
        new(proved, prompt is not null, prompt, false, task, busy, permission, question, signedOut, report);

    [Fact]
    public void ClassifierReadsEachState()
    {
        // Rows are ordered to show precedence: not proved beats signed out, signed out beats a
        // permission request, a permission beats a question, a question beats busy, busy beats a
        // report, and nothing set gives Unknown.
        Assert.Equal(CodingWorkerState.UnsafeScope, CodingWorkerStateClassifier.Current(Seen(proved: false, signedOut: true)));
        Assert.Equal(CodingWorkerState.Unavailable, CodingWorkerStateClassifier.Current(Seen(signedOut: true, permission: "p")));
        Assert.Equal(CodingWorkerState.NeedsApproval, CodingWorkerStateClassifier.Current(Seen(permission: "p", question: "q")));
        Assert.Equal(CodingWorkerState.NeedsClarification, CodingWorkerStateClassifier.Current(Seen(question: "q", busy: true)));
        Assert.Equal(CodingWorkerState.Working, CodingWorkerStateClassifier.Current(Seen(busy: true, report: "r")));
        Assert.Equal(CodingWorkerState.ReportAvailable, CodingWorkerStateClassifier.Current(Seen(report: "r")));
        Assert.Equal(CodingWorkerState.Unknown, CodingWorkerStateClassifier.Current(Seen()));

        const string instruction = "Add a test";
        // AfterSubmission compares the observation from before sending with the one after. A
        // permission request wins even while busy, and turning busy with the prompt still showing
        // counts as Working.
        Assert.Equal(CodingWorkerState.NeedsApproval, CodingWorkerStateClassifier.AfterSubmission(Seen(), Seen(permission: "p", busy: true), instruction));
        Assert.Equal(CodingWorkerState.Working, CodingWorkerStateClassifier.AfterSubmission(Seen(), Seen(busy: true, prompt: instruction), instruction));
        // Busy both before and after counts as Failed, since the submission changed nothing
        // visible.
        Assert.Equal(CodingWorkerState.Failed, CodingWorkerStateClassifier.AfterSubmission(Seen(busy: true), Seen(busy: true, prompt: instruction), instruction));
        // A task with an emptied prompt counts as Working; a partial instruction left in the
        // prompt, or an empty prompt with no task, counts as Failed.
        Assert.Equal(CodingWorkerState.Working, CodingWorkerStateClassifier.AfterSubmission(Seen(), Seen(task: true, prompt: ""), instruction));
        Assert.Equal(CodingWorkerState.Failed, CodingWorkerStateClassifier.AfterSubmission(Seen(), Seen(task: true, prompt: "Add a"), instruction));
        Assert.Equal(CodingWorkerState.Failed, CodingWorkerStateClassifier.AfterSubmission(Seen(), Seen(prompt: ""), instruction));
    }

    [Fact]
    public async Task GroundedInteractionFailsPlainlyAndPrefersExactNames()
    {
        // Send later comes before Send, so a click on "send" that lands on Send shows an exact
        // name, ignoring case, winning over an earlier prefix match.
        var window = new FixedWindow(Control("Button", "Send later"), Control("Button", "Send"), Control("Edit", "Prompt", "old"));
        var hands = new GroundedInteraction(window, window);

        var missing = await hands.ClickAsync("Publish", new WindowId(1));
        Assert.Equal((ActionOutcome.Failed, "The window shows no control named \"Publish\"."), (missing.Outcome, missing.Message));
        // The match is exact, but the click still fails because this window never changes.
        Assert.Equal(ActionOutcome.Failed, (await hands.ClickAsync("send", new WindowId(1))).Outcome);
        // "Prom" reaches Prompt by prefix, yet typing fails because the fixed value "old" does not
        // contain "new".
        Assert.Equal(ActionOutcome.Failed, (await hands.TypeIntoAsync("Prom", "new", new WindowId(1), default)).Outcome);
        // "ol" is already inside "old", so the check passes with nothing typed.
        Assert.Equal(ActionOutcome.Succeeded, (await hands.TypeIntoAsync("Prompt", "ol", new WindowId(1), default)).Outcome);
        // Publish was never found and so never clicked, and typing leaves no trace, so only the
        // one Send click remains.
        Assert.Equal(["Send"], window.Clicked);
    }
}
