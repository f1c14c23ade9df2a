/*
 * Enforces MCP server naming and transport rules on server objects before they are saved.
 * CreateAsync and SetNameAsync both go through CheckNameAsync, which looks the name up and rejects
 * it if another server already has it. The two transport setters write one transport's fields and
 * null out the other's. None of these methods store anything; the caller saves the returned or
 * changed server.
 */
using System;
using System.Threading.Tasks;
using Ixtetor.Vcp;

namespace Ixtetor.AIManagement.McpServers;

/// <summary>
/// Keeps the MCP server rules: a name belongs to one server, and a server holds the settings of
/// its own transport only.
/// </summary>
public class McpServerManager(IMcpServerRepository mcpServerRepository)
{
    public virtual async Task<McpServer> CreateAsync(string name, McpServerTransportType transportType, string? displayName, string? description, bool isActive)
    {
        // A null id means any existing server with this name is a conflict.
        await CheckNameAsync(name, null).ConfigureAwait(false);
        return new McpServer(Guid.NewGuid(), name, transportType)
        {
            DisplayName = displayName,
            Description = description,
            IsActive = isActive
        };
    }

    public virtual async Task SetNameAsync(McpServer server, string name)
    {
        // Passing the server's own id lets it keep its name: renaming server A from "x" to "x"
        // finds A itself and passes.
        await CheckNameAsync(name, server.Id).ConfigureAwait(false);
        server.Name = name;
    }

    public virtual void ConfigureStdioTransport(McpServer server, string? command, string? arguments, string? workingDirectory, string? environmentVariables)
    {
        server.TransportType = McpServerTransportType.Stdio;
        server.Command = command;
        server.Arguments = arguments;
        server.WorkingDirectory = workingDirectory;
        server.EnvironmentVariables = environmentVariables;
        // HTTP settings are cleared so a stdio server keeps no endpoint or headers from an earlier
        // configuration.
        server.Endpoint = null;
        server.Headers = null;
    }

    public virtual void ConfigureHttpTransport(McpServer server, McpServerTransportType transportType, string? endpoint, string? headers)
    {
        // The given type is stored as is, so one method serves every HTTP-based transport type.
        server.TransportType = transportType;
        server.Endpoint = endpoint;
        server.Headers = headers;
        server.Command = null;
        server.Arguments = null;
        server.WorkingDirectory = null;
        server.EnvironmentVariables = null;
    }

    protected virtual async Task CheckNameAsync(string name, Guid? serverId)
    {
        var existing = await mcpServerRepository.FindByNameAsync(name).ConfigureAwait(false);
        // The repository compares names with ==, so "Demo" and "demo" count as different names.
        if (existing != null && existing.Id != serverId)
        {
            throw new BusinessException("AIManagement:McpServerNameAlreadyExists").WithData("Name", name);
        }
    }
}
