/*
 * Declares the workspace operations offered to callers, covering a workspace's lifecycle, the
 * chat, embedder and vector store providers it can choose among, and the MCP servers connected to
 * it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixtetor.Vcp.Application.Dtos;

namespace Ixtetor.AIManagement.Workspaces;

public interface IWorkspaceAppService
{
    Task<WorkspaceDetailDto> CreateAsync(WorkspaceCreateInput input);

    Task<WorkspaceDetailDto> UpdateAsync(Guid id, WorkspaceUpdateInput input);

    Task DeleteAsync(Guid id);

    Task<WorkspaceDetailDto> GetAsync(Guid id);

    Task<WorkspaceDetailDto> GetByNameAsync(string name);

    Task<PagedResultDto<WorkspaceDto>> GetListAsync(WorkspaceGetListInput input);

    /// <summary>
    /// Each provider listing has one overload that takes an application name and one that does not.
    /// </summary>
    Task<PagedResultDto<WorkspaceProviderDto>> GetProvidersAsync(string applicationName, WorkspaceGetProvidersInput? input = null);

    Task<PagedResultDto<WorkspaceProviderDto>> GetProvidersAsync(WorkspaceGetProvidersInput input);

    Task<PagedResultDto<EmbedderProviderDto>> GetEmbedderProvidersAsync(string applicationName);

    Task<PagedResultDto<EmbedderProviderDto>> GetEmbedderProvidersAsync();

    Task<PagedResultDto<VectorStoreProviderDto>> GetVectorStoreProvidersAsync(string applicationName);

    Task<PagedResultDto<VectorStoreProviderDto>> GetVectorStoreProvidersAsync();

    Task<WorkspaceDetailDto> DuplicateAsync(Guid id, WorkspaceDuplicateInput input);

    Task<List<WorkspaceMcpServerDto>> GetMcpServerConnectionsAsync(Guid workspaceId);

    /// <summary>
    /// ApplicationWorkspaceManager.AddMcpServerConnection rejects a server already connected to the
    /// workspace, and RemoveMcpServerConnection rejects one that is not connected.
    /// </summary>
    Task<WorkspaceMcpServerDto> AddMcpServerConnectionAsync(Guid workspaceId, WorkspaceMcpServerConnectionInput input);

    Task<WorkspaceMcpServerDto> UpdateMcpServerConnectionAsync(Guid workspaceId, WorkspaceMcpServerUpdateInput input);

    Task RemoveMcpServerConnectionAsync(Guid workspaceId, Guid mcpServerId);
}
