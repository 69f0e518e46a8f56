// Stand-in for the run-state store (a database server the host hands in): entities held in memory.
using System.Collections.Concurrent;

namespace TELTATRO.Data.Core.Repositories;

/// <summary>
/// Keeps one entity per friendly ID; an upsert with a known friendly ID replaces the stored one.
/// </summary>
public class InMemoryEntityRepository<TEntity> : IEntityRepository<TEntity, Guid> where TEntity : PersistableEntity
{
    private readonly ConcurrentDictionary<string, TEntity> _entities = new();

    public IReadOnlyCollection<TEntity> Entities => _entities.Values.ToArray();

    public Task<TEntity> UpsertMatchedOnFriendlyID(TEntity entity)
    {
        _entities[entity.FriendlyID] = entity;
        return Task.FromResult(entity);
    }
}
