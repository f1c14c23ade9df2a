/*
 * Contract for embedding a batch of input strings with a workspace named on each call. The
 * response holds one data entry per vector, each with an Index and its float values, plus prompt
 * and total token counts.
 */
using System.Threading.Tasks;

namespace Ixtetor.AIManagement.Integration.Embeddings;

public interface IAIEmbeddingIntegrationService
{
    Task<AIEmbeddingIntegrationResponseDto> GenerateEmbeddingsAsync(string workspaceName, AIEmbeddingIntegrationRequestDto input);
}

public class AIEmbeddingIntegrationRequestDto
{
    public string[] Inputs { get; set; } = [];
}

public class AIEmbeddingIntegrationResponseDto
{
    public AIEmbeddingIntegrationDataDto[] Data { get; set; } = [];

    public AIEmbeddingIntegrationUsageDto Usage { get; set; } = new();
}

public class AIEmbeddingIntegrationDataDto
{
    public int Index { get; set; }

    public float[] Embedding { get; set; } = [];
}

public class AIEmbeddingIntegrationUsageDto
{
    public int PromptTokens { get; set; }

    public int TotalTokens { get; set; }
}
