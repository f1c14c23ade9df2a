/*
 * Builds an MCP client transport from a creation configuration and connects through
 * McpClient.CreateAsync. The transport kind comes from the TransportType string. The HTTP
 * transports get the configured headers plus an auth header from GetHeaders, while the Stdio
 * transport uses neither.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixtetor.AIManagement.Abstractions;
using Ixtetor.AIManagement.Models;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;

namespace Ixtetor.AIManagement.Mcp;

/// <summary>
/// Connects to an MCP server over Stdio (a command it starts) or HTTP (Sse or StreamableHttp), with
/// the configured headers and auth.
/// </summary>
public class McpClientFactory(ILoggerFactory loggerFactory) : IMcpClientFactory
{
    public virtual async Task<McpClient> CreateAsync(McpClientCreationConfiguration configuration, CancellationToken cancellationToken = default)
    {
        // Strings are compared exactly, as McpServerConfigurationStore writes them from the enum
        // names: "Stdio" starts a process, "Sse" uses SSE, and anything else, null included, uses
        // StreamableHttp.
        IClientTransport transport = configuration.TransportType == "Stdio"
            ? new StdioClientTransport(new StdioClientTransportOptions
            {
                Name = configuration.Name,
                Command = configuration.Command ?? string.Empty,
                Arguments = configuration.Arguments?.ToList(),
                WorkingDirectory = configuration.WorkingDirectory,
                EnvironmentVariables = configuration.EnvironmentVariables?.ToDictionary(x => x.Key, x => (string?)x.Value)
            }, loggerFactory)
            : new HttpClientTransport(new HttpClientTransportOptions
            {
                Name = configuration.Name,
                Endpoint = new Uri(configuration.Endpoint ?? string.Empty),
                TransportMode = configuration.TransportType == "Sse" ? HttpTransportMode.Sse : HttpTransportMode.StreamableHttp,
                AdditionalHeaders = GetHeaders(configuration)
            }, loggerFactory);
        return await McpClient.CreateAsync(transport, null, loggerFactory, cancellationToken).ConfigureAwait(false);
    }

    protected virtual Dictionary<string, string> GetHeaders(McpClientCreationConfiguration configuration)
    {
        // This is a copy, so the auth header never changes the configuration's own dictionary. The
        // default ordinal comparer means the auth header replaces a configured one only when the
        // names match in case.
        var headers = configuration.Headers?.ToDictionary() ?? [];
        // None and any unknown type add no header; a null ApiKey gives an empty value, or "Bearer
        // " alone.
        switch (configuration.AuthType)
        {
            case "ApiKey":
                headers["X-API-Key"] = configuration.ApiKey ?? string.Empty;
                break;
            case "Bearer":
                headers["Authorization"] = "Bearer " + configuration.ApiKey;
                break;
            case "Custom":
                headers[configuration.CustomAuthHeaderName ?? string.Empty] = configuration.CustomAuthHeaderValue ?? string.Empty;
                break;
        }
        return headers;
    }
}
