using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixtetor.AIManagement.Workspaces;
using Ixtetor.Vcp;

namespace Ixtetor.AIManagement.VectorStores;

/// <summary>
/// Makes the vector store of a workspace for one provider, named by ProviderName.
/// </summary>
public interface IVectorStoreFactory
{
    string ProviderName { get; }

    IVectorStore Create(Workspace workspace);
}

public interface IVectorStore
{
    Task InitializeAsync();

    Task UpsertAsync(IEnumerable<VectorStoreChunk> chunks);

    Task<int> DeleteByDataSourceIdAsync(Guid dataSourceId);

    Task<int> DeleteByWorkspaceIdAsync(Guid workspaceId);

    Task<List<VectorStoreSearchResult>> SearchAsync(Guid workspaceId, ReadOnlyMemory<float> vector, int top);
}

public class VectorStoreChunk
{
    public Guid WorkspaceId { get; set; }

    public Guid DataSourceId { get; set; }

    public string FileName { get; set; } = string.Empty;

    public int ChunkIndex { get; set; }

    public string Text { get; set; } = string.Empty;

    public float[] Vector { get; set; } = [];
}

public record VectorStoreSearchResult(VectorStoreChunk Chunk, double Score);

public class VectorStoreResolver(IEnumerable<IVectorStoreFactory> factories)
{
    /// <summary>
    /// Routes by the workspace's vector store provider name to the factory registered for it.
    /// </summary>
    public virtual Task<IVectorStore> ResolveAsync(Workspace workspace)
    {
        var factory = factories.FirstOrDefault(x => x.ProviderName == workspace.VectorStoreProvider)
            ?? throw new BusinessException("AIManagement:VectorStoreProviderNotFound").WithData("Provider", workspace.VectorStoreProvider);
        return Task.FromResult(factory.Create(workspace));
    }
}

public class VectorStoreInitializer(VectorStoreResolver vectorStoreResolver)
{
    /// <summary>
    /// Prepares the store that the workspace names; a workspace with no provider has none.
    /// </summary>
    public virtual async Task InitializeForWorkspaceAsync(Workspace workspace)
    {
        if (string.IsNullOrWhiteSpace(workspace.VectorStoreProvider))
        {
            return;
        }
        var vectorStore = await vectorStoreResolver.ResolveAsync(workspace).ConfigureAwait(false);
        await vectorStore.InitializeAsync().ConfigureAwait(false);
    }
}
