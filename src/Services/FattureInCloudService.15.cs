using System.Security.Cryptography;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Fatture in Cloud integration service
/// </summary>
public partial class FattureInCloudService : IFattureInCloudService
{
    #region Methods

    /// <inheritdoc />
    public virtual async Task<FicUploadResult> UploadOrderAsync(FicOrderSync record,
        FattureInCloudSettings settings, UploadSource source, Order order = null, Store store = null,
        FicConnection connection = null)
    {
        if (record.Status is FicSyncStatus.Uploaded or FicSyncStatus.Voided && record.DocumentId > 0)
            return GetExistingResult(record);

        order ??= await _orderService.GetOrderByIdAsync(record.OrderId);

        //the document is already known: mark the record as uploaded
        if (order is not null && record.DocumentId > 0)
        {
            record.Status = FicSyncStatus.Uploaded;
            record.LastError = null;
            record.NextAttemptOnUtc = null;
            await _ficOrderSyncService.UpdateAsync(record);
            return GetExistingResult(record);
        }

        string blocker = GetExportBlocker(order, settings, source);
        if (blocker is not null && (order is null || record.UncertainSinceUtc is null))
            return await SkipRecordAsync(record, order, settings, blocker);

        store ??= await _storeService.GetStoreByIdAsync(order.StoreId);
        if (store is null)
            return await FailUploadAsync(record, order, settings,
                $"Store not found for order {order.CustomOrderNumber} (storeId {order.StoreId})");

        //skip stores where the integration is disabled or not configured
        if (!await IsEnabledAndConfiguredAsync(settings, order.StoreId))
            return await SkipRecordAsync(record, order, settings, "FattureInCloud disabled or not configured for this store");

        connection ??= await GetConnectionAsync(settings, order.StoreId);

        //load vat types (may postpone on connection problems)
        record.LastSource = source;
        var (vatTypes, vatError, vatCause, postpone, retryAt) = await LoadVatTypesAsync(settings, connection);
        if (postpone)
            return await PostponeAsync(record, order, settings, vatError, retryAt);
        if (!string.IsNullOrEmpty(vatError))
            return await FailUploadAsync(record, order, settings, vatError, vatCause, FicLogType.Tax, true);

        //build the document
        var invoice = await _invoiceBuilder.BuildAsync(order, settings, store, vatTypes);

        if (blocker is not null)
            return await SkipUncertainRecordAsync(record, order, settings, connection, invoice, blocker);

        if (!string.IsNullOrEmpty(invoice.Error))
            return await FailUploadAsync(record, order, settings, invoice.Error, null, invoice.FailedStep,
                invoice.Retryable, invoice.Sku);

        //client handling
        ClientOutcome clientOutcome = null;
        if (settings.ClientMode == ClientMode.PerCustomer)
        {
            clientOutcome = await ResolveClientAsync(order, settings, connection, invoice);
            if (clientOutcome.StopRun)
                return await PostponeAsync(record, order, settings, clientOutcome.Error, clientOutcome.RetryAtUtc);

            if (clientOutcome.ClientId <= 0)
                return await FailUploadAsync(record, order, settings, $"Client resolution failed: {clientOutcome.Error}",
                    clientOutcome.Details, FicLogType.Client, true);

            invoice.Document.Entity.Id = clientOutcome.ClientId;
        }

        //recover an upload whose response was lost in an earlier attempt
        if (record.UncertainSinceUtc is not null)
        {
            var recovery = await FindCreatedDocumentAsync(record, invoice, connection);
            if (recovery.StopRun)
                return await PostponeAsync(record, order, settings, recovery.Error, recovery.RetryAtUtc);

            if (!string.IsNullOrEmpty(recovery.Error))
                return await FailUploadAsync(record, order, settings,
                    $"Document already created for order {order.CustomOrderNumber}, but recovery failed: {recovery.Error}",
                    recovery.Details, FicLogType.OrderUpload, true);

            if (recovery.Match is not null)
                return await LinkUploadedAsync(record, order, settings, connection, recovery.Match, invoice,
                    null, true);
        }

        await ResolveProductsAsync(invoice, settings, connection, order);

        //verify totals (prices, taxes, shipping costs...)
        if (settings.VerifyTotals)
        {
            var totals = await _helper.GetTotalsAsync(connection, invoice.Document);

            if (totals.IsConnectionProblem)
                return await PostponeAsync(record, order, settings, totals.Error, totals.RetryAtUtc);

            if (!totals.IsSuccess)
                return await FailUploadAsync(record, order, settings, $"Verify totals failed: {totals.Error}",
                    totals.FormatDetails(), FicLogType.OrderUpload, true);

            string mismatch;
            decimal amountDueDelta;
            (mismatch, amountDueDelta) = _invoiceBuilder.ApplyTotals(invoice, totals.Data?.Data);

            if (!string.IsNullOrEmpty(mismatch))
                return await FailUploadAsync(record, order, settings, mismatch, totals.FormatDetails(), FicLogType.Tax);

            //shift the payment to absorb the difference between the real total and the documented one
            if (totals.Data?.Data?.AmountDue is > 0 and var realAmountDue && invoice.Document.PaymentsList?.Count == 1)
                invoice.Document.PaymentsList[0].Amount = realAmountDue + amountDueDelta;
        }

        //record the attempt before the call: if the response gets lost, the document is recoverable
        string uncertainMarker = Guid.NewGuid().ToString("N");
        record.UncertainSinceUtc = DateTime.UtcNow;
        record.UncertainMarker = uncertainMarker;
        record.DocumentType = settings.DocumentType;
        invoice.Document.Subject = FicInvoiceBuilder.GetOrderSubject(order, uncertainMarker);
        await _ficOrderSyncService.UpdateAsync(record);

        //create document
        var createResult = await _helper.CreateDocumentAsync(connection, invoice.Document);

        if (createResult.IsSuccess && createResult.Data?.Data?.Id > 0)
            return await LinkUploadedAsync(record, order, settings, connection, createResult.Data.Data, invoice,
                createResult, false);

        //a document may exist: keep the record uncertain so it gets recovered and never double-created
        bool maybeCreated = createResult.IsUncertain || createResult.IsSuccess;

        if (!maybeCreated)
        {
            record.UncertainSinceUtc = null;
            record.UncertainMarker = null;
        }

        if (createResult.IsConnectionProblem)
            return await PostponeAsync(record, order, settings, createResult.Error, createResult.RetryAtUtc);

        if (!string.IsNullOrEmpty(clientOutcome?.CacheKey))
            await _cacheManager.RemoveAsync(FicCacheKeys.ClientIdCacheKey, connection.CompanyId, clientOutcome.CacheKey);

        string errorMessage = (createResult.IsSuccess
            ? "Unable to read the created document id"
            : createResult.Error ?? "Invalid response") + (maybeCreated ? " (document may already exist)" : "");

        return await FailUploadAsync(record, order, settings, errorMessage, createResult.FormatDetails(),
            FicLogType.OrderUpload, true);
    }

    #endregion
}
