/*
 * Keeps tax mappings in their table with plain CRUD and paged listing in display order. For an
 * order, it picks the single mapping that best fits the store, the buyer country and the customer
 * type.
 */
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Repository service for <see cref="FicTaxMapping"/>.
/// </summary>
public class FicTaxMappingService(IRepository<FicTaxMapping> taxMappingRepository) : IFicTaxMappingService
{
    public virtual async Task<IPagedList<FicTaxMapping>> GetAllAsync(int pageIndex = 0, int pageSize = int.MaxValue)
    {
        return await taxMappingRepository.Table
            .OrderBy(mapping => mapping.DisplayOrder)
            .ThenBy(mapping => mapping.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task<FicTaxMapping> GetByIdAsync(int id)
    {
        return await taxMappingRepository.GetByIdAsync(id);
    }

    public virtual async Task InsertAsync(FicTaxMapping mapping)
    {
        await taxMappingRepository.InsertAsync(mapping);
    }

    public virtual async Task UpdateAsync(FicTaxMapping mapping)
    {
        await taxMappingRepository.UpdateAsync(mapping);
    }

    public virtual async Task DeleteAsync(FicTaxMapping mapping)
    {
        await taxMappingRepository.DeleteAsync(mapping);
    }

    /// <summary>
    /// Returns the mapping matching the store, the buyer country and the customer type: a rule for the exact
    /// country, store or customer type wins over a catch-all one (0 / Any), then the lowest display order.
    /// </summary>
    public virtual async Task<FicTaxMapping> ResolveAsync(int storeId, int countryId, bool isBusiness)
    {
        // Business buyers match Business or Any rules; all other buyers match Consumer or Any
        // rules.
        var customerTypeId = (int)(isBusiness ? CustomerType.Business : CustomerType.Consumer);

        // Only candidates are loaded; a store or country of 0, or CustomerType.Any, matches every
        // value.
        var mappings = await taxMappingRepository.Table
            .Where(mapping => (mapping.StoreId == storeId || mapping.StoreId == 0)
                && (mapping.CountryId == countryId || mapping.CountryId == 0)
                && (mapping.CustomerTypeId == customerTypeId || mapping.CustomerTypeId == (int)CustomerType.Any))
            .ToListAsync();

        // Country specificity outranks store and type. For store 1, country 5 and a business
        // buyer, the rule (store 0, country 5, Any) beats (store 1, country 0, Business) even with
        // a higher display order. No candidate gives null.
        return mappings
            .OrderByDescending(mapping => mapping.CountryId != 0)
            .ThenByDescending(mapping => mapping.StoreId != 0)
            .ThenByDescending(mapping => mapping.CustomerTypeId != (int)CustomerType.Any)
            .ThenBy(mapping => mapping.DisplayOrder)
            .ThenBy(mapping => mapping.Id)
            .FirstOrDefault();
    }
}
