// Stands in for the Ixtetor.Vcp framework, which can't be had here: entities and in-memory
// repositories, written from the module's calls.
using System.Collections.Concurrent;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using Ixtetor.Vcp.Timing;

namespace Ixtetor.Vcp.Domain.Entities
{
    public abstract class Entity<TKey>
    {
        protected Entity(TKey id) => Id = id;

        public virtual TKey Id { get; protected set; } = default!;
    }

    public interface IHasCreationTime
    {
        DateTime CreationTime { get; set; }
    }

    public abstract class CreationAuditedEntity<TKey> : Entity<TKey>, IHasCreationTime
    {
        protected CreationAuditedEntity(TKey id) : base(id)
        {
        }

        public virtual DateTime CreationTime { get; set; }

        public virtual Guid? CreatorId { get; set; }
    }

    public class EntityNotFoundException(Type entityType, object? id)
        : Exception($"No {entityType.FullName} was found for '{id}'.");
}

namespace Ixtetor.Vcp.Domain.Repositories
{
    using Ixtetor.Vcp.Domain.Entities;

    public interface IRepository<TEntity, TKey> where TEntity : Entity<TKey>
    {
        Task<TEntity> GetAsync(TKey id, CancellationToken cancellationToken = default);

        Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);

        Task<List<TEntity>> GetListAsync(CancellationToken cancellationToken = default);

        Task<long> GetCountAsync(CancellationToken cancellationToken = default);

        Task<TEntity> InsertAsync(TEntity entity, CancellationToken cancellationToken = default);

        Task<TEntity> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default);

        Task DeleteAsync(TKey id, CancellationToken cancellationToken = default);

        Task DeleteAsync(TEntity entity, CancellationToken cancellationToken = default);
    }

    /// <summary>Every repository of the application shares these tables, one per entity type.</summary>
    public class InMemoryDataStore
    {
        private readonly ConcurrentDictionary<Type, object> _tables = new();

        public ConcurrentDictionary<TKey, TEntity> GetTable<TEntity, TKey>() where TKey : notnull
            => (ConcurrentDictionary<TKey, TEntity>)_tables.GetOrAdd(typeof(TEntity), _ => new ConcurrentDictionary<TKey, TEntity>());
    }

    public class InMemoryRepository<TEntity, TKey>(InMemoryDataStore dataStore, IClock clock) : IRepository<TEntity, TKey>
        where TEntity : Entity<TKey>
        where TKey : notnull
    {
        protected ConcurrentDictionary<TKey, TEntity> Table { get; } = dataStore.GetTable<TEntity, TKey>();

        protected IQueryable<TEntity> Query => Table.Values.AsQueryable();

        public virtual Task<TEntity> GetAsync(TKey id, CancellationToken cancellationToken = default)
            => Table.TryGetValue(id, out var entity)
                ? Task.FromResult(entity)
                : throw new EntityNotFoundException(typeof(TEntity), id);

        public virtual Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
            => Task.FromResult(Query.FirstOrDefault(predicate));

        public virtual Task<List<TEntity>> GetListAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(Query.ToList());

        public virtual Task<long> GetCountAsync(CancellationToken cancellationToken = default)
            => Task.FromResult((long)Table.Count);

        public virtual Task<TEntity> InsertAsync(TEntity entity, CancellationToken cancellationToken = default)
        {
            if (entity is IHasCreationTime { CreationTime.Ticks: 0 } audited)
            {
                audited.CreationTime = clock.Now;
            }
            Table[entity.Id] = entity;
            return Task.FromResult(entity);
        }

        public virtual Task<TEntity> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default)
        {
            Table[entity.Id] = entity;
            return Task.FromResult(entity);
        }

        public virtual Task DeleteAsync(TKey id, CancellationToken cancellationToken = default)
        {
            Table.TryRemove(id, out _);
            return Task.CompletedTask;
        }

        public virtual Task DeleteAsync(TEntity entity, CancellationToken cancellationToken = default) => DeleteAsync(entity.Id, cancellationToken);

        /// <summary>Sorts by a string such as "CreationTime DESC", then takes one page.</summary>
        protected virtual List<TEntity> GetPage(IQueryable<TEntity> query, int skipCount, int maxResultCount, string? sorting)
            => (sorting.IsNullOrWhiteSpace() ? query : query.OrderBy(sorting)).Skip(skipCount).Take(maxResultCount).ToList();
    }
}
