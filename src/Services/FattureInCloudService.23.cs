using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Microsoft.Extensions.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Services.Tax;
using System.Security.Cryptography;
using System.Text.Json;

#pragma warning disable CS0419, CS1573, CS1587

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Implements the FIC document generation workflow.
/// </summary>
public partial class FattureInCloudService : IFattureInCloudService
{
    /// <summary>
    /// Tries to send the FIC document for an order that has already been uploaded to FIC.
    /// </summary>
    public async Task<(FicOrderSync Sync, string Error)> TrySendOrderAsync(int orderId)
    {
        var sync = await _repository.GetByOrderIdAsync(orderId);
        if (sync == null || sync.Status != FicSyncStatus.Uploaded || sync.DocumentId <= 0)
            return (sync, "FIC sync is not ready yet: the order has not been uploaded to FIC. Please Prepare & upload this order to FIC first.");

        var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(sync.StoreId);
        if (!await IsEnabledAndConfiguredAsync(settings, sync.StoreId))
            return (sync, "FIC plugin is disabled or not configured for this store.");

        var licenseState = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseState))
            return (sync, licenseState);

        var storeLock = GetStoreLock(sync.StoreId);
        if (!await storeLock.WaitAsync(FattureInCloudDefaults.ManualRunWait))
            return (sync, "A FIC sync is already running in this store. Please try again shortly.");

        try
        {
            //re-read the sync row under the lock (the in-memory object may be stale)
            sync = await _repository.GetByOrderIdAsync(orderId);
            if (sync == null || sync.Status != FicSyncStatus.Uploaded || sync.DocumentId <= 0)
                return (sync, "FIC sync is not ready yet: the order has not been uploaded to FIC. Please Prepare & upload this order to FIC first.");

            var connection = await GetConnectionAsync(settings, sync.StoreId);
            var (ok, _, error) = await SendDocumentAsync(sync, null, settings, connection, createEInvoice: true);
            return (sync, !ok || !string.IsNullOrEmpty(error) ? error ?? "Unable to send the FIC document." : null);
        }
        finally
        {
            storeLock.Release();
        }
    }

    /// <summary>
    /// Attempts to send the FIC electronic invoice when the issued document is eligible and configured.
    /// </summary>
    private async Task<EInvoiceAttempt> TrySendEInvoiceAsync(FicConnection connection, int documentId, FattureInCloudSettings settings)
    {
        var attempt = new EInvoiceAttempt();

        var documentResponse = await _api.GetDocumentAsync(connection, documentId);
        if (!documentResponse.IsSuccess || documentResponse.Data?.Data == null)
        {
            attempt.Error = $"Unable to read electronic invoice state: {documentResponse.Error}";
            attempt.Details = documentResponse.FormatDetails();
            attempt.StopRun = documentResponse.IsConnectionProblem;
            attempt.RetryAtUtc = documentResponse.RetryAtUtc;
            return attempt;
        }

        var document = documentResponse.Data.Data;
        if (document.EInvoice != true)
        {
            attempt.NotEInvoice = true;
            return attempt;
        }

        attempt.RawStatus = document.EiStatus;

        var eiState = (document.EiStatus ?? string.Empty).Trim().ToLowerInvariant();
        var alreadySent = ToEInvoiceStatus(document.EiStatus) != FicEInvoiceStatus.NotSent
            && eiState != "in creazione"
            && eiState != "da inviare";

        if (alreadySent)
        {
            attempt.AlreadySent = true;
            return attempt;
        }

        if (settings.VerifyEInvoiceXml)
        {
            var verifyResponse = await _api.VerifyEInvoiceXmlAsync(connection, documentId);
            if (!verifyResponse.IsSuccess || verifyResponse.Data?.Data?.Success == false)
            {
                attempt.Error = $"Electronic invoice XML verification failed: {verifyResponse.Error ?? "XML generation verification failed."}" +
                    (string.IsNullOrWhiteSpace(verifyResponse.ValidationFields)
                        ? string.Empty
                        : $" Validation fields: {verifyResponse.ValidationFields}");
                attempt.Details = verifyResponse.FormatDetails();
                attempt.StopRun = verifyResponse.IsConnectionProblem;
                attempt.RetryAtUtc = verifyResponse.RetryAtUtc;
                return attempt;
            }
        }

        var sendResponse = await _api.SendEInvoiceAsync(connection, documentId, settings.EInvoiceDryRun);
        attempt.Details = sendResponse.FormatDetails();

        if (!sendResponse.IsSuccess)
        {
            attempt.Error = $"Unable to send electronic invoice: {sendResponse.Error}{(sendResponse.IsUncertain ? " Please check FIC before retrying." : string.Empty)}";
            attempt.StopRun = sendResponse.IsConnectionProblem;
            attempt.RetryAtUtc = sendResponse.RetryAtUtc;
            return attempt;
        }

        attempt.Sent = true;
        attempt.DryRun = settings.EInvoiceDryRun;
        return attempt;
    }
}
