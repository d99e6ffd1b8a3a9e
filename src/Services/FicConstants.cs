namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Text keys and API values of the credit notes built by <see cref="FicInvoiceBuilder"/>.
/// </summary>
public static class FicConstants
{
    /// <summary>the <see cref="FicDocumentTexts"/> keys</summary>
    public const string TextRefundItem = FicDocumentTexts.Refund;

    public const string TextRoundingAdjustment = FicDocumentTexts.Adjustment;

    public const string TextVoidCreditNote = FicDocumentTexts.CancellationSubject;

    public const string TextPartialCreditNote = FicDocumentTexts.CreditNoteSubject;

    /// <summary>payment statuses</summary>
    public const string StatusNotPaid = "not_paid";

    public const string StatusPaid = "paid";

    /// <summary>document type</summary>
    public const string TypeCreditNote = "credit_note";
}
