/*
 * Mapperly generates both bodies at build time; under the Target strategy, any update-input member
 * without a matching detail-DTO member is reported, while extra detail fields are ignored.
 */
using Riok.Mapperly.Abstractions;
using Ixtetor.AIManagement.McpServers;
using Ixtetor.Vcp.Mapperly;

namespace Ixtetor.AIManagement;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public partial class McpServerDetailDtoToMcpServerUpdateInputMapper : MapperBase<McpServerDetailDto, McpServerUpdateInput>
{
    public override partial McpServerUpdateInput Map(McpServerDetailDto source);

    /// <summary>
    /// Overwrites the fields of an existing input instead of creating a new one.
    /// </summary>
    public override partial void Map(McpServerDetailDto source, McpServerUpdateInput destination);
}
