/*
 * Exercises the workspace service through a Module: creation with vector store setup, lookup by id
 * and name, filtered and paged listing, updates, deletion, duplication, provider lists saved
 * through the integration service, and MCP server connections. Each test sets up workspaces with
 * CreateWorkspace, then checks either returned JSON values or the error text from Error. System
 * workspaces and provider lists come only from SaveWorkspacesAsync calls, which are keyed by
 * application name. xUnit builds a new class instance for each test, so every test starts from an
 * empty Module.
 */
using Ixtetor.AIManagement.VectorStores;

namespace Ixtetor.AIManagement.Tests;

public class WorkspaceTests
{
    /// <summary>
    /// A new instance per test, so names such as w1 can be reused across tests without clashing.
    /// </summary>
    private readonly Module _module = new();

    [Fact]
    public async Task CreateInitializesTheStoreAndGetFindsTheWorkspace()
    {
        // The settings are passed with surrounding spaces; the InMemory factory then holds a
        // collection named docs, and GetAsync returns the settings trimmed.
        var id = await _module.CreateWorkspace("w1", ""","vectorStoreProvider":"InMemory","vectorStoreSettings":" {\"collectionName\":\"docs\"} " """);

        Assert.True(((InMemoryVectorStoreFactory)_module.Get<IVectorStoreFactory>()).Collections.ContainsKey("docs"));
        var workspace = await _module.Call($"""WorkspaceAppService.GetAsync ["{id}"]""");
        Assert.Equal("""{"collectionName":"docs"}""", workspace.Str("vectorStoreSettings"));
        Assert.Equal(id, (await _module.Call("""WorkspaceAppService.GetByNameAsync ["w1"]""")).Str("id"));
    }

    [Fact]
    public async Task CreateRefusesAStoreWithoutSettingsAndANameInUse()
    {
        await _module.CreateWorkspace("w1");

        // Settings made only of whitespace count as missing when a vector store provider is named.
        Assert.Contains("UserFriendlyException: The VectorStoreSettings field is required.",
            await _module.Error("""WorkspaceAppService.CreateAsync [{"name":"w2","vectorStoreProvider":"InMemory","vectorStoreSettings":"  "}]"""));
        // This call gives only the name w1, already taken above, so the duplicate-name check is
        // what fails.
        Assert.Contains("AIManagement:WorkspaceNameAlreadyExists", await _module.Error("""WorkspaceAppService.CreateAsync [{"name":"w1"}]"""));
        Assert.Contains("EntityNotFoundException", await _module.Error("""WorkspaceAppService.GetByNameAsync ["w2"]"""));
    }

    [Fact]
    public async Task GetListFiltersSortsAndPages()
    {
        await _module.CreateWorkspace("alpha");
        await _module.CreateWorkspace("beta", ""","description":"like Alpha" """);
        await _module.CreateWorkspace("gamma");

        // ALPHA matches alpha by name and beta by its description, ignoring case, giving
        // totalCount 2; sorting by name descending with one item per page leaves only beta.
        var page = await _module.Call("""WorkspaceAppService.GetListAsync [{"filter":"ALPHA","sorting":"Name DESC","maxResultCount":1}]""");

        Assert.Equal("2", page.Str("totalCount"));
        Assert.Equal("beta", Assert.Single(page.GetProperty("items").EnumerateArray()).Str("name"));
    }

    [Fact]
    public async Task UpdateKeepsTheStoredApiKeyWhenBlankAndRefusesAnotherWorkspacesName()
    {
        var id = await _module.CreateWorkspace("w1", ""","apiKey":"secret","embedderApiKey":"e" """);
        await _module.CreateWorkspace("w2");

        // The blank apiKey keeps the stored value, while the embedderApiKey set at creation comes
        // back empty because this update leaves it out.
        var updated = await _module.Call($$"""WorkspaceAppService.UpdateAsync ["{{id}}",{"name":"w3","provider":"OpenAI","modelName":"gpt-2","apiKey":""}]""");

        Assert.Equal(("w3", "gpt-2", "secret", ""), (updated.Str("name"), updated.Str("modelName"), updated.Str("apiKey"), updated.Str("embedderApiKey")));
        // Taking a name held by another workspace fails, whereas the rename from w1 to w3 above
        // did not clash.
        Assert.Contains("AIManagement:WorkspaceNameAlreadyExists",
            await _module.Error($$"""WorkspaceAppService.UpdateAsync ["{{id}}",{"name":"w2","provider":"OpenAI","modelName":"gpt"}]"""));
    }

    [Fact]
    public async Task DeleteRemovesAWorkspaceButRefusesASystemOne()
    {
        var id = await _module.CreateWorkspace("w1");
        // Creates sys as a system workspace of application App, which DeleteAsync below refuses to
        // remove.
        await _module.Call("""WorkspaceIntegrationService.SaveWorkspacesAsync [{"applicationName":"App","supportedProviders":["OpenAI"],"workspaces":[{"name":"sys"}]}]""");
        var systemId = (await _module.Call("""WorkspaceAppService.GetByNameAsync ["sys"]""")).Str("id");

        await _module.Call($"""WorkspaceAppService.DeleteAsync ["{id}"]""");

        Assert.Contains("EntityNotFoundException", await _module.Error($"""WorkspaceAppService.GetAsync ["{id}"]"""));
        Assert.Contains("AIManagement:CannotDeleteSystemWorkspace", await _module.Error($"""WorkspaceAppService.DeleteAsync ["{systemId}"]"""));
    }

    [Fact]
    public async Task DuplicateCopiesTheSettingsUnderTheNewName()
    {
        var id = await _module.CreateWorkspace("w1", ""","apiKey":"k","temperature":0.3,"vectorStoreProvider":"InMemory","vectorStoreSettings":"{\"collectionName\":\"c\"}" """);

        var copy = await _module.Call($$"""WorkspaceAppService.DuplicateAsync ["{{id}}",{"name":"w2"}]""");

        Assert.NotEqual(id, copy.Str("id"));
        Assert.Equal(("w2", "k", "0.3", "InMemory"), (copy.Str("name"), copy.Str("apiKey"), copy.Str("temperature"), copy.Str("vectorStoreProvider")));
    }

    [Fact]
    public async Task SavedProviderListsAreReplacedAndListedByApplication()
    {
        // The {0} marker is filled with Replace, not string.Format, so the literal JSON braces in
        // the template stay as they are.
        const string save = """WorkspaceIntegrationService.SaveWorkspacesAsync [{"applicationName":"Example","supportedProviders":["{0}"],"workspaces":[{"name":"sys"}],"supportedEmbedderProviders":["E"],"supportedVectorStoreProviders":["InMemory"]}]""";
        await _module.Call(save.Replace("{0}", "Old"));
        // Saving Example a second time replaces Old with OpenAI; the third call saves a separate
        // application, Other, with its own provider.
        await _module.Call(save.Replace("{0}", "OpenAI"));
        await _module.Call(save.Replace("Example", "Other").Replace("{0}", "Other"));

        // With an empty argument object OpenAI comes first; an application name limits the list to
        // that application, and an unknown name yields totalCount 0.
        Assert.Equal("OpenAI", (await _module.Call("""WorkspaceAppService.GetProvidersAsync [{}]""")).GetProperty("items")[0].Str("provider"));
        Assert.Equal("Other", (await _module.Call("""WorkspaceAppService.GetProvidersAsync ["Other"]""")).GetProperty("items")[0].Str("displayName"));
        Assert.Equal("E", (await _module.Call("WorkspaceAppService.GetEmbedderProvidersAsync")).GetProperty("items")[0].Str("provider"));
        Assert.Equal("InMemory", (await _module.Call("""WorkspaceAppService.GetVectorStoreProvidersAsync ["Example"]""")).GetProperty("items")[0].Str("provider"));
        Assert.Equal("0", (await _module.Call("""WorkspaceAppService.GetProvidersAsync ["Unknown"]""")).Str("totalCount"));
        var system = (await _module.Call("""WorkspaceAppService.GetListAsync [{}]""")).GetProperty("items")[0];
        Assert.Equal(("sys", "True", "Example"), (system.Str("name"), system.Str("isSystem"), system.Str("applicationName")));
    }

    [Fact]
    public async Task McpServerConnectionsAreAddedUpdatedListedAndRemoved()
    {
        var id = await _module.CreateWorkspace("w1");
        var serverId = (await _module.Call("""McpServerAppService.CreateAsync [{"name":"m1","transportType":"Stdio","command":"x"}]""")).Str("id");
        // One argument array serves the add, update and failing calls; replacing false with true
        // turns it into an enable request.
        var connection = $$"""["{{id}}",{"mcpServerId":"{{serverId}}","isEnabled":false}]""";

        Assert.Equal("False", (await _module.Call("WorkspaceAppService.AddMcpServerConnectionAsync " + connection)).Str("isEnabled"));
        // Adding the same server to the same workspace a second time is refused.
        Assert.Contains("AIManagement:McpServerAlreadyConnectedToWorkspace", await _module.Error("WorkspaceAppService.AddMcpServerConnectionAsync " + connection));
        await _module.Call("WorkspaceAppService.UpdateMcpServerConnectionAsync " + connection.Replace("false", "true"));
        var listed = Assert.Single((await _module.Call($"""WorkspaceAppService.GetMcpServerConnectionsAsync ["{id}"]""")).EnumerateArray());
        Assert.Equal(("True", "m1"), (listed.Str("isEnabled"), listed.GetProperty("mcpServer").Str("name")));

        await _module.Call($"""WorkspaceAppService.RemoveMcpServerConnectionAsync ["{id}","{serverId}"]""");

        Assert.Empty((await _module.Call($"""WorkspaceAppService.GetMcpServerConnectionsAsync ["{id}"]""")).EnumerateArray());
        // Once the connection is removed, both remove and update report that the server is not
        // connected.
        Assert.Contains("AIManagement:McpServerNotConnectedToWorkspace", await _module.Error($"""WorkspaceAppService.RemoveMcpServerConnectionAsync ["{id}","{serverId}"]"""));
        Assert.Contains("AIManagement:McpServerNotConnectedToWorkspace", await _module.Error("WorkspaceAppService.UpdateMcpServerConnectionAsync " + connection));
    }
}
