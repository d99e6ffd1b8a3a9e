/*
 * Turns a nopCommerce order into a Fatture in Cloud invoice or receipt draft, and builds credit
 * notes against an invoice already issued there. BuildAsync drives the flow: it fixes the document
 * language, checks the primary store currency, and asks ResolveTaxAsync for a TaxDecision that
 * either forces one non-taxable VAT class on the whole order or leaves per-line rates to be
 * inferred. BuildLinesAsync turns items, leftovers, discounts, shipping, fees, gift cards and
 * reward points into LineDraft rows, and BuildClientAsync builds the customer entity. The rows
 * then become FIC items, and rounding residuals plus a final adjustment make the total FIC
 * computes match the order total. ApplyTotals takes totals reported back by FIC and appends one
 * more correction to the same draft, so it needs a draft that BuildAsync finished without error.
 * Apart from the injected services the class keeps no state, and the static helpers work only on
 * their arguments.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Helpers that translate a nopCommerce order (and its customer/address data) into the Italian
/// documents modelled by the Fatture in Cloud API.
/// </summary>
public partial class FicInvoiceBuilder
{
    /// <summary>
    /// Only PrimaryStoreCurrencyId is read, by GetPrimaryCurrencyCodeAsync, whose result BuildAsync
    /// compares with the accepted currency before doing anything else.
    /// </summary>
    private readonly CurrencySettings _currencySettings;
    private readonly IAddressService _addressService;
    private readonly IAttributeParser<AddressAttribute, AddressAttributeValue> _addressAttributeParser;
    private readonly IAttributeService<AddressAttribute, AddressAttributeValue> _addressAttributeService;
    private readonly IAttributeParser<CustomerAttribute, CustomerAttributeValue> _customerAttributeParser;
    private readonly IAttributeService<CustomerAttribute, CustomerAttributeValue> _customerAttributeService;
    private readonly ICountryService _countryService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    /// <summary>
    /// Queried once per build in ResolveTaxAsync with the store, the tax address country and the
    /// business flag; a mapped VAT class there overrides every regime and territory rule.
    /// </summary>
    private readonly IFicTaxMappingService _taxMappingService;
    private readonly IGiftCardService _giftCardService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderService _orderService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IProductService _productService;
    private readonly IRewardPointService _rewardPointService;
    private readonly IStateProvinceService _stateProvinceService;
    /// <summary>
    /// Drives GetTaxAddressAsync: TaxBasedOn, TaxBasedOnPickupPointAddress and DefaultTaxAddressId
    /// decide which address, and so which country, the tax decision uses.
    /// </summary>
    private readonly TaxSettings _taxSettings;

    /// <summary>
    /// Initializes a new instance of the <see cref="FicInvoiceBuilder"/> class.
    /// </summary>
    public FicInvoiceBuilder(CurrencySettings currencySettings, IAddressService addressService,
        IAttributeParser<AddressAttribute, AddressAttributeValue> addressAttributeParser,
        IAttributeService<AddressAttribute, AddressAttributeValue> addressAttributeService,
        IAttributeParser<CustomerAttribute, CustomerAttributeValue> customerAttributeParser,
        IAttributeService<CustomerAttribute, CustomerAttributeValue> customerAttributeService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IFicTaxMappingService taxMappingService,
        IGiftCardService giftCardService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        IOrderService orderService,
        IPaymentPluginManager paymentPluginManager,
        IProductService productService,
        IRewardPointService rewardPointService,
        IStateProvinceService stateProvinceService,
        TaxSettings taxSettings)
    {
        _currencySettings = currencySettings;
        _addressService = addressService;
        _addressAttributeParser = addressAttributeParser;
        _addressAttributeService = addressAttributeService;
        _customerAttributeParser = customerAttributeParser;
        _customerAttributeService = customerAttributeService;
        _countryService = countryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _taxMappingService = taxMappingService;
        _giftCardService = giftCardService;
        _languageService = languageService;
        _localizationService = localizationService;
        _orderService = orderService;
        _paymentPluginManager = paymentPluginManager;
        _productService = productService;
        _rewardPointService = rewardPointService;
        _stateProvinceService = stateProvinceService;
        _taxSettings = taxSettings;
    }

    #region Utilities

    /// <summary>
    /// Rounds an amount to the two decimals the upstream API accepts, away from zero
    /// at the midpoint (0.005 becomes 0.01).
    /// </summary>
    protected static decimal Round2(decimal value)
    {
        // Example: 2.345 gives 2.35 and -2.345 gives -2.35, because the midpoint moves away from
        // zero for both signs; the default banker's rounding would give 2.34 instead.
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Checks whether an order counts as paid for invoicing purposes: paid or
    /// partially refunded both mean the customer effectively paid.
    /// </summary>
    public static bool IsPaid(Order order)
    {
        // Refunded, Pending, Authorized and Voided orders all return false, so FormatTemplateAsync
        // and BuildAsync treat them as not collected.
        return order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded;
    }

    /// <summary>
    /// Converts html text into plain text with one trimmed, non-empty part per line.
    /// </summary>
    public static string ToPlainText(string html)
    {
        // Null, empty and whitespace-only input all give an empty string, never null, so callers
        // can assign the result straight to a description.
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        // Breaks and closing block tags are turned into new lines before any tag is stripped;
        // stripping first would glue the text of adjacent paragraphs together. Example:
        // "<p>A</p><p> B </p>" becomes "A\n\n B \n", and the split below yields "A\nB".
        var result = a.Replace(html, "\n");
        result = b.Replace(result, string.Empty);
        // Entities are decoded only after the tag pass, so an encoded "&lt;b&gt;" in the text ends
        // up as a literal "<b>" instead of being removed as a tag.
        result = System.Net.WebUtility.HtmlDecode(result);

        //split by new line, trim whitespace and drop empty lines
        var lines = result.Split(['\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Trims and cuts a value to the field length accepted by the upstream API.
    /// </summary>
    protected static string Cut(string text, int maxLength)
    {
        // Whitespace-only text gives null rather than an empty string, so optional FIC fields are
        // left out. Trimming happens before the length cut: "  abcdef  " with a limit of 3 gives
        // "abc".
        return string.IsNullOrWhiteSpace(text) ? null : CommonHelper.EnsureMaximumLength(text.Trim(), maxLength);
    }

    /// <summary>
    /// Builds the deterministic FIC subject of an order invoice.
    /// </summary>
    public static string GetOrderSubject(Order order, string marker)
    {
        // Only a null CustomOrderNumber falls back to the internal id; an empty custom number
        // stays empty.
        var number = order.CustomOrderNumber ?? order.Id.ToString();

        // The text depends only on order fields and the marker, so rebuilding it for the same
        // order gives the same subject. With a null marker the trailing space is trimmed: order 15
        // numbered "A-15" in store 1 gives "Numero Ordine: A-15, Store #1, Id #15,".
        return $"Numero Ordine: {number}, Store #{order.StoreId}, Id #{order.Id}, {marker!}".Trim();
    }

    /// <summary>
    /// Builds the deterministic FIC subject of a credit note.
    /// </summary>
    public static string GetRefundSubject(Order order, FicRefundSync refund, string marker)
    {
        // The order may be null here; the refund's own OrderId then stands in for the order
        // number.
        var orderNumber = order?.CustomOrderNumber ?? refund.OrderId.ToString();

        return $"Credit note #{refund.Id} for Order Number: {orderNumber}, {marker!}".Trim();
    }

    /// <summary>
    /// Formats the FIC document number (e.g. 41) joined to its numeration (e.g. "/A", giving "41/A").
    /// </summary>
    public static string FormatNumber(int? number, string numeration)
    {
        // Null, zero and negative numbers all give null, which lets BuildCreditNote fall back to
        // the invoice id. A number of 41 with numeration " /A " gives "41/A", and a null
        // numeration gives "41".
        if (!number.HasValue || number.Value <= 0)
        {
            return null;
        }

        return number.Value.ToString(CultureInfo.InvariantCulture) + numeration?.Trim();
    }

    /// <summary>
    /// Checks whether a two letter country code belongs to the European Union.
    /// </summary>
    public static bool IsEuCountry(string countryCode)
    {
        // The set's comparer ignores case, so "it" and "IT" both match, but the code is not
        // trimmed first. Italy is in the set, so callers that mean "another EU country" must
        // exclude IT themselves, as ResolveTaxAsync does.
        return !string.IsNullOrWhiteSpace(countryCode) && c.Contains(countryCode);
    }

    /// <summary>
    /// Checks whether a VAT class can be sent to the API (exists and not disabled).
    /// </summary>
    protected static bool IsUsable(FicVatType vatType)
    {
        // The property pattern requires a non-null object with an Id; IsDisabled may be false or
        // null, and only an explicit true rejects the class.
        return vatType is { Id: not null, IsDisabled: not true };
    }

    /// <summary>
    /// Picks the FIC VAT class to apply: an explicit id when provided, otherwise the
    /// exact exemption nature, otherwise the generic nature group.
    /// </summary>
    /// <param name="vatTypes">The VAT classes preinstalled in the account.</param>
    /// <param name="vatTypeId">An explicit VAT type id (0 to resolve automatically).</param>
    /// <param name="nature">The tax exemption nature code (e.g. "N3.2", "N4").</param>
    /// <returns>The matching VAT type, or null when the account cannot honor the request.</returns>
    public static FicVatType ResolveVatType(IList<FicVatType> vatTypes, int vatTypeId, string nature)
    {
        // A null or empty account list gives null whatever id or nature is asked for, and
        // ResolveTaxAsync reports that as a configuration error.
        if (vatTypes == null || !vatTypes.Any())
        {
            return null;
        }

        // An explicit id is returned as found, without the usable or zero-rate checks of the
        // automatic path, so a configured id can select a disabled or taxed class. A missing id
        // gives null.
        if (vatTypeId > 0)
        {
            return vatTypes.FirstOrDefault(vatType => vatType.Id == vatTypeId);
        }

        // The automatic path only looks at enabled classes whose rate is zero or unset; see
        // IsZeroVat.
        var usableTypes = vatTypes.Where(vatType => IsUsable(vatType) && IsZeroVat(vatType)).ToList();

        //exact nature match, preferring VAT classes valid for e-invoicing
        var exact = usableTypes
            .Where(vatType => string.Equals(vatType.EiType?.Trim(), nature, StringComparison.InvariantCultureIgnoreCase))
            .OrderByDescending(vatType => vatType.EInvoice == true)
            .ThenByDescending(vatType => vatType.Default == true)
            .FirstOrDefault();
        // Among exact matches, classes flagged for e-invoicing rank first and then default ones.
        // The sort is stable, so remaining ties keep the account's list order.
        if (exact != null)
        {
            return exact;
        }

        //generic match on the nature group (e.g. N3.2 -> N3) for classes not tagged with the precise nature
        var group = nature.Length >= 2 ? nature[..2] : nature;

        // Second pass on the first two characters of the nature: "N3.2" looks for classes tagged
        // "N3", while a two-character nature such as "N4" just repeats the first search. This pass
        // ranks only by the e-invoice flag and ignores Default.
        return usableTypes
            .Where(vatType => string.Equals(vatType.EiType?.Trim(), group, StringComparison.InvariantCultureIgnoreCase))
            .OrderByDescending(vatType => vatType.EInvoice == true)
            .FirstOrDefault();
    }

    /// <summary>
    /// Picks, for a given rate, the VAT class to declare. Only usable classes whose own rate is
    /// within 0.005 of the order rate are eligible. Among those, classes without a nature
    /// (empty <c>eiType</c>) come first, then default ones, then non-editable ones, then by id.
    /// </summary>
    /// <param name="vatTypes">The VAT classes preinstalled in the account.</param>
    /// <param name="rate">The rate carried by the order tax.</param>
    /// <returns>The matching VAT type, or null when none matches.</returns>
    public static FicVatType FindRateVatType(IList<FicVatType> vatTypes, decimal rate)
    {
        // A null list gives null. The 0.005 tolerance lets a stored 21.996 match an order rate of
        // 22. Example: two enabled 22% classes with no nature, id 7 editable and not default and
        // id 3 default and editable: id 3 wins, because Default is sorted before Editable and the
        // id is only the last tie-break.
        return vatTypes?
            .Where(vatType => IsUsable(vatType) && vatType.Value.HasValue
                && Math.Abs(vatType.Value.Value - rate) < 0.005m)
            .OrderBy(vatType => !string.IsNullOrWhiteSpace(vatType.EiType) ? 1 : 0)
            .ThenByDescending(vatType => vatType.Default == true)
            .ThenBy(vatType => vatType.Editable == true ? 1 : 0)
            .ThenBy(vatType => vatType.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Builds a short human-readable label for a VAT class (its percentage, nature and description).
    /// </summary>
    public static string DescribeVatType(FicVatType vatType)
    {
        // A missing class is labelled "(non mappata)" instead of throwing, so error and adjustment
        // texts can always include a label.
        if (vatType == null)
        {
            return "(non mappata)";
        }

        // G29 drops trailing zeros, so a rate of 22.00 prints as "22" and 4.5 as "4.5"; a null
        // rate prints "0". BuildAsync relies on the first space-separated token, e.g. "22%", to
        // name the residual adjustment lines.
        var percentage = vatType.Value.GetValueOrDefault().ToString("G29", CultureInfo.InvariantCulture);

        // Blank parts are dropped, so a class without nature or description gives just "22% IVA".
        return string.Join(" ", new[] { percentage + "% IVA", vatType.EiType, vatType.Description }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    #endregion

    #region Address and customer helpers

    /// <summary>
    /// Resolves the address the order tax is based on, following the store tax settings:
    /// shipping (with optional pickup point handling) or a default address, falling back to billing.
    /// </summary>
    protected virtual async Task<Address> GetTaxAddressAsync(Order order)
    {
        Address address = null;
        // Any TaxBasedOn value other than the two cases below, such as the billing address, leaves
        // address null and reaches the billing fallback at the end.
        switch (_taxSettings.TaxBasedOn)
        {
            case TaxBasedOn.ShippingAddress:
                // The pickup point is used only for in-store pickup orders that have a pickup
                // address, and only when the store setting asks for it; otherwise the shipping
                // address is used when the order has one.
                if (order.PickupInStore && order.PickupAddressId.HasValue && _taxSettings.TaxBasedOnPickupPointAddress)
                {
                    address = await _addressService.GetAddressByIdAsync(order.PickupAddressId.Value);
                }
                else if (order.ShippingAddressId.HasValue)
                {
                    address = await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value);
                }

                break;

            case TaxBasedOn.DefaultAddress:
                // If the configured default address id does not resolve, address stays null and
                // the billing address is used.
                address = await _addressService.GetAddressByIdAsync(_taxSettings.DefaultTaxAddressId);
                break;
        }

        // Every route ends in the billing address when nothing else was found, so the result can
        // be null only if that address is missing too.
        return address ?? await _addressService.GetAddressByIdAsync(order.BillingAddressId);
    }

    /// <summary>
    /// Resolves the uppercased two letter ISO code of the address country.
    /// </summary>
    protected virtual async Task<string> GetCountryCodeAsync(Address address)
    {
        // A null address and a null or zero CountryId all give null; both callers then assume
        // "IT".
        if (address?.CountryId is null or 0)
        {
            return null;
        }

        var country = await _countryService.GetCountryByIdAsync(address.CountryId.Value);

        // Trimmed and upper-cased, so "it " and "IT" compare equal in the Italy checks and key
        // lookups that follow.
        return country?.TwoLetterIsoCode?.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Resolves the raw VAT number, preferring the order value over the customer one.
    /// </summary>
    protected virtual async Task<string> GetRawVatNumberAsync(Order order)
    {
        // A whitespace-only VAT number on the order counts as missing, and the customer's stored
        // number is tried next.
        if (!string.IsNullOrWhiteSpace(order.VatNumber))
        {
            return order.VatNumber;
        }

        var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);

        // Null when the customer is gone or has no VAT number; ResolveTaxAsync reads a non-blank
        // value as a business customer.
        return customer?.VatNumber;
    }

    /// <summary>
    /// Normalizes a VAT number for the upstream API: only letters and digits, uppercased.
    /// Italian VAT numbers lose their country prefix ("IT") since the API expects the bare VAT number.
    /// </summary>
    /// <param name="vatNumber">The raw VAT number.</param>
    /// <param name="italian">Whether the customer is Italian.</param>
    /// <returns>The normalized VAT number, or null when nothing usable remains.</returns>
    public static string NormalizeVatNumber(string vatNumber, bool italian)
    {
        if (string.IsNullOrWhiteSpace(vatNumber))
        {
            return null;
        }

        // Every character that is not a letter or digit is removed. Example: "it 012-345.678"
        // becomes "IT012345678".
        var result = new string(vatNumber.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        // The Length > 2 guard keeps a bare "IT" from turning into an empty string. Non-Italian
        // customers keep their prefix, so a German "DE123" stays "DE123".
        if (italian && result.StartsWith("IT", StringComparison.Ordinal) && result.Length > 2)
        {
            result = result[2..];
        }

        // Input made only of punctuation, such as "--", ends up empty and is returned as null.
        return result.Length == 0 ? null : result;
    }

    /// <summary>
    /// Reads the string value of a custom attribute by name, first from the order
    /// address attributes and then from the customer attributes. Select values are
    /// resolved to their names and multiple values are joined with a comma.
    /// </summary>
    /// <param name="attributeName">The case-insensitive attribute name.</param>
    /// <param name="address">The address that the order/customer is based on.</param>
    /// <param name="customer">The ordering customer.</param>
    /// <returns>The attribute value, or null when not found or empty.</returns>
    public virtual async Task<string> GetAttributeValueAsync(string attributeName, Address address, Customer customer)
    {
        // A blank attribute name means the setting is not configured, so no lookup is attempted.
        if (string.IsNullOrWhiteSpace(attributeName))
        {
            return null;
        }

        var name = attributeName.Trim();

        //1) address specific attributes
        if (!string.IsNullOrWhiteSpace(address?.CustomAttributes))
        {
            var attributes = await _addressAttributeParser.ParseAttributesAsync(address.CustomAttributes);
            // Names are compared trimmed and ignoring case; with several attributes of the same
            // name only the first is read.
            var attribute = attributes.FirstOrDefault(item => string.Equals(item.Name?.Trim(), name, StringComparison.InvariantCultureIgnoreCase));

            if (attribute is not null)
            {
                // ParseValues returns the raw stored strings for that attribute: ids for
                // select-type attributes, typed text otherwise.
                var selectedValues = _addressAttributeParser.ParseValues(address.CustomAttributes, attribute.Id);
                var texts = new List<string>();

                foreach (var value in selectedValues.Where(to => !string.IsNullOrWhiteSpace(to)))
                {
                    // Select-type attributes store value ids; each id is swapped for the value's
                    // name, and the raw id is kept if that value no longer exists.
                    if (attribute.ShouldHaveValues && int.TryParse(value, out var id))
                    {
                        texts.Add((await _addressAttributeService.GetAttributeValueByIdAsync(id))?.Name ?? value);
                    }
                    else
                    {
                        texts.Add(value);
                    }
                }

                // Several selections are joined, e.g. "Red, Blue". An attribute that is present
                // but yields nothing does not stop the search; the customer attributes below are
                // tried next.
                var result = string.Join(", ", texts).Trim();

                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }
            }
        }

        //2) customer attributes
        if (!string.IsNullOrWhiteSpace(customer?.CustomCustomerAttributesXML))
        {
            // The same resolution as for the address, on the customer's own attribute XML, reached
            // only when the address gave no non-empty value.
            var attributes = await _customerAttributeParser.ParseAttributesAsync(customer.CustomCustomerAttributesXML);
            var attribute = attributes.FirstOrDefault(item => string.Equals(item.Name?.Trim(), name, StringComparison.InvariantCultureIgnoreCase));

            if (attribute is not null)
            {
                var selectedValues = _customerAttributeParser.ParseValues(customer.CustomCustomerAttributesXML, attribute.Id);
                var texts = new List<string>();

                foreach (var value in selectedValues.Where(to => !string.IsNullOrWhiteSpace(to)))
                {
                    if (attribute.ShouldHaveValues && int.TryParse(value, out var id))
                    {
                        texts.Add((await _customerAttributeService.GetAttributeValueByIdAsync(id))?.Name ?? value);
                    }
                    else
                    {
                        texts.Add(value);
                    }
                }

                var result = string.Join(", ", texts).Trim();

                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }
            }
        }

        // Null when neither source has a non-empty value for the name.
        return null;
    }

    /// <summary>
    /// Lists the distinct names of the custom address and customer attributes.
    /// </summary>
    public virtual async Task<IList<string>> GetAttributeNamesAsync()
    {
        // Both attribute sets are read in full; the names are only merged here, not matched to any
        // order.
        var addressAttributes = await _addressAttributeService.GetAllAttributesAsync();
        var customerAttributes = await _customerAttributeService.GetAllAttributesAsync();

        // Names are trimmed before de-duplication, and duplicates across the two sets collapse
        // ignoring case, keeping the first spelling met, which is the address one. The final order
        // uses the default string comparison.
        return addressAttributes.Select(attribute => attribute.Name)
            .Concat(customerAttributes.Select(attribute => attribute.Name))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.InvariantCultureIgnoreCase)
            .OrderBy(name => name)
            .ToList();
    }

    /// <summary>
    /// Resolves the friendly name of the order payment method, falling back to
    /// its system name when the plugin descriptor is not available.
    /// </summary>
    public virtual async Task<string> GetPaymentMethodNameAsync(Order order)
    {
        // Orders with no payment method give an empty string, which callers use to leave the ":
        // method" suffix off line names.
        if (string.IsNullOrWhiteSpace(order.PaymentMethodSystemName))
        {
            return string.Empty;
        }

        // Any failure while loading the payment plugin is swallowed and the system name is used,
        // so a broken plugin cannot stop an invoice from being built.
        try
        {
            var plugin = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);

            return plugin?.PluginDescriptor?.FriendlyName ?? order.PaymentMethodSystemName;
        }
        catch
        {
            return order.PaymentMethodSystemName;
        }
    }

    /// <summary>
    /// Resolves the primary store currency code.
    /// </summary>
    public virtual async Task<string> GetPrimaryCurrencyCodeAsync()
    {
        // Null when the primary currency id does not resolve; BuildAsync then rejects the order
        // with a non-retryable currency error.
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        return currency?.CurrencyCode?.Trim().ToUpperInvariant();
    }

    #endregion

    /// <summary>
    /// Builds the FIC language of a document: Italian for Italian orders, English otherwise.
    /// </summary>
    public static FicLanguage GetFicLanguage(string language)
    {
        return FicDocumentTexts.IsItalian(language)
            ? new FicLanguage { Code = MelveVo.Plugin.Misc.FattureInCloud.Api.FicOptions.LanguageIt, Name = MelveVo.Plugin.Misc.FattureInCloud.Api.FicOptions.LanguageNameIt }
            : new FicLanguage { Code = MelveVo.Plugin.Misc.FattureInCloud.Api.FicOptions.LanguageCodeEn, Name = MelveVo.Plugin.Misc.FattureInCloud.Api.FicOptions.LanguageNameEn };
    }

    /// <summary>
    /// Resolves the document date according to the configured invoice date source.
    /// </summary>
    public virtual DateTime GetDocumentDate(Order order, FattureInCloudSettings settings)
    {
        // OrderPaid falls back to the creation date for unpaid orders, and any other source value,
        // including the default one, dates the document today in Italian time.
        return settings.InvoiceDateSource switch
        {
            InvoiceDateSource.OrderCreated => FicHttpClient.ToItalianDate(order.CreatedOnUtc),

            InvoiceDateSource.OrderPaid => FicHttpClient.ToItalianDate(order.PaidDateUtc ?? order.CreatedOnUtc),

            _ => FicHttpClient.GetItalianToday()
        };
    }

    #region Intestazione

    /// <summary>
    /// Risolve il template dell'oggetto della fattura. Placeholder: [order.number]
    /// (CustomOrderNumber, altrimenti ID interno), [order.id] (ID interno), [order.date],
    /// [order.paiddate] (vuoto se non pagato), [order.store], [order.shipping_method],
    /// [order.email], [order.customer], [order.transactionid], [order.newline],
    /// [order.payment_method]. Template vuoto → null.
    /// </summary>
    public virtual async Task<string> FormatTemplateAsync(string template, Order order, Store store, string language)
    {
        if (string.IsNullOrWhiteSpace(template))
            return null;

        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        // An order with a paid status but no recorded paid date shows today's date; an unpaid
        // order shows an empty string.
        var paidDate = order.PaidDateUtc.HasValue
            ? FicDocumentTexts.FormatDate(language, FicHttpClient.ToItalianDate(order.PaidDateUtc.Value))
            : IsPaid(order)
                ? FicDocumentTexts.FormatDate(language, FicHttpClient.ToItalianDate(DateTime.UtcNow))
                : string.Empty;

        // Matching ignores case, so "[Order.Number]" is replaced too. The customer name trims away
        // the gap when one part is missing, and the transaction id prefers the capture id over the
        // authorization id. [order.newline] is replaced only in its exact lowercase form, because
        // that call passes no comparison.
        var result = template
            .Replace("[order.number]", order.CustomOrderNumber ?? order.Id.ToString(), StringComparison.InvariantCultureIgnoreCase)
            .Replace("[order.id]", order.Id.ToString(), StringComparison.InvariantCultureIgnoreCase)
            .Replace("[order.date]", FicDocumentTexts.FormatDate(language, FicHttpClient.ToItalianDate(order.CreatedOnUtc)), StringComparison.InvariantCultureIgnoreCase)
            .Replace("[order.paiddate]", paidDate, StringComparison.InvariantCultureIgnoreCase)
            .Replace("[order.store]", store?.Name ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace("[order.shipping_method]", order.ShippingMethod ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace("[order.email]", billingAddress?.Email ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace("[order.customer]", $"{billingAddress?.FirstName} {billingAddress?.LastName}".Trim(), StringComparison.InvariantCultureIgnoreCase)
            .Replace("[order.transactionid]", order.CaptureTransactionId ?? order.AuthorizationTransactionId ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace("[order.newline]", "\r\n");

        // The payment plugin is loaded only when the placeholder is actually used.
        if (result.Contains("[order.payment_method]", StringComparison.InvariantCultureIgnoreCase))
        {
            var paymentMethodName = await GetPaymentMethodNameAsync(order);
            result = result.Replace("[order.payment_method]", paymentMethodName, StringComparison.InvariantCultureIgnoreCase);
        }

        // A template that ends up blank gives null, which lets BuildAsync fall back to its default
        // visible subject.
        return string.IsNullOrWhiteSpace(result) ? null : result.Trim();
    }

    #endregion

    #region Righe documento

    /// <summary>
    /// Aliquota effettiva di una riga ricavata dagli importi, normalizzata sulle
    /// aliquote effettivamente presenti nell'ordine.
    /// </summary>
    protected static decimal GetLineRate(decimal amountExclTax, decimal amountInclTax, IList<decimal> orderRates)
    {
        // Example: 100.00 net and 122.00 gross give 22.00 tax and a computed 22%. A tax that
        // rounds to zero, or a zero net amount, gives rate 0 and skips the division.
        var lineTax = amountInclTax - amountExclTax;
        if (Round2(lineTax) == 0 || amountExclTax == 0)
            return 0;

        // Small amounts distort the ratio: 8.19 net and 10.00 gross give about 22.1%, and the
        // nearest order rate then snaps it to 22.
        var computed = lineTax / amountExclTax * 100;
        var candidates = orderRates.Where(rate => rate > 0).ToList();

        // With positive order rates the closest one wins, and ties go to the first in list order.
        // With no positive rate the computed value is rounded to one decimal, e.g. 22.13 becomes
        // 22.1. Negative amounts such as discounts give the same positive ratio.
        return Math.Round(candidates.Any()
                ? candidates.OrderBy(candidate => Math.Abs(candidate - computed)).First()
                : Math.Round(computed, 1, MidpointRounding.AwayFromZero),
            2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Determina il tipo di IVA di una riga: quello forzato se la decisione è esente,
    /// altrimenti quello dell'aliquota ricavata; in mancanza restituisce il motivo.
    /// </summary>
    protected static (FicVatType VatType, decimal Rate, string Reason) GetLineVat(
        decimal amountExclTax, decimal amountInclTax,
        IList<decimal> orderRates, TaxDecision decision, IList<FicVatType> vatTypes)
    {
        // A non-taxable decision ignores the amounts and applies the forced class with its own
        // rate, 0 when that rate is unset. BuildLinesAsync has already rejected such orders if
        // they carry tax.
        if (decision.IsUntaxed)
            return (decision.ForcedVatType, decision.ForcedVatType.Value ?? 0, null);

        var rate = GetLineRate(amountExclTax, amountInclTax, orderRates);
        // A line without tax needs the zero-rate class; if the account has none, the returned
        // reason becomes the build error.
        if (rate == 0)
        {
            return decision.ZeroVatType != null
                ? (decision.ZeroVatType, 0, null)
                : (null, 0, "imposta 0 senza codice natura connesso");
        }

        // A taxed line must match an account class within FindRateVatType's tolerance; otherwise
        // the reason names the rate that has no class.
        var vatType = FindRateVatType(vatTypes, rate);
        return vatType != null
            ? (vatType, rate, null)
            : (null, rate, $"nessuna aliquota ATECO al {rate.ToString(CultureInfo.InvariantCulture)}%");
    }

    /// <summary>
    /// Aggiunge lo sconto dell'ordine come righe negative, ripartito sulle aliquote
    /// delle righe di merce in proporzione al loro lordo.
    /// </summary>
    protected static void AddSplitDiscount(List<LineDraft> lines, string name, string language,
        decimal discountExclTax, decimal discountInclTax, TaxDecision decision)
    {
        // Goods lines are grouped by VAT class, with -1 for a line that has none, and each group's
        // gross total is the share key. Groups with no positive gross are dropped, and the largest
        // comes first, so the last group, which absorbs rounding, is the smallest.
        var scorporoEntries = lines
            .Where(line => line.IsGoods)
            .GroupBy(line => line.Vat?.Id ?? -1)
            .Select(group => (Vat: group.First().Vat, Rate: group.First().Rate,
                Scorporo: group.Sum(line => line.AmountInclTax)))
            .Where(group => group.Scorporo > 0)
            .OrderByDescending(group => group.Scorporo)
            .ToList();

        var scorporoTotal = scorporoEntries.Sum(group => group.Scorporo);
        // With no goods group, or a single one, the whole discount becomes one line. When there is
        // no group, the default tuple has a null Vat, so the rate is 0 and the forced or zero-rate
        // class is applied.
        if (!scorporoEntries.Any() || scorporoTotal <= 0 || scorporoEntries.Count == 1)
        {
            var entry = scorporoEntries.FirstOrDefault();
            lines.Add(new LineDraft
            {
                Name = name,
                AmountExclTax = -discountExclTax,
                AmountInclTax = -discountInclTax,
                Rate = entry.Vat == null ? 0 : entry.Rate,
                Vat = entry.Vat ?? decision.ForcedVatType ?? decision.ZeroVatType
            });
            return;
        }

        // Le quote sono arrotondate per prima allargando l'ultima alla differenza
        // (così scaricano sempre lo sconto per intero), poi gli imponibili si ricavano
        // per scorporo dal lordo.
        var remainingGross = discountInclTax;
        // Example: a 10.00 gross discount over goods of 150.00 at 22% and 50.00 at 10%. The first
        // share is 7.50 gross and 6.15 net (7.50 × 100 / 122). The last takes the remaining 2.50
        // gross and 2.27 net. Here the nets come only from the gross shares, so the passed net
        // total is read only by the single-line path above.
        for (var i = 0; i < scorporoEntries.Count; i++)
        {
            // Giving the last group whatever gross is left keeps the shares summing exactly to
            // discountInclTax despite rounding each one.
            var last = i == scorporoEntries.Count - 1;
            var ratio = scorporoEntries[i].Scorporo / scorporoTotal;
            var gross = last ? remainingGross : Round2(discountInclTax * ratio);
            var net = Round2(gross * 100 / (100 + scorporoEntries[i].Rate));
            // remainingGross is reduced by the rounded share, so the last share is exactly what
            // the earlier ones did not take.
            remainingGross -= gross;

            lines.Add(new LineDraft
            {
                Name = $"{name} {FicDocumentTexts.FormatRate(language, scorporoEntries[i].Rate)}",
                AmountExclTax = -net,
                AmountInclTax = -gross,
                Rate = scorporoEntries[i].Rate,
                Vat = scorporoEntries[i].Vat
            });
        }
    }

    /// <summary>
    /// Converte una riga in un articolo FiC con prezzo unitario netto o lordo e
    /// restituisce lo scarto di arrotondamento rispetto all'importo della riga.
    /// </summary>
    protected static (FicDocumentItem Item, decimal Remainder) ToItem(LineDraft line, bool useGross)
    {
        // A zero or negative quantity is sent as 1, so the division below never divides by zero.
        var quantity = line.Quantity <= 0 ? 1 : line.Quantity;
        var amount = useGross ? line.AmountInclTax : line.AmountExclTax;
        // Example: 10.00 for a quantity of 3 gives a unit price of 3.33, and the remainder is
        // 10.00 - 9.99 = 0.01. BuildAsync adds such remainders up per VAT class.
        var unitPrice = Round2(amount / quantity);
        var remainder = Round2(amount) - Round2(unitPrice * quantity);

        // Only one of NetPrice and GrossPrice is set, matching the document's price mode. The VAT
        // reference is a new object carrying just the id, which is why GetItemRate has to look the
        // rate up in a dictionary.
        var item = new FicDocumentItem
        {
            Code = Cut(line.Code, 255),
            Name = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(line.Name) ? "Articolo" : line.Name.Trim(), FattureInCloudDefaults.MaxLineNameLength),
            Description = Cut(line.Description, FattureInCloudDefaults.MaxLineDescriptionLength),
            Qty = quantity,
            Measure = Cut(line.Measure, 50),
            NetPrice = useGross ? null : unitPrice,
            GrossPrice = useGross ? unitPrice : null,
            Vat = new FicVatType { Id = line.Vat?.Id }
        };

        return (item, remainder);
    }

    /// <summary>
    /// Articolo FiC di quantità 1 per un importo, netto o lordo.
    /// </summary>
    protected static FicDocumentItem ToAmountItem(string name, decimal amount, int? vatTypeId, bool useGross)
    {
        // Used for residual, rounding, difference and refund lines. Only the id is attached to
        // Vat, so the rate of these items is also found through the id.
        return new FicDocumentItem
        {
            Name = CommonHelper.EnsureMaximumLength(name, FattureInCloudDefaults.MaxLineNameLength),
            Qty = 1,
            NetPrice = useGross ? null : Round2(amount),
            GrossPrice = useGross ? Round2(amount) : null,
            Vat = new FicVatType { Id = vatTypeId }
        };
    }

    /// <summary>
    /// Aliquota di un articolo: quella indicata sul tipo IVA, altrimenti quella
    /// associata al suo id, altrimenti 0.
    /// </summary>
    protected static decimal GetItemRate(FicDocumentItem item, IDictionary<int, decimal> vatRates)
    {
        // An explicit rate on the item wins. Items built in this class carry only an id, so their
        // rate comes from vatRates, and an id missing from the map counts as 0%.
        if (item.Vat?.Value is decimal value)
            return value;

        if (item.Vat?.Id is int id && vatRates != null && vatRates.TryGetValue(id, out var rate))
            return rate;

        return 0;
    }

    /// <summary>
    /// Totale del documento calcolato come FiC: per aliquota, sommando i lordi
    /// oppure i netti più l'imposta arrotondata sul totale dell'aliquota.
    /// </summary>
    public static decimal SimulateTotal(IEnumerable<FicDocumentItem> items, bool useGross, IDictionary<int, decimal> vatRates)
    {
        // Items are grouped by rate, not by VAT class, so two classes at 22% share one tax
        // rounding. A null quantity counts as 1.
        var total = 0m;
        foreach (var group in items.GroupBy(item => GetItemRate(item, vatRates)))
        {
            if (useGross)
            {
                total += group.Sum(item => Round2(item.GrossPrice.GetValueOrDefault() * item.Qty.GetValueOrDefault(1)));
            }
            else
            {
                var net = group.Sum(item => Round2(item.NetPrice.GetValueOrDefault() * item.Qty.GetValueOrDefault(1)));
                // In net mode the tax is rounded once per rate group: nets of 10.00 and 5.55 at
                // 22% give 15.55 + 3.42 (from 3.421) = 18.97, while rounding the tax of each item
                // would give 2.20 + 1.22 = 3.42 here but can drift by a cent on other figures.
                total += net + Round2(net * group.Key / 100);
            }
        }

        return total;
    }

    /// <summary>
    /// Lordo di un singolo articolo.
    /// </summary>
    protected static decimal GetItemGross(FicDocumentItem item, bool useGross, IDictionary<int, decimal> vatRates)
    {
        // In net mode the tax is rounded per item, so summing these values can differ by cents
        // from SimulateTotal's rounding per rate group.
        var quantity = item.Qty.GetValueOrDefault(1);
        if (!useGross)
            return Round2(Round2(item.NetPrice.GetValueOrDefault() * quantity) * (100 + GetItemRate(item, vatRates)) / 100);

        return Round2(item.GrossPrice.GetValueOrDefault() * quantity);
    }

    /// <summary>
    /// Riepilogo delle aliquote applicate alle righe positive del documento.
    /// </summary>
    protected static string GetVatSummary(IEnumerable<LineDraft> lines)
    {
        // Only lines with a positive gross and a VAT class count, one label per class, highest
        // rate first. A positive rate is printed with its stored decimals, and a zero rate shows
        // its nature code or "esente" when it has none. Labels are joined with " + " and capped at
        // 200 characters, and null is returned when nothing qualifies.
        var summary = lines
            .Where(line => line.Vat != null && line.AmountInclTax > 0)
            .Select(line => line.Vat)
            .GroupBy(vat => vat.Id)
            .Select(group => group.First())
            .OrderByDescending(vat => vat.Value.GetValueOrDefault())
            .Select(vat => vat.Value.GetValueOrDefault() > 0
                ? $"{vat.Value.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)}%"
                : string.IsNullOrWhiteSpace(vat.EiType) ? "esente" : vat.EiType.Trim())
            .Distinct()
            .ToList();

        return summary.Any() ? CommonHelper.EnsureMaximumLength(string.Join(" + ", summary), 200) : null;
    }

    #endregion

    /// <summary>
    /// Builds the whole draft step by step and stops at the first failure, leaving Error set and,
    /// where the failure is permanent, Retryable false, and returning the partly filled draft.
    /// Later steps read values set by earlier ones on the draft: Language, VatRates, UseGross and
    /// RoundingVatType.
    /// </summary>
    public virtual async Task<FicInvoiceDraft> BuildAsync(Order order, FattureInCloudSettings settings,
        Store store, IList<FicVatType> vatTypes)
    {
        // VatRates maps each account VAT class id to its rate. Duplicate ids keep their first
        // rate, and an unset rate is stored as 0; SimulateTotal and GetItemGross depend on this
        // map.
        var draft = new FicInvoiceDraft
        {
            Language = await ResolveDocumentLanguageAsync(order, settings),
            VatRates = (vatTypes ?? []).Where(vatType => vatType.Id.HasValue)
                .GroupBy(vatType => vatType.Id!.Value)
                .ToDictionary(group => group.Key, group => group.First().Value ?? 0)
        };

        //la valuta di gestione deve essere EUR
        var primaryCurrencyCode = await GetPrimaryCurrencyCodeAsync();
        // The comparison ignores case. A null code, when the primary currency is missing, also
        // fails and produces the same non-retryable error.
        if (!string.Equals(primaryCurrencyCode, FattureInCloudDefaults.Currency, StringComparison.InvariantCultureIgnoreCase))
        {
            draft.Error = "Valuta di gestione " + primaryCurrencyCode + " non ammessa: FattureInCloud accetta " +
                "solo EUR sull'applicativo in valuta estera (CurrencyExchangeError).";
            draft.Retryable = false;
            return draft;
        }

        // Tax configuration errors set FailedStep but leave Retryable untouched, unlike the
        // currency check above.
        var (decision, taxError) = await ResolveTaxAsync(order, settings, vatTypes);
        if (!string.IsNullOrEmpty(taxError))
        {
            draft.Error = taxError;
            draft.FailedStep = FicLogType.Tax;
            return draft;
        }

        draft.UseGross = decision.UseGross;
        // The forced non-taxable class is preferred for absorbing rounding; the zero-rate class is
        // used only when no class is forced. Without either, the document-level adjustment below
        // cannot be added.
        draft.RoundingVatType = decision.ForcedVatType ?? decision.ZeroVatType;
        // BuildLinesAsync reports failures through draft.Error rather than by throwing, so the
        // check right after it is required.
        var lines = await BuildLinesAsync(settings, draft, order, decision, vatTypes);
        if (!string.IsNullOrEmpty(draft.Error))
            return draft;

        // The client is null only when the billing address is missing; problems with VAT number,
        // SDI code or province arrive as warnings instead.
        var (client, clientData) = await BuildClientAsync(order, settings, draft.Warnings);
        if (client == null)
        {
            draft.Error = "Nessun cliente resolvibile: impostare il customer (sync attiva in produzione) o l'anagrafica d'ordine.";
            draft.Retryable = false;
            return draft;
        }

        draft.Client = client;
        draft.ClientData = clientData;
        // ExpectedTotal is the order total rounded to cents, and both the adjustment logic here
        // and ApplyTotals aim at it.
        draft.ExpectedTotal = Round2(order.OrderTotal);
        draft.DocumentDate = GetDocumentDate(order, settings);
        draft.VatSummary = GetVatSummary(lines);

        var language = draft.Language;
        var items = new List<FicDocumentItem>();
        var residuals = new Dictionary<int, (FicVatType VatType, decimal Amount)>();
        // The tuple's second value is ToItem's rounding remainder, in net or gross units according
        // to the price mode. A product candidate gets a link to its finished item here, after
        // conversion.
        foreach (var line in lines)
        {
            var (item, gross) = ToItem(line, decision.UseGross);
            items.Add(item);
            if (line.Candidate != null)
            {
                line.Candidate.Line = item;
                draft.ProductCandidates.Add(line.Candidate);
            }

            //residuo dell'arrotondamento per aliquota, da liquidare in una riga di adeguamento
            if (gross != 0 && line.Vat?.Id is { } vatId)
                residuals[vatId] = residuals.TryGetValue(vatId, out var existing)
                    ? (existing.VatType, existing.Amount + gross)
                    : (line.Vat!, gross);
        }

        // One adjustment item per VAT class whose remainders did not cancel out, named with the
        // first token of the class label, e.g. "22%", and priced in the same net or gross mode.
        foreach (var (vatType, amount) in residuals.Values.Where(residual => residual.Amount != 0))
            items.Add(ToAmountItem(FicDocumentTexts.Get(language, "Adjustment") + " " +
                DescribeVatType(vatType).Split(' ')[0] + ", to truncation",
                amount, vatType.Id, decision.UseGross));

        //riga di adeguamento documento: ciò che il sorgente aggiunge oltre gli importi per aliquota
        var difference = draft.ExpectedTotal - SimulateTotal(items, decision.UseGross, draft.VatRates);
        // The difference is measured against what FIC itself would compute, per rate group, from
        // the items built so far, residual lines included. Past MaxAdjustment the order figures
        // themselves disagree, so the failure is permanent.
        if (Math.Abs(difference) > FattureInCloudDefaults.MaxAdjustment)
        {
            //oltre 1 euro è incoerenza di sorgente, non arrotondamento
            draft.Error = GetDifferenceError(draft.ExpectedTotal, difference);
            draft.FailedStep = FicLogType.Tax;
            draft.Retryable = false;
            return draft;
        }

        if (difference != 0)
        {
            // No class is available to carry the difference. This tax failure leaves Retryable
            // unchanged.
            if (draft.RoundingVatType == null)
            {
                draft.Error = "Differenza di arrotondamento documento non assorbibile: nessuna aliquota zero/esente coerente è quotata su questo account Fatture in Cloud.";
                draft.FailedStep = FicLogType.Tax;
                return draft;
            }

            // Differences within RoundingTolerance are added silently as a plain adjustment.
            // Larger ones, up to MaxAdjustment, get a warning and a line named as a currency
            // conversion difference.
            if (Math.Abs(difference) > FattureInCloudDefaults.RoundingTolerance)
                draft.Warnings.Add($"Totale documento {draft.ExpectedTotal:0.00} EUR: differenza di {difference:0.00} EUR assorbita in riga di adeguamento" +
                    " (oltre la soglia FIC implicita di 5 centesimi del documento).");

            items.Add(ToAmountItem(Math.Abs(difference) > FattureInCloudDefaults.RoundingTolerance
                    ? FicDocumentTexts.Get(language, "Difference due to currency conversion")
                    : FicDocumentTexts.Get(language, "Adjustment"),
                difference, draft.RoundingVatType.Id, decision.UseGross));
        }

        // The count includes the residual and adjustment items just added.
        if (items.Count > FattureInCloudDefaults.MaxLineItems)
        {
            draft.Error = $"Il documento ha {items.Count} righe, oltre il limite di {FattureInCloudDefaults.MaxLineItems}: generare una nota di dettaglio esterna o ridurre l'ordine.";
            draft.Retryable = false;
            return draft;
        }

        //note di credito non supportate
        if (draft.ExpectedTotal < 0)
        {
            // Negative totals, for instance an order whose gift cards exceed its goods, are
            // refused permanently, because credit notes go through BuildCreditNote instead.
            draft.Error = "Documento negativo (nota di credito) non ancora supportato in questa versione del plugin.";
            draft.Retryable = false;
            return draft;
        }

        //bollo se il totale delle righe con natura soggetta a bollo supera 77,47 euro
        decimal? stampDuty = null;
        // Stamp duty is checked only when enabled with a positive amount. The set holds the ids of
        // account classes whose nature starts with one of the configured natures; the gross of
        // items on those classes, adjustment items included, must be strictly above
        // StampDutyThreshold.
        if (settings.ApplyStampDuty && settings.StampDutyAmount > 0)
        {
            var natures = vatTypes.Where(vatType => vatType.Id != null && !string.IsNullOrWhiteSpace(vatType.EiType) &&
                FattureInCloudDefaults.StampDutyNatures.Any(nature => vatType.EiType!.Trim()
                    .StartsWith(nature, StringComparison.InvariantCultureIgnoreCase)))
                .Select(vatType => vatType.Id!.Value).ToHashSet();
            var exemptGross = items.Where(item => item.Vat?.Id is { } vatId && natures.Contains(vatId))
                .Sum(item => GetItemGross(item, decision.UseGross, draft.VatRates));
            if (exemptGross > FattureInCloudDefaults.StampDutyThreshold)
                stampDuty = Round2(settings.StampDutyAmount);
        }

        //pagamento: mappa il codice metodo del plugin di pagamento su un metodo FIC dell'account;
        //il conto riceve il saldo solo quando il documento risulta effettivamente incassato
        var mapping = FicPaymentMapping.Find(settings.PaymentMethodMappings, order.PaymentMethodSystemName);
        // Mapping ids win only when positive. With no mapping, "null > 0" is false, so the
        // configured defaults are used.
        var paymentMethodId = mapping?.PaymentMethodId > 0 ? mapping.PaymentMethodId : settings.DefaultPaymentMethodId;
        var paymentAccountId = mapping?.PaymentAccountId > 0 ? mapping.PaymentAccountId : settings.DefaultPaymentAccountId;
        //codice pagamento e-fattura: dalla mappatura, poi dalle impostazioni, altrimenti MP18
        var eInvoiceCode = !string.IsNullOrWhiteSpace(mapping?.EInvoiceCode) ? mapping.EInvoiceCode
            : string.IsNullOrWhiteSpace(settings.EInvoicePaymentCode) ? "MP18"
            : settings.EInvoicePaymentCode.Trim().ToUpperInvariant();
        // The payable amount includes the stamp duty. The due date starts at the document date,
        // and the status starts as "not_paid".
        var payment = new FicDocumentPayment
        {
            Amount = draft.ExpectedTotal + (stampDuty ?? 0),
            DueDate = FicHttpClient.FormatDate(draft.DocumentDate),
            Status = "not_paid"
        };
        // A paid order is marked paid only if a payment account is known; otherwise it stays
        // "not_paid" with a warning. An unpaid order gets its due date moved by PaymentTermDays,
        // with negative terms treated as 0.
        if (IsPaid(order))
        {
            //il conto riceve il saldo solo quando il documento risulta effettivamente incassato
            if (paymentAccountId > 0)
            {
                var paidDate = FicHttpClient.ToItalianDate(order.PaidDateUtc ?? DateTime.UtcNow);
                // A paid date later than today in Italian time, for example one in another time
                // zone that is already past midnight, is pulled back to today.
                if (paidDate > FicHttpClient.GetItalianToday())
                    paidDate = FicHttpClient.GetItalianToday();
                payment.Status = "paid";
                payment.PaidDate = FicHttpClient.FormatDate(paidDate);
                payment.PaymentAccount = new FicPaymentAccount { Id = paymentAccountId };
            }
            else
            {
                draft.Warnings.Add("Conto di pagamento FIC non mappato: esportato come emesso non saldato.");
            }
        }
        else
        {
            //non pagato: scadenza secondo i termini di pagamento dalla data documento
            payment.DueDate = FicHttpClient.FormatDate(
                draft.DocumentDate.AddDays(Math.Max(0, settings.PaymentTermDays)));
        }

        //note: template delle impostazioni e nota della decisione fiscale
        var notes = new[] { await FormatTemplateAsync(settings.DocumentNotes, order, store, language), decision.DocumentNote }
            .Where(text => !string.IsNullOrWhiteSpace(text)).ToList();
        // Any document type other than Invoice is sent as a receipt, and only invoices can become
        // e-invoices, whatever CreateAsEInvoice says.
        var isInvoice = settings.DocumentType == DocumentType.Invoice;
        draft.IsEInvoice = isInvoice && settings.CreateAsEInvoice;
        // Subject is the fixed order text with no marker. The visible subject falls back to "Order
        // {number} - {date}" when the template is blank. In notes both "<br />" and "<br/>" become
        // new lines: the first is normalised to the second, which is then replaced. EiData is sent
        // only with e-invoices.
        draft.Document = new FicIssuedDocument
        {
            Type = isInvoice ? "invoice" : "receipt",
            Entity = client,
            Date = FicHttpClient.FormatDate(draft.DocumentDate),
            Numeration = string.IsNullOrWhiteSpace(settings.Numeration) ? null : settings.Numeration.Trim(),
            Currency = new FicCurrency { Id = FattureInCloudDefaults.Currency },
            Language = GetFicLanguage(language),
            Subject = GetOrderSubject(order, null),
            VisibleSubject = Cut(await FormatTemplateAsync(settings.VisibleSubject, order, store, language)
                ?? FicDocumentTexts.Format(language, "Order {0} - {1}", order.CustomOrderNumber,
                    FicDocumentTexts.FormatDate(language, FicHttpClient.ToItalianDate(order.CreatedOnUtc))), FattureInCloudDefaults.MaxSubjectLength),
            Notes = notes.Any() ? Cut(string.Join("\n", notes.Select(text => text.Replace("<br />", "<br/>")
                .Replace("<br/>", "\n"))), FattureInCloudDefaults.MaxNotesLength) : null,
            UseGrossPrices = decision.UseGross,
            EInvoice = draft.IsEInvoice,
            EiData = draft.IsEInvoice ? new FicEiData { VatKind = FattureInCloudDefaults.EiVatKind, PaymentMethod = eInvoiceCode } : null,
            PaymentMethod = paymentMethodId > 0 ? new FicPaymentMethod { Id = paymentMethodId } : null,
            Template = settings.TemplateId > 0 ? new FicTemplate { Id = settings.TemplateId } : null,
            StampDuty = stampDuty,
            ItemsList = items,
            PaymentsList = [payment]
        };
        return draft;
    }

    /// <summary>
    /// Error message for a final difference exceeding 1.00.
    /// </summary>
    public static string GetDifferenceError(decimal orderTotal, decimal difference)
        => global::b.a("", 59746)
        + orderTotal.ToString(global::b.a("", 61292))
        + global::b.a("", 59913)
        + difference.ToString(global::b.a("", 61292))
        + global::b.a("", 57862)
        + FattureInCloudDefaults.MaxAdjustment.ToString(global::b.a("", 61292))
        + global::b.a("", 58723)
        + global::b.a("", 58588);

    /// <summary>
    /// Applies <see cref="FicTotals"/>: <c>difference = ExpectedTotal - AmountGross</c>;
    /// when removing the stamp duty brings the totals closer, the stamp duty is left out;
    /// a difference of 0 needs no correction; <c>|difference| &gt; 1.00</c> is an error;
    /// a missing rounding VAT type is an error; <c>|difference| &gt; 0.05</c> appends a
    /// warning; otherwise a correction item for the difference is added.
    /// </summary>
    /// <returns>
    /// <c>(Error: error text or null; AppliedDifference)</c>.
    /// </returns>
    public virtual (string? Error, decimal AppliedDifference) ApplyTotals(FicInvoiceDraft draft, FicTotals? totals)
    {
        // Nothing is corrected when FIC reported no gross amount.
        if (totals?.AmountGross is null)
            return (null, decimal.Zero);

        var totalWithoutStamp = totals.AmountGross.Value;
        // The stamp duty reported by FIC is preferred, then the one the draft requested, and
        // finally zero.
        var stampDuty = totals.StampDuty ?? draft.Document.StampDuty ?? decimal.Zero;
        var difference = draft.ExpectedTotal - totalWithoutStamp;

        // When taking the stamp duty out of FIC's gross gets closer to the order total, that
        // reading is used, because the order total does not include the stamp. Example: expected
        // 100.00 and FIC gross 102.00 with a 2.00 stamp give a difference of 0 instead of -2.00,
        // so nothing is added.
        if (stampDuty != decimal.Zero
            && Math.Abs(draft.ExpectedTotal - (totalWithoutStamp - stampDuty)) < Math.Abs(difference))
            difference = draft.ExpectedTotal - (totalWithoutStamp - stampDuty);

        difference = Round2(difference);

        if (difference == decimal.Zero)
            return (null, decimal.Zero);

        // The same limit as in BuildAsync: beyond MaxAdjustment no correction is made, and the
        // applied difference returned is 0.
        if (Math.Abs(difference) > FattureInCloudDefaults.MaxAdjustment)
            return (GetDifferenceError(draft.ExpectedTotal, difference), decimal.Zero);

        // As in BuildAsync, a correction needs the rounding class set from the tax decision.
        if (draft.RoundingVatType == null)
            return (global::b.a("", 57353), decimal.Zero);

        if (Math.Abs(difference) > FattureInCloudDefaults.RoundingTolerance)
            draft.Warnings.Add(global::b.a("", 58724)
                + draft.ExpectedTotal.ToString(global::b.a("", 57904))
                + global::b.a("", 60953)
                + difference.ToString(global::b.a("", 57904))
                + global::b.a("", 62055)
                + global::b.a("", 58530));

        // The item is appended to the already built document, so draft.Document must exist; the
        // returned difference is the amount actually added.
        draft.Document.ItemsList.Add(ToAmountItem(
            FicDocumentTexts.Get(draft.Language, global::b.a("", 57782)),
            difference, draft.RoundingVatType.Id, draft.UseGross));

        return (null, difference);
    }

    #region Utility

    /// <summary>
    /// Result of ResolveTaxAsync, read by BuildAsync and BuildLinesAsync.
    /// </summary>
    public class TaxDecision
    {
        /// <summary>
        /// Set by a tax mapping, the Forfettario regime or the intra-EU and export rules; when set,
        /// every line uses this class and the order must carry no tax.
        /// </summary>
        public FicVatType ForcedVatType { get; set; }

        /// <summary>
        /// Account class for lines whose tax is zero; it also covers gift cards, reward points and
        /// rounding when no class is forced.
        /// </summary>
        public FicVatType ZeroVatType { get; set; }

        /// <summary>
        /// Trimmed note from the tax mapping; BuildAsync appends it to the document notes.
        /// </summary>
        public string DocumentNote { get; set; }

        public string CountryCode { get; set; }

        /// <summary>
        /// True when the order or customer has a non-blank VAT number; it selects the intra-EU B2B
        /// rule and the mapping lookup.
        /// </summary>
        public bool IsBusiness { get; set; }

        /// <summary>
        /// Whether items are priced gross: fixed by the tax mode setting, or taken from the
        /// customer's tax display type in automatic mode.
        /// </summary>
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

    /// <summary>
    /// HTML line breaks and block ends, turned into new lines.
    /// </summary>
    private static readonly Regex a = new(@"<br\s*/?>|</(p|div|li|tr|h[1-6])\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Any HTML tag, stripped.
    /// </summary>
    private static readonly Regex b = new(@"<[^>]*>", RegexOptions.Compiled);

    /// <summary>
    /// Two letter ISO codes of the European Union member states.
    /// </summary>
    private static readonly HashSet<string> c = new(StringComparer.InvariantCultureIgnoreCase)
    {
        "AT", "BE", "BG", "CY", "CZ", "DE", "DK", "EE", "ES", "FI", "FR", "GR", "HR", "HU",
        "IE", "IT", "LT", "LU", "LV", "MT", "NL", "PL", "PT", "RO", "SE", "SI", "SK"
    };

    /// <summary>
    /// Country names as Fatture in Cloud lists them, by two letter ISO code.
    /// </summary>
    private static readonly Dictionary<string, string> _countryIsoNames = new(StringComparer.InvariantCultureIgnoreCase)
    {
        ["IT"] = "Italia",
        ["DE"] = "Germania",
        ["FR"] = "Francia",
        ["ES"] = "Spagna",
        ["AT"] = "Austria",
        ["BE"] = "Belgio",
        ["NL"] = "Paesi Bassi",
        ["PT"] = "Portogallo",
        ["PL"] = "Polonia",
        ["RO"] = "Romania",
        ["GR"] = "Grecia",
        ["SE"] = "Svezia",
        ["IE"] = "Irlanda",
        ["DK"] = "Danimarca",
        ["FI"] = "Finlandia",
        ["CZ"] = "Repubblica Ceca",
        ["HU"] = "Ungheria",
        ["HR"] = "Croazia",
        ["SI"] = "Slovenia",
        ["SK"] = "Slovacchia",
        ["BG"] = "Bulgaria",
        ["LU"] = "Lussemburgo",
        ["CY"] = "Cipro",
        ["MT"] = "Malta",
        ["EE"] = "Estonia",
        ["LV"] = "Lettonia",
        ["LT"] = "Lituania",
        ["GB"] = "Regno Unito",
        ["CH"] = "Svizzera",
        ["NO"] = "Norvegia",
        ["US"] = "Stati Uniti",
        ["CA"] = "Canada",
        ["BR"] = "Brasile",
        ["IN"] = "India",
        ["CN"] = "Cina",
        ["JP"] = "Giappone",
        ["AU"] = "Australia",
        ["RU"] = "Russia",
        ["AL"] = "Albania",
        ["RS"] = "Serbia",
        ["TR"] = "Turchia"
    };

    #endregion

    #region Linee documento

    /// <summary>
    /// One document row before conversion to a FIC item; the amounts are totals for the whole row,
    /// not unit prices.
    /// </summary>
    public class LineDraft
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Code { get; set; }
        public string Measure { get; set; }
        /// <summary>
        /// Defaults to 1 for fee, shipping, discount and gift card rows; ToItem divides the row
        /// amount by it to get a unit price.
        /// </summary>
        public decimal Quantity { get; set; } = 1m;

        public decimal AmountExclTax { get; set; }
        public decimal AmountInclTax { get; set; }
        /// <summary>
        /// The inferred or forced rate; AddSplitDiscount labels discount rows with it and derives
        /// their net amounts from it.
        /// </summary>
        public decimal Rate { get; set; }

        /// <summary>
        /// Null only when no class could be found; BuildLinesAsync fills such rows with the
        /// fallback class at the end, or fails.
        /// </summary>
        public FicVatType Vat { get; set; }
        /// <summary>
        /// Set only when items are synced by product key; BuildAsync links it to the converted item
        /// and passes it on in ProductCandidates.
        /// </summary>
        public FicProductCandidate Candidate { get; set; }

        /// <summary>
        /// Only goods rows, meaning order items and the leftover subtotal, are used to split
        /// discounts and to pick the coupon's rates.
        /// </summary>
        public bool IsGoods { get; set; }
    }

    /// <summary>
    /// An unset rate counts as zero, so classes without a value qualify for the exemption lookups.
    /// </summary>
    internal static bool IsZeroVat(FicVatType vatType) => vatType.Value.GetValueOrDefault() == 0m;

    #endregion

    #region Methods

    /// <summary>
    /// Builds the document lines from an order: line items, leftover subtotal, discounts, shipping,
    /// payment fees, gift cards and reward points.
    /// </summary>
    /// <param name="settings">Integration settings.</param>
    /// <param name="draft">Draft to fill.</param>
    /// <param name="order">Source order.</param>
    /// <param name="decision">Resolved order-level VAT type.</param>
    /// <param name="vatTypes">All available VAT types, used to infer per-line rates.</param>
    /// <returns>The built lines; when a tax/configuration error stopped the build, the error is set on the draft.</returns>
    public async Task<List<LineDraft>> BuildLinesAsync(FattureInCloudSettings settings, FicInvoiceDraft draft, Order order,
        TaxDecision decision, IList<FicVatType> vatTypes)
    {
        // Lines are named in the draft's language, fixed earlier by BuildAsync.
        var language = draft.Language;
        var unitName = string.IsNullOrWhiteSpace(settings.UnitName) ? FicDocumentTexts.Get(language, "PieceUnit") : settings.UnitName.Trim();
        // The order's recorded tax rates are the candidates GetLineRate snaps inferred rates to;
        // with none, rates are only rounded.
        var orderRates = _orderService.ParseTaxRates(order, order.TaxRates)?.Keys.ToList() ?? new List<decimal>();

        var lines = new List<LineDraft>();

        // A non-taxable decision on an order that still carries tax is contradictory and is
        // refused permanently before any line is built.
        if (decision.IsUntaxed && Round2(order.OrderTax) != 0)
        {
            draft.Error = $"Order has tax ({order.OrderTax:0.##}) although its VAT type is non-taxable, " +
                          $"configured as {DescribeVatType(decision.ForcedVatType)}.";
            draft.FailedStep = FicLogType.Tax;
            draft.Retryable = false;
            return lines;
        }

        var itemsNetSum = 0m;
        var itemsGrossSum = 0m;

        foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            // A deleted product is a permanent item error; the lines built so far are returned
            // with the error set.
            if (product == null)
            {
                draft.Error = $"Order item #{item.Id} references product #{item.ProductId}, which no longer exists.";
                draft.FailedStep = FicLogType.Item;
                draft.Retryable = false;
                return lines;
            }

            // Running totals of the item lines, used afterwards to detect subtotal amounts that no
            // item explains.
            itemsNetSum += item.PriceExclTax;
            itemsGrossSum += item.PriceInclTax;

            // ResolveVat is the local function at the end of this method, sharing the order rates,
            // decision and account classes for every line.
            var (vat, rate, taxError) = ResolveVat(item.PriceExclTax, item.PriceInclTax);
            if (!string.IsNullOrEmpty(taxError))
            {
                // The product name and SKU are kept on the draft so the failing item can be
                // identified; Retryable is not changed here.
                draft.Error = $"{product.Name}: {taxError}";
                draft.FailedStep = FicLogType.Tax;
                draft.Sku = product.Sku;
                return lines;
            }

            // The product name is localized when the order language is known.
            var name = await _localizationService.GetLocalizedAsync(product, prod => prod.Name, order.CustomerLanguageId);
            // The attribute-aware SKU is the default line code; the product key lookup below may
            // replace it.
            var productCode = await _productService.FormatSkuAsync(product, item.AttributesXml);

            var line = new LineDraft
            {
                Name = string.IsNullOrWhiteSpace(name) ? product.Name : name,
                Description = ToPlainText(item.AttributeDescription),
                Code = string.IsNullOrWhiteSpace(productCode) ? null : productCode.Trim(),
                Quantity = item.Quantity > 0 ? item.Quantity : 1,
                Measure = unitName,
                AmountExclTax = item.PriceExclTax,
                AmountInclTax = item.PriceInclTax,
                Rate = rate,
                Vat = vat,
                IsGoods = true
            };

            lines.Add(line);

            // In every mode except CustomLines the configured product key decides the code. A
            // blank key gives a free-text line with a warning; otherwise the code goes on the line
            // and a product candidate carries the rounded unit prices and the VAT class id.
            if (settings.ItemSyncMode != ItemSyncMode.CustomLines)
            {
                var code = await ResolveSku(product, settings, item.AttributesXml);
                if (string.IsNullOrWhiteSpace(code))
                {
                    draft.Warnings.Add($"Item '{product.Name}' has no matching Fatture in Cloud " +
                                       $"'{settings.ProductKey}': sent as a free-text line.");
                }
                else
                {
                    line.Code = code;
                    line.Candidate = new FicProductCandidate
                    {
                        Code = code,
                        Name = CommonHelper.EnsureMaximumLength(line.Name, 255),
                        Description = Cut(ToPlainText(product.ShortDescription), 2000),
                        NetPrice = Round2(item.UnitPriceExclTax),
                        GrossPrice = Round2(item.UnitPriceInclTax),
                        VatTypeId = vat?.Id,
                        Measure = unitName
                    };
                }
            }
        }

        // Whatever the subtotal holds beyond the item lines becomes one placeholder goods line,
        // for example 10.00 when the subtotal is 110.00 and the items add up to 100.00. It carries
        // the checkout attribute description.
        var remainingForProducts = order.OrderSubtotalExclTax - itemsNetSum;

        var remainingForProductsIncludingTax = order.OrderSubtotalInclTax - itemsGrossSum;

        // The amounts are checked after rounding, so sub-cent differences between the item sum and
        // the subtotal do not create a line.
        if (Round2(remainingForProducts) != 0 || Round2(remainingForProductsIncludingTax) != 0)
        {
            var (vat, rate, taxError) = ResolveVat(remainingForProducts, remainingForProductsIncludingTax);

            if (!string.IsNullOrEmpty(taxError))
            {
                draft.Error = $"{FicDocumentTexts.Get(language, "ProductPlaceholderName")}: {taxError}";
                draft.FailedStep = FicLogType.Tax;

                return lines;
            }

            lines.Add(new LineDraft
            {
                Name = FicDocumentTexts.Get(language, "ProductPlaceholderName"),
                Description = ToPlainText(order.CheckoutAttributeDescription),
                AmountExclTax = remainingForProducts,
                AmountInclTax = remainingForProductsIncludingTax,
                Rate = rate,
                Vat = vat,
                IsGoods = true
            });
        }

        // The subtotal discount is spread over the goods VAT classes by AddSplitDiscount, which
        // adds negative lines.
        if (Round2(order.OrderSubTotalDiscountExclTax) != 0 || Round2(order.OrderSubTotalDiscountInclTax) != 0)
        {
            AddSplitDiscount(lines, FicDocumentTexts.Get(language, "CatalogDiscount"), language,
                order.OrderSubTotalDiscountExclTax, order.OrderSubTotalDiscountInclTax, decision);
        }

        // Shipping and fees are tested with exact comparisons, unlike the subtotal and discounts,
        // so any non-zero amount produces a line.
        if (order.OrderShippingExclTax != 0 || order.OrderShippingInclTax != 0)
        {
            var (vat, rate, taxError) = ResolveVat(order.OrderShippingExclTax, order.OrderShippingInclTax);
            if (!string.IsNullOrEmpty(taxError))
            {
                draft.Error = $"{FicDocumentTexts.Get(language, "ShippingPlaceholderName")}: {taxError}";
                draft.FailedStep = FicLogType.Tax;
                return lines;
            }

            var name = FicDocumentTexts.Get(language, "ShippingPlaceholderName");
            lines.Add(new LineDraft
            {
                Name = string.IsNullOrWhiteSpace(order.ShippingMethod) ? name : $"{name}: {order.ShippingMethod}",
                AmountExclTax = order.OrderShippingExclTax,
                AmountInclTax = order.OrderShippingInclTax,
                Rate = rate,
                Vat = vat
            });
        }

        if (order.PaymentMethodAdditionalFeeExclTax != 0 || order.PaymentMethodAdditionalFeeInclTax != 0)
        {
            var (vat, rate, taxError) = ResolveVat(order.PaymentMethodAdditionalFeeExclTax, order.PaymentMethodAdditionalFeeInclTax);
            if (!string.IsNullOrEmpty(taxError))
            {
                draft.Error = $"{FicDocumentTexts.Get(language, "PaymentPlaceholderName")}: {taxError}";
                draft.FailedStep = FicLogType.Tax;
                return lines;
            }

            // The payment fee line is named after the payment method's friendly name when it can
            // be resolved.
            var paymentMethodName = await GetPaymentMethodNameAsync(order);
            var name = FicDocumentTexts.Get(language, "PaymentPlaceholderName");
            lines.Add(new LineDraft
            {
                Name = string.IsNullOrWhiteSpace(paymentMethodName) ? name : $"{name}: {paymentMethodName}",
                AmountExclTax = order.PaymentMethodAdditionalFeeExclTax,
                AmountInclTax = order.PaymentMethodAdditionalFeeInclTax,
                Rate = rate,
                Vat = vat
            });
        }

        // The coupon amount is treated as gross, and its net figure is estimated from the goods
        // rates. With one rate, 12.20 at 22% gives 10.00. With several, each rate's share of the
        // goods gross is taken out at its own rate. With no goods lines, or goods with zero total
        // gross, the amount is used unchanged. AddSplitDiscount's multi-class path then recomputes
        // nets from gross shares, so this estimate matters mostly when there is a single row.
        if (Round2(order.OrderDiscount) != 0)
        {
            var goodsRates = lines.Where(line => line.IsGoods).GroupBy(line => line.Rate).ToList();
            var displayDiscount = order.OrderDiscount;

            // One only rate: the coupon arrives VAT-inclusive.
            if (goodsRates.Count == 1)
            {
                displayDiscount = Round2(order.OrderDiscount * 100 / (100 + goodsRates[0].Key));
            }
            else if (goodsRates.Count > 1)
            {
                var totalBase = goodsRates.Sum(group => group.Sum(line => line.AmountInclTax));
                displayDiscount = totalBase > 0
                    ? Round2(goodsRates.Sum(group => order.OrderDiscount * group.Sum(line => line.AmountInclTax) / totalBase * 100 / (100 + group.Key)))
                    : order.OrderDiscount;
            }

            // A foreign-exempt document keeps the coupon untaxed: exempt carries 0%, so an
            // inclusive coupon amount would be recorded as if it were tax-free.
            AddSplitDiscount(lines, FicDocumentTexts.Get(language, "CouponPlaceholderName"), language,
                decision.IsUntaxed ? order.OrderDiscount : displayDiscount, order.OrderDiscount, decision);
        }

        // Gift cards, reward points and rows still without a class use the forced class, or else
        // the zero-rate class.
        var giftCardVat = decision.ForcedVatType ?? decision.ZeroVatType;
        foreach (var giftCardHistory in await _giftCardService.GetGiftCardUsageHistoryAsync(order))
        {
            // Usage entries of zero are skipped, so they neither create lines nor trigger the
            // missing class error.
            if (giftCardHistory.UsedValue == 0)
            {
                continue;
            }

            if (giftCardVat == null)
            {
                draft.Error = $"{FicDocumentTexts.Get(language, "GiftCardPlaceholderName")}: no gift card VAT type was found configured.";
                draft.FailedStep = FicLogType.Tax;
                return lines;
            }

            var giftCard = await _giftCardService.GetGiftCardByIdAsync(giftCardHistory.GiftCardId);

            var name = FicDocumentTexts.Get(language, "GiftCardPlaceholderName");

            // Net and gross are equal because the row carries no tax, and the used value is
            // negated to lower the total.
            lines.Add(new LineDraft
            {
                Name = string.IsNullOrWhiteSpace(giftCard?.GiftCardCouponCode) ? name : $"{name}: {giftCard.GiftCardCouponCode}",
                AmountExclTax = -giftCardHistory.UsedValue,
                AmountInclTax = -giftCardHistory.UsedValue,
                Rate = 0,
                Vat = giftCardVat
            });
        }

        // Only a redeemed entry that still exists and has a non-zero amount gives a line, named
        // with the absolute number of points.
        if (order.RedeemedRewardPointsEntryId != null)
        {
            var rewardPoints = await _rewardPointService.GetRewardPointsHistoryEntryByIdAsync(order.RedeemedRewardPointsEntryId.Value);
            if (rewardPoints != null && rewardPoints.UsedAmount != 0)
            {
                if (giftCardVat == null)
                {
                    draft.Error = $"{FicDocumentTexts.Get(language, "RewardPointsPlaceholderName")}: no gift card VAT type was found configured.";
                    draft.FailedStep = FicLogType.Tax;
                    return lines;
                }

                lines.Add(new LineDraft
                {
                    Name = $"{FicDocumentTexts.Get(language, "RewardPointsPlaceholderName")} ({Math.Abs(rewardPoints.Points)})",
                    AmountExclTax = -rewardPoints.UsedAmount,
                    AmountInclTax = -rewardPoints.UsedAmount,
                    Rate = 0,
                    Vat = giftCardVat
                });
            }
        }

        // Any row still without a class, such as a split discount row whose group had no class,
        // falls back to the same class as gift cards.
        foreach (var line in lines.Where(line => line.Vat == null))
        {
            line.Vat = giftCardVat;
        }

        // The error is set but the lines are still returned; BuildAsync stops because draft.Error
        // is no longer empty.
        if (lines.Any(line => line.Vat == null))
        {
            draft.Error = "It was not possible to determine a VAT type for one or more lines.";

            draft.FailedStep = FicLogType.Tax;
        }
        return lines;

        // Resolves a price to a VAT type. Exempt amounts are allowed; standard amounts must match a known rate.
        (FicVatType vat, decimal rate, string error) ResolveVat(decimal netPrice, decimal grossPrice)
        {
            // Wraps GetLineVat so every call site shares the same order rates, decision and
            // account classes.
            return GetLineVat(netPrice, grossPrice, orderRates, decision, vatTypes);
        }
    }

    #endregion

    private async Task<(TaxDecision Decision, string VatTypeError)> ResolveTaxAsync(
        Order order, FattureInCloudSettings settings, IList<FicVatType> vatTypes)
    {
        // The tax address follows the store's tax settings, while the client data later comes from
        // the billing address, so the two countries can differ.
        var taxAddress = await GetTaxAddressAsync(order);
        // Orders with no resolvable country are treated as Italian, so no exemption rule applies
        // to them.
        var countryCode = await GetCountryCodeAsync(taxAddress) ?? "IT";
        // In automatic tax mode the price mode follows how the customer saw taxes: including tax
        // means gross prices.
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

        // The order counts as taxed when its tax rounds to at least one cent; the exemption
        // branches below need it untaxed.
        var taxApplied = Round2(order.OrderTax) != 0m;
        var goods = settings.SalesType == SalesType.Goods;
        var italy = string.Equals(countryCode, "IT", StringComparison.InvariantCultureIgnoreCase);

        // Account VAT classes are needed for every path; the decision already built is still
        // returned along with the error.
        if (vatTypes == null || !vatTypes.Any())
            return (decision, "Nessuna aliquota disponibile da FIC — ricaricare le aliquote");

        // Zero-rate aliquota: default "escluso art. 15", explicit ID overrides.
        decision.ZeroVatType = ResolveVatType(vatTypes, settings.ZeroRateVatTypeId, FattureInCloudDefaults.NaturaZeroRate);

        // A country id of 0 is passed when there is no tax address; what the mapping service does
        // with it is up to that service.
        var mapping = await _taxMappingService.ResolveAsync(
            order.StoreId, taxAddress?.CountryId ?? 0, decision.IsBusiness);
        decision.DocumentNote = string.IsNullOrWhiteSpace(mapping?.DocumentNote)
            ? null
            : mapping.DocumentNote.Trim();

        // Priority: path mapping override → Forfettario toggle → territory-based default.
        int aliquotaId;
        string fallbackName;
        string previewLabel;

        // A mapped class ends the decision at once and skips the regime and territory rules. It
        // only has to exist in the account list and is not checked for being enabled or having
        // zero rate.
        if (mapping?.VatTypeId > 0)
        {
            var mapped = vatTypes.FirstOrDefault(v => v.Id == mapping.VatTypeId);
            if (mapped == null)
                return (decision, $"Mapping aliquota {mapping.VatTypeId} ({mapping.VatTypeName}) non trovata su FIC — ricaricare le aliquote");
            decision.ForcedVatType = mapped;
            return (decision, null);
        }

        // Forfettario forces its class on every order, whatever country or tax is involved.
        if (settings.TaxRegime == TaxRegime.Forfettario)
        {
            aliquotaId = settings.ForfettarioVatTypeId;
            fallbackName = FattureInCloudDefaults.NaturaForfettario;
            previewLabel = "Forfettario (escluso art. 74)";
        }
        else if (!taxApplied && !italy && IsEuCountry(countryCode) && decision.IsBusiness)
        {
            // Intra-EU applies only to an untaxed order from a business in another EU country;
            // goods and services use different settings and natures.
            aliquotaId = goods
                ? settings.IntraEuGoodsVatTypeId
                : settings.IntraEuServicesVatTypeId;
            fallbackName = goods
                ? FattureInCloudDefaults.NaturaIntraEuGoods
                : FattureInCloudDefaults.NaturaIntraEuServices;
            previewLabel = goods
                ? "Intra-UE beni (escluso art. 41)"
                : "Intra-UE servizi B2B (escluso art. 7-ter)";
        }
        else if (!taxApplied && !italy && !IsEuCountry(countryCode))
        {
            // Exports cover untaxed orders from outside the EU, for private and business customers
            // alike.
            aliquotaId = goods
                ? settings.ExportGoodsVatTypeId
                : settings.ExportServicesVatTypeId;
            fallbackName = goods
                ? FattureInCloudDefaults.NaturaExportGoods
                : FattureInCloudDefaults.NaturaExportServices;
            previewLabel = goods
                ? "Extra-UE beni (escluso art. 8)"
                : "Extra-UE servizi (escluso art. 7-octies)";
        }
        else
        {
            // Taxed orders, Italian orders and untaxed orders from EU private customers get no
            // forced class; their line rates are inferred from the amounts.
            aliquotaId = 0;
            fallbackName = null;
            previewLabel = null;
        }

        if (!string.IsNullOrEmpty(fallbackName))
        {
            // A positive configured id is taken as is; with id 0 the account is searched by
            // nature, as ResolveVatType describes.
            decision.ForcedVatType = ResolveVatType(vatTypes, aliquotaId, fallbackName);
            if (decision.ForcedVatType == null)
            {
                // The message tells apart a configured id that was not found from an account
                // lacking any class with that nature.
                return (decision, aliquotaId > 0
                    ? $"Aliquota configurata ({aliquotaId}) per {previewLabel} non trovata su FIC — aggiorna impostazioni"
                    : $"Nessuna aliquota '{fallbackName}' ({previewLabel}) trovata su FIC — inseriscila in Configurazione");
            }
        }

        return (decision, null);
    }

    private async Task<string> ResolveDocumentLanguageAsync(Order order, FattureInCloudSettings settings)
    {
        // Any setting other than English or CustomerLanguage produces Italian documents.
        switch (settings.DocumentLanguage)
        {
            case DocumentLanguage.English:
                return "en";

            case DocumentLanguage.CustomerLanguage:
                var language = await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId);
                // "== false" is true only when a culture exists and does not start with "it", so a
                // missing language or culture falls back to Italian; "it-IT" and "it-CH" stay
                // Italian.
                return language?.LanguageCulture?.StartsWith("it", StringComparison.InvariantCultureIgnoreCase) == false
                    ? "en"
                    : "it";

            default:
                return "it";
        }
    }

    private async Task<string> ResolveSku(Product product, FattureInCloudSettings settings, string attributesXml)
    {
        // Any ProductKey value other than the three listed uses the SKU. A null result becomes an
        // empty string, which the caller reads as "no code".
        return (settings.ProductKey switch
        {
            ProductKey.ManufacturerPartNumber => await _productService.FormatMpnAsync(product, attributesXml),
            ProductKey.Id => product.Id.ToString(),
            ProductKey.Gtin => await _productService.FormatGtinAsync(product, attributesXml),
            _ => await _productService.FormatSkuAsync(product, attributesXml)
        })?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Builds the FiC client for the order's billing address, together with the fiscal data collected for it.
    /// </summary>
    public async Task<(FicEntity client, FicClientData customerData)> BuildClientAsync(Order order, FattureInCloudSettings settings, IList<string> warnings)
    {
        // A missing billing address is the only case that yields no client, and BuildAsync turns
        // it into a permanent error.
        var address = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        if (address is null)
            return (null, null);

        var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
        // Italian status drives VAT prefix stripping, the default SDI code and the province
        // lookup.
        var countryCode = await GetCountryCodeAsync(address) ?? "IT";
        var italian = string.Equals(countryCode, "IT", StringComparison.InvariantCultureIgnoreCase);
        //the billing address e-mail first, the customer's one otherwise
        var email = address.Email?.Trim();
        // The customer account e-mail is used only when the billing address has none.
        if (string.IsNullOrWhiteSpace(email))
            email = customer?.Email?.Trim();
        var data = new FicClientData { CountryCode = countryCode, IsItalian = italian, Email = string.IsNullOrWhiteSpace(email) ? null : email };

        data.VatNumber = NormalizeVatNumber(await GetRawVatNumberAsync(order), italian);
        // Tax codes are normalised like VAT numbers but never lose an "IT" prefix, since italian
        // is passed as false.
        data.TaxCode = NormalizeVatNumber(await GetAttributeValueAsync(settings.TaxCodeAttributeName, address, customer), false);
        data.Pec = (await GetAttributeValueAsync(settings.PecAttributeName, address, customer))?.Trim();
        // The SDI code is trimmed and upper-cased before its format check below.
        data.SdiCode = (await GetAttributeValueAsync(settings.SdiCodeAttributeName, address, customer))?.Trim().ToUpperInvariant();

        //a VAT number, or the company name when the setting allows it, makes the client a company
        var company = string.IsNullOrWhiteSpace(address.Company) ? null : address.Company.Trim();
        // A VAT number always makes the client a company, while a company name does so only when
        // UseCompanyAsClient is on.
        data.IsCompany = !string.IsNullOrWhiteSpace(data.VatNumber) || (settings.UseCompanyAsClient && company is not null);

        var firstName = Cut(address.FirstName, 255);
        var lastName = Cut(address.LastName, 255);
        var fullName = $"{firstName} {lastName}".Trim();
        // A client always has a name: the e-mail when both names are blank, otherwise "Order
        // #<number>".
        if (string.IsNullOrWhiteSpace(fullName))
            fullName = data.Email ?? $"Order #{order.CustomOrderNumber ?? order.Id.ToString()}";

        //the e-invoice needs a recipient code: the customer's own one, or the default one for a private Italian or foreign customer
        var sdiCode = data.SdiCode is null || data.SdiCode.Length is not (6 or 7) || !data.SdiCode.All(char.IsLetterOrDigit)
            ? italian ? "0000000" : "XXXXXXX"
            : data.SdiCode;
        // Only a code that was supplied and rejected produces a warning. Example: "abc12", five
        // characters, is replaced by "0000000" for an Italian customer and "XXXXXXX" for a foreign
        // one; missing codes get the same defaults silently.
        if (!string.IsNullOrWhiteSpace(data.SdiCode) && sdiCode != data.SdiCode)
            warnings.Add($"The SDI code \"{data.SdiCode}\" is not a valid one (7 alphanumeric characters, or 6 for a company): \"{sdiCode}\" has been used instead.");

        var (province, provinceWarning) = await GetProvinceAsync(address, italian);
        if (!string.IsNullOrEmpty(provinceWarning))
            warnings.Add(provinceWarning);

        // The fixed Italian country names are preferred; an unlisted code falls back to the
        // store's country name, or null without a country id.
        var countryName = _countryIsoNames.TryGetValue(countryCode, out var defaultName)
            ? defaultName
            : address.CountryId.HasValue
                ? (await _countryService.GetCountryByIdAsync(address.CountryId.Value))?.Name
                : null;

        // Companies send no first and last name. A company flagged only through its VAT number and
        // without a company name is named after the person. The contact person is filled only when
        // both a company name and a personal name exist.
        var client = new FicEntity
        {
            Type = data.IsCompany ? "company" : "person",
            //company name for a company, personal name otherwise
            Name = Cut(data.IsCompany ? company ?? fullName : fullName, 255),
            FirstName = data.IsCompany ? null : firstName,
            LastName = data.IsCompany ? null : lastName,
            ContactPerson = data.IsCompany && company is not null && !string.IsNullOrWhiteSpace($"{firstName} {lastName}".Trim())
                ? Cut($"{firstName} {lastName}", 255)
                : null,
            VatNumber = Cut(data.VatNumber, 50),
            TaxCode = Cut(data.TaxCode, 50),
            AddressStreet = Cut(address.Address1, 255),
            AddressExtra = Cut(address.Address2, 255),
            AddressPostalCode = Cut(address.ZipPostalCode, 20),
            AddressCity = Cut(address.City, 255),
            AddressProvince = province,
            Country = Cut(countryName, 100),
            CountryIso = countryCode,
            Email = Cut(data.Email, 255),
            CertifiedEmail = Cut(data.Pec, 255),
            Phone = Cut(address.PhoneNumber, 50),
            Notes = $"Order #{order.CustomOrderNumber ?? order.Id.ToString()}"
        };

        // EInvoice is on only for invoices created as e-invoices, but EiCode is always set to the
        // validated or default code.
        client.EInvoice = settings.CreateAsEInvoice && settings.DocumentType == DocumentType.Invoice;
        client.EiCode = sdiCode;

        // Warns about an Italian e-invoice recipient that has neither VAT number nor tax code and
        // will be invoiced with a private customer code.
        if (italian && string.IsNullOrWhiteSpace(data.VatNumber) && string.IsNullOrWhiteSpace(data.TaxCode) && settings.CreateAsEInvoice && settings.DocumentType == DocumentType.Invoice)
            warnings.Add("This customer is not in the client list: it has been created with an 'invoice to private customers' code, so only an invoice can be issued. The support team kindly asks you to also request the customer's VAT number or tax code, to allow to issue the receipt instead.");

        return (client, data);
    }

    /// <summary>
    /// Resolves the two-letter province code of the address, with a warning when it had to be derived or is missing.
    /// </summary>
    private async Task<(string province, string warning)> GetProvinceAsync(Address address, bool italian)
    {
        // Addresses outside Italy always send "EE" with no warning and no lookup.
        if (!italian)
            return ("EE", null);

        var stateProvince = await _stateProvinceService.GetStateProvinceByAddressAsync(address);
        var abbreviation = stateProvince?.Abbreviation?.Trim();
        // A stored abbreviation is used only when it is exactly two letters; anything else goes to
        // the name-based fallback.
        if (!string.IsNullOrEmpty(abbreviation) && abbreviation.Length == 2 && abbreviation.All(char.IsLetter))
            return (abbreviation.ToUpperInvariant(), null);

        // The first two letters of the state name, or of the county when there is no state, become
        // the code, with a warning: "Milano" gives "MI", while "Sud Sardegna" gives "SU".
        var letters = new string((stateProvince?.Name ?? address?.County ?? string.Empty).Where(char.IsLetter).ToArray());
        if (letters.Length >= 2)
        {
            var code = letters.Substring(0, 2).ToUpperInvariant();
            return (code, $"The province \"{stateProvince?.Name ?? address?.County}\" has no two-letter abbreviation: \"{code}\" has been derived from its name, please check it.");
        }

        // Fewer than two letters means no province is sent, and a warning says so.
        return (null, "The billing address has no province: no province has been sent.");
    }

    /// <summary>
    /// Costruisce la nota di credito che annulla una fattura FIC esistente. Restituisce il
    /// documento e l'importo reso.
    /// </summary>
    public virtual (FicIssuedDocument CreditNote, decimal RefundedAmount) BuildCreditNote(
        Order order, FattureInCloudSettings settings, FicIssuedDocument invoice,
        FicRefundSync refund, int sequence, decimal? remainingAmount, IList<FicVatType> vatTypes)
    {
        // The credit note keeps the invoice's language; FicDefaults.LanguageCode is used only when
        // the invoice has none.
        var language = string.IsNullOrWhiteSpace(invoice.Language?.Code)
            ? FicDefaults.LanguageCode
            : invoice.Language.Code;

        // The price mode follows the invoice, so the credit note's items are comparable with it
        // whatever the current settings say.
        var useGross = invoice.UseGrossPrices.GetValueOrDefault();

        // Aliquote Iva correnti, sostituite da quelle presenti nei righi della fattura.
        var vatRates = (vatTypes ?? [])
            .Where(vatType => vatType.Id.HasValue)
            .GroupBy(vatType => vatType.Id!.Value)
            .ToDictionary(group => group.Key, group => group.First().Value ?? decimal.Zero);

        // Rates stored on the invoice's own items replace the current account rates for the same
        // ids, so a class whose rate changed since then is reversed at the invoiced rate.
        foreach (var item in invoice.ItemsList ?? [])
            if (item.Vat?.Id is { } oldVatId && item.Vat.Value is { } oldRate)
                vatRates[oldVatId] = oldRate;

        // Storno pieno senza insoluto: i righi convertiti dalla fattura.
        var voidAll = refund.RefundType != FicRefundType.Partial && !remainingAmount.HasValue;

        // Two paths fill these items: a full void without any remaining amount copies the invoice
        // rows, and every other case splits a target amount over the invoice's VAT classes.
        var items = new List<FicDocumentItem>();
        decimal total;

        // In the copy path every row keeps its product, quantity, price in the invoice's mode,
        // discount and VAT id, and the total is the invoice gross, or the rounded refund amount
        // when the invoice has no gross.
        if (voidAll && invoice.ItemsList?.Any() == true)
        {
            foreach (var source in invoice.ItemsList)
            {
                items.Add(new FicDocumentItem
                {
                    ProductId = source.ProductId,
                    Code = source.Code,
                    Name = source.Name,
                    Description = source.Description,
                    Qty = source.Qty,
                    Measure = source.Measure,
                    NetPrice = useGross ? null : source.NetPrice,
                    GrossPrice = useGross ? source.GrossPrice : null,
                    Discount = source.Discount,
                    Vat = new FicVatType { Id = source.Vat?.Id }
                });
            }

            total = invoice.AmountGross ?? Round2(refund.Amount);
        }
        else
        {
            // Importo ripartito per aliquota Iva in proporzione ai righi della fattura.
            var groups = (invoice.ItemsList ?? [])
                .Where(item => item.Vat?.Id.HasValue == true)
                .GroupBy(item => item.Vat!.Id!.Value)
                .Select(group => (
                    VatTypeId: group.Key,
                    Rate: vatRates.TryGetValue(group.Key, out var rate) ? rate : decimal.Zero,
                    Gross: group.Sum(item => GetItemGross(item, useGross, vatRates))))
                .Where(group => group.Gross > decimal.Zero)
                .OrderByDescending(group => group.Gross)
                .ToList();

            // A remaining amount, when given, takes the place of the refund amount as the value to
            // credit.
            var target = Round2(remainingAmount ?? refund.Amount);
            // The zero-rate class is resolved only when account classes were supplied, and is used
            // only when no group exists or as the rounding line's class.
            var zeroRateVat = vatTypes is null ? null : ResolveVatType(vatTypes, settings.ZeroRateVatTypeId,
                FicDefaults.ZeroRateVatKey);
            // With no invoice rows to split over, a single zero-rate group takes the whole target,
            // and its id is 0 when the account has no such class.
            if (!groups.Any())
                groups.Add((zeroRateVat?.Id ?? 0, decimal.Zero, target));

            var totalGross = groups.Sum(group => group.Gross);
            var remaining = target;
            var itemText = FicDocumentTexts.Get(language, FicConstants.TextRefundItem);

            // Example: 50.00 over groups of 300.00 at 22% and 100.00 at 10%. The first gets 37.50
            // and the last the remaining 12.50; in net mode these become 30.74 and 11.36, and
            // SimulateTotal gives 30.74 + 6.76 + 11.36 + 1.14 = 50.00, so no drift is left.
            for (var index = 0; index < groups.Count; index++)
            {
                var amount = index == groups.Count - 1
                    ? remaining
                    : Round2(target * groups[index].Gross / totalGross);
                remaining -= amount;
                // Groups whose share rounds to zero get no row, but the last group still receives
                // whatever the others left.
                if (amount == decimal.Zero)
                    continue;

                // In net mode the gross share is converted to a net price at the group's rate; in
                // gross mode the share is sent as it is.
                var net = useGross ? amount : Round2(amount * 100.0m / (100.0m + groups[index].Rate));
                items.Add(ToAmountItem(
                    groups.Count > 1 ? itemText + FicDefaults.RatePrefix + FicDocumentTexts.FormatRate(language, groups[index].Rate) + FicDefaults.RateSuffix
                                       : itemText,
                    net, groups[index].VatTypeId, useGross));
            }

            // The drift is the target minus what FIC would compute from the rows, using the same
            // per-rate rounding as SimulateTotal.
            var drift = target - SimulateTotal(items, useGross, vatRates);
            // Net mode only: each taxed row in turn is nudged by +0.01 and then by -0.01, and the
            // first nudge that brings the simulated total to the target is kept; rows where
            // neither works are restored.
            if (drift != decimal.Zero && !useGross)
            {
                // Scarto di arrotondamento da ripartire su una riga imponibile.
                foreach (var item in items.Where(item => item.NetPrice.HasValue && GetItemRate(item, vatRates) > decimal.Zero))
                {
                    var original = item.NetPrice!.Value;
                    foreach (var adjust in new[] { 0.01m, -0.01m })
                    {
                        item.NetPrice = original + adjust;
                        if (target - SimulateTotal(items, useGross, vatRates) == decimal.Zero)
                            break;
                        item.NetPrice = original;
                    }

                    drift = target - SimulateTotal(items, useGross, vatRates);
                    if (drift == decimal.Zero)
                        break;
                }
            }

            // Any drift left becomes a rounding row on a zero-rate group when one exists,
            // otherwise on the zero-rate class, and as a last resort on the largest group.
            if (drift != decimal.Zero)
            {
                // Residuo non assorbito dai righi: riga di rettifica.
                var adjustVatId = groups.FirstOrDefault(group => group.Rate == decimal.Zero).VatTypeId;
                if (groups.All(group => group.Rate != decimal.Zero))
                    adjustVatId = zeroRateVat?.Id ?? groups.First().VatTypeId;

                items.Add(ToAmountItem(
                    FicDocumentTexts.Get(language, FicConstants.TextRoundingAdjustment),
                    drift, adjustVatId, useGross));
            }

            // In the split path the credit note total is the target itself, rounding row included.
            total = target;
        }

        // The invoice reference uses its number and numeration when positive, otherwise its FIC
        // id.
        var number = FormatNumber(invoice.Number, invoice.Numeration) ?? invoice.Id?.ToString();
        var reason = refund.RefundType == FicRefundType.Void
            ? FicConstants.TextVoidCreditNote
            : FicConstants.TextPartialCreditNote;

        var text = FicDocumentTexts.Format(language, reason, number, order.CustomOrderNumber);
        // The second and later credit notes for the same refund context get a sequence suffix, so
        // their visible texts differ.
        if (sequence > 1)
            text = text + $"{FicDefaults.SequenceSeparator}{sequence}";

        var paymentMapping = FicPaymentMapping.Find(settings.PaymentMethodMappings, order.PaymentMethodSystemName);
        // As in BuildAsync, a positive mapped account wins over the default account.
        var paymentAccountId = paymentMapping?.PaymentAccountId > 0
            ? paymentMapping.PaymentAccountId : settings.DefaultPaymentAccountId;
        var today = FicHttpClient.GetItalianToday();

        // Annullamento di un ordine non pagato: la nota di credito
        // resta senza incasso registrato.
        var paid = refund.RefundType != FicRefundType.Void
            || IsPaid(order) || order.PaymentStatus == PaymentStatus.Refunded;

        // Only a void of an order that was neither paid, partially refunded nor refunded stays
        // without a recorded payment; every other refund type counts as paid.
        var payment = new FicDocumentPayment
        {
            Amount = total,
            DueDate = FicHttpClient.FormatDate(today),
            Status = FicConstants.StatusNotPaid
        };
        // A paid credit note is dated and settled today, and only when a payment account is known.
        if (paid && paymentAccountId > 0)
        {
            payment.Status = FicConstants.StatusPaid;
            payment.PaidDate = FicHttpClient.FormatDate(today);
            payment.PaymentAccount = new FicPaymentAccount { Id = paymentAccountId };
        }

        // The invoice's client is copied field by field into a new entity. The e-invoice data
        // points back to the invoice's number and date, and the payment method id is reused when
        // the invoice had one.
        var creditNote = new FicIssuedDocument
        {
            Type = FicConstants.TypeCreditNote,
            Entity = invoice.Entity is null ? null : new FicEntity
            {
                Id = invoice.Entity.Id,
                Type = invoice.Entity.Type,
                Name = invoice.Entity.Name,
                FirstName = invoice.Entity.FirstName,
                LastName = invoice.Entity.LastName,
                ContactPerson = invoice.Entity.ContactPerson,
                VatNumber = invoice.Entity.VatNumber,
                TaxCode = invoice.Entity.TaxCode,
                AddressStreet = invoice.Entity.AddressStreet,
                AddressExtra = invoice.Entity.AddressExtra,
                AddressPostalCode = invoice.Entity.AddressPostalCode,
                AddressCity = invoice.Entity.AddressCity,
                AddressProvince = invoice.Entity.AddressProvince,
                Country = invoice.Entity.Country,
                CountryIso = invoice.Entity.CountryIso,
                Email = invoice.Entity.Email,
                CertifiedEmail = invoice.Entity.CertifiedEmail,
                Phone = invoice.Entity.Phone,
                EInvoice = invoice.Entity.EInvoice,
                EiCode = invoice.Entity.EiCode
            },
            Date = FicHttpClient.FormatDate(today),
            Currency = new FicCurrency { Id = FicDefaults.CurrencyId },
            Language = GetFicLanguage(language),
            Subject = GetRefundSubject(order, refund, null),
            VisibleSubject = Cut(text, FattureInCloudDefaults.MaxSubjectLength),
            UseGrossPrices = useGross,
            EInvoice = invoice.EInvoice == true,
            EiData = invoice.EInvoice != true ? null : new FicEiData
            {
                VatKind = invoice.EiData?.VatKind ?? FicDefaults.VatKind,
                PaymentMethod = invoice.EiData?.PaymentMethod ?? (string.IsNullOrWhiteSpace(settings.EInvoicePaymentCode)
                    ? FicDefaults.EInvoicePaymentMethod
                    : settings.EInvoicePaymentCode.Trim()),
                InvoiceNumber = number,
                InvoiceDate = invoice.Date
            },
            PaymentMethod = invoice.PaymentMethod?.Id is { } paymentMethodId
                ? new FicPaymentMethod { Id = paymentMethodId } : null,
            ItemsList = items,
            PaymentsList = [payment]
        };

        // The total returned is the amount credited: the invoice gross for a full copy, the target
        // for a split.
        return (creditNote, total);
    }
}
