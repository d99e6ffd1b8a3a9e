using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

public partial class FattureInCloudService : IFattureInCloudService
{
    protected static List<FicCompany> FlattenCompanies(IEnumerable<FicCompany> companies)
    {
        var result = new List<FicCompany>();
        Add(companies);

        return result;

        void Add(IEnumerable<FicCompany> values)
        {
            foreach (var company in values ?? [])
            {
                result.Add(company);
                Add(company.SubCompanies);
            }
        }
    }

    public virtual async Task<(IList<FicVatType> VatTypes, string ConnectionError)> GetVatTypesAsync(FattureInCloudSettings settings, int storeId)
    {
        var (data, error) = await GetCachedAsync<List<FicVatType>>(settings, storeId, FicCacheKeys.VatTypesCacheKey, connection => _ficHttpClient.GetVatTypesAsync(connection), settings.CompanyId);

        return (data ?? [], error);
    }

    public virtual async Task<(IList<FicPaymentMethod> PaymentMethods, string ConnectionError)> GetPaymentMethodsAsync(FattureInCloudSettings settings, int storeId)
    {
        var (data, error) = await GetCachedAsync<List<FicPaymentMethod>>(settings, storeId, FicCacheKeys.PaymentMethodsCacheKey, connection => _ficHttpClient.GetPaymentMethodsAsync(connection), settings.CompanyId);

        return (data ?? [], error);
    }

    public virtual async Task<(IList<FicPaymentAccount> PaymentAccounts, string ConnectionError)> GetPaymentAccountsAsync(FattureInCloudSettings settings, int storeId)
    {
        var (data, error) = await GetCachedAsync<List<FicPaymentAccount>>(settings, storeId, FicCacheKeys.PaymentAccountsCacheKey, connection => _ficHttpClient.GetPaymentAccountsAsync(connection), settings.CompanyId);

        return (data ?? [], error);
    }

    public virtual Task<(FicPreCreateInfo PreCreateInfo, string ConnectionError)> GetPreCreateInfoAsync(FattureInCloudSettings settings, int storeId, string documentType)
    {
        return GetCachedAsync<FicPreCreateInfo>(settings, storeId, FicCacheKeys.PreCreateInfoCacheKey, connection => _ficHttpClient.GetPreCreateInfoAsync(connection, documentType), settings.CompanyId, documentType);
    }

    public virtual async Task ClearCacheAsync()
    {
        await _staticCacheManager.RemoveByPrefixAsync(FicCacheKeys.Prefix);
    }

    protected static string GetPdfFileName(string prefix, string number, int orderId)
    {
        var safeName = string.Concat($"{prefix} {(string.IsNullOrWhiteSpace(number) ? orderId.ToString() : number.Trim())}".Split(Path.GetInvalidFileNameChars()));

        return $"{safeName}.pdf";
    }

    protected static string GetPdfPrefix(FicOrderSync record)
    {
        return record.DocumentType == DocumentType.Receipt ? "Corrispettivo" : "Fattura";
    }

    protected virtual string GetPdfPath(int documentId, string fileName)
    {
        var directory = _nopFileProvider.MapPath("~/Plugins/FattureInCloud/DocumentPdf");
        if (!_nopFileProvider.DirectoryExists(directory))
            _nopFileProvider.CreateDirectory(directory);

        return _nopFileProvider.Combine(directory, $"{documentId}-{fileName}");
    }

    protected virtual async Task<(byte[] Content, string Path, string Error, bool IsConnectionProblem, DateTime? RetryAtUtc)> GetDocumentPdfAsync(int documentId, string fileName, FicConnection connection)
    {
        var path = GetPdfPath(documentId, fileName);
        if (_nopFileProvider.FileExists(path))
            return (await _nopFileProvider.ReadAllBytesAsync(path), path, null, false, null);

        var document = await _ficHttpClient.GetDocumentAsync(connection, documentId);
        if (!document.IsSuccess || document.Data?.Data == null)
            return (null, null, document.Error ?? "FIC ha restituito un PDF non valido.", document.IsConnectionProblem, document.RetryAtUtc);

        var (pdf, content, error) = await _ficHttpClient.DownloadAsync(document.Data.Data.Url, connection);
        if (!pdf.IsSuccess || content == null || content.Length == 0)
            return (null, null, pdf.Error ?? "FIC ha restituito un PDF vuoto.", false, null);

        await _nopFileProvider.WriteAllBytesAsync(path, content);

        return (content, path, null, false, null);
    }

    protected virtual async Task FailDocumentAsync(FicOrderSync record, Order order, FattureInCloudSettings settings, string error, string details, bool retryable = true)
    {
        if (string.IsNullOrWhiteSpace(error))
            error = "Errore sconosciuto di Fatture in Cloud.";

        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        var exhausted = RegisterFailedAttempt(record, settings, error, retryable);
        record.DocumentStatus = exhausted ? FicDocumentStatus.FailedPermanently : FicDocumentStatus.NotSent;
        await _ficOrderSyncService.UpdateAsync(record);
        await _ficLogService.LogAsync(settings, record.StoreId, FicLogType.DocumentFailed, FicLogLevel.Warning, $"Errore documento {GetDocumentNumber(record)} per ordine {GetOrderNumber(order, record)} (tentativo {record.Attempts}/{maxAttempts}): {error}", details, record.OrderId);
    }

    public virtual async Task<(byte[] PdfContent, string FileName, string Error)> GetInvoicePdfAsync(int orderId)
    {
        var record = await _ficOrderSyncService.GetByOrderIdAsync(orderId);
        if (record == null || record.DocumentId <= 0)
            return (null, null, "Documento non trovato.");

        var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(record.StoreId);

        var token = await _ficStateService.GetTokenAsync(record.StoreId);
        if (!token.HasToken)
            return (null, null, "Token di autenticazione non disponibile.");

        var fileName = GetPdfFileName(GetPdfPrefix(record), GetDocumentNumber(record), record.OrderId);

        var (pdf, _, error, _, _) = await GetDocumentPdfAsync(record.DocumentId, fileName, await GetConnectionAsync(settings, record.StoreId));

        return (pdf, fileName, error);
    }

    public virtual async Task<(byte[] PdfContent, string FileName, string Error)> GetCreditNotePdfAsync(int refundId)
    {
        var refund = await _ficOrderSyncService.GetRefundByIdAsync(refundId);
        if (refund == null || refund.CreditNoteId <= 0)
            return (null, null, "Nota di credito non trovata.");

        var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(refund.StoreId);

        var token = await _ficStateService.GetTokenAsync(refund.StoreId);
        if (!token.HasToken)
            return (null, null, "Token di autenticazione non disponibile.");

        var fileName = GetPdfFileName("Nota di credito", GetCreditNoteNumber(refund), refund.OrderId);

        var (pdf, _, error, _, _) = await GetDocumentPdfAsync(refund.CreditNoteId, fileName, await GetConnectionAsync(settings, refund.StoreId));

        return (pdf, fileName, error);
    }

    public static FicEInvoiceStatus ToEInvoiceStatus(string eiStatus)
    {
        return (eiStatus ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "" or "not_sent" => FicEInvoiceStatus.NotSent,
            "sent" or "mail_not_sent" or "attesa_risposta" => FicEInvoiceStatus.Pending,
            "delivered" or "accettata" or "accettata_autofattura" or "accettata_ricevuta" => FicEInvoiceStatus.Accepted,
            "rejected" or "rifiutata" or "rifiutata_nuovo_invio" or "mancata_consegna" => FicEInvoiceStatus.Rejected,
            _ => FicEInvoiceStatus.Pending
        };
    }

    protected virtual async Task<string> GetRejectionReasonAsync(FicConnection connection, int documentId)
    {
        var response = await _ficHttpClient.GetEInvoiceRejectionReasonAsync(connection, documentId);
        var data = response.Data?.Data;
        if (!response.IsSuccess || data == null || string.IsNullOrWhiteSpace(data.Reason))
            return null;

        return string.Join("; ", new[]
        {
            data.Code,
            data.Reason,
            string.IsNullOrWhiteSpace(data.Solution) ? null : $"soluzione: {data.Solution}",
            string.IsNullOrWhiteSpace(data.Date) ? null : $"data FIC: {data.Date} UTC (la data locale è nel Log)"
        }.Where(part => !string.IsNullOrWhiteSpace(part)));
    }
}
