// A plain stand-in for Windows UI Automation and the coding app's window, so the coding worker
// runs where neither is present. It is not the coding app: one window of process "claude" with a
// home screen, a folder dialog and a code surface, which changes only when acted on. A submitted
// task shows as running for the next two inspections, then reports what was done, computed from
// the instruction and the folder.
using Relay.Core.Contracts;
using Relay.Core.Models;
using Relay.Core.Vision;

namespace Relay.Stubs.Desktop;

public sealed class StandInDesktop : IDesktopInspector, IUiAutomationInspector, IDesktopInput
{
    public static readonly WindowInfo Window = new(new WindowId(1), "Claude", "claude", null);

    private bool dialogOpen;
    private string? folder;
    private string folderText = "";
    private string prompt = "";
    private string? task;
    private int busyInspections;

    public Task<IReadOnlyList<WindowInfo>> GetWindowsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<WindowInfo>>([Window]);

    public Task<IReadOnlyList<UiElementInfo>> InspectAsync(WindowId window, CancellationToken cancellationToken = default)
    {
        var elements = View();
        if (busyInspections > 0) busyInspections--;
        return Task.FromResult(elements);
    }

    public Task ClickAsync(WindowId window, UiElementInfo element, CancellationToken cancellationToken)
    {
        switch (element.Name)
        {
            case "Select folder" or "Add another folder" when !dialogOpen:
                (dialogOpen, folderText) = (true, "");
                break;
            case "Select Folder" when dialogOpen && Directory.Exists(folderText):
                (dialogOpen, folder, prompt, task) = (false, Path.GetFullPath(folderText).TrimEnd(Path.DirectorySeparatorChar), "", null);
                break;
            case "Send" when !dialogOpen && prompt.Length > 0:
                (task, prompt, busyInspections) = (prompt, "", 2);
                break;
        }
        return Task.CompletedTask;
    }

    public Task TypeAsync(WindowId window, UiElementInfo element, string text, CancellationToken cancellationToken)
    {
        if (element.Name == "Folder:" && dialogOpen) folderText = text;
        else if (element.Name == "Prompt" && folder is not null && !dialogOpen) prompt = text;
        return Task.CompletedTask;
    }

    private IReadOnlyList<UiElementInfo> View()
    {
        if (dialogOpen) return [Control("Edit", "Folder:", folderText), Control("Button", "Select Folder")];
        if (folder is null) return [Control("Button", "Code"), Control("MenuItem", "Select folder")];
        List<UiElementInfo> elements =
        [
            Control("Button", "Code"), Control("Pane", folder), Control("Button", "Add another folder"),
            Control("Edit", "Prompt", prompt), Control("Button", "Send", enabled: prompt.Length > 0)
        ];
        if (task is null) return elements;
        var firstLine = task.Split('\n')[0].Trim();
        if (busyInspections > 0)
        {
            elements.Add(Control("Button", "Stop"));
            elements.Add(Control("Text", "Working on: " + firstLine));
            return elements;
        }
        var files = Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Count() : 0;
        elements.Add(Control("Text", "Finished: " + firstLine));
        elements.Add(Control("Text", $"The folder {Path.GetFileName(folder)} holds {files} files."));
        return elements;
    }

    private static UiElementInfo Control(string type, string name, string? value = null, bool enabled = true) =>
        new(name, type, value, enabled, type + ":" + name);
}
