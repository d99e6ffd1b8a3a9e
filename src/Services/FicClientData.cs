namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Fiscal data collected for an order, used to match or create the FiC client.
/// </summary>
public class FicClientData
{
    public string VatNumber { get; set; }

    public string TaxCode { get; set; }

    public string Pec { get; set; }

    public string SdiCode { get; set; }

    public string Email { get; set; }

    public string CountryCode { get; set; }

    public bool IsItalian { get; set; }

    public bool IsCompany { get; set; }
}
