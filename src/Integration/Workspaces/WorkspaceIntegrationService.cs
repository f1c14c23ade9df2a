/*
 * Forwards a workspace sync request to IWorkspaceSaver in one call. The application name and the
 * supported provider, embedder provider and vector-store provider lists pass through unchanged,
 * while each incoming workspace is reduced to a WorkspaceItemInfo carrying only its name.
 */
using System.Linq;
using System.Threading.Tasks;
using Ixtetor.AIManagement.Workspaces;
using Ixtetor.Vcp;

namespace Ixtetor.AIManagement.Integration.Workspaces;

[IntegrationService]
public class WorkspaceIntegrationService : AIManagementAppService, IWorkspaceIntegrationService
{
    public WorkspaceIntegrationService(
        IWorkspaceSaver workspaceSaver)
    {
        WorkspaceSaver = workspaceSaver;
    }

    protected IWorkspaceSaver WorkspaceSaver { get; }

    public virtual async Task SaveWorkspacesAsync(WorkspaceIntegrationSaveInput input)
    {
        await WorkspaceSaver.SaveAsync(
            input.ApplicationName,
            input.SupportedProviders,
            input.Workspaces.Select(x => new WorkspaceItemInfo { Name = x.Name }),
            input.SupportedEmbedderProviders,
            input.SupportedVectorStoreProviders
        ).ConfigureAwait(false);
    }
}
