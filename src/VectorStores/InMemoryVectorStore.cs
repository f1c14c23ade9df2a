/*
 * Keeps workspace document chunks in process memory as the vector store of the "InMemory"
 * provider. The factory reads the collection name from the workspace's settings JSON and gives
 * each store the factory's shared dictionary, so stores built for the same collection name work on
 * one list. Each store locks that list for adds, deletes and searches, and ranks search hits by
 * cosine similarity.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics.Tensors;
using System.Text.Json;
using System.Threading.Tasks;
using Ixtetor.AIManagement.Workspaces;
using Ixtetor.Vcp;

namespace Ixtetor.AIManagement.VectorStores;

/// <summary>
/// The "InMemory" provider: its settings name a collection, {"CollectionName": "..."}, held in this
/// process.
/// </summary>
public class InMemoryVectorStoreFactory : IVectorStoreFactory
{
    public string ProviderName => "InMemory";

    /// <summary>
    /// Shared by every store this factory creates; keys are collection names and values are their
    /// chunk lists.
    /// </summary>
    public ConcurrentDictionary<string, List<VectorStoreChunk>> Collections { get; } = new();

    public IVectorStore Create(Workspace workspace)
    {
        // Missing settings become "{}", and the Web options match property names without regard to
        // case, so "collectionName" also works.
        var settings = JsonSerializer.Deserialize<InMemoryVectorStoreSettings>(workspace.VectorStoreSettings ?? "{}", JsonSerializerOptions.Web);
        // Covers a missing, empty or whitespace name as well as settings that deserialize to null.
        if (string.IsNullOrWhiteSpace(settings?.CollectionName))
        {
            throw new BusinessException("AIManagement:VectorStoreCollectionNameRequired").WithData("Provider", ProviderName);
        }
        return new InMemoryVectorStore(settings.CollectionName, Collections);
    }
}

public class InMemoryVectorStoreSettings
{
    public string? CollectionName { get; set; }
}

public class InMemoryVectorStore(string collectionName, ConcurrentDictionary<string, List<VectorStoreChunk>> collections) : IVectorStore
{
    /// <summary>
    /// GetOrAdd makes the list on first use, so the store works even if InitializeAsync was never
    /// called.
    /// </summary>
    protected List<VectorStoreChunk> Collection => collections.GetOrAdd(collectionName, _ => []);

    public Task InitializeAsync()
    {
        // TryAdd leaves an existing collection and its chunks in place.
        collections.TryAdd(collectionName, []);
        return Task.CompletedTask;
    }

    public Task UpsertAsync(IEnumerable<VectorStoreChunk> chunks)
    {
        // The list itself is the lock, shared by every store on the same collection name.
        lock (Collection)
        {
            // Chunks are appended as given; existing chunks are kept, so adding the same chunks
            // twice stores two copies.
            Collection.AddRange(chunks);
        }
        return Task.CompletedTask;
    }

    public Task<int> DeleteByDataSourceIdAsync(Guid dataSourceId) => Delete(x => x.DataSourceId == dataSourceId);

    public Task<int> DeleteByWorkspaceIdAsync(Guid workspaceId) => Delete(x => x.WorkspaceId == workspaceId);

    /// <summary>
    /// The workspace's chunks most like the vector first, by cosine similarity.
    /// </summary>
    public Task<List<VectorStoreSearchResult>> SearchAsync(Guid workspaceId, ReadOnlyMemory<float> vector, int top)
    {
        // Only chunks whose vector length equals the query's are scored, since cosine similarity
        // needs equal lengths. For query [1,0], chunks [1,0] and [0.6,0.8] score 1 and 0.6, so top
        // 1 returns only the first.
        lock (Collection)
        {
            // ToList runs inside the lock, so no add or delete changes the list while it is read.
            return Task.FromResult(Collection
                .Where(x => x.WorkspaceId == workspaceId && x.Vector.Length == vector.Length)
                .Select(x => new VectorStoreSearchResult(x, TensorPrimitives.CosineSimilarity(x.Vector, vector.Span)))
                .OrderByDescending(x => x.Score)
                .Take(top)
                .ToList());
        }
    }

    /// <summary>
    /// Returns how many chunks were removed; zero when none match.
    /// </summary>
    protected Task<int> Delete(Predicate<VectorStoreChunk> match)
    {
        lock (Collection)
        {
            return Task.FromResult(Collection.RemoveAll(match));
        }
    }
}
