// Stand-in for nopCommerce (not the real framework): countries, states/provinces and currencies.
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public interface ICountryService
{
    Task<IList<Country>> GetAllCountriesAsync(bool showHidden = false);
    Task<Country> GetCountryByIdAsync(int countryId);
}

public interface IStateProvinceService
{
    Task<StateProvince> GetStateProvinceByAddressAsync(Address address);
}

public interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);
}

public class CountryService(IRepository<Country> countryRepository) : ICountryService
{
    public async Task<IList<Country>> GetAllCountriesAsync(bool showHidden = false)
    {
        // Sorts by name alone, unlike nopCommerce, which sorts by display order and then by name.
        return await countryRepository.Table
            .Where(country => showHidden || country.Published)
            .OrderBy(country => country.Name)
            .ToListAsync();
    }

    public Task<Country> GetCountryByIdAsync(int countryId) => countryRepository.GetByIdAsync(countryId);
}

public class StateProvinceService(IRepository<StateProvince> stateProvinceRepository) : IStateProvinceService
{
    public Task<StateProvince> GetStateProvinceByAddressAsync(Address address) =>
        stateProvinceRepository.GetByIdAsync(address?.StateProvinceId);
}

public class CurrencyService(IRepository<Currency> currencyRepository) : ICurrencyService
{
    public Task<Currency> GetCurrencyByIdAsync(int currencyId) => currencyRepository.GetByIdAsync(currencyId);
}
