/*
 * Records, per application name, which chat, embedder and vector-store providers it supports, and
 * seeds its named workspaces. First the provider record is found by application name, or inserted
 * when missing, and its three lists are overwritten with the given ones. Each named workspace is
 * then looked up by name. A taken name is skipped; otherwise a new workspace is made through
 * ApplicationWorkspaceManager with the first supported chat provider, marked as a system workspace
 * of that application and inserted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixtetor.AIManagement.ApplicationWorkspaceProviders;
using Ixtetor.Vcp.Domain.Repositories;

namespace Ixtetor.AIManagement.Workspaces;

public interface IWorkspaceSaver
{
    Task SaveAsync(
        string applicationName,
        IEnumerable<string> supportedProviders,
        IEnumerable<WorkspaceItemInfo> workspaces,
        IEnumerable<string> supportedEmbedderProviders,
        IEnumerable<string> supportedVectorStoreProviders);
}

/// <summary>
/// Carries only a name, so every other setting of a seeded workspace comes from the creation path.
/// </summary>
public class WorkspaceItemInfo
{
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Stores an application's provider lists, replacing the earlier ones, and creates each of its named
/// workspaces once, as a system workspace of that application.
/// </summary>
public class WorkspaceSaver(
    IRepository<ApplicationAIProvider, Guid> applicationAIProviderRepository,
    IWorkspaceRepository workspaceRepository,
    ApplicationWorkspaceManager applicationWorkspaceManager) : IWorkspaceSaver
{
    public virtual async Task SaveAsync(
        string applicationName,
        IEnumerable<string> supportedProviders,
        IEnumerable<WorkspaceItemInfo> workspaces,
        IEnumerable<string> supportedEmbedderProviders,
        IEnumerable<string> supportedVectorStoreProviders)
    {
        // Find-or-insert: the first call for an application makes its record with a fresh id, and
        // later calls reuse that record.
        var providers = await applicationAIProviderRepository.FindAsync(x => x.ApplicationName == applicationName).ConfigureAwait(false)
                        ?? await applicationAIProviderRepository.InsertAsync(new ApplicationAIProvider(Guid.NewGuid(), applicationName)).ConfigureAwait(false);
        // The lists are replaced, not merged, so an empty sequence clears what was stored; ToList
        // copies each sequence, so later changes to the caller's collections don't reach the
        // record.
        providers.SupportedProviders = supportedProviders.ToList();
        providers.SupportedEmbedderProviders = supportedEmbedderProviders.ToList();
        providers.SupportedVectorStoreProviders = supportedVectorStoreProviders.ToList();
        await applicationAIProviderRepository.UpdateAsync(providers).ConfigureAwait(false);

        foreach (var item in workspaces)
        {
            // The name lookup covers all workspaces, not only this application's, so a workspace
            // with that name from anywhere stops the seed, and that workspace is left as it is.
            if (await workspaceRepository.FindByNameAsync(item.Name).ConfigureAwait(false) != null)
            {
                continue;
            }

            // The provider is the first supported chat provider; for example, ["first", "second"]
            // gives "first", and an empty list gives an empty string. The model name is always
            // empty.
            var workspace = await applicationWorkspaceManager
                .CreateAsync(item.Name, providers.SupportedProviders.FirstOrDefault() ?? string.Empty, string.Empty)
                .ConfigureAwait(false);
            // Both are set on the new object before InsertAsync stores it.
            workspace.ApplicationName = applicationName;
            workspace.IsSystem = true;
            await workspaceRepository.InsertAsync(workspace).ConfigureAwait(false);
        }
    }
}
