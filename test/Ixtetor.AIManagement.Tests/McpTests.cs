/*
 * Drives the MCP server and workspace tool catalog services end to end through a Module, calling
 * app service methods by name with a JSON argument array and reading each result as JSON
 * properties. Connect registers a server and attaches it to a new workspace named w1, and the
 * catalog tests then query that workspace by name. The tests check that a connection test reports
 * either tool names or an error message, and that the catalog marks a server as unverified until
 * it is tested and again after its settings change. They also check that reading the catalog needs
 * a permission that a resource grant on the workspace can supply.
 */
using Ixtetor.Vcp.Authorization.Permissions.Resources;

namespace Ixtetor.AIManagement.Tests;

public class McpTests
{
    /// <summary>
    /// Executable of the memory MCP server under the module root; the tests expect its tool list to
    /// include read_graph.
    /// </summary>
    private static readonly string MemoryServer = Path.Combine(Module.Root, ".tools/node_modules/.bin/mcp-server-memory");

    /// <summary>
    /// Returns both ids; callers read the catalog by the fixed name w1 and use the server id for
    /// later test or update calls.
    /// </summary>
    private static async Task<(string Workspace, string Server)> Connect(Module module, string server)
    {
        var workspace = await module.CreateWorkspace("w1");
        var serverId = (await module.Call($"McpServerAppService.CreateAsync [{server}]")).Str("id");
        await module.Call($$"""WorkspaceAppService.AddMcpServerConnectionAsync ["{{workspace}}",{"mcpServerId":"{{serverId}}"}]""");
        return (workspace, serverId);
    }

    [Fact]
    public async Task TestConnectionListsTheToolsOrReportsTheFailure()
    {
        using var module = new Module();
        var memory = (await module.Call($$"""McpServerAppService.CreateAsync [{"name":"memory","transportType":"Stdio","command":"{{MemoryServer}}"}]""")).Str("id");
        var missing = (await module.Call("""McpServerAppService.CreateAsync [{"name":"missing","transportType":"Stdio","command":"no-such-command"}]""")).Str("id");

        // Both calls return normally: a server whose command cannot run yields success False with
        // a non-empty errorMessage, not an error from Call.
        var passed = await module.Call($"""McpServerAppService.TestConnectionAsync ["{memory}"]""");
        var failed = await module.Call($"""McpServerAppService.TestConnectionAsync ["{missing}"]""");

        Assert.Equal("True", passed.Str("success"));
        Assert.Contains("read_graph", passed.GetProperty("toolNames").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal("False", failed.Str("success"));
        Assert.NotEqual("", failed.Str("errorMessage"));
    }

    [Fact]
    public async Task CatalogListsTestedToolsAndShowsUntestedOrChangedServersAsUnverified()
    {
        using var module = new Module();
        var (_, server) = await Connect(module, $$"""{"name":"memory","transportType":"Stdio","command":"{{MemoryServer}}"}""");
        const string catalog = """WorkspaceMcpToolCatalogAppService.GetAsync ["w1"]""";

        // The catalog for the same workspace is read three times: before any test, after a
        // successful test, and after an update that adds arguments.
        var untested = (await module.Call(catalog)).GetProperty("servers")[0];
        await module.Call($"""McpServerAppService.TestConnectionAsync ["{server}"]""");
        var tested = (await module.Call(catalog)).GetProperty("servers")[0];
        await module.Call($$"""McpServerAppService.UpdateAsync ["{{server}}",{"name":"memory","transportType":"Stdio","command":"{{MemoryServer}}","arguments":"-x"}]""");
        var changed = (await module.Call(catalog)).GetProperty("servers")[0];

        Assert.Equal(("memory", "True", "False"), (untested.Str("serverName"), untested.Str("staleOrUnverified"), untested.Str("fromCache")));
        Assert.Equal(("False", "True"), (tested.Str("staleOrUnverified"), tested.Str("fromCache")));
        Assert.Contains("read_graph", tested.GetProperty("tools").EnumerateArray().Select(x => x.Str("name")));
        // Adding arguments after the test marks the server unverified again with no tools, so a
        // cached tool list is only shown for unchanged settings.
        Assert.Equal(("True", 0), (changed.Str("staleOrUnverified"), changed.GetProperty("tools").GetArrayLength()));
        Assert.Contains("EntityNotFoundException", await module.Error("""WorkspaceMcpToolCatalogAppService.GetAsync ["nope"]"""));
    }

    [Fact]
    public async Task CatalogNeedsAGrantAndTheWorkspacesResourceGrantIsEnough()
    {
        // The module gets only these permissions, which are enough to create and connect a server
        // but not to read the catalog.
        using var module = new Module("AIManagement.Workspaces,AIManagement.Workspaces.Create,AIManagement.Workspaces.Update,AIManagement.McpServers.Create");
        var (workspace, _) = await Connect(module, """{"name":"s","transportType":"Stdio","command":"x"}""");

        Assert.Contains("VcpAuthorizationException", await module.Error("""WorkspaceMcpToolCatalogAppService.GetAsync ["w1"]"""));
        // A Consume grant on this one workspace resource lets the catalog call pass without any
        // broader permission.
        module.Get<InMemoryResourcePermissionChecker>().Grant("Ixtetor.AIManagement.Workspaces.Workspace.Consume", "Ixtetor.AIManagement.Workspaces.Workspace", workspace);
        Assert.Equal("s", (await module.Call("""WorkspaceMcpToolCatalogAppService.GetAsync ["w1"]""")).GetProperty("servers")[0].Str("serverName"));
    }
}
