/*
 * Exercises the MCP server CRUD service through Module command lines. The tests create servers
 * with each transport and authentication type, filter, sort and page the list, update with
 * transport and auth switches, delete, and map a detail DTO back to an update input with the
 * registered object mapper. xUnit builds a new class per test, so each test starts on an empty
 * Module of its own.
 */
using Ixtetor.AIManagement.McpServers;
using Ixtetor.Vcp.ObjectMapping;

namespace Ixtetor.AIManagement.Tests;

public class McpServerTests
{
    private readonly Module _module = new();

    /// <summary>
    /// server is a raw JSON object placed as the only element of the argument array.
    /// </summary>
    private async Task<string> Create(string server) => (await _module.Call($"McpServerAppService.CreateAsync [{server}]")).Str("id");

    [Fact]
    public async Task CreateKeepsEachTransportAndAuthType()
    {
        var stdio = await Create("""{"name":"s","transportType":"Stdio","command":"run","arguments":"-v x","authType":"ApiKey","apiKey":"k"}""");
        await Create("""{"name":"sse","transportType":"Sse","endpoint":"http://localhost/sse","headers":"{\"A\":\"1\"}","authType":"Bearer","apiKey":"t"}""");
        await Create("""{"name":"http","transportType":"StreamableHttp","endpoint":"http://localhost/mcp","authType":"Custom","customAuthHeaderName":"X-K","customAuthHeaderValue":"v"}""");

        var server = await _module.Call($"""McpServerAppService.GetAsync ["{stdio}"]""");
        Assert.Equal(("run", "-v x", "ApiKey", "k"), (server.Str("command"), server.Str("arguments"), server.Str("authType"), server.Str("apiKey")));
        var sse = await _module.Call("""McpServerAppService.GetByNameAsync ["sse"]""");
        Assert.Equal(("Sse", "http://localhost/sse", "Bearer", "t"), (sse.Str("transportType"), sse.Str("endpoint"), sse.Str("authType"), sse.Str("apiKey")));
        var http = await _module.Call("""McpServerAppService.GetByNameAsync ["http"]""");
        Assert.Equal(("Custom", "X-K", "v"), (http.Str("authType"), http.Str("customAuthHeaderName"), http.Str("customAuthHeaderValue")));
        // A second server named "s" is refused whatever its other fields.
        Assert.Contains("AIManagement:McpServerNameAlreadyExists", await _module.Error("""McpServerAppService.CreateAsync [{"name":"s"}]"""));
    }

    [Fact]
    public async Task GetListFiltersByTextActiveAndTransportAndSorts()
    {
        // Four servers: three named "-tools", one of them inactive, and "other". Two of the
        // "-tools" servers use Sse, as does "other".
        await Create("""{"name":"b-tools","transportType":"Stdio"}""");
        await Create("""{"name":"a-tools","transportType":"Sse","description":"web"}""");
        await Create("""{"name":"c-tools","transportType":"Sse","isActive":false}""");
        await Create("""{"name":"other","transportType":"Sse"}""");

        var names = async (string input) => (await _module.Call($"McpServerAppService.GetListAsync [{input}]"))
            .GetProperty("items").EnumerateArray().Select(x => x.Str("name")).ToArray();

        // "TOOLS" matches all three "-tools" names regardless of case, including the inactive one,
        // since no isActive filter is set.
        Assert.Equal(["a-tools", "b-tools", "c-tools"], await names("""{"filter":"TOOLS","sorting":"Name"}"""));
        Assert.Equal(["a-tools", "other"], await names("""{"isActive":true,"transportType":"Sse","sorting":"Name"}"""));
        // Without sorting, the one item expected on a page of 1 is "other", the last one created.
        Assert.Equal(["other"], await names("""{"maxResultCount":1}"""));
        // totalCount counts all three matches even though the page holds one.
        Assert.Equal("3", (await _module.Call("""McpServerAppService.GetListAsync [{"filter":"tools","maxResultCount":1}]""")).Str("totalCount"));
    }

    [Fact]
    public async Task UpdateSwitchesTransportAndKeepsAuthWhenTheSecretIsBlank()
    {
        var id = await Create("""{"name":"s","transportType":"Stdio","command":"run","authType":"Bearer","apiKey":"t"}""");

        // The switch to StreamableHttp goes with an apiKey of one space, a blank secret.
        var server = await _module.Call($$"""McpServerAppService.UpdateAsync ["{{id}}",{"name":"s2","transportType":"StreamableHttp","endpoint":"http://localhost/mcp","authType":"Bearer","apiKey":" "}]""");

        // Moving to StreamableHttp clears the Stdio command, read as "", and stores the new
        // endpoint.
        Assert.Equal(("s2", "StreamableHttp", "", "http://localhost/mcp"), (server.Str("name"), server.Str("transportType"), server.Str("command"), server.Str("endpoint")));
        // The blank apiKey leaves the stored "t" in place, since authType stays Bearer.
        Assert.Equal(("Bearer", "t"), (server.Str("authType"), server.Str("apiKey")));
        var cleared = await _module.Call($$"""McpServerAppService.UpdateAsync ["{{id}}",{"name":"s2","transportType":"Stdio","command":"go","authType":"None"}]""");
        // authType None clears the stored key, and the move back to Stdio clears the endpoint.
        Assert.Equal(("None", "", "go", ""), (cleared.Str("authType"), cleared.Str("apiKey"), cleared.Str("command"), cleared.Str("endpoint")));
    }

    [Fact]
    public async Task DeleteRemovesTheServer()
    {
        var id = await Create("""{"name":"s","transportType":"Stdio"}""");

        await _module.Call($"""McpServerAppService.DeleteAsync ["{id}"]""");

        Assert.Contains("EntityNotFoundException", await _module.Error($"""McpServerAppService.GetAsync ["{id}"]"""));
    }

    [Fact]
    public async Task ObjectMapperMapsADetailBackToAnUpdateInput()
    {
        var id = await Create("""{"name":"s","displayName":"S","transportType":"Sse","endpoint":"http://e","headers":"{}","authType":"Custom","customAuthHeaderName":"H","customAuthHeaderValue":"V"}""");
        // The module's own JsonOptions are used so enums printed by name, such as "Sse", read back
        // as the same values.
        var detail = System.Text.Json.JsonSerializer.Deserialize<McpServerDetailDto>(
            (await _module.Call($"""McpServerAppService.GetAsync ["{id}"]""")).GetRawText(), Example.CommandRunner.JsonOptions)!;

        // With the MapperlyObjectMapper, this looks up a registered MapperBase<McpServerDetailDto,
        // McpServerUpdateInput> and throws InvalidOperationException if none is registered.
        var input = _module.Get<IObjectMapper>().Map<McpServerDetailDto, McpServerUpdateInput>(detail);

        Assert.Equal(("s", "S", McpServerTransportType.Sse, "http://e", "{}", McpServerAuthType.Custom, "H", "V"),
            (input.Name, input.DisplayName, input.TransportType, input.Endpoint, input.Headers, input.AuthType, input.CustomAuthHeaderName, input.CustomAuthHeaderValue));
    }
}
