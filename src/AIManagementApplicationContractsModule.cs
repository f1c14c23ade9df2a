using Ixtetor.Vcp.Modularity;

namespace Ixtetor.AIManagement;

/// <summary>
/// Holds the module's service interfaces and DTOs, which need no registration.
/// </summary>
public class AIManagementApplicationContractsModule : VcpModule
{
}
