/*
 * Stores MCP servers in the in-memory data store and answers the lookups that the server rules and
 * list pages need. Name lookup serves the uniqueness check in McpServerManager. The paged list and
 * the count both go through the same Filter, so a page and its total agree for one set of filter
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixtetor.Vcp.Domain.Repositories;
using Ixtetor.Vcp.Timing;

namespace Ixtetor.AIManagement.McpServers;

public interface IMcpServerRepository : IRepository<McpServer, Guid>
{
    Task<McpServer?> FindByNameAsync(string name);

    Task<List<McpServer>> GetFilteredPagedListAsync(int skipCount, int maxResultCount, string sorting, string? filter, bool? isActive, McpServerTransportType? transportType);

    Task<long> GetFilteredCountAsync(string? filter, bool? isActive, McpServerTransportType? transportType);

    Task<List<McpServer>> GetListByIdsAsync(IEnumerable<Guid> ids);
}

public class McpServerRepository(InMemoryDataStore dataStore, IClock clock)
    : InMemoryRepository<McpServer, Guid>(dataStore, clock), IMcpServerRepository
{
    /// <summary>
    /// Compares with ==, so the match is exact and case-sensitive.
    /// </summary>
    public virtual Task<McpServer?> FindByNameAsync(string name) => FindAsync(x => x.Name == name);

    public virtual Task<List<McpServer>> GetFilteredPagedListAsync(int skipCount, int maxResultCount, string sorting, string? filter, bool? isActive, McpServerTransportType? transportType)
        => Task.FromResult(GetPage(Filter(filter, isActive, transportType), skipCount, maxResultCount, sorting));

    public virtual Task<long> GetFilteredCountAsync(string? filter, bool? isActive, McpServerTransportType? transportType)
        => Task.FromResult((long)Filter(filter, isActive, transportType).Count());

    public virtual Task<List<McpServer>> GetListByIdsAsync(IEnumerable<Guid> ids)
        => Task.FromResult(Query.Where(x => ids.Contains(x.Id)).ToList());

    /// <summary>
    /// The filter text matches the name, display name or description, ignoring case.
    /// </summary>
    protected virtual IQueryable<McpServer> Filter(string? filter, bool? isActive, McpServerTransportType? transportType)
    {
        var query = Query;
        // A null, empty or whitespace filter text adds no text condition.
        if (!filter.IsNullOrWhiteSpace())
        {
            // Null display names and descriptions are checked before Contains, so they fail to
            // match instead of throwing.
            query = query.Where(x => x.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                     || (x.DisplayName != null && x.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase))
                                     || (x.Description != null && x.Description.Contains(filter, StringComparison.OrdinalIgnoreCase)));
        }
        // Each set condition narrows the query further, so all given filters must hold: isActive
        // false with Sse returns only inactive Sse servers.
        if (isActive.HasValue)
        {
            query = query.Where(x => x.IsActive == isActive.Value);
        }
        if (transportType.HasValue)
        {
            query = query.Where(x => x.TransportType == transportType.Value);
        }
        return query;
    }
}
