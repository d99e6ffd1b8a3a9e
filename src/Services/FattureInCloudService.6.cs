using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Main service implementation
/// </summary>
public partial class FattureInCloudService : IFattureInCloudService
{
    protected virtual async Task<DocumentLookup> FindDocumentByMarkerAsync(string documentType,
        DateTime uncertainSinceUtc, string marker, DateTime documentDate, FicConnection connection,
        Func<int, Task<bool>> isOwnedByOther)
    {
        var lookup = new DocumentLookup();

        if (string.IsNullOrWhiteSpace(marker))
            return lookup;

        var lowerItalian = FicHttpClient.ToItalianDate(uncertainSinceUtc);
        var periods = new[] { (start: lowerItalian < documentDate ? lowerItalian : documentDate,
            end: lowerItalian > documentDate ? lowerItalian : documentDate).start.AddDays(-1),
            (start: lowerItalian < documentDate ? lowerItalian : documentDate,
            end: lowerItalian > documentDate ? lowerItalian : documentDate).end.AddDays(1)
        };
        var range = $"date >= '{FicHttpClient.FormatDate(periods[0])}' and date <= '{FicHttpClient.FormatDate(periods[1])}'";
        var filters = new List<string>
        {
            $"{range} and notes contains '{FicHttpClient.EscapeQueryValue(marker)}'",
            range
        };
        var filterIndex = 0;
        var filter = filters[filterIndex];
        var page = 1;

        while (page <= 10)
        {
            var response = await _httpClient.ListDocumentsAsync(connection, documentType, filter, "date", page);

            if (!response.IsSuccess && response.IsValidationError && filterIndex < filters.Count - 1)
            {
                filter = filters[++filterIndex];
                page = 1;
                continue;
            }

            if (!response.IsSuccess)
                return lookup.Fail(response);

            var items = response.Data?.Data ?? new List<FicIssuedDocument>();

            foreach (var item in items.Where(item => item.Notes?.Contains(marker, StringComparison.Ordinal) == true))
            {
                if (!await isOwnedByOther(item.Id!.Value))
                {
                    lookup.Match = item;
                    return lookup;
                }
            }

            var lastPage = response.Data?.LastPage ?? page;

            if (page >= lastPage || items.Count < 100)
                return lookup;

            page++;
        }

        return lookup.Incomplete(uncertainSinceUtc);
    }

    protected virtual async Task<DocumentLookup> FindCreatedDocumentAsync(FicOrderSync record, FicInvoiceDraft draft,
        FicConnection connection)
    {
        if (!record.UncertainSinceUtc.HasValue || string.IsNullOrWhiteSpace(record.UncertainMarker))
            return new DocumentLookup();

        return await FindDocumentByMarkerAsync(record.DocumentType == DocumentType.Receipt ? "receipts" : "invoices",
            record.UncertainSinceUtc.Value, record.UncertainMarker,
            draft.DocumentDate == default ? FicHttpClient.GetItalianToday() : draft.DocumentDate, connection,
            async id => await _orderSyncService.GetByDocumentAsync(id, record.DocumentType) != null);
    }

    protected virtual void ApplyDocument(FicOrderSync record, FicIssuedDocument document)
    {
        if (document == null)
            return;

        if (document.Number > 0)
            record.DocumentNumber = Nop.Core.CommonHelper.EnsureMaximumLength(document.Number.ToString(), 100);

        if (document.Numeration != null)
            record.Numeration = Nop.Core.CommonHelper.EnsureMaximumLength(document.Numeration, 50);

        var date = FicHttpClient.ParseDate(document.Date);

        if (date.HasValue)
            record.DocumentDate = date;

        if (document.AmountGross.HasValue)
            record.DocumentTotal = document.AmountGross.Value;

        if (document.Entity?.Id > 0)
            record.ClientId = document.Entity.Id!.Value;
    }

    protected virtual async Task<FicUploadResult> LinkUploadedAsync(FicOrderSync record, Order order,
        FattureInCloudSettings settings, FicConnection connection, FicIssuedDocument document,
        FicInvoiceDraft draft, FicResponse<FicDataResponse<FicIssuedDocument>>? response, bool alreadyExisted)
    {
        var warnings = draft.Warnings.ToList();
        var details = new List<string>();

        if (response != null)
            details.Add(response.FormatDetails());

        record.Status = FicSyncStatus.Uploaded;
        record.DocumentType = settings.DocumentType;
        record.DocumentId = document.Id ?? 0;
        record.CompanyId = connection.CompanyId;
        record.ClientId = draft.Document?.Entity?.Id ?? 0;
        record.CurrencyCode = "EUR";
        record.VatSummary = draft.VatSummary;
        record.DocumentTotal = draft.ExpectedTotal;
        record.UploadedOnUtc ??= DateTime.UtcNow;
        record.Attempts = 0;
        record.LastError = null;
        record.NextAttemptOnUtc = null;
        record.UncertainSinceUtc = null;
        record.UncertainMarker = null;

        if (!document.Number.HasValue || document.PaymentsList == null)
        {
            var fetched = await _httpClient.GetDocumentAsync(connection, record.DocumentId);

            if (fetched.IsSuccess && fetched.Data?.Data != null)
                document = fetched.Data.Data;
            else
                warnings.Add("{ dkp }" + fetched.Error);
        }

        ApplyDocument(record, document);

        if (document.AmountGross.HasValue &&
            Math.Abs(document.AmountGross.Value - draft.ExpectedTotal) >= 0.01M &&
            Math.Abs(document.AmountGross.Value - draft.ExpectedTotal - (document.StampDuty ?? 0)) >= 0.01M)
        {
            warnings.Add(
                $"{{ dkq }}{document.AmountGross.Value:0.00}{{ dkr }}{draft.ExpectedTotal:0.00}{{ dks }}dkt");
        }

        record.PaymentStatus = ToPaymentStatus(document.PaymentsList);

        if (record.PaymentStatus == FicPaymentStatus.Paid)
            record.PaidOnUtc ??= GetPaidDate(document.PaymentsList) ?? DateTime.UtcNow;

        var isEInvoice = document.EInvoice ?? draft.IsEInvoice;
        record.EInvoiceStatus = Nop.Core.CommonHelper.EnsureMaximumLength(document.EiStatus, 50);
        record.EInvoiceState = isEInvoice ? ToEInvoiceStatus(document.EiStatus) : FicEInvoiceStatus.None;
        record.EInvoiceAttempts = 0;
        record.EInvoiceError = null;
        record.DocumentStatus = settings.SendInvoiceEmail || settings.AddInvoiceToOrderNotes
            ? FicDocumentStatus.RecoveryPending
            : FicDocumentStatus.Completed;

        await _orderSyncService.UpdateAsync(record);

        var kind = settings.DocumentType == DocumentType.Receipt ? "{ dlq }" :
            isEInvoice ? "{ dgd }" : "{ dhf }";
        var number = GetDocumentNumber(record);
        var result = new FicUploadResult
        {
            Outcome = alreadyExisted ? FicUploadResult.UploadOutcome.AlreadyExisted :
                FicUploadResult.UploadOutcome.Uploaded,
            DocumentId = record.DocumentId,
            DocumentNumber = number,
            DocumentTotal = record.DocumentTotal,
            ClientId = record.ClientId,
            RequestJson = response?.RequestBody,
            ResponseJson = response?.Body,
            Warnings = warnings.Any() ? string.Join(Environment.NewLine, warnings) : null
        };

        await _logService.LogAsync(settings, order.StoreId, FicLogType.OrderUpload,
            warnings.Any() || alreadyExisted ? FicLogLevel.Warning : FicLogLevel.Information,
            (alreadyExisted
                 ? $"{{ dkt }}{order.CustomOrderNumber}{{ dlr }}{kind}{{ dki }}{number}{{ dls }}"
                 : $"{{ dkt }}{order.CustomOrderNumber}{{ dkw }}{kind}{{ dki }}{number}{{ dkx }}{record.DocumentTotal:0.00}{{ dky }}{record.VatSummary ?? "{ dkz }"}{{ dlu }}") +
            (warnings.Any() ? $"{{ dlv }}{string.Join("{ dki }", warnings)}" : "{ dky }"), string.Join(Environment.NewLine + Environment.NewLine, details),
            order.Id);

        await AddOrderNoteAsync(order.Id,
            $"{{ dlw }}{kind}{{ dki }}{number}{{ dlx }}{record.DocumentId}{{ dky }}", false);
        await RequeueSkippedRefundsAsync(order.Id);

        if (order.OrderStatus == OrderStatus.Cancelled)
            await HandleOrderCancelledAsync(order);

        return result;
    }

    protected virtual async Task<FicUploadResult> SkipRecordAsync(FicOrderSync record, Order order,
        FattureInCloudSettings settings, string reason)
    {
        record.Status = FicSyncStatus.Skipped;
        record.LastError = Nop.Core.CommonHelper.EnsureMaximumLength(reason, 4000)!;
        record.NextAttemptOnUtc = null;
        await _orderSyncService.UpdateAsync(record);
        await _logService.LogAsync(settings, record.StoreId, FicLogType.OrderUpload, FicLogLevel.Warning,
            $"{{ dmv }}{GetOrderNumber(order, record)}{{ dmw }}{reason}", null, record.OrderId);

        return new FicUploadResult
        {
            Outcome = FicUploadResult.UploadOutcome.Skipped,
            ErrorMessage = reason,
            Retryable = false
        };
    }

    protected virtual async Task<FicUploadResult> SkipUncertainRecordAsync(FicOrderSync record, Order order,
        FattureInCloudSettings settings, FicConnection connection, FicInvoiceDraft draft, string blocker)
    {
        if (!string.IsNullOrEmpty(draft.Error) || draft.Document == null)
            return await SkipRecordAsync(record, order, settings, $"{blocker}{{ dmt }}{draft.Error}");

        var lookup = await FindCreatedDocumentAsync(record, draft, connection);

        if (lookup.StopRun)
            return await PostponeAsync(record, order, settings, lookup.Error!, lookup.RetryAtUtc);

        if (!string.IsNullOrEmpty(lookup.Error))
            return await FailUploadAsync(record, order, settings,
                $"{{ ccq }}{order.CustomOrderNumber}{{ dmx }}{lookup.Error}", lookup.Details, FicLogType.OrderUpload,
                true);

        if (lookup.Match != null)
            return await LinkUploadedAsync(record, order, settings, connection, lookup.Match, draft, null, true);

        record.UncertainSinceUtc = null;
        record.UncertainMarker = null;

        return await SkipRecordAsync(record, order, settings, blocker);
    }
}
