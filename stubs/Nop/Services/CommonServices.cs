// Stand-in for nopCommerce's address and generic attribute services (nopCommerce is not available here).
using System.ComponentModel;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

public interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);
    Task InsertAddressAsync(Address address);
    Task UpdateAddressAsync(Address address);
}

public class AddressService(IRepository<Address> addressRepository) : IAddressService
{
    public virtual Task<Address> GetAddressByIdAsync(int addressId) => addressRepository.GetByIdAsync(addressId);

    public virtual Task InsertAddressAsync(Address address)
    {
        // nopCommerce always sets CreatedOnUtc and turns a zero CountryId or StateProvinceId into
        // null before inserting; this stub keeps a preset date and leaves the ids as given.
        if (address.CreatedOnUtc == default)
            address.CreatedOnUtc = DateTime.UtcNow;

        return addressRepository.InsertAsync(address);
    }

    public virtual Task UpdateAddressAsync(Address address) => addressRepository.UpdateAsync(address);
}

/// <summary>Values stored per entity (key group = entity class name), key and store, as invariant text.</summary>
public interface IGenericAttributeService
{
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
}

public class GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository) : IGenericAttributeService
{
    public virtual async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        if (entity == null)
            return defaultValue;

        var keyGroup = entity.GetType().Name;
        var attribute = await genericAttributeRepository.Table
            .Where(a => a.EntityId == entity.Id && a.KeyGroup == keyGroup && a.Key == key && a.StoreId == storeId)
            .OrderBy(a => a.Id).FirstOrDefaultAsync();
        return string.IsNullOrEmpty(attribute?.Value) ? defaultValue
            : (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(attribute.Value);
    }
}
