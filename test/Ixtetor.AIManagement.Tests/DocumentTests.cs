using System.Text.Json;
using Ixtetor.AIManagement.VectorStores;
using Ixtetor.AIManagement.WorkspaceDataSources;
using Ixtetor.Vcp.BlobStoring;

namespace Ixtetor.AIManagement.Tests;

public class DocumentTests(ModelServer server) : IClassFixture<ModelServer>, IDisposable
{
    private readonly Module _module = new();
    /// <summary>
    /// A fresh temporary folder per test instance holds the files to upload. Dispose deletes it
    /// recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The cast and the "c1" key depend on the vectorStoreProvider InMemory and collectionName c1
    /// in ModelServer.Settings. A workspace with other settings would not fill this collection.
    /// </summary>
    private List<VectorStoreChunk> Chunks => ((InMemoryVectorStoreFactory)_module.Get<IVectorStoreFactory>()).Collections["c1"];

    private async Task<JsonElement> Upload(string workspaceId, string fileName, string text)
    {
        await File.WriteAllTextAsync(Path.Combine(_folder, fileName), text);
        // The file is written first because UploadAsync takes a path on disk as its second
        // argument. The result is the created document row as JSON.
        return await _module.Call($"""WorkspaceDataSourceAppService.UploadAsync ["{workspaceId}","{Path.Combine(_folder, fileName)}"]""");
    }

    private async Task<(string Workspace, string Pets, string Geo)> Setup()
    {
        var workspace = await _module.CreateWorkspace("w1", server.Settings());
        // pets.txt holds two paragraphs and geo.md one line. Only the ids are kept, for later Get,
        // Delete and ReIndex calls.
        return (workspace, (await Upload(workspace, "pets.txt", "Cats purr when they are happy.\n\nDogs bark.")).Str("id"),
            (await Upload(workspace, "geo.md", "Paris is the capital of France.")).Str("id"));
    }

    [Fact]
    public async Task UploadedFilesAreIndexedAndListed()
    {
        var (workspace, pets, _) = await Setup();

        var document = await _module.Call($"""WorkspaceDataSourceAppService.GetAsync ["{pets}"]""");
        // isProcessed is already True and lastError empty when the upload returns, so this expects
        // indexing to have finished within the upload call.
        Assert.Equal(("pets.txt", "text/plain", "True", ""), (document.Str("fileName"), document.Str("contentType"), document.Str("isProcessed"), document.Str("lastError")));
        Assert.Equal(["geo.md", "pets.txt"], Chunks.Select(x => x.FileName).Order());
        var all = await _module.Call("""WorkspaceDataSourceAppService.GetListAsync [{"sorting":"FileName DESC","maxResultCount":1}]""");
        // totalCount counts both documents, while maxResultCount 1 returns one item. Sorting by
        // FileName DESC puts pets.txt first.
        Assert.Equal(("2", 1, "pets.txt"), (all.Str("totalCount"), all.GetProperty("items").GetArrayLength(), all.GetProperty("items")[0].Str("fileName")));
        // The filter "GEO" in upper case still matches geo.md, so this expects the filter to
        // ignore case.
        Assert.Equal("1", (await _module.Call("""WorkspaceDataSourceAppService.GetListAsync [{"filter":"GEO"}]""")).Str("totalCount"));
        var page = await _module.Call($$"""WorkspaceDataSourceAppService.GetListByWorkspaceIdAsync ["{{workspace}}",{"filter":".MD","sorting":"FileName","maxResultCount":5}]""");
        Assert.Equal(("1", "geo.md"), (page.Str("totalCount"), page.GetProperty("items")[0].Str("fileName")));
        // This checks that the update input can also set isProcessed back to false.
        var updated = await _module.Call($$"""WorkspaceDataSourceAppService.UpdateAsync ["{{pets}}",{"description":"animals","isProcessed":false}]""");
        Assert.Equal(("animals", "False"), (updated.Str("description"), updated.Str("isProcessed")));
    }

    [Fact]
    public async Task UploadRefusesAnExeFileAndAnUnknownWorkspace()
    {
        var workspace = await _module.CreateWorkspace("w1", server.Settings());

        // Both files exist, so each refusal comes from the check under test and not from a missing
        // file: the extension for a.exe, and the random workspace id for a.txt.
        await File.WriteAllTextAsync(Path.Combine(_folder, "a.exe"), "MZ");
        await File.WriteAllTextAsync(Path.Combine(_folder, "a.txt"), "text");

        Assert.Contains("AIManagement:FileExtensionNotAllowed", await _module.Error($"""WorkspaceDataSourceAppService.UploadAsync ["{workspace}","{Path.Combine(_folder, "a.exe")}"]"""));
        Assert.Contains("EntityNotFoundException", await _module.Error($"""WorkspaceDataSourceAppService.UploadAsync ["{Guid.NewGuid()}","{Path.Combine(_folder, "a.txt")}"]"""));
    }

    [Fact]
    public async Task DownloadReturnsTheUploadedBytes()
    {
        var (_, pets, _) = await Setup();

        var content = await _module.Get<IWorkspaceDataSourceAppService>().DownloadAsync(Guid.Parse(pets));

        // ReadBytes(1000) reads up to 1000 bytes; the 42-byte file fits whole, so the arrays must
        // match exactly.
        Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(_folder, "pets.txt")), new BinaryReader(content.GetStream()).ReadBytes(1000));
    }

    [Fact]
    public async Task DeleteRemovesTheRowTheBlobAndTheChunks()
    {
        var (_, pets, _) = await Setup();

        await _module.Call($"""WorkspaceDataSourceAppService.DeleteAsync ["{pets}"]""");

        Assert.Contains("EntityNotFoundException", await _module.Error($"""WorkspaceDataSourceAppService.GetAsync ["{pets}"]"""));
        // A second delete of the blob returns false only if the blob is already gone. The blob
        // name is the document id in "N" format, 32 hex digits without hyphens.
        Assert.False(await _module.Get<IBlobContainer<WorkspaceDataSourceBlobContainer>>().DeleteAsync(Guid.Parse(pets).ToString("N")));
        Assert.Equal(["geo.md"], Chunks.Select(x => x.FileName));
    }

    [Fact]
    public async Task ReIndexPutsOneOrAllDocumentsThroughTheJobAgain()
    {
        var (workspace, pets, geo) = await Setup();
        // Emptying the store first means every chunk seen afterwards comes from the re-index
        // calls.
        Chunks.Clear();

        await _module.Call($"""WorkspaceDataSourceAppService.ReIndexAsync ["{pets}"]""");
        Assert.Equal(["pets.txt"], Chunks.Select(x => x.FileName));

        await _module.Call($"""WorkspaceDataSourceAppService.ReIndexAllAsync ["{workspace}"]""");
        Assert.Equal(["geo.md", "pets.txt"], Chunks.Select(x => x.FileName).Order());
        Assert.Equal("True", (await _module.Call($"""WorkspaceDataSourceAppService.GetAsync ["{geo}"]""")).Str("isProcessed"));
    }

    [Fact]
    public async Task ChatReportsTheMatchingDocumentsSources()
    {
        var (_, pets, _) = await Setup();
        // Replace fills the placeholders, since string.Format would read the JSON braces as format
        // items and throw a FormatException.
        const string chat = """AIChatCompletionIntegrationService.{0} ["w1",{"messages":[{"role":"user","content":"why do cats purr"}],"ragSourceDetailLevel":"{1}"}]""";

        var detailed = await _module.Call(chat.Replace("{0}", "ChatCompletionsAsync").Replace("{1}", "Detailed"));
        var grouped = await _module.Call(chat.Replace("{0}", "ChatCompletionsAsync").Replace("{1}", "Grouped"));
        var streamed = await _module.Lines(chat.Replace("{0}", "StreamChatCompletionsAsync").Replace("{1}", "Detailed"));

        // ragChunkCount 1 and the preview below, which is the whole pets file, show that the file
        // was stored as a single chunk.
        Assert.Equal(("True", "1"), (detailed.Str("hasRagContext"), detailed.Str("ragChunkCount")));
        Assert.Contains("Cats purr", detailed.Str("text"));
        var source = detailed.GetProperty("ragSources")[0];
        Assert.Equal(("pets.txt", pets, "Cats purr when they are happy.\n\nDogs bark."), (source.Str("fileName"), source.Str("dataSourceId"), source.Str("contentPreview")));
        Assert.Equal(("pets.txt", "1"), (grouped.GetProperty("ragSources")[0].Str("fileName"), grouped.GetProperty("ragSources")[0].Str("hitCount")));
        // Sources are expected on the last streamed line only.
        Assert.Equal("pets.txt", JsonDocument.Parse(streamed[^1]).RootElement.GetProperty("ragSources")[0].Str("fileName"));
    }

    [Fact]
    public async Task ChangingTheEmbedderDeletesTheOldEmbeddingsAndReindexes()
    {
        var workspace = await _module.CreateWorkspace("w1", server.Settings().Replace(server.Url + "\",\"vector", "http://127.0.0.1:9/v1\",\"vector"));
        var pets = await Upload(workspace, "pets.txt", "Cats purr.");
        // Indexing fails because no embedding can be made, so the upload returns unprocessed with
        // an error recorded.
        Assert.Equal("False", pets.Str("isProcessed"));
        Assert.NotEqual("", pets.Str("lastError"));
        // A stale chunk for the same workspace checks that the embedder change deletes old
        // embeddings, not only the file's own chunks.
        Chunks.Add(new VectorStoreChunk { WorkspaceId = Guid.Parse(workspace), FileName = "stale" });

        // The update sends the normal settings with the embedder model changed from emb to emb-2,
        // which also restores the working embedder URL.
        await _module.Call($$"""WorkspaceAppService.UpdateAsync ["{{workspace}}",{"name":"w1","provider":"OpenAI","modelName":"gpt"{{server.Settings().Replace("\"emb\"", "\"emb-2\"")}}}]""");

        // Only the re-indexed pets.txt chunk remains, so the stale chunk was deleted and the
        // failed document was indexed again.
        Assert.Equal(["pets.txt"], Chunks.Select(x => x.FileName));
        Assert.Equal("True", (await _module.Call($"""WorkspaceDataSourceAppService.GetAsync ["{pets.Str("id")}"]""")).Str("isProcessed"));
    }

    public void Dispose()
    {
        _module.Dispose();
        Directory.Delete(_folder, true);
    }
}
