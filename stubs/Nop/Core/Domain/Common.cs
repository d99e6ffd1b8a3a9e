// Stand-in for nopCommerce (not the real framework): addresses, address attributes and generic attributes.
using Nop.Core.Domain.Attributes;

namespace Nop.Core.Domain.Common;

public class Address : BaseEntity
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string Company { get; set; }
    public int? CountryId { get; set; }
    public int? StateProvinceId { get; set; }
    public string County { get; set; }
    public string City { get; set; }
    public string Address1 { get; set; }
    public string Address2 { get; set; }
    public string ZipPostalCode { get; set; }
    public string PhoneNumber { get; set; }

    /// <summary>Attributes XML: &lt;Attributes&gt;&lt;AddressAttribute ID="1"&gt;&lt;AddressAttributeValue&gt;&lt;Value&gt;...</summary>
    public string CustomAttributes { get; set; }
}

public class AddressAttribute : BaseAttribute
{
}

public class AddressAttributeValue : BaseAttributeValue
{
}

/// <summary>
/// nopCommerce's GenericAttribute also has CreatedOrUpdatedDateUTC, stamped on each save; this stub
/// has no such column.
/// </summary>
public class GenericAttribute : BaseEntity
{
    public int EntityId { get; set; }
    public string KeyGroup { get; set; }
    public string Key { get; set; }
    public string Value { get; set; }
    public int StoreId { get; set; }
}
