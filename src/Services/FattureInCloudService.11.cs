using MelveVo.Plugin.Misc.FattureInCloud.Api;
using System.Collections.Concurrent;
using System.Globalization;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

public partial class FattureInCloudService : IFattureInCloudService
{
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> _connectionLocks = new();
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> _documentLocks = new();
    protected static readonly string[] StatusCheckTypes = { I("409A837C62EA3C7A"), I("B655C0A98BEE36D0"), I("57C868AC9FAFC7F7") };

    protected virtual async Task<string?> CheckDocumentStatusAsync(FicConnection connection, MelveVo.Plugin.Misc.FattureInCloud.Domain.FicRunResult runResult)
    {
        var connectionId = connection.CompanyId;
        var stateName = I("3B2DC48DC72E5F17") + connectionId.ToString(CultureInfo.InvariantCulture);
        var previousCheck = await m.GetValueAsync<string>(stateName) ?? string.Empty;
        var checkStart = FicHttpClient.ToItalianDateTime(DateTime.UtcNow);
        var state = previousCheck.Split('|');
        var startType = 0;
        var startPage = 1;
        DateTime from;
        if (state.Length == 3 && TryParse(state[0], out var previousCursor)
            && int.TryParse(state[1], out var previousType) && int.TryParse(state[2], out var previousPage)
            && previousType is >= 0 and < 3 && previousPage >= 1)
        {
            from = previousCursor;
            startType = previousType;
            startPage = previousPage;
        }
        else
        {
            from = TryParse(state[0], out var previousRun)
                ? previousRun.AddDays(-1)
                : checkStart.Date.AddDays(-30);
        }
        var settingsByStore = new Dictionary<int, FattureInCloudSettings>();
        var filter = I("98DE2537CCEDD3A3C8C26CAF675DF92D") + FicHttpClient.FormatDateTime(from) + I("E6EAE5F80273E25196AE5924F829A8E2");
        var dateOnly = false;
        var pagesLeft = 20;
        for (var typeIndex = startType; typeIndex < StatusCheckTypes.Length; typeIndex++)
        {
            var type = StatusCheckTypes[typeIndex];
            for (var page = typeIndex == startType ? startPage : 1; ; page++)
            {
                if (pagesLeft-- <= 0)
                {
                    await m.SetValueAsync(stateName, FicHttpClient.FormatDateTime(from) + I("2B03C24F47D01F0A") + typeIndex + I("2B03C24F47D01F0A") + Math.Max(1, page - 1));
                    return null;
                }
                var response = await e.ListDocumentsAsync(connection, type, filter, I("5DF38F931CDAC34230FC615A26A3A03A"), page);
                if (!response.IsSuccess && response.IsValidationError && !dateOnly)
                {
                    dateOnly = true;
                    filter = I("98DE2537CCEDD3A3C8C26CAF675DF92D") + FicHttpClient.FormatDate(from.Date) + I("E6EAE5F80273E25196AE5924F829A8E2");
                    response = await e.ListDocumentsAsync(connection, type, filter, I("5DF38F931CDAC34230FC615A26A3A03A"), page);
                }
                if (!response.IsSuccess && response.StatusCode == 403 && !response.IsRateLimited && !string.Equals(response.ErrorCode, I("3C1E7ADEF98AE151"), StringComparison.InvariantCultureIgnoreCase))
                {
                    await LogMessageAsync(I("8891F03B8F3900CCC603309C8917EAFF") + type + I("AC99902C7F67322F1058CE39EEACD3CC") + response.Error);
                    break;
                }
                if (!response.IsSuccess)
                {
                    if (response.IsConnectionProblem)
                        return response.Error;
                    await k.LogAsync(await LoadStoreSettingsAsync(connection.StoreId), connection.StoreId, MelveVo.Plugin.Misc.FattureInCloud.Domain.FicLogType.PaymentStatus, MelveVo.Plugin.Misc.FattureInCloud.Domain.FicLogLevel.Error, I("D34A81E33E1CF4D0A7ADB02AE366B22D") + response.Error, response.FormatDetails());
                    return null;
                }
                var documents = (response.Data?.Data ?? new List<FicIssuedDocument>()).Where(i => i is { Id: > 0 }).ToList();
                if (documents.Any())
                {
                    var byId = documents.GroupBy(item => item.Id!.Value).ToDictionary(group => group.Key, group => group.Last());
                    var ids = byId.Keys.ToArray();
                    foreach (var record in await l.GetByDocumentIdsAsync(ids))
                    {
                        if (record.CompanyId <= 0 || record.CompanyId == connection.CompanyId)
                        {
                            var changed = await ApplyDocumentStatusAsync(record, byId[record.DocumentId], await LoadStoreSettingsAsync(record.StoreId), connection);
                            if (changed.Item2)
                                runResult.OrdersMarkedPaid++;
                        }
                    }
                    foreach (var refundRecord in await l.GetRefundsByCreditNoteIdsAsync(ids))
                    {
                        if (refundRecord.CompanyId <= 0 || refundRecord.CompanyId == connection.CompanyId)
                            await ApplyRefundStatusAsync(refundRecord, byId[refundRecord.CreditNoteId], await LoadStoreSettingsAsync(refundRecord.StoreId), connection);
                    }
                }
                if (page >= (response.Data?.LastPage ?? page) || (response.Data?.Data?.Count ?? 0) < 100)
                    break;
            }
        }
        await m.SetValueAsync(stateName, FicHttpClient.FormatDateTime(checkStart));
        return null;

        async Task<FattureInCloudSettings> LoadStoreSettingsAsync(int storeId)
        {
            if (!settingsByStore.TryGetValue(storeId, out var storeSettings))
            {
                storeSettings = await v.LoadSettingAsync<FattureInCloudSettings>(storeId);
                settingsByStore[storeId] = storeSettings;
            }
            return storeSettings;
        }
    }

    private static void CollectCompanies(IEnumerable<FicCompany>? items, ref List<FicCompany> result)
    {
        var collected = result;
        foreach (var company in items ?? Enumerable.Empty<FicCompany>())
        {
            if (company?.Id > 0 && collected.All(item => item.Id != company.Id))
                collected.Add(company);
            CollectCompanies(company?.ControlledCompanies, ref result);
        }
    }

    internal static string NormalizeVat(string? value) => new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    internal static bool TryParse(string value, out DateTime date) => DateTime.TryParseExact(value, I("50F9B940DAABE4C86A278BFE0F820172"), CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    protected class EInvoiceAttempt
    {
        public bool Sent { get; set; }
        public bool DryRun { get; set; }
        public bool NotEInvoice { get; set; }
        public bool AlreadySent { get; set; }
        public string? RawStatus { get; set; }
        public string? Error { get; set; }
        public string? Details { get; set; }
        public bool StopRun { get; set; }
        public DateTime? RetryAtUtc { get; set; }
    }

    protected class ClientOutcome
    {
        public int ClientId { get; set; }
        public string? Error { get; set; }
        public string? Details { get; set; }
        public bool StopRun { get; set; }
        public DateTime? RetryAtUtc { get; set; }
        public string? CacheKey { get; set; }
    }

    protected class DocumentLookup
    {
        public FicIssuedDocument? Match { get; set; }
        public string? Error { get; set; }
        public string? Details { get; set; }
        public bool StopRun { get; set; }
        public DateTime? RetryAtUtc { get; set; }

        public DocumentLookup Fail<TData>(FicResponse<TData> response)
        {
            Error = response.Error;
            Details = response.FormatDetails();
            StopRun = response.IsConnectionProblem;
            RetryAtUtc = response.RetryAtUtc;
            return this;
        }

        public DocumentLookup Incomplete(DateTime uncertainSinceUtc)
        {
            Error = $"{I("07A93F9F81A38A5ACFFB108795E59EE9")}{uncertainSinceUtc:u}{I("D469044363A68BF2")}{I("E226F845B6D29091A9675F56AE84DA2E")}";
            return this;
        }
    }

    public virtual async Task<(MelveVo.Plugin.Misc.FattureInCloud.Domain.FicOrderSync? Record, string? Error)> RefreshStatusManuallyAsync(int orderId)
    {
        var record = await l.GetByOrderIdAsync(orderId);
        if (record is not { DocumentId: > 0 })
            return (record, I("8D0118B1E9DE372ED9BFB3E27535201260AD2A4A7F21533D"));
        var settings = await v.LoadSettingAsync<FattureInCloudSettings>(record.StoreId);
        if (!(await m.GetTokenAsync(record.StoreId)).HasToken)
            return (record, I("DFB4LFB9FDG0"));
        var connection = await GetConnectionAsync(settings, record.StoreId);
        var response = await e.GetDocumentAsync(connection, record.DocumentId);
        if (!response.IsSuccess || response.Data?.Data == null)
            return (record, response.Error ?? I("44506EB9EDA7ACB9F60153B2B0C4FDF066B07491135500EDF8B9F890F80F39A3"));
        await ApplyDocumentStatusAsync(record, response.Data.Data, settings, connection);
        var refunds = await l.GetRefundsByOrderIdAsync(orderId);
        foreach (var refund in refunds.Where(refund => refund.CreditNoteId > 0))
        {
            var refundResponse = await e.GetDocumentAsync(connection, refund.CreditNoteId);
            if (refundResponse.IsSuccess && refundResponse.Data?.Data != null)
                await ApplyRefundStatusAsync(refund, refundResponse.Data.Data, settings, connection);
        }
        return (record, null);
    }
}
