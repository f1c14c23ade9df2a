/*
 * Mapperly-generated conversion from the McpServer entity to its detail DTO; DTO members without a
 * source match are reported, unmapped entity members are not.
 */
using Riok.Mapperly.Abstractions;
using Ixtetor.AIManagement.McpServers;
using Ixtetor.Vcp.Mapperly;

namespace Ixtetor.AIManagement;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class McpServerToMcpServerDetailDtoMapper : MapperBase<McpServer, McpServerDetailDto>
{
    public override partial McpServerDetailDto Map(McpServer source);

    /// <summary>
    /// Fills an existing DTO instead of allocating one.
    /// </summary>
    public override partial void Map(McpServer source, McpServerDetailDto destination);
}
