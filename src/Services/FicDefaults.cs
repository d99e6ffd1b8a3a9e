namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Default values of the credit notes built by <see cref="FicInvoiceBuilder"/>.
/// </summary>
public static class FicDefaults
{
    /// <summary>document language when the invoice carries none</summary>
    public const string LanguageCode = FattureInCloudDefaults.ItalianLanguageCode;

    /// <summary>nature of the zero-rate VAT type</summary>
    public const string ZeroRateVatKey = FattureInCloudDefaults.NaturaZeroRate;

    /// <summary>text before and after the rate in the name of a refund line</summary>
    public const string RatePrefix = " (";

    public const string RateSuffix = ")";

    /// <summary>text between a credit note subject and its sequence number</summary>
    public const string SequenceSeparator = " - ";

    /// <summary>document currency</summary>
    public const string CurrencyId = FattureInCloudDefaults.Currency;

    /// <summary>ei_data vat_kind</summary>
    public const string VatKind = FattureInCloudDefaults.EiVatKind;

    /// <summary>e-invoice payment method when neither the invoice nor the settings give one, as for invoices</summary>
    public const string EInvoicePaymentMethod = "MP18";
}
