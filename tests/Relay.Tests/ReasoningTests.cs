/*
 * Tests the local reasoning path without a server. OllamaHandler plays the chat server inside an
 * HttpClient and keeps every request, while ScriptedModel returns whatever step a test supplies.
 * Small parsers turn strings such as "click:target=OK" and "a;!b" into commands, histories and
 * steps. These feed OllamaReasoningModel's request and reply handling, EscalatingReasoningModel's
 * choice between local and cloud, and LocalReasoningLedger's monthly totals. The Clock at the end
 * lets the ledger test move time forward by hand.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Relay.Core.Contracts;
using Relay.Core.Models;
using Relay.Core.Reasoning;
using Relay.Core.Results;
using Relay.Reasoning;

namespace Relay.Tests;

/// <summary>Answers as an Ollama server would, and keeps what it was sent.</summary>
sealed class OllamaHandler(Func<string, string, (HttpStatusCode, string)> answer) : HttpMessageHandler
{
    /// <summary>
    /// Each request's path and body, recorded before the answer is computed, so a request whose
    /// answer throws is kept as well.
    /// </summary>
    public List<(string Path, string Body)> Sent { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request without content, such as a GET, is recorded with an empty body.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Sent.Add((request.RequestUri!.AbsolutePath, body));
        // When the delegate throws, the exception leaves SendAsync; the tests use this to act out
        // a refused connection.
        var (status, reply) = answer(request.RequestUri.AbsolutePath, body);
        return new HttpResponseMessage(status) { Content = new StringContent(reply) };
    }
}

/// <summary>A model that answers with whatever the test gives it.</summary>
sealed class ScriptedModel(string name, Func<ReasoningStep?> next) : IReasoningModel
{
    /// <summary>
    /// Counts calls, so tests can tell whether a step was decided before the local model was asked.
    /// </summary>
    public int Calls { get; private set; }
    public string ModelName => name;

    public Task<ReasoningStep> NextStepAsync(string request, IReadOnlyList<RelayCapability> capabilities, IReadOnlyList<ReasoningEvent> history, CancellationToken cancellationToken)
    {
        Calls++;
        // The null-forgiving operator lets a test return a null step, and a delegate that throws
        // does so from NextStepAsync itself, before any task is returned.
        return Task.FromResult(next()!);
    }
}

public class ReasoningTests
{
    /// <summary>
    /// Seven capabilities in a fixed order; the request test relies on type_into being the second
    /// tool sent.
    /// </summary>
    static readonly RelayCapability[] Capabilities =
    [
        Capability("click", "target"), Capability("type_into", "target", "text"), Capability("open_app", "name"),
        Capability("read_window"), Capability("browse_open", "url"), Capability("part_done", "part", "answer"),
        Capability("ask_user", "question")
    ];

    /// <summary>
    /// Each capability and parameter gets a description made from its name.
    /// </summary>
    static RelayCapability Capability(string name, params string[] parameters) =>
        new(name, "does " + name, parameters.Select(parameter => new CapabilityParameter(parameter, "the " + parameter)).ToArray());

    /// <summary>"click:target=OK" is a command; a leading "!" marks a step that failed.</summary>
    static RelayCommand Command(string text)
    {
        // The leading '!' is dropped here because History reads it from the raw text. With no ':'
        // there are no arguments, and since pairs are split on ',' and '=', keys and values cannot
        // contain ':', ',' or '='.
        var parts = text.TrimStart('!').Split(':');
        return new RelayCommand(parts[0], parts.Length == 1 ? new Dictionary<string, string>()
            : parts[1].Split(',').Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => pair[1]));
    }

    /// <summary>
    /// Steps are split on ';' with empty pieces dropped, so "" is an empty history, and every event
    /// carries the message "ok".
    /// </summary>
    static ReasoningEvent[] History(string steps) => steps.Split(';', StringSplitOptions.RemoveEmptyEntries)
        .Select(step => new ReasoningEvent(Command(step), step.StartsWith('!') ? ActionOutcome.Failed : ActionOutcome.Succeeded, "ok")).ToArray();

    /// <summary>
    /// An empty string is the text answer "done" costing one token each way. Anything else is a
    /// command segment costing five input and two output tokens, cut to four commands by
    /// FromCommands.
    /// </summary>
    static ReasoningStep Step(string commands) => commands.Length == 0
        ? new ReasoningStep(null, "done", new ModelUsage(1, 1))
        : ReasoningStep.FromCommands(commands.Split(';').Select(Command), new ModelUsage(5, 2));

    static (OllamaReasoningModel Model, OllamaHandler Handler) Ollama(Func<string, string, (HttpStatusCode, string)> answer)
    {
        var handler = new OllamaHandler(answer);
        // The HttpClient runs on the handler, so the base address is never contacted.
        var model = new OllamaReasoningModel(new LocalReasoningOptions(new Uri("http://127.0.0.1:11434"), "qwen2.5:7b"),
            NullLogger<OllamaReasoningModel>.Instance, new HttpClient(handler));
        return (model, handler);
    }

    /// <summary>
    /// One click call with 30 prompt tokens and 4 eval tokens, read back as ModelUsage(30, 4).
    /// </summary>
    const string ToolReply = """{"message":{"tool_calls":[{"function":{"name":"click","arguments":{"target":"OK"}}}]},"prompt_eval_count":30,"eval_count":4}""";

    [Fact]
    public async Task LocalStepPostsToolsAndHistoryAndReadsTheReply()
    {
        var (model, handler) = Ollama((_, _) => (HttpStatusCode.OK, ToolReply));
        // Six steps, of which only the last four (click a, b, c and type_into) should appear as
        // last steps. part_done's arguments and the settles value 42 still appear as established.
        var history = History("part_done:part=1,answer=Paris;open_app:name=old;click:target=a;click:target=b;click:target=c;type_into:target=d,text=e,settles=42");

        var step = await model.NextStepAsync("capital and population", Capabilities, history, default);

        Assert.Equal("click(target=OK)", step.Command!.Signature());
        Assert.Equal(new ModelUsage(30, 4), step.Usage);
        var (path, body) = Assert.Single(handler.Sent);
        Assert.Equal("/api/chat", path);
        var sent = JsonDocument.Parse(body).RootElement;
        Assert.Equal("type_into", sent.GetProperty("tools")[1].GetProperty("function").GetProperty("name").GetString());
        // messages[1] is read as the user message built from the request and history.
        var input = sent.GetProperty("messages")[1].GetProperty("content").GetString()!;
        Assert.Contains("capital and population", input);
        Assert.Contains("part=1, answer=Paris", input);
        Assert.Contains("- 42", input);
        // open_app is the second of six steps, outside the last-four window, and has no settles
        // argument, so nothing brings it back.
        Assert.DoesNotContain("open_app", input);
        // The signature keeps settles among the arguments, then adds the outcome and the message.
        Assert.Contains("type_into(target=d,text=e,settles=42) -> Succeeded: ok", input);

        var (answering, _) = Ollama((_, _) => (HttpStatusCode.OK, """{"message":{"content":" It is Paris. "}}"""));
        var answer = await answering.NextStepAsync("capital", Capabilities, [], default);
        Assert.Null(answer.Command);
        // Surrounding whitespace in a text answer is trimmed, and no command is set.
        Assert.Equal("It is Paris.", answer.Text);
    }

    [Fact]
    public async Task LocalStepFailuresAreProviderNotReady()
    {
        // A 404 error names the model and reports ProviderOffline.
        var (missing, _) = Ollama((_, _) => (HttpStatusCode.NotFound, "model not found"));
        var error = await Assert.ThrowsAsync<ProviderNotReadyException>(() => missing.NextStepAsync("hi", Capabilities, [], default));
        Assert.Contains("qwen2.5:7b", error.Message);
        Assert.Equal(ProviderTrouble.ProviderOffline, error.Trouble);

        var (broken, _) = Ollama((_, _) => (HttpStatusCode.InternalServerError, "boom"));
        // Other HTTP errors give a fixed message.
        error = await Assert.ThrowsAsync<ProviderNotReadyException>(() => broken.NextStepAsync("hi", Capabilities, [], default));
        Assert.Equal("The AI on this computer couldn't answer.", error.Message);

        var (stopped, _) = Ollama((_, _) => throw new HttpRequestException("refused"));
        // A request that throws gives a message saying the server isn't answering.
        error = await Assert.ThrowsAsync<ProviderNotReadyException>(() => stopped.NextStepAsync("hi", Capabilities, [], default));
        Assert.Contains("isn't answering", error.Message);
    }

    [Fact]
    public async Task AvailableOnlyWhenTheServerListsTheModel()
    {
        // Model names are compared ignoring case, and another tag of the same model does not
        // count.
        var (listed, _) = Ollama((_, _) => (HttpStatusCode.OK, """{"models":[{"name":"QWEN2.5:7B"}]}"""));
        var (other, _) = Ollama((_, _) => (HttpStatusCode.OK, """{"models":[{"name":"qwen2.5:14b"}]}"""));
        var (stopped, _) = Ollama((_, _) => throw new HttpRequestException("refused"));

        Assert.True(await listed.IsAvailableAsync(default));
        Assert.False(await other.IsAvailableAsync(default));
        // A refused connection yields false rather than an exception.
        Assert.False(await stopped.IsAvailableAsync(default));
    }

    [Fact]
    public async Task ScreenActionReleasesTheLocalModelOnce()
    {
        // Chat requests are told apart by "messages" in the body; anything else gets a bare done
        // reply and is counted as a release.
        var (local, handler) = Ollama((_, body) => (HttpStatusCode.OK, body.Contains("messages") ? ToolReply : """{"done":true}"""));
        var escalating = new EscalatingReasoningModel(local, new ScriptedModel("cloud", () => Step("")), NullLogger<EscalatingReasoningModel>.Instance);

        await escalating.NextStepAsync("go", Capabilities, History("open_app:name=x"), default);
        // After an app was opened only the chat request goes out, with no release yet.
        Assert.Single(handler.Sent);
        await escalating.NextStepAsync("go", Capabilities, History("click:target=a"), default);
        // Two calls that follow clicks together produce a single release, not one per call.
        await escalating.NextStepAsync("go", Capabilities, History("click:target=b"), default);

        var releases = handler.Sent.Where(sent => !sent.Body.Contains("messages")).ToArray();
        var release = JsonDocument.Parse(Assert.Single(releases).Body).RootElement;
        Assert.Equal("qwen2.5:7b", release.GetProperty("model").GetString());
        // The release is sent to the chat path for the same model, with keep_alive 0 and no
        // messages.
        Assert.Equal(0, release.GetProperty("keep_alive").GetInt32());
        Assert.Equal("/api/chat", releases[0].Path);
    }

    [Fact]
    public async Task EscalationKeepsSoundLocalStepsAndSendsDoubtedOnes()
    {
        // The first proposal is sound and kept; the second names a capability that does not exist,
        // so the cloud's Cancel is returned instead.
        var proposals = new Queue<ReasoningStep>([Step("click:target=OK"), Step("fly")]);
        var local = new ScriptedModel("local", proposals.Dequeue);
        var cloud = new ScriptedModel("cloud", () => Step("click:target=Cancel"));
        var escalating = new EscalatingReasoningModel(local, cloud, NullLogger<EscalatingReasoningModel>.Instance);

        Assert.Equal("click(target=OK)", (await escalating.NextStepAsync("press OK", Capabilities, [], default)).Command!.Signature());
        Assert.Equal("click(target=Cancel)", (await escalating.NextStepAsync("press OK", Capabilities, [], default)).Command!.Signature());

        // One step kept and one escalated give a local share of 0.5, and the cloud was asked once.
        Assert.Equal((1, 1, 1), (escalating.Tally.LocalKept, escalating.Tally.Escalated, cloud.Calls));
        Assert.Equal(1, escalating.Tally.Reasons["local invented a capability"]);
        Assert.Equal(0.5, escalating.Tally.LocalShare);
    }

    /// <summary>
    /// Each row is a prior history, the local proposal and the one reason expected. Argument order
    /// does not hide a repeat, a repeat inside one segment counts, and six prior steps count as a
    /// long run.
    /// </summary>
    [Theory]
    [InlineData("", "fly", "local invented a capability")]
    [InlineData("", "click:where=x", "local invented the argument \"where\"")]
    [InlineData("", "part_done:part=1", "local chose bookkeeping")]
    [InlineData("", "ask_user:question=which", "ask_user is not reversible")]
    [InlineData("type_into:target=a,text=b", "type_into:text=b,target=a", "local repeated a step already taken")]
    [InlineData("", "click:target=a;click:target=a", "local repeated a step already taken")]
    [InlineData("open_app:name=x", "read_window", "local would re-read what it was just handed")]
    [InlineData("", "open_app:name=x;read_window", "local would re-read what it was just handed")]
    [InlineData("", "", "local answered with no action taken yet")]
    [InlineData("click:target=a", "", "local wants to stop")]
    [InlineData("click:target=a;click:target=b;click:target=c;click:target=d;click:target=e;click:target=f", "click:target=g", "the run is long enough to need judgement")]
    [InlineData("!click:target=a", "click:target=b", "the last step did not succeed")]
    [InlineData("browse_open:url=x", "click:target=b", "the last step was something to be judged")]
    public async Task DoubtedOrUnsuitedStepsGoToTheCloud(string history, string proposed, string reason)
    {
        var local = new ScriptedModel("local", () => Step(proposed));
        var escalating = new EscalatingReasoningModel(local, new ScriptedModel("cloud", () => Step("")), NullLogger<EscalatingReasoningModel>.Instance);

        await escalating.NextStepAsync("go", Capabilities, History(history), default);

        Assert.Equal(reason, Assert.Single(escalating.Tally.Reasons).Key);
        // Reasons starting with "the " are settled from the history alone, so the local model is
        // never called. Every other reason comes from judging the local proposal after one call.
        Assert.Equal(reason.StartsWith("the ") ? 0 : 1, local.Calls);
    }

    [Fact]
    public async Task LocalFailureGoesToTheCloud()
    {
        // One model throws from NextStepAsync and the other returns a null step; both count as
        // local unavailable, and the cloud's command is used.
        var local = new ScriptedModel("local", () => throw new ProviderNotReadyException(ProviderTrouble.ProviderOffline, "down"));
        var empty = new ScriptedModel("local", () => null);
        foreach (var failing in new[] { local, empty })
        {
            var escalating = new EscalatingReasoningModel(failing, new ScriptedModel("cloud", () => Step("click:target=OK")), NullLogger<EscalatingReasoningModel>.Instance);
            Assert.NotNull((await escalating.NextStepAsync("go", Capabilities, [], default)).Command);
            Assert.Equal("local unavailable", Assert.Single(escalating.Tally.Reasons).Key);
        }
    }

    /// <summary>
    /// JSON-string arguments are parsed, numbers and booleans are written bare, and objects become
    /// compact JSON. A non-object entry is skipped, and five calls are cut to four. A reply with no
    /// calls and no text, or only whitespace, becomes an explanatory text, and a call with no
    /// function falls back to the content.
    /// </summary>
    [Theory]
    [InlineData("""{"message":{"tool_calls":[{"function":{"name":"click","arguments":"{\"target\":\"OK\"}"}}]}}""", "click(target=OK)")]
    [InlineData("""{"message":{"tool_calls":[{"function":{"name":"click","arguments":{"n":3,"on":true,"at":{"x":1}}}}]}}""", "click(n=3,on=true,at={\"x\":1})")]
    [InlineData("""{"message":{"tool_calls":[1,{"function":{"name":"a"}},{"function":{"name":"b"}},{"function":{"name":"c"}},{"function":{"name":"d"}},{"function":{"name":"e"}}]}}""", "a();b();c();d()")]
    [InlineData("""{"done":true}""", "The local model returned nothing.")]
    [InlineData("""{"message":{"content":"  \n "}}""", "The local model stopped without choosing a capability.")]
    [InlineData("""{"message":{"tool_calls":[{"type":"function"}],"content":"Paris"}}""", "Paris")]
    public void ParseResponseReadsWhatModelsSend(string body, string expected)
    {
        var step = OllamaReasoningModel.ParseResponse(body);
        Assert.Equal(expected, step.Commands.Count > 0 ? string.Join(";", step.Commands.Select(command => command.Signature())) : step.Text);
        // Command is always the first of Commands, or null for a text answer.
        Assert.Equal(step.Commands.FirstOrDefault(), step.Command);
    }

    /// <summary>
    /// A function with arguments but no name is refused outright, unlike a call with no function at
    /// all, which is skipped.
    /// </summary>
    [Fact]
    public void ParseResponseRefusesACallWithoutAName() =>
        Assert.Throws<InvalidOperationException>(() => OllamaReasoningModel.ParseResponse("""{"message":{"tool_calls":[{"function":{"arguments":{}}}]}}"""));

    [Fact]
    public void LedgerCountsTheMonthAndStartsOver()
    {
        // The GUID directory does not exist beforehand, so recording must create it.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "/usage.json");
        // The clock starts one hour before a month ends in UTC.
        var clock = new Clock { Now = new DateTimeOffset(2026, 11, 30, 23, 0, 0, TimeSpan.Zero) };
        var ledger = new LocalReasoningLedger(path, clock);

        // Two steps kept local and one escalated.
        ledger.Record(keptLocal: true, 100, 10, 1.5);
        ledger.Record(keptLocal: true, 50, 5, 0.5);
        ledger.Record(keptLocal: false, 0, 0, 0);
        var month = new LocalReasoningLedger(path, clock).Read();

        // Two kept local, one escalated, 150 input and 15 output tokens, and 1.5 plus 0.5 for the
        // last value. A fresh ledger on the same path reads these, so they reached the file.
        Assert.Equal(new LocalSpend("2026-11", 2, 1, 150, 15, 2.0), month);
        Assert.Equal(0.25m, month.Saved(new ReasoningSpend(40, 5m)));
        // An all-zero spend yields no saving.
        Assert.Equal(0m, month.Saved(new ReasoningSpend(0, 0m)));
        // No temporary file is left beside the ledger after writing.
        Assert.False(File.Exists(path + ".tmp"));

        // Two hours on falls in the next month, so the old totals are not read and counting starts
        // again from one.
        clock.Now = clock.Now.AddHours(2);
        Assert.Equal(LocalSpend.Empty("2026-12"), ledger.Read());
        Assert.Equal(1, ledger.Record(keptLocal: true, 1, 1, 1).Decided);
    }

    [Fact]
    public async Task EscalationRecordsInTheLedger()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var ledger = new LocalReasoningLedger(path);
        var escalating = new EscalatingReasoningModel(new ScriptedModel("local", () => Step("click:target=OK")),
            new ScriptedModel("cloud", () => Step("")), NullLogger<EscalatingReasoningModel>.Instance, ledger: ledger);

        await escalating.NextStepAsync("go", Capabilities, [], default);
        // The failed last step escalates without asking the local model, so only the first step's
        // five input and two output tokens are recorded.
        await escalating.NextStepAsync("go", Capabilities, History("!click:target=OK"), default);

        var spend = ledger.Read();
        Assert.Equal((1, 1, 5, 2), (spend.Decided, spend.Escalated, spend.InputTokens, spend.OutputTokens));
    }
}

/// <summary>
/// A TimeProvider whose current time is whatever the test sets.
/// </summary>
sealed class Clock : TimeProvider
{
    public DateTimeOffset Now { get; set; }
    public override DateTimeOffset GetUtcNow() => Now;
}
