using System;
using System.Collections.Generic;

namespace Ixtetor.AIManagement.Models;

/// <summary>
/// What an MCP client is made from: the server's transport, its settings and its auth.
/// TransportType is "Stdio", "Sse" or "StreamableHttp"; AuthType is "None", "ApiKey", "Bearer" or
/// "Custom".
/// </summary>
public class McpClientCreationConfiguration
{
    public Guid McpServerId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public string TransportType { get; set; } = "Stdio";

    public bool IsActive { get; set; }

    public string? Command { get; set; }

    public IReadOnlyList<string>? Arguments { get; set; }

    public string? WorkingDirectory { get; set; }

    public IReadOnlyDictionary<string, string>? EnvironmentVariables { get; set; }

    public string? Endpoint { get; set; }

    public IReadOnlyDictionary<string, string>? Headers { get; set; }

    public string AuthType { get; set; } = "None";

    public string? ApiKey { get; set; }

    public string? CustomAuthHeaderName { get; set; }

    public string? CustomAuthHeaderValue { get; set; }
}

/// <summary>
/// A tool as the server listed it, kept in the tool catalog cache.
/// </summary>
public class McpToolCatalogToolSnapshot
{
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public string? ParametersSchema { get; set; }
}
