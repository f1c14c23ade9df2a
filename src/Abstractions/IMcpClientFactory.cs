using System.Threading;
using System.Threading.Tasks;
using Ixtetor.AIManagement.Models;
using ModelContextProtocol.Client;

namespace Ixtetor.AIManagement.Abstractions;

public interface IMcpClientFactory
{
    /// <summary>
    /// Connects to the server that the configuration describes.
    /// </summary>
    Task<McpClient> CreateAsync(McpClientCreationConfiguration configuration, CancellationToken cancellationToken = default);
}
