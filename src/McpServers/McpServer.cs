/*
 * Domain model of an MCP server. The name and transport are set by the constructor, and connection
 * fields can change only within the assembly. Auth fields change only through the Configure
 * methods and ClearAuth, which all go through SetAuth. A new server has AuthType None and IsActive
 * false, so McpServerConfigurationStore leaves it out until it is made active.
 */
using System;
using Ixtetor.Vcp.Domain.Entities;

namespace Ixtetor.AIManagement.McpServers;

public enum McpServerTransportType
{
    /// <summary>
    /// The names themselves matter: they are passed on as strings that McpClientFactory compares.
    /// </summary>
    Stdio,
    Sse,
    StreamableHttp
}

public enum McpServerAuthType
{
    /// <summary>
    /// None matches no case in McpClientFactory, so no auth header is sent.
    /// </summary>
    None,
    ApiKey,
    Bearer,
    Custom
}

/// <summary>
/// An MCP server: how to reach it (a command for Stdio, an endpoint for HTTP) and how to
/// authenticate. Arguments, EnvironmentVariables and Headers are stored as text.
/// </summary>
public class McpServer : CreationAuditedEntity<Guid>
{
    public McpServer(Guid id, string name, McpServerTransportType transportType) : base(id)
    {
        Name = name;
        TransportType = transportType;
    }

    public string Name { get; internal set; }

    public string? DisplayName { get; set; }

    public string? Description { get; set; }

    public bool IsActive { get; set; }

    public McpServerTransportType TransportType { get; internal set; }

    public string? Command { get; internal set; }

    public string? Arguments { get; internal set; }

    public string? WorkingDirectory { get; internal set; }

    public string? EnvironmentVariables { get; internal set; }

    public string? Endpoint { get; internal set; }

    public string? Headers { get; internal set; }

    public McpServerAuthType AuthType { get; private set; }

    public string? ApiKey { get; private set; }

    public string? CustomAuthHeaderName { get; private set; }

    public string? CustomAuthHeaderValue { get; private set; }

    public void ConfigureApiKeyAuth(string apiKey) => SetAuth(McpServerAuthType.ApiKey, apiKey, null, null);

    /// <summary>
    /// The token is kept in ApiKey; McpClientFactory adds the "Bearer " prefix.
    /// </summary>
    public void ConfigureBearerAuth(string token) => SetAuth(McpServerAuthType.Bearer, token, null, null);

    public void ConfigureCustomAuth(string headerName, string headerValue) => SetAuth(McpServerAuthType.Custom, null, headerName, headerValue);

    public void ClearAuth() => SetAuth(McpServerAuthType.None, null, null, null);

    /// <summary>
    /// All four fields are set on every call, so switching auth type clears values left from the
    /// previous one.
    /// </summary>
    private void SetAuth(McpServerAuthType authType, string? apiKey, string? customAuthHeaderName, string? customAuthHeaderValue)
    {
        AuthType = authType;
        ApiKey = apiKey;
        CustomAuthHeaderName = customAuthHeaderName;
        CustomAuthHeaderValue = customAuthHeaderValue;
    }
}
