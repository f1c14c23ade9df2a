/*
 * Application service for MCP servers: lookup by id or by name, a paged list, create, update,
 * delete and a connection test. Single servers come back as detail DTOs and list items as summary
 * DTOs.
 */
using System;
using System.Threading.Tasks;
using Ixtetor.Vcp.Application.Dtos;

namespace Ixtetor.AIManagement.McpServers;

public interface IMcpServerAppService
{
    Task<McpServerDetailDto> GetAsync(Guid id);

    Task<McpServerDetailDto> GetByNameAsync(string name);

    Task<PagedResultDto<McpServerDto>> GetListAsync(McpServerGetListInput input);

    Task<McpServerDetailDto> CreateAsync(McpServerCreateInput input);

    Task<McpServerDetailDto> UpdateAsync(Guid id, McpServerUpdateInput input);

    Task DeleteAsync(Guid id);

    Task<McpServerConnectionTestResultDto> TestConnectionAsync(Guid id);
}
