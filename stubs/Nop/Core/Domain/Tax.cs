// Stand-in for nopCommerce (not the real framework): tax enums and tax settings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Tax;

public enum TaxDisplayType
{
    IncludingTax = 0,
    ExcludingTax = 10
}

public enum TaxBasedOn
{
    BillingAddress = 1,
    ShippingAddress = 2,
    DefaultAddress = 3
}

public class TaxSettings : ISettings
{
    public TaxBasedOn TaxBasedOn { get; set; } = TaxBasedOn.BillingAddress;
    public bool TaxBasedOnPickupPointAddress { get; set; }
    public int DefaultTaxAddressId { get; set; }
}
