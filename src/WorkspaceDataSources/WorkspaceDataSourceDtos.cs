/*
 * Declares the contract for managing documents uploaded to workspaces, with the data shapes it
 * exchanges, covering upload, editing, removal, reading, listing, download and re-indexing.
 * Listing comes both across all workspaces and within one, the two scopes that
 * WorkspaceDataSourceRepository's filter supports.
 */
using System;
using System.Threading.Tasks;
using Ixtetor.Vcp.Application.Dtos;
using Ixtetor.Vcp.Content;

namespace Ixtetor.AIManagement.WorkspaceDataSources;

public interface IWorkspaceDataSourceAppService
{
    Task<WorkspaceDataSourceUploadOptionsDto> GetUploadOptionsAsync();

    Task<WorkspaceDataSourceDto> UploadAsync(Guid workspaceId, IRemoteStreamContent file);

    Task<WorkspaceDataSourceDto> UpdateAsync(Guid id, WorkspaceDataSourceUpdateInput input);

    Task DeleteAsync(Guid id);

    Task<WorkspaceDataSourceDto> GetAsync(Guid id);

    Task<PagedResultDto<WorkspaceDataSourceDto>> GetListAsync(WorkspaceDataSourceGetListInput input);

    Task<PagedResultDto<WorkspaceDataSourceDto>> GetListByWorkspaceIdAsync(Guid workspaceId, WorkspaceDataSourceGetListInput input);

    Task<IRemoteStreamContent> DownloadAsync(Guid id);

    Task ReIndexAsync(Guid id);

    Task ReIndexAllAsync(Guid workspaceId);
}

public class WorkspaceDataSourceDto
{
    public Guid Id { get; set; }

    public Guid WorkspaceId { get; set; }

    public string FileName { get; set; } = string.Empty;

    public string ContentType { get; set; } = string.Empty;

    public string? Description { get; set; }

    public bool IsProcessed { get; set; }

    public DateTime? ProcessedTime { get; set; }

    public string? LastError { get; set; }

    public DateTime? LastErrorTime { get; set; }

    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Only the description and the processed flag are editable; file name, content type and blob name
/// are read-only on WorkspaceDataSource.
/// </summary>
public class WorkspaceDataSourceUpdateInput
{
    public string? Description { get; set; }

    public bool IsProcessed { get; set; }
}

public class WorkspaceDataSourceGetListInput : PagedAndSortedResultRequestDto
{
    public string? Filter { get; set; }
}

/// <summary>
/// WorkspaceDataSourceOptions measures the maximum size in bytes and renders it in megabytes for
/// display, as in "10 MB".
/// </summary>
public class WorkspaceDataSourceUploadOptionsDto
{
    public string[] AllowedFileExtensions { get; set; } = [];

    public string AllowedFileExtensionsDisplay { get; set; } = string.Empty;

    public string AcceptAttribute { get; set; } = string.Empty;

    public long MaxFileSize { get; set; }

    public string MaxFileSizeDisplay { get; set; } = string.Empty;
}
