using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;
using System.Collections.Concurrent;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Export orchestration service
/// </summary>
public partial class FattureInCloudService : IFattureInCloudService
{
    #region Methods

    /// <summary>
    /// Export eligible orders
    /// </summary>
    /// <param name="storeId">When supplied, restricts the run to that store; otherwise every store is processed.</param>
    /// <returns>
    /// 1. The report of the execution.
    /// </returns>
    public virtual async Task<FicRunResult> ExportOrdersAsync(int? storeId = null, bool waitForRun = false)
    {
        var result = new FicRunResult();
        var licenseError = await CheckLicenseAsync();

        if (!string.IsNullOrEmpty(licenseError))
        {
            await _logger.WarningAsync(licenseError);
            result.Errors.Add(licenseError);
            return result;
        }

        var checkedCompanies = new HashSet<int>();

        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            if (storeId.HasValue && store.Id != storeId.Value)
                continue;

            try
            {
                await ExportOrdersPerStoreAsync(store, result, waitForRun, checkedCompanies);
            }
            catch (Exception exception)
            {
                result.Errors.Add(store.Name + ": " + exception.Message);
                await _logger.ErrorAsync($"FattureInCloud run of store {store.Id} ({store.Name}) failed", exception);

                var ficSettingsForStore = await _settingService.LoadSettingAsync<FattureInCloudSettings>(store.Id);
                await _log.LogAsync(ficSettingsForStore, store.Id, FicLogType.Connection, FicLogLevel.Error, "FattureInCloud run of store " + store.Name + " failed: " + exception.Message, exception.ToString());
            }
        }

        return result;
    }

    /// <summary>
    /// Queues an explicit set of orders, only those eligible, replacing whatever errors with a manual run
    /// </summary>
    /// <param name="orderIds">
    /// 1. The requested orders.
    /// </param>
    /// <returns>
    /// 1. The number of orders queued.
    /// </returns>
    public virtual async Task<(int Queued, int Skipped)> QueueOrdersAsync(IList<int> orderIds, UploadSource source)
    {
        var ids = (orderIds ?? new List<int>()).Where(id => id > 0).Distinct().ToArray();

        if (!ids.Any())
            return (0, 0);

        var queued = 0;
        var settingsByStore = new Dictionary<int, FattureInCloudSettings>();
        var enabledByStore = new Dictionary<int, bool>();

        foreach (var order in await _orderService.GetOrdersByIdsAsync(ids))
        {
            if (!settingsByStore.TryGetValue(order.StoreId, out var settings))
            {
                settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(order.StoreId);
                settingsByStore[order.StoreId] = settings;
                enabledByStore[order.StoreId] = await IsEnabledAndConfiguredAsync(settings, order.StoreId);
            }

            if (!enabledByStore[order.StoreId])
                continue;

            var existing = await _syncService.GetByOrderIdAsync(order.Id);

            if (existing?.Status == FicSyncStatus.Uploaded && existing.DocumentId > 0)
            {
                var requeued = false;

                if (existing.DocumentStatus == FicDocumentStatus.Failed || existing.DocumentStatus == FicDocumentStatus.Abandoned)
                {
                    existing.DocumentStatus = FicDocumentStatus.Pending;
                    existing.Attempts = 0;
                    existing.NextAttemptOnUtc = null;
                    requeued = true;
                }

                if (existing.EInvoiceState == FicEInvoiceStatus.Failed
                    || existing.EInvoiceState == FicEInvoiceStatus.Abandoned
                    || (existing.EInvoiceState == FicEInvoiceStatus.NotSent && !string.IsNullOrEmpty(existing.EInvoiceError)))
                {
                    existing.EInvoiceState = FicEInvoiceStatus.NotSent;
                    existing.EInvoiceError = null;
                    existing.EInvoiceAttempts = 0;
                    existing.NextAttemptOnUtc = null;
                    requeued = true;
                }

                if (requeued)
                {
                    existing.LastSource = source;
                    await _syncService.UpdateAsync(existing);
                }

                foreach (var refund in await _syncService.GetRefundsByOrderIdAsync(order.Id))
                {
                    var refundRequeued = false;

                    if (refund.Status == FicRefundStatus.Failed
                        || refund.Status == FicRefundStatus.Abandoned
                        || refund.Status == FicRefundStatus.Skipped)
                    {
                        refund.Status = FicRefundStatus.Pending;
                        refund.Attempts = 0;
                        refund.NextAttemptOnUtc = null;
                        refundRequeued = true;
                    }

                    // A credit note created but not transmitted is requeued on its own: the document itself exists
                    if (refund.Status == FicRefundStatus.Created
                        && (refund.EInvoiceState == FicEInvoiceStatus.Failed
                            || refund.EInvoiceState == FicEInvoiceStatus.Abandoned
                            || (refund.EInvoiceState == FicEInvoiceStatus.NotSent && !string.IsNullOrEmpty(refund.EInvoiceError))))
                    {
                        refund.EInvoiceState = FicEInvoiceStatus.NotSent;
                        refund.EInvoiceError = null;
                        refund.EInvoiceAttempts = 0;
                        refund.NextAttemptOnUtc = null;
                        refundRequeued = true;
                    }

                    if (refundRequeued)
                    {
                        await _syncService.UpdateRefundAsync(refund);
                        requeued = true;
                    }
                }

                if (requeued)
                    queued++;

                continue;
            }

            if (existing?.Status == FicSyncStatus.Voided && existing.DocumentId > 0)
                continue;

            if (GetExportBlocker(order, settings, source) != null)
                continue;

            var sync = existing ?? await _syncService.GetOrCreateAsync(order, FicSyncStatus.Pending, source);

            // Human user intent: a retry on an order they look at resets the automatic attempts
            if (sync.Status == FicSyncStatus.Abandoned || sync.Status == FicSyncStatus.Skipped)
                sync.Attempts = 0;

            sync.Status = FicSyncStatus.Pending;
            sync.NextAttemptOnUtc = null;
            sync.LastSource = source;
            await _syncService.UpdateAsync(sync);
            queued++;
            settings = null;
        }

        return (queued, ids.Length - queued);
    }

    /// <summary>
    /// Back-fill: queues the orders already eligible that have no export yet
    /// </summary>
    /// <param name="storeId">
    /// 1. The scoped store, <c>null</c> for all.
    /// </param>
    /// <param name="createdFromUtc">
    /// 1. The beginning of the window.
    /// </param>
    /// <param name="createdToUtc">
    /// 1. The end of the window.
    /// </param>
    /// <returns>The number of orders queued.</returns>
    public virtual async Task<(int Queued, int Existing)> QueueMissingOrdersAsync(int? storeId, DateTime createdFromUtc, DateTime createdToUtc)
    {
        var queued = 0;
        var existing = 0;

        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            if (storeId.HasValue && storeId.Value > 0 && store.Id != storeId.Value)
                continue;

            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(store.Id);

            if (!await IsEnabledAndConfiguredAsync(settings, store.Id))
                continue;

            var (queuedForStore, existingForStore) = await QueueQualifyingOrdersAsync(store, settings, createdFromUtc, createdToUtc, UploadSource.Bulk);
            queued += queuedForStore;
            existing += existingForStore;
        }

        return (queued, existing);
    }

    /// <summary>
    /// Handles the order-placed event
    /// </summary>
    /// <param name="order">
    /// 1. The order.
    /// </param>
    public virtual Task HandleOrderPlacedAsync(Order order)
    {
        return QueueOnEventAsync(order, ExportTrigger.OrderPlaced, "order placed");
    }

    /// <summary>
    /// Handles the order-paid event
    /// </summary>
    /// <param name="order">
    /// 1. The order.
    /// </param>
    public virtual Task HandleOrderPaidAsync(Order order)
    {
        return QueueOnEventAsync(order, ExportTrigger.OrderPaid, "order paid");
    }

    /// <summary>
    /// Handles the order-shipped event
    /// </summary>
    /// <param name="order">
    /// 1. The order.
    /// </param>
    public virtual Task HandleOrderShippedAsync(Order order)
    {
        return QueueOnEventAsync(order, ExportTrigger.OrderShipped, "order shipped");
    }

    /// <summary>
    /// Handles the order-completed event
    /// </summary>
    /// <param name="order">
    /// 1. The order.
    /// </param>
    public virtual Task HandleOrderCompletedAsync(Order order)
    {
        return QueueOnEventAsync(order, ExportTrigger.OrderCompleted, "order completed");
    }

    #region Credit notes

    /// <summary>
    /// Registers the effect of a failed attempt
    /// </summary>
    /// <param name="refund">
    /// 1. The credit note.
    /// </param>
    /// <param name="settings">
    /// 1. The settings.
    /// </param>
    /// <param name="error">
    /// 1. The failure.
    /// </param>
    /// <param name="retryable">
    /// 1. A value indicating whether the failure is transient.
    /// </param>
    /// <returns><c>true</c> when it ends with failure, false to retry on the next pass.</returns>
    protected static bool RegisterFailedAttempt(FicRefundSync refund, FattureInCloudSettings settings, string error, bool retryable)
    {
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);

        refund.Attempts++;
        refund.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

        if (!retryable || refund.Attempts >= maxAttempts)
        {
            refund.NextAttemptOnUtc = null;
            return true;
        }

        var delays = FattureInCloudDefaults.RetryDelays;
        refund.NextAttemptOnUtc = DateTime.UtcNow.Add(delays[Math.Min(refund.Attempts, delays.Length) - 1]);
        return false;
    }

    /// <summary>
    /// The refund rendered for logs
    /// </summary>
    /// <param name="refund">
    /// 1. The credit note.
    /// </param>
    /// <param name="order">
    /// 1. The order.
    /// </param>
    /// <returns>The description.</returns>
    protected static string DescribeRefund(FicRefundSync refund, Order order)
    {
        var reference = order?.CustomOrderNumber ?? ("#" + refund.OrderId);

        return refund.RefundType == FicRefundType.Void
            ? "Credit note for voided order " + reference
            : $"Credit note {refund.Amount:0.00} for order {reference}";
    }

    /// <summary>
    /// The number of the credit note, stored locally or rebuilt from its identifier
    /// </summary>
    /// <param name="refund">
    /// 1. The credit note.
    /// </param>
    /// <returns>The formatted number.</returns>
    protected static string GetCreditNoteNumber(FicRefundSync refund)
    {
        if (!string.IsNullOrWhiteSpace(refund?.CreditNoteNumber))
            return refund.CreditNoteNumber + refund.Numeration;

        return refund?.CreditNoteId > 0 ? "#" + refund.CreditNoteId : "credit note";
    }

    /// <summary>
    /// Marks a credit note as not to be issued
    /// </summary>
    /// <param name="refund">
    /// 1. The credit note.
    /// </param>
    /// <param name="order">
    /// 1. The order.
    /// </param>
    /// <param name="settings">
    /// 1. The settings.
    /// </param>
    /// <param name="reason">
    /// 1. The reason.
    /// </param>
    protected virtual async Task SkipRefundAsync(FicRefundSync refund, Order order, FattureInCloudSettings settings, string reason)
    {
        refund.Status = FicRefundStatus.Skipped;
        refund.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        refund.NextAttemptOnUtc = null;

        await _syncService.UpdateRefundAsync(refund);

        await _log.LogAsync(settings, refund.StoreId, FicLogType.CreditNote, FicLogLevel.Warning, DescribeRefund(refund, order) + " not issued: " + reason, orderId: refund.OrderId);
    }

    /// <summary>
    /// Registers a failed attempt, ending it as failure when attempts are exhausted
    /// </summary>
    protected virtual async Task FailRefundAsync(FicRefundSync refund, Order order, FattureInCloudSettings settings, string error, string details, bool retryable)
    {
        if (string.IsNullOrWhiteSpace(error))
            error = "Credit note could not be created";

        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        var abandoned = RegisterFailedAttempt(refund, settings, error, retryable);

        refund.Status = abandoned ? FicRefundStatus.Abandoned : FicRefundStatus.Failed;

        await _syncService.UpdateRefundAsync(refund);

        var description = DescribeRefund(refund, order);

        await _log.LogAsync(settings, refund.StoreId, FicLogType.CreditNote, FicLogLevel.Error, $"{description} failed (attempt {refund.Attempts}/{maxAttempts}): {error}", details, refund.OrderId);

        await AddOrderNoteAsync(refund.OrderId, $"{description} failed (attempt {refund.Attempts}/{maxAttempts}): {error}" + (abandoned ? " Maximum attempts reached, to retry with: nopCommerce:FattureInCloud:ForceOrderExport" : " Next attempt on " + $"{refund.NextAttemptOnUtc:f} UTC"), false);
    }

    /// <summary>
    /// Postpones without counting an attempt whenever the source is not ours
    /// </summary>
    protected virtual async Task PostponeRefundAsync(FicRefundSync refund, FattureInCloudSettings settings, string error, DateTime? retryAtUtc)
    {
        refund.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        refund.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);

        await _syncService.UpdateRefundAsync(refund);
        await _log.LogAsync(settings, refund.StoreId, FicLogType.Connection, FicLogLevel.Error, $"Credit note postponed: {error}. Next attempt on {refund.NextAttemptOnUtc:f} UTC", orderId: refund.OrderId);
    }

    /// <summary>
    /// Completes a credit note, recording the remainders that were only reported
    /// </summary>
    protected virtual async Task CompleteRefundAsync(FicRefundSync refund, Order order, FattureInCloudSettings settings, string message, string details, string warning = null)
    {
        refund.Status = FicRefundStatus.Created;
        refund.Attempts = 0;
        refund.LastError = string.IsNullOrEmpty(warning) ? null : CommonHelper.EnsureMaximumLength(warning, 4000);
        refund.NextAttemptOnUtc = null;
        refund.UncertainSinceUtc = null;
        refund.UncertainMarker = null;
        refund.CompletedOnUtc = DateTime.UtcNow;

        await _syncService.UpdateRefundAsync(refund);
        await _log.LogAsync(settings, refund.StoreId, FicLogType.CreditNote, string.IsNullOrEmpty(warning) ? FicLogLevel.Information : FicLogLevel.Warning, message + (string.IsNullOrEmpty(warning) ? string.Empty : ". " + warning), details, refund.OrderId);
        await AddOrderNoteAsync(refund.OrderId, message, false);
    }

    /// <summary>
    /// Puts back in the queue the skipped credit notes of the order that were never issued
    /// </summary>
    /// <param name="orderId">
    /// 1. The order.
    /// </param>
    protected virtual async Task RequeueSkippedRefundsAsync(int orderId)
    {
        foreach (var refund in await _syncService.GetRefundsByOrderIdAsync(orderId))
        {
            if (refund.Status == FicRefundStatus.Skipped && refund.CreditNoteId <= 0)
            {
                refund.Status = FicRefundStatus.Pending;
                refund.Attempts = 0;
                refund.NextAttemptOnUtc = null;
                await _syncService.UpdateRefundAsync(refund);
            }
        }
    }

    /// <summary>
    /// Copies what came back of an issued credit note into the refund
    /// </summary>
    /// <param name="refund">
    /// 1. The refund.
    /// </param>
    /// <param name="creditNote">
    /// 1. The returned credit note.
    /// </param>
    protected virtual void ApplyCreditNote(FicRefundSync refund, FicIssuedDocument creditNote)
    {
        if (creditNote == null)
            return;

        if (creditNote.Number.HasValue && creditNote.Number.Value > 0)
            refund.CreditNoteNumber = CommonHelper.EnsureMaximumLength(creditNote.Number.Value.ToString(), 100);

        if (creditNote.Numeration != null)
            refund.Numeration = CommonHelper.EnsureMaximumLength(creditNote.Numeration, 50);
    }

    #endregion

    #endregion
}
