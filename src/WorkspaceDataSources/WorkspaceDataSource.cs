using System;
using Ixtetor.Vcp.Domain.Entities;

namespace Ixtetor.AIManagement.WorkspaceDataSources;

/// <summary>
/// A document uploaded to a workspace; its bytes are kept in the blob container under BlobName.
/// </summary>
public class WorkspaceDataSource : CreationAuditedEntity<Guid>
{
    public WorkspaceDataSource(Guid id, Guid workspaceId, string fileName, string contentType, string blobName) : base(id)
    {
        WorkspaceId = workspaceId;
        FileName = fileName;
        ContentType = contentType;
        BlobName = blobName;
    }

    public Guid WorkspaceId { get; }

    public string FileName { get; }

    public string ContentType { get; }

    public string BlobName { get; }

    public string? Description { get; set; }

    public bool IsProcessed { get; set; }

    public DateTime? ProcessedTime { get; set; }

    public string? LastError { get; set; }

    public DateTime? LastErrorTime { get; set; }
}

/// <summary>
/// Names the blob container that holds the workspaces' documents.
/// </summary>
public class WorkspaceDataSourceBlobContainer
{
}
