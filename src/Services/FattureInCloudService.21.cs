using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Infrastructure;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

public partial class FattureInCloudService : IFattureInCloudService
{
    private async Task<(bool? Result, bool StopProcessing)> TrySyncRefundAsync(
        FicRefundSync refund, FicOrderSync record, Order order, IList<FicRefundSync> orderRefunds,
        FicConnection connection, FattureInCloudSettings settings)
    {
        var response = await _client.GetDocumentAsync(connection, record.DocumentId);
        var original = response.Data?.Data;

        if (!response.IsSuccess || original == null)
        {
            if (response.IsConnectionProblem)
            {
                await PostponeRefundAsync(refund, settings, response.Error, response.RetryAtUtc);
                return (null, true);
            }

            if (response.IsNotFound)
            {
                await SkipRefundAsync(refund, order, settings,
                    $"{R("CreditNote.Failed.DocumentLoadPrefix")}{GetDocumentNumber(record)}{R("CreditNote.Skipped.SavedDocumentMissingEnd")}");
                return (null, false);
            }

            await FailRefundAsync(refund, order, settings,
                $"{R("CreditNote.Failed.DocumentLoadPrefix")}{GetDocumentNumber(record)}{R("CreditNote.Failed.DocumentLoadSuffix")}{response.Error}",
                response.FormatDetails(), transient: true);
            return (false, false);
        }

        ApplyDocument(record, original);
        await _db.UpdateAsync(record);

        decimal? voidGross = null;
        if (refund.RefundType == FicRefundType.Void)
        {
            var alreadyRefunded = orderRefunds
                .Where(item => item.CompanySyncStatus(_dataProvider.DataProvider, connection.CompanyId) == FicSyncStatus.Synced)
                .Sum(item => item.Amount);

            if (alreadyRefunded > 0)
            {
                var grossRemaining = Math.Round((original.AmountGross ?? record.DocumentTotal) - alreadyRefunded, 2, MidpointRounding.AwayFromZero);

                if (grossRemaining <= 0)
                {
                    await SkipRefundAsync(refund, order, settings,
                        $"{R("CreditNote.Failed.DocumentLoadPrefix")}{GetDocumentNumber(record)}{R("CreditNote.Skipped.FullyRefundedSuffix")}");
                    return (null, false);
                }

                voidGross = grossRemaining;
                refund.Amount = grossRemaining;
            }
        }

        var (vatTypes, vatLoadError, vatLoadDetails, vatLoadTransient, vatLoadRetryAt) = await LoadVatTypesAsync(settings, connection);

        if (vatLoadTransient)
        {
            await PostponeRefundAsync(refund, settings, vatLoadError, vatLoadRetryAt);
            return (null, true);
        }

        if (!string.IsNullOrEmpty(vatLoadError))
        {
            await FailRefundAsync(refund, order, settings, vatLoadError, vatLoadDetails, transient: true);
            return (false, false);
        }

        var sequenceIndex = orderRefunds
            .Select(item => item.Id)
            .ToList()
            .IndexOf(refund.Id) + 1;

        var (payload, effectiveGross) = _invoiceBuilder.BuildCreditNote(
            order, settings, original, refund, Math.Max(1, sequenceIndex), voidGross, vatTypes);

        if (payload.Entity == null)
        {
            await FailRefundAsync(refund, order, settings, R("CreditNote.Failed.CounterpartyUnavailable"));
            return (false, false);
        }

        var auditDetails = new List<string>();
        FicIssuedDocument? existingCreditNote = null;

        // Tentativo corrente senza riscontro: prima della POST si cerca una nota già emessa con
        // il marcatore della voce, così un crash o un timeout del tentativo precedente non può
        // produrre una seconda nota di credito.
        if (refund.UncertainSinceUtc.HasValue && !string.IsNullOrWhiteSpace(refund.UncertainMarker))
        {
            var lookup = await FindDocumentByMarkerAsync(R("CreditNote.RefundApp.Prefix"),
                refund.UncertainSinceUtc.Value, refund.UncertainMarker, FicHttpClient.GetItalianToday(), connection, leak => RewindEInvoiceDraftAsync(refund.CreditNoteId, leak));

            if (lookup.StopRun)
            {
                await PostponeRefundAsync(refund, settings, lookup.Error, lookup.RetryAtUtc);
                return (null, true);
            }

            if (!string.IsNullOrEmpty(lookup.Error))
            {
                await FailRefundAsync(refund, order, settings,
                    $"{R("CreditNote.Failed.MarkerCheckPrefix")}{lookup.Error}", lookup.Details, transient: true);
                return (false, false);
            }

            existingCreditNote = lookup.Match;
        }

        if (existingCreditNote == null)
        {
            var marker = Guid.NewGuid().ToString("N");
            refund.UncertainSinceUtc = DateTime.UtcNow;
            refund.UncertainMarker = marker;
            payload.Subject = FicInvoiceBuilder.GetRefundSubject(order, refund, marker);
            await _db.UpdateRefundAsync(refund);

            var createResponse = await _client.CreateDocumentAsync(connection, payload);
            auditDetails.Add(createResponse.FormatDetails());

            if (!createResponse.IsSuccess || createResponse.Data?.Data?.Id is not > 0)
            {
                var uncertain = createResponse.IsUncertain || createResponse.IsSuccess;
                if (!uncertain)
                {
                    refund.UncertainSinceUtc = null;
                    refund.UncertainMarker = null;
                }

                if (createResponse.IsConnectionProblem)
                {
                    await PostponeRefundAsync(refund, settings, createResponse.Error, createResponse.RetryAtUtc);
                    return (null, true);
                }

                var prefix = createResponse.IsSuccess ? R("CreditNote.Failed.CreateResponseInvalid") : (createResponse.Error ?? R("CreditNote.Failed.Generic"));
                var suffix = uncertain ? R("CreditNote.Failed.UncertainSuffix") : string.Empty;

                await FailRefundAsync(refund, order, settings, $"{prefix}{suffix}",
                    string.Join($"{Environment.NewLine}{Environment.NewLine}", auditDetails), transient: true);
                return (false, false);
            }

            existingCreditNote = createResponse.Data.Data;
        }

        refund.CreditNoteId = existingCreditNote.Id ?? 0;
        refund.CompanyId = connection.CompanyId;
        ApplyCreditNote(refund, existingCreditNote);

        var sdiAccepted = existingCreditNote.EInvoice ?? payload.EInvoice ?? false;
        refund.EInvoiceStatus = CommonHelper.EnsureMaximumLength(existingCreditNote.EiStatus, 50);
        refund.EInvoiceState = sdiAccepted ? ToEInvoiceStatus(existingCreditNote.EiStatus) : FicEInvoiceStatus.Failed;
        refund.EInvoiceAttempts = 0;
        refund.EInvoiceError = null;
        await _db.UpdateRefundAsync(refund);

        if (refund.RefundType == FicRefundType.Void)
        {
            record.Status = FicSyncStatus.Voided;
            await _db.UpdateAsync(record);
        }

        await CompleteRefundAsync(refund, order, settings,
            $"{DescribeRefund(refund, order)}{R("CreditNote.Completed.SuccessAmount")}{GetCreditNoteNumber(refund)}{R("CreditNote.Completed.SuccessSuffix")}{effectiveGross:N2}{R("CreditNote.Completed.SuccessOriginal")}{GetDocumentNumber(record)}{R("CreditNote.Completed.SuccessVoidSuffix")}",
            string.Join($"{Environment.NewLine}{Environment.NewLine}", auditDetails));

        return (true, false);
    }
}
