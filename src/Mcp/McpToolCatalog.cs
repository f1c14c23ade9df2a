/*
 * Caches each MCP server's tool list in IDistributedCache under a key built from the server id,
 * together with the fingerprint of the configuration it was fetched with.
 * McpToolCatalogFingerprint hashes the whole configuration. GetOrNullAsync returns an item only
 * when the stored fingerprint equals the caller's, so settings changed since caching give a miss.
 * SetAsync overwrites the single entry per server and RemoveServerAsync drops it.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ixtetor.AIManagement.Models;
using Microsoft.Extensions.Caching.Distributed;

namespace Ixtetor.AIManagement.Mcp;

public class McpClientFactoryOptions
{
    /// <summary>
    /// In seconds; defaults to 60.
    /// </summary>
    public int StdioConnectionTestTimeoutSeconds { get; set; } = 60;
}

public interface IMcpToolCatalogCache
{
    Task<McpToolCatalogCacheItem?> GetOrNullAsync(Guid mcpServerId, string fingerprint, CancellationToken cancellationToken = default);

    Task SetAsync(Guid mcpServerId, string fingerprint, IReadOnlyList<McpToolCatalogToolSnapshot> tools, CancellationToken cancellationToken = default);

    Task RemoveServerAsync(Guid mcpServerId, CancellationToken cancellationToken = default);
}

public class McpToolCatalogCacheItem
{
    public string Fingerprint { get; set; } = string.Empty;

    public List<McpToolCatalogToolSnapshot> Tools { get; set; } = [];
}

/// <summary>
/// Keeps one tool list per server; a list cached under other connection settings is not returned.
/// </summary>
public class McpToolCatalogCache(IDistributedCache cache) : IMcpToolCatalogCache
{
    public virtual async Task<McpToolCatalogCacheItem?> GetOrNullAsync(Guid mcpServerId, string fingerprint, CancellationToken cancellationToken = default)
    {
        var bytes = await cache.GetAsync(GetKey(mcpServerId), cancellationToken).ConfigureAwait(false);
        var item = bytes == null ? null : JsonSerializer.Deserialize<McpToolCatalogCacheItem>(bytes);
        // A mismatched entry is left in place and reported as missing; the next SetAsync for that
        // server replaces it.
        return item?.Fingerprint == fingerprint ? item : null;
    }

    public virtual Task SetAsync(Guid mcpServerId, string fingerprint, IReadOnlyList<McpToolCatalogToolSnapshot> tools, CancellationToken cancellationToken = default)
    {
        var item = new McpToolCatalogCacheItem { Fingerprint = fingerprint, Tools = [.. tools] };
        // The entry options set no expiration, so an entry stays until it is replaced, removed or
        // evicted.
        return cache.SetAsync(GetKey(mcpServerId), JsonSerializer.SerializeToUtf8Bytes(item), new DistributedCacheEntryOptions(), cancellationToken);
    }

    public virtual Task RemoveServerAsync(Guid mcpServerId, CancellationToken cancellationToken = default)
        => cache.RemoveAsync(GetKey(mcpServerId), cancellationToken);

    protected virtual string GetKey(Guid mcpServerId) => "AIManagement:McpToolCatalog:" + mcpServerId;
}

/// <summary>
/// The hash covers the configuration as the default serializer writes it, secrets included, and
/// gives 64 uppercase hex characters; only the hash is stored.
/// </summary>
public static class McpToolCatalogFingerprint
{
    /// <summary>
    /// A hash of the connection settings, so that any change to them gives another fingerprint.
    /// </summary>
    public static string Compute(McpClientCreationConfiguration configuration)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(configuration))));
}
