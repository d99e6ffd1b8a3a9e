using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Exceptions;
using MelveVo.Plugin.Misc.FattureInCloud.Extensions;
using MelveVo.Plugin.Misc.FattureInCloud.Infrastructure;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Tax;
using Nop.Core.Domain.Common;
using Nop.Services.Messages;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services
{
    /// <summary>
    /// Represents the Fatture in Cloud service.
    /// </summary>
    public partial class FattureInCloudService : IFattureInCloudService
    {
        #region Methods

        public async Task<(bool Queued, bool PostponedUntilDocumentAvailable, string Error)> TrySendDocumentAsync(Order order, FicOrderSync record, bool manual,
            FattureInCloudSettings settings, FicConnection connection)
        {
            order ??= await _orderService.GetOrderByIdAsync(record.OrderId);
            if (order == null || order.Deleted)
            {
                record.DocumentStatus = FicDocumentStatus.Skipped;
                await _ficOrderSyncService.UpdateAsync(record);
                return (false, false, string.Empty);
            }

            bool sendEmailForThisRun = manual || settings.SendInvoiceEmail;
            bool addPdfNoteForThisRun = settings.AddInvoiceToOrderNotes && record.OrderNoteId == 0;

            //nothing to do if both actions are disabled
            if (!sendEmailForThisRun && !addPdfNoteForThisRun)
            {
                record.DocumentStatus = FicDocumentStatus.None;
                await _ficOrderSyncService.UpdateAsync(record);

                return (false, false, null);
            }

            //get pdf
            var pdfPrefix = GetPdfPrefix(record);
            var documentNumber = GetDocumentNumber(record);
            var pdfFileName = GetPdfFileName(pdfPrefix, documentNumber, record.OrderId);
            var (binary, pdfLanguageId, pdfError, postponeDocumentRetrieval, postponeUntilUtc) =
                await GetDocumentPdfAsync(record.DocumentId, pdfFileName, connection);
            var errors = new List<string>();

            //failure
            if (binary == null)
            {
                //the PDF is not ready yet - postpone the next attempt
                if (postponeDocumentRetrieval)
                {
                    record.NextAttemptOnUtc = GetPostponeUntilUtc(postponeUntilUtc);

                    await _ficOrderSyncService.UpdateAsync(record);

                    return (false, true, pdfError);
                }

                await FailDocumentAsync(record, order, settings, $"{FattureInCloudDefaults.HttpResponseGetDocumentErrorField}: {pdfError}", null, true);

                return (false, false, pdfError);
            }

            //add PDF as order note
            if (addPdfNoteForThisRun)
            {
                var download = new Download
                {
                    DownloadGuid = Guid.NewGuid(),
                    UseDownloadUrl = false,
                    DownloadUrl = string.Empty,
                    DownloadBinary = binary,
                    ContentType = FattureInCloudDefaults.PdfContentType,
                    Filename = Path.GetFileNameWithoutExtension(pdfFileName),
                    Extension = FattureInCloudDefaults.PdfExtension,
                    IsNew = true
                };

                //insert download
                await _downloadService.InsertDownloadAsync(download);

                //add order note
                var language = await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId);
                var message = language?.LanguageCulture?.StartsWith(FattureInCloudDefaults.ItalianLanguageCode, StringComparison.InvariantCultureIgnoreCase) == false
                    ? FattureInCloudDefaults.OrderNoteMessageFormatEn
                    : FattureInCloudDefaults.ItalianLanguageCode;

                record.OrderNoteId = await AddOrderNoteAsync(order.Id,
                    FicDocumentTexts.Format(message,
                        FattureInCloudDefaults.Tokens.DocumentNumber.Replace("{", "").Replace("}", ""),
                        GetDocumentNumber(record)), true, download.Id);

                await _ficOrderSyncService.UpdateAsync(record);

                errors.Add(FattureInCloudDefaults.OrderNoteAddedMessage);
            }

            //send invoice email
            string errorSend = null!;
            bool isRetryableEmailFailure = false;
            if (sendEmailForThisRun)
            {
                (errorSend, isRetryableEmailFailure) = await QueueInvoiceEmailAsync(order, record, pdfLanguageId, pdfFileName);

                if (string.IsNullOrEmpty(errorSend))
                    errors.Add(FattureInCloudDefaults.EmailMessage);
            }

            //success
            if (errors.Any())
            {
                record.DocumentSentOnUtc = DateTime.UtcNow;

                await _ficLogService.LogAsync(settings, record.StoreId, FicLogType.GetOrderPdf, FicLogLevel.Info,
                    $"{string.Format(FattureInCloudDefaults.FormatLogSuccessMessage, GetDocumentNumber(record), order.CustomOrderNumber)} - " +
                    $"{string.Join(FattureInCloudDefaults.FormatMessageSeparator, errors)}",
                    orderId: order.Id);

                await AddOrderNoteAsync(order.Id,
                    $"{FicOrderSyncTexts.Format(FicOrderSyncTexts.RequestDocumentSuccess, FattureInCloudDefaults.Tokens.DocumentNumber, GetDocumentNumber(record))} - " +
                    $"{string.Join(FattureInCloudDefaults.FormatMessageSeparator, errors)}",
                    false);
            }

            //email could not be queued
            if (!string.IsNullOrEmpty(errorSend))
            {
                await FailDocumentAsync(record, order, settings,
                    $"{FattureInCloudDefaults.HttpResponseQueueErrorField}: {errorSend}", null, isRetryableEmailFailure);

                return (errors.Any(), false, errorSend);
            }

            //no errors - done
            record.DocumentStatus = FicDocumentStatus.Sent;
            record.Attempts = 0;
            record.NextAttemptOnUtc = null;
            await _ficOrderSyncService.UpdateAsync(record);

            return (errors.Any(), false, null);
        }

        #endregion
    }
}
