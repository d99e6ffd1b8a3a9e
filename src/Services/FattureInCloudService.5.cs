using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Logger;
using MelveVo.Plugin.Misc.FattureInCloud.Infrastructure;
using MelveVo.Plugin.Misc.FattureInCloud.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Core.Caching;
using System.Collections.Concurrent;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Orchestrates the per-order e-invoice upload flow.
/// </summary>
public partial class FattureInCloudService : IFattureInCloudService
{
    // Due-outbox: sends the store's due invoices and refund documents.
    protected virtual async Task<string?> SendDueEInvoicesAsync(
        Store store, FattureInCloudSettings settings, FicConnection connection,
        FicRunResult runResult)
    {
        foreach (var sync in await l.GetDueEInvoicesAsync(store.Id, DateTime.UtcNow, 50))
        {
            try
            {
                var (sent, hasError, errorMessage) = await SendEInvoiceAsync(sync, settings, connection);
                if (sent == true)
                    runResult.EInvoicesSent++;
                if (hasError)
                    return errorMessage;
            }
            catch (Exception ex)
            {
                await p.ErrorAsync($"{FattureInCloudDefaults.LogPrefix} E-invoice send failed for order #{sync.OrderId}", ex);
            }
        }

        foreach (var refund in await l.GetDueRefundEInvoicesAsync(store.Id, DateTime.UtcNow, 50))
        {
            try
            {
                var (sent, hasError, errorMessage) = await SendRefundEInvoiceAsync(refund, settings, connection);
                if (sent == true)
                    runResult.EInvoicesSent++;
                if (hasError)
                    return errorMessage;
            }
            catch (Exception ex)
            {
                await p.ErrorAsync($"{FattureInCloudDefaults.LogPrefix} E-invoice send failed for refund on order #{refund.OrderId}", ex);
            }
        }

        return null;
    }

    /// <summary>
    /// Sends an order's invoice to the Revenue Agency now.
    /// </summary>
    public virtual Task<(FicOrderSync? record, string? error)> SendEInvoiceManuallyAsync(int orderId)
    {
        return l.RepeatInTransactionAsync(async () =>
        {
            var record = await l.GetByOrderIdAsync(orderId);
            if (record is not { OrderId: > 0 })
                return (null, $"No Fatture in Cloud sync for order #{orderId}.");
            if (record.DocumentId == 0)
                return (record, "The invoice was not uploaded: there is no document to send.");
            if (FicInvoiceBuilder.IsRefundDocumentType(record.DocumentType))
                return (record, "Use the refund XML export to send a credit note to the Revenue Agency.");

            var (settings, connection, error, retryAtUtc) = await GetConnectionAsync(record.StoreId);
            if (connection == null)
                return (record, error ?? "Connection settings are not valid.");

            var (sent, _, _) = await SendEInvoiceAsync(record, settings, connection);
            if (sent == false)
                return (record, record.EInvoiceError ?? "The Revenue Agency request could not be completed.");
            if (sent == true)
                return (record, null);

            return (record,
                record.EInvoiceStatus == EInvoiceStatus.MissingInvoice
                    ? "The invoice is missing and the refund sync was reset. It will be uploaded on the next run."
                    : "The Revenue Agency request could not be completed. Run Fatture in Cloud once and click \"Send to Revenue Agency\" again.");
        });
    }

    /// <summary>Manual counterpart of <see cref="SendEInvoiceManuallyAsync"/> for refunds.</summary>
    public virtual Task<(FicRefundSync? record, string? error)> SendRefundEInvoiceManuallyAsync(int refundId)
    {
        return l.RepeatInTransactionAsync(async () =>
        {
            var record = await l.GetRefundSyncAsync(refundId);
            if (record == null)
                return (null, $"No Fatture in Cloud refund sync for refund #{refundId}.");

            var (settings, connection, error, retryAtUtc) = await GetConnectionAsync(record.StoreId);
            if (connection == null)
                return (record, error ?? "Connection settings are not valid.");

            var (sent, _, _) = await SendRefundEInvoiceAsync(record, settings, connection);
            if (sent == false)
                return (record, record.EInvoiceError ?? "The Revenue Agency request could not be completed.");
            if (sent == true)
                return (record, null);

            return (record, "The Revenue Agency request could not be completed. Run Fatture in Cloud once and click \"Send to Revenue Agency\" again.");
        });
    }

    protected static string GetOrderNumber(Order? order, FicOrderSync? record)
    {
        return order?.CustomOrderNumber ?? $"#{record?.OrderId}";
    }

    protected static string GetDocumentNumber(FicOrderSync? record)
    {
        if (!string.IsNullOrWhiteSpace(record?.DocumentNumber))
            return record.DocumentNumber + record.Numeration;
        return record?.DocumentId > 0 ? $"document #{record.DocumentId}" : "pending upload";
    }

    protected static DateTime GetPostponeUntilUtc(DateTime? retryAtUtc)
    {
        const double provisionalPostponeMinutes = 30;
        return retryAtUtc.HasValue && retryAtUtc.Value > DateTime.UtcNow
            ? retryAtUtc.Value.AddMinutes(1)
            : DateTime.UtcNow.AddMinutes(provisionalPostponeMinutes);
    }

    protected static bool IsShipped(Order order)
    {
        return order.ShippingStatus is ShippingStatus.Shipped or ShippingStatus.Delivered;
    }

    /// <summary>
    /// Paid only when every document payment plan is paid.
    /// A paid plan next to an unknown one is still not settled:
    /// the unrecognized plan may hold the outstanding balance.
    /// </summary>
    public static FicPaymentStatus ToPaymentStatus(IList<FicDocumentPayment>? payments)
    {
        var paymentList = payments?.Where(payment => payment is not null).ToList();
        if (paymentList is null || !paymentList.Any())
            return FicPaymentStatus.None;

        if (paymentList.All(payment => string.Equals(payment.Status, "PAID", StringComparison.InvariantCultureIgnoreCase)))
            return FicPaymentStatus.Paid;

        if (paymentList.Any(payment => string.Equals(payment.Status, "reversed", StringComparison.InvariantCultureIgnoreCase))
            && !paymentList.Any(payment => string.Equals(payment.Status, "NOT_PAID", StringComparison.InvariantCultureIgnoreCase)))
        {
            return FicPaymentStatus.Reversed;
        }

        return FicPaymentStatus.NotPaid;
    }

    protected static DateTime? GetPaidDate(IList<FicDocumentPayment>? payments)
    {
        var paidDates = payments?
            .Select(payment => FicHttpClient.ParseDate(payment?.PaidDate))
            .Where(date => date.HasValue)
            .Select(date => date!.Value)
            .ToList();
        return paidDates is not null && paidDates.Any()
            ? DateTime.SpecifyKind(paidDates.Max(), DateTimeKind.Utc)
            : null;
    }

    /// <summary>
    /// Explains why an order must not be exported at all, or returns null.
    /// </summary>
    protected static string? GetExportBlocker(Order? order, FattureInCloudSettings settings, UploadSource source)
    {
        if (order is null || order.Deleted)
            return "The order no longer exists.";

        // A cancelled or voided order must never be invoiced.
        if (order.OrderStatus == Nop.Core.Domain.Orders.OrderStatus.Cancelled)
            return $"Order {order.CustomOrderNumber} is cancelled.";

        // A full refund blocks the export; a partial refund does not.
        if (order.PaymentStatus == PaymentStatus.Refunded)
            return $"Order {order.CustomOrderNumber} is fully refunded.";

        if (order.PaymentStatus == PaymentStatus.Voided)
            return $"Order {order.CustomOrderNumber} is voided.";

        // The remaining gates are the Automatic sync's own filters. Manual and
        // bulk actions send the order the merchant chose as-is: only the hard
        // blocks above apply.
        if (source is UploadSource.Manual or UploadSource.Bulk)
            return null;

        var excluded = (settings.ExcludedPaymentMethods ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (!string.IsNullOrWhiteSpace(order.PaymentMethodSystemName)
            && excluded.Contains(order.PaymentMethodSystemName, StringComparer.InvariantCultureIgnoreCase))
        {
            return $"The payment method \"{order.PaymentMethodSystemName}\" is excluded.";
        }

        if (settings.SkipZeroTotalOrders && order.OrderTotal == 0)
            return "The order total is zero.";

        switch (settings.ExportTrigger)
        {
            case ExportTrigger.OrderPaid:
                if (!FicInvoiceBuilder.IsPaid(order))
                    return $"Order {order.CustomOrderNumber} is not paid ({order.PaymentStatus}).";
                break;
            case ExportTrigger.OrderShipped:
                if (!IsShipped(order))
                    return $"Order {order.CustomOrderNumber} is not shipped ({order.ShippingStatus}).";
                break;
            case ExportTrigger.OrderCompleted:
                if (order.OrderStatus != Nop.Core.Domain.Orders.OrderStatus.Complete)
                    return $"Order {order.CustomOrderNumber} is not completed ({order.OrderStatus}).";
                break;
        }

        return null;
    }

    // Network failures and throttling are worth retrying; bad data is not.
    protected static bool RegisterFailedAttempt(
        FicOrderSync record, FattureInCloudSettings settings, string error, bool retryable)
    {
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        record.Attempts++;
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000, null);

        if (!retryable || record.Attempts >= maxAttempts)
        {
            record.NextAttemptOnUtc = null;
            return true;
        }

        var delays = FattureInCloudDefaults.RetryDelays;
        record.NextAttemptOnUtc = DateTime.UtcNow.Add(delays[Math.Min(record.Attempts, delays.Length) - 1]);
        return false;
    }

    protected static FicUploadResult GetExistingResult(FicOrderSync record)
    {
        return new FicUploadResult
        {
            Outcome = FicUploadResult.UploadOutcome.AlreadyUploaded,
            DocumentId = record.DocumentId,
            DocumentNumber = GetDocumentNumber(record),
            DocumentTotal = record.DocumentTotal,
            ClientId = record.ClientId
        };
    }

    protected static FicUploadResult ErrorResult(string message)
    {
        return new FicUploadResult
        {
            Outcome = FicUploadResult.UploadOutcome.Failed,
            ErrorMessage = message,
            Retryable = false
        };
    }

    /// <summary>
    /// The configured document's VAT types, cached per connection. An empty
    /// list with an error message means the list could not be fetched (so the
    /// invoice must not be uploaded untaxed as if every rate had matched).
    /// </summary>
    protected virtual async Task<(IList<FicVatType> VatTypes, string? ErrorMessage, string? ErrorDetails, bool IsConnectionProblem, DateTime? RetryAtUtc)> LoadVatTypesAsync(
        FattureInCloudSettings settings, FicConnection connection)
    {
        var cacheKey = w.PrepareKeyForDefaultCache(FicCacheKeys.VatTypesCacheKey, connection.CompanyId);
        cacheKey.CacheTime = 60;

        var cached = await w.GetAsync<List<FicVatType>>(cacheKey, (List<FicVatType>?)null);
        if (cached is not null && cached.Any())
            return (cached, null, null, false, null);

        var response = await e.GetVatTypesAsync(connection);
        if (!response.IsSuccess || response.Data?.Data is null)
            return (new List<FicVatType>(), $"Could not read the VAT types: {response.Error ?? "unknown error"}", response.FormatDetails(), response.IsConnectionProblem, response.RetryAtUtc);

        await w.SetAsync(cacheKey, response.Data.Data);
        return (response.Data.Data, null, null, false, null);
    }
}
