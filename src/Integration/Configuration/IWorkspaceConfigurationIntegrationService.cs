/*
 * Looks up a workspace's chat-client settings by name; the result may be null.
 */
using System.Threading.Tasks;
using Ixtetor.AIManagement.Factory;

namespace Ixtetor.AIManagement.Integration.Configuration;

public interface IWorkspaceConfigurationIntegrationService
{
    Task<ChatClientCreationConfiguration?> GetAsync(string name);
}
