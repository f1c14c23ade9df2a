/*
 * Defines the data shapes that carry workspaces and their MCP server links in and out of the
 * application layer. WorkspaceDto is the short view, and WorkspaceDetailDto extends it with
 * credentials, prompt, temperature, embedder, vector-store and permission settings.
 * WorkspaceCreateInput holds every setting a caller may supply, and WorkspaceUpdateInput reuses it
 * unchanged. The list requests take paging and sorting from PagedAndSortedResultRequestDto. The
 * three provider list types share one provider/display-name shape.
 */
using System;
using Ixtetor.AIManagement.McpServers;
using Ixtetor.Vcp.Application.Dtos;

namespace Ixtetor.AIManagement.Workspaces;

public class WorkspaceDto
{
    public Guid Id { get; set; }

    /// <summary>
    /// Starts as an empty string rather than null, unlike the nullable text fields beside it.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string? Provider { get; set; }

    public string? ModelName { get; set; }

    public string? Description { get; set; }

    public bool IsActive { get; set; }

    public bool IsSystem { get; set; }

    public string? ApplicationName { get; set; }

    public DateTime CreationTime { get; set; }
}

public class WorkspaceDetailDto : WorkspaceDto
{
    public string? ApiKey { get; set; }

    public string? ApiBaseUrl { get; set; }

    public string? SystemPrompt { get; set; }

    public float? Temperature { get; set; }

    public bool OverrideSystemConfiguration { get; set; }

    public string? EmbedderProvider { get; set; }

    public string? EmbedderModelName { get; set; }

    public string? EmbedderApiKey { get; set; }

    public string? EmbedderApiBaseUrl { get; set; }

    public string? VectorStoreProvider { get; set; }

    public string? VectorStoreSettings { get; set; }

    public string? RequiredPermissionName { get; set; }

    /// <summary>
    /// Added here next to the CreationTime inherited from WorkspaceDto, so only the detail view
    /// shows who created the workspace.
    /// </summary>
    public Guid? CreatorId { get; set; }
}

public class WorkspaceCreateInput
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Provider and ModelName are non-null here and default to empty strings, whereas the entity
    /// and WorkspaceDto declare them nullable.
    /// </summary>
    public string Provider { get; set; } = string.Empty;

    public string ModelName { get; set; } = string.Empty;

    public string? ApiKey { get; set; }

    public string? ApiBaseUrl { get; set; }

    public string? Description { get; set; }

    public string? SystemPrompt { get; set; }

    public float? Temperature { get; set; }

    /// <summary>
    /// Defaults to true, the same default as Workspace.IsActive.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public bool OverrideSystemConfiguration { get; set; }

    public string? EmbedderProvider { get; set; }

    public string? EmbedderModelName { get; set; }

    public string? EmbedderApiKey { get; set; }

    public string? EmbedderApiBaseUrl { get; set; }

    public string? VectorStoreProvider { get; set; }

    public string? VectorStoreSettings { get; set; }
}

/// <summary>
/// Adds no fields, so an update carries exactly the fields of a create, Name, Provider and
/// ModelName included.
/// </summary>
public class WorkspaceUpdateInput : WorkspaceCreateInput
{
}

/// <summary>
/// Filter is optional, and skip count, page size (10 unless set) and sorting come from the base
/// type.
/// </summary>
public class WorkspaceGetListInput : PagedAndSortedResultRequestDto
{
    public string? Filter { get; set; }
}

public class WorkspaceGetProvidersInput : PagedAndSortedResultRequestDto
{
}

public class WorkspaceProviderDto
{
    public string Provider { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;
}

/// <summary>
/// Has the same two fields as WorkspaceProviderDto, and so does VectorStoreProviderDto; the
/// separate types only tell the kinds of provider list apart.
/// </summary>
public class EmbedderProviderDto : WorkspaceProviderDto
{
}

public class VectorStoreProviderDto : WorkspaceProviderDto
{
}

public class WorkspaceDuplicateInput
{
    public string Name { get; set; } = string.Empty;
}

public class WorkspaceMcpServerDto
{
    public Guid WorkspaceId { get; set; }

    public Guid McpServerId { get; set; }

    public bool IsEnabled { get; set; }

    public DateTime CreationTime { get; set; }

    public Guid? CreatorId { get; set; }

    /// <summary>
    /// Declared non-null but starts as null, so it holds nothing until something assigns it.
    /// </summary>
    public McpServerDto McpServer { get; set; } = null!;
}

public class WorkspaceMcpServerConnectionInput
{
    public Guid McpServerId { get; set; }

    /// <summary>
    /// Defaults to true, so an input that leaves it out describes an enabled connection.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}

public class WorkspaceMcpServerUpdateInput : WorkspaceMcpServerConnectionInput
{
}
