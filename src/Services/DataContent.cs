/*
 * Holds fixed English text pieces for e-invoice log entries and order notes, in one group for
 * invoices and receipts and one for credit notes. Each group has already-sent, failed-attempt,
 * dry-run and sent pieces, split wherever a value goes between them.
 */
namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Text pieces of the e-invoice (SdI) log entries, order notes and errors; the code joins them around
/// document numbers, order ids, attempts and error messages.
/// </summary>
public static class DataContent
{
    // invoice / receipt e-invoice
    public const string ficEinvoiceNotEInvoice = "The document is not an electronic invoice: nothing to send to SdI.";
    /// <summary>
    /// With a status between this piece and the next, an already sent document reads "The e-invoice
    /// was already sent to SdI (status sent)."
    /// </summary>
    public const string ficEinvoiceAlreadySentPat = "The e-invoice was already sent to SdI (status ";
    public const string ficEinvoiceAlreadySentPat2 = ").";
    /// <summary>
    /// The five pieces fit around a document number, an order id, an attempt, an attempt limit and
    /// an error, as in "E-invoice 12 of order #34 could not be sent to SdI. Attempt 2/5: timeout".
    /// </summary>
    public const string ficEinvoiceUploadInvoicePat = "E-invoice ";
    public const string ficEinvoiceUploadInvoicePat2 = " of order #";
    public const string ficEinvoiceUploadInvoicePat3 = " could not be sent to SdI. Attempt ";
    public const string ficEinvoiceUploadInvoicePat4 = "/";
    public const string ficEinvoiceUploadInvoicePat5 = ": ";
    /// <summary>
    /// Same text as ficEinvoiceUploadInvoicePat3.
    /// </summary>
    public const string ficEinvoiceUploadOrderdFailed1 = " could not be sent to SdI. Attempt ";
    public const string ficEinvoiceAbandonedText = " Automatic sending abandoned.";
    public const string ficEinvoiceDryRunPat = "Dry run on ";
    public const string ficEinvoiceDryRunPat2 = ": the e-invoice was checked but not sent to SdI.";
    public const string ficEinvoiceDryRunPat4 = " checked in dry-run mode: not sent to SdI.";
    /// <summary>
    /// The e-invoice status value that counts as sent, taken from FattureInCloudDefaults.
    /// </summary>
    public const string ficEinvoiceInvoiceStatus = FattureInCloudDefaults.EInvoiceStatus.Sent;
    public const string ficEinvoicePat3 = " sent to SdI.";

    // credit note e-invoice
    public const string ficEinvoiceEmitLocalDocument1 = "The credit note waits until the e-invoice ";
    /// <summary>
    /// Completes ficEinvoiceEmitLocalDocument1 around the invoice number, as in "The credit note
    /// waits until the e-invoice 12 of the order has been sent to SdI."
    /// </summary>
    public const string ficEinvoiceEmitLocalDocument2 = " of the order has been sent to SdI.";
    public const string ficEinvoiceRefundNotEInvoice = "The credit note is not an electronic invoice: nothing to send to SdI.";
    public const string ficEinvoiceRefundAlreadySentPat = "The credit note e-invoice was already sent to SdI (status ";
    public const string ficEinvoiceRefundAlreadySentPat2 = ").";
    public const string ficEinvoiceEmitRefund1 = "Credit note e-invoice ";
    public const string ficEinvoiceEmitRefund2 = " of order #";
    public const string ficEinvoiceRefundUploadFailed1 = " could not be sent to SdI. Attempt ";
    public const string ficEinvoiceRefundUploadFailed2 = "/";
    public const string ficEinvoiceRefundUploadFailed3 = ": ";
    public const string ficEinvoiceRefundDryRunPat = "Dry run on ";
    public const string ficEinvoiceRefundDryRunPat2 = " checked in dry-run mode: not sent to SdI.";
    public const string ficEinvoiceRefundDryRunPat3 = ": the credit note e-invoice was checked but not sent to SdI.";
    public const string ficEinvoiceRefundAlreadySentInvoiceStatus = FattureInCloudDefaults.EInvoiceStatus.Sent;
    public const string ficEinvoiceRefundSentPat = " sent to SdI.";
}
