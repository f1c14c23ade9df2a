/*
 * Manages stored MCP server definitions behind permission checks and keeps a per-server tool
 * catalog cache in step with them. Create and update route naming and transport settings through
 * McpServerManager, set authentication on the entity, then persist through the repository; update
 * and delete drop the server's cached catalog first. TestConnectionAsync turns an entity into a
 * client configuration, opens a client under a transport-dependent timeout, lists its tools and
 * caches them under a fingerprint of that configuration. Test failures come back as an error
 * message instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ixtetor.AIManagement.Localization;
using Ixtetor.AIManagement.Abstractions;
using Ixtetor.AIManagement.Mcp;
using Ixtetor.AIManagement.Models;
using Ixtetor.Vcp;
using Ixtetor.Vcp.Application.Dtos;
using Ixtetor.Vcp.Application.Services;
using Ixtetor.Vcp.Domain.Entities;
using Ixtetor.Vcp.Domain.Repositories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace Ixtetor.AIManagement.McpServers;

/// <summary>
/// Application service for managing MCP servers.
/// </summary>
public class McpServerAppService : AIManagementAppService, IMcpServerAppService
{
    /// <summary>
    /// This fixed limit applies to every non-Stdio transport, while Stdio servers use the clamped
    /// configurable value instead.
    /// </summary>
    protected static readonly TimeSpan HttpConnectionTestTimeout = TimeSpan.FromMinutes(1);

    protected IMcpServerRepository Repository { get; }
    protected McpServerManager McpServerManager { get; }
    protected McpClientFactoryOptions McpClientFactoryOptions { get; }
    protected IMcpToolCatalogCache ToolCatalogCache { get; }

    public McpServerAppService(
        IMcpServerRepository repository,
        McpServerManager mcpServerManager,
        IOptions<McpClientFactoryOptions> mcpClientFactoryOptions,
        IMcpToolCatalogCache toolCatalogCache)
    {
        Repository = repository;
        McpServerManager = mcpServerManager;
        McpClientFactoryOptions = mcpClientFactoryOptions.Value;
        ToolCatalogCache = toolCatalogCache;
    }

    [Authorize("AIManagement.McpServers")]
    public virtual async Task<McpServerDetailDto> GetAsync(Guid id)
    {
        var entity = await Repository.GetAsync(id).ConfigureAwait(false);
        return ObjectMapper.Map<McpServer, McpServerDetailDto>(entity);
    }

    [Authorize("AIManagement.McpServers")]
    public virtual async Task<McpServerDetailDto> GetByNameAsync(string name)
    {
        // A missing name becomes EntityNotFoundException naming McpServer and the requested name,
        // instead of a null result.
        var entity = await Repository.FindByNameAsync(name).ConfigureAwait(false)
            ?? throw new EntityNotFoundException(typeof(McpServer), name);
        return ObjectMapper.Map<McpServer, McpServerDetailDto>(entity);
    }

    [Authorize("AIManagement.McpServers")]
    public virtual async Task<PagedResultDto<McpServerDto>> GetListAsync(McpServerGetListInput input)
    {
        // Without a client sort order the newest servers come first. The count below uses the same
        // three filters but no paging, so it gives the full filtered total.
        var entities = await Repository.GetFilteredPagedListAsync(
            input.SkipCount,
            input.MaxResultCount,
            input.Sorting ?? "CreationTime DESC",
            input.Filter,
            input.IsActive,
            input.TransportType
        ).ConfigureAwait(false);
        var totalCount = await Repository.GetFilteredCountAsync(input.Filter, input.IsActive, input.TransportType).ConfigureAwait(false);

        return new PagedResultDto<McpServerDto>(
            totalCount,
            ObjectMapper.Map<List<McpServer>, List<McpServerDto>>(entities)
        );
    }

    [Authorize("AIManagement.McpServers.Create")]
    public virtual async Task<McpServerDetailDto> CreateAsync(McpServerCreateInput input)
    {
        // Transport and authentication are applied to the new entity before the insert, so the row
        // is stored with them in one write.
        var mcpServer = await McpServerManager.CreateAsync(
            input.Name,
            input.TransportType,
            input.DisplayName,
            input.Description,
            input.IsActive).ConfigureAwait(false);

        ConfigureTransport(mcpServer, input.TransportType, input);
        ConfigureAuthentication(mcpServer, input.AuthType, input.ApiKey, input.CustomAuthHeaderName, input.CustomAuthHeaderValue);

        var result = await Repository.InsertAsync(mcpServer).ConfigureAwait(false);
        return ObjectMapper.Map<McpServer, McpServerDetailDto>(result);
    }

    [Authorize("AIManagement.McpServers.Update")]
    public virtual async Task<McpServerDetailDto> UpdateAsync(Guid id, McpServerUpdateInput input)
    {
        var entity = await Repository.GetAsync(id).ConfigureAwait(false);
        // The cached tool catalog is dropped before any field changes, so no entry built from the
        // old settings outlives the edit; the next connection test refills it.
        await ToolCatalogCache.RemoveServerAsync(entity.Id).ConfigureAwait(false);

        await McpServerManager.SetNameAsync(entity, input.Name).ConfigureAwait(false);
        entity.DisplayName = input.DisplayName;
        entity.Description = input.Description;
        entity.IsActive = input.IsActive;
        ConfigureTransport(entity, input.TransportType, input);

        ConfigureAuthentication(entity, input.AuthType, input.ApiKey, input.CustomAuthHeaderName, input.CustomAuthHeaderValue);

        var result = await Repository.UpdateAsync(entity).ConfigureAwait(false);
        return ObjectMapper.Map<McpServer, McpServerDetailDto>(result);
    }

    [Authorize("AIManagement.McpServers.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        // Cache removal is keyed only by id and comes before the row is deleted, so it does not
        // need the entity loaded.
        await ToolCatalogCache.RemoveServerAsync(id).ConfigureAwait(false);
        await Repository.DeleteAsync(id).ConfigureAwait(false);
    }

    [Authorize("AIManagement.McpServers")]
    public virtual async Task<McpServerConnectionTestResultDto> TestConnectionAsync(Guid id)
    {
        var entity = await Repository.GetAsync(id).ConfigureAwait(false);
        var configuration = MapToConfiguration(entity);
        // One timeout token covers client creation, tool listing and caching. For example, a Stdio
        // server configured with 10 seconds gets 30 because of the clamp below.
        using var cancellationTokenSource = new CancellationTokenSource(GetConnectionTestCancellationTimeout(entity.TransportType));
        try
        {
            // The factory is resolved lazily. Because of await using, the client is disposed when
            // the try block ends, after the tools are cached.
            await using var client = await LazyServiceProvider.LazyGetRequiredService<IMcpClientFactory>()
                .CreateAsync(configuration, cancellationTokenSource.Token).ConfigureAwait(false);
            var tools = (await client.ListToolsAsync(cancellationToken: cancellationTokenSource.Token).ConfigureAwait(false)).ToList();
            await CacheToolsFromSessionAsync(entity.Id, configuration, tools, cancellationTokenSource.Token).ConfigureAwait(false);
            return new McpServerConnectionTestResultDto { Success = true, ToolNames = tools.Select(x => x.Name).ToList() };
        }
        catch (BusinessException ex)
        {
            // Business errors get their code's localized text, with data placeholders filled in.
            return new McpServerConnectionTestResultDto { ErrorMessage = GetLocalizedExceptionMessage(ex) };
        }
        catch (Exception ex)
        {
            // Any other failure, including the cancellation raised when the timeout fires, is
            // reported with the raw exception message and is not thrown.
            return new McpServerConnectionTestResultDto { ErrorMessage = ex.Message };
        }
    }

    protected virtual TimeSpan GetConnectionTestCancellationTimeout(McpServerTransportType transportType)
    {
        // The configured Stdio value is kept within 30 to 600 seconds: 5 becomes 30, 900 becomes
        // 600, and 120 stays 120.
        return transportType == McpServerTransportType.Stdio
            ? TimeSpan.FromSeconds(Math.Clamp(McpClientFactoryOptions.StdioConnectionTestTimeoutSeconds, 30, 600))
            : HttpConnectionTestTimeout;
    }

    protected virtual async Task CacheToolsFromSessionAsync(
        Guid mcpServerId,
        McpClientCreationConfiguration configuration,
        IReadOnlyList<AIFunction> tools,
        CancellationToken cancellationToken = default)
    {
        // Each tool becomes a snapshot of its name, description and schema text. A tool whose
        // schema element is Undefined gets a null schema instead of a string.
        var toolSnapshots = new List<McpToolCatalogToolSnapshot>(tools.Count);
        foreach (var tool in tools)
        {
            toolSnapshots.Add(new McpToolCatalogToolSnapshot
            {
                Name = tool.Name,
                Description = tool.Description,
                ParametersSchema = tool.JsonSchema.ValueKind == JsonValueKind.Undefined ? null : tool.JsonSchema.ToString()
            });
        }

        // The fingerprint is computed from the same configuration the client was built from, and
        // the cache stores it with the snapshots under the server id.
        var fingerprint = McpToolCatalogFingerprint.Compute(configuration);
        await ToolCatalogCache.SetAsync(mcpServerId, fingerprint, toolSnapshots, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Extracts the localized message from a BusinessException by replacing placeholders with actual data values.
    /// </summary>
    protected virtual string GetLocalizedExceptionMessage(BusinessException ex)
    {
        // Without a code there is nothing to look up. A code missing from the resource also falls
        // back to the exception's own message.
        if (string.IsNullOrEmpty(ex.Code))
        {
            return ex.Message;
        }

        LocalizedString localizedMessage = LazyServiceProvider
            .LazyGetRequiredService<IStringLocalizer<AIManagementResource>>()[ex.Code];

        if (localizedMessage.ResourceNotFound)
        {
            return ex.Message;
        }

        string message = localizedMessage.Value;

        // Each Data entry replaces every {key} occurrence with its value's ToString, and null
        // values become empty. For example, the text "Server {Name} failed" with Name = "files"
        // gives "Server files failed". Placeholders with no matching key stay in the text.
        foreach (var key in ex.Data.Keys)
        {
            string placeholder = "{" + key + "}";
            string value = ex.Data[key]?.ToString() ?? string.Empty;
            message = message.Replace(placeholder, value);
        }

        return message;
    }

    protected virtual McpClientCreationConfiguration MapToConfiguration(McpServer server)
    {
        // Arguments, environment variables and headers are stored as strings on the entity and
        // parsed here, and the enum types are turned into their names.
        return new McpClientCreationConfiguration
        {
            McpServerId = server.Id,
            Name = server.Name,
            DisplayName = server.DisplayName,
            TransportType = MapTransportType(server.TransportType),
            IsActive = server.IsActive,
            Command = server.Command,
            Arguments = ParseJsonArray(server.Arguments),
            WorkingDirectory = server.WorkingDirectory,
            EnvironmentVariables = ParseJsonDictionary(server.EnvironmentVariables),
            Endpoint = server.Endpoint,
            Headers = ParseJsonDictionary(server.Headers),
            AuthType = MapAuthType(server.AuthType),
            ApiKey = server.ApiKey,
            CustomAuthHeaderName = server.CustomAuthHeaderName,
            CustomAuthHeaderValue = server.CustomAuthHeaderValue
        };
    }

    /// <summary>
    /// Any value outside the three known transports maps to "Stdio".
    /// </summary>
    protected virtual string MapTransportType(McpServerTransportType transportType) => transportType switch
    {
        McpServerTransportType.Stdio => "Stdio",
        McpServerTransportType.Sse => "Sse",
        McpServerTransportType.StreamableHttp => "StreamableHttp",
        _ => "Stdio"
    };

    /// <summary>
    /// Any value outside the four known auth types maps to "None".
    /// </summary>
    protected virtual string MapAuthType(McpServerAuthType authType) => authType switch
    {
        McpServerAuthType.None => "None",
        McpServerAuthType.ApiKey => "ApiKey",
        McpServerAuthType.Bearer => "Bearer",
        McpServerAuthType.Custom => "Custom",
        _ => "None"
    };

    protected virtual IReadOnlyList<string>? ParseJsonArray(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Text starting with '[' is tried as a JSON string array. If that fails, or the text is
        // not bracketed, it is split on spaces: "-y pkg --port 80" gives four items, while ["a b"]
        // gives the single item "a b".
        if (json.TrimStart().StartsWith("["))
        {
            try { return JsonSerializer.Deserialize<List<string>>(json); } catch { }
        }
        return json.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    protected virtual IReadOnlyDictionary<string, string>? ParseJsonDictionary(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Null or blank text yields null, and so does anything that is not a JSON object of string
        // values, such as {"A":1}.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(json); } catch { return null; }
    }

    /// <summary>
    /// Stdio takes the command, arguments, working directory and environment variables. Every other
    /// transport is passed through as is and takes the endpoint and headers. The update overload
    /// below applies the same split to the update input.
    /// </summary>
    protected virtual void ConfigureTransport(McpServer entity, McpServerTransportType transportType, McpServerCreateInput input)
    {
        if (transportType == McpServerTransportType.Stdio)
        {
            McpServerManager.ConfigureStdioTransport(entity, input.Command, input.Arguments, input.WorkingDirectory, input.EnvironmentVariables);
        }
        else
        {
            McpServerManager.ConfigureHttpTransport(entity, transportType, input.Endpoint, input.Headers);
        }
    }

    protected virtual void ConfigureTransport(McpServer entity, McpServerTransportType transportType, McpServerUpdateInput input)
    {
        if (transportType == McpServerTransportType.Stdio)
        {
            McpServerManager.ConfigureStdioTransport(entity, input.Command, input.Arguments, input.WorkingDirectory, input.EnvironmentVariables);
        }
        else
        {
            McpServerManager.ConfigureHttpTransport(entity, transportType, input.Endpoint, input.Headers);
        }
    }

    protected virtual void ConfigureAuthentication(McpServer entity, McpServerAuthType authType, string? apiKey, string? customAuthHeaderName, string? customAuthHeaderValue)
    {
        // ApiKey and Bearer both read apiKey, and Custom needs both a header name and a value.
        // When the needed values are blank, this method leaves the entity's auth untouched; only
        // None or an unknown type clears it.
        switch (authType)
        {
            case McpServerAuthType.ApiKey:
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    entity.ConfigureApiKeyAuth(apiKey);
                }
                break;
            case McpServerAuthType.Bearer:
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    entity.ConfigureBearerAuth(apiKey);
                }
                break;
            case McpServerAuthType.Custom:
                if (!string.IsNullOrWhiteSpace(customAuthHeaderName) && !string.IsNullOrWhiteSpace(customAuthHeaderValue))
                {
                    entity.ConfigureCustomAuth(customAuthHeaderName, customAuthHeaderValue);
                }
                break;
            default:
                entity.ClearAuth();
                break;
        }
    }
}
