/*
 * Base class for this module's application services; its constructor points localization at this
 * module's resource and object mapping at this module's mapper context.
 */
using Ixtetor.AIManagement.Localization;
using Ixtetor.Vcp.Application;
using Ixtetor.Vcp.Application.Services;
using Ixtetor.Vcp.Localization;

namespace Ixtetor.AIManagement;

/* Inherit your application services from this class.
 */
public abstract class AIManagementAppService : ApplicationService
{
    protected AIManagementAppService()
    {
        LocalizationResource = typeof(AIManagementResource);
        ObjectMapperContext = typeof(AIManagementApplicationModule);
    }
}
