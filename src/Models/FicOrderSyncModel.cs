/*
 * Carries one order's synchronisation state with the invoicing service to the admin screen as a
 * flat record with no behaviour of its own. Most statuses appear twice, as a numeric id and as a
 * display string. Only the members that carry NopResourceDisplayName get labels from localized
 * resource keys. Dates are nullable where they may not have happened yet. The constructor makes
 * sure the refund list starts empty rather than null.
 */
using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.FattureInCloud.Models;

/// <summary>
/// Represents a Fatture in Cloud sync model
/// </summary>
public record FicOrderSyncModel : BaseNopEntityModel
{
    /// <summary>
    /// As a record, equality compares every property, but Refunds is compared by list reference, so
    /// two models holding equal refund items in different lists are not equal.
    /// </summary>
    public FicOrderSyncModel()
    {
        // The collection expression targeting IList creates an empty List, so views can enumerate
        // Refunds without a null check when no refunds are added.
        Refunds = [];
    }

    /// <summary>
    /// No display attribute; this numeric order key is separate from the Id inherited from
    /// BaseNopEntityModel.
    /// </summary>
    public int OrderId
    {
        get; set;
    }

    /// <summary>
    /// Shown under the order-id label, so the admin sees the custom order number while OrderId
    /// keeps the numeric key.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.OrderId")]
    public string CustomOrderNumber
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.Store")]
    public string StoreName
    {
        get; set;
    }

    /// <summary>
    /// Numeric code paired with Status; only the string is labelled for display, and nothing here
    /// keeps the two in step.
    /// </summary>
    public int StatusId
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.Status")]
    public string Status
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.DocumentType")]
    public string DocumentType
    {
        get; set;
    }

    public int DocumentTypeId
    {
        get; set;
    }

    public int PaymentStatusId
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.PaymentStatus")]
    public string PaymentStatus
    {
        get; set;
    }

    public int DocumentStatusId
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.DocumentStatus")]
    public string DocumentStatus
    {
        get; set;
    }

    public int EInvoiceStatusId
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.EInvoiceStatus")]
    public string EInvoiceStatus
    {
        get; set;
    }

    public string EInvoiceRawStatus
    {
        get; set;
    }

    public string EInvoiceError
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.EInvoiceSentOn")]
    public DateTime? EInvoiceSentOn
    {
        get; set;
    }

    /// <summary>
    /// Defaults to 0 when no document id is assigned.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.Document")]
    public int DocumentId
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.DocumentNumber")]
    public string DocumentNumber
    {
        get; set;
    }

    /// <summary>
    /// Kept as text rather than a date, as DocumentTotal is kept as text rather than a number, so
    /// any formatting is applied before assignment.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.DocumentDate")]
    public string DocumentDate
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.DocumentTotal")]
    public string DocumentTotal
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.VatSummary")]
    public string VatSummary
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.LastSource")]
    public string LastSource
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.Attempts")]
    public int Attempts
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.LastError")]
    public string LastError
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.NextAttemptOn")]
    public DateTime? NextAttemptOn
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.UploadedOn")]
    public DateTime? UploadedOn
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.PaidOn")]
    public DateTime? PaidOn
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.MarkedPaidOn")]
    public DateTime? MarkedPaidOn
    {
        get; set;
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.DocumentSentOn")]
    public DateTime? DocumentSentOn
    {
        get; set;
    }

    /// <summary>
    /// Unlike the other dates this is not nullable, so an unset value shows as DateTime.MinValue.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.UpdatedOn")]
    public DateTime UpdatedOn
    {
        get; set;
    }

    /// <summary>
    /// Summary text held apart from the Refunds list; setting one does not update the other.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FattureInCloud.Sync.Refunds")]
    public string RefundsSummary
    {
        get; set;
    }

    public string OpenFattureInCloudUrl
    {
        get; set;
    }

    /// <summary>
    /// Plain flags with no logic here; their values come entirely from whoever fills the model.
    /// </summary>
    public bool IsEnabled
    {
        get; set;
    }

    public bool CanEdit
    {
        get; set;
    }

    public bool CanViewLog
    {
        get; set;
    }

    public bool HasPdf
    {
        get; set;
    }

    public bool CanSendEInvoice
    {
        get; set;
    }

    public int LogCount
    {
        get; set;
    }

    public IList<FicRefundModel> Refunds
    {
        get; set;
    }
}
