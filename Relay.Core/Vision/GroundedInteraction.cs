using Relay.Core.Models;
using Relay.Core.Results;

namespace Relay.Core.Vision;

/// <summary>
/// Relay's grounded hands: finds a control by the name the window reports, acts on it, then reads
/// the window again to verify that the action took.
/// </summary>
public sealed class GroundedInteraction(IUiAutomationInspector automation, IDesktopInput input)
{
    /// <summary>A click counts only when the window's controls changed after it.</summary>
    public async Task<ActionResult> ClickAsync(string target, WindowId window, CancellationToken cancellationToken = default)
    {
        var before = await automation.InspectAsync(window, cancellationToken).ConfigureAwait(false);
        if (Find(before, target) is not { } control) return Missing(target);
        await input.ClickAsync(window, control, cancellationToken).ConfigureAwait(false);
        var after = await automation.InspectAsync(window, cancellationToken).ConfigureAwait(false);
        return after.SequenceEqual(before)
            ? new ActionResult(ActionOutcome.Failed, $"Clicking \"{control.Name}\" changed nothing in the window.")
            : new ActionResult(ActionOutcome.Succeeded, $"Clicked \"{control.Name}\".");
    }

    /// <summary>Typing counts only when the control's value holds the text afterwards.</summary>
    public async Task<ActionResult> TypeIntoAsync(string target, string text, WindowId window, CancellationToken cancellationToken = default)
    {
        var before = await automation.InspectAsync(window, cancellationToken).ConfigureAwait(false);
        if (Find(before, target) is not { } control) return Missing(target);
        await input.TypeAsync(window, control, text, cancellationToken).ConfigureAwait(false);
        var after = await automation.InspectAsync(window, cancellationToken).ConfigureAwait(false);
        return Find(after, control.Name)?.Value?.Contains(text, StringComparison.Ordinal) == true
            ? new ActionResult(ActionOutcome.Succeeded, $"Typed into \"{control.Name}\".")
            : new ActionResult(ActionOutcome.Failed, $"\"{control.Name}\" does not hold the typed text.");
    }

    /// <summary>An exact name, ignoring case, before a name that starts with the target.</summary>
    private static UiElementInfo? Find(IReadOnlyList<UiElementInfo> elements, string target) =>
        elements.FirstOrDefault(element => element.Name.Equals(target, StringComparison.OrdinalIgnoreCase))
        ?? elements.FirstOrDefault(element => element.Name.StartsWith(target, StringComparison.OrdinalIgnoreCase));

    private static ActionResult Missing(string target) =>
        new(ActionOutcome.Failed, $"The window shows no control named \"{target}\".");
}
