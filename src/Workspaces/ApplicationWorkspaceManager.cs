/*
 * Enforces workspace naming and MCP connection rules on workspace objects before they are saved.
 * Creating and renaming both check the name through the repository, treating a match on the
 * workspace's own id as no conflict. Connections are added to and removed from the workspace's own
 * collection, so they reach storage when the caller saves the workspace; nothing here saves.
 */
using System;
using System.Threading.Tasks;
using Ixtetor.Vcp;
using Ixtetor.Vcp.Timing;

namespace Ixtetor.AIManagement.Workspaces;

/// <summary>
/// Keeps the workspace rules: a name belongs to one workspace, and a server is connected to a
/// workspace at most once.
/// </summary>
public class ApplicationWorkspaceManager(IWorkspaceRepository workspaceRepository, IClock clock)
{
    public virtual async Task<Workspace> CreateAsync(string name, string provider, string modelName)
    {
        // A null id means any workspace with this name is a conflict.
        await CheckNameAsync(name, null).ConfigureAwait(false);
        return new Workspace(Guid.NewGuid(), name, provider, modelName);
    }

    public virtual async Task SetNameAsync(Workspace workspace, string name)
    {
        await CheckNameAsync(name, workspace.Id).ConfigureAwait(false);
        workspace.Name = name;
    }

    public virtual WorkspaceMcpServerConnection AddMcpServerConnection(Workspace workspace, Guid mcpServerId, bool isEnabled)
    {
        // A non-null connection for this server means it is already attached, so a second add
        // throws instead of making a duplicate.
        if (workspace.GetMcpServerConnection(mcpServerId) != null)
        {
            throw new BusinessException("AIManagement:McpServerAlreadyConnectedToWorkspace")
                .WithData("McpServerName", mcpServerId)
                .WithData("WorkspaceName", workspace.Name);
        }

        // The connection is stamped with the clock's current time.
        var connection = new WorkspaceMcpServerConnection(workspace.Id, mcpServerId, isEnabled, clock.Now);
        workspace.McpServerConnections.Add(connection);
        return connection;
    }

    public virtual void RemoveMcpServerConnection(Workspace workspace, Guid mcpServerId)
    {
        // Removing a server that is not connected throws instead of doing nothing.
        var connection = workspace.GetMcpServerConnection(mcpServerId)
            ?? throw new BusinessException("AIManagement:McpServerNotConnectedToWorkspace")
                .WithData("McpServerName", mcpServerId)
                .WithData("WorkspaceName", workspace.Name);
        workspace.McpServerConnections.Remove(connection);
    }

    protected virtual async Task CheckNameAsync(string name, Guid? workspaceId)
    {
        var existing = await workspaceRepository.FindByNameAsync(name).ConfigureAwait(false);
        if (existing != null && existing.Id != workspaceId)
        {
            throw new BusinessException("AIManagement:WorkspaceNameAlreadyExists").WithData("Name", name);
        }
    }
}
