/*
 * Data shapes that carry MCP servers across the application boundary: a list row, a detail view
 * with transport and auth settings, create and update input, list filters and a connection test
 * result. Update input has the same fields as create input. A server holds both stdio fields and
 * HTTP fields, and McpServerManager's transport setters clear whichever set does not fit the
 * chosen transport.
 */
using System;
using System.Collections.Generic;
using Ixtetor.Vcp.Application.Dtos;

namespace Ixtetor.AIManagement.McpServers;

public class McpServerDto
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public string? Description { get; set; }

    public bool IsActive { get; set; }

    public McpServerTransportType TransportType { get; set; }

    public McpServerAuthType AuthType { get; set; }

    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Adds the transport and auth settings to the list row, including the API key and the custom auth
/// header value.
/// </summary>
public class McpServerDetailDto : McpServerDto
{
    public string? Command { get; set; }

    public string? Arguments { get; set; }

    public string? WorkingDirectory { get; set; }

    public string? EnvironmentVariables { get; set; }

    public string? Endpoint { get; set; }

    public string? Headers { get; set; }

    public string? ApiKey { get; set; }

    public string? CustomAuthHeaderName { get; set; }

    public string? CustomAuthHeaderValue { get; set; }
}

public class McpServerCreateInput
{
    public string Name { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// Defaults to true, so input that leaves out the flag makes an active server.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public McpServerTransportType TransportType { get; set; }

    public string? Command { get; set; }

    public string? Arguments { get; set; }

    public string? WorkingDirectory { get; set; }

    public string? EnvironmentVariables { get; set; }

    public string? Endpoint { get; set; }

    public string? Headers { get; set; }

    public McpServerAuthType AuthType { get; set; }

    public string? ApiKey { get; set; }

    public string? CustomAuthHeaderName { get; set; }

    public string? CustomAuthHeaderValue { get; set; }
}

public class McpServerUpdateInput : McpServerCreateInput
{
}

/// <summary>
/// McpServerRepository's Filter skips a null flag or a blank text and requires every set condition
/// to match.
/// </summary>
public class McpServerGetListInput : PagedAndSortedResultRequestDto
{
    public string? Filter { get; set; }

    public bool? IsActive { get; set; }

    public McpServerTransportType? TransportType { get; set; }
}

public class McpServerConnectionTestResultDto
{
    public bool Success { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<string> ToolNames { get; set; } = [];

    public string? ErrorMessage { get; set; }
}
