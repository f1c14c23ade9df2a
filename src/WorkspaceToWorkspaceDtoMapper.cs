/*
 * Mapperly-generated conversion from a Workspace entity to WorkspaceDto; the generator flags DTO
 * members it cannot fill, but not entity members left unused.
 */
using Riok.Mapperly.Abstractions;
using Ixtetor.AIManagement.Workspaces;
using Ixtetor.Vcp.Mapperly;

namespace Ixtetor.AIManagement;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class WorkspaceToWorkspaceDtoMapper : MapperBase<Workspaces.Workspace, Workspaces.WorkspaceDto>
{
    public override partial WorkspaceDto Map(Workspaces.Workspace source);

    /// <summary>
    /// Writes into an existing WorkspaceDto instead of creating one.
    /// </summary>
    public override partial void Map(Workspaces.Workspace source, WorkspaceDto destination);
}
