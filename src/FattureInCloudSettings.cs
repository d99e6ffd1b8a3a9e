/*
 * Holds the plugin's configuration as one flat class that nopCommerce's setting service loads and
 * saves, storing each public property as its own setting keyed by class and property name. The
 * properties cover connection and company details, export rules, document content, client and item
 * mapping, VAT and payment choices, e-invoice switches and logging. Enumerated choices come from
 * the plugin's domain types, while other values are plain strings, numbers, flags and dates.
 */
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.FattureInCloud;

/// <summary>
/// Renaming any property changes its stored key, so values saved under the old name are no longer
/// loaded into it.
/// </summary>
public class FattureInCloudSettings : ISettings
{
    public bool Enabled { get; set; }
    public FicAuthMode AuthMode { get; set; }
    public string ManualAccessToken { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public int CompanyId { get; set; }
    public string CompanyName { get; set; }
    public string CompanyVatNumber { get; set; }
    public string CompanyPlan { get; set; }
    /// <summary>
    /// Nullable, so an unset value stays null rather than DateTime.MinValue; ConnectionCheckedOnUtc
    /// follows the same rule.
    /// </summary>
    public DateTime? LicenseExpireOnUtc { get; set; }
    public bool EInvoiceFunction { get; set; }
    public DateTime? ConnectionCheckedOnUtc { get; set; }
    public DocumentType DocumentType { get; set; }
    public ExportTrigger ExportTrigger { get; set; }
    /// <summary>
    /// Non-nullable, so when no stored value exists the property keeps default(DateTime), which is
    /// DateTime.MinValue.
    /// </summary>
    public DateTime ExportFromDateUtc { get; set; }
    public string ExcludedPaymentMethods { get; set; }
    public bool SkipZeroTotalOrders { get; set; }
    public int MaxUploadAttempts { get; set; }
    public string Numeration { get; set; }
    public InvoiceDateSource InvoiceDateSource { get; set; }
    public TaxMode TaxMode { get; set; }
    public DocumentLanguage DocumentLanguage { get; set; }
    public int TemplateId { get; set; }
    public string VisibleSubject { get; set; }
    public string DocumentNotes { get; set; }
    public string UnitName { get; set; }
    public int PaymentTermDays { get; set; }
    public bool VerifyTotals { get; set; }
    public ClientMode ClientMode { get; set; }
    public bool UseCompanyAsClient { get; set; }
    public string TaxCodeAttributeName { get; set; }
    public string PecAttributeName { get; set; }
    public string SdiCodeAttributeName { get; set; }
    public ItemSyncMode ItemSyncMode { get; set; }
    public ProductKey ProductKey { get; set; }
    public TaxRegime TaxRegime { get; set; }
    public SalesType SalesType { get; set; }
    public int ZeroRateVatTypeId { get; set; }
    public int ForfettarioVatTypeId { get; set; }
    public int IntraEuGoodsVatTypeId { get; set; }
    public int IntraEuServicesVatTypeId { get; set; }
    public int ExportGoodsVatTypeId { get; set; }
    public int ExportServicesVatTypeId { get; set; }
    public bool ApplyStampDuty { get; set; }
    /// <summary>
    /// Held as decimal so the amount keeps exact cents without binary rounding.
    /// </summary>
    public decimal StampDutyAmount { get; set; }
    public int DefaultPaymentMethodId { get; set; }
    public int DefaultPaymentAccountId { get; set; }
    public string PaymentMethodMappings { get; set; }
    public string EInvoicePaymentCode { get; set; }
    public bool MarkOrdersPaid { get; set; }
    public bool SyncRefunds { get; set; }
    public bool VoidCancelledOrders { get; set; }
    public bool AddInvoiceToOrderNotes { get; set; }
    public bool SendInvoiceEmail { get; set; }
    public bool CreateAsEInvoice { get; set; }
    public bool SendEInvoiceToSdi { get; set; }
    public bool VerifyEInvoiceXml { get; set; }
    public bool EInvoiceDryRun { get; set; }
    public IntegrationLogMode LogMode { get; set; }
    public int LogRetentionDays { get; set; }
    public bool showDebugInfo { get; set; }
    public string SerialNumber { get; set; }
    public int Version { get; set; }
}
