// A plain stand-in for an Ollama server, so the program's local-first reasoning runs where no
// Ollama is installed. It is not a language model: it listens on 127.0.0.1 and serves the models
// named on its command line through the same API. A chat gets a tool call for each offered tool
// whose name appears in the last user message, in the order they appear, with each parameter
// taken from "parameter=value" there; with no tool named, a reply that restates the request.
// Usage: dotnet run --project stubs/Ollama -- <port> <model>...
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.WriteLine("Usage: Relay.Stubs.Ollama <port> <model>...");
    return 1;
}

var models = args[1..];
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Serving {string.Join(", ", models)} on http://127.0.0.1:{port}");

while (true)
{
    var context = await listener.GetContextAsync();
    var (status, reply) = Answer(context.Request);
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} -> {(int)status}");
    var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
    context.Response.StatusCode = (int)status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

(HttpStatusCode, JsonNode) Answer(HttpListenerRequest request)
{
    if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/api/tags")
        return (HttpStatusCode.OK, new JsonObject { ["models"] = new JsonArray(models.Select(name => (JsonNode)new JsonObject { ["name"] = name }).ToArray()) });
    if (request.HttpMethod != "POST" || request.Url!.AbsolutePath != "/api/chat")
        return (HttpStatusCode.NotFound, new JsonObject { ["error"] = "not found" });

    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
    var body = JsonNode.Parse(reader.ReadToEnd())!;
    var model = body["model"]?.GetValue<string>() ?? "";
    if (!models.Contains(model, StringComparer.OrdinalIgnoreCase))
        return (HttpStatusCode.NotFound, new JsonObject { ["error"] = $"model '{model}' not found" });
    var messages = body["messages"]?.AsArray() ?? [];
    if (messages.Count == 0)
        return (HttpStatusCode.OK, new JsonObject { ["model"] = model, ["done"] = true, ["done_reason"] = "unload" });

    var read = string.Join(" ", messages.Select(message => message?["content"]?.GetValue<string>() ?? ""));
    var last = messages.LastOrDefault(message => message?["role"]?.GetValue<string>() == "user")?["content"]?.GetValue<string>() ?? "";
    var named = (body["tools"]?.AsArray() ?? [])
        .Select(tool => tool!["function"]!)
        .Select(function => (Function: function, At: Regex.Match(last, $@"\b{Regex.Escape(function["name"]!.GetValue<string>())}\b")))
        .Where(found => found.At.Success)
        .OrderBy(found => found.At.Index)
        .Select(found => (JsonNode)new JsonObject
        {
            ["function"] = new JsonObject
            {
                ["name"] = found.Function["name"]!.GetValue<string>(),
                ["arguments"] = new JsonObject(((found.Function["parameters"]?["properties"] as JsonObject) ?? [])
                    .Select(parameter => KeyValuePair.Create(parameter.Key, (JsonNode?)Regex.Match(last, $@"\b{Regex.Escape(parameter.Key)}=([^\s,)]+)").Groups[1].Value)))
            }
        })
        .ToArray();
    var firstLine = last.Split('\n')[0].Trim();
    var text = named.Length > 0 ? "" : "You asked: " + (firstLine.StartsWith("Request:") ? firstLine["Request:".Length..].Trim() : firstLine);
    var written = named.Length == 0 ? text : string.Join(" ", named.Select(call => call["function"]!["name"] + " "
        + string.Join(" ", call["function"]!["arguments"]!.AsObject().Select(argument => argument.Value!.GetValue<string>()))));

    var message = new JsonObject { ["role"] = "assistant", ["content"] = text };
    if (named.Length > 0) message["tool_calls"] = new JsonArray(named);
    return (HttpStatusCode.OK, new JsonObject
    {
        ["model"] = model,
        ["message"] = message,
        ["done"] = true,
        ["prompt_eval_count"] = Words(read),
        ["eval_count"] = Words(written)
    });
}

static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
