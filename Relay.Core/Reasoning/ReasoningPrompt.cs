using System.Text;

namespace Relay.Core.Reasoning;

/// <summary>The user message that a model is sent on each reasoning call.</summary>
public static class ReasoningPrompt
{
    /// <summary>
    /// The request, then everything established so far, then the last <paramref name="window"/>
    /// steps with their results.
    /// </summary>
    /// <remarks>
    /// What was established (every part_done and every "settles" argument) is listed from the
    /// whole history on every call, as the system prompt promises, so the older steps themselves
    /// add tokens and nothing the model needs. Four steps are repeated because one call may return
    /// a segment of up to four commands (<see cref="RelayCommandSegment.MaximumCount"/>): the
    /// model always sees the whole of its last segment and what each command of it returned.
    /// </remarks>
    public static string BuildInput(string request, IReadOnlyList<ReasoningEvent> history, int window)
    {
        var text = new StringBuilder().Append("Request: ").AppendLine(request).AppendLine();
        var established = history.SelectMany(entry => entry.Command.Capability == "part_done"
                ? [string.Join(", ", entry.Command.Arguments.Select(pair => pair.Key + "=" + pair.Value))]
                : entry.Command.Arguments.Where(pair => pair.Key == "settles").Select(pair => pair.Value))
            .ToArray();
        text.AppendLine("Established so far:");
        foreach (var line in established.DefaultIfEmpty("nothing yet"))
        {
            text.Append("- ").AppendLine(line);
        }

        if (history.Count > 0)
        {
            text.AppendLine().AppendLine("Last steps:");
            foreach (var entry in history.TakeLast(window))
            {
                text.Append("- ").Append(entry.Command.Signature()).Append(" -> ")
                    .Append(entry.Outcome).Append(": ").AppendLine(entry.Message);
            }
        }

        return text.ToString();
    }
}
