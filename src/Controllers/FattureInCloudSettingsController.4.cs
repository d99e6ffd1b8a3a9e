using System.Text.Json;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Models;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Http.Extensions;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.FattureInCloud.Controllers;

/// <summary>
/// Backs the plugin's configuration page in the NopCommerce admin UI.
/// </summary>
public partial class FattureInCloudSettingsController : BaseAdminController
{
    /// <summary>
    /// Builds the plugin configuration model, pre-populated with the stored settings,
    /// connection status and every dropdown list shown by the form. Under a store scope
    /// the per-store override flags are filled in as well.
    /// </summary>
    /// <param name="storeScope">
    /// Nop store identifier providing the per-store configuration context; zero or omitted
    /// for the global configuration.
    /// </param>
    public async Task<ConfigurationModel> Configure(int storeScope = 0)
    {
        // Log retention, debug output and the serial number are always read from the
        // global configuration.
        var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(storeScope);
        var globalSettings = storeScope > 0
            ? await _settingService.LoadSettingAsync<FattureInCloudSettings>(0)
            : settings;

        var deleteButtonText = await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.FattureInCloud.RemoveSelected");
        var deleteConfirmMessage = await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.FattureInCloud.RemoveSelected.Confirm");

        var token = await _ficTokenProvider.GetTokenAsync(storeScope);
        var isConnected = await _ficConnectionService.IsConnectedAsync(settings, storeScope);
        var hasToken = token.HasToken;

        var model = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            Enabled = settings.Enabled,
            AuthModeId = (int)settings.AuthMode,
            HasManualToken = !string.IsNullOrWhiteSpace(settings.ManualAccessToken),
            ClientId = settings.ClientId,
            HasClientSecret = !string.IsNullOrWhiteSpace(settings.ClientSecret),
            RedirectUrl = _ficConnectionService.GetRedirectUrl(),
            CompanyId = settings.CompanyId,
            HasToken = hasToken,
            IsConnected = isConnected,
            CompanyName = settings.CompanyName,
            CompanyVatNumber = settings.CompanyVatNumber,
            CompanyPlan = settings.CompanyPlan,
            LicenseExpireOn = settings.LicenseExpireOnUtc,
            EInvoiceFunction = settings.EInvoiceFunction,
            ConnectionCheckedOn = await ToLocalDateTimeAsync(settings.ConnectionCheckedOnUtc),
            AccessTokenExpiresOn = settings.AuthMode == FicAuthMode.OAuth ? await ToLocalDateTimeAsync(token.AccessTokenExpiresOnUtc) : null,
            DocumentTypeId = (int)settings.DocumentType,
            ExportTriggerId = (int)settings.ExportTrigger,
            ExportFromDateUtc = settings.ExportFromDateUtc,
            SelectedExcludedPaymentMethods = (settings.ExcludedPaymentMethods ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList(),
            SkipZeroTotalOrders = settings.SkipZeroTotalOrders,
            MaxUploadAttempts = settings.MaxUploadAttempts,
            Numeration = settings.Numeration,
            InvoiceDateSourceId = (int)settings.InvoiceDateSource,
            TaxModeId = (int)settings.TaxMode,
            DocumentLanguageId = (int)settings.DocumentLanguage,
            TemplateId = settings.TemplateId,
            VisibleSubject = settings.VisibleSubject,
            DocumentNotes = settings.DocumentNotes,
            UnitName = settings.UnitName,
            PaymentTermDays = settings.PaymentTermDays,
            VerifyTotals = settings.VerifyTotals,
            ClientModeId = (int)settings.ClientMode,
            UseCompanyAsClient = settings.UseCompanyAsClient,
            TaxCodeAttributeName = settings.TaxCodeAttributeName,
            PecAttributeName = settings.PecAttributeName,
            SdiCodeAttributeName = settings.SdiCodeAttributeName,
            ItemSyncModeId = (int)settings.ItemSyncMode,
            ProductKeyId = (int)settings.ProductKey,
            TaxRegimeId = (int)settings.TaxRegime,
            SalesTypeId = (int)settings.SalesType,
            ZeroRateVatTypeId = settings.ZeroRateVatTypeId,
            ForfettarioVatTypeId = settings.ForfettarioVatTypeId,
            IntraEuGoodsVatTypeId = settings.IntraEuGoodsVatTypeId,
            IntraEuServicesVatTypeId = settings.IntraEuServicesVatTypeId,
            ExportGoodsVatTypeId = settings.ExportGoodsVatTypeId,
            ExportServicesVatTypeId = settings.ExportServicesVatTypeId,
            ApplyStampDuty = settings.ApplyStampDuty,
            StampDutyAmount = settings.StampDutyAmount,
            DefaultPaymentMethodId = settings.DefaultPaymentMethodId,
            DefaultPaymentAccountId = settings.DefaultPaymentAccountId,
            PaymentMethodMappings = settings.PaymentMethodMappings,
            EInvoicePaymentCode = settings.EInvoicePaymentCode,
            MarkOrdersPaid = settings.MarkOrdersPaid,
            SyncRefunds = settings.SyncRefunds,
            VoidCancelledOrders = settings.VoidCancelledOrders,
            AddInvoiceToOrderNotes = settings.AddInvoiceToOrderNotes,
            SendInvoiceEmail = settings.SendInvoiceEmail,
            MessageTemplateId = (await _messageTemplateService.GetMessageTemplatesByNameAsync(FattureInCloudMessageTemplateInstaller.TemplateName))
                .FirstOrDefault()?.Id ?? 0,
            CreateAsEInvoice = settings.CreateAsEInvoice,
            SendEInvoiceToSdi = settings.SendEInvoiceToSdi,
            VerifyEInvoiceXml = settings.VerifyEInvoiceXml,
            EInvoiceDryRun = settings.EInvoiceDryRun,
            LogRetentionDays = globalSettings.LogRetentionDays,
            showDebugInfo = globalSettings.showDebugInfo,
            SerialNumber = globalSettings.SerialNumber,
            LogModeId = (int)settings.LogMode,
            LicenseStatus = await _licenseService.GetLicenseStatusAsync(),
            StoreUrl = await _licenseService.GetStoreUrlAsync(),
            TrialPeriodEnd = _licenseService.GetTrialPeriodEnd(),
            AvailableAuthModes = await EnumItems<FicAuthMode>(settings.AuthMode),
            AvailableDocumentTypes = await EnumItems<DocumentType>(settings.DocumentType),
            AvailableExportTriggers = await EnumItems<ExportTrigger>(settings.ExportTrigger),
            AvailableInvoiceDateSources = await EnumItems<InvoiceDateSource>(settings.InvoiceDateSource),
            AvailableTaxModes = await EnumItems<TaxMode>(settings.TaxMode),
            AvailableDocumentLanguages = await EnumItems<DocumentLanguage>(settings.DocumentLanguage),
            AvailableClientModes = await EnumItems<ClientMode>(settings.ClientMode),
            AvailableItemSyncModes = await EnumItems<ItemSyncMode>(settings.ItemSyncMode),
            AvailableProductKeys = await EnumItems<ProductKey>(settings.ProductKey),
            AvailableTaxRegimes = await EnumItems<TaxRegime>(settings.TaxRegime),
            AvailableSalesTypes = await EnumItems<SalesType>(settings.SalesType),
            AvailableLogModes = await EnumItems<IntegrationLogMode>(settings.LogMode),
        };

        var listErrors = new List<string>();
        var availableVatTypes = new List<FicVatType>();

        if (hasToken)
        {
            var (companies, companiesError) = await _ficConnectionService.GetCompaniesAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(companiesError))
            {
                listErrors.Add(companiesError);
            }

            model.AvailableCompanies = companies.OrderBy(company => company.Name)
                .Select(company => new SelectListItem($"{company.Name} ({company.Id})", company.Id?.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList();
        }

        if (settings.CompanyId > 0)
        {
            EnsureSelectedOption(model.AvailableCompanies, settings.CompanyId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        model.AvailableCompanies.Insert(0, new SelectListItem(deleteButtonText, InvariantNone));

        if (isConnected)
        {
            // VAT types, payment methods, payment accounts and templates are read-only lookups
            // from the connected account; each failure is collected and shown once.
            var (vatTypes, vatTypesError) = await _ficConnectionService.GetVatTypesAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(vatTypesError))
            {
                listErrors.Add(vatTypesError);
            }

            availableVatTypes = vatTypes.ToList();

            var (ficPaymentMethods, ficPaymentMethodsError) = await _ficConnectionService.GetPaymentMethodsAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(ficPaymentMethodsError))
            {
                listErrors.Add(ficPaymentMethodsError);
            }

            model.AvailableFicPaymentMethods = ficPaymentMethods.Where(method => method.Id.HasValue).OrderBy(method => method.Name)
                .Select(method => new SelectListItem(method.Name, method.Id!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList();
            // Entries are "id||name" pairs for the payment method mapping editor.
            model.PaymentMethodList = ficPaymentMethods.Where(method => method.Id.HasValue)
                .Select(method => $"{method.Id}||{method.Name}{(string.IsNullOrWhiteSpace(method.EiPaymentMethod) ? string.Empty : $" — eI: {method.EiPaymentMethod}")}").ToList();

            var (paymentAccounts, paymentAccountsError) = await _ficConnectionService.GetPaymentAccountsAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(paymentAccountsError))
            {
                listErrors.Add(paymentAccountsError);
            }

            model.AvailableFicPaymentAccounts = paymentAccounts.Where(account => account.Id.HasValue).OrderBy(account => account.Name)
                .Select(account => new SelectListItem(account.Name, account.Id!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList();
            model.PaymentAccountList = paymentAccounts.Where(account => account.Id.HasValue)
                .Select(account => $"{account.Id}||{account.Name}").ToList();

            // Templates are looked up for the configured document type.
            var templateResourceName = settings.DocumentType != DocumentType.Receipt
                ? "MelveVo.Plugin.Misc.FattureInCloud.Field.TemplateId.Hint.requires.token"
                : "MelveVo.Plugin.Misc.FattureInCloud.Field.TemplateId.Hint.requires.token.receipt";
            var (ficTemplates, ficTemplatesError) = await _ficConnectionService.GetPreCreateInfoAsync(settings, storeScope, templateResourceName);
            if (!string.IsNullOrEmpty(ficTemplatesError))
            {
                listErrors.Add(ficTemplatesError);
            }

            model.AvailableTemplates = (ficTemplates?.TemplatesList ?? [])
                .Where(template => template.Id.HasValue).OrderBy(template => template.Name)
                .Select(template => new SelectListItem(template.Name, template.Id!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList();

            var knownNumerations = GetKnownNumerations(ficTemplates?.Numerations);
            model.KnownNumerations = knownNumerations.Any() ? string.Join(", ", knownNumerations) : null;
        }

        // Zero-rate VAT types feed the six zero/exempt VAT type dropdowns.
        model.AvailableZeroVatTypes = availableVatTypes
            .Where(vatType => vatType.Id.HasValue && vatType.Value.GetValueOrDefault() == 0m && vatType.IsDisabled != true)
            .OrderBy(vatType => vatType.EiType).ThenBy(vatType => vatType.Description)
            .Select(vatType => new SelectListItem(FicInvoiceBuilder.DescribeVatType(vatType), vatType.Id!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList();

        foreach (var configuredZeroVatTypeId in new[] { settings.ZeroRateVatTypeId, settings.ForfettarioVatTypeId, settings.IntraEuGoodsVatTypeId, settings.IntraEuServicesVatTypeId, settings.ExportGoodsVatTypeId, settings.ExportServicesVatTypeId }.Where(id => id > 0))
        {
            EnsureSelectedOption(model.AvailableZeroVatTypes, configuredZeroVatTypeId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        model.AvailableZeroVatTypes.Insert(0, new SelectListItem(deleteConfirmMessage, InvariantNone));

        // Keep a configured template/payment option rendered even if the account no longer lists it,
        // and offer one blank option so the field can be cleared.
        if (settings.TemplateId > 0)
        {
            EnsureSelectedOption(model.AvailableTemplates, settings.TemplateId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        model.AvailableTemplates.Insert(0, new SelectListItem(deleteButtonText, InvariantNone));

        if (settings.DefaultPaymentMethodId > 0)
        {
            EnsureSelectedOption(model.AvailableFicPaymentMethods, settings.DefaultPaymentMethodId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        model.AvailableFicPaymentMethods.Insert(0, new SelectListItem(deleteButtonText, InvariantNone));

        if (settings.DefaultPaymentAccountId > 0)
        {
            EnsureSelectedOption(model.AvailableFicPaymentAccounts, settings.DefaultPaymentAccountId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        model.AvailableFicPaymentAccounts.Insert(0, new SelectListItem(deleteButtonText, InvariantNone));

        // eI payment codes offered by the payment code dropdown, with the configured
        // value kept rendered even when it isn't one of the known codes.
        model.AvailableEInvoicePaymentCodes = FattureInCloudDefaults.EInvoicePaymentCodes
            .Select(code => new SelectListItem(code.Item2, code.Item1)).ToList();
        EnsureSelectedOption(model.AvailableEInvoicePaymentCodes, settings.EInvoicePaymentCode);

        foreach (var paymentMethod in await _paymentPluginManager.LoadAllPluginsAsync())
        {
            model.AvailablePaymentMethods.Add(new SelectListItem(paymentMethod.PluginDescriptor.FriendlyName, paymentMethod.PluginDescriptor.SystemName));
        }

        foreach (var excludedPaymentMethod in model.SelectedExcludedPaymentMethods)
        {
            EnsureSelectedOption(model.AvailablePaymentMethods, excludedPaymentMethod);
        }

        var attributeNames = await _attributeNameProvider.GetAttributeNamesAsync();
        model.AttributeNames = attributeNames.Any() ? string.Join(", ", attributeNames) : "MelveVo.Plugin.Misc.FattureInCloud.Status.Ready.AttributeNames.None";

        model.SetupWarnings = await GetSetupWarningsAsync(settings, isConnected, availableVatTypes, attributeNames);
        if (listErrors.Any())
        {
            model.ListsError = string.Join(" ", listErrors.Distinct());
        }

        // Each store can override an individual setting, the rest are inherited from the global configuration.
        if (storeScope > 0)
        {
            model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.Enabled, storeScope);
            model.AuthModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.AuthMode, storeScope);
            model.ManualAccessToken_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.ManualAccessToken, storeScope);
            model.ClientId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.ClientId, storeScope);
            model.ClientSecret_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.ClientSecret, storeScope);
            model.CompanyId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.CompanyId, storeScope);
            model.DocumentTypeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.DocumentType, storeScope);
            model.ExportTriggerId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.ExportTrigger, storeScope);
            model.ExportFromDateUtc_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.ExportFromDateUtc, storeScope);
            model.ExcludedPaymentMethods_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.ExcludedPaymentMethods, storeScope);
            model.SkipZeroTotalOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.SkipZeroTotalOrders, storeScope);
            model.MaxUploadAttempts_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.MaxUploadAttempts, storeScope);
            model.Numeration_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.Numeration, storeScope);
            model.InvoiceDateSourceId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.InvoiceDateSource, storeScope);
            model.TaxModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.TaxMode, storeScope);
            model.DocumentLanguageId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.DocumentLanguage, storeScope);
            model.TemplateId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.TemplateId, storeScope);
            model.VisibleSubject_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.VisibleSubject, storeScope);
            model.DocumentNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.DocumentNotes, storeScope);
            model.UnitName_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.UnitName, storeScope);
            model.PaymentTermDays_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.PaymentTermDays, storeScope);
            model.VerifyTotals_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.VerifyTotals, storeScope);
            model.ClientModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.ClientMode, storeScope);
            model.UseCompanyAsClient_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.UseCompanyAsClient, storeScope);
            model.TaxCodeAttributeName_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.TaxCodeAttributeName, storeScope);
            model.PecAttributeName_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.PecAttributeName, storeScope);
            model.SdiCodeAttributeName_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.SdiCodeAttributeName, storeScope);
            model.ItemSyncModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.ItemSyncMode, storeScope);
            model.ProductKeyId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.ProductKey, storeScope);
            model.TaxRegimeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.TaxRegime, storeScope);
            model.SalesTypeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.SalesType, storeScope);
            model.ZeroRateVatTypeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.ZeroRateVatTypeId, storeScope);
            model.ForfettarioVatTypeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.ForfettarioVatTypeId, storeScope);
            model.IntraEuGoodsVatTypeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.IntraEuGoodsVatTypeId, storeScope);
            model.IntraEuServicesVatTypeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.IntraEuServicesVatTypeId, storeScope);
            model.ExportGoodsVatTypeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.ExportGoodsVatTypeId, storeScope);
            model.ExportServicesVatTypeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.ExportServicesVatTypeId, storeScope);
            model.ApplyStampDuty_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.ApplyStampDuty, storeScope);
            model.StampDutyAmount_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.StampDutyAmount, storeScope);
            model.DefaultPaymentMethodId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.DefaultPaymentMethodId, storeScope);
            model.DefaultPaymentAccountId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.DefaultPaymentAccountId, storeScope);
            model.PaymentMethodMappings_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.PaymentMethodMappings, storeScope);
            model.EInvoicePaymentCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.EInvoicePaymentCode, storeScope);
            model.MarkOrdersPaid_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.MarkOrdersPaid, storeScope);
            model.SyncRefunds_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.SyncRefunds, storeScope);
            model.VoidCancelledOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.VoidCancelledOrders, storeScope);
            model.AddInvoiceToOrderNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.AddInvoiceToOrderNotes, storeScope);
            model.SendInvoiceEmail_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.SendInvoiceEmail, storeScope);
            model.CreateAsEInvoice_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.CreateAsEInvoice, storeScope);
            model.SendEInvoiceToSdi_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.SendEInvoiceToSdi, storeScope);
            model.VerifyEInvoiceXml_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.VerifyEInvoiceXml, storeScope);
            model.EInvoiceDryRun_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.EInvoiceDryRun, storeScope);
            model.LogModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, o => o.LogMode, storeScope);
        }

        return model;
    }
}
