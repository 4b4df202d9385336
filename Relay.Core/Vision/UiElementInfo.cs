using Relay.Core.Models;

namespace Relay.Core.Vision;

/// <summary>One control as a window's automation tree reports it.</summary>
public sealed record UiElementInfo(string Name, string ControlType, string? Value, bool IsEnabled, string AutomationId);

/// <summary>Reads a window's automation tree.</summary>
public interface IUiAutomationInspector
{
    Task<IReadOnlyList<UiElementInfo>> InspectAsync(WindowId window, CancellationToken cancellationToken = default);
}

/// <summary>Clicks and types on a control that a window reported.</summary>
public interface IDesktopInput
{
    Task ClickAsync(WindowId window, UiElementInfo element, CancellationToken cancellationToken);

    Task TypeAsync(WindowId window, UiElementInfo element, string text, CancellationToken cancellationToken);
}
