/*
 * Stores workspaces and adds three queries to the generic repository: find one by exact name, read
 * one filtered and sorted page, and count the matches of a filter. The page and the count both
 * start from Filter, so for the same filter the count covers the same set of workspaces that
 * paging walks through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixtetor.Vcp.Domain.Repositories;
using Ixtetor.Vcp.Timing;

namespace Ixtetor.AIManagement.Workspaces;

public interface IWorkspaceRepository : IRepository<Workspace, Guid>
{
    Task<Workspace?> FindByNameAsync(string name, CancellationToken cancellationToken = default);

    Task<List<Workspace>> GetFilteredPagedListAsync(int skipCount, int maxResultCount, string sorting, string? filter);

    Task<long> GetFilteredCountAsync(string? filter);
}

public class WorkspaceRepository(InMemoryDataStore dataStore, IClock clock)
    : InMemoryRepository<Workspace, Guid>(dataStore, clock), IWorkspaceRepository
{
    /// <summary>
    /// This match is exact and case-sensitive, unlike Filter, which ignores case.
    /// </summary>
    public virtual Task<Workspace?> FindByNameAsync(string name, CancellationToken cancellationToken = default)
        => FindAsync(x => x.Name == name, cancellationToken);

    public virtual Task<List<Workspace>> GetFilteredPagedListAsync(int skipCount, int maxResultCount, string sorting, string? filter)
        => Task.FromResult(GetPage(Filter(filter), skipCount, maxResultCount, sorting));

    /// <summary>
    /// Skip, take and sorting are not applied, so the count spans all pages; for example, 23
    /// matches with a page size of 10 still count 23.
    /// </summary>
    public virtual Task<long> GetFilteredCountAsync(string? filter) => Task.FromResult((long)Filter(filter).Count());

    /// <summary>
    /// The filter text matches the name or the description, ignoring case.
    /// </summary>
    protected virtual IQueryable<Workspace> Filter(string? filter)
        => filter.IsNullOrWhiteSpace()
            ? Query
            : Query.Where(x => x.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                               || (x.Description != null && x.Description.Contains(filter, StringComparison.OrdinalIgnoreCase)));
}
