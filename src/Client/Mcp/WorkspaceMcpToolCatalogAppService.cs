/*
 * Builds a per-workspace list of MCP servers and their cached tool catalogs, but only for callers
 * allowed to use that workspace. GetAsync first runs CheckPermissionAsync, then loads the
 * workspace's MCP server configurations and looks up each one's cached catalog by server id and a
 * fingerprint computed from the configuration. A cache hit supplies the tools, while a miss is
 * flagged as stale or unverified, so this code never queries a server itself.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Ixtetor.AIManagement.Mcp;
using Ixtetor.AIManagement.Workspaces;
using Ixtetor.AIManagement.Workspaces.Configuration;

namespace Ixtetor.AIManagement.Client.Mcp;

public class WorkspaceMcpToolCatalogAppService : AIManagementAppService, IWorkspaceMcpToolCatalogAppService
{
    protected IMcpServerConfigurationStore McpServerConfigurationStore { get; }
    protected IMcpToolCatalogCache ToolCatalogCache { get; }
    protected IWorkspaceConfigurationStore WorkspaceConfigurationStore { get; }
    protected Vcp.Authorization.Permissions.Resources.IResourcePermissionChecker ResourcePermissionChecker { get; }

    public WorkspaceMcpToolCatalogAppService(
        IMcpServerConfigurationStore mcpServerConfigurationStore,
        IMcpToolCatalogCache toolCatalogCache,
        IWorkspaceConfigurationStore workspaceConfigurationStore,
        Vcp.Authorization.Permissions.Resources.IResourcePermissionChecker resourcePermissionChecker)
    {
        McpServerConfigurationStore = mcpServerConfigurationStore;
        ToolCatalogCache = toolCatalogCache;
        WorkspaceConfigurationStore = workspaceConfigurationStore;
        ResourcePermissionChecker = resourcePermissionChecker;
    }

    public virtual async Task<WorkspaceMcpToolCatalogDto> GetAsync(string workspaceName, CancellationToken cancellationToken = default)
    {
        // This runs before any configuration is read, so an unknown workspace or a denied caller
        // throws and no catalog data is returned.
        await CheckPermissionAsync(workspaceName).ConfigureAwait(false);

        var result = new WorkspaceMcpToolCatalogDto();
        var configs = await McpServerConfigurationStore.GetByWorkspaceAsync(workspaceName, cancellationToken).ConfigureAwait(false);

        foreach (var config in configs)
        {
            var entry = new WorkspaceMcpServerToolCatalogEntryDto
            {
                McpServerId = config.McpServerId,
                ServerName = config.Name,
            };

            // The cache is keyed by both server id and this fingerprint, so an entry stored under
            // a different fingerprint for the same server counts as a miss.
            var fingerprint = McpToolCatalogFingerprint.Compute(config);
            var cached = await ToolCatalogCache.GetOrNullAsync(config.McpServerId, fingerprint, cancellationToken).ConfigureAwait(false);
            if (cached != null)
            {
                entry.FromCache = true;
                entry.StaleOrUnverified = false;
                entry.Tools = cached.Tools.Select(t => new WorkspaceMcpToolDescriptorDto
                {
                    Name = t.Name,
                    Description = t.Description,
                    ParametersSchema = t.ParametersSchema,
                }).ToList();
            }
            else
            {
                // On a miss no tools are filled in here, and ErrorMessage is cleared because no
                // fetch was attempted.
                entry.FromCache = false;
                entry.StaleOrUnverified = true;
                entry.ErrorMessage = null;
            }

            result.Servers.Add(entry);
        }

        return result;
    }

    protected virtual async Task CheckPermissionAsync(string workspaceName)
    {
        var workspaceConfiguration = await WorkspaceConfigurationStore.GetOrNullAsync(workspaceName).ConfigureAwait(false);
        // A missing workspace throws not-found before any grant is checked.
        if (workspaceConfiguration == null)
        {
            throw new Vcp.Domain.Entities.EntityNotFoundException(typeof(Workspace), workspaceName);
        }

        // Three grants are tried in order: the global playground permission, then the workspace's
        // required permission, then the consume resource permission on the workspace id. The first
        // grant that holds returns.
        if (await AuthorizationService.IsGrantedAsync("AIManagement.Workspaces.Playground").ConfigureAwait(false))
        {
            return;
        }

        // A null or empty required permission skips this check rather than granting access.
        if (!workspaceConfiguration.RequiredPermissionName.IsNullOrEmpty() &&
            await AuthorizationService.IsGrantedAnyAsync(workspaceConfiguration.RequiredPermissionName!).ConfigureAwait(false))
        {
            return;
        }

        // The resource check needs a workspace id, so a configuration without one can pass only
        // through the two checks above.
        if (workspaceConfiguration.WorkspaceId.HasValue &&
            await ResourcePermissionChecker.IsGrantedAsync(
                    "Ixtetor.AIManagement.Workspaces.Workspace.Consume",
                    "Ixtetor.AIManagement.Workspaces.Workspace",
                    workspaceConfiguration.WorkspaceId.Value.ToString())
                .ConfigureAwait(false))
        {
            return;
        }

        // Reaching this point means no grant held, and the exception carries the consume policy
        // name in its data.
        throw new Vcp.Authorization.VcpAuthorizationException(null, "Ixtetor.Authorization:010002", null)
            .WithData("PolicyName", "Ixtetor.AIManagement.Workspaces.Workspace.Consume");
    }
}
