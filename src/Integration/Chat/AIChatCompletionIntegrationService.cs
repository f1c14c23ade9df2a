using System.Runtime.CompilerServices;
using System.Text.Json;
using Ixtetor.AIManagement.Chat;
using Ixtetor.AIManagement.Rag;
using Ixtetor.AIManagement.Workspaces;
using Ixtetor.AIManagement.Workspaces.Resolver;
using Ixtetor.Vcp;
using Ixtetor.Vcp.Threading;
using Microsoft.Extensions.AI;

namespace Ixtetor.AIManagement.Integration.Chat;

/// <summary>
/// Exposes workspace chat completion APIs for other applications in the same project.
/// Keeps workspace-name selection and SaaS/self-hosted provider resolution inside the AI management service.
/// </summary>
[IntegrationService]
public class AIChatCompletionIntegrationService : AIManagementAppService, IAIChatCompletionIntegrationService
{
    /// <summary>
    /// Resolver that builds workspace-specific chat clients.
    /// </summary>
    protected IChatClientResolver ChatClientResolver { get; }

    /// <summary>
    /// Provider used to access the current VCP request cancellation token.
    /// </summary>
    protected ICancellationTokenProvider CancellationTokenProvider { get; }

    /// <summary>
    /// Workspace repository used to validate workspace capabilities.
    /// </summary>
    protected IWorkspaceRepository WorkspaceRepository { get; }

    /// <summary>
    /// Collects RAG source chunks injected during function calling.
    /// </summary>
    protected IRagSourceCollector RagSourceCollector { get; }

    /// <summary>
    /// Initializes a new instance of <see cref="AIChatCompletionIntegrationService"/>.
    /// </summary>
    /// <param name="chatClientResolver">Resolver that builds workspace-specific chat clients.</param>
    /// <param name="cancellationTokenProvider">Provider used to access the current VCP request cancellation token.</param>
    /// <param name="workspaceRepository">Workspace repository for workspace capability validation.</param>
    /// <param name="ragSourceCollector">Collector for RAG source chunks injected during function calling.</param>
    public AIChatCompletionIntegrationService(
        IChatClientResolver chatClientResolver,
        ICancellationTokenProvider cancellationTokenProvider,
        IWorkspaceRepository workspaceRepository,
        IRagSourceCollector ragSourceCollector)
    {
        ChatClientResolver = chatClientResolver;
        CancellationTokenProvider = cancellationTokenProvider;
        WorkspaceRepository = workspaceRepository;
        RagSourceCollector = ragSourceCollector;
    }

    /// <summary>
    /// Gets a non-cancelled request token when the direct caller did not provide one.
    /// </summary>
    /// <param name="cancellationToken">Caller-provided cancellation token.</param>
    /// <returns>The caller token when provided; otherwise the current VCP request token.</returns>
    protected virtual CancellationToken GetCancellationToken(CancellationToken cancellationToken = default)
    {
        // Only an explicit CancellationToken.None falls back to the request token. Any other
        // caller token, even one that is already cancelled, is used as given.
        return cancellationToken == CancellationToken.None ? CancellationTokenProvider.Token : cancellationToken;
    }

    /// <summary>
    /// Sends a non-streaming chat-completion request via the SDK's IChatClient abstraction.
    /// This integration service receives the target workspace name as an argument,
    /// while provider routing, policies, and operation persistence stay inside <see cref="IChatClientResolver"/>.
    /// </summary>
    public virtual async Task<AIChatCompletionIntegrationResponseDto> ChatCompletionsAsync(
        string workspaceName,
        AIChatCompletionIntegrationRequestDto input)
    {
        // The parameterless call always resolves to the VCP request token, because these entry
        // points take no token of their own.
        var ct = GetCancellationToken();
        var chatClient = await ChatClientResolver.ResolveAsync(workspaceName).ConfigureAwait(false);
        var response = await chatClient.GetResponseAsync(ConvertToChatMessages(input.Messages), cancellationToken: ct)
            .ConfigureAwait(false);

        // The count is the number of search_documents calls, not the number of chunks returned.
        // Two searches that return five chunks each give ragChunkCount 2.
        var (hasRagContext, ragChunkCount) = ExtractRagUsageInfo(response);
        var detailLevel = ResolveRagSourceDetailLevel(input);

        return new AIChatCompletionIntegrationResponseDto
        {
            Text = response.Text,
            Messages = response.Messages.Select(ConvertToChatMessageDto).ToArray(),
            HasRagContext = hasRagContext,
            RagChunkCount = ragChunkCount,
            RagSources = ExtractRagSourcesByDetailLevel(detailLevel),
            Usage = MapUsageDetails(response.Usage),
            ToolCalls = ExtractToolCalls(response)
        };
    }

    /// <summary>
    /// Streams chat-completion responses via the SDK's IChatClient abstraction.
    /// This integration service receives the target workspace name as an argument,
    /// while provider routing, policies, and operation persistence stay inside <see cref="IChatClientResolver"/>.
    /// </summary>
    public virtual async IAsyncEnumerable<AIChatCompletionIntegrationResponseUpdateDto> StreamChatCompletionsAsync(
        string workspaceName, AIChatCompletionIntegrationRequestDto input)
    {
        var ct = GetCancellationToken();
        // Without ConfigureAwait(false), unlike the non-streaming path, the continuation resumes
        // on the captured context.
        var chatClient = await ChatClientResolver.ResolveAsync(workspaceName);
        // The message sequence is lazy and is enumerated only when the client consumes it. An
        // input.Messages that is null throws from Select here, before any request is sent.
        var stream = chatClient.GetStreamingResponseAsync(ConvertToChatMessages(input.Messages), cancellationToken: ct);

        await foreach (var update in stream)
        {
            yield return MapToChatClientCompletionResponseUpdateDto(update);
        }

        // RAG sources are read only after the stream has been fully enumerated, because the
        // collector fills while function calls run during streaming. The detail level is resolved
        // here rather than up front because nothing needs it before then.
        var detailLevel = ResolveRagSourceDetailLevel(input);
        if (detailLevel != RagSourceDetailLevel.None)
        {
            var ragSources = ExtractRagSourcesByDetailLevel(detailLevel);
            // A sources-only update is emitted only when there is something to report. A caller
            // reading the stream sees it as the final item, with no Text or Role.
            if (ragSources is { Length: > 0 })
            {
                yield return new AIChatCompletionIntegrationResponseUpdateDto
                {
                    RagSources = ragSources
                };
            }
        }
    }

    /// <summary>
    /// Converts an SDK-neutral message array into Microsoft.Extensions.AI.ChatMessage values.
    /// </summary>
    /// <param name="messages">SDK-neutral chat messages supplied by the caller.</param>
    /// <returns>Chat messages suitable for Microsoft.Extensions.AI.IChatClient.</returns>
    protected virtual IEnumerable<ChatMessage> ConvertToChatMessages(AIChatMessageIntegrationDto[] messages)
    {
        // Content is passed as the message text. Role and content are taken as given, with no
        // check.
        return messages.Select(m => new ChatMessage(m.Role, m.Content));
    }

    /// <summary>
    /// Converts an Microsoft.Extensions.AI.ChatMessage into an SDK-neutral DTO before returning it to the caller.
    /// </summary>
    /// <param name="message">Chat message returned by Microsoft.Extensions.AI.</param>
    /// <returns>Serializable chat message DTO owned by the integration contract.</returns>
    protected virtual AIChatMessageIntegrationDto ConvertToChatMessageDto(ChatMessage message)
    {
        return new AIChatMessageIntegrationDto
        {
            Role = message.Role,
            Content = message.Text
        };
    }

    /// <summary>
    /// Converts a Microsoft.Extensions.AI streaming update into an SDK-neutral DTO.
    /// </summary>
    /// <param name="responseUpdate">Chat response update returned by Microsoft.Extensions.AI.</param>
    /// <returns>Serializable streaming chat-completion update DTO.</returns>
    protected virtual AIChatCompletionIntegrationResponseUpdateDto MapToChatClientCompletionResponseUpdateDto(ChatResponseUpdate responseUpdate)
    {
        return new AIChatCompletionIntegrationResponseUpdateDto
        {
            Text = responseUpdate.Text,
            Role = responseUpdate.Role,
            CreatedAt = responseUpdate.CreatedAt,
            FinishReason = responseUpdate.FinishReason,
            Usage = ExtractUsageFromUpdate(responseUpdate),
            ToolCalls = ExtractToolCallsFromUpdate(responseUpdate)
        };
    }

    /// <summary>
    /// Returns whether search_documents was invoked and how many times it was called.
    /// </summary>
    /// <param name="response">The chat response to inspect for function calls.</param>
    /// <returns>A tuple of (hasRagContext, ragChunkCount).</returns>
    protected virtual (bool hasRagContext, int ragChunkCount) ExtractRagUsageInfo(ChatResponse response)
    {
        var functionCalls = response.Messages
            .SelectMany(m => m.Contents)
            .OfType<FunctionCallContent>()
            .Where(fc => fc.Name == "search_documents")
            .ToList();

        var hasRagContext = functionCalls.Any();
        var ragChunkCount = functionCalls.Count;

        return (hasRagContext, ragChunkCount);
    }

    /// <summary>
    /// Maps Microsoft.Extensions.AI usage details into the SDK-neutral DTO owned by this integration service.
    /// </summary>
    /// <param name="usage">Usage details returned by Microsoft.Extensions.AI.</param>
    /// <returns>Serializable usage details DTO, or <c>null</c> when usage is unavailable.</returns>
    protected virtual AIChatUsageDetailsDto? MapUsageDetails(UsageDetails? usage)
    {
        if (usage is null)
        {
            return null;
        }

        return new AIChatUsageDetailsDto
        {
            InputTokenCount = usage.InputTokenCount,
            OutputTokenCount = usage.OutputTokenCount,
            TotalTokenCount = usage.TotalTokenCount
        };
    }

    /// <summary>
    /// Extracts tool call details from a completed chat response.
    /// </summary>
    /// <param name="response">The chat response to inspect.</param>
    /// <returns>Array of tool call DTOs, or null if no tool calls were made.</returns>
    protected virtual AIChatToolCallDto[]? ExtractToolCalls(ChatResponse response)
    {
        var toolCalls = response.Messages
            .SelectMany(m => m.Contents)
            .OfType<FunctionCallContent>()
            .Select(fc => new AIChatToolCallDto
            {
                Name = fc.Name,
                Arguments = fc.Arguments is not null
                    ? JsonSerializer.Serialize(fc.Arguments)
                    : null
            })
            .ToArray();

        // Null rather than an empty array marks no tool calls. Callers should test for null, not
        // for Length 0.
        return toolCalls.Length > 0 ? toolCalls : null;
    }

    /// <summary>
    /// Extracts tool call details from a streaming chat response update.
    /// </summary>
    /// <param name="update">The chat response update to inspect.</param>
    /// <returns>Array of tool call DTOs, or null if no tool calls in this update.</returns>
    protected virtual AIChatToolCallDto[]? ExtractToolCallsFromUpdate(ChatResponseUpdate update)
    {
        // Contents can be null on an update, so the whole chain yields null and falls through to
        // the null result below.
        var toolCalls = update.Contents?
            .OfType<FunctionCallContent>()
            .Select(fc => new AIChatToolCallDto
            {
                Name = fc.Name,
                Arguments = fc.Arguments is not null
                    ? JsonSerializer.Serialize(fc.Arguments)
                    : null
            })
            .ToArray();

        return toolCalls is { Length: > 0 } ? toolCalls : null;
    }

    /// <summary>
    /// Extracts usage details from a streaming chat response update's contents.
    /// </summary>
    /// <param name="update">The chat response update to inspect.</param>
    /// <returns>Usage details DTO, or null if no usage content in this update.</returns>
    protected virtual AIChatUsageDetailsDto? ExtractUsageFromUpdate(ChatResponseUpdate update)
    {
        var usageContent = update.Contents?.OfType<UsageContent>().FirstOrDefault();
        // Only the first UsageContent in an update is mapped. Any later one in the same update is
        // ignored.
        return usageContent is null ? null : MapUsageDetails(usageContent.Details);
    }

    /// <summary>
    /// Extracts all RAG source chunks with full detail from the current request's collector.
    /// </summary>
    /// <returns>Array of full RAG source DTOs, or null if no RAG sources were collected.</returns>
    protected virtual AIChatRagSourceDto[]? ExtractRagSources()
    {
        var sources = RagSourceCollector.Sources;
        if (sources.Count == 0)
        {
            return null;
        }

        return sources.Select(s => new AIChatRagSourceDto
        {
            FileName = s.FileName,
            DataSourceId = s.DataSourceId,
            ChunkIndex = s.ChunkIndex,
            SimilarityScore = s.SimilarityScore,
            ContentPreview = s.Content.Length > 200
                ? s.Content[..200] + "..."
                : s.Content
        }).ToArray();
    }

    /// <summary>
    /// Extracts grouped RAG source DTOs by file name from the current request's collector.
    /// </summary>
    /// <returns>Array of grouped RAG source DTOs, or null if no RAG sources were collected.</returns>
    protected virtual AIChatRagSourceDto[]? ExtractGroupedRagSources()
    {
        var sources = RagSourceCollector.Sources;
        if (sources.Count == 0)
        {
            return null;
        }

        // Files with no name are grouped by DataSourceId, so nameless chunks from one data source
        // count as one entry. Two sources whose name and id collide as strings would merge.
        return sources.GroupBy(s => string.IsNullOrEmpty(s.FileName) ? s.DataSourceId : s.FileName)
            .Select(g => new AIChatRagSourceDto
            {
                FileName = g.First().FileName,
                DataSourceId = g.First().DataSourceId,
                ChunkIndex = 0,
                SimilarityScore = g.Max(s => s.SimilarityScore),
                HitCount = g.Count()
            }).ToArray();
    }

    /// <summary>
    /// Resolves the effective RAG source detail level from the request.
    /// Supports backward compatibility with the deprecated <see cref="AIChatCompletionIntegrationRequestDto.IncludeRagSourceDetails"/>.
    /// </summary>
    /// <param name="input">The chat completion request.</param>
    /// <returns>The resolved detail level.</returns>
    protected virtual RagSourceDetailLevel ResolveRagSourceDetailLevel(AIChatCompletionIntegrationRequestDto input)
    {
        // Explicit DetailLevel takes priority
        if (input.RagSourceDetailLevel != RagSourceDetailLevel.None)
        {
            return input.RagSourceDetailLevel;
        }

        // Backward compat: IncludeRagSourceDetails maps to Detailed
        return input.IncludeRagSourceDetails ? RagSourceDetailLevel.Detailed : RagSourceDetailLevel.None;
    }

    /// <summary>
    /// Extracts RAG source details based on the requested detail level.
    /// </summary>
    /// <param name="level">The requested detail level.</param>
    /// <returns>Array of RAG source DTOs, or null if no sources.</returns>
    protected virtual AIChatRagSourceDto[]? ExtractRagSourcesByDetailLevel(RagSourceDetailLevel level)
    {
        return level switch
        {
            RagSourceDetailLevel.Grouped => ExtractGroupedRagSources(),
            RagSourceDetailLevel.Detailed => ExtractRagSources(),
            _ => null
        };
    }
}
