/*
 * Contract through which an application saves, in one call, its name, the chat, embedder and
 * vector-store provider names it supports, and the workspaces it uses.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixtetor.AIManagement.Workspaces;

namespace Ixtetor.AIManagement.Integration.Workspaces;

public interface IWorkspaceIntegrationService
{
    Task SaveWorkspacesAsync(WorkspaceIntegrationSaveInput input);
}

/// <summary>
/// An application's supported providers and the workspaces it uses, by name.
/// </summary>
public class WorkspaceIntegrationSaveInput
{
    public string ApplicationName { get; set; } = string.Empty;

    public List<string> SupportedProviders { get; set; } = [];

    public List<WorkspaceItemInfo> Workspaces { get; set; } = [];

    public List<string> SupportedEmbedderProviders { get; set; } = [];

    public List<string> SupportedVectorStoreProviders { get; set; } = [];
}
