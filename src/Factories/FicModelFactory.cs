/*
 * Turns stored order and refund sync records into admin view models. Each enum state is replaced
 * by its localized text, UTC timestamps are converted to the current user's time, and document
 * numbers are joined with their numeration. Flags such as HasPdf, CanSend and CanSendEInvoice are
 * derived from whether a document or credit note exists, from the record's states and from the
 * caller's canSend permission. Both builders share the two private helpers.
 */
using Nop.Services.Helpers;
using Nop.Services.Localization;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Models;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.FattureInCloud.Factories
{
    /// <summary>
    /// Prepares the order and refund sync models.
    /// </summary>
    public class FicModelFactory
    {
        #region Fields
        private readonly IDateTimeHelper _dateTimeHelper;
        private readonly ILocalizationService _localizationService;
        #endregion

        #region Ctor
        public FicModelFactory(
            IDateTimeHelper dateTimeHelper,
            ILocalizationService localizationService)
        {
            _dateTimeHelper = dateTimeHelper;
            _localizationService = localizationService;
        }
        #endregion

        #region Methods
        /// <summary>
        /// The order may be null, in which case CustomOrderNumber falls back to the record's
        /// OrderId as text. Fields tied to a document (type, total, link, PDF and e-invoice
        /// sending) stay null or false while DocumentId is zero or less.
        /// </summary>
        public virtual async Task<FicOrderSyncModel> PrepareSyncModelAsync(
            FicOrderSync record,
            Order order,
            string storeName,
            IList<FicRefundSync> refunds)
        {
            var documentId = record.DocumentId;
            var hasDocument = documentId > 0;
            // The total uses N2 in the current culture, for example 1234.5 with EUR gives
            // "1,234.50 EUR" under an English culture. Trim drops the trailing space when
            // CurrencyCode is empty. The date uses the invariant yyyy-MM-dd format. UpdatedOn can
            // take .Value because the non-nullable UpdatedOnUtc always converts to a value.
            var model = new FicOrderSyncModel
            {
                Id = record.Id,
                OrderId = record.OrderId,
                CustomOrderNumber = order?.CustomOrderNumber ?? record.OrderId.ToString(),
                StoreName = storeName,
                StatusId = record.StatusId,
                Status = await _localizationService.GetLocalizedEnumAsync(record.Status),
                DocumentTypeId = record.DocumentTypeId,
                DocumentType = hasDocument ? await _localizationService.GetLocalizedEnumAsync(record.DocumentType) : null,
                PaymentStatusId = record.PaymentStatusId,
                PaymentStatus = await _localizationService.GetLocalizedEnumAsync(record.PaymentStatus),
                DocumentStatusId = record.DocumentStatusId,
                DocumentStatus = await _localizationService.GetLocalizedEnumAsync(record.DocumentStatus),
                EInvoiceStatusId = record.EInvoiceStatusId,
                EInvoiceStatus = await _localizationService.GetLocalizedEnumAsync(record.EInvoiceState),
                EInvoiceRawStatus = record.EInvoiceStatus,
                EInvoiceError = record.EInvoiceError,
                EInvoiceSentOn = await GetUserDateTimeAsync(record.EInvoiceSentOnUtc),
                DocumentId = documentId,
                DocumentNumber = CombineDocumentNumber(record.DocumentNumber, record.Numeration),
                DocumentDate = record.DocumentDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                DocumentTotal = hasDocument ? $"{record.DocumentTotal:N2} {record.CurrencyCode}".Trim() : null,
                VatSummary = record.VatSummary,
                LastSource = await _localizationService.GetLocalizedEnumAsync(record.LastSource),
                Attempts = record.Attempts,
                LastError = record.LastError,
                NextAttemptOn = await GetUserDateTimeAsync(record.NextAttemptOnUtc),
                UploadedOn = await GetUserDateTimeAsync(record.UploadedOnUtc),
                PaidOn = await GetUserDateTimeAsync(record.PaidOnUtc),
                MarkedPaidOn = await GetUserDateTimeAsync(record.MarkedPaidOnUtc),
                DocumentSentOn = await GetUserDateTimeAsync(record.DocumentSentOnUtc),
                UpdatedOn = (await GetUserDateTimeAsync(record.UpdatedOnUtc)).Value,
                OpenFattureInCloudUrl = hasDocument ? "https://secure.fattureincloud.it" : null,
                HasPdf = hasDocument,
                CanSendEInvoice = hasDocument && CanSendEInvoice(record.EInvoiceState, record.EInvoiceError)
            };

            // A null or empty refund list leaves RefundsSummary unset.
            if (refunds?.Any() == true)
            {
                // Groups refunds by status in order of first appearance and joins each count with
                // the localized status name. For example, two Created refunds followed by one
                // Pending refund give "2: <Created text> | 1: <Pending text>".
                model.RefundsSummary = string.Join(" | ", await refunds
                    .GroupBy(refund => refund.Status)
                    .SelectAwait(async group => $"{group.Count()}: {await _localizationService.GetLocalizedEnumAsync(group.Key)}")
                    .ToListAsync());
            }

            return model;
        }

        /// <summary>
        /// canSend is a caller-supplied gate applied to both send flags. CanSend is true only
        /// outside the Created and Pending states. CanSendEInvoice needs a credit note, the Created
        /// state and an e-invoice state that allows sending.
        /// </summary>
        public virtual async Task<FicRefundModel> PrepareRefundModelAsync(FicRefundSync refund, bool canSend)
        {
            var hasCreditNote = refund.CreditNoteId > 0;
            // Amount is formatted with N2 in the current culture. An EInvoiceStatusId of zero
            // leaves EInvoiceStatus null instead of localizing the zero value.
            var model = new FicRefundModel
            {
                Id = refund.Id,
                RefundType = await _localizationService.GetLocalizedEnumAsync(refund.RefundType),
                StatusId = refund.StatusId,
                Status = await _localizationService.GetLocalizedEnumAsync(refund.Status),
                Amount = refund.Amount.ToString("N2"),
                CreditNoteId = refund.CreditNoteId,
                CreditNoteNumber = CombineDocumentNumber(refund.CreditNoteNumber, refund.Numeration),
                EInvoiceStatusId = refund.EInvoiceStatusId,
                EInvoiceStatus = refund.EInvoiceStatusId == 0
                    ? null
                    : await _localizationService.GetLocalizedEnumAsync(refund.EInvoiceState),
                EInvoiceError = refund.EInvoiceError,
                HasPdf = hasCreditNote,
                Attempts = refund.Attempts,
                LastError = refund.LastError,
                NextAttemptOn = await GetUserDateTimeAsync(refund.NextAttemptOnUtc),
                CreatedOn = (await GetUserDateTimeAsync(refund.CreatedOnUtc)).Value,
                CompletedOn = await GetUserDateTimeAsync(refund.CompletedOnUtc),
                CanSend = canSend && refund.Status != FicRefundStatus.Created && refund.Status != FicRefundStatus.Pending,
                CanSendEInvoice = canSend && hasCreditNote && refund.Status == FicRefundStatus.Created && CanSendEInvoice(refund.EInvoiceState, refund.EInvoiceError)
            };

            return model;
        }

        /// <summary>
        /// Returns null for a null input. Otherwise it converts the UTC value to the current user's
        /// time zone through IDateTimeHelper.
        /// </summary>
        private async Task<DateTime?> GetUserDateTimeAsync(DateTime? utcDate)
        {
            return utcDate == null
                ? null
                : await _dateTimeHelper.ConvertToUserTimeAsync(utcDate.Value, DateTimeKind.Utc);
        }

        /// <summary>
        /// A blank number gives null even when numeration is set. A null numeration concatenates as
        /// empty, so "12" with null gives "12".
        /// </summary>
        private static string CombineDocumentNumber(string documentNumber, string numeration)
        {
            return string.IsNullOrWhiteSpace(documentNumber)
                ? null
                : documentNumber + numeration;
        }

        /// <summary>
        /// True only for the Failed, Abandoned, Rejected and NotSent states. Every other state
        /// hides the send action.
        /// </summary>
        private static bool CanSendEInvoice(FicEInvoiceStatus status, string error)
        {
            return status == FicEInvoiceStatus.Failed ||
                status == FicEInvoiceStatus.Abandoned ||
                status == FicEInvoiceStatus.Rejected ||
                status == FicEInvoiceStatus.NotSent;
        }
        #endregion
    }
}
