using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Infrastructure;
using MelveVo.Plugin.Misc.FattureInCloud.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Domain.Addresses;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Cache;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Tax;
using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

public partial class FattureInCloudService : IFattureInCloudService
{
    public async Task SyncProductsAsync(FattureInCloudSettings settings, FicConnection connection, FicInvoiceDraft draft, Order order)
    {
        if (settings.ItemSyncMode == ItemSyncMode.None || !draft.ProductCandidates.Any())
            return;

        foreach (var group in draft.ProductCandidates.GroupBy(candidate => candidate.Code, StringComparer.InvariantCultureIgnoreCase))
        {
            var first = group.First();
            var productIdKey = _staticCacheManager.PrepareKeyForDefaultCache(
                FicCacheKeys.ProductIdCacheKey,
                connection.CompanyId,
                group.Key.ToLowerInvariant());
            var cachedProductId = await _staticCacheManager.GetAsync<string>(productIdKey, (string)null);

            if (!int.TryParse(cachedProductId, out var productId) || productId <= 0)
            {
                var search = await _httpClient.FindProductsAsync(connection, group.Key);
                if (!search.IsSuccess)
                {
                    draft.Warnings.Add($"Impossibile cercare il prodotto {group.Key} su Fatture in Cloud: {search.Error}");
                    continue;
                }

                var existing = search.Data?.Data?.FirstOrDefault(product =>
                    string.Equals(product.Code, group.Key, StringComparison.OrdinalIgnoreCase));

                if (existing is not null)
                    productId = existing.Id!.Value;
                else if (settings.ItemSyncMode == ItemSyncMode.MatchAndCreate)
                {
                    var create = await _httpClient.CreateProductAsync(connection, new FicProduct
                    {
                        Name = first.Name,
                        Code = group.Key,
                        Description = first.Description,
                        NetPrice = draft.UseGross ? null : first.NetPrice,
                        GrossPrice = draft.UseGross ? first.GrossPrice : null,
                        UseGrossPrice = draft.UseGross,
                        DefaultVat = first.VatTypeId is null ? null : new FicVatType { Id = first.VatTypeId },
                        Measure = first.Measure
                    });

                    if (!create.IsSuccess || create.Data?.Data?.Id is not > 0)
                    {
                        draft.Warnings.Add($"Impossibile creare il prodotto {group.Key} su Fatture in Cloud: {create.Error}");
                        await _logService.LogAsync(settings, order.StoreId, FicLogType.Item, FicLogLevel.Error,
                            $"Impossibile creare il prodotto {group.Key} per ordine {order.CustomOrderNumber}: {create.Error}",
                            create.FormatDetails(), order.Id, group.Key);
                        continue;
                    }

                    productId = create.Data.Data.Id!.Value;
                    await _logService.LogAsync(settings, order.StoreId, FicLogType.Item, FicLogLevel.Success,
                        $"Prodotto {group.Key} creato automaticamente per ordine {order.CustomOrderNumber}",
                        create.FormatDetails(), order.Id, group.Key);
                }
                else
                {
                    draft.Warnings.Add($"Prodotto {group.Key} non trovato su Fatture in Cloud.");
                    continue;
                }

                await _staticCacheManager.SetAsync(productIdKey, productId.ToString());
            }

            foreach (var candidate in group)
                candidate.Line.ProductId = productId;
        }
    }
}
