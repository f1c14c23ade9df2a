// Stands in for the Ixtetor.Vcp framework, which can't be had here: application services and their
// conventions, written from the module's calls.
using System.Reflection;
using System.Runtime.ExceptionServices;
using Ixtetor.Vcp.Authorization;
using Ixtetor.Vcp.DependencyInjection;
using Ixtetor.Vcp.Localization;
using Ixtetor.Vcp.Modularity;
using Ixtetor.Vcp.ObjectMapping;
using Ixtetor.Vcp.Timing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace Ixtetor.Vcp.Application
{
    /// <summary>Registers the services that application services and their callers use.</summary>
    [DependsOn(typeof(VcpLocalizationModule))]
    public class VcpDddApplicationModule : VcpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            services.AddLogging();
            services.AddSingleton<IClock, Clock>();
            services.AddSingleton<Threading.ICancellationTokenProvider, Threading.NullCancellationTokenProvider>();
            services.AddSingleton<CurrentUserPermissions>();
            services.AddTransient<IVcpAuthorizationService, VcpAuthorizationService>();
            services.AddSingleton<Authorization.Permissions.Resources.InMemoryResourcePermissionChecker>();
            services.AddSingleton<Authorization.Permissions.Resources.IResourcePermissionChecker>(
                sp => sp.GetRequiredService<Authorization.Permissions.Resources.InMemoryResourcePermissionChecker>());
            services.AddSingleton<Domain.Repositories.InMemoryDataStore>();
            services.AddTransient(typeof(Domain.Repositories.IRepository<,>), typeof(Domain.Repositories.InMemoryRepository<,>));
            services.AddSingleton(typeof(BlobStoring.IBlobContainer<>), typeof(BlobStoring.InMemoryBlobContainer<>));
            services.AddSingleton<BackgroundJobs.IBackgroundJobManager, BackgroundJobs.InlineBackgroundJobManager>();
        }
    }
}

namespace Ixtetor.Vcp.Application.Services
{
    public abstract class ApplicationService
    {
        private IStringLocalizer? _localizer;

        public ILazyServiceProvider LazyServiceProvider { get; set; } = null!;

        protected Type? LocalizationResource { get; set; }

        protected Type? ObjectMapperContext { get; set; }

        protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetRequiredService<IObjectMapper>();

        protected IStringLocalizer L => _localizer ??= LazyServiceProvider
            .LazyGetRequiredService<IStringLocalizerFactory>().Create(LocalizationResource ?? GetType());

        protected ILogger Logger => LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>().CreateLogger(GetType().FullName!);

        protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();

        protected IVcpAuthorizationService AuthorizationService => LazyServiceProvider.LazyGetRequiredService<IVcpAuthorizationService>();
    }
}

namespace Ixtetor.Vcp.Application.Dtos
{
    public class PagedResultDto<T>(long totalCount, IReadOnlyList<T> items)
    {
        public long TotalCount { get; set; } = totalCount;

        public IReadOnlyList<T> Items { get; set; } = items;
    }

    public class PagedAndSortedResultRequestDto
    {
        public int SkipCount { get; set; }

        public int MaxResultCount { get; set; } = 10;

        public string? Sorting { get; set; }
    }
}

namespace Ixtetor.Vcp.DependencyInjection
{
    public interface ILazyServiceProvider
    {
        T LazyGetRequiredService<T>() where T : notnull;
    }

    public class LazyServiceProvider(IServiceProvider serviceProvider) : ILazyServiceProvider
    {
        private readonly Dictionary<Type, object> _resolved = new();

        public T LazyGetRequiredService<T>() where T : notnull
        {
            if (!_resolved.TryGetValue(typeof(T), out var service))
            {
                _resolved[typeof(T)] = service = serviceProvider.GetRequiredService<T>();
            }
            return (T)service;
        }
    }

    /// <summary>
    /// Every application service of an assembly is registered by convention under its class, with
    /// LazyServiceProvider set, and under each of its own interfaces behind a proxy that enforces
    /// [Authorize] on the class and on the method.
    /// </summary>
    public static class ApplicationServiceRegistrar
    {
        public static void AddApplicationServices(IServiceCollection services, Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false }
                         && typeof(Application.Services.ApplicationService).IsAssignableFrom(t)))
            {
                services.AddTransient(type, sp =>
                {
                    var service = (Application.Services.ApplicationService)ActivatorUtilities.CreateInstance(sp, type);
                    service.LazyServiceProvider = new LazyServiceProvider(sp);
                    return service;
                });
                foreach (var serviceInterface in type.GetInterfaces().Where(i => i.Assembly == assembly))
                {
                    services.AddTransient(serviceInterface, sp => AuthorizingProxy.Create(
                        serviceInterface, sp.GetRequiredService(type), sp.GetRequiredService<CurrentUserPermissions>()));
                }
            }
        }
    }

    public class AuthorizingProxy : DispatchProxy
    {
        private object _target = null!;
        private CurrentUserPermissions _permissions = null!;

        public static object Create(Type serviceInterface, object target, CurrentUserPermissions permissions)
        {
            var proxy = (AuthorizingProxy)DispatchProxy.Create(serviceInterface, typeof(AuthorizingProxy));
            proxy._target = target;
            proxy._permissions = permissions;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            var map = _target.GetType().GetInterfaceMap(targetMethod!.DeclaringType!);
            var method = map.TargetMethods[Array.IndexOf(map.InterfaceMethods, targetMethod)];
            var policies = _target.GetType().GetCustomAttributes<AuthorizeAttribute>(true)
                .Concat(method.GetCustomAttributes<AuthorizeAttribute>(true))
                .Select(a => a.Policy)
                .OfType<string>();
            foreach (var policy in policies.Where(p => !_permissions.IsGranted(p)))
            {
                throw new VcpAuthorizationException($"The current user lacks the permission {policy}.", "Ixtetor.Authorization:010001", null)
                    .WithData("PolicyName", policy);
            }
            try
            {
                return method.Invoke(_target, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Throw(ex.InnerException);
                throw;
            }
        }
    }
}

namespace Ixtetor.Vcp.Localization
{
    public class VcpLocalizationModule : VcpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            // With no resource for a key the localizer gives the key itself, ResourceNotFound true.
            context.Services.AddLocalization();
        }
    }
}
