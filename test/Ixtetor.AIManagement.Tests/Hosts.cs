using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Ixtetor.AIManagement.Example;
using Ixtetor.Vcp.Modularity;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.AIManagement.Tests;

/// <summary>The module started as example/ starts it, called through example/'s command lines.</summary>
public sealed class Module : IDisposable
{
    private readonly VcpApplication _application;
    private readonly CommandRunner _runner;

    public Module(string? permissions = null)
    {
        _application = CommandRunner.StartModule(permissions);
        _runner = new CommandRunner(_application.ServiceProvider);
    }

    public static string Root { get; } = FindRoot(AppContext.BaseDirectory);

    public T Get<T>() where T : notnull => _application.ServiceProvider.GetRequiredService<T>();

    public async Task<string[]> Lines(string command)
    {
        var output = new StringWriter();
        await _runner.RunAsync(command, output);
        // Blank lines are dropped, so the count of lines that Call and Error check is the count of
        // non-empty lines printed.
        return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
    }

    public async Task<JsonElement> Call(string command)
    {
        var line = Assert.Single(await Lines(command));
        Assert.False(line.StartsWith("error"), line);
        // "ok" yields a default JsonElement, whose ValueKind is Undefined; calling GetProperty or
        // Str on it throws InvalidOperationException.
        return line == "ok" ? default : JsonDocument.Parse(line).RootElement;
    }

    public async Task<string> Error(string command)
    {
        var line = Assert.Single(await Lines(command));
        // The whole error line is returned so tests can look for an exception name or error code
        // anywhere in it.
        Assert.StartsWith("error", line);
        return line;
    }

    /// <summary>
    /// settings must begin with a comma, for example ,"apiKey":"k", because it is spliced into the
    /// JSON object after modelName. The new workspace's id comes back as a string.
    /// </summary>
    public async Task<string> CreateWorkspace(string name, string settings = "")
        => (await Call($$"""WorkspaceAppService.CreateAsync [{"name":"{{name}}","provider":"OpenAI","modelName":"gpt"{{settings}}}]""")).Str("id");

    public void Dispose() => _application.Dispose();

    private static string FindRoot(string directory)
        => File.Exists(Path.Combine(directory, "Ixtetor.AIManagement.slnx")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd('/'))!);
}

public static class JsonElementExtensions
{
    /// <summary>
    /// JsonElement.ToString gives strings without quotes, numbers as their text, booleans as "True"
    /// or "False", null as "", and objects or arrays as raw JSON, which is why tests compare
    /// numbers and flags as strings.
    /// </summary>
    public static string Str(this JsonElement element, string name) => element.GetProperty(name).ToString();
}

/// <summary>The stand-in model server, started on a free loopback port.</summary>
public sealed class ModelServer : IDisposable
{
    private readonly Process _process;

    public ModelServer()
    {
        // Binding to port 0 lets the OS choose a free port. The listener is stopped at once so the
        // server process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var dll = Path.Combine(AppContext.BaseDirectory.Replace("test/Ixtetor.AIManagement.Tests", "stubs/OpenAiServer"), "OpenAiServer.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", $"http://127.0.0.1:{port}"]) { RedirectStandardOutput = true })!;
        Url = $"http://127.0.0.1:{port}/v1";
        // Retries every 200 ms. After 100 failed tries the exception filter lets the
        // SocketException through, and the fixture fails to start.
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                break;
            }
            catch (SocketException) when (tries < 100)
            {
                Thread.Sleep(200);
            }
        }
    }

    public string Url { get; }

    /// <summary>Workspace settings whose model and embedder are this server's.</summary>
    public string Settings()
        => $$""","apiBaseUrl":"{{Url}}","embedderProvider":"OpenAI","embedderModelName":"emb","embedderApiBaseUrl":"{{Url}}","vectorStoreProvider":"InMemory","vectorStoreSettings":"{\"collectionName\":\"c1\"}" """;

    public void Dispose() => _process.Kill(true);
}
