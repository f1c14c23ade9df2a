using System;
using System.Threading.Tasks;
using Ixtetor.AIManagement.VectorStores;
using Ixtetor.AIManagement.Workspaces;
using Ixtetor.Vcp.BlobStoring;

namespace Ixtetor.AIManagement.WorkspaceDataSources;

public class WorkspaceDataSourceManager(
    IWorkspaceDataSourceRepository repository,
    IWorkspaceRepository workspaceRepository,
    IBlobContainer<WorkspaceDataSourceBlobContainer> blobContainer,
    VectorStoreResolver vectorStoreResolver)
{
    /// <summary>
    /// Makes a data source of an existing workspace; its blob is named after its id.
    /// </summary>
    public virtual async Task<WorkspaceDataSource> CreateAsync(Guid workspaceId, string fileName, string contentType)
    {
        await workspaceRepository.GetAsync(workspaceId);
        var id = Guid.NewGuid();
        return new WorkspaceDataSource(id, workspaceId, fileName, contentType, id.ToString("N"));
    }

    /// <summary>
    /// Removes the data source's chunks from its workspace's vector store, its blob and its row.
    /// </summary>
    public virtual async Task DeleteAsync(WorkspaceDataSource dataSource)
    {
        var workspace = await workspaceRepository.FindAsync(x => x.Id == dataSource.WorkspaceId);
        if (!string.IsNullOrWhiteSpace(workspace?.VectorStoreProvider))
        {
            var vectorStore = await vectorStoreResolver.ResolveAsync(workspace);
            await vectorStore.DeleteByDataSourceIdAsync(dataSource.Id);
        }
        await blobContainer.DeleteAsync(dataSource.BlobName);
        await repository.DeleteAsync(dataSource);
    }
}
