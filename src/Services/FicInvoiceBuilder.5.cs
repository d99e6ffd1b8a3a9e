using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.FattureInCloud;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Costruisce la bozza di Documento FIC a partire da un Order nopCommerce.
/// </summary>
public partial class FicInvoiceBuilder
{
    #region Utility

    public class TaxDecision
    {
        public FicVatType ForcedVatType { get; set; }

        public FicVatType ZeroVatType { get; set; }

        public string DocumentNote { get; set; }

        public string CountryCode { get; set; }

        public bool IsBusiness { get; set; }

        public bool UseGross { get; set; }

        public bool IsUntaxed => ForcedVatType != null;
    }

    private static readonly Regex LogoTaggedFileRe = new(@"fox[\s_\-]*logo", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex FoxLogoSuffixRe =  new(@"xf32lgof",        RegexOptions.Compiled);

    private static readonly HashSet<string> EuCountries = new(StringComparer.InvariantCultureIgnoreCase)
    {
        "germany", "france", "spain", "austria", "belgium", "netherlands",
        "portugal", "poland", "romania", "greece", "sweden", "ireland",
        "denmark", "finland", "czech republic", "hungary", "croatia",
        "slovenia", "slovakia", "bulgaria"
    };

    private static readonly Dictionary<string, string> CountryCodes = new(StringComparer.InvariantCultureIgnoreCase)
    {
        ["italy"] = "IT",
        ["germany"] = "DE",
        ["france"] = "FR",
        ["spain"] = "ES",
        ["austria"] = "AT",
        ["belgium"] = "BE",
        ["netherlands"] = "NL",
        ["portugal"] = "PT",
        ["poland"] = "PL",
        ["romania"] = "RO",
        ["greece"] = "GR",
        ["sweden"] = "SE",
        ["ireland"] = "IE",
        ["denmark"] = "DK",
        ["finland"] = "FI",
        ["czech republic"] = "CZ",
        ["hungary"] = "HU",
        ["croatia"] = "HR",
        ["slovenia"] = "SI",
        ["slovakia"] = "SK",
        ["bulgaria"] = "BG",
        ["united kingdom"] = "GB",
        ["switzerland"] = "CH",
        ["norway"] = "NO",
        ["united states"] = "US",
        ["canada"] = "CA",
        ["brazil"] = "BR",
        ["india"] = "IN",
        ["china"] = "CN",
        ["japan"] = "JP",
        ["australia"] = "AU",
        ["russia"] = "RU",
        ["albania"] = "AL",
        ["serbia"] = "RS",
        ["turkey"] = "TR",
    };

    #endregion

    #region Linee documento

    protected class LineDraft
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Code { get; set; }
        public string Measure { get; set; }
        public decimal Quantity { get; set; } = 1m;

        public decimal AmountExclTax { get; set; }
        public decimal AmountInclTax { get; set; }
        public decimal Rate { get; set; }

        public FicVatType Vat { get; set; }
        public FicProductCandidate Candidate { get; set; }

        public bool IsGoods { get; set; }
    }

    internal static bool IsZeroVat(FicVatType vatType) => vatType.Value.GetValueOrDefault() == 0m;

    #endregion
}
