// Stands in for the Ixtetor.Vcp framework, which can't be had here: background jobs, blob storing
// and Mapperly object mapping, written from the module's calls.
using System.Collections;
using System.Collections.Concurrent;
using Ixtetor.Vcp.Mapperly;
using Ixtetor.Vcp.Modularity;
using Ixtetor.Vcp.ObjectMapping;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Ixtetor.Vcp.BackgroundJobs
{
    public interface IBackgroundJobManager
    {
        Task<string> EnqueueAsync<TArgs>(TArgs args);
    }

    public interface IAsyncBackgroundJob<in TArgs>
    {
        Task ExecuteAsync(TArgs args);
    }

    /// <summary>Runs the job registered for the args type at once, in a service scope of its own.</summary>
    public class InlineBackgroundJobManager(IServiceScopeFactory scopeFactory, ILogger<InlineBackgroundJobManager> logger) : IBackgroundJobManager
    {
        public async Task<string> EnqueueAsync<TArgs>(TArgs args)
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            try
            {
                await scope.ServiceProvider.GetRequiredService<IAsyncBackgroundJob<TArgs>>().ExecuteAsync(args);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Background job for {ArgsType} failed", typeof(TArgs).Name);
            }
            return Guid.NewGuid().ToString();
        }
    }
}

namespace Ixtetor.Vcp.BlobStoring
{
    public interface IBlobContainer<TContainer> where TContainer : class
    {
        Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default);

        Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default);

        Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default);
    }

    public class InMemoryBlobContainer<TContainer> : IBlobContainer<TContainer> where TContainer : class
    {
        private readonly ConcurrentDictionary<string, byte[]> _blobs = new();

        public async Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default)
        {
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer, cancellationToken);
            _blobs[name] = buffer.ToArray();
        }

        public Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default)
            => _blobs.TryGetValue(name, out var bytes)
                ? Task.FromResult<Stream>(new MemoryStream(bytes, writable: false))
                : throw new InvalidOperationException($"Could not find the requested BLOB '{name}'.");

        public Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default) => Task.FromResult(_blobs.TryRemove(name, out _));
    }
}

namespace Ixtetor.Vcp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
    }

    /// <summary>Maps through the registered MapperBase for the pair; List&lt;T&gt; to List&lt;U&gt; item by item.</summary>
    public class MapperlyObjectMapper(IServiceProvider serviceProvider) : IObjectMapper
    {
        public TDestination Map<TSource, TDestination>(TSource source) => (TDestination)Map(typeof(TSource), typeof(TDestination), source!);

        private object Map(Type sourceType, Type destinationType, object source)
        {
            if (serviceProvider.GetService(typeof(MapperBase<,>).MakeGenericType(sourceType, destinationType)) is IObjectMapperBase mapper)
            {
                return mapper.MapObject(source);
            }
            if (destinationType.IsGenericType && destinationType.GetGenericTypeDefinition() == typeof(List<>))
            {
                var sourceItemType = sourceType.GetInterfaces().Append(sourceType)
                    .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
                var destinationItemType = destinationType.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(destinationType)!;
                foreach (var item in (IEnumerable)source)
                {
                    list.Add(Map(sourceItemType, destinationItemType, item));
                }
                return list;
            }
            throw new InvalidOperationException($"No mapper is registered from {sourceType} to {destinationType}.");
        }
    }

    public interface IObjectMapperBase
    {
        object MapObject(object source);
    }
}

namespace Ixtetor.Vcp.Mapperly
{
    public abstract class MapperBase<TSource, TDestination> : IObjectMapperBase
    {
        public abstract TDestination Map(TSource source);

        public abstract void Map(TSource source, TDestination destination);

        object IObjectMapperBase.MapObject(object source) => Map((TSource)source)!;
    }

    public class VcpMapperlyModule : VcpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddTransient<IObjectMapper, MapperlyObjectMapper>();
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class VcpMapperlyServiceCollectionExtensions
    {
        /// <summary>Registers every MapperBase class of TContext's assembly under its MapperBase type.</summary>
        public static IServiceCollection AddMapperlyObjectMapper<TContext>(this IServiceCollection services)
        {
            foreach (var type in typeof(TContext).Assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false }))
            {
                for (var baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
                {
                    if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(MapperBase<,>))
                    {
                        services.AddSingleton(baseType, type);
                    }
                }
            }
            return services;
        }
    }
}
