/*
 * Declares paged listing, lookup by id, insert, update and delete for tax mappings, plus
 * ResolveAsync, which returns one mapping for a store id, country id and business flag.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Repository service for <see cref="FicTaxMapping"/>.
/// </summary>
public interface IFicTaxMappingService
{
    Task<IPagedList<FicTaxMapping>> GetAllAsync(int pageIndex = 0, int pageSize = int.MaxValue);
    Task<FicTaxMapping> GetByIdAsync(int id);
    Task InsertAsync(FicTaxMapping mapping);
    Task UpdateAsync(FicTaxMapping mapping);
    Task DeleteAsync(FicTaxMapping mapping);

    Task<FicTaxMapping> ResolveAsync(int storeId, int countryId, bool isBusiness);
}
