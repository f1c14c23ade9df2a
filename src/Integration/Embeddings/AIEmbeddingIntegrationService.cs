/*
 * Generates embeddings for a named workspace. The workspace is looked up by name, its embedding
 * client is resolved from it, and all inputs are sent in one call. The vectors come back as DTOs
 * numbered in result order, together with token usage. A missing workspace stops the call with
 * EntityNotFoundException before any client is resolved.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixtetor.AIManagement.Embeddings;
using Ixtetor.AIManagement.Workspaces;
using Ixtetor.Vcp;
using Ixtetor.Vcp.Domain.Entities;
using Ixtetor.Vcp.Threading;

namespace Ixtetor.AIManagement.Integration.Embeddings;

[IntegrationService]
public class AIEmbeddingIntegrationService : AIManagementAppService, IAIEmbeddingIntegrationService
{
    public AIEmbeddingIntegrationService(
        EmbeddingClientResolver embeddingClientResolver,
        IWorkspaceRepository workspaceRepository,
        ICancellationTokenProvider cancellationTokenProvider)
    {
        EmbeddingClientResolver = embeddingClientResolver;
        WorkspaceRepository = workspaceRepository;
        CancellationTokenProvider = cancellationTokenProvider;
    }

    protected EmbeddingClientResolver EmbeddingClientResolver { get; }
    protected IWorkspaceRepository WorkspaceRepository { get; }
    protected ICancellationTokenProvider CancellationTokenProvider { get; }

    public virtual async Task<AIEmbeddingIntegrationResponseDto> GenerateEmbeddingsAsync(string workspaceName, AIEmbeddingIntegrationRequestDto input)
    {
        var cancellationToken = GetCancellationToken();
        var workspace = await WorkspaceRepository.FindByNameAsync(workspaceName, cancellationToken).ConfigureAwait(false);
        if (workspace == null)
        {
            throw new EntityNotFoundException(typeof(Workspace), workspaceName);
        }

        var embeddingClient = await EmbeddingClientResolver.ResolveAsync(workspace).ConfigureAwait(false);
        var result = await embeddingClient.GenerateAsync(input.Inputs, cancellationToken: cancellationToken).ConfigureAwait(false);

        // The server reports the token counts once, on the whole result's usage.
        int totalPromptTokens = (int)(result.Usage?.InputTokenCount ?? 0);
        // One DTO is built per returned embedding, and Index is its position in the result, so
        // three inputs get indexes 0, 1 and 2.
        var data = new AIEmbeddingIntegrationDataDto[result.Count];

        for (int i = 0; i < result.Count; i++)
        {
            var embedding = result[i];
            data[i] = new AIEmbeddingIntegrationDataDto
            {
                Index = i,
                Embedding = embedding.Vector.ToArray()
            };
        }

        // TotalTokens falls back to the prompt count when the server gives no total: usage with 12
        // input tokens and no total yields 12 and 12, and no usage at all yields 0 and 0.
        return new AIEmbeddingIntegrationResponseDto
        {
            Data = data,
            Usage = new AIEmbeddingIntegrationUsageDto
            {
                PromptTokens = totalPromptTokens,
                TotalTokens = (int)(result.Usage?.TotalTokenCount ?? totalPromptTokens)
            }
        };
    }

    /// <summary>
    /// An explicit token wins. The call above passes none, so it always gets the provider's ambient
    /// token.
    /// </summary>
    protected virtual CancellationToken GetCancellationToken(CancellationToken cancellationToken = default)
    {
        if (cancellationToken != CancellationToken.None)
        {
            return cancellationToken;
        }
        return CancellationTokenProvider.Token;
    }
}
