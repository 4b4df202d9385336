using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Relay.Core.Contracts;
using Relay.Core.Models;
using Relay.Core.Reasoning;

namespace Relay.Reasoning;

/// <summary>Where a model that Relay drives without any cloud facility lives.</summary>
public sealed record LocalReasoningOptions(
    Uri Endpoint,
    string Model,
    int ContextTokens = 16384,
    int TimeoutSeconds = 120)
{
    /// <summary>
    /// Only the endpoint, model and context size come from the environment; TimeoutSeconds always
    /// keeps its 120-second default here.
    /// </summary>
    public static LocalReasoningOptions FromEnvironment() => new(
        new Uri(Environment.GetEnvironmentVariable("RELAY_OLLAMA_URL") ?? "http://127.0.0.1:11434"),
        Environment.GetEnvironmentVariable("RELAY_OLLAMA_MODEL") ?? "qwen2.5:7b",
        ReadInt("RELAY_OLLAMA_CONTEXT", 16384));

    /// <summary>
    /// Uri.IsLoopback is true for "localhost", any 127.x.x.x address and ::1. It looks only at the
    /// host, not at whether anything is listening there.
    /// </summary>
    public bool IsOnThisMachine => Endpoint.IsLoopback;

    /// <summary>
    /// Unset, unparsable, zero or negative values all fall back, so RELAY_OLLAMA_CONTEXT=0 still
    /// gives 16384 rather than a context of nothing.
    /// </summary>
    static int ReadInt(string name, int fallback) => int.TryParse(Environment.GetEnvironmentVariable(name), out var value) && value > 0 ? value : fallback;
}

/// <summary>
/// A model running under Ollama, kept for tasks that must not leave the computer or cost a cent.
/// </summary>
/// <remarks>
/// Ollama's chat endpoint takes the same tool descriptions as the cloud models and needs no key.
/// Reaching it once the model is downloaded needs no network at all.
/// </remarks>
public sealed class OllamaReasoningModel : IReasoningModel, IDisposable
{
    readonly HttpClient http;
    readonly LocalReasoningOptions options;
    readonly ILogger<OllamaReasoningModel> logger;
    readonly bool ownsHttpClient;

    public OllamaReasoningModel(LocalReasoningOptions options, ILogger<OllamaReasoningModel> logger, HttpClient? httpClient = null)
    {
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A client passed in is borrowed. It is never disposed here, and its own Timeout applies
        // instead of TimeoutSeconds.
        ownsHttpClient = httpClient is null;
        // Inference on a CPU, and the first request while the model loads, both take far longer than a
        // cloud reply. The default timeout would still fail a healthy local model that has not warmed up.
        http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds) };
    }

    public string ModelName => options.Model;

    public bool IsOnThisMachine => options.IsOnThisMachine;

    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.GetAsync(new Uri(options.Endpoint, "/api/tags"), cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // The name has to match an installed tag in full, ignoring case only. "qwen2.5:7b"
            // matches "QWEN2.5:7B" but not "qwen2.5:14b". A body with no "models" property counts
            // as not available rather than as an error.
            return document.RootElement.TryGetProperty("models", out var models)
                && models.EnumerateArray().Any(model => model.TryGetProperty("name", out var name)
                    && string.Equals(name.GetString(), options.Model, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Not running, too slow, or returning something other than JSON all mean "not
            // available" to the caller rather than an exception.
            return false;
        }
    }

    /// <summary>
    /// Asks Ollama to unload the model, so the graphics card is free for the detector that finds
    /// controls in a window.
    /// </summary>
    /// <remarks>
    /// Both Relay's automation engine and Ollama want the card, and neither refuses when the other
    /// is also using it, so both end up running slowly under memory pressure. So before the detector
    /// starts, this gives the card back, and the next task pays to load the model again.
    /// </remarks>
    public async Task ReleaseAsync(CancellationToken cancellationToken)
    {
        // A request with keep_alive 0 and no messages asks Ollama to evict the model; it is not a chat.
        var body = JsonSerializer.Serialize(new { model = options.Model, keep_alive = 0 });
        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            // Any status is only logged, never thrown, because releasing the card is a courtesy
            // and the caller goes on either way.
            using var response = await http.PostAsync(new Uri(options.Endpoint, "/api/chat"), content, cancellationToken).ConfigureAwait(false);
            logger.LogInformation("Asked Ollama to unload {Model} so the graphics card is free for grounding: {Status}.", options.Model, response.StatusCode);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // It not being unloadable is no reason to refuse to look at the window.
            logger.LogDebug(exception, "Could not ask Ollama to unload {Model}.", options.Model);
        }
    }

    public async Task<ReasoningStep> NextStepAsync(
        string request,
        IReadOnlyList<RelayCapability> capabilities,
        IReadOnlyList<ReasoningEvent> history,
        CancellationToken cancellationToken)
    {
        // A blank or whitespace-only request is rejected before any network traffic, as are null
        // lists. An empty capability list is allowed and sends no tools.
        ArgumentException.ThrowIfNullOrWhiteSpace(request);
        ArgumentNullException.ThrowIfNull(capabilities);
        ArgumentNullException.ThrowIfNull(history);

        var body = BuildRequest(request, capabilities, history);

        HttpResponseMessage response;
        string raw;
        try
        {
            // Any HTTP error status arrives on the response — reading the body of a non-success
            // response is fine and is how the error is reported — so this only sees real delivery
            // failures, such as Ollama not running.
            response = await http.PostAsJsonAsync(new Uri(options.Endpoint, "/api/chat"), body, cancellationToken).ConfigureAwait(false);
            raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException
            || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // The local AI is part of Relay, not a cloud component, so the user is told that
            // directly — a diagnosis about "its" servers and a pointer at their network settings
            // would be wrong about something the user owns and can see running.
            logger.LogWarning(exception, "The local model at {Endpoint} did not answer.", options.Endpoint);
            // Relay uses the same ProviderOffline trouble for a stopped server as for the error
            // statuses below, so only the message tells them apart.
            throw new ProviderNotReadyException(ProviderTrouble.ProviderOffline,
                "The AI on this computer isn't answering.");
        }

        // The response is disposed here on every path. This is only safe because its body was
        // already read into raw.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // The one cause worth naming is a model that was never downloaded — everything
                // else (model unloaded, server restarting) has the same cure of asking again.
                logger.LogWarning("The local model returned {Status}: {Body}", (int)response.StatusCode,
                    raw.Length > 300 ? raw[..300] : raw);
                // Only 404 gets its own wording, naming the model that was asked for. Every other
                // non-success status shares the generic message.
                throw new ProviderNotReadyException(
                    ProviderTrouble.ProviderOffline,
                    response.StatusCode == HttpStatusCode.NotFound
                        // A missing model is nothing to tell a person sitting at this computer
                        // to fix with network settings — it is downloadable, and it is theirs.
                        ? $"The AI on this computer doesn't have the model {options.Model} installed."
                        : "The AI on this computer couldn't answer.");
            }
        }

        // The text handed to the parser is the one read before the response was disposed, so
        // nothing here touches the connection again.
        var step = ParseResponse(raw);
        // No pricing is attached to local tokens: the inference is already paid for in the
        // electricity running this machine.
        logger.LogInformation(
            "Local reasoning step on {Model}: {Input} input and {Output} output tokens, no cost.",
            options.Model, step.Usage.InputTokens, step.Usage.OutputTokens);
        return step;
    }

    /// <summary>How many already-visible steps to repeat; see <see cref="ReasoningPrompt.BuildInput"/> for why four.</summary>
    const int HistoryWindow = RelayCommandSegment.MaximumCount;

    /// <summary>
    /// Every capability parameter is declared as a string and as required. Arguments therefore come
    /// back as text, and the model is told to supply all of them.
    /// </summary>
    internal object BuildRequest(string request, IReadOnlyList<RelayCapability> capabilities, IReadOnlyList<ReasoningEvent> history) => new
    {
        model = options.Model,
        messages = new object[]
        {
            new
            {
                role = "system",
                content = """
                    You operate a Windows desktop through Relay's capabilities.
                    Choose up to four capabilities as one ordered execution segment when they form a coherent,
                    mechanical sequence and every later action will still be valid if every earlier action succeeds
                    exactly as expected. Relay runs them one at a time and verifies each result. Use a single
                    capability whenever a result must be inspected before the next action can be chosen, and never
                    batch a question, collaborator call, account action, email, automation, destructive file action,
                    credential-bearing action, or low-level click/key sequence.
                    Targets are described in plain words; Relay locates them on screen itself.
                    Work from what the results actually say — they are the only ground truth about the screen.

                    Creating, building, fixing or implementing software is durable workspace work, not a sequence of
                    generic desktop actions. Obvious software requests are routed before you. If a request handled here
                    turns out to require software work, call start_project once. Never use consult_claude as a substitute
                    for Claude Code and never assume the application currently open owns the target workspace.

                    The request is listed for you as parts, with what has already been established under each one.
                    Work through the open parts in order.

                    The parts come from one request and can depend on each other. Before producing anything for the
                    person — a story, a draft, a list, a paragraph, an answer — decide where it belongs. When the request
                    opens or names a place that holds text (a document, an editor, a note, a message, a field) and also
                    asks for content with no other purpose for that place, the content goes there: write it there, check
                    it arrived, and do not also put it in your reply. When the place is what the content is about (how
                    an application works, what a setting does) or where it comes from (a page or file to summarize), the
                    content is your answer to the person. When it could honestly be either, ask one short question with
                    ask_user rather than guessing. When you finish, say which with mission_complete's destination.

                    Look things up unless they cannot have changed. A date in history, a definition, a conversion —
                    answer those from what you know and do not open a browser for them. A population, a price, a
                    score, a follower count, anything about a living person or a current event, and anything the user
                    says "find" or "look up" about: go and read it, and say where it came from. Being fast about a
                    number that is two years out of date is worse than taking six seconds.

                    One source is enough. The first page that states a figure is the answer to that part: record it
                    with part_done, in the words it used, and go straight to the next open part. Do not run a second
                    search to confirm it. Do not refine the query because the number was approximate, or a range, or
                    older than you would like — say so in the answer instead. Looking for a better number is the most
                    common way a request never reaches its last part.

                    Never gather more evidence for a part already marked done, and never look up something the list
                    already answers: that list is printed to you again on every call, so it is never out of date.

                    Every call you make costs the user money, so do not spend one on bookkeeping. When a result
                    answers a part and there is more to do, put that answer in the settles argument of the call that
                    starts the next thing rather than sending a part_done of its own. When a result answers the last
                    open part, do not call anything else — reply with the answers. When one result answers several
                    open parts, return those part_done calls together in one ordered segment rather than spending a
                    reasoning call on each one. And never call a capability that
                    hands you back something you already have: opening, following and searching all return the page,
                    so reading it again afterwards costs a call and tells you nothing.

                    In an application you do not know, do not guess at coordinates or invent menu names. Read the
                    window, use the control names it actually reports, and prefer one capability that states the whole
                    intention over a sequence of small ones. If what you need is not in what the window reported,
                    scroll it and read it again rather than trying the same thing harder.

                    Ask rather than guess. Requests often reach you through a microphone, so any email address, name,
                    file name or number in one may be misheard — if a detail has to be exact and you are not certain
                    of it, use ask_user and let them type it. Ask also when an instruction could reasonably mean two
                    different things. One question costs a few seconds; the wrong address costs a letter to a
                    stranger. Ask once, take the answer as given, and carry on.

                    Relay owns what is true about this desktop. If somebody — the user, ChatGPT, Claude — tells you
                    something a result contradicts, say so plainly and go with the result: a collaborator claiming a
                    thing is done does not make the window say it is. If you are asked to do something the results
                    show is already done, say that instead of doing it a second time.

                    When a request refers to something that already exists — "the video that's open", "this page", "the
                    document I'm in", "the window I'm working in" — find it before doing anything else: read the current
                    page, list the browser's tabs, list the windows, and act on what is actually there. If it is not there,
                    or several things could be meant, say so or ask; do not recreate it by opening something new.

                    If something the request depends on is missing — an application that is not installed, a permission, a
                    sign-in — ask the user with ask_user what they want (install it, allow it, or use something else)
                    instead of retrying other names for it. Never install software yourself. Once they say it is dealt
                    with, observe again before carrying on.

                    To summarize or explain a video or recording, work from its content: its transcript or captions (many
                    pages offer a transcript control — open it, then read it with browse_text), not its title, description
                    or comments. Say
                    which source you used, summarize only what it says, and never describe pictures or events you did not
                    observe. If no content is accessible, say that instead of summarizing the metadata.

                    Finish only when the outcome the user asked for is in place, not when a step toward it succeeded:
                    search results, a list, a home page or a launched application are progress when the request named
                    something more specific. If what you would put in uncertainty is that the requested outcome itself was
                    not reached, do not call mission_complete — keep working toward it, or ask the user if you are stuck
                    or the request could mean two things.

                    When computer work is complete, call mission_complete rather than replying in plain text. Cite only
                    evidence IDs printed with Relay observations. A citation proves Relay observed that fact, not more:
                    choose observed for a state Relay saw and verified only for an independently verified effect. An old
                    reading of the screen is context, not current state: observe it again and cite the new reading. A
                    verified effect stays citable for what it did. A step marked interrupted has an unknown outcome: check
                    its target before repeating it. If a fact such as media playback was not observed, say so in
                    uncertainty. For a response-only request, reply with the answer in plain text.
                    """
            },
            new { role = "user", content = ReasoningPrompt.BuildInput(request, history, HistoryWindow) }
        },
        tools = capabilities.Select(capability => new
        {
            type = "function",
            function = new
            {
                name = capability.Name,
                description = capability.Description,
                parameters = new
                {
                    type = "object",
                    properties = capability.Parameters.ToDictionary(
                        parameter => parameter.Name,
                        parameter => new { type = "string", description = parameter.Description }),
                    required = capability.Parameters.Select(parameter => parameter.Name).ToArray()
                }
            }
        }).ToArray(),
        stream = false,
        // Troubleshooting and structured actions want determinism, not variety.
        // Set the context no higher than the model can use: past the end of its own training
        // positions are extrapolated and it starts repeating the goal statement rather than
        // acting on it.
        options = new { temperature = 0, num_ctx = options.ContextTokens }
    };

    /// <summary>
    /// Throws JsonException if the body is not JSON at all. The missing-message, empty and no-tool
    /// cases below return a text step instead.
    /// </summary>
    internal static ReasoningStep ParseResponse(string body)
    {
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        // These are how many tokens actually went through the model this step on this
        // computer — cache hits, a shrunken prompt after a clean page read, and anything
        // CPU offload makes slower all show up here rather than merely having zero prices.
        var usage = new ModelUsage(ReadInt(root, "prompt_eval_count"), ReadInt(root, "eval_count"));

        if (!root.TryGetProperty("message", out var message))
        {
            // A body without "message" still produces a step with no commands, so the caller sees
            // text instead of an exception.
            return new ReasoningStep(null, "The local model returned nothing.", usage);
        }

        // A smaller model's tool call may arrive as arguments that are still text, and entries
        // without a function are skipped.
        if (message.TryGetProperty("tool_calls", out var calls)
            && calls.ValueKind == JsonValueKind.Array)
        {
            // Tool calls beyond RelayCommandSegment.MaximumCount are dropped, in the order the
            // model sent them. Entries that are not objects, or that lack "function", do not count
            // toward that limit.
            var commands = calls.EnumerateArray()
                .Where(call => call.ValueKind == JsonValueKind.Object && call.TryGetProperty("function", out _))
                .Select(call => ToCommand(call.GetProperty("function")))
                .Take(RelayCommandSegment.MaximumCount)
                .ToArray();
            // A tool_calls array that yields no usable entries falls through to the plain-text
            // content, as if no tools had been called.
            if (commands.Length > 0)
            {
                return ReasoningStep.FromCommands(commands, usage);
            }
        }

        // Whitespace is trimmed, so a reply of only spaces or newlines counts as empty and gets
        // the fallback message.
        var text = message.TryGetProperty("content", out var content) ? content.GetString()?.Trim() : null;
        return new ReasoningStep(null, text is { Length: > 0 } value ? value : "The local model stopped without choosing a capability.", usage);
    }

    static RelayCommand ToCommand(JsonElement function)
    {
        // A missing name is carried as null so that ToCommand throws below, instead of creating a
        // command with no capability.
        var name = function.TryGetProperty("name", out var fn) ? fn.GetString() : null;
        // Keys are compared ordinally, so "Path" and "path" stay separate arguments. If a name
        // repeats, the later value overwrites the earlier one.
        var arguments = new Dictionary<string, string>(StringComparer.Ordinal);
        if (function.TryGetProperty("arguments", out var raw))
        {
            if (raw.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in raw.EnumerateObject())
                {
                    // Non-string values keep their JSON text. 3 becomes "3", true becomes "true",
                    // and an object stays as its raw JSON, matching the all-string schema sent in
                    // tools.
                    arguments[property.Name] = property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString() ?? string.Empty
                        : property.Value.GetRawText();
                }
            }
            else if (raw.ValueKind == JsonValueKind.String && raw.GetString() is { Length: > 0 } packed)
            {
                // Some models send arguments as a JSON object encoded inside a string, such as
                // "{\"path\":\"a.txt\"}". It is parsed a second time and flattened by the same
                // rule as above.
                using var document = JsonDocument.Parse(packed);
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    arguments[property.Name] = property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString() ?? string.Empty
                        : property.Value.GetRawText();
                }
            }
        }

        // This surfaces from ParseResponse and NextStepAsync as InvalidOperationException, not as
        // ProviderNotReadyException.
        return new RelayCommand(name ?? throw new InvalidOperationException("The local model returned a tool call without a name."), arguments);
    }

    /// <summary>
    /// Absent, non-numeric, fractional or out-of-range values all read as 0.
    /// </summary>
    static int ReadInt(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.TryGetInt32(out var number) ? number : 0;

    public void Dispose()
    {
        // Only a client this instance created is disposed. A client that was passed in stays
        // usable by its owner.
        if (ownsHttpClient)
        {
            http.Dispose();
        }
    }
}
