using System.Text.Json;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

public partial class FattureInCloudService : IFattureInCloudService
{
    private async Task<ClientOutcome> ResolveClientAsync(FicConnection connection, FicInvoiceDraft draft, FattureInCloudSettings settings, Order order)
    {
        var outcome = new ClientOutcome();
        var data = draft.ClientData ?? new FicClientData();
        var keys = new List<(string Kind, string Value, string CacheKey)>();
        if (!string.IsNullOrWhiteSpace(data.VatNumber)) keys.Add(("vat", data.VatNumber, CacheNamePrefix + "-client-vat-" + data.VatNumber.ToLowerInvariant()));
        if (!string.IsNullOrWhiteSpace(data.TaxCode)) keys.Add(("tax", data.TaxCode, CacheNamePrefix + "-client-tax-" + data.TaxCode.ToLowerInvariant()));
        if (!string.IsNullOrWhiteSpace(data.Email)) keys.Add(("email", data.Email, CacheNamePrefix + "-client-email-" + data.Email.ToLowerInvariant()));

        if (keys.Any())
        {
            var cached = await _cache.GetAsync(BuildClientCacheKey(keys[0].CacheKey), (string)null);
            if (int.TryParse(cached, out var id) && id > 0)
            {
                outcome.ClientId = id;
                outcome.CacheKey = keys[0].CacheKey;
                return outcome;
            }
        }

        if (await FindExistingClientAsync(connection, data, keys, outcome)) return outcome;
        if (!string.IsNullOrEmpty(outcome.Error)) return outcome;

        var create = await _client.CreateClientAsync(connection, draft.Client);
        if (create.IsSuccess && create.Data?.Data?.Id > 0)
        {
            outcome.ClientId = create.Data.Data.Id.Value;
            if (keys.Any())
            {
                outcome.CacheKey = keys[0].CacheKey;
                await _cache.SetAsync(BuildClientCacheKey(keys[0].CacheKey), outcome.ClientId.ToString());
            }
            await _log.LogAsync(settings, order.StoreId, FicLogType.Client, FicLogLevel.Success, "Using existing client on Fatture in Cloud: " + draft.Client.Name + " for order " + order.CustomOrderNumber, create.FormatDetails(), order.Id, null);
            return outcome;
        }

        if (create.IsConflict && keys.Any() && await FindExistingClientAsync(connection, data, keys, outcome)) return outcome;

        outcome.Error = create.Error ?? "Unable to create client.";
        outcome.Details = create.FormatDetails();
        outcome.StopRun = create.IsConnectionProblem;
        outcome.RetryAtUtc = create.RetryAtUtc;
        return outcome;
    }
}
