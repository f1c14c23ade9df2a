/*
 * Handles admin operations on AI workspaces: create, edit, delete, read, list, duplicate, list the
 * providers an application supports, and manage links from a workspace to MCP servers. Each
 * operation has a permission attribute. It loads or builds a Workspace entity through the
 * repository and ApplicationWorkspaceManager, copies the input onto it, saves it and maps it to a
 * DTO. Create and update normalize and validate the vector store settings before touching storage.
 * Update records the old embedder and vector store values first, so that after saving it can
 * delete stale embeddings, reinitialize the store and reindex data sources. The provider lists
 * come from the application's ApplicationAIProvider record, and parameterless overloads use the
 * current application name.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using Ixtetor.AIManagement.ApplicationWorkspaceProviders;
using Ixtetor.AIManagement.Localization;
using Ixtetor.AIManagement.McpServers;
using Ixtetor.AIManagement.VectorStores;
using Ixtetor.AIManagement.WorkspaceDataSources;
using Ixtetor.Vcp;
using Ixtetor.Vcp.Application.Dtos;
using Ixtetor.Vcp.Domain.Entities;
using Ixtetor.Vcp.Domain.Repositories;

namespace Ixtetor.AIManagement.Workspaces;

/// <summary>
/// Application service for managing workspaces in administration.
/// </summary>
public class WorkspaceAppService : AIManagementAppService, IWorkspaceAppService
{
    /// <summary>
    /// Workspace repository used for every load, insert, update and delete in this service.
    /// </summary>
    protected IWorkspaceRepository Repository { get; }
    protected IRepository<ApplicationAIProvider, Guid> ApplicationAIProviderRepository { get; }
    protected IMcpServerRepository McpServerRepository { get; }
    /// <summary>
    /// Resolved lazily on each access rather than injected; only the parameterless provider-list
    /// overloads read it.
    /// </summary>
    protected IApplicationInfoAccessor ApplicationInfoAccessor => LazyServiceProvider.LazyGetRequiredService<IApplicationInfoAccessor>();
    protected ApplicationWorkspaceManager ApplicationWorkspaceManager { get; }
    protected VectorStoreInitializer VectorStoreInitializer { get; }
    protected IEnumerable<IVectorStoreFactory> VectorStoreFactories { get; }

    /// <summary>
    /// Initializes a new instance of <see cref="WorkspaceAppService"/>.
    /// </summary>
    /// <param name="repository">The workspace repository.</param>
    /// <param name="applicationAIProviderRepository">The application AI provider repository.</param>
    /// <param name="mcpServerRepository">The MCP server repository.</param>
    /// <param name="applicationWorkspaceManager">The application workspace manager.</param>
    /// <param name="vectorStoreInitializer">The vector store initializer.</param>
    /// <param name="vectorStoreFactories">The vector store factories.</param>
    public WorkspaceAppService(
        IWorkspaceRepository repository,
        IRepository<ApplicationAIProvider, Guid> applicationAIProviderRepository,
        IMcpServerRepository mcpServerRepository,
        ApplicationWorkspaceManager applicationWorkspaceManager,
        VectorStoreInitializer vectorStoreInitializer,
        IEnumerable<IVectorStoreFactory> vectorStoreFactories)
    {
        Repository = repository;
        ApplicationAIProviderRepository = applicationAIProviderRepository;
        McpServerRepository = mcpServerRepository;
        ApplicationWorkspaceManager = applicationWorkspaceManager;
        VectorStoreInitializer = vectorStoreInitializer;
        VectorStoreFactories = vectorStoreFactories;
    }

    /// <inheritdoc />
    [Authorize("AIManagement.Workspaces.Create")]
    public virtual async Task<WorkspaceDetailDto> CreateAsync(WorkspaceCreateInput input)
    {
        // Normalizing comes before validating, so settings of "   " become null and fail when a
        // provider is given. Provider "X" with settings "   " throws before anything is created or
        // saved.
        var vectorStoreSettings = NormalizeOptionalValue(input.VectorStoreSettings);
        ValidateVectorStoreConfiguration(input.VectorStoreProvider, vectorStoreSettings);

        // The manager builds the entity from name, provider and model, and the remaining fields
        // are copied from the input below; nothing is persisted until InsertAsync.
        var workspace = await ApplicationWorkspaceManager.CreateAsync(input.Name, input.Provider, input.ModelName).ConfigureAwait(false);
        workspace.Provider = input.Provider;
        workspace.ModelName = input.ModelName;
        workspace.ApiKey = input.ApiKey;
        workspace.ApiBaseUrl = input.ApiBaseUrl;
        workspace.Description = input.Description;
        workspace.SystemPrompt = input.SystemPrompt;
        workspace.Temperature = input.Temperature;
        workspace.IsActive = input.IsActive;
        workspace.OverrideSystemConfiguration = input.OverrideSystemConfiguration;
        workspace.EmbedderProvider = input.EmbedderProvider;
        workspace.EmbedderModelName = input.EmbedderModelName;
        workspace.EmbedderApiKey = input.EmbedderApiKey;
        workspace.EmbedderApiBaseUrl = input.EmbedderApiBaseUrl;
        workspace.VectorStoreProvider = input.VectorStoreProvider;
        // Stores the trimmed, possibly null value rather than the raw input.
        workspace.VectorStoreSettings = vectorStoreSettings;

        // Insert happens before vector store initialization, so the initializer receives the saved
        // entity; if initialization throws, the workspace row already exists and the exception
        // reaches the caller.
        var result = await Repository.InsertAsync(workspace).ConfigureAwait(false);

        // Initialize the vector store
        await VectorStoreInitializer.InitializeForWorkspaceAsync(result).ConfigureAwait(false);

        return ObjectMapper.Map<Workspace, WorkspaceDetailDto>(result);
    }

    /// <inheritdoc />
    [Authorize("AIManagement.Workspaces.Update")]
    public virtual async Task<WorkspaceDetailDto> UpdateAsync(Guid id, WorkspaceUpdateInput input)
    {
        // Same normalize-then-validate rule as CreateAsync, applied before the entity is even
        // loaded.
        var vectorStoreSettings = NormalizeOptionalValue(input.VectorStoreSettings);
        ValidateVectorStoreConfiguration(input.VectorStoreProvider, vectorStoreSettings);

        var entity = await Repository.GetAsync(id).ConfigureAwait(false);

        // Store old configuration values to detect changes
        var oldVectorStoreProvider = entity.VectorStoreProvider;
        // These snapshots must be taken before the assignments below, because the entity is
        // changed in place; comparing afterwards would never detect a change.
        var oldVectorStoreSettings = entity.VectorStoreSettings;
        var oldEmbedderProvider = entity.EmbedderProvider;
        var oldEmbedderModelName = entity.EmbedderModelName;

        // The chat API key is only replaced when a non-empty key is sent, so a blank field keeps
        // the stored key; EmbedderApiKey below is always overwritten, even with null.
        if (!input.ApiKey.IsNullOrEmpty())
        {
            entity.ApiKey = input.ApiKey;
        }
        
        // The name goes through the manager instead of direct assignment, unlike every other field
        // here.
        await ApplicationWorkspaceManager.SetNameAsync(entity, input.Name).ConfigureAwait(false);
        entity.Description = input.Description;
        entity.ApiBaseUrl = input.ApiBaseUrl;
        entity.ModelName = input.ModelName;
        entity.Provider = input.Provider;
        entity.SystemPrompt = input.SystemPrompt;
        entity.Temperature = input.Temperature;
        entity.IsActive = input.IsActive;
        entity.OverrideSystemConfiguration = input.OverrideSystemConfiguration;
        entity.EmbedderProvider = input.EmbedderProvider;
        entity.EmbedderModelName = input.EmbedderModelName;
        entity.EmbedderApiKey = input.EmbedderApiKey;
        entity.EmbedderApiBaseUrl = input.EmbedderApiBaseUrl;
        entity.VectorStoreProvider = input.VectorStoreProvider;
        entity.VectorStoreSettings = vectorStoreSettings;

        // Saved before the follow-up steps, so the resolver and initializer below work from the
        // new configuration.
        entity = await Repository.UpdateAsync(entity).ConfigureAwait(false);

        // Reset DataSources if Embedder changed
        var embedderChanged = oldEmbedderProvider != input.EmbedderProvider || oldEmbedderModelName != input.EmbedderModelName;
        // Only provider and model names count as an embedder change; a new embedder key or base
        // URL does not. Embeddings are deleted only when the old vector store provider was set.
        // Example: embedder A/m1 to A/m2 with old store provider "S" deletes; with no old store
        // provider nothing is deleted.
        if (embedderChanged && !string.IsNullOrWhiteSpace(oldVectorStoreProvider))
        {
            // The store is resolved from the saved entity, which already holds the new vector
            // store values. Any failure is logged and swallowed, so the update still returns even
            // though the old embeddings may remain.
            try
            {
                // Get the vector store of the workspace using the factory system
                var vectorStore = await LazyServiceProvider
                    .LazyGetRequiredService<VectorStoreResolver>()
                    .ResolveAsync(entity)
                    .ConfigureAwait(false);

                // Delete all embeddings (they're incompatible with the new embedder)
                var deletedCount = await vectorStore
                    .DeleteByWorkspaceIdAsync(entity.Id)
                    .ConfigureAwait(false);

                // Logged as a warning because stored embeddings were removed; the count is
                // whatever the store's delete call reported.
                Logger.LogWarning(
                    "Embedder changed for workspace {WorkspaceId} (from {OldProvider}/{OldModel} to {NewProvider}/{NewModel}). " +
                    "Deleted all existing embeddings (count: {DeletedCount}) as they are incompatible with the new embedder. " +
                    "All data sources will be automatically reindexed.",
                    entity.Id,
                    oldEmbedderProvider,
                    oldEmbedderModelName,
                    input.EmbedderProvider,
                    input.EmbedderModelName,
                    deletedCount);
            }
            catch (Exception ex)
            {
                // Swallowed on purpose: the entity is already saved and the reindex step below
                // still runs.
                Logger.LogError(ex, "Failed to delete embeddings after embedder change for workspace {WorkspaceId}", entity.Id);
            }
        }

        // Reinitialize vector store if configuration changed
        var vectorStoreConfigChanged = oldVectorStoreProvider != input.VectorStoreProvider ||
                                       oldVectorStoreSettings != vectorStoreSettings;
        // Settings are compared as strings after normalization, so only an exact text difference
        // counts. A blank new provider skips initialization. This call is not wrapped in
        // try/catch, so a failure propagates after the entity is saved.
        if (vectorStoreConfigChanged && !string.IsNullOrWhiteSpace(input.VectorStoreProvider))
        {
            await VectorStoreInitializer.InitializeForWorkspaceAsync(entity).ConfigureAwait(false);
        }

        // Reindex all data sources if embedder or vector store config changed
        if ((embedderChanged || vectorStoreConfigChanged) &&
            !string.IsNullOrWhiteSpace(input.VectorStoreProvider) &&
            !string.IsNullOrWhiteSpace(input.EmbedderProvider))
        {
            // Reindexing needs both a new vector store provider and a new embedder provider.
            // Example: embedder changed but the embedder provider cleared means no reindex.
            // Failures are logged, not thrown.
            try
            {
                // When both changed, the log labels the cause as the embedder.
                var changeType = embedderChanged ? "embedder" : "vector store configuration";
                Logger.LogInformation(
                    "Automatically reindexing all data sources for workspace {WorkspaceId} due to {ChangeType} change",
                    entity.Id,
                    changeType);
                
                // Resolved lazily at the point of use rather than injected through the
                // constructor.
                var dataSourceService = LazyServiceProvider.LazyGetRequiredService<IWorkspaceDataSourceAppService>();
                await dataSourceService.ReIndexAllAsync(entity.Id).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to automatically reindex data sources for workspace {WorkspaceId}", entity.Id);
            }
        }

        // Maps the entity returned by UpdateAsync, not the one loaded at the start.
        return ObjectMapper.Map<Workspace, WorkspaceDetailDto>(entity);
    }

    /// <summary>
    /// Validates vector store configuration.
    /// </summary>
    /// <param name="vectorStoreProvider">The vector store provider.</param>
    /// <param name="vectorStoreSettings">The vector store settings.</param>
    protected virtual void ValidateVectorStoreConfiguration(string? vectorStoreProvider, string? vectorStoreSettings)
    {
        // The only rule enforced: a provider requires settings. Settings without a provider pass,
        // and so do both empty.
        if (!vectorStoreProvider.IsNullOrWhiteSpace() && vectorStoreSettings.IsNullOrWhiteSpace())
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["VectorStoreSettings"]]);
        }
    }

    /// <summary>
    /// Normalizes optional string values.
    /// </summary>
    /// <param name="value">The value to normalize.</param>
    /// <returns>Trimmed string, or null if empty.</returns>
    protected virtual string? NormalizeOptionalValue(string? value)
    {
        // Example: " host=x " becomes "host=x"; null, "" and "  " all become null.
        return value.IsNullOrWhiteSpace() ? null : value.Trim();
    }

    /// <inheritdoc />
    [Authorize("AIManagement.Workspaces.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        var entity = await Repository.GetAsync(id).ConfigureAwait(false);

        // System workspaces are refused before any delete call reaches the repository.
        if (entity.IsSystem)
        {
            throw new BusinessException("AIManagement:CannotDeleteSystemWorkspace");
        }

        await Repository.DeleteAsync(entity).ConfigureAwait(false);
    }

    /// <inheritdoc />
    [Authorize("AIManagement.Workspaces")]
    public virtual async Task<WorkspaceDetailDto> GetAsync(Guid id)
    {
        var entity = await Repository.GetAsync(id).ConfigureAwait(false);
        return ObjectMapper.Map<Workspace, WorkspaceDetailDto>(entity);
    }

    /// <inheritdoc />
    [Authorize("AIManagement.Workspaces")]
    public virtual async Task<WorkspaceDetailDto> GetByNameAsync(string name)
    {
        // FindByNameAsync yields null when nothing matches; the ?? turns that into
        // EntityNotFoundException carrying the requested name.
        var entity = await Repository.FindByNameAsync(name).ConfigureAwait(false) ?? throw new EntityNotFoundException(typeof(Workspace), name);
        return ObjectMapper.Map<Workspace, WorkspaceDetailDto>(entity);
    }

    /// <inheritdoc />
    [Authorize("AIManagement.Workspaces")]
    public virtual async Task<PagedResultDto<WorkspaceDto>> GetListAsync(WorkspaceGetListInput input)
    {
        // Sorting falls back to the Id property name when none is given; skip and max count are
        // passed straight through.
        var entities = await Repository.GetFilteredPagedListAsync(
            input.SkipCount,
            input.MaxResultCount,
            input.Sorting ?? nameof(Workspace.Id),
            input.Filter).ConfigureAwait(false);

        // The total comes from a separate count with the same filter, so it reflects all matches,
        // not just the page size.
        return new PagedResultDto<WorkspaceDto>(
            await Repository.GetFilteredCountAsync(input.Filter).ConfigureAwait(false),
            ObjectMapper.Map<List<Workspace>, List<WorkspaceDto>>(entities));
    }

    /// <inheritdoc />
    [Authorize("AIManagement.Workspaces")]
    public virtual async Task<PagedResultDto<WorkspaceProviderDto>> GetProvidersAsync(string applicationName, WorkspaceGetProvidersInput? input = null)
    {
        // One ApplicationAIProvider record is looked up by exact application name; when none
        // exists an empty page is returned.
        var applicationProviders = await ApplicationAIProviderRepository.FindAsync(
            x => x.ApplicationName == applicationName).ConfigureAwait(false);

        if (applicationProviders == null)
        {
            return new PagedResultDto<WorkspaceProviderDto>(0, []);
        }
        
        // Each supported provider string serves as both key and display name. The total equals the
        // item count, so the result is the whole list, unpaged.
        var items = applicationProviders.SupportedProviders.Select(x => new WorkspaceProviderDto
        {
            Provider = x,
            DisplayName = x
        }).ToArray();
      
        return new PagedResultDto<WorkspaceProviderDto>(items.Length, items);

    }


    [Authorize("AIManagement.Workspaces")]
    public virtual Task<PagedResultDto<WorkspaceProviderDto>> GetProvidersAsync(WorkspaceGetProvidersInput input)
    {
        // A null application name becomes the empty string, which is then matched against stored
        // application names.
        var applicationName = ApplicationInfoAccessor.ApplicationName ?? string.Empty;
        return GetProvidersAsync(applicationName, input);
    }

    /// <inheritdoc />
    [Authorize("AIManagement.Workspaces")]
    public virtual async Task<PagedResultDto<EmbedderProviderDto>> GetEmbedderProvidersAsync(string applicationName)
    {
        // Same lookup as GetProvidersAsync, but reading SupportedEmbedderProviders.
        var applicationProviders = await ApplicationAIProviderRepository.FindAsync(
            x => x.ApplicationName == applicationName).ConfigureAwait(false);

        if (applicationProviders == null)
        {
            return new PagedResultDto<EmbedderProviderDto>(0, []);
        }

        // Provider and display name are the same raw string; no paging is applied.
        var items = applicationProviders.SupportedEmbedderProviders.Select(x => new EmbedderProviderDto
        {
            Provider = x,
            DisplayName = x
        }).ToArray();

        return new PagedResultDto<EmbedderProviderDto>(items.Length, items);
    }

    [Authorize("AIManagement.Workspaces")]
    public virtual Task<PagedResultDto<EmbedderProviderDto>> GetEmbedderProvidersAsync()
    {
        // Null application name becomes the empty string before the lookup.
        var applicationName = ApplicationInfoAccessor.ApplicationName ?? string.Empty;
        return GetEmbedderProvidersAsync(applicationName);
    }

    /// <inheritdoc />
    [Authorize("AIManagement.Workspaces")]
    public virtual async Task<PagedResultDto<VectorStoreProviderDto>> GetVectorStoreProvidersAsync(string applicationName)
    {
        // Same lookup pattern, reading SupportedVectorStoreProviders; a missing record gives an
        // empty page.
        var applicationProviders = await ApplicationAIProviderRepository.FindAsync(
            x => x.ApplicationName == applicationName).ConfigureAwait(false);

        if (applicationProviders == null)
        {
            return new PagedResultDto<VectorStoreProviderDto>(0, []);
        }

        // The raw provider string serves as both key and display name; the total equals the item
        // count.
        var items = applicationProviders.SupportedVectorStoreProviders.Select(x => new VectorStoreProviderDto
        {
            Provider = x,
            DisplayName = x
        }).ToArray();

        return new PagedResultDto<VectorStoreProviderDto>(items.Length, items);
    }

    /// <inheritdoc />
    [Authorize("AIManagement.Workspaces")]
    public virtual Task<PagedResultDto<VectorStoreProviderDto>> GetVectorStoreProvidersAsync()
    {
        // Null application name becomes the empty string before the lookup.
        var applicationName = ApplicationInfoAccessor.ApplicationName ?? string.Empty;
        return GetVectorStoreProvidersAsync(applicationName);
    }

    /// <inheritdoc />
    [Authorize("AIManagement.Workspaces.Create")]
    public virtual async Task<WorkspaceDetailDto> DuplicateAsync(Guid id, WorkspaceDuplicateInput input)
    {
        // The source workspace is only read; it is never changed.
        var sourceWorkspace = await Repository.GetAsync(id).ConfigureAwait(false);

        // Null provider or model on the source becomes the empty string for the manager call; the
        // new name comes from the input.
        var workspace = await ApplicationWorkspaceManager.CreateAsync(
            input.Name, 
            sourceWorkspace.Provider ?? string.Empty, 
            sourceWorkspace.ModelName ?? string.Empty).ConfigureAwait(false);
        // Unlike CreateAsync, the copy also takes RequiredPermissionName and ApplicationName.
        // IsSystem and MCP server connections are not copied here.
        workspace.ApiKey = sourceWorkspace.ApiKey;
        workspace.ApiBaseUrl = sourceWorkspace.ApiBaseUrl;
        workspace.RequiredPermissionName = sourceWorkspace.RequiredPermissionName;
        workspace.Description = sourceWorkspace.Description;
        workspace.SystemPrompt = sourceWorkspace.SystemPrompt;
        workspace.Temperature = sourceWorkspace.Temperature;
        workspace.IsActive = sourceWorkspace.IsActive;
        workspace.OverrideSystemConfiguration = sourceWorkspace.OverrideSystemConfiguration;
        workspace.ApplicationName = sourceWorkspace.ApplicationName;
        workspace.EmbedderProvider = sourceWorkspace.EmbedderProvider;
        workspace.EmbedderModelName = sourceWorkspace.EmbedderModelName;
        workspace.EmbedderApiKey = sourceWorkspace.EmbedderApiKey;
        workspace.EmbedderApiBaseUrl = sourceWorkspace.EmbedderApiBaseUrl;
        workspace.VectorStoreProvider = sourceWorkspace.VectorStoreProvider;
        workspace.VectorStoreSettings = sourceWorkspace.VectorStoreSettings;

        // The copy is inserted without a call to VectorStoreInitializer, unlike CreateAsync.
        var duplicatedWorkspace = await Repository.InsertAsync(workspace).ConfigureAwait(false);
        return ObjectMapper.Map<Workspace, WorkspaceDetailDto>(duplicatedWorkspace);
    }

    /// <inheritdoc />
    [Authorize("AIManagement.Workspaces")]
    public virtual async Task<List<WorkspaceMcpServerDto>> GetMcpServerConnectionsAsync(Guid workspaceId)
    {
        var workspace = await Repository.GetAsync(workspaceId).ConfigureAwait(false);
        // Server ids are read from the workspace's own connection collection.
        var mcpServerIds = workspace.McpServerConnections.Select(x => x.McpServerId).ToList();
        
        // With no connections, returns early and skips the server query.
        if (mcpServerIds.Count == 0)
        {
            return [];
        }

        // Servers are keyed by Id for lookup while walking the connections.
        var mcpServers = (await McpServerRepository.GetListByIdsAsync(mcpServerIds).ConfigureAwait(false))
            .ToDictionary(x => x.Id);
        
        var result = new List<WorkspaceMcpServerDto>();
        // Newest connection first. A connection whose server is not in the fetched list is left
        // out of the result silently.
        foreach (var connection in workspace.McpServerConnections.OrderByDescending(x => x.CreationTime))
        {
            if (mcpServers.TryGetValue(connection.McpServerId, out var mcpServer))
            {
                result.Add(new WorkspaceMcpServerDto
                {
                    WorkspaceId = connection.WorkspaceId,
                    McpServerId = connection.McpServerId,
                    IsEnabled = connection.IsEnabled,
                    CreationTime = connection.CreationTime,
                    CreatorId = connection.CreatorId,
                    McpServer = ObjectMapper.Map<McpServer, McpServerDto>(mcpServer)
                });
            }
        }
        
        return result;
    }

    /// <inheritdoc />
    [Authorize("AIManagement.Workspaces.Update")]
    public virtual async Task<WorkspaceMcpServerDto> AddMcpServerConnectionAsync(Guid workspaceId, WorkspaceMcpServerConnectionInput input)
    {
        var workspace = await Repository.GetAsync(workspaceId).ConfigureAwait(false);
        // The server is loaded up front and reused to fill the returned DTO's McpServer field.
        var mcpServer = await McpServerRepository.GetAsync(input.McpServerId).ConfigureAwait(false);
        
        // The connection is attached to the workspace in memory and becomes persistent only
        // through the UpdateAsync that follows.
        var connection = ApplicationWorkspaceManager.AddMcpServerConnection(workspace, input.McpServerId, input.IsEnabled);
        await Repository.UpdateAsync(workspace).ConfigureAwait(false);

        return new WorkspaceMcpServerDto
        {
            WorkspaceId = connection.WorkspaceId,
            McpServerId = connection.McpServerId,
            IsEnabled = connection.IsEnabled,
            CreationTime = connection.CreationTime,
            CreatorId = connection.CreatorId,
            McpServer = ObjectMapper.Map<McpServer, McpServerDto>(mcpServer)
        };
    }

    /// <inheritdoc />
    [Authorize("AIManagement.Workspaces.Update")]
    public virtual async Task<WorkspaceMcpServerDto> UpdateMcpServerConnectionAsync(Guid workspaceId, WorkspaceMcpServerUpdateInput input)
    {
        var workspace = await Repository.GetAsync(workspaceId).ConfigureAwait(false);
        // Looks up the existing connection by server id; a missing link raises BusinessException
        // with the server id and workspace name as data.
        var connection = workspace.GetMcpServerConnection(input.McpServerId);
        
        if (connection == null)
        {
            throw new BusinessException("AIManagement:McpServerNotConnectedToWorkspace")
                .WithData("McpServerName", input.McpServerId)
                .WithData("WorkspaceName", workspace.Name);
        }
        
        // Only IsEnabled changes; the workspace is saved to persist the modified connection.
        connection.IsEnabled = input.IsEnabled;
        await Repository.UpdateAsync(workspace).ConfigureAwait(false);

        // The server is fetched after the save, only to fill the returned DTO.
        var mcpServer = await McpServerRepository.GetAsync(input.McpServerId).ConfigureAwait(false);
       

        return new WorkspaceMcpServerDto
        {
            WorkspaceId = connection.WorkspaceId,
            McpServerId = connection.McpServerId,
            IsEnabled = connection.IsEnabled,
            CreationTime = connection.CreationTime,
            CreatorId = connection.CreatorId,
            McpServer = ObjectMapper.Map<McpServer, McpServerDto>(mcpServer)
        };
    }

    /// <inheritdoc />
    [Authorize("AIManagement.Workspaces.Update")]
    public virtual async Task RemoveMcpServerConnectionAsync(Guid workspaceId, Guid mcpServerId)
    {
        var workspace = await Repository.GetAsync(workspaceId).ConfigureAwait(false);
        
        // The manager removes the link in memory, and UpdateAsync persists the change.
        ApplicationWorkspaceManager.RemoveMcpServerConnection(workspace, mcpServerId);
        await Repository.UpdateAsync(workspace).ConfigureAwait(false);
    }
}
