using MelveVo.Plugin.Misc.FattureInCloud;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Models;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.FattureInCloud.Controllers;

public partial class FattureInCloudSettingsController : BaseAdminController
{
    /// <summary>
    /// Collects configuration warnings: a primary currency other than the expected one, the configured setting
    /// names that do not match any customer attribute, the configured payment method mappings that are neither
    /// nopCommerce nor Fatture in Cloud payment method names, the account plan and license status, an e-invoice
    /// configuration that is only partially enabled and VAT types that are not available on the connected account.
    /// </summary>
    private async Task<IList<string>> GetConfigurationWarningsAsync(FattureInCloudSettings settings, IList<string> attributeNames,
        bool isConnected, IList<FicVatType>? vatTypes)
    {
        var warnings = new List<string>();

        async Task AddWarningAsync(string resourceKey, params object[] args)
        {
            warnings.Add(string.Format(await _localization.GetResourceAsync(resourceKey), args));
        }

        //a custom currency code maps all the documents to it
        var primaryCurrencyCode = await _client.GetPrimaryCurrencyCodeAsync();

        if (!string.Equals(primaryCurrencyCode, FattureInCloudDefaults.EuroCurrencyCode, StringComparison.InvariantCultureIgnoreCase))
            await AddWarningAsync("Plugins.Misc.MelveVo.FattureInCloud.Configuration.CurrencyCodeMapsAllDocuments",
                primaryCurrencyCode);

        foreach (var name in new[] { settings.TaxCodeAttributeName, settings.PecAttributeName, settings.SdiCodeAttributeName }
            .Where(name => !string.IsNullOrWhiteSpace(name)))
        {
            if (attributeNames.Contains(name.Trim(), StringComparer.InvariantCultureIgnoreCase))
                continue;

            await AddWarningAsync("Plugins.Misc.MelveVo.FattureInCloud.Configuration.AttributeNameNotFound",
                name.Trim());
        }

        //method names that match neither a nopCommerce payment method nor a Fatture in Cloud one are reported
        var (_, warnedMethodNames) = FicPaymentMapping.Parse(settings.PaymentMethodMappings);

        if (warnedMethodNames.Any())
            await AddWarningAsync("Plugins.Misc.MelveVo.FattureInCloud.Configuration.PaymentMethodMappingNotFound",
                string.Join(", ", warnedMethodNames));

        if (!isConnected)
            return warnings;

        var isEInvoiceEligible = settings.CreateAsEInvoice && settings.DocumentType == DocumentType.Invoice;

        if (string.Equals(settings.CompanyPlan, FattureInCloudDefaults.ProfessionalCompanyPlan, StringComparison.InvariantCultureIgnoreCase))
            await AddWarningAsync("Plugins.Misc.MelveVo.FattureInCloud.Configuration.ProfessionalRequired");

        if (settings.LicenseExpireOnUtc.HasValue && settings.LicenseExpireOnUtc.Value < DateTime.UtcNow.AddDays(30))
            await AddWarningAsync("Plugins.Misc.MelveVo.FattureInCloud.Configuration.LicenseExpiringSoon",
                settings.LicenseExpireOnUtc.Value.ToString(FattureInCloudDefaults.DateFormat));

        if (isEInvoiceEligible && !settings.EInvoiceFunction)
            await AddWarningAsync("Plugins.Misc.MelveVo.FattureInCloud.Configuration.ReverseChargeDisabled");

        if (settings.DefaultPaymentAccountId <= 0 && !FicPaymentMapping.Parse(settings.PaymentMethodMappings).Item1.Values
            .Any(mapping => mapping.PaymentAccountId > 0))
            await AddWarningAsync("Plugins.Misc.MelveVo.FattureInCloud.Configuration.PaymentActionRequiresDefaultAccountId");

        if (isEInvoiceEligible && !settings.SendEInvoiceToSdi)
            await AddWarningAsync("Plugins.Misc.MelveVo.FattureInCloud.Configuration.EInvoiceRequiresAddress");

        if (vatTypes?.Any() != true)
            return warnings;

        var configuredTypes = new List<(int VatTypeId, string SettingName, string NeededBy)>
        {
            (settings.ZeroRateVatTypeId, nameof(settings.ZeroRateVatTypeId), "NeededByTaxExemptVatType"),
            (settings.IntraEuGoodsVatTypeId, nameof(settings.IntraEuGoodsVatTypeId), "NeededByReverseCharge"),
            (settings.IntraEuServicesVatTypeId, nameof(settings.IntraEuServicesVatTypeId), "NeededByReverseCharge"),
            (settings.ExportGoodsVatTypeId, nameof(settings.ExportGoodsVatTypeId), "NeededByReverseCharge"),
            //the services outside the EU share the first identifier of the intra-EU services
            (settings.ExportServicesVatTypeId, nameof(settings.IntraEuServicesVatTypeId), "NeededByReverseCharge")
        };

        //a taxable regime relies on the Lump Sum (forfettario) VAT type on its taxable rows
        if (settings.TaxRegime == TaxRegime.Forfettario)
            configuredTypes.Add((settings.ForfettarioVatTypeId, nameof(settings.ForfettarioVatTypeId), "NeededByTaxableForfettarioRegime"));

        foreach (var (vatTypeId, settingName, neededByKey) in configuredTypes)
        {
            if (FicInvoiceBuilder.ResolveVatType(vatTypes, vatTypeId, settingName) != null)
                continue;

            var neededBy = await _localization.GetResourceAsync(string.Concat("Plugins.Misc.MelveVo.FattureInCloud.Configuration.", neededByKey));

            await AddWarningAsync("Plugins.Misc.MelveVo.FattureInCloud.Configuration.VatTypeNotFound",
                settingName, neededBy);
        }

        return warnings;
    }

    /// <summary>
    /// Publishes an error notification with the license message, if any.
    /// </summary>
    private async Task TrySendLicenseNotificationAsync()
    {
        var warning = await _license.GetMessageAboutLicenceAsync();

        if (!string.IsNullOrEmpty(warning))
            _notifications.ErrorNotification(warning);
    }
}
