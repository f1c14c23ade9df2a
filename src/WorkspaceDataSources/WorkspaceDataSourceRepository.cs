/*
 * Stores workspace documents in the in-memory data store and answers the counts and pages that
 * document lists need. All four queries go through one Filter, which scopes to one workspace or to
 * every workspace and applies an optional text match, so each count equals the total behind its
 * paged list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixtetor.Vcp.Domain.Repositories;
using Ixtetor.Vcp.Timing;

namespace Ixtetor.AIManagement.WorkspaceDataSources;

public interface IWorkspaceDataSourceRepository : IRepository<WorkspaceDataSource, Guid>
{
    Task<long> GetCountByWorkspaceIdAsync(Guid workspaceId, string? filter);

    Task<List<WorkspaceDataSource>> GetListByWorkspaceIdAsync(Guid workspaceId, int skipCount, int maxResultCount, string? sorting, string? filter);

    Task<long> GetFilteredCountAsync(string? filter);

    Task<List<WorkspaceDataSource>> GetFilteredPagedListAsync(int skipCount, int maxResultCount, string? sorting, string? filter);
}

public class WorkspaceDataSourceRepository(InMemoryDataStore dataStore, IClock clock)
    : InMemoryRepository<WorkspaceDataSource, Guid>(dataStore, clock), IWorkspaceDataSourceRepository
{
    /// <summary>
    /// Uses the same workspace and text filter as GetListByWorkspaceIdAsync, so the count fits its
    /// pages.
    /// </summary>
    public virtual Task<long> GetCountByWorkspaceIdAsync(Guid workspaceId, string? filter)
        => Task.FromResult((long)Filter(workspaceId, filter).Count());

    public virtual Task<List<WorkspaceDataSource>> GetListByWorkspaceIdAsync(Guid workspaceId, int skipCount, int maxResultCount, string? sorting, string? filter)
        => Task.FromResult(GetPage(Filter(workspaceId, filter), skipCount, maxResultCount, sorting));

    /// <summary>
    /// Passes a null workspace id, so documents of every workspace are counted.
    /// </summary>
    public virtual Task<long> GetFilteredCountAsync(string? filter) => Task.FromResult((long)Filter(null, filter).Count());

    public virtual Task<List<WorkspaceDataSource>> GetFilteredPagedListAsync(int skipCount, int maxResultCount, string? sorting, string? filter)
        => Task.FromResult(GetPage(Filter(null, filter), skipCount, maxResultCount, sorting));

    /// <summary>
    /// The filter text matches the file name or the description, ignoring case; a null workspace id
    /// takes the documents of every workspace.
    /// </summary>
    protected virtual IQueryable<WorkspaceDataSource> Filter(Guid? workspaceId, string? filter)
    {
        // With a null id the first test is true for every row; otherwise only rows of that
        // workspace pass.
        var query = Query.Where(x => workspaceId == null || x.WorkspaceId == workspaceId);
        // A blank filter returns the scoped query unchanged; otherwise filter "guide" matches a
        // file named "Guide.md" by name even when its description is null.
        return filter.IsNullOrWhiteSpace()
            ? query
            : query.Where(x => x.FileName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                               || (x.Description != null && x.Description.Contains(filter, StringComparison.OrdinalIgnoreCase)));
    }
}
