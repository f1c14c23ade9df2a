/*
 * Contract for chat completions against a workspace named on each call, either as one response or
 * as a stream of updates. A request holds the messages and how much RAG source detail to return. A
 * response holds the reply text, the messages, RAG counts and sources, token usage and tool calls.
 * Every member of the update type is nullable, so one update may carry any subset of them.
 */
using System;
using System.Collections.Generic;
using Ixtetor.AIManagement.Rag;
using Microsoft.Extensions.AI;

namespace Ixtetor.AIManagement.Integration.Chat;

public interface IAIChatCompletionIntegrationService
{
    Task<AIChatCompletionIntegrationResponseDto> ChatCompletionsAsync(string workspaceName, AIChatCompletionIntegrationRequestDto input);

    IAsyncEnumerable<AIChatCompletionIntegrationResponseUpdateDto> StreamChatCompletionsAsync(string workspaceName, AIChatCompletionIntegrationRequestDto input);
}

public class AIChatCompletionIntegrationRequestDto
{
    public AIChatMessageIntegrationDto[] Messages { get; set; } = [];

    /// <summary>
    /// As an enum it takes its zero value when a request leaves it out.
    /// </summary>
    public RagSourceDetailLevel RagSourceDetailLevel { get; set; }

    /// <summary>
    /// Deprecated: use RagSourceDetailLevel; true asks for Detailed.
    /// </summary>
    public bool IncludeRagSourceDetails { get; set; }
}

public class AIChatMessageIntegrationDto
{
    public ChatRole Role { get; set; }

    public string? Content { get; set; }
}

public class AIChatCompletionIntegrationResponseDto
{
    public string Text { get; set; } = string.Empty;

    public AIChatMessageIntegrationDto[] Messages { get; set; } = [];

    public bool HasRagContext { get; set; }

    public int RagChunkCount { get; set; }

    public AIChatRagSourceDto[]? RagSources { get; set; }

    public AIChatUsageDetailsDto? Usage { get; set; }

    public AIChatToolCallDto[]? ToolCalls { get; set; }
}

public class AIChatCompletionIntegrationResponseUpdateDto
{
    public string? Text { get; set; }

    public ChatRole? Role { get; set; }

    public DateTimeOffset? CreatedAt { get; set; }

    public ChatFinishReason? FinishReason { get; set; }

    public AIChatUsageDetailsDto? Usage { get; set; }

    public AIChatToolCallDto[]? ToolCalls { get; set; }

    public AIChatRagSourceDto[]? RagSources { get; set; }
}

public class AIChatUsageDetailsDto
{
    public long? InputTokenCount { get; set; }

    public long? OutputTokenCount { get; set; }

    public long? TotalTokenCount { get; set; }
}

public class AIChatToolCallDto
{
    public string Name { get; set; } = string.Empty;

    public string? Arguments { get; set; }
}

public class AIChatRagSourceDto
{
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// The data source id is carried here as text, not as a Guid.
    /// </summary>
    public string DataSourceId { get; set; } = string.Empty;

    public int ChunkIndex { get; set; }

    public double SimilarityScore { get; set; }

    public int HitCount { get; set; }

    public string? ContentPreview { get; set; }
}
