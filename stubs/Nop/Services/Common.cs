// Stand-in for nopCommerce (not the real framework): addresses and generic attributes.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Services.Common;

public interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);
}

public interface IGenericAttributeService
{
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
}

public class AddressService(IRepository<Address> addressRepository) : IAddressService
{
    public Task<Address> GetAddressByIdAsync(int addressId) => addressRepository.GetByIdAsync(addressId);
}

/// <summary>Key/value pairs attached to any entity (KeyGroup = the entity's type name), per store.</summary>
public class GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository) : IGenericAttributeService
{
    public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        var keyGroup = entity.GetType().Name;
        var attribute = await genericAttributeRepository.Table.FirstOrDefaultAsync(row =>
            row.EntityId == entity.Id && row.KeyGroup == keyGroup && row.Key == key && row.StoreId == storeId);

        if (string.IsNullOrEmpty(attribute?.Value))
            return defaultValue;

        // A stored value that cannot be converted gives defaultValue in this stub; nopCommerce
        // converts with CommonHelper.To, which throws.
        return SettingService.TryFromSettingValue(attribute.Value, typeof(TPropType), out var value) ? (TPropType)value : defaultValue;
    }

    public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        ArgumentNullException.ThrowIfNull(entity);

        var keyGroup = entity.GetType().Name;
        var text = SettingService.ToSettingValue(value);
        var attribute = await genericAttributeRepository.Table.FirstOrDefaultAsync(row =>
            row.EntityId == entity.Id && row.KeyGroup == keyGroup && row.Key == key && row.StoreId == storeId);

        // Only null or empty text skips or deletes the row in this stub; nopCommerce tests
        // IsNullOrWhiteSpace, so whitespace-only text is stored here but not there.
        if (attribute == null)
        {
            if (!string.IsNullOrEmpty(text))
                await genericAttributeRepository.InsertAsync(new GenericAttribute
                {
                    EntityId = entity.Id,
                    KeyGroup = keyGroup,
                    Key = key,
                    Value = text,
                    StoreId = storeId
                }, false);
        }
        else if (string.IsNullOrEmpty(text))
            await genericAttributeRepository.DeleteAsync(attribute, false);
        else
        {
            attribute.Value = text;
            await genericAttributeRepository.UpdateAsync(attribute, false);
        }
    }
}
