using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Logger;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Html;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Fatture in Cloud service
/// </summary>
public partial class FattureInCloudService : IFattureInCloudService
{
    #region Helper Methods - Retry & Error Handling

    /// <summary>
    /// Postpone a queue record after a transient API condition.
    /// These do not count toward the abandon limit.
    /// </summary>
    protected virtual async Task<FicUploadResult> PostponeAsync(FicOrderSync record, Order order, FattureInCloudSettings settings, string error, DateTime? retryAtUtc)
    {
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        record.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);

        await _orderSyncService.UpdateAsync(record);

        await _logService.LogAsync(settings, record.StoreId, FicLogType.OrderUpload, FicLogLevel.Warning,
            $"FIC upload postponed: {error} Order {GetOrderNumber(order, record)} is scheduled again at {record.NextAttemptOnUtc:u}.",
            null, record.OrderId);

        return new FicUploadResult
        {
            Outcome = FicUploadResult.UploadOutcome.Failed,
            ErrorMessage = error,
            StopRun = true
        };
    }

    /// <summary>
    /// Mark a queued order failed until the configured retry limit is reached.
    /// </summary>
    protected virtual async Task<FicUploadResult> FailUploadAsync(FicOrderSync record, Order order, FattureInCloudSettings settings, string error, string details, FicLogType logType, bool retryable, string sku = null)
    {
        if (string.IsNullOrWhiteSpace(error))
            error = "FIC upload failed for an unknown reason.";

        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        var abandoned = RegisterFailedAttempt(record, settings, error, retryable);
        record.Status = abandoned ? FicSyncStatus.Abandoned : FicSyncStatus.Failed;

        await _orderSyncService.UpdateAsync(record);

        await _logService.LogAsync(settings, record.StoreId, logType, FicLogLevel.Warning,
            $"FIC upload failed for order {GetOrderNumber(order, record)}. Attempt {record.Attempts}/{maxAttempts}: {error}",
            details, record.OrderId, sku);

        await AddOrderNoteAsync(record.OrderId,
            $"{FattureInCloudDefaults.PluginFriendlyName}: attempt {record.Attempts}/{maxAttempts}: {error}" +
            (abandoned ? " Automatic upload abandoned." : $" Retry scheduled on {record.NextAttemptOnUtc:u}."), false);

        return new FicUploadResult
        {
            Outcome = FicUploadResult.UploadOutcome.Failed,
            ErrorMessage = error,
            ErrorDetails = details,
            FailedStep = logType,
            Retryable = retryable,
            Sku = sku
        };
    }
    #endregion

    #region Helper Methods - Queue

    /// <summary>
    /// Get the order, payment and shipping status filters matching the export trigger
    /// </summary>
    protected static (List<int> OrderStatusIds, List<int> PaymentStatusIds, List<int> ShippingStatusIds) GetTriggerFilters(FattureInCloudSettings settings)
    {
        var orderStatusIds = Enum.GetValues<OrderStatus>()
            .Where(status => status != OrderStatus.Cancelled)
            .Select(status => (int)status)
            .ToList();

        var paymentStatusIds = Enum.GetValues<PaymentStatus>()
            .Where(status => status != PaymentStatus.Refunded && status != PaymentStatus.Voided)
            .Select(status => (int)status)
            .ToList();

        List<int> shippingStatus = null;

        switch (settings.ExportTrigger)
        {
            case ExportTrigger.OrderPaid:
                paymentStatusIds = [(int)PaymentStatus.Paid, (int)PaymentStatus.PartiallyRefunded];
                break;

            case ExportTrigger.OrderShipped:
                shippingStatus = [(int)ShippingStatus.Shipped, (int)ShippingStatus.Delivered]; // Shipped & Delivered
                break;

            case ExportTrigger.OrderCompleted:
                orderStatusIds = [(int)OrderStatus.Complete];
                break;
        }

        return (orderStatusIds, paymentStatusIds, shippingStatus);
    }

    /// <summary>
    /// Create the queue record of every order of the store, created since the start date, whose status
    /// matches the export trigger. Skipped orders that now qualify are re-queued instead of being duplicated.
    /// </summary>
    protected virtual async Task<(int Queued, int Existing)> QueueQualifyingOrdersAsync(Store store, FattureInCloudSettings settings, DateTime createdFromUtc, DateTime? createdToUtc, UploadSource source)
    {
        var (orderStatusIds, paymentStatus, shippingStatusIds) = GetTriggerFilters(settings);

        var queued = 0;
        var existing = 0;
        var pageIndex = 0;

        while (true)
        {
            IPagedList<Order> orders = await _orderService.SearchOrdersAsync(store.Id, 0, 0, 0, 0, 0, 0, null,
                createdFromUtc, createdToUtc, orderStatusIds, paymentStatus, shippingStatusIds, null, null, string.Empty, null, pageIndex, 200);

            var records = (await _orderSyncService.GetByOrderIdsAsync(orders.Select(order => order.Id).ToArray())).ToDictionary(record => record.OrderId);

            foreach (var order in orders)
            {
                if (!records.TryGetValue(order.Id, out var record))
                {
                    if (GetExportBlocker(order, settings, UploadSource.Scheduled) != null)
                        continue;

                    await _orderSyncService.GetOrCreateAsync(order, FicSyncStatus.Pending, source);
                    queued++;
                    continue;
                }

                if (record.Status == FicSyncStatus.Skipped && GetExportBlocker(order, settings, UploadSource.Scheduled) == null)
                {
                    record.Status = FicSyncStatus.Pending;
                    record.NextAttemptOnUtc = null;
                    record.LastSource = source;
                    await _orderSyncService.UpdateAsync(record);
                    queued++;
                    continue;
                }

                existing++;
            }

            if (!orders.HasNextPage)
                break;

            pageIndex++;
        }

        return (queued, existing);
    }
    #endregion

    #region Helper Methods - Upload Queue

    /// <summary>
    /// Count the outcome of one queue record in the run totals
    /// </summary>
    protected static void CountUploadResult(FicRunResult runResult, FicUploadResult result)
    {
        switch (result.Outcome)
        {
            case FicUploadResult.UploadOutcome.Uploaded:
            case FicUploadResult.UploadOutcome.AlreadyUploaded:
                runResult.Succeeded++;
                break;

            case FicUploadResult.UploadOutcome.Skipped:
                runResult.Skipped++;
                break;

            default:
                if (!result.StopRun)
                    runResult.Failed++;

                break;
        }
    }

    /// <summary>
    /// Export the due seller documents of one store, including the SDI e-invoice background pass
    /// </summary>
    protected virtual async Task ExportOrdersPerStoreAsync(Store store, FicRunResult runResult, bool waitForRun, ISet<int> checkedCompanies)
    {
        var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(store.Id);
        if (!await IsEnabledAndConfiguredAsync(settings, store.Id))
            return;

        var storeLock = GetStoreLock(store.Id);
        if (!await storeLock.WaitAsync(waitForRun ? FattureInCloudDefaults.ManualRunWait : TimeSpan.Zero))
        {
            runResult.IsBusy = true;
            return;
        }

        try
        {
            var retentionLimit = DateTime.UtcNow.AddDays(-30);
            var createdFromUtc = settings.ExportFromDateUtc > retentionLimit
                ? settings.ExportFromDateUtc
                : retentionLimit;

            // Safety net: converge qualifying orders missed by event-driven queueing
            if (settings.ExportTrigger != ExportTrigger.PaymentRequest)
                await QueueQualifyingOrdersAsync(store, settings, createdFromUtc, null, UploadSource.Scheduled);

            await FindMissedRefundsAsync(store, settings, createdFromUtc);

            FicConnection connection = await GetConnectionAsync(settings, store.Id);

            var now = DateTime.UtcNow;
            foreach (var record in await _orderSyncService.GetDueAsync(store.Id, now, 50))
            {
                runResult.Processed++;

                var source = record.LastSource is UploadSource.Manual or UploadSource.Bulk ? record.LastSource : UploadSource.Scheduled;
                FicUploadResult result;

                try
                {
                    result = await ExportRecordAsync(record, null, settings, source, store, connection);
                }
                catch (Exception ex)
                {
                    result = await FailUploadAsync(record, null, settings, ex.Message, ex.ToString(), FicLogType.OrderUpload, retryable: true);
                }

                CountUploadResult(runResult, result);

                if (result.StopRun)
                {
                    // Do not hammer the other due records of this store
                    runResult.Errors.Add($"{store.Name}: {result.ErrorMessage}");
                    return;
                }
            }

            if (checkedCompanies.Add(settings.CompanyId))
            {
                var documentStatusError = await CheckDocumentStatusAsync(connection, runResult);
                if (!string.IsNullOrEmpty(documentStatusError))
                {
                    runResult.Errors.Add($"{store.Name}: {documentStatusError}");
                    return;
                }
            }

            runResult.OrdersMarkedPaid += await RetryMarkOrdersPaidAsync(store.Id, settings);

            foreach (var record in await _orderSyncService.GetDueDocumentsAsync(store.Id, DateTime.UtcNow, 50))
            {
                try
                {
                    var (sent, blocked, error) = await SendDocumentAsync(record, null, settings, connection, false);

                    if (sent)
                        runResult.DocumentsSent++;

                    if (blocked)
                    {
                        runResult.Errors.Add($"{store.Name}: {error}");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    await FailDocumentAsync(record, null, settings, ex.Message, ex.ToString(), true);
                }
            }

            foreach (var refund in await _orderSyncService.GetDueRefundsAsync(store.Id, DateTime.UtcNow, 50))
            {
                try
                {
                    var (created, blocked) = await SendRefundAsync(refund, settings, connection, UploadSource.Scheduled);

                    if (created == true)
                        runResult.RefundsCreated++;
                    else if (created == false)
                        runResult.RefundsFailed++;

                    if (blocked)
                    {
                        runResult.Errors.Add($"{store.Name}: {refund.LastError}");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    runResult.RefundsFailed++;

                    await FailRefundAsync(refund, null, settings, ex.Message, ex.ToString(), true);
                }
            }

            if (settings.SendEInvoiceToSdi)
            {
                var eInvoiceError = await SendDueEInvoicesAsync(store, settings, connection, runResult);
                if (!string.IsNullOrEmpty(eInvoiceError))
                {
                    runResult.Errors.Add($"{store.Name}: {eInvoiceError}");
                }
            }
        }
        finally
        {
            storeLock.Release();
        }
    }
    #endregion

    #region Helper Methods - Queueing & Processing

    /// <summary>
    /// Add an order to the queue the moment a right event is raised: no need to wait for the background task.
    /// Skipped orders are re-queued when the event matches the export trigger.
    /// </summary>
    protected virtual async Task QueueOnEventAsync(Order order, ExportTrigger trigger, string eventName)
    {
        if (order == null)
            return;

        try
        {
            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(order.StoreId);
            if (settings.ExportTrigger != trigger || order.CreatedOnUtc < settings.ExportFromDateUtc || !await IsEnabledAndConfiguredAsync(settings, order.StoreId))
                return;

            var record = await _orderSyncService.GetByOrderIdAsync(order.Id);
            if (record == null)
            {
                if (GetExportBlocker(order, settings, UploadSource.Event) == null)
                    await _orderSyncService.GetOrCreateAsync(order, FicSyncStatus.Pending, UploadSource.Event);

                return;
            }

            if (record.Status == FicSyncStatus.Skipped && GetExportBlocker(order, settings, UploadSource.Event) == null)
            {
                record.Status = FicSyncStatus.Pending;
                record.Attempts = 0;
                record.NextAttemptOnUtc = null;
                record.LastSource = UploadSource.Event;
                await _orderSyncService.UpdateAsync(record);
            }
        }
        catch (Exception exception)
        {
            await LogMessageAsync($"{eventName}: order {order.Id} was not added to the {FattureInCloudDefaults.PluginFriendlyName} queue: {exception.Message}");
        }
    }
    #endregion
}
