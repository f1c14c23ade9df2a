/*
 * Looks up a workspace by name and copies its chat settings into a
 * ChatClientCreationConfiguration, the object chat clients are built from.
 */
using System.Threading.Tasks;
using Ixtetor.AIManagement.Factory;

namespace Ixtetor.AIManagement.Workspaces.Configuration;

public interface IWorkspaceConfigurationStore
{
    Task<ChatClientCreationConfiguration?> GetOrNullAsync(string name);
}

/// <summary>
/// Reads a workspace's configuration by its name; null when no workspace has that name.
/// </summary>
public class WorkspaceConfigurationStore(IWorkspaceRepository workspaceRepository) : IWorkspaceConfigurationStore
{
    public virtual async Task<ChatClientCreationConfiguration?> GetOrNullAsync(string name)
    {
        var workspace = await workspaceRepository.FindByNameAsync(name).ConfigureAwait(false);
        // WorkspaceId is always filled here, which ChatClientResolver relies on when it loads the
        // workspace by that id; later changes to the workspace's properties do not reach this new
        // object.
        return workspace == null
            ? null
            : new ChatClientCreationConfiguration
            {
                WorkspaceId = workspace.Id,
                Name = workspace.Name,
                Provider = workspace.Provider,
                ModelName = workspace.ModelName,
                ApiKey = workspace.ApiKey,
                ApiBaseUrl = workspace.ApiBaseUrl,
                SystemPrompt = workspace.SystemPrompt,
                Temperature = workspace.Temperature,
                IsActive = workspace.IsActive,
                RequiredPermissionName = workspace.RequiredPermissionName
            };
    }
}
