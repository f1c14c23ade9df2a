/*
 * Mapperly-generated conversion from a Workspace entity to WorkspaceDetailDto; only target members
 * without a source counterpart are flagged.
 */
using Riok.Mapperly.Abstractions;
using Ixtetor.AIManagement.Workspaces;
using Ixtetor.Vcp.Mapperly;

namespace Ixtetor.AIManagement;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class WorkspaceToWorkspaceDetailDtoMapper : MapperBase<Workspaces.Workspace, Workspaces.WorkspaceDetailDto>
{
    public override partial WorkspaceDetailDto Map(Workspaces.Workspace source);

    /// <summary>
    /// Copies into an existing detail DTO that the caller supplies.
    /// </summary>
    public override partial void Map(Workspaces.Workspace source, WorkspaceDetailDto destination);
}
