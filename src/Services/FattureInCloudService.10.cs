using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Logger;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services
{
    /// <summary>
    /// Fatture in Cloud service implementation
    /// </summary>
    public partial class FattureInCloudService : IFattureInCloudService
    {
        #region Methods
        protected virtual async Task FindMissedRefundsAsync(Store store, FattureInCloudSettings settings, DateTime createdFromUtc)
        {
            if (!settings.SyncRefunds && !settings.VoidCancelledOrders)
                return;

            var refundFilters = new System.Collections.Generic.List<(System.Collections.Generic.List<int>? OrderStatusIds, System.Collections.Generic.List<int>? PaymentStatusIds)>();
            if (settings.SyncRefunds)
                refundFilters.Add((null, new System.Collections.Generic.List<int> { (int)PaymentStatus.PartiallyRefunded, (int)PaymentStatus.Refunded }));
            if (settings.VoidCancelledOrders)
                refundFilters.Add((new System.Collections.Generic.List<int> { (int)OrderStatus.Cancelled }, null));

            foreach (var filter in refundFilters)
            {
                var pageIndex = 0;

                while (true)
                {
                    var orders = await _orderService.SearchOrdersAsync(
                        store.Id,
                        createdFromUtc: createdFromUtc,
                        orderStatusIds: filter.OrderStatusIds,
                        paymentStatusIds: filter.PaymentStatusIds,
                        pageIndex: pageIndex,
                        pageSize: 200);

                    var orderIds = orders.Select(order => order.Id).ToArray();
                    var records = (await _ficOrderSyncService.GetByOrderIdsAsync(orderIds))
                        .ToDictionary(record => record.OrderId);
                    var refunds = (await _ficOrderSyncService.GetRefundsByOrderIdsAsync(orderIds))
                        .ToLookup(refund => refund.OrderId);

                    foreach (var order in orders)
                    {
                        if (!records.TryGetValue(order.Id, out var record) || record.Status != FicSyncStatus.Uploaded || record.DocumentId <= 0)
                            continue;

                        var cancellation = filter.PaymentStatusIds == null;
                        var missedRefund = GetMissedRefund(order, record, refunds[order.Id].ToList(), cancellation);
                        if (missedRefund == null)
                            continue;

                        var notes = await _orderService.GetOrderNotesByOrderIdAsync(order.Id);
                        if (notes.Any(note => note.CreatedOnUtc > DateTime.UtcNow.AddMinutes(-10)))
                            continue;

                        var orderRefunds = await _ficOrderSyncService.GetRefundsByOrderIdAsync(order.Id);
                        missedRefund = GetMissedRefund(order, record, orderRefunds, cancellation);
                        if (missedRefund == null)
                            continue;

                        await AddMissedRefundAsync(order, settings, missedRefund.Value.RefundType, missedRefund.Value.Amount, missedRefund.Value.Reason);
                    }

                    if (!orders.HasNextPage)
                        break;

                    pageIndex++;
                }
            }
        }

        public virtual async Task HandleOrderRefundedAsync(Order order, decimal amount)
        {
            if (order == null || amount <= decimal.Zero)
                return;

            try
            {
                var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(order.StoreId);
                if (!settings.Enabled || !settings.SyncRefunds)
                    return;

                var refunds = await _ficOrderSyncService.GetRefundsByOrderIdAsync(order.Id);
                var hasNonVoidRefund = refunds
                    .Where(refund => refund.RefundType != FicRefundType.Void)
                    .ToList()
                    .Any();

                var isFullRefund = !hasNonVoidRefund && amount >= order.OrderTotal - 0.005m;
                var refundType = isFullRefund ? FicRefundType.Full : FicRefundType.Partial;

                var now = DateTime.UtcNow;
                await _ficOrderSyncService.InsertRefundAsync(new FicRefundSync
                {
                    OrderId = order.Id,
                    StoreId = order.StoreId,
                    RefundType = refundType,
                    Status = FicRefundStatus.Pending,
                    Amount = Math.Round(amount, 4),
                    CreatedOnUtc = now,
                    UpdatedOnUtc = now
                });
            }
            catch (Exception exception)
            {
                await LogMessageAsync($"Fatture in Cloud PUSH: cannot process refund event for order #{order.Id}. Amount: {amount}. Reason: {exception.Message}");
                await _logger.ErrorAsync($"Fatture in Cloud refund PUSH failed. Amount: {amount}. Order number: {order.CustomOrderNumber}", exception);
            }
        }

        public virtual async Task HandleOrderCancelledAsync(Order order)
        {
            if (order == null)
                return;

            try
            {
                var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(order.StoreId);
                if (!settings.Enabled || !settings.VoidCancelledOrders)
                    return;

                var record = await _ficOrderSyncService.GetByOrderIdAsync(order.Id);
                if (record?.Status != FicSyncStatus.Uploaded || record.DocumentId <= 0)
                    return;

                var refunds = await _ficOrderSyncService.GetRefundsByOrderIdAsync(order.Id);
                var hasActiveVoid = refunds.Any(refund => refund.RefundType == FicRefundType.Void && refund.Status != FicRefundStatus.Skipped);
                var hasFullRefund = refunds.Any(refund => refund.RefundType == FicRefundType.Full && refund.Status != FicRefundStatus.Skipped);
                if (hasActiveVoid || hasFullRefund)
                    return;

                var now = DateTime.UtcNow;
                await _ficOrderSyncService.InsertRefundAsync(new FicRefundSync
                {
                    OrderId = order.Id,
                    StoreId = order.StoreId,
                    RefundType = FicRefundType.Void,
                    Status = FicRefundStatus.Pending,
                    Amount = Math.Round(record.DocumentTotal, 4),
                    CreatedOnUtc = now,
                    UpdatedOnUtc = now
                });
            }
            catch (Exception exception)
            {
                await LogMessageAsync($"Fatture in Cloud PUSH: cannot process cancellation event for order #{order.Id}. Reason: {exception.Message}");
                await _logger.ErrorAsync($"Fatture in Cloud cancellation PUSH failed. Order number: {order.CustomOrderNumber}", exception);
            }
        }

        protected virtual async Task<bool> TryMarkOrderPaidAsync(FicOrderSync record, FattureInCloudSettings settings)
        {
            if (!settings.MarkOrdersPaid || record.MarkedPaidOnUtc.HasValue)
                return false;

            var order = await _orderService.GetOrderByIdAsync(record.OrderId);
            if (order == null || order.Deleted)
                return false;
            if (order.PaymentStatus != PaymentStatus.Pending && order.PaymentStatus != PaymentStatus.Authorized)
                return false;
            if (!_orderProcessingService.CanMarkOrderAsPaid(order))
                return false;

            await _orderProcessingService.MarkOrderAsPaidAsync(order);
            record.MarkedPaidOnUtc = DateTime.UtcNow;
            await _ficOrderSyncService.UpdateAsync(record);
            var paidOn = record.PaidOnUtc.HasValue ? $" ({record.PaidOnUtc:O})." : ".";
            await _ficLogService.LogAsync(settings, record.StoreId, FicLogType.OrderPayment, FicLogLevel.Information,
                $"Order #{order.CustomOrderNumber} marked as paid from FIC document {GetDocumentNumber(record)}" + paidOn,
                orderId: order.Id);
            await AddOrderNoteAsync(order.Id, $"Fatture in Cloud: order marked as paid from document {GetDocumentNumber(record)}.");
            return true;
        }

        protected virtual async Task<int> RetryMarkOrdersPaidAsync(int storeId, FattureInCloudSettings settings)
        {
            if (!settings.MarkOrdersPaid)
                return 0;

            var markedPaid = 0;
            var createdFromUtc = DateTime.UtcNow.AddDays(-7);
            foreach (var record in await _ficOrderSyncService.GetPaidNotMarkedAsync(storeId, createdFromUtc, 20))
            {
                if (await TryMarkOrderPaidAsync(record, settings))
                    markedPaid++;
            }

            return markedPaid;
        }

        protected virtual async Task<(bool Changed, bool MarkedPaid)> ApplyDocumentStatusAsync(FicOrderSync record, FicIssuedDocument document, FattureInCloudSettings settings, FicConnection connection)
        {
            if (document == null)
                return (false, false);

            var before = (record.DocumentNumber, record.Numeration, record.DocumentTotal, record.PaymentStatusId, record.EInvoiceStatusId, record.EInvoiceStatus, record.DocumentDate, record.ClientId);
            var oldPaymentStatus = record.PaymentStatus;
            ApplyDocument(record, document);

            if (document.PaymentsList != null)
                record.PaymentStatus = ToPaymentStatus(document.PaymentsList);
            if (record.PaymentStatus == FicPaymentStatus.Paid && oldPaymentStatus != FicPaymentStatus.Paid)
                record.PaidOnUtc = GetPaidDate(document.PaymentsList) ?? DateTime.UtcNow;

            var requestChanged = false;
            if (document.EInvoice == true)
                requestChanged = await ApplyEInvoiceStatusAsync(record, document.EiStatus, settings, connection);
            else if (document.EInvoice == false && record.EInvoiceState != FicEInvoiceStatus.NotCreated)
            {
                record.EInvoiceState = FicEInvoiceStatus.NotCreated;
                requestChanged = true;
            }

            var changed = requestChanged || !before.Equals((record.DocumentNumber, record.Numeration, record.DocumentTotal, record.PaymentStatusId, record.EInvoiceStatusId, record.EInvoiceStatus, record.DocumentDate, record.ClientId));
            if (changed)
                await _ficOrderSyncService.UpdateAsync(record);

            if (record.PaymentStatus == FicPaymentStatus.Reversed && oldPaymentStatus != FicPaymentStatus.Reversed)
                await _ficLogService.LogAsync(settings, record.StoreId, FicLogType.OrderPayment, FicLogLevel.Warning,
                    $"FIC document {GetDocumentNumber(record)} for order #{record.OrderId} was reversed.", orderId: record.OrderId);

            var markedPaid = record.PaymentStatus == FicPaymentStatus.Paid && await TryMarkOrderPaidAsync(record, settings);
            return (changed, markedPaid);
        }

        protected virtual async Task<bool> ApplyRefundStatusAsync(FicRefundSync refund, FicIssuedDocument creditNote, FattureInCloudSettings settings, FicConnection connection)
        {
            if (creditNote == null)
                return false;

            var before = (refund.CreditNoteNumber, refund.Numeration, refund.EInvoiceStatusId, refund.EInvoiceStatus);
            ApplyCreditNote(refund, creditNote);

            var requestChanged = false;
            if (creditNote.EInvoice == true)
                requestChanged = await ApplyEInvoiceStatusAsync(refund, creditNote.EiStatus, settings, connection);
            else if (creditNote.EInvoice == false && refund.EInvoiceState != FicEInvoiceStatus.NotCreated)
            {
                refund.EInvoiceState = FicEInvoiceStatus.NotCreated;
                requestChanged = true;
            }

            var changed = requestChanged || !before.Equals((refund.CreditNoteNumber, refund.Numeration, refund.EInvoiceStatusId, refund.EInvoiceStatus));
            if (changed)
                await _ficOrderSyncService.UpdateRefundAsync(refund);

            return changed;
        }
        #endregion
    }
}
