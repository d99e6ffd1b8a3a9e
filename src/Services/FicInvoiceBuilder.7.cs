using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Services.Common;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Services.Security;
using Nop.Core.Domain.Vendors;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

public partial class FicInvoiceBuilder
{
    private async Task<(TaxDecision Decision, string VatTypeError)> ResolveTaxAsync(
        Order order, FattureInCloudSettings settings, IList<FicVatType> vatTypes)
    {
        var taxAddress = await GetTaxAddressAsync(order);
        var countryCode = await GetCountryCodeAsync(taxAddress) ?? "IT";
        var decision = new TaxDecision
        {
            CountryCode = countryCode,
            IsBusiness = !string.IsNullOrWhiteSpace(await GetRawVatNumberAsync(order)),
            UseGross = settings.TaxMode switch
            {
                TaxMode.Net => false,
                TaxMode.Gross => true,
                _ => order.CustomerTaxDisplayType == TaxDisplayType.IncludingTax
            }
        };

        var taxApplied = Round2(order.OrderTax) != 0m;
        var goods = settings.SalesType == SalesType.Goods;
        var italy = string.Equals(countryCode, "IT", StringComparison.InvariantCultureIgnoreCase);

        if (vatTypes == null || !vatTypes.Any())
            return (decision, "Nessuna aliquota disponibile da FIC — ricaricare le aliquote");

        // Zero-rate aliquota: default "escluso art. 15", explicit ID overrides.
        decision.ZeroVatType = ResolveVatType(vatTypes, settings.ZeroRateVatTypeId, "escluso art. 15");

        var mapping = await _ficTaxMappingService.ResolveAsync(
            order.StoreId, taxAddress?.CountryId ?? 0, decision.IsBusiness);
        decision.DocumentNote = string.IsNullOrWhiteSpace(mapping?.DocumentNote)
            ? null
            : mapping.DocumentNote.Trim();

        // Priority: path mapping override → Forfettario toggle → territory-based default.
        int aliquotaId;
        string fallbackName;
        string previewLabel;

        if (mapping?.VatTypeId > 0)
        {
            var mapped = vatTypes.FirstOrDefault(v => v.Id == mapping.VatTypeId);
            if (mapped == null)
                return (decision, $"Mapping aliquota {mapping.VatTypeId} ({mapping.VatTypeName}) non trovata su FIC — ricaricare le aliquote");
            decision.ForcedVatType = mapped;
            return (decision, null);
        }

        if (settings.TaxRegime == TaxRegime.Forfettario)
        {
            aliquotaId = settings.ForfettarioVatTypeId;
            fallbackName = "escluso art. 74";
            previewLabel = "Forfettario (escluso art. 74)";
        }
        else if (!taxApplied && !italy && IsEuCountry(countryCode) && decision.IsBusiness)
        {
            aliquotaId = goods
                ? settings.IntraEuGoodsVatTypeId
                : settings.IntraEuServicesVatTypeId;
            fallbackName = goods
                ? "escluso art. 41"
                : "escluso art. 7";
            previewLabel = goods
                ? "Intra-UE beni (escluso art. 41)"
                : "Intra-UE servizi B2B (escluso art. 7-ter)";
        }
        else if (!taxApplied && !italy && !IsEuCountry(countryCode))
        {
            aliquotaId = goods
                ? settings.ExportGoodsVatTypeId
                : settings.ExportServicesVatTypeId;
            fallbackName = goods
                ? "escluso art. 8"
                : "escluso art. 7";
            previewLabel = goods
                ? "Extra-UE beni (escluso art. 8)"
                : "Extra-UE servizi (escluso art. 7-octies)";
        }
        else
        {
            aliquotaId = 0;
            fallbackName = null;
            previewLabel = null;
        }

        if (!string.IsNullOrEmpty(fallbackName))
        {
            decision.ForcedVatType = ResolveVatType(vatTypes, aliquotaId, fallbackName);
            if (decision.ForcedVatType == null)
            {
                return (decision, aliquotaId > 0
                    ? $"Aliquota configurata ({aliquotaId}) per {previewLabel} non trovata su FIC — aggiorna impostazioni"
                    : $"Nessuna aliquota '{fallbackName}' ({previewLabel}) trovata su FIC — inseriscila in Configurazione");
            }
        }

        return (decision, null);
    }

    private async Task<string> ResolveDocumentLanguageAsync(Order order, FattureInCloudSettings settings)
    {
        switch (settings.DocumentLanguage)
        {
            case DocumentLanguage.English:
                return "en";

            case DocumentLanguage.CustomerLanguage:
                var language = await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId);
                return language?.LanguageCulture?.StartsWith("it", StringComparison.InvariantCultureIgnoreCase) == false
                    ? "en"
                    : "it";

            default:
                return "it";
        }
    }

    private async Task<string> ResolveSku(Product product, FattureInCloudSettings settings, string attributesXml)
    {
        return (settings.ProductKey switch
        {
            ProductKey.ManufacturerPartNumber => await _productFormatter.FormatMpnAsync(product, attributesXml),
            ProductKey.Id => product.Id.ToString(),
            ProductKey.Gtin => await _productFormatter.FormatGtinAsync(product, attributesXml),
            _ => await _productFormatter.FormatSkuAsync(product, attributesXml)
        })?.Trim() ?? string.Empty;
    }
}
