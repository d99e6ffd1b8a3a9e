using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Services.Logging;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Implements Fatture in Cloud synchronization, invoice generation and logging.
/// </summary>
public partial class FattureInCloudService : IFattureInCloudService
{
    #region Methods

    /// <summary>
    /// Applies a new e-invoice status to an invoice/credit-note record, manages the retry state and logs
    /// newly rejected documents. Returns <c>true</c> when the record was changed and must be saved.
    /// </summary>
    protected virtual async Task<bool> ApplyEInvoiceStatusAsync(FicOrderSync record, string eiStatus, FattureInCloudSettings settings, FicConnection connection)
    {
        var newState = ToEInvoiceStatus(eiStatus);
        var raw = CommonHelper.EnsureMaximumLength(eiStatus, 50);

        var changed = !string.Equals(record.EInvoiceStatus, raw, StringComparison.InvariantCultureIgnoreCase);
        record.EInvoiceStatus = raw;

        if (newState == FicEInvoiceStatus.NotSent)
        {
            if (record.EInvoiceState == 0 || record.EInvoiceState == FicEInvoiceStatus.NotCreated)
            {
                record.EInvoiceState = FicEInvoiceStatus.NotSent;
                return true;
            }

            return changed;
        }

        if (record.EInvoiceState == newState)
            return changed; //no transition

        record.EInvoiceState = newState;
        record.EInvoiceSentOnUtc ??= DateTime.UtcNow;
        record.EInvoiceAttempts = 0;
        record.EInvoiceError = null;

        if (newState == FicEInvoiceStatus.Rejected)
        {
            var reason = await GetRejectionReasonAsync(connection, record.DocumentId);
            record.EInvoiceError = CommonHelper.EnsureMaximumLength($"{raw}|{reason ?? FattureInCloudDefaults.UnknownRejectionReason}", 4000);

            await _ficLogService.LogAsync(settings, record.StoreId,
                log: $"{FattureInCloudDefaults.LogLog.eInvNotReceived}: {GetDocumentNumber(record)} (Order #{record.OrderId}) {FattureInCloudDefaults.LogLog.eInvRejectedReason} {raw} - {reason ?? FattureInCloudDefaults.UnknownRejectionReason} {FattureInCloudDefaults.LogLog.correctAndResend}", logType: FicLogType.OrderSync, logLevel: FicLogLevel.Error, orderId: record.OrderId);

            await AddOrderNoteAsync(record.OrderId, $"{FattureInCloudDefaults.OrderNote.eInvReadyToBeSend} {GetDocumentNumber(record)} {FattureInCloudDefaults.LogLog.eInvRejectedReason} {raw} - {reason ?? FattureInCloudDefaults.UnknownRejectionReason} {FattureInCloudDefaults.OrderNote.correctAndResend}.");
        }
        else if (string.Equals(raw, FattureInCloudDefaults.EInvoiceStatus.NotSent, StringComparison.InvariantCultureIgnoreCase))
        {
            await _ficLogService.LogAsync(settings, record.StoreId,
                log: $"eInvoice {GetDocumentNumber(record)} (Order #{record.OrderId}) {FattureInCloudDefaults.LogLog.eInvNotSent}.", logType: FicLogType.OrderSync, logLevel: FicLogLevel.Information, orderId: record.OrderId);
        }
        else if (string.Equals(raw, FattureInCloudDefaults.EInvoiceStatus.Sent, StringComparison.InvariantCultureIgnoreCase))
        {
            await _ficLogService.LogAsync(settings, record.StoreId,
                log: $"eInvoice {GetDocumentNumber(record)} (Order #{record.OrderId}) {FattureInCloudDefaults.LogLog.eInvSent} {FattureInCloudDefaults.LogLog.waitApprove}", logType: FicLogType.OrderSync, logLevel: FicLogLevel.Information, orderId: record.OrderId);

            await AddOrderNoteAsync(record.OrderId, $"eInvoice {GetDocumentNumber(record)} {FattureInCloudDefaults.OrderNote.eInvSent}");
        }
        else
        {
            await _ficLogService.LogAsync(settings, record.StoreId,
                log: $"eInvoice {GetDocumentNumber(record)} (Order #{record.OrderId}) {FattureInCloudDefaults.LogLog.eInvChangedStatus}: {raw}", logType: FicLogType.OrderSync, logLevel: FicLogLevel.Debug, orderId: record.OrderId);
        }

        return true;
    }

    /// <summary>
    /// Applies a new e-invoice status to a credit-note record. Mirrors ApplyEInvoiceStatus (orders) for credit notes.
    /// Returns <c>true</c> when the record was changed and must be saved.
    /// </summary>
    protected virtual async Task<bool> ApplyEInvoiceStatusAsync(FicRefundSync refund, string eiStatus, FattureInCloudSettings settings, FicConnection connection)
    {
        var newState = ToEInvoiceStatus(eiStatus);
        var raw = CommonHelper.EnsureMaximumLength(eiStatus, 50);

        var changed = !string.Equals(refund.EInvoiceStatus, raw, StringComparison.InvariantCultureIgnoreCase);
        refund.EInvoiceStatus = raw;

        if (newState == FicEInvoiceStatus.NotSent)
        {
            if (refund.EInvoiceState == 0 || refund.EInvoiceState == FicEInvoiceStatus.NotCreated)
            {
                refund.EInvoiceState = FicEInvoiceStatus.NotSent;
                return true;
            }

            return changed;
        }

        if (refund.EInvoiceState == newState)
            return changed; //no transition

        refund.EInvoiceState = newState;
        refund.EInvoiceSentOnUtc ??= DateTime.UtcNow;
        refund.EInvoiceAttempts = 0;
        refund.EInvoiceError = null;

        if (newState == FicEInvoiceStatus.Rejected)
        {
            var reason = await GetRejectionReasonAsync(connection, refund.CreditNoteId);
            refund.EInvoiceError = CommonHelper.EnsureMaximumLength($"{raw}: {reason ?? FattureInCloudDefaults.UnknownRejectionReason}", 4000);

            await _ficLogService.LogAsync(settings, refund.StoreId,
                log: $"{FattureInCloudDefaults.LogLog.nCrEInvNotReceived}: {GetCreditNoteNumber(refund)} (Order #{refund.OrderId}) {FattureInCloudDefaults.LogLog.eInvRejectedReason} {raw} - {reason ?? FattureInCloudDefaults.UnknownRejectionReason} {FattureInCloudDefaults.LogLog.correctAndResend}", logType: FicLogType.OrderSync, logLevel: FicLogLevel.Error, orderId: refund.OrderId);

            await AddOrderNoteAsync(refund.OrderId, $"{FattureInCloudDefaults.OrderNote.eInvReadyToBeSend} {GetCreditNoteNumber(refund)} {FattureInCloudDefaults.LogLog.nCrEInvRejectedReason} {raw}: {reason ?? FattureInCloudDefaults.UnknownRejectionReason}. {FattureInCloudDefaults.OrderNote.correctAndResend}.");
        }
        else
        {
            await _ficLogService.LogAsync(settings, refund.StoreId,
                log: $"nCrEInvoice {GetCreditNoteNumber(refund)} (Order #{refund.OrderId}) {FattureInCloudDefaults.LogLog.eInvChangedStatus}: {raw}", logType: FicLogType.OrderSync, logLevel: FicLogLevel.Debug, orderId: refund.OrderId);
        }

        return true;
    }

    /// <summary>
    /// Registers a failed e-invoice send: increments the attempt counter and decides whether to retry. Returns
    /// <c>true</c> once the send must be abandoned (non-retryable failure or retries exhausted), e.g. for logging.
    /// </summary>
    protected static bool RegisterEInvoiceFailure(Func<int> increment, Action<DateTime?> setNextAttempt, FattureInCloudSettings settings, bool retryable)
    {
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        var attempts = increment();

        if (!retryable || attempts >= maxAttempts)
            return true; //give up

        var delays = FattureInCloudDefaults.RetryDelays;
        var delay = delays[Math.Min(attempts, delays.Length) - 1];
        setNextAttempt(DateTime.UtcNow.Add(delay));

        return false;
    }

    #endregion
}
