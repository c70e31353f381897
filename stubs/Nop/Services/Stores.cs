// Stand-in for nopCommerce's store and store mapping services (nopCommerce is not available here).
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

public interface IStoreService
{
    Task<IList<Store>> GetAllStoresAsync();
    Task<Store> GetStoreByIdAsync(int storeId);
}

public class StoreService(IRepository<Store> storeRepository) : IStoreService
{
    public virtual async Task<IList<Store>> GetAllStoresAsync() =>
        await storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToListAsync();

    public virtual Task<Store> GetStoreByIdAsync(int storeId) => storeRepository.GetByIdAsync(storeId);
}

public interface IStoreMappingService
{
    Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported;
}

public class StoreMappingService(IRepository<StoreMapping> storeMappingRepository) : IStoreMappingService
{
    /// <summary>True when the entity is not limited to stores, no store is given, or a store mapping row allows the store.</summary>
    public virtual async Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported
    {
        if (entity == null)
            return false;
        if (storeId <= 0 || !entity.LimitedToStores)
            return true;

        var entityName = typeof(TEntity).Name;
        return await storeMappingRepository.Table.AnyAsync(sm => sm.EntityName == entityName && sm.EntityId == entity.Id && sm.StoreId == storeId);
    }
}
