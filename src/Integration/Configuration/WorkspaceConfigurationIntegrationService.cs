/*
 * Exposes workspace chat-client configuration to other modules: GetAsync passes the name straight
 * to WorkspaceConfigurationStore.GetOrNullAsync and returns its result, which may be null, with no
 * lookup or checks of its own.
 */
using System.Threading.Tasks;
using Ixtetor.AIManagement.Factory;
using Ixtetor.AIManagement.Workspaces.Configuration;
using Ixtetor.Vcp;

namespace Ixtetor.AIManagement.Integration.Configuration;

[IntegrationService]
public class WorkspaceConfigurationIntegrationService : AIManagementAppService, IWorkspaceConfigurationIntegrationService
{
    public WorkspaceConfigurationIntegrationService(
        WorkspaceConfigurationStore workspaceConfigurationStore)
    {
        WorkspaceConfigurationStore = workspaceConfigurationStore;
    }

    protected WorkspaceConfigurationStore WorkspaceConfigurationStore { get; }


    public virtual Task<ChatClientCreationConfiguration?> GetAsync(string name) => WorkspaceConfigurationStore.GetOrNullAsync(name);
}
