using System;
using System.ClientModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixtetor.AIManagement.Workspaces;
using Ixtetor.Vcp;
using Microsoft.Extensions.AI;
using OpenAI;
using OpenAI.Embeddings;

namespace Ixtetor.AIManagement.Embeddings;

/// <summary>
/// Makes the embedding generator of a workspace for one provider, named by ProviderName.
/// </summary>
public interface IEmbeddingGeneratorFactory
{
    string ProviderName { get; }

    IEmbeddingGenerator<string, Embedding<float>> Create(Workspace workspace);
}

public class EmbeddingClientResolver(IEnumerable<IEmbeddingGeneratorFactory> factories)
{
    /// <summary>
    /// Routes by the workspace's embedder provider name to the factory registered for it.
    /// </summary>
    public virtual Task<IEmbeddingGenerator<string, Embedding<float>>> ResolveAsync(Workspace workspace)
    {
        var factory = factories.FirstOrDefault(x => x.ProviderName == workspace.EmbedderProvider)
            ?? throw new BusinessException("AIManagement:EmbedderProviderNotFound").WithData("Provider", workspace.EmbedderProvider);
        return Task.FromResult(factory.Create(workspace));
    }
}

/// <summary>
/// The "OpenAI" embedder: the workspace's Embedder* settings, against any OpenAI-compatible server
/// that EmbedderApiBaseUrl names.
/// </summary>
public class OpenAIEmbeddingGeneratorFactory : IEmbeddingGeneratorFactory
{
    public string ProviderName => "OpenAI";

    public IEmbeddingGenerator<string, Embedding<float>> Create(Workspace workspace)
        => new EmbeddingClient(
                workspace.EmbedderModelName,
                new ApiKeyCredential(workspace.EmbedderApiKey.IsNullOrEmpty() ? "none" : workspace.EmbedderApiKey),
                new OpenAIClientOptions { Endpoint = workspace.EmbedderApiBaseUrl.IsNullOrWhiteSpace() ? null : new Uri(workspace.EmbedderApiBaseUrl) })
            .AsIEmbeddingGenerator();
}
