// Stand-in for nopCommerce's data repository (linq2db over SQLite) (nopCommerce is not available here).
using System.Linq.Expressions;
using LinqToDB;
using LinqToDB.Data;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data;

/// <summary>Where the data lives.</summary>
public class NopDataSettings
{
    public string ConnectionString { get; set; }
}

/// <summary>Entity access; the stand-in publishes no entity events, so publishEvent changes nothing.</summary>
public interface IRepository<TEntity> where TEntity : BaseEntity
{
    IQueryable<TEntity> Table { get; }
    Task<TEntity> GetByIdAsync(int? id);
    Task<IList<TEntity>> GetByIdsAsync(IList<int> ids);
    Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null);
    Task InsertAsync(TEntity entity, bool publishEvent = true);
    Task UpdateAsync(TEntity entity, bool publishEvent = true);
    Task DeleteAsync(TEntity entity, bool publishEvent = true);
    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool publishEvent = true);
}

public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    private readonly DataConnection _db;

    public EntityRepository(DataConnection db)
    {
        NopMappingSchema.Map([typeof(TEntity)]);
        _db = db;
    }

    public IQueryable<TEntity> Table => _db.GetTable<TEntity>();

    public async Task<TEntity> GetByIdAsync(int? id) =>
        id is > 0 ? await Table.FirstOrDefaultAsync(e => e.Id == id.Value) : null;

    public async Task<IList<TEntity>> GetByIdsAsync(IList<int> ids)
    {
        if (ids == null || ids.Count == 0)
            return [];

        var byId = (await Table.Where(e => ids.Contains(e.Id)).ToListAsync()).ToDictionary(e => e.Id);
        return ids.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
    }

    public async Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null) =>
        await (func?.Invoke(Table) ?? Table).ToListAsync();

    public async Task InsertAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        entity.Id = await _db.InsertWithInt32IdentityAsync(entity);
    }

    public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await _db.UpdateAsync(entity);
    }

    /// <summary>
    /// This stub always deletes the row, whereas nopCommerce's repository sets Deleted and updates
    /// entities that implement ISoftDeletedEntity.
    /// </summary>
    public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await _db.DeleteAsync(entity);
    }

    public async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool publishEvent = true) =>
        await Table.Where(predicate).DeleteAsync();
}
