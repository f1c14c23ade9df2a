// Stands in for the Ixtetor.Vcp framework, which can't be had here: module start-up, written from the module's calls.
using System.Reflection;
using Ixtetor.Vcp.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Vcp.Modularity;

public abstract class VcpModule
{
    public virtual void ConfigureServices(ServiceConfigurationContext context) { }

    public virtual void OnApplicationInitialization(ApplicationInitializationContext context) { }
}

[AttributeUsage(AttributeTargets.Class)]
public class DependsOnAttribute(params Type[] dependedTypes) : Attribute
{
    public Type[] DependedTypes { get; } = dependedTypes;
}

public class ServiceConfigurationContext(IServiceCollection services)
{
    public IServiceCollection Services { get; } = services;
}

public class ApplicationInitializationContext;

/// <summary>
/// Starts a module as a host does: every module it depends on is configured first, then the
/// application services of each module's assembly are registered by convention, and
/// OnApplicationInitialization runs in the same order.
/// </summary>
public sealed class VcpApplication : IDisposable
{
    private VcpApplication(ServiceProvider serviceProvider) => ServiceProvider = serviceProvider;

    public ServiceProvider ServiceProvider { get; }

    public static VcpApplication Create<TStartupModule>(string applicationName)
        where TStartupModule : VcpModule
    {
        var moduleTypes = new List<Type>();
        AddWithDependencies(typeof(TStartupModule), moduleTypes);
        var modules = moduleTypes.Select(t => (VcpModule)Activator.CreateInstance(t)!).ToList();

        var services = new ServiceCollection();
        services.AddSingleton<IApplicationInfoAccessor>(new ApplicationInfoAccessor(applicationName));
        var context = new ServiceConfigurationContext(services);
        foreach (var module in modules)
        {
            module.ConfigureServices(context);
        }
        foreach (var assembly in moduleTypes.Select(t => t.Assembly).Distinct())
        {
            ApplicationServiceRegistrar.AddApplicationServices(services, assembly);
        }

        var application = new VcpApplication(services.BuildServiceProvider());
        var initializationContext = new ApplicationInitializationContext();
        foreach (var module in modules)
        {
            module.OnApplicationInitialization(initializationContext);
        }
        return application;
    }

    private static void AddWithDependencies(Type moduleType, List<Type> ordered)
    {
        if (ordered.Contains(moduleType))
        {
            return;
        }
        foreach (var dependency in moduleType.GetCustomAttributes<DependsOnAttribute>().SelectMany(a => a.DependedTypes))
        {
            AddWithDependencies(dependency, ordered);
        }
        ordered.Add(moduleType);
    }

    public void Dispose() => ServiceProvider.Dispose();
}
