using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Produces the not-yet-saved document draft of an order.
/// </summary>
public partial class FicInvoiceBuilder
{
    /// <summary>
    /// Builds the FiC client for the order's billing address, together with the fiscal data collected for it.
    /// </summary>
    public async Task<(FicEntity client, FicClientData customerData)> BuildClientAsync(Order order, FattureInCloudSettings settings, IList<string> warnings)
    {
        var address = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        if (address is null)
            return (null, null);

        var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
        var countryCode = await GetCountryCodeAsync(address) ?? "IT";
        var italian = string.Equals(countryCode, "IT", StringComparison.InvariantCultureIgnoreCase);
        //the billing address e-mail first, the customer's one otherwise
        var email = address.Email?.Trim();
        if (string.IsNullOrWhiteSpace(email))
            email = customer?.Email?.Trim();
        var data = new FicClientData { CountryCode = countryCode, IsItalian = italian, Email = string.IsNullOrWhiteSpace(email) ? null : email };

        data.VatNumber = NormalizeVatNumber(await GetRawVatNumberAsync(order), italian);
        data.TaxCode = NormalizeVatNumber(await GetAttributeValueAsync(settings.TaxCodeAttributeName, address, customer), false);
        data.Pec = (await GetAttributeValueAsync(settings.PecAttributeName, address, customer))?.Trim();
        data.SdiCode = (await GetAttributeValueAsync(settings.SdiCodeAttributeName, address, customer))?.Trim().ToUpperInvariant();

        //a VAT number, or the company name when the setting allows it, makes the client a company
        var company = string.IsNullOrWhiteSpace(address.Company) ? null : address.Company.Trim();
        data.IsCompany = !string.IsNullOrWhiteSpace(data.VatNumber) || (settings.UseCompanyAsClient && company is not null);

        var firstName = Cut(address.FirstName, 255);
        var lastName = Cut(address.LastName, 255);
        var fullName = $"{firstName} {lastName}".Trim();
        if (string.IsNullOrWhiteSpace(fullName))
            fullName = data.Email ?? $"Order #{order.CustomerId}";

        //the e-invoice needs a recipient code: the customer's own one, or the default one for a private Italian or foreign customer
        var sdiCode = data.SdiCode is null || data.SdiCode.Length is not (6 or 7) || !data.SdiCode.All(char.IsLetterOrDigit)
            ? italian ? "0000000" : "XXXXXXX"
            : data.SdiCode;
        if (!string.IsNullOrWhiteSpace(data.SdiCode) && sdiCode != data.SdiCode)
            warnings.Add($"The SDI code \"{data.SdiCode}\" is not a valid one (7 alphanumeric characters, or 6 for a company): \"{sdiCode}\" has been used instead.");

        var (province, provinceWarning) = await GetProvinceAsync(address, italian);
        if (!string.IsNullOrEmpty(provinceWarning))
            warnings.Add(provinceWarning);

        var countryName = _countryIsoNames.TryGetValue(countryCode, out var defaultName)
            ? defaultName
            : address.CountryId.HasValue
                ? (await _countryService.GetCountryByIdAsync(address.CountryId.Value))?.Name
                : null;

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
            Notes = $"Order #{order.CustomerId}"
        };

        client.EInvoice = settings.CreateAsEInvoice && settings.DocumentType == DocumentType.Invoice;
        client.EiCode = sdiCode;

        if (italian && string.IsNullOrWhiteSpace(data.VatNumber) && string.IsNullOrWhiteSpace(data.TaxCode) && settings.CreateAsEInvoice && settings.DocumentType == DocumentType.Invoice)
            warnings.Add("This customer is not in the client list: it has been created with an 'invoice to private customers' code, so only an invoice can be issued. The support team kindly asks you to also request the customer's VAT number or tax code, to allow to issue the receipt instead.");

        return (client, data);
    }

    /// <summary>
    /// Resolves the two-letter province code of the address, with a warning when it had to be derived or is missing.
    /// </summary>
    private async Task<(string province, string warning)> GetProvinceAsync(Address address, bool italian)
    {
        if (!italian)
            return ("EE", null);

        var stateProvince = await _stateProvinceService.GetStateProvinceByAddressAsync(address);
        var abbreviation = stateProvince?.Abbreviation?.Trim();
        if (!string.IsNullOrEmpty(abbreviation) && abbreviation.Length == 2 && abbreviation.All(char.IsLetter))
            return (abbreviation.ToUpperInvariant(), null);

        var letters = new string((stateProvince?.Name ?? address?.County ?? string.Empty).Where(char.IsLetter).ToArray());
        if (letters.Length >= 2)
        {
            var code = letters.Substring(0, 2).ToUpperInvariant();
            return (code, $"The province \"{stateProvince?.Name ?? address?.County}\" has no two-letter abbreviation: \"{code}\" has been derived from its name, please check it.");
        }

        return (null, "The billing address has no province: no province has been sent.");
    }
}
