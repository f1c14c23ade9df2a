// Stands in for an OpenAI-compatible model server, which can't be had here. It speaks the OpenAI
// HTTP API on the address given with --urls and computes every answer from the request: the reply
// echoes the last user message and the tool result that follows it; when tools are offered and no
// tool result follows the last user message, it calls the first tool with {"query": <that message>};
// token counts are word counts; an embedding is a normalized, hashed bag of the input's words.
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateSlimBuilder(args).Build();

app.MapPost("/v1/chat/completions", async (HttpContext http) =>
{
    var request = (await JsonNode.ParseAsync(http.Request.Body))!;
    // A body without a messages array throws here, unlike the OpenAI API, which answers with an
    // error response that names the problem.
    var messages = request["messages"]!.AsArray();
    var model = (string?)request["model"] ?? "stand-in";
    var lastUser = messages.Select((m, i) => (m, i)).LastOrDefault(x => (string?)x.m!["role"] == "user");
    var userText = lastUser.m == null ? string.Empty : TextOf(lastUser.m);
    var toolResult = messages.Skip(lastUser.i + 1).LastOrDefault(m => (string?)m!["role"] == "tool");
    var firstTool = (string?)request["tools"]?.AsArray().FirstOrDefault()?["function"]?["name"];

    JsonObject? toolCall = null;
    var reply = string.Empty;
    if (firstTool != null && toolResult == null)
    {
        toolCall = new JsonObject
        {
            ["id"] = "call_" + Guid.NewGuid().ToString("N"),
            ["type"] = "function",
            ["function"] = new JsonObject { ["name"] = firstTool, ["arguments"] = new JsonObject { ["query"] = userText }.ToJsonString() }
        };
    }
    else
    {
        reply = toolResult == null ? $"You said: {userText}" : $"You said: {userText}\nFrom the tool: {TextOf(toolResult)}";
    }

    var promptTokens = messages.Sum(m => Words(TextOf(m!)).Length);
    var completionTokens = Words(toolCall == null ? reply : userText).Length;
    var usage = new JsonObject { ["prompt_tokens"] = promptTokens, ["completion_tokens"] = completionTokens, ["total_tokens"] = promptTokens + completionTokens };
    var finishReason = toolCall == null ? "stop" : "tool_calls";
    var id = "chatcmpl-" + Guid.NewGuid().ToString("N");
    var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    if ((bool?)request["stream"] != true)
    {
        var message = new JsonObject { ["role"] = "assistant", ["content"] = toolCall == null ? reply : null };
        if (toolCall != null)
        {
            message["tool_calls"] = new JsonArray(toolCall);
        }
        return Results.Text(new JsonObject
        {
            ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finishReason }),
            ["usage"] = usage
        }.ToJsonString(), "application/json");
    }

    http.Response.ContentType = "text/event-stream";
    async Task SendAsync(JsonObject? delta, string? finish, JsonObject? chunkUsage = null)
    {
        var chunk = new JsonObject
        {
            ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model,
            ["choices"] = delta == null ? new JsonArray() : new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish })
        };
        if (chunkUsage != null)
        {
            chunk["usage"] = chunkUsage;
        }
        await http.Response.WriteAsync($"data: {chunk.ToJsonString()}\n\n");
        await http.Response.Body.FlushAsync();
    }

    if (toolCall != null)
    {
        toolCall["index"] = 0;
        // The whole tool call, arguments included, goes out in one chunk, while the OpenAI API may
        // spread the arguments string over several chunks.
        await SendAsync(new JsonObject { ["role"] = "assistant", ["tool_calls"] = new JsonArray(toolCall) }, null);
    }
    else
    {
        await SendAsync(new JsonObject { ["role"] = "assistant", ["content"] = string.Empty }, null);
        foreach (var piece in reply.Split(' ').Select((w, i) => i == 0 ? w : " " + w))
        {
            await SendAsync(new JsonObject { ["content"] = piece }, null);
        }
    }
    await SendAsync(new JsonObject(), finishReason);
    if ((bool?)request["stream_options"]?["include_usage"] == true)
    {
        await SendAsync(null, null, usage);
    }
    await http.Response.WriteAsync("data: [DONE]\n\n");
    return Results.Empty;
});

app.MapPost("/v1/embeddings", async (HttpContext http) =>
{
    var request = (await JsonNode.ParseAsync(http.Request.Body))!;
    var inputs = request["input"] is JsonArray array ? array.Select(x => (string?)x ?? string.Empty).ToList() : [(string?)request["input"] ?? string.Empty];
    var base64 = (string?)request["encoding_format"] == "base64";
    var data = new JsonArray();
    for (var i = 0; i < inputs.Count; i++)
    {
        var vector = Embed(inputs[i]);
        JsonNode embedding = base64
            ? Convert.ToBase64String(vector.SelectMany(BitConverter.GetBytes).ToArray())
            : new JsonArray(vector.Select(v => (JsonNode)v).ToArray());
        data.Add(new JsonObject { ["object"] = "embedding", ["index"] = i, ["embedding"] = embedding });
    }
    var tokens = inputs.Sum(x => Words(x).Length);
    return Results.Text(new JsonObject
    {
        ["object"] = "list", ["data"] = data, ["model"] = (string?)request["model"],
        ["usage"] = new JsonObject { ["prompt_tokens"] = tokens, ["total_tokens"] = tokens }
    }.ToJsonString(), "application/json");
});

app.Run();

// A message's content is a string or a list of text parts.
static string TextOf(JsonNode message) => message["content"] switch
{
    JsonValue value when value.GetValueKind() == JsonValueKind.String => (string)value!,
    JsonArray parts => string.Concat(parts.Select(p => (string?)p?["text"])),
    _ => string.Empty
};

static string[] Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

// Each word, lower-cased and stripped of punctuation, adds one to a slot chosen by its FNV-1a hash.
static float[] Embed(string text)
{
    var vector = new float[256];
    foreach (var word in Words(text.ToLowerInvariant()).Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray())).Where(w => w.Length > 0))
    {
        var hash = 2166136261u;
        foreach (var c in word)
        {
            hash = (hash ^ c) * 16777619u;
        }
        vector[hash % 256] += 1;
    }
    var length = MathF.Sqrt(vector.Sum(v => v * v));
    return length == 0 ? vector : vector.Select(v => v / length).ToArray();
}
