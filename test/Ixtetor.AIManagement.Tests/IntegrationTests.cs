/*
 * Checks three module services through Module command lines: reading a workspace's configuration
 * by name, the upload limits, and permission checks on methods and classes. Each test builds its
 * own Module and disposes it at the end.
 */
namespace Ixtetor.AIManagement.Tests;

public class IntegrationTests
{
    [Fact]
    public async Task WorkspaceConfigurationIsReadByNameAndNullForAnUnknownName()
    {
        using var module = new Module();
        // The trailing space keeps the raw string from ending in a quote next to its closing
        // delimiter.
        var id = await module.CreateWorkspace("w1", ""","apiKey":"k","systemPrompt":"Be brief." """);

        var configuration = await module.Call("""WorkspaceConfigurationIntegrationService.GetAsync ["w1"]""");

        Assert.Equal((id, "OpenAI", "gpt", "k", "Be brief."), (configuration.Str("workspaceId"), configuration.Str("provider"),
            configuration.Str("modelName"), configuration.Str("apiKey"), configuration.Str("systemPrompt")));
        // Lines is used instead of Call to check the raw output: an unknown name prints the single
        // line null.
        Assert.Equal("null", Assert.Single(await module.Lines("""WorkspaceConfigurationIntegrationService.GetAsync ["w2"]""")));
    }

    [Fact]
    public async Task UploadOptionsNameTextAndMarkdownUpToTenMegabytes()
    {
        using var module = new Module();

        var options = await module.Call("WorkspaceDataSourceAppService.GetUploadOptionsAsync");

        // 10485760 is 10 × 1024 × 1024 bytes, shown as "10 MB".
        Assert.Equal((".txt, .md", ".txt,.md", "10485760", "10 MB"), (options.Str("allowedFileExtensionsDisplay"),
            options.Str("acceptAttribute"), options.Str("maxFileSize"), options.Str("maxFileSizeDisplay")));
    }

    [Fact]
    public async Task AuthorizeOnTheMethodAndOnTheClassIsEnforced()
    {
        // Grants AIManagement.Workspaces and AIManagement.WorkspaceDataSources.Create, but neither
        // AIManagement.Workspaces.Create nor the AIManagement.WorkspaceDataSources group itself.
        using var module = new Module("AIManagement.Workspaces,AIManagement.WorkspaceDataSources.Create");

        Assert.Contains("VcpAuthorizationException: The current user lacks the permission AIManagement.Workspaces.Create.",
            await module.Error("""WorkspaceAppService.CreateAsync [{"name":"w1"}]"""));
        // Listing needs only the granted AIManagement.Workspaces, so it succeeds and finds no
        // workspaces.
        Assert.Equal("0", (await module.Call("""WorkspaceAppService.GetListAsync [{}]""")).Str("totalCount"));
        // The random workspace id would otherwise give EntityNotFoundException, so the expected
        // permission error shows the class-level check runs first. The child permission Create
        // does not satisfy it. The test assembly serves only as some existing file.
        Assert.Contains("lacks the permission AIManagement.WorkspaceDataSources. (Ixtetor.Authorization:010001)",
            await module.Error($"""WorkspaceDataSourceAppService.UploadAsync ["{Guid.NewGuid()}","{typeof(Module).Assembly.Location}"]"""));
    }
}
