using System.Collections.Concurrent;
using System.Text.Json;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Logger;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

public partial class FattureInCloudService : IFattureInCloudService
{
    protected virtual async Task<(bool? Retry, bool IsCancellation)> CompleteKnownCreditNoteAsync(FicRefundSync refund, FicOrderSync record, Order order,
        FattureInCloudSettings settings, FicConnection connection)
    {
        FicResponse<FicDataResponse<FicIssuedDocument>> creditNoteResponse = await HttpClient.GetDocumentAsync(connection, refund.CreditNoteId);

        if (creditNoteResponse.IsSuccess && creditNoteResponse.Data?.Data is not null)
        {
            ApplyCreditNote(refund, creditNoteResponse.Data.Data);
            refund.EInvoiceStatus = CommonHelper.EnsureMaximumLength(creditNoteResponse.Data.Data.EiStatus, 50);
            refund.EInvoiceState = creditNoteResponse.Data.Data.EInvoice == true
                ? ToEInvoiceStatus(creditNoteResponse.Data.Data.EiStatus)
                : FicEInvoiceStatus.Unknown;
        }

        if (refund.RefundType == FicRefundType.Void && record.Status != FicSyncStatus.Voided)
        {
            record.Status = FicSyncStatus.Voided;
            await FicOrderSyncService.UpdateAsync(record);
        }

        var createdBy = DescribeRefund(refund, order) +
                        $" credit note {GetCreditNoteNumber(refund)} already exists on Fatture in Cloud.";
        await CompleteRefundAsync(refund, order, settings, createdBy, null, null);
        return (true, false);
    }

    protected virtual async Task<(bool? Retry, bool IsCancellation)> SendRefundAsync(FicRefundSync refund, FattureInCloudSettings settings, FicConnection connection, UploadSource source)
    {
        var order = await OrderService.GetOrderByIdAsync(refund.OrderId);
        if (order is null)
        {
            await SkipRefundAsync(refund, null, settings, "The nopCommerce order no longer exists.");
            return (null, false);
        }

        var record = await FicOrderSyncService.GetByOrderIdAsync(refund.OrderId);

        if (record is not null && refund.CreditNoteId > 0)
            return await CompleteKnownCreditNoteAsync(refund, record, order, settings, connection);

        if (record is null || record.DocumentId <= 0 || record.Status != FicSyncStatus.Uploaded)
        {
            if (record is { Status: FicSyncStatus.Pending or FicSyncStatus.Failed })
            {
                refund.LastError = "The invoice has not been sent to Fatture in Cloud yet.";
                refund.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(10);
                await FicOrderSyncService.UpdateRefundAsync(refund);
                return (null, false);
            }

            await SkipRefundAsync(refund, order, settings, record?.Status == FicSyncStatus.Voided ? "The original invoice was voided." : "The order is not synced with Fatture in Cloud.");
            return (null, false);
        }

        if ((refund.RefundType == FicRefundType.Void ? !settings.VoidCancelledOrders : !settings.SyncRefunds) && source != UploadSource.Manual)
        {
            await SkipRefundAsync(refund, order, settings, refund.RefundType == FicRefundType.Void ? "Void refunds are disabled." : "Refund synchronization is disabled.");
            return (null, false);
        }

        if (record.CompanyId > 0 && connection.CompanyId > 0 && record.CompanyId != connection.CompanyId)
        {
            await SkipRefundAsync(refund, order, settings,
                $"The invoice {GetDocumentNumber(record)} was uploaded with company {record.CompanyId}, which differs from the selected company.");
            return (null, false);
        }

        var orderRefunds = await FicOrderSyncService.GetRefundsByOrderIdAsync(order.Id);
        return await SendCreditNoteAsync(refund, record, order, settings, connection, orderRefunds);
    }

    protected static (FicRefundType RefundType, decimal Amount, string Reason)? GetMissedRefund(Order order, FicOrderSync record,
        IList<FicRefundSync> orderRefunds, bool cancellation)
    {
        if (cancellation)
        {
            return orderRefunds.Any(refund => refund.RefundType == FicRefundType.Void) ||
                   orderRefunds.Any(refund => refund.RefundType == FicRefundType.Full && refund.Status != FicRefundStatus.Skipped)
                ? null
                : (FicRefundType.Void, record.DocumentTotal, "The refund was processed without a queue entry.");
        }

        var creditRefunds = orderRefunds.Where(refund => refund.RefundType != FicRefundType.Void).ToList();
        var missedTotal = Math.Round(order.RefundedAmount - creditRefunds.Sum(refund => refund.Amount), 2, MidpointRounding.AwayFromZero);
        return missedTotal > 0
            ? (!creditRefunds.Any() && missedTotal >= order.OrderTotal - 0.005m ? FicRefundType.Full : FicRefundType.Partial,
                missedTotal,
                $"Refund of {order.RefundedAmount:N2} was recorded but {missedTotal:N2} of it has no matching credit note.")
            : null;
    }

    protected virtual async Task AddMissedRefundAsync(Order order, FattureInCloudSettings settings, FicRefundType refundType, decimal amount, string reason)
    {
        var now = DateTime.UtcNow;
        var refund = new FicRefundSync
        {
            OrderId = order.Id,
            StoreId = order.StoreId,
            RefundType = refundType,
            Status = FicRefundStatus.Abandoned,
            Amount = Math.Round(amount, 4),
            LastError = CommonHelper.EnsureMaximumLength(reason + " This refund did not generate a credit note.", 4000),
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };
        await FicOrderSyncService.InsertRefundAsync(refund);
        await FicLogService.LogAsync(settings, order.StoreId, FicLogType.CreditNote, FicLogLevel.Warning,
            DescribeRefund(refund, order) + " detected: " + refund.LastError, orderId: order.Id);
        await AddOrderNoteAsync(order.Id, DescribeRefund(refund, order) + " detected: " + refund.LastError, false, 0);
    }
}
