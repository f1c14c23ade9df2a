/*
 * Turns a workspace name into a ready chat client. ResolveAsync reads the workspace's
 * configuration, rejects an unknown or inactive workspace, picks the chat client factory whose
 * provider name matches, and wraps the client so each call gets the workspace's system prompt,
 * temperature and tools, with tool calls run automatically. When a workspace has both an embedder
 * and a vector store, it gets a document search tool whose hits are also recorded in the RAG
 * source collector.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixtetor.AIManagement.Chat;
using Ixtetor.AIManagement.Embeddings;
using Ixtetor.AIManagement.Rag;
using Ixtetor.AIManagement.VectorStores;
using Ixtetor.AIManagement.Workspaces.Configuration;
using Ixtetor.Vcp;
using Ixtetor.Vcp.Domain.Entities;
using Microsoft.Extensions.AI;

namespace Ixtetor.AIManagement.Workspaces.Resolver;

public interface IChatClientResolver
{
    Task<IChatClient> ResolveAsync(string workspaceName);
}

/// <summary>
/// Builds a workspace's chat client: its provider's client with its system prompt and temperature,
/// calling the tools that the workspace has.
/// </summary>
public class ChatClientResolver(
    IWorkspaceConfigurationStore workspaceConfigurationStore,
    IEnumerable<IChatClientFactory> chatClientFactories,
    IWorkspaceRepository workspaceRepository,
    EmbeddingClientResolver embeddingClientResolver,
    VectorStoreResolver vectorStoreResolver,
    IRagSourceCollector ragSourceCollector) : IChatClientResolver
{
    public virtual async Task<IChatClient> ResolveAsync(string workspaceName)
    {
        // An unknown name raises EntityNotFoundException rather than returning null.
        var configuration = await workspaceConfigurationStore.GetOrNullAsync(workspaceName).ConfigureAwait(false)
            ?? throw new EntityNotFoundException(typeof(Workspace), workspaceName);
        if (!configuration.IsActive)
        {
            throw new BusinessException("AIManagement:WorkspaceNotActive").WithData("WorkspaceName", workspaceName);
        }

        // Provider names are compared with ==, so they must match exactly.
        var factory = chatClientFactories.FirstOrDefault(x => x.ProviderName == configuration.Provider)
            ?? throw new BusinessException("AIManagement:ChatProviderNotFound").WithData("Provider", configuration.Provider);
        // WorkspaceConfigurationStore always sets WorkspaceId, so the ! holds for configurations
        // from that store.
        var workspace = await workspaceRepository.GetAsync(configuration.WorkspaceId!.Value).ConfigureAwait(false);
        var tools = GetTools(workspace);

        return factory.Create(configuration).AsBuilder()
            .ConfigureOptions(options =>
            {
                // ??= keeps any instructions or temperature the caller set on the request; the
                // workspace values only fill gaps.
                options.Instructions ??= configuration.SystemPrompt;
                options.Temperature ??= configuration.Temperature;
                if (tools.Count > 0)
                {
                    // Tools the caller passed come first and the workspace's tools are added after
                    // them rather than replacing them.
                    options.Tools = [.. options.Tools ?? [], .. tools];
                }
            })
            .UseFunctionInvocation()
            .Build();
    }

    /// <summary>
    /// A workspace with an embedder and a vector store can search its documents.
    /// </summary>
    protected virtual List<AITool> GetTools(Workspace workspace)
    {
        // Both providers are needed, since the embedder turns the query into a vector and the
        // vector store searches with it; missing either gives no tools.
        if (workspace.EmbedderProvider.IsNullOrWhiteSpace() || workspace.VectorStoreProvider.IsNullOrWhiteSpace())
        {
            return [];
        }

        // The lambda captures this workspace object, so searches use the settings it had when the
        // client was built.
        return
        [
            AIFunctionFactory.Create(
                (string query) => SearchDocumentsAsync(workspace, query),
                "search_documents",
                "Searches the workspace's documents and returns the passages that best match the query.")
        ];
    }

    protected virtual async Task<string> SearchDocumentsAsync(Workspace workspace, string query)
    {
        // The embedder and the vector store are resolved on each search call, not when the client
        // is built.
        var generator = await embeddingClientResolver.ResolveAsync(workspace).ConfigureAwait(false);
        var vector = await generator.GenerateVectorAsync(query).ConfigureAwait(false);
        var vectorStore = await vectorStoreResolver.ResolveAsync(workspace).ConfigureAwait(false);
        // Asks for the five closest chunks of this workspace only.
        var hits = await vectorStore.SearchAsync(workspace.Id, vector, 5).ConfigureAwait(false);
        foreach (var hit in hits)
        {
            // Every hit is recorded, so several searches in one scope all add to the same
            // collector.
            ragSourceCollector.Add(new RagSource
            {
                FileName = hit.Chunk.FileName,
                DataSourceId = hit.Chunk.DataSourceId.ToString(),
                ChunkIndex = hit.Chunk.ChunkIndex,
                SimilarityScore = hit.Score,
                Content = hit.Chunk.Text
            });
        }
        // Chunk texts are joined with a blank line between them, best match first; no hits give an
        // empty string.
        return string.Join("\n\n", hits.Select(x => x.Chunk.Text));
    }
}
