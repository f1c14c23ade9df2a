using Ixtetor.Vcp.Modularity;

namespace Ixtetor.AIManagement.Client;

/// <summary>
/// Holds the client-facing service interfaces and DTOs, which need no registration.
/// </summary>
public class AIManagementClientApplicationContractsModule : VcpModule
{
}
