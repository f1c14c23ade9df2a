/*
 * Mapperly-generated conversion from a workspace data source entity to its DTO; DTO members with
 * no matching source are reported at build time, while entity members left unused are not.
 */
using Riok.Mapperly.Abstractions;
using Ixtetor.AIManagement.WorkspaceDataSources;
using Ixtetor.Vcp.Mapperly;

namespace Ixtetor.AIManagement;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class WorkspaceDataSourceToWorkspaceDataSourceDtoMapper : MapperBase<Ixtetor.AIManagement.WorkspaceDataSources.WorkspaceDataSource, Ixtetor.AIManagement.WorkspaceDataSources.WorkspaceDataSourceDto>
{
    public override partial WorkspaceDataSourceDto Map(Ixtetor.AIManagement.WorkspaceDataSources.WorkspaceDataSource source);

    /// <summary>
    /// Updates the given DTO in place rather than returning a new one.
    /// </summary>
    public override partial void Map(Ixtetor.AIManagement.WorkspaceDataSources.WorkspaceDataSource source, WorkspaceDataSourceDto destination);
}
