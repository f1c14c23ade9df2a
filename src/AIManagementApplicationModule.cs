/*
 * Application-layer module that builds on the listed domain, contract and framework modules and
 * registers a Mapperly object mapper for its own mapper context.
 */
using Ixtetor.AIManagement.Client;
using Ixtetor.Vcp;
using Ixtetor.Vcp.Application;
using Ixtetor.Vcp.Modularity;
using Ixtetor.Vcp.Mapperly;

using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.AIManagement;

[DependsOn(
    typeof(AIManagementDomainModule),
    typeof(AIManagementApplicationContractsModule),
    typeof(AIManagementClientApplicationContractsModule),
    typeof(VcpDddApplicationModule),
    typeof(VcpMapperlyModule)
)]
public class AIManagementApplicationModule : VcpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // Keyed by this module type, the same type that AIManagementAppService assigns as its
        // ObjectMapperContext.
        context.Services.AddMapperlyObjectMapper<AIManagementApplicationModule>();
    }

    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
    }
}
