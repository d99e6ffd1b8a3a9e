using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Helpers that translate a nopCommerce order (and its customer/address data) into the Italian
/// documents modelled by the Fatture in Cloud API.
/// </summary>
public partial class FicInvoiceBuilder
{
    private readonly CurrencySettings _currencySettings;
    private readonly IAddressService _addressService;
    private readonly IAttributeParser<AddressAttribute, AddressAttributeValue> _addressAttributeParser;
    private readonly IAttributeService<AddressAttribute, AddressAttributeValue> _addressAttributeService;
    private readonly IAttributeParser<CustomerAttribute, CustomerAttributeValue> _customerAttributeParser;
    private readonly IAttributeService<CustomerAttribute, CustomerAttributeValue> _customerAttributeService;
    private readonly ICountryService _countryService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly IFicTaxMappingService _taxMappingService;
    private readonly IGiftCardService _giftCardService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderService _orderService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IProductService _productService;
    private readonly IRewardPointService _rewardPointService;
    private readonly IStateProvinceService _stateProvinceService;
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
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Checks whether an order counts as paid for invoicing purposes: paid or
    /// partially refunded both mean the customer effectively paid.
    /// </summary>
    public static bool IsPaid(Order order)
    {
        return order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded;
    }

    /// <summary>
    /// Converts html text into plain text with one trimmed, non-empty part per line.
    /// </summary>
    public static string ToPlainText(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        var result = a.Replace(html, "\n");
        result = b.Replace(result, string.Empty);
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
        return string.IsNullOrWhiteSpace(text) ? null : CommonHelper.EnsureMaximumLength(text.Trim(), maxLength);
    }

    /// <summary>
    /// Builds the deterministic FIC subject of an order invoice.
    /// </summary>
    public static string GetOrderSubject(Order order, string marker)
    {
        var number = order.CustomOrderNumber ?? order.Id.ToString();

        return $"Numero Ordine: {number}, Store #{order.StoreId}, Id #{order.Id}, {marker!}".Trim();
    }

    /// <summary>
    /// Builds the deterministic FIC subject of a credit note.
    /// </summary>
    public static string GetRefundSubject(Order order, FicRefundSync refund, string marker)
    {
        var orderNumber = order?.CustomOrderNumber ?? refund.OrderId.ToString();

        return $"Credit note #{refund.Id} for Order Number: {orderNumber}, {marker!}".Trim();
    }

    /// <summary>
    /// Formats the FIC document number (e.g. 41) joined to its numeration (e.g. "/A", giving "41/A").
    /// </summary>
    public static string FormatNumber(int? number, string numeration)
    {
        if (!number.HasValue || number.Value <= 0)
        {
            return null;
        }

        return number.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + numeration?.Trim();
    }

    /// <summary>
    /// Checks whether a two letter country code belongs to the European Union.
    /// </summary>
    public static bool IsEuCountry(string countryCode)
    {
        return !string.IsNullOrWhiteSpace(countryCode) && c.Contains(countryCode);
    }

    /// <summary>
    /// Checks whether a VAT class can be sent to the API (exists and not disabled).
    /// </summary>
    protected static bool IsUsable(FicVatType vatType)
    {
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
        if (vatTypes == null || !vatTypes.Any())
        {
            return null;
        }

        if (vatTypeId > 0)
        {
            return vatTypes.FirstOrDefault(vatType => vatType.Id == vatTypeId);
        }

        var usableTypes = vatTypes.Where(vatType => IsUsable(vatType) && bdw(vatType)).ToList();

        //exact nature match, preferring VAT classes valid for e-invoicing
        var exact = usableTypes
            .Where(vatType => string.Equals(vatType.EiType?.Trim(), nature, StringComparison.InvariantCultureIgnoreCase))
            .OrderByDescending(vatType => vatType.EInvoice == true)
            .ThenByDescending(vatType => vatType.Default == true)
            .FirstOrDefault();
        if (exact != null)
        {
            return exact;
        }

        //generic match on the nature group (e.g. N3.2 -> N3) for classes not tagged with the precise nature
        var group = nature.Length >= 2 ? nature[..2] : nature;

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
        if (vatType == null)
        {
            return "(non mappata)";
        }

        var percentage = vatType.Value.GetValueOrDefault().ToString("G29", System.Globalization.CultureInfo.InvariantCulture);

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
        switch (_taxSettings.TaxBasedOn)
        {
            case TaxBasedOn.ShippingAddress:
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
                address = await _addressService.GetAddressByIdAsync(_taxSettings.DefaultTaxAddressId);
                break;
        }

        return address ?? await _addressService.GetAddressByIdAsync(order.BillingAddressId);
    }

    /// <summary>
    /// Resolves the uppercased two letter ISO code of the address country.
    /// </summary>
    protected virtual async Task<string> GetCountryCodeAsync(Address address)
    {
        if (address?.CountryId is null or 0)
        {
            return null;
        }

        var country = await _countryService.GetCountryByIdAsync(address.CountryId.Value);

        return country?.TwoLetterIsoCode?.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Resolves the raw VAT number, preferring the order value over the customer one.
    /// </summary>
    protected virtual async Task<string> GetRawVatNumberAsync(Order order)
    {
        if (!string.IsNullOrWhiteSpace(order.VatNumber))
        {
            return order.VatNumber;
        }

        var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);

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

        var result = new string(vatNumber.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        if (italian && result.StartsWith("IT", StringComparison.Ordinal) && result.Length > 2)
        {
            result = result[2..];
        }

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
        if (string.IsNullOrWhiteSpace(attributeName))
        {
            return null;
        }

        var name = attributeName.Trim();

        //1) address specific attributes
        if (!string.IsNullOrWhiteSpace(address?.CustomAttributes))
        {
            var attributes = await _addressAttributeParser.ParseAttributesAsync(address.CustomAttributes);
            var attribute = attributes.FirstOrDefault(item => string.Equals(item.Name?.Trim(), name, StringComparison.InvariantCultureIgnoreCase));

            if (attribute is not null)
            {
                var selectedValues = _addressAttributeParser.ParseValues(address.CustomAttributes, attribute.Id);
                var texts = new List<string>();

                foreach (var value in selectedValues.Where(to => !string.IsNullOrWhiteSpace(to)))
                {
                    if (attribute.ShouldHaveValues && int.TryParse(value, out var id))
                    {
                        texts.Add((await _addressAttributeService.GetAttributeValueByIdAsync(id))?.Name ?? value);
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

        //2) customer attributes
        if (!string.IsNullOrWhiteSpace(customer?.CustomCustomerAttributesXML))
        {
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

        return null;
    }

    /// <summary>
    /// Lists the distinct names of the custom address and customer attributes.
    /// </summary>
    public virtual async Task<IList<string>> GetAttributeNamesAsync()
    {
        var addressAttributes = await _addressAttributeService.GetAllAttributesAsync();
        var customerAttributes = await _customerAttributeService.GetAllAttributesAsync();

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
        if (string.IsNullOrWhiteSpace(order.PaymentMethodSystemName))
        {
            return string.Empty;
        }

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
        return settings.InvoiceDateSource switch
        {
            InvoiceDateSource.OrderCreated => FicHttpClient.ToItalianDate(order.CreatedOnUtc),

            InvoiceDateSource.OrderPaid => FicHttpClient.ToItalianDate(order.PaidDateUtc ?? order.CreatedOnUtc),

            _ => FicHttpClient.GetItalianToday()
        };
    }
}
