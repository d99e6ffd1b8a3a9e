using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Directory;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

public partial class FattureInCloudService : IFattureInCloudService
{
    #region Constants

    private static readonly ConcurrentDictionary<int, SemaphoreSlim> QueueLocks = new();
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> RefundQueueLocks = new();

    #endregion
    #region E-Invoice / Agenzia delle Entrate

    private readonly IFicLogService _ficLogService;
    private readonly IFicOrderSyncService _syncService;

    /// <summary>
    /// Manda a FIC la comunicazione al Sistema di Interscambio. Sui fallimenti riprova fino a
    /// <see cref="FicSettings.MaxUploadAttempts"/>, poi abbandona (<see cref="FicEInvoiceStatus.Failed"/>).
    /// </summary>
    protected virtual async Task<(bool? Sent, bool StopRun, string Error)> SendEInvoiceAsync(
        FicOrderSync record, FattureInCloudSettings settings, FicConnection connection)
    {
        var attempt = await SendEInvoiceCoreAsync(connection, record.DocumentId, settings);
        if (attempt.StopRun)
        {
            record.NextAttemptOnUtc = GetPostponeUntilUtc(attempt.RetryAtUtc);
            await _syncService.UpdateAsync(record);
            return (null, true, attempt.Error);
        }

        if (attempt.NotEInvoice)
        {
            record.EInvoiceState = FicEInvoiceStatus.NotCreated;
            await _syncService.UpdateAsync(record);
            return (null, false, DataContent.ficEinvoiceNotEInvoice);
        }

        if (attempt.AlreadySent)
        {
            if (await ApplyEInvoiceStatusAsync(record, attempt.RawStatus, settings, connection))
                await _syncService.UpdateAsync(record);
            return (null, false, $"{DataContent.ficEinvoiceAlreadySentPat}{attempt.RawStatus}{DataContent.ficEinvoiceAlreadySentPat2}");
        }

        if (!attempt.Sent)
        {
            var maxAttempts = System.Math.Max(1, settings.MaxUploadAttempts);
            var abandoned = RegisterEInvoiceFailure(() => ++record.EInvoiceAttempts,
                next => record.NextAttemptOnUtc = next, settings, true);

            record.EInvoiceState = abandoned ? FicEInvoiceStatus.Failed : FicEInvoiceStatus.UploadError;
            record.EInvoiceError = CommonHelper.EnsureMaximumLength(attempt.Error, 4000);
            await _syncService.UpdateAsync(record);

            await _ficLogService.LogAsync(settings, record.StoreId, FicLogType.EInvoice, FicLogLevel.Error,
                $"{DataContent.ficEinvoiceUploadInvoicePat}{GetDocumentNumber(record)}{DataContent.ficEinvoiceUploadInvoicePat2}{record.OrderId}{DataContent.ficEinvoiceUploadInvoicePat3}{record.EInvoiceAttempts}{DataContent.ficEinvoiceUploadInvoicePat4}{maxAttempts}{DataContent.ficEinvoiceUploadInvoicePat5}{attempt.Error}",
                attempt.Details, record.OrderId);
            await AddOrderNoteAsync(record.OrderId,
                $"{DataContent.ficEinvoiceUploadInvoicePat}{GetDocumentNumber(record)}{DataContent.ficEinvoiceUploadOrderdFailed1}{record.EInvoiceAttempts}{DataContent.ficEinvoiceUploadInvoicePat4}{maxAttempts}{DataContent.ficEinvoiceUploadInvoicePat5}{attempt.Error}" +
                (abandoned ? DataContent.ficEinvoiceAbandonedText : string.Empty));
            return (false, false, attempt.Error);
        }

        record.EInvoiceAttempts = 0;
        if (attempt.DryRun)
        {
            record.EInvoiceState = FicEInvoiceStatus.NotSent;
            record.EInvoiceError = $"{DataContent.ficEinvoiceDryRunPat}{DateTime.UtcNow:u}{DataContent.ficEinvoiceDryRunPat2}";
            await _syncService.UpdateAsync(record);
            await _ficLogService.LogAsync(settings, record.StoreId, FicLogType.EInvoice, FicLogLevel.Information,
                $"{DataContent.ficEinvoiceUploadInvoicePat}{GetDocumentNumber(record)}{DataContent.ficEinvoiceUploadInvoicePat2}{record.OrderId}{DataContent.ficEinvoiceDryRunPat4}",
                attempt.Details, record.OrderId);
            return (true, false, null);
        }

        record.EInvoiceState = FicEInvoiceStatus.Pending;
        record.EInvoiceStatus = DataContent.ficEinvoiceInvoiceStatus;
        record.EInvoiceSentOnUtc = DateTime.UtcNow;
        record.EInvoiceError = null;
        await _syncService.UpdateAsync(record);

        await _ficLogService.LogAsync(settings, record.StoreId, FicLogType.EInvoice, FicLogLevel.Information,
            $"{DataContent.ficEinvoiceUploadInvoicePat}{GetDocumentNumber(record)}{DataContent.ficEinvoiceUploadInvoicePat2}{record.OrderId}{DataContent.ficEinvoicePat3}",
            attempt.Details, record.OrderId);
        await AddOrderNoteAsync(record.OrderId,
            $"{DataContent.ficEinvoiceUploadInvoicePat}{GetDocumentNumber(record)}{DataContent.ficEinvoicePat3}");
        return (true, false, null);
    }

    /// <summary>
    /// La nota di credito (e-fattura) NON va spedita finché il documento originale non è nel cassetto.
    /// Se l'originale non c'è ancora: niente comunicazione ora, si ritenterà al prossimo giro.
    /// </summary>
    protected virtual async Task<(bool? Sent, bool StopRun, string Error)> SendRefundEInvoiceAsync(
        FicRefundSync refund, FattureInCloudSettings settings, FicConnection connection)
    {
        var order = await _syncService.GetByOrderIdAsync(refund.OrderId);
        if (order != null && order.EInvoiceState != FicEInvoiceStatus.NotCreated
            && order.EInvoiceState != FicEInvoiceStatus.Pending
            && order.EInvoiceState != FicEInvoiceStatus.Accepted)
            return (null, false, $"{DataContent.ficEinvoiceEmitLocalDocument1}{GetDocumentNumber(order)}{DataContent.ficEinvoiceEmitLocalDocument2}");

        var attempt = await SendEInvoiceCoreAsync(connection, refund.CreditNoteId, settings);
        if (attempt.StopRun)
        {
            refund.NextAttemptOnUtc = GetPostponeUntilUtc(attempt.RetryAtUtc);
            await _syncService.UpdateRefundAsync(refund);
            return (null, true, attempt.Error);
        }

        if (attempt.NotEInvoice)
        {
            refund.EInvoiceState = FicEInvoiceStatus.NotCreated;
            await _syncService.UpdateRefundAsync(refund);
            return (null, false, DataContent.ficEinvoiceRefundNotEInvoice);
        }

        if (attempt.AlreadySent)
        {
            if (await ApplyEInvoiceStatusAsync(refund, attempt.RawStatus, settings, connection))
                await _syncService.UpdateRefundAsync(refund);
            return (null, false, $"{DataContent.ficEinvoiceRefundAlreadySentPat}{attempt.RawStatus}{DataContent.ficEinvoiceRefundAlreadySentPat2}");
        }

        if (!attempt.Sent)
        {
            var maxAttempts = System.Math.Max(1, settings.MaxUploadAttempts);
            var abandoned = RegisterEInvoiceFailure(() => ++refund.EInvoiceAttempts,
                next => refund.NextAttemptOnUtc = next, settings, true);

            refund.EInvoiceState = abandoned ? FicEInvoiceStatus.Failed : FicEInvoiceStatus.UploadError;
            refund.EInvoiceError = CommonHelper.EnsureMaximumLength(attempt.Error, 4000);
            await _syncService.UpdateRefundAsync(refund);

            await _ficLogService.LogAsync(settings, refund.StoreId, FicLogType.EInvoice, FicLogLevel.Error,
                $"{DataContent.ficEinvoiceEmitRefund1}{GetCreditNoteNumber(refund)}{DataContent.ficEinvoiceEmitRefund2}{refund.OrderId}{DataContent.ficEinvoiceRefundUploadFailed1}{refund.EInvoiceAttempts}{DataContent.ficEinvoiceRefundUploadFailed2}{maxAttempts}{DataContent.ficEinvoiceRefundUploadFailed3}{attempt.Error}",
                attempt.Details, refund.OrderId);
            return (false, false, attempt.Error);
        }

        refund.EInvoiceAttempts = 0;
        if (attempt.DryRun)
        {
            refund.EInvoiceState = FicEInvoiceStatus.NotSent;
            refund.EInvoiceError = $"{DataContent.ficEinvoiceRefundDryRunPat}{DateTime.UtcNow:u}{DataContent.ficEinvoiceRefundDryRunPat3}";
            await _syncService.UpdateRefundAsync(refund);
            await _ficLogService.LogAsync(settings, refund.StoreId, FicLogType.EInvoice, FicLogLevel.Information,
                $"{DataContent.ficEinvoiceEmitRefund1}{GetCreditNoteNumber(refund)}{DataContent.ficEinvoiceEmitRefund2}{refund.OrderId}{DataContent.ficEinvoiceRefundDryRunPat2}",
                attempt.Details, refund.OrderId);
            return (true, false, null);
        }

        refund.EInvoiceState = FicEInvoiceStatus.Pending;
        refund.EInvoiceStatus = DataContent.ficEinvoiceRefundAlreadySentInvoiceStatus;
        refund.EInvoiceSentOnUtc = DateTime.UtcNow;
        refund.EInvoiceError = null;
        await _syncService.UpdateRefundAsync(refund);

        await _ficLogService.LogAsync(settings, refund.StoreId, FicLogType.EInvoice, FicLogLevel.Information,
            $"{DataContent.ficEinvoiceEmitRefund1}{GetCreditNoteNumber(refund)}{DataContent.ficEinvoiceEmitRefund2}{refund.OrderId}{DataContent.ficEinvoiceRefundSentPat}",
            attempt.Details, refund.OrderId);
        await AddOrderNoteAsync(refund.OrderId,
            $"{DataContent.ficEinvoiceEmitRefund1}{GetCreditNoteNumber(refund)}{DataContent.ficEinvoiceRefundSentPat}");
        return (true, false, null);
    }

    #endregion
}
