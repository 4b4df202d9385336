using Microsoft.Extensions.Logging;
using Relay.Core.Contracts;
using Relay.Core.Reasoning;
using Relay.Core.Results;

namespace Relay.Reasoning;

/// <summary>Counts of what came out of running local-first.</summary>
public sealed record EscalationTally
{
    private readonly Dictionary<string, int> reasons = new(StringComparer.Ordinal);

    public int LocalKept { get; private set; }
    public int Escalated { get; private set; }

    /// <summary>Why each escalated decision was sent on, reason by reason.</summary>
    public IReadOnlyDictionary<string, int> Reasons => reasons;

    /// <summary>
    /// This is 0 before anything has been counted, which avoids a division by zero. For example, 3
    /// kept and 1 escalated gives 0.75.
    /// </summary>
    public double LocalShare => LocalKept + Escalated == 0 ? 0 : (double)LocalKept / (LocalKept + Escalated);

    internal void Kept() => LocalKept++;

    internal void Sent(string why)
    {
        Escalated++;
        // The first occurrence of a reason starts its count at 1. Reasons are compared ordinally,
        // so differently worded strings are counted separately.
        reasons[why] = reasons.TryGetValue(why, out var count) ? count + 1 : 1;
    }
}

/// <summary>
/// Tries the local model first and falls back to the cloud one.
///
/// <para>Nothing returned here changes the answer's shape; the loop holds a
/// model, not a decision. What differs is where the work was done, which
/// decides what leaves the machine.</para>
///
/// <para>No second answer is produced to compare against. The local result
/// either stands or is thrown away and the cloud model does the step; doing
/// both would spend the cloud call the local one is meant to avoid.</para>
/// </summary>
public sealed class EscalatingReasoningModel : IReasoningModel
{
    // Steps whose effects cannot be taken back; these are always left to the
    // cloud model.
    private static readonly HashSet<string> Consequential = new(StringComparer.Ordinal)
    {
        "email_compose",
        "ask_user", "file_do", "file_dialog", "consult_chatgpt", "consult_claude", "consult_codex",
        "start_project", "claim_screen", "automate",
        "remember", "forget", "save_document", "behavior_do", "account_do"
    };

    // Steps that already hand back what they produced.
    private static readonly HashSet<string> AlreadyHandsBack = new(StringComparer.Ordinal)
    {
        "open_app", "focus_window", "write_text", "read_window",
        "browse_open", "browse_search", "browse_follow", "browse_back"
    };

    // A read again after that.
    private static readonly HashSet<string> ReadsAgain = new(StringComparer.Ordinal)
    {
        "read_window", "browse_read"
    };

    // Steps that act on what is on the screen.
    private static readonly HashSet<string> Sighted = new(StringComparer.Ordinal)
    {
        "click", "type_into", "key_do", "scroll"
    };

    // Steps whose result has to be judged before going further.
    private static readonly HashSet<string> Reading = new(StringComparer.Ordinal)
    {
        "browse_search", "browse_open", "browse_read",
        "browse_follow", "browse_extract", "browse_back",
        "read_selection",
        "consult_chatgpt", "consult_claude", "consult_codex",
        "recall"
    };

    private const int LongRun = 6;

    private LocalReasoningLedger? ledger;

    private readonly IReasoningModel local;
    private readonly IReasoningModel cloud;
    private readonly ILogger<EscalatingReasoningModel> logger;

    private bool handedBack;

    public EscalatingReasoningModel(
        IReasoningModel local,
        IReasoningModel cloud,
        ILogger<EscalatingReasoningModel> logger,
        EscalationTally? tally = null,
        LocalReasoningLedger? ledger = null)
    {
        this.ledger = ledger;
        this.local = local ?? throw new ArgumentNullException(nameof(local));
        this.cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        Tally = tally ?? new EscalationTally();
    }

    public EscalationTally Tally { get; }

    public string ModelName => local.ModelName + " escalating to " + cloud.ModelName;

    /// <summary>
    /// Returns the reason to send on without asking the local model, or null.
    /// </summary>
    private static string? Unsuited(IReadOnlyList<ReasoningEvent> history)
    {
        // An empty history has nothing to judge yet, so the first step always goes to the local
        // model unless Doubt rejects it.
        if (history.Count == 0)
        {
            return null;
        }

        // A run this long has stopped being a matter of picking something to
        // read out.
        if (history.Count >= LongRun)
        {
            return "the run is long enough to need judgement";
        }

        var last = history[^1];

        if (last.Outcome != ActionOutcome.Succeeded)
        {
            return "the last step did not succeed";
        }

        // What the last step turned up is what the next step is chosen from;
        // judging a result is left to the cloud model.
        if (!Reading.Contains(last.Command.Capability))
        {
            return null;
        }

        return "the last step was something to be judged";
    }

    /// <summary>Whether the run has already acted on the screen.</summary>
    private static bool NeedsToSee(IReadOnlyList<ReasoningEvent> history) =>
        history.Any(entry => Sighted.Contains(entry.Command.Capability));

    /// <summary>
    /// Arguments are sorted by key and "settles" is dropped, so two commands that differ only in
    /// that argument or in argument order produce the same string. For example, click with y=2,x=1
    /// gives "click(x=1,y=2)".
    /// </summary>
    private static string Action(RelayCommand command) =>
        command.Capability + "(" +
        string.Join(",",
            command.Arguments
                .Where(pair => !string.Equals(pair.Key, "settles", StringComparison.OrdinalIgnoreCase))
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => pair.Key + "=" + pair.Value)) +
        ")";

    /// <summary>
    /// Returns the reason a step should not be taken on trust, or null.
    /// </summary>
    private static string? Doubt(
        ReasoningStep step,
        IReadOnlyList<ReasoningEvent> history,
        IReadOnlyList<RelayCapability> capabilities)
        => Doubt(step, capabilities, history);

    /// <summary>
    /// This returns the first doubt found and checks the commands in order. The overload above only
    /// reorders parameters, and both must stay in step.
    /// </summary>
    private static string? Doubt(
        ReasoningStep step,
        IReadOnlyList<RelayCapability> capabilities,
        IReadOnlyList<ReasoningEvent> history)
    {
        // An empty step means the model is answering rather than acting.
        if (step.Commands.Count == 0)
        {
            // Stopping is a judgement left to the cloud model. Answering
            // before anything has been done is exactly what this screening
            // is here to catch in a small model.
            return history.Count == 0 ? "local answered with no action taken yet" : "local wants to stop";
        }

        // The keys are canonical forms of every action already taken, so a repeat with the same
        // arguments in a different order still collides. Adding each proposed command to this set
        // also catches one step that repeats itself.
        var done = new HashSet<string>(history.Select(entry => Action(entry.Command)), StringComparer.Ordinal);
        var last = history.LastOrDefault()?.Command.Capability;

        foreach (var command in step.Commands)
        {
            var chosen = capabilities.FirstOrDefault(capability =>
                string.Equals(capability.Name, command.Capability, StringComparison.Ordinal));

            if (chosen is null)
            {
                return "local invented a capability";
            }

            var invented = command.Arguments.Keys.FirstOrDefault(given =>
                !chosen.Parameters.Any(parameter =>
                    string.Equals(parameter.Name, given, StringComparison.OrdinalIgnoreCase)));

            if (invented is not null)
            {
                return $"local invented the argument \"{invented}\"";
            }

            // part_done is sent on even though it is a known capability. The check runs after the
            // capability and argument checks, so an invented argument is reported first.
            if (string.Equals(command.Capability, "part_done", StringComparison.Ordinal))
            {
                return "local chose bookkeeping";
            }

            // What these do cannot be taken back, so they are not handed to
            // the local model, however convinced its reply reads.
            if (Consequential.Contains(command.Capability))
            {
                return $"{command.Capability} is not reversible";
            }

            var action = Action(command);

            if (!done.Add(action))
            {
                return "local repeated a step already taken";
            }

            // Reading right after a step that already handed back what it
            // produced earns the loop nothing.
            if (ReadsAgain.Contains(command.Capability) && last is not null &&
                AlreadyHandsBack.Contains(last))
            {
                return "local would re-read what it was just handed";
            }

            // Later commands in the same step are checked against this one rather than against the
            // history, so a step of open_app then read_window is caught too.
            last = command.Capability;
        }

        return null;
    }

    public async Task<ReasoningStep> NextStepAsync(
        string request,
        IReadOnlyList<RelayCapability> capabilities,
        IReadOnlyList<ReasoningEvent> history,
        CancellationToken cancellationToken)
    {
        // Once the run has acted on the screen, the local model is released,
        // once per instance.
        if (NeedsToSee(history)
            && local is OllamaReasoningModel ollama && !handedBack)
        {
            handedBack = true;
            await ollama.ReleaseAsync(cancellationToken).ConfigureAwait(false);
        }

        var unsuited = Unsuited(history);

        if (unsuited is not null)
        {
            Tally.Sent(unsuited);
            // A step sent on before asking still counts as escalated in the month's ledger, with
            // no tokens or time spent.
            ledger?.Record(keptLocal: false, 0, 0, 0);
            logger.LogInformation(
                "Not worth asking the local model: {Why}.", unsuited);

            return await cloud.NextStepAsync(request, capabilities, history, cancellationToken).ConfigureAwait(false);
        }

        ReasoningStep? proposed = null;
        string? why = null;

        // Timed for what actually cost something: the reply.
        var started = TimeProvider.System.GetTimestamp();

        try
        {
            proposed = await this.local
                .NextStepAsync(request, capabilities, history, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogDebug(exception, "The local model could not answer; asking the cloud model instead.");
            why = "local unavailable";
        }

        var seconds = TimeProvider.System.GetElapsedTime(started).TotalSeconds;

        // A thrown call has already set the reason, and ??= keeps it. A null reply is treated the
        // same way as a thrown call. Otherwise the proposal is screened, and null means it stands.
        why ??= proposed is null ? "local unavailable" : Doubt(proposed, capabilities, history);

        ledger?.Record(
            keptLocal: why is null,
            proposed?.Usage.InputTokens ?? 0,
            proposed?.Usage.OutputTokens ?? 0,
            seconds);

        if (why is null && proposed is not null)
        {
            Tally.Kept();
            logger.LogInformation(
                "Local model decided {Command} on its own; no cloud call.", proposed.Command?.Signature() ?? "to answer");
            return proposed;
        }

        Tally.Sent(why!);
        logger.LogInformation("Escalating to the cloud model: {Why}.", why);

        return await cloud.NextStepAsync(request, capabilities, history, cancellationToken).ConfigureAwait(false);
    }
}
