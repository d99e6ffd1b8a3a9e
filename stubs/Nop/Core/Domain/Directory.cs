// Stand-in for nopCommerce (not the real framework): countries, states, currencies and currency settings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory;

public class Country : BaseEntity
{
    public string Name { get; set; }
    public string TwoLetterIsoCode { get; set; }
    public bool Published { get; set; }
}

public class StateProvince : BaseEntity
{
    public string Name { get; set; }
    public string Abbreviation { get; set; }
}

public class Currency : BaseEntity
{
    public string CurrencyCode { get; set; }
}

public class CurrencySettings : ISettings
{
    public int PrimaryStoreCurrencyId { get; set; }
}
