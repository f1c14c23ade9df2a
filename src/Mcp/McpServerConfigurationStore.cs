/*
 * Turns a workspace name into the client configurations of its MCP servers. GetByWorkspaceAsync
 * takes the ids of the workspace's enabled connections, loads those servers and keeps the active
 * ones. It maps each with MapToConfiguration, which parses the server's text fields with the two
 * helpers. An unknown workspace gives an empty id list, so the repository is queried with no ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ixtetor.AIManagement.McpServers;
using Ixtetor.AIManagement.Models;
using Ixtetor.AIManagement.Workspaces;

namespace Ixtetor.AIManagement.Mcp;

public interface IMcpServerConfigurationStore
{
    Task<List<McpClientCreationConfiguration>> GetByWorkspaceAsync(string workspaceName, CancellationToken cancellationToken = default);
}

/// <summary>
/// A workspace's enabled connections to active servers, mapped as McpServerAppService maps a server
/// for its connection test, so that both compute the same fingerprint.
/// </summary>
public class McpServerConfigurationStore(IWorkspaceRepository workspaceRepository, IMcpServerRepository mcpServerRepository) : IMcpServerConfigurationStore
{
    public virtual async Task<List<McpClientCreationConfiguration>> GetByWorkspaceAsync(string workspaceName, CancellationToken cancellationToken = default)
    {
        var workspace = await workspaceRepository.FindByNameAsync(workspaceName, cancellationToken).ConfigureAwait(false);
        var serverIds = workspace?.McpServerConnections.Where(x => x.IsEnabled).Select(x => x.McpServerId).ToList() ?? [];
        var servers = await mcpServerRepository.GetListByIdsAsync(serverIds).ConfigureAwait(false);
        return servers.Where(x => x.IsActive).Select(MapToConfiguration).ToList();
    }

    /// <summary>
    /// Enums become their names, which are the strings McpClientFactory compares. Every field set
    /// here goes into the fingerprint, so changing any of them, display name and secrets included,
    /// makes a cached tool list miss.
    /// </summary>
    protected virtual McpClientCreationConfiguration MapToConfiguration(McpServer server) => new()
    {
        McpServerId = server.Id,
        Name = server.Name,
        DisplayName = server.DisplayName,
        TransportType = server.TransportType.ToString(),
        IsActive = server.IsActive,
        Command = server.Command,
        Arguments = ParseJsonArray(server.Arguments),
        WorkingDirectory = server.WorkingDirectory,
        EnvironmentVariables = ParseJsonDictionary(server.EnvironmentVariables),
        Endpoint = server.Endpoint,
        Headers = ParseJsonDictionary(server.Headers),
        AuthType = server.AuthType.ToString(),
        ApiKey = server.ApiKey,
        CustomAuthHeaderName = server.CustomAuthHeaderName,
        CustomAuthHeaderValue = server.CustomAuthHeaderValue
    };

    protected virtual IReadOnlyList<string>? ParseJsonArray(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Text that looks like a JSON array is parsed as one. Text that fails to parse, or doesn't
        // start with "[", is split on spaces without regard to quotes, so --name "a b" gives three
        // arguments: --name, "a and b".
        if (json.TrimStart().StartsWith("["))
        {
            try { return JsonSerializer.Deserialize<List<string>>(json); } catch { }
        }
        return json.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    protected virtual IReadOnlyDictionary<string, string>? ParseJsonDictionary(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Invalid JSON gives null, as if nothing were set, with no error raised.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(json); } catch { return null; }
    }
}
