using Relay.Core.Results;
using Relay.Core.Sketch;

namespace Relay.Core.Contracts;

/// <summary>Where Relay draws a sketch for the person to see.</summary>
public interface ISketchSurface
{
    event Action<string>? AskRequested;

    Task<SketchShown> ShowAsync(SketchScene sketch, CancellationToken cancellationToken);

    /// <summary>Stops any show and takes down what is up.</summary>
    void Clear();
}
