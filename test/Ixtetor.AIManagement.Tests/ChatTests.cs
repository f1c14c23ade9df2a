using System.Text.Json;

namespace Ixtetor.AIManagement.Tests;

public class ChatTests(ModelServer server) : IClassFixture<ModelServer>
{
    private readonly Module _module = new();

    private Task<string> CreateWorkspace(string name = "w1", string extra = "")
        => _module.CreateWorkspace(name, $$""","apiBaseUrl":"{{server.Url}}","embedderProvider":"OpenAI","embedderModelName":"emb","embedderApiBaseUrl":"{{server.Url}}"{{extra}}""");

    [Fact]
    public async Task ChatCompletionsReturnsTheServersTextMessagesAndUsage()
    {
        await CreateWorkspace();

        var response = await _module.Call("""AIChatCompletionIntegrationService.ChatCompletionsAsync ["w1",{"messages":[{"role":"user","content":"hello there"}]}]""");

        Assert.Equal("You said: hello there", response.Str("text"));
        Assert.Equal("assistant", Assert.Single(response.GetProperty("messages").EnumerateArray()).Str("role"));
        // Worked numbers: the prompt "hello there" is 2 words, the echoed reply "You said: hello
        // there" is 4 words, so the total is 6.
        Assert.Equal(("2", "4", "6"), (response.GetProperty("usage").Str("inputTokenCount"), response.GetProperty("usage").Str("outputTokenCount"), response.GetProperty("usage").Str("totalTokenCount")));
        // Str turns a JSON false into "False" and a null into "", so this expects no retrieved
        // context and ragSources as null or empty.
        Assert.Equal(("False", ""), (response.Str("hasRagContext"), response.Str("ragSources")));
    }

    [Fact]
    public async Task StreamChatCompletionsYieldsTheUpdatesInOrderWithUsageLast()
    {
        await CreateWorkspace();

        var updates = (await _module.Lines("""AIChatCompletionIntegrationService.StreamChatCompletionsAsync ["w1",{"messages":[{"role":"user","content":"hello there"}]}]"""))
            .Select(x => JsonDocument.Parse(x).RootElement).ToList();

        Assert.Equal("You said: hello there", string.Concat(updates.Select(x => x.Str("text"))));
        Assert.Equal("6", updates[^1].GetProperty("usage").Str("totalTokenCount"));
        Assert.All(updates[..^1], x => Assert.Equal(JsonValueKind.Null, x.GetProperty("usage").ValueKind));
    }

    [Fact]
    public async Task GenerateEmbeddingsGivesOneVectorPerInputInOrderAndTheUsage()
    {
        await CreateWorkspace();

        var response = await _module.Call("""AIEmbeddingIntegrationService.GenerateEmbeddingsAsync ["w1",{"inputs":["red apple","green apple","blue sky"]}]""");
        var data = response.GetProperty("data").EnumerateArray().ToList();

        Assert.Equal(["0", "1", "2"], data.Select(x => x.Str("index")));
        var vectors = data.Select(x => x.GetProperty("embedding").EnumerateArray().Select(v => v.GetSingle()).ToArray()).ToList();
        var similarity = (int a, int b) => vectors[a].Zip(vectors[b]).Sum(p => p.First * p.Second);
        // "red apple" and "green apple" share the word apple and so a hashed slot, which gives a
        // dot product of about 0.5 for the normalized vectors. "red apple" and "blue sky" share no
        // word, so their product is near 0 unless two different words fall into the same slot.
        Assert.True(similarity(0, 1) > similarity(0, 2));
        // Three inputs of two words each give 6 prompt tokens, and the total equals it because
        // embeddings have no completion.
        Assert.Equal(("6", "6"), (response.GetProperty("usage").Str("promptTokens"), response.GetProperty("usage").Str("totalTokens")));
    }

    [Fact]
    public async Task AnUnknownWorkspaceIsNotFoundAndAnInactiveOneIsRefused()
    {
        // Workspace "nope" is never created, so it must be reported as missing, while "off" exists
        // but is inactive.
        await CreateWorkspace("off", ""","isActive":false""");

        Assert.Contains("EntityNotFoundException", await _module.Error("""AIChatCompletionIntegrationService.ChatCompletionsAsync ["nope",{"messages":[]}]"""));
        Assert.Contains("EntityNotFoundException", await _module.Error("""AIEmbeddingIntegrationService.GenerateEmbeddingsAsync ["nope",{"inputs":["a"]}]"""));
        Assert.Contains("AIManagement:WorkspaceNotActive", await _module.Error("""AIChatCompletionIntegrationService.ChatCompletionsAsync ["off",{"messages":[]}]"""));
    }
}
