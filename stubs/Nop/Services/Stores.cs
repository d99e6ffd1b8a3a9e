// Stand-in for nopCommerce (not the real framework): store look-up.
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
    /// <summary>
    /// Sorted by Id alone; nopCommerce sorts by DisplayOrder first.
    /// </summary>
    public async Task<IList<Store>> GetAllStoresAsync() => await storeRepository.Table.OrderBy(store => store.Id).ToListAsync();

    public Task<Store> GetStoreByIdAsync(int storeId) => storeRepository.GetByIdAsync(storeId);
}
