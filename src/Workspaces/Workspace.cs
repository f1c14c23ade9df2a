/*
 * Holds one workspace record: the chat provider and model it uses, optional credentials, prompt
 * and temperature, embedder and vector-store settings, and its links to MCP servers. The
 * constructor sets only the name, provider and model. Every other setting starts null or false,
 * except IsActive, which starts true. Each MCP link is a WorkspaceMcpServerConnection kept in
 * McpServerConnections and found by server id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtetor.Vcp.Domain.Entities;

namespace Ixtetor.AIManagement.Workspaces;

/// <summary>
/// An AI provider setup: the chat model, the embedder, the vector store and the MCP servers it uses.
/// </summary>
public class Workspace : CreationAuditedEntity<Guid>
{
    public Workspace(Guid id, string name, string provider, string modelName) : base(id)
    {
        Name = name;
        Provider = provider;
        ModelName = modelName;
    }

    /// <summary>
    /// Name has an internal setter, so code outside this assembly can't rename a workspace after
    /// construction, while every other setting here has a public setter.
    /// </summary>
    public string Name { get; internal set; }

    public string? Provider { get; set; }

    public string? ModelName { get; set; }

    public string? ApiKey { get; set; }

    public string? ApiBaseUrl { get; set; }

    public string? Description { get; set; }

    public string? SystemPrompt { get; set; }

    public float? Temperature { get; set; }

    public bool IsActive { get; set; } = true;

    public bool OverrideSystemConfiguration { get; set; }

    public string? EmbedderProvider { get; set; }

    public string? EmbedderModelName { get; set; }

    public string? EmbedderApiKey { get; set; }

    public string? EmbedderApiBaseUrl { get; set; }

    public string? VectorStoreProvider { get; set; }

    public string? VectorStoreSettings { get; set; }

    public string? RequiredPermissionName { get; set; }

    public string? ApplicationName { get; set; }

    public bool IsSystem { get; set; }

    /// <summary>
    /// The collection is created with the workspace and can't be swapped for another one, only
    /// changed in place.
    /// </summary>
    public ICollection<WorkspaceMcpServerConnection> McpServerConnections { get; } = new List<WorkspaceMcpServerConnection>();

    /// <summary>
    /// Returns the first connection whose McpServerId matches, or null when none does; if two
    /// connections share an id, only the first one is reachable here.
    /// </summary>
    public WorkspaceMcpServerConnection? GetMcpServerConnection(Guid mcpServerId)
        => McpServerConnections.FirstOrDefault(x => x.McpServerId == mcpServerId);
}

/// <summary>
/// A workspace's connection to an MCP server.
/// </summary>
public class WorkspaceMcpServerConnection
{
    /// <summary>
    /// Everything but IsEnabled is fixed at construction, and the creation time comes from the
    /// caller rather than a clock.
    /// </summary>
    public WorkspaceMcpServerConnection(Guid workspaceId, Guid mcpServerId, bool isEnabled, DateTime creationTime)
    {
        WorkspaceId = workspaceId;
        McpServerId = mcpServerId;
        IsEnabled = isEnabled;
        CreationTime = creationTime;
    }

    public Guid WorkspaceId { get; }

    public Guid McpServerId { get; }

    public bool IsEnabled { get; set; }

    public DateTime CreationTime { get; }

    public Guid? CreatorId { get; }
}
