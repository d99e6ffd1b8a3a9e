/*
 * Carries an order's unsaved FiC document together with its client, product candidates, VAT rates,
 * expected total, and any warnings or error.
 */
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// The not-yet-saved document of an order, with what is needed to save it.
/// </summary>
public class FicInvoiceDraft
{
    public FicIssuedDocument Document { get; set; }

    public FicEntity Client { get; set; }

    public FicClientData ClientData { get; set; }

    /// <summary>
    /// Get-only and created empty, so it is never null and callers add candidates instead of
    /// replacing the list.
    /// </summary>
    public IList<FicProductCandidate> ProductCandidates { get; } = new List<FicProductCandidate>();

    /// <summary>
    /// VAT rate by VAT type id.
    /// </summary>
    public IDictionary<int, decimal> VatRates { get; set; } = new Dictionary<int, decimal>();

    public decimal ExpectedTotal { get; set; }

    public DateTime DocumentDate { get; set; }

    public string Language { get; set; }

    public bool UseGross { get; set; }

    public bool IsEInvoice { get; set; }

    public FicVatType RoundingVatType { get; set; }

    public string VatSummary { get; set; }

    public IList<string> Warnings { get; } = new List<string>();

    public string Error { get; set; }

    /// <summary>
    /// Defaults to the order upload step when no other step is set.
    /// </summary>
    public FicLogType FailedStep { get; set; } = FicLogType.OrderUpload;

    /// <summary>
    /// Starts true, so a failure counts as retryable unless this is cleared.
    /// </summary>
    public bool Retryable { get; set; } = true;

    public string Sku { get; set; }
}
