/*
 * Contract for reading the MCP tools available to a workspace, looked up by workspace name. The
 * result has one entry per server with its id, name and tools, flags for whether the list came
 * from cache and whether it is stale or unverified, and an error message. Each tool has a name, an
 * optional description and its parameter schema as text.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtetor.AIManagement.Client.Mcp;

public interface IWorkspaceMcpToolCatalogAppService
{
    Task<WorkspaceMcpToolCatalogDto> GetAsync(string workspaceName, CancellationToken cancellationToken = default);
}

public class WorkspaceMcpToolCatalogDto
{
    public List<WorkspaceMcpServerToolCatalogEntryDto> Servers { get; set; } = [];
}

public class WorkspaceMcpServerToolCatalogEntryDto
{
    public Guid McpServerId { get; set; }

    public string ServerName { get; set; } = string.Empty;

    public bool FromCache { get; set; }

    public bool StaleOrUnverified { get; set; }

    public string? ErrorMessage { get; set; }

    public List<WorkspaceMcpToolDescriptorDto> Tools { get; set; } = [];
}

public class WorkspaceMcpToolDescriptorDto
{
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public string? ParametersSchema { get; set; }
}
