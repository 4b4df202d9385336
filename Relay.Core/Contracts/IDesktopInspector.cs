using Relay.Core.Models;

namespace Relay.Core.Contracts;

/// <summary>Lists the desktop's top-level windows.</summary>
public interface IDesktopInspector
{
    Task<IReadOnlyList<WindowInfo>> GetWindowsAsync(CancellationToken cancellationToken);
}
