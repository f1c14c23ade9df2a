/*
 * Mapperly-generated conversion from the McpServer entity to McpServerDto that checks only that
 * each DTO member has a source.
 */
using Riok.Mapperly.Abstractions;
using Ixtetor.AIManagement.McpServers;
using Ixtetor.Vcp.Mapperly;

namespace Ixtetor.AIManagement;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class McpServerToMcpServerDtoMapper : MapperBase<McpServer, McpServerDto>
{
    public override partial McpServerDto Map(McpServer source);

    /// <summary>
    /// In-place variant that writes into a DTO the caller supplies.
    /// </summary>
    public override partial void Map(McpServer source, McpServerDto destination);
}
