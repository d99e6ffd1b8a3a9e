/*
 * Carries one refund's credit note, e-invoice state and retry counters to an admin view as a flat
 * record. Each state appears twice, as a numeric id and its display text, and Amount is held as
 * text rather than a number.
 */
using System;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.FattureInCloud.Models;

public record FicRefundModel : BaseNopEntityModel
{
    public string RefundType { get; set; }
    public int StatusId { get; set; }
    public string Status { get; set; }
    public string Amount { get; set; }
    public int CreditNoteId { get; set; }
    public string CreditNoteNumber { get; set; }
    public int EInvoiceStatusId { get; set; }
    public string EInvoiceStatus { get; set; }
    public string EInvoiceError { get; set; }
    public bool HasPdf { get; set; }
    public int Attempts { get; set; }
    public string LastError { get; set; }
    public DateTime? NextAttemptOn { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime? CompletedOn { get; set; }
    public bool CanSend { get; set; }
    public bool CanSendEInvoice { get; set; }
}
