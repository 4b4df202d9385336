using Relay.Core.Models;

namespace Relay.Core.Reasoning;

/// <summary>
/// What a model decided: a command (the first of its segment), or a text answer when it acts no
/// further.
/// </summary>
public sealed record ReasoningStep(RelayCommand? Command, string? Text, ModelUsage Usage)
{
    /// <summary>Every command of the step, in order; none for a text answer.</summary>
    public IReadOnlyList<RelayCommand> Commands { get; private init; } = Command is null ? [] : [Command];

    /// <summary>A step of up to <see cref="RelayCommandSegment.MaximumCount"/> commands.</summary>
    public static ReasoningStep FromCommands(IEnumerable<RelayCommand> commands, ModelUsage usage)
    {
        var segment = commands.Take(RelayCommandSegment.MaximumCount).ToArray();
        return new ReasoningStep(segment.FirstOrDefault(), null, usage) { Commands = segment };
    }
}
