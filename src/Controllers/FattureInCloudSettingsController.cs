/*
 * Serves the plugin's admin configuration page. The GET Configure action builds a view model from
 * the stored settings, the stored token and lookup lists read from the connected account. The POST
 * handlers save the form, start or complete OAuth, test or drop the connection, clear the lookup
 * cache, run an export on demand, and manage the log file and the trial. Every handler that saves
 * goes through SaveSettingsAsync, which normalizes the posted values, decides whether the stored
 * token must be replaced and writes each field globally or as a store override.
 * PrepareConfigurationModelAsync and SaveSettingsAsync map the same fields in both directions, so
 * a new setting needs a line in each, plus its override flag. Most handlers end by redirecting to
 * Configure, so their notifications appear on a freshly built page.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Infrastructure;
using MelveVo.Plugin.Misc.FattureInCloud.Logger;
using MelveVo.Plugin.Misc.FattureInCloud.Models;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Filters;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;
 
namespace MelveVo.Plugin.Misc.FattureInCloud.Controllers;
 
/// <summary>
/// Backs the plugin's configuration page in the NopCommerce admin UI.
/// </summary>
public partial class FattureInCloudSettingsController(
    FicInvoiceBuilder invoiceBuilder,
    ZENDATRALogger zendatraLogger,
    IDateTimeHelper dateTimeHelper,
    IFattureInCloudService fattureInCloudService,
    IFicStateService stateService,
    ILocalizationService localizationService,
    IMessageTemplateService messageTemplateService,
    INopFileProvider fileProvider,
    INotificationService notificationService,
    IPaymentPluginManager paymentPluginManager,
    ISettingService settingService,
    IStaticCacheManager staticCacheManager,
    IStoreContext storeContext,
    TestDataPlugin testDataPlugin) : BaseAdminController
{
    private readonly FicInvoiceBuilder _invoiceBuilder = invoiceBuilder;
    private readonly ZENDATRALogger _zendatraLogger = zendatraLogger;
    private readonly IDateTimeHelper _dateTimeHelper = dateTimeHelper;
    private readonly IFattureInCloudService _fattureInCloudService = fattureInCloudService;
    private readonly IFicStateService _stateService = stateService;
    private readonly ILocalizationService _localizationService = localizationService;
    private readonly IMessageTemplateService _messageTemplateService = messageTemplateService;
    private readonly INopFileProvider _fileProvider = fileProvider;
    private readonly INotificationService _notificationService = notificationService;
    private readonly IPaymentPluginManager _paymentPluginManager = paymentPluginManager;
    private readonly ISettingService _settingService = settingService;
    private readonly IStaticCacheManager _staticCacheManager = staticCacheManager;
    private readonly IStoreContext _storeContext = storeContext;
    /// <summary>
    /// n, _license and _licenseService all return the same injected testDataPlugin instance, so a
    /// call through any of these names acts on that one object.
    /// </summary>
    private TestDataPlugin n => testDataPlugin;
    private TestDataPlugin _license => testDataPlugin;
    private TestDataPlugin _licenseService => testDataPlugin;
 
    /// <summary>value of the "none" option of the dropdowns bound to an int *Id</summary>
    private const string InvariantNone = "0";
 
    /// <summary>
    /// Builds the app-relative view path from a view name, so the name must match a .cshtml file in
    /// the plugin's Views/Admin folder; for example "Configure" becomes
    /// ~/Plugins/Misc.FattureInCloud/Views/Admin/Configure.cshtml.
    /// </summary>
    private static string ViewPath(string viewName)
    {
        return "~/Plugins/Misc.FattureInCloud/Views/Admin/" + viewName + ".cshtml";
    }
 
    /// <summary>
    /// RedirectToAction issues a browser redirect, and the browser follows it with a GET, so the
    /// request lands on the parameterless Configure and the page is rebuilt from what was just
    /// stored.
    /// </summary>
    private IActionResult RedirectToConfigure()
    {
        return RedirectToAction(nameof(Configure));
    }
 
    /// <summary>
    /// Copies the result of the nopCommerce ToSelectListAsync extension into a new list, so callers
    /// can insert a leading "none" option or append missing values without touching a shared
    /// sequence. The passed value is the enum's current setting.
    /// </summary>
    private static async Task<IList<SelectListItem>> BuildSelectListAsync<TEnum>(TEnum value)
        where TEnum : struct, Enum
    {
        return (await value.ToSelectListAsync()).ToList();
    }
 
    /// <summary>
    /// Appends an option for a stored value that the list does not contain, labelled with the "
    /// (non disponibile)" suffix, so the form still renders the configured choice instead of
    /// silently selecting another one. Null or whitespace adds nothing, and the presence check
    /// ignores case. For example, with options "5" and "7", the value "9" appends "9 (non
    /// disponibile)", while "7" or "" leaves the list unchanged.
    /// </summary>
    private static void AddMissingSelectListItem(IList<SelectListItem> items, string? value)
    {
        var selectedValue = value ?? string.Empty;
        if (string.IsNullOrWhiteSpace(selectedValue) ||
            items.Any(item => string.Equals(item.Value, selectedValue, StringComparison.InvariantCultureIgnoreCase)))
        {
            return;
        }
 
        items.Add(new SelectListItem(selectedValue + " (non disponibile)", selectedValue));
    }
 
    /// <summary>
    /// Converts the integer posted by an enum dropdown back to the enum and returns the given
    /// default when the number is not a defined member. For example, a posted 99 that matches no
    /// member yields defaultValue instead of an undefined enum value being stored.
    /// </summary>
    private static TEnum ToEnum<TEnum>(int value, TEnum defaultValue)
        where TEnum : struct, Enum
    {
        if (!Enum.IsDefined(typeof(TEnum), value))
        {
            return defaultValue;
        }
 
        return (TEnum)(object)value;
    }
 
    /// <summary>
    /// Flattens the keys of a JSON object into a sorted list of distinct names. A key made of
    /// exactly four digits whose value is itself an object is treated as a grouping level, and its
    /// inner keys are collected instead. Any other key is taken as it is. A token that is not a
    /// JObject, including null, gives an empty list. For example, {"1234": {"A": {}, "": {}}, "B":
    /// 1} yields A, "" and B, and the empty name is shown as "#", giving "#", "A", "B".
    /// </summary>
    private static IList<string> GetAvailableAttributeNames(JToken attributesToken)
    {
        var names = new List<string>();
        if (attributesToken is not JObject attributes)
        {
            return names;
        }
 
        foreach (var attribute in attributes.Properties())
        {
            if (attribute.Name.Length == 4 && attribute.Name.All(char.IsDigit) &&
                attribute.Value is JObject categoryAttributes)
            {
                names.AddRange(categoryAttributes.Properties().Select(item => item.Name));
                continue;
            }
 
            names.Add(attribute.Name);
        }
 
        return names
            .Distinct()
            .Select(name => string.IsNullOrEmpty(name) ? "#" : name)
            .OrderBy(name => name)
            .ToList();
    }
 
    /// <summary>
    /// These three short aliases forward their arguments unchanged to the helpers above. The
    /// model-building and saving code calls them under these names.
    /// </summary>
    private static Task<IList<SelectListItem>> EnumItems<TEnum>(TEnum value) where TEnum : struct, Enum => BuildSelectListAsync(value);
 
    private static void EnsureSelectedOption(IList<SelectListItem> items, string? value) => AddMissingSelectListItem(items, value);
 
    private static TEnum ParseEnum<TEnum>(int value, TEnum defaultValue) where TEnum : struct, Enum => ToEnum(value, defaultValue);
 
    /// <summary>
    /// Builds the plugin configuration model, pre-populated with the stored settings,
    /// connection status and every dropdown list shown by the form. Under a store scope
    /// the per-store override flags are filled in as well.
    /// </summary>
    /// <param name="storeScope">
    /// Nop store identifier providing the per-store configuration context; zero or omitted
    /// for the global configuration.
    /// </param>
    private async Task<ConfigurationModel> PrepareConfigurationModelAsync(int storeScope)
    {
        // Log retention, debug output and the serial number are always read from the
        // global configuration.
        var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(storeScope);
        // Under a store scope the global settings are loaded separately for the values that are
        // only ever stored globally. At scope 0 the same instance is reused and no second load is
        // made.
        var globalSettings = storeScope > 0
            ? await _settingService.LoadSettingAsync<FattureInCloudSettings>(0)
            : settings;

        // This localized text labels the leading "none" option (value "0") that is inserted into
        // every ID dropdown below.
        var deleteButtonText = await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.FattureInCloud.RemoveSelected");
        var deleteConfirmMessage = await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.FattureInCloud.RemoveSelected.Confirm");

        // The stored token and the connection check gate different lists. Only a token is needed
        // to list companies, while VAT types, payment methods, payment accounts and templates are
        // fetched only when isConnected is true.
        var token = await _stateService.GetTokenAsync(storeScope);
        var isConnected = await _fattureInCloudService.IsConnectedAsync(settings, storeScope);
        var hasToken = token.HasToken;

        // Copies the stored settings into the model field by field, and enums become their int
        // values for the dropdowns. AccessTokenExpiresOn is filled only in OAuth mode.
        // ExcludedPaymentMethods is split from the comma-separated form written by
        // SaveSettingsAsync: " a, b,,c " gives [a, b, c]. MessageTemplateId is the first template
        // with the invoice email name, or 0 when none exists. LogRetentionDays, showDebugInfo and
        // SerialNumber come from globalSettings.
        var model = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            Enabled = settings.Enabled,
            AuthModeId = (int)settings.AuthMode,
            HasManualToken = !string.IsNullOrWhiteSpace(settings.ManualAccessToken),
            ClientId = settings.ClientId,
            HasClientSecret = !string.IsNullOrWhiteSpace(settings.ClientSecret),
            RedirectUrl = _fattureInCloudService.GetRedirectUrl(),
            CompanyId = settings.CompanyId,
            HasToken = hasToken,
            IsConnected = isConnected,
            CompanyName = settings.CompanyName,
            CompanyVatNumber = settings.CompanyVatNumber,
            CompanyPlan = settings.CompanyPlan,
            LicenseExpireOn = settings.LicenseExpireOnUtc,
            EInvoiceFunction = settings.EInvoiceFunction,
            ConnectionCheckedOn = await GetUserTimeAsync(settings.ConnectionCheckedOnUtc),
            AccessTokenExpiresOn = settings.AuthMode == FicAuthMode.OAuth ? await GetUserTimeAsync(token.AccessTokenExpiresOnUtc) : null,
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
            MessageTemplateId = (await _messageTemplateService.GetMessageTemplatesByNameAsync(FattureInCloudDefaults.InvoiceEmailTemplateName))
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

        // Every lookup error goes into listErrors and is shown once in ListsError.
        // availableVatTypes stays empty when not connected, so the zero-rate VAT dropdown then
        // holds only the "none" option and any configured IDs.
        var listErrors = new List<string>();
        var availableVatTypes = new List<FicVatType>();

        // Companies are listed as soon as a token exists, even before the connection has been
        // verified, so a company can be picked for the first test.
        if (hasToken)
        {
            var (companies, companiesError) = await _fattureInCloudService.GetCompaniesAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(companiesError))
            {
                listErrors.Add(companiesError);
            }

            // Options are sorted by name, labelled "Name (Id)" and valued with the
            // invariant-culture ID, which is the form the model binder parses back into CompanyId.
            model.AvailableCompanies = companies.OrderBy(company => company.Name)
                .Select(company => new SelectListItem($"{company.Name} ({company.Id})", company.Id?.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList();
        }

        // A configured company that the account no longer returns, or that could not be listed
        // because there is no token, is still added, so the saved ID stays selected.
        if (settings.CompanyId > 0)
        {
            EnsureSelectedOption(model.AvailableCompanies, settings.CompanyId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // The "none" option is inserted at index 0 after the missing-value step, so it always
        // comes first. Choosing it posts "0", and SaveSettingsAsync stores that as CompanyId 0.
        model.AvailableCompanies.Insert(0, new SelectListItem(deleteButtonText, InvariantNone));

        if (isConnected)
        {
            // VAT types, payment methods, payment accounts and templates are read-only lookups
            // from the connected account; each failure is collected and shown once.
            var (vatTypes, vatTypesError) = await _fattureInCloudService.GetVatTypesAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(vatTypesError))
            {
                listErrors.Add(vatTypesError);
            }

            // The VAT types are kept in a local list because they feed both the zero-rate dropdown
            // and the VAT checks in GetConfigurationWarningsAsync.
            availableVatTypes = vatTypes.ToList();

            var (ficPaymentMethods, ficPaymentMethodsError) = await _fattureInCloudService.GetPaymentMethodsAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(ficPaymentMethodsError))
            {
                listErrors.Add(ficPaymentMethodsError);
            }

            // Methods without an ID are dropped because the option value must be that ID. The
            // dropdown is sorted by name, while PaymentMethodList below keeps the order the
            // service returned.
            model.AvailableFicPaymentMethods = ficPaymentMethods.Where(method => method.Id.HasValue).OrderBy(method => method.Name)
                .Select(method => new SelectListItem(method.Name, method.Id!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList();
            // Entries are "id||name" pairs for the payment method mapping editor.
            model.PaymentMethodList = ficPaymentMethods.Where(method => method.Id.HasValue)
                .Select(method => $"{method.Id}||{method.Name}{(string.IsNullOrWhiteSpace(method.EiPaymentMethod) ? string.Empty : $" — eI: {method.EiPaymentMethod}")}").ToList();

            // Payment accounts follow the same pattern as payment methods: a sorted dropdown plus
            // an "id||name" list for the mapping editor.
            var (paymentAccounts, paymentAccountsError) = await _fattureInCloudService.GetPaymentAccountsAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(paymentAccountsError))
            {
                listErrors.Add(paymentAccountsError);
            }

            model.AvailableFicPaymentAccounts = paymentAccounts.Where(account => account.Id.HasValue).OrderBy(account => account.Name)
                .Select(account => new SelectListItem(account.Name, account.Id!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList();
            // Unlike the payment method entries, account entries carry no eI suffix. The format is
            // just "id||name".
            model.PaymentAccountList = paymentAccounts.Where(account => account.Id.HasValue)
                .Select(account => $"{account.Id}||{account.Name}").ToList();

            // Templates are looked up for the configured document type.
            var templateResourceName = settings.DocumentType != DocumentType.Receipt
                ? "invoice"
                : "receipt";
            // The pre-create info returns both the templates and the numeration names for the
            // chosen resource. Each error is added to listErrors like the other lookups.
            var (ficTemplates, ficTemplatesError) = await _fattureInCloudService.GetPreCreateInfoAsync(settings, storeScope, templateResourceName);
            if (!string.IsNullOrEmpty(ficTemplatesError))
            {
                listErrors.Add(ficTemplatesError);
            }

            // A null pre-create info gives an empty template list. The configured template is then
            // kept only by the missing-value step further down.
            model.AvailableTemplates = (ficTemplates?.TemplatesList ?? [])
                .Where(template => template.Id.HasValue).OrderBy(template => template.Name)
                .Select(template => new SelectListItem(template.Name, template.Id!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList();

            // KnownNumerations is left null rather than set to an empty string when the account
            // lists no numerations.
            var knownNumerations = GetAvailableAttributeNames(ficTemplates?.Numerations);
            model.KnownNumerations = knownNumerations.Any() ? string.Join(", ", knownNumerations) : null;
        }

        // Zero-rate VAT types feed the six zero/exempt VAT type dropdowns.
        model.AvailableZeroVatTypes = availableVatTypes
            .Where(vatType => vatType.Id.HasValue && vatType.Value.GetValueOrDefault() == 0m && vatType.IsDisabled != true)
            .OrderBy(vatType => vatType.EiType).ThenBy(vatType => vatType.Description)
            .Select(vatType => new SelectListItem(FicInvoiceBuilder.DescribeVatType(vatType), vatType.Id!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList();

        // Each configured zero/exempt VAT type ID above 0 is kept in the list even if the account
        // no longer offers it. Because EnsureSelectedOption checks for presence first, two
        // settings sharing an ID add only one option. For example, if ZeroRate and Forfettario are
        // both 12 and 12 is not listed, a single "12 (non disponibile)" is appended.
        foreach (var configuredZeroVatTypeId in new[] { settings.ZeroRateVatTypeId, settings.ForfettarioVatTypeId, settings.IntraEuGoodsVatTypeId, settings.IntraEuServicesVatTypeId, settings.ExportGoodsVatTypeId, settings.ExportServicesVatTypeId }.Where(id => id > 0))
        {
            EnsureSelectedOption(model.AvailableZeroVatTypes, configuredZeroVatTypeId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // The "none" option goes to the front only after the missing IDs have been appended, the
        // same order used for templates, payment methods and payment accounts below.
        model.AvailableZeroVatTypes.Insert(0, new SelectListItem(deleteButtonText, InvariantNone));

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
            .Select(code => new SelectListItem(code.Item2, code.Item2)).ToList();
        // This dropdown gets no "none" option, unlike the ID lists. An empty stored code adds
        // nothing, and a stored code outside the known list is appended. The match ignores case,
        // while SaveSettingsAsync stores the code upper-cased.
        EnsureSelectedOption(model.AvailableEInvoicePaymentCodes, settings.EInvoicePaymentCode);

        // The plugin list comes from LoadAllPluginsAsync, and each option's value is the system
        // name. ExcludedPaymentMethods stores the same system names, so the multi-select can bind
        // them.
        foreach (var paymentMethod in await _paymentPluginManager.LoadAllPluginsAsync())
        {
            model.AvailablePaymentMethods.Add(new SelectListItem(paymentMethod.PluginDescriptor.FriendlyName, paymentMethod.PluginDescriptor.SystemName));
        }

        // An excluded method whose plugin is no longer loaded is appended, so it stays selected
        // and is saved again unchanged.
        foreach (var excludedPaymentMethod in model.SelectedExcludedPaymentMethods)
        {
            EnsureSelectedOption(model.AvailablePaymentMethods, excludedPaymentMethod);
        }

        // The raw attribute name list goes to the warnings check, and the view gets a comma-joined
        // string or the localized "none" text.
        var attributeNames = await _invoiceBuilder.GetAttributeNamesAsync();
        model.AttributeNames = attributeNames.Any() ? string.Join(", ", attributeNames) : await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.FattureInCloud.Status.Ready.AttributeNames.None");

        // Warnings are computed from the stored settings, not from any values on the form, and the
        // VAT check inside is skipped when availableVatTypes is empty.
        model.SetupWarnings = await GetConfigurationWarningsAsync(settings, attributeNames, isConnected, availableVatTypes);
        if (listErrors.Any())
        {
            // Identical messages from several lookups are reported only once.
            model.ListsError = string.Join(" ", listErrors.Distinct());
        }

        // Each store can override an individual setting, the rest are inherited from the global configuration.
        if (storeScope > 0)
        {
            // Each flag is true when this store has its own row for the setting. The view uses
            // these flags for the per-store override checkboxes, which SaveSettingsAsync reads
            // back.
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
 
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure()
    {
        // The active store scope is 0 for the global configuration and a store ID when the admin
        // has chosen a store.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var model = await PrepareConfigurationModelAsync(storeScope);
 
        // The license message is sent after the model is built and ends up on the same rendered
        // page.
        await TrySendLicenseNotificationAsync();
 
        return View(ViewPath("Configure"), model);
    }
 
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        // On validation errors the GET action is called directly in the same request. The model is
        // rebuilt from the stored settings and nothing is saved.
        if (!ModelState.IsValid)
        {
            return await Configure();
        }
 
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // The returned flag is true only when a new non-empty token or a newly chosen company
        // makes a connection test worthwhile.
        var connectionChanged = await SaveSettingsAsync(storeScope, model);
 
        // Called after every successful save of the main form, before the success notification.
        await testDataPlugin.RefreshRegisterAsync();
 
        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync(MessageResource.Updated));
 
        // Testing only when the token or company changed avoids a remote call on every ordinary
        // save.
        if (connectionChanged)
        {
            await TestConnectionAsync(storeScope);
        }
 
        return RedirectToConfigure();
    }
 
    /// <summary>
    /// FormValueRequired selects this handler when the form posted to Configure carries the
    /// "connect" button, so one form serves several submit buttons.
    /// </summary>
    [HttpPost]
    [ActionName(nameof(Configure))]
    [FormValueRequired("connect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Connect(ConfigurationModel model)
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // OAuth mode is forced before saving. Coming from manual-token mode this counts as a mode
        // change, so SaveSettingsAsync clears the stored token and company before the
        // authorization round-trip.
        model.AuthModeId = (int)FicAuthMode.OAuth;
        await SaveSettingsAsync(storeScope, model);
 
        // A non-empty error means no URL is available. Otherwise url is taken as non-null and the
        // browser is sent to the provider, which returns to OAuthCallback.
        var (url, error) = await _fattureInCloudService.GetAuthorizationUrlAsync(storeScope);
        if (!string.IsNullOrEmpty(error))
        {
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.OAuthConnectionError"),
                error));
 
            return RedirectToConfigure();
        }
 
        return Redirect(url!);
    }
 
    /// <summary>
    /// The parameter names match the query fields of an OAuth 2.0 authorization response, so the
    /// model binder fills them from the provider's redirect.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> OAuthCallback(string code, string state, string error, string error_description)
    {
        // An error returned by the provider is handled before any code exchange. The message is
        // "error: description" when a description is present, otherwise just the error.
        if (!string.IsNullOrWhiteSpace(error))
        {
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.OAuthError"),
                string.IsNullOrWhiteSpace(error_description) ? error : error + ": " + error_description));
 
            return RedirectToConfigure();
        }
 
        // missingConfiguration is checked first and gets its own message. Next a false success
        // shows completeError, and a success with a non-empty completeError also gets a warning.
        var (success, completeError, missingConfiguration) = await _fattureInCloudService.CompleteOAuthAsync(code, state);
        if (missingConfiguration)
        {
            _notificationService.ErrorNotification(
                await _localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.OAuthMissingConfiguration"));
 
            return RedirectToConfigure();
        }
 
        if (!success)
        {
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.OAuthError"),
                completeError));
 
            return RedirectToConfigure();
        }
 
        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.OAuthConnected"));
 
        // Here success is true but a message came back, so the connection is reported as done with
        // an additional warning.
        if (!string.IsNullOrEmpty(completeError))
        {
            _notificationService.WarningNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.OAuthCompletedWithWarning"),
                completeError));
        }
 
        return RedirectToConfigure();
    }
 
    [HttpPost]
    [ActionName(nameof(Configure))]
    [FormValueRequired("testconnection")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> TestConnection(ConfigurationModel model)
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
 
        // The posted form is saved first, so the test runs against the values currently on screen,
        // even unsaved ones.
        await SaveSettingsAsync(storeScope, model);
        await TestConnectionAsync(storeScope);
 
        return RedirectToConfigure();
    }
 
    [HttpPost]
    [ActionName(nameof(Configure))]
    [FormValueRequired("disconnect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Disconnect()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // On failure, message is used as a localization resource key and not shown as literal
        // text.
        var (success, message) = await _fattureInCloudService.DisconnectAsync(storeScope);
        if (!success)
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync(message));
            return RedirectToConfigure();
        }
 
        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.Disconnected"));
 
        return RedirectToConfigure();
    }
 
    [HttpPost]
    [ActionName(nameof(Configure))]
    [FormValueRequired("reloadlists")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ReloadLists()
    {
        // Clearing the plugin's cache makes the redirected GET fetch companies, VAT types, payment
        // data and templates again from the account.
        await _fattureInCloudService.ClearCacheAsync();
 
        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.ReloadListsDone"));
 
        return RedirectToConfigure();
    }
 
    /// <summary>
    /// Returns JSON instead of redirecting, for a caller that reads success and message. Both the
    /// normal path and the catch path answer in that shape.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ManualRunTask()
    {
        try
        {
            // waitForRun: true is passed, and the result can still report IsBusy, which is handled
            // below.
            var runResult = await _fattureInCloudService.ExportOrdersAsync(waitForRun: true);
 
            // If the run was busy and processed nothing, only the busy text is shown. Otherwise
            // the eight counters fill placeholders {0}–{7} in this order. For example, IsBusy with
            // Processed 3 gives the counters followed by the busy text.
            var message = runResult.IsBusy && runResult.Processed == 0
                ? await _localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.Busy")
                : string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.ManualRunDone"),
                    runResult.Processed,
                    runResult.Succeeded,
                    runResult.Failed,
                    runResult.Skipped,
                    runResult.DocumentsSent,
                    runResult.RefundsCreated,
                    runResult.OrdersMarkedPaid,
                    runResult.EInvoicesSent);
 
            if (runResult.IsBusy && runResult.Processed != 0)
            {
                message += " " + await _localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.Busy");
            }
 
            // Errors are appended to the message, and any error makes success false, even when
            // some orders succeeded.
            if (runResult.Errors.Any())
            {
                message += " " + string.Join(" ", runResult.Errors);
            }
 
            return Json(new
            {
                success = !runResult.Errors.Any(),
                message
            });
        }
        catch (Exception exception)
        {
            // Any exception is turned into a failed JSON answer with its message, so the caller
            // never receives an error page.
            return Json(new
            {
                success = false,
                message = "Errore durante l'esecuzione manuale: " + exception.Message
            });
        }
    }
 
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RestoreDefaultResources()
    {
        try
        {
            // Reinstalls the plugin's default locale resources. A failure is reported through
            // ErrorNotificationAsync, and the redirect happens either way.
            await InstallLocaleResources.InstallAsync();
 
            _notificationService.SuccessNotification(
                await _localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.RestoreDefaultResourcesDone"));
        }
        catch (Exception exception)
        {
            await _notificationService.ErrorNotificationAsync(exception);
        }
 
        return RedirectToConfigure();
    }
 
  [CheckPermission("Configuration.ManageSettings")]
  public IActionResult ClearLogFile()
  {
    // The log is cleared without a notification, and the action returns straight to the page.
    _zendatraLogger.ClearLogFile();
    return RedirectToConfigure();
  }

  [CheckPermission("Configuration.ManageSettings")]
  public async Task<IActionResult> GetLogFile()
  {
    // A null result means there is nothing to download, and the admin is returned to the page
    // without a message.
    var bytes = await _zendatraLogger.ReadAllBytesAsync();
    if (bytes is null)
    {
      return RedirectToConfigure();
    }

    // The download name is the file name of the log path, and the octet-stream content type makes
    // the browser save the file instead of displaying it.
    return File(bytes, "application/octet-stream", _fileProvider.GetFileName(_zendatraLogger.GetLogFilePath()));
  }

  [CheckPermission("Configuration.ManageSettings")]
  public async Task<IActionResult> ExtendTrial()
  {
    // On failure each recorded error is shown. If none was recorded, the page reloads without a
    // message. The true argument asks nopCommerce to HTML-encode the notification text.
    if (!await n.RenewTrialPeriodAsync())
    {
      if (n.HasErrors())
      {
        foreach (var error in n.GetErrors())
        {
          _notificationService.ErrorNotification(error, true);
        }
      }
    }
    else
    {
      _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.FattureInCloud.TestMode.ResetSuccess"), true);
    }

    return RedirectToConfigure();
  }

  /// <summary>
  /// Null stays null. Otherwise the value is read as UTC and converted to the current user's time
  /// zone through IDateTimeHelper.
  /// </summary>
  private async Task<DateTime?> GetUserTimeAsync(DateTime? utcDate)
  {
    if (!utcDate.HasValue)
    {
      return null;
    }

    return await _dateTimeHelper.ConvertToUserTimeAsync(utcDate.Value, DateTimeKind.Utc);
  }

  private async Task<IList<SelectListItem>> GetVatTypeSelectListAsync<TEnum>(TEnum value) where TEnum : struct, Enum
  {
    var items = await value.ToSelectListAsync(markCurrentAsSelected: false);
    return items.Select(item => new SelectListItem(item.Text, item.Value)).ToList();
  }
 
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

        // Each warning is a localized resource formatted with the given args, so the resource text
        // must contain matching {0}, {1} placeholders.
        async Task AddWarningAsync(string resourceKey, params object[] args)
        {
            warnings.Add(string.Format(await _localizationService.GetResourceAsync(resourceKey), args));
        }

        //a custom currency code maps all the documents to it
        var primaryCurrencyCode = await _invoiceBuilder.GetPrimaryCurrencyCodeAsync();

        // The comparison ignores case, and any other primary currency adds a warning naming that
        // code.
        if (!string.Equals(primaryCurrencyCode, FattureInCloudDefaults.Currency, StringComparison.InvariantCultureIgnoreCase))
            await AddWarningAsync("Plugins.Misc.MelveVo.FattureInCloud.Configuration.CurrencyCodeMapsAllDocuments",
                primaryCurrencyCode);

        // Only non-blank names are checked. Each is trimmed and looked up case-insensitively, so a
        // stored " TaxCode " matches an attribute named "taxcode" and raises no warning.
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

        // The checks below depend on data from a connected account, so without a connection only
        // the currency, attribute and mapping warnings are returned.
        if (!isConnected)
            return warnings;

        // E-invoice checks apply only when CreateAsEInvoice is on and the document type is
        // Invoice.
        var isEInvoiceEligible = settings.CreateAsEInvoice && settings.DocumentType == DocumentType.Invoice;

        if (!string.Equals(settings.CompanyPlan, FattureInCloudDefaults.ProfessionalCompanyPlan, StringComparison.InvariantCultureIgnoreCase))
            await AddWarningAsync("Plugins.Misc.MelveVo.FattureInCloud.Configuration.ProfessionalRequired");

        // Warns when the stored expiry is less than 30 days from now, including one already past.
        // For example, an expiry 10 days ahead warns and one 45 days ahead does not. The date is
        // shown in FattureInCloudDefaults.DateFormat.
        if (settings.LicenseExpireOnUtc.HasValue && settings.LicenseExpireOnUtc.Value < DateTime.UtcNow.AddDays(30))
            await AddWarningAsync("Plugins.Misc.MelveVo.FattureInCloud.Configuration.LicenseExpiringSoon",
                settings.LicenseExpireOnUtc.Value.ToString(FattureInCloudDefaults.DateFormat));

        if (isEInvoiceEligible && !settings.EInvoiceFunction)
            await AddWarningAsync("Plugins.Misc.MelveVo.FattureInCloud.Configuration.ReverseChargeDisabled");

        // Warns only when there is no default account and no parsed mapping gives a
        // PaymentAccountId above 0. The mappings are parsed a second time here for their first
        // item.
        if (settings.DefaultPaymentAccountId <= 0 && !FicPaymentMapping.Parse(settings.PaymentMethodMappings).Item1.Values
            .Any(mapping => mapping.PaymentAccountId > 0))
            await AddWarningAsync("Plugins.Misc.MelveVo.FattureInCloud.Configuration.PaymentActionRequiresDefaultAccountId");

        if (isEInvoiceEligible && !settings.SendEInvoiceToSdi)
            await AddWarningAsync("Plugins.Misc.MelveVo.FattureInCloud.Configuration.EInvoiceRequiresAddress");

        // With no VAT type list, null or empty, the VAT checks are skipped, so unavailable data is
        // not reported as missing VAT types.
        if (vatTypes?.Any() != true)
            return warnings;

        // Each tuple pairs a configured ID with the setting name shown in the warning and the key
        // suffix that explains what needs it.
        var configuredTypes = new List<(int VatTypeId, string SettingName, string NeededBy)>
        {
            (settings.ZeroRateVatTypeId, nameof(settings.ZeroRateVatTypeId), "NeededByTaxExemptVatType"),
            (settings.IntraEuGoodsVatTypeId, nameof(settings.IntraEuGoodsVatTypeId), "NeededByReverseCharge"),
            (settings.IntraEuServicesVatTypeId, nameof(settings.IntraEuServicesVatTypeId), "NeededByReverseCharge"),
            (settings.ExportGoodsVatTypeId, nameof(settings.ExportGoodsVatTypeId), "NeededByReverseCharge"),
            (settings.ExportServicesVatTypeId, nameof(settings.ExportServicesVatTypeId), "NeededByReverseCharge")
        };

        //a taxable regime relies on the Lump Sum (forfettario) VAT type on its taxable rows
        if (settings.TaxRegime == TaxRegime.Forfettario)
            configuredTypes.Add((settings.ForfettarioVatTypeId, nameof(settings.ForfettarioVatTypeId), "NeededByTaxableForfettarioRegime"));

        // ResolveVatType gets the list, the configured ID and a fallback value chosen by setting
        // name. The switch's default branch covers ExportServicesVatTypeId. A non-null result
        // means the type is usable and no warning is added.
        foreach (var (vatTypeId, settingName, neededByKey) in configuredTypes)
        {
            if (FicInvoiceBuilder.ResolveVatType(vatTypes, vatTypeId, settingName switch
                {
                    nameof(settings.ZeroRateVatTypeId) => FattureInCloudDefaults.NaturaZeroRate,
                    nameof(settings.ForfettarioVatTypeId) => FattureInCloudDefaults.NaturaForfettario,
                    nameof(settings.IntraEuGoodsVatTypeId) => FattureInCloudDefaults.NaturaIntraEuGoods,
                    nameof(settings.IntraEuServicesVatTypeId) => FattureInCloudDefaults.NaturaIntraEuServices,
                    nameof(settings.ExportGoodsVatTypeId) => FattureInCloudDefaults.NaturaExportGoods,
                    _ => FattureInCloudDefaults.NaturaExportServices
                }) != null)
                continue;

            // The explanation resource key is built by appending the tuple's suffix to the common
            // configuration prefix, for example "...Configuration.NeededByReverseCharge".
            var neededBy = await _localizationService.GetResourceAsync(string.Concat("Plugins.Misc.MelveVo.FattureInCloud.Configuration.", neededByKey));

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
        // The license message is read through _license, and only a non-empty message becomes an
        // error notification.
        var warning = await _license.GetMessageAboutLicenceAsync();

        if (!string.IsNullOrEmpty(warning))
            _notificationService.ErrorNotification(warning);
    }
 
	/// <summary>
	/// Loads the settings for the scope, applies the posted model with trimming, clamping and enum
	/// fallbacks, and decides whether the stored token must be replaced. It then saves each field.
	/// The result is true when a connection test is worth running: a token reset that left a
	/// non-empty token, or a company change to an ID above 0. Because &amp;&amp; binds tighter than
	/// ||, entering a new manual token resets CompanyId to 0 and still returns true through the
	/// first branch.
	/// </summary>
	private async System.Threading.Tasks.Task<bool> SaveSettingsAsync(int storeScope, ConfigurationModel model)
	{
		// The token values start as the stored ones and are overwritten only when a reset applies
		// below. Otherwise the original values are written back unchanged.
		FattureInCloudSettings fattureInCloudSettings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(storeScope);
		FicToken token = await _stateService.GetTokenAsync(storeScope);
		string accessToken = token.AccessToken;
		string refreshToken = token.RefreshToken;
		DateTime? accessTokenExpiresOnUtc = token.AccessTokenExpiresOnUtc;
		fattureInCloudSettings.Enabled = model.Enabled;
		// An undefined posted mode falls back to ManualToken.
		FicAuthMode authMode = ParseEnum<FicAuthMode>(model.AuthModeId, FicAuthMode.ManualToken);
		// A blank submitted token means keep the stored one. Only a non-blank value that differs
		// after trimming counts as a change, compared ordinally, so case matters.
		bool manualTokenChanged = !string.IsNullOrWhiteSpace(model.ManualAccessToken) && !string.Equals(model.ManualAccessToken.Trim(), fattureInCloudSettings.ManualAccessToken?.Trim(), StringComparison.Ordinal);
		// ClientId is compared trimmed with null treated as empty, so clearing it counts as a
		// change. The secret counts only when a non-blank value is submitted and differs from the
		// stored one.
		bool credentialsChanged = !string.Equals(model.ClientId?.Trim() ?? string.Empty, fattureInCloudSettings.ClientId?.Trim() ?? string.Empty, StringComparison.Ordinal) || (!string.IsNullOrWhiteSpace(model.ClientSecret) && !string.Equals(model.ClientSecret.Trim(), fattureInCloudSettings.ClientSecret?.Trim(), StringComparison.Ordinal));
		bool authModeChanged = authMode != fattureInCloudSettings.AuthMode;
		bool companyChanged = model.CompanyId != fattureInCloudSettings.CompanyId;
		// Under a store scope the credentials belong to the store when a new manual token is
		// entered there or the stored token is already tied to this store. In that case the
		// credential settings below are saved as store overrides even if their checkboxes are
		// unticked.
		bool storeSpecificToken = storeScope > 0 && (manualTokenChanged || token.StoreId == storeScope);
		fattureInCloudSettings.AuthMode = authMode;
		// As with the manual token, a blank secret leaves the stored one in place, so the form
		// need not re-send secrets.
		if (!string.IsNullOrWhiteSpace(model.ManualAccessToken))
		{
			fattureInCloudSettings.ManualAccessToken = model.ManualAccessToken.Trim();
		}
		fattureInCloudSettings.ClientId = model.ClientId?.Trim() ?? string.Empty;
		if (!string.IsNullOrWhiteSpace(model.ClientSecret))
		{
			fattureInCloudSettings.ClientSecret = model.ClientSecret.Trim();
		}
		// A negative posted ID, including one from a tampered form, is stored as 0, the same value
		// the "none" option posts.
		fattureInCloudSettings.CompanyId = Math.Max(0, model.CompanyId);
		bool tokenReset = false;
		// In manual mode the token is rebuilt from the manual token when that token changed, or
		// when switching into manual mode with a stored manual token. The refresh token and expiry
		// are cleared. Only a changed token also clears the company. For example, switching from
		// OAuth to manual with a stored token keeps CompanyId.
		if (authMode == FicAuthMode.ManualToken)
		{
			if (manualTokenChanged || (authModeChanged && !string.IsNullOrWhiteSpace(fattureInCloudSettings.ManualAccessToken)))
			{
				accessToken = fattureInCloudSettings.ManualAccessToken?.Trim() ?? string.Empty;
				refreshToken = string.Empty;
				accessTokenExpiresOnUtc = null;
				if (manualTokenChanged)
				{
					fattureInCloudSettings.CompanyId = 0;
				}
				tokenReset = true;
			}
		}
		else if (credentialsChanged || authModeChanged)
		{
			accessToken = string.Empty;
			refreshToken = string.Empty;
			accessTokenExpiresOnUtc = null;
			fattureInCloudSettings.CompanyId = 0;
			tokenReset = true;
		}
		fattureInCloudSettings.DocumentType = ParseEnum<DocumentType>(model.DocumentTypeId, DocumentType.Invoice);
		fattureInCloudSettings.ExportTrigger = ParseEnum<ExportTrigger>(model.ExportTriggerId, ExportTrigger.OrderPaid);
		fattureInCloudSettings.ExportFromDateUtc = model.ExportFromDateUtc;
		// Excluded methods are trimmed, blanks are dropped and duplicates removed
		// case-insensitively, keeping the first spelling, then joined with ", ". For example, [" a
		// ", "A", "b", ""] is stored as "a, b", which PrepareConfigurationModelAsync splits back.
		fattureInCloudSettings.ExcludedPaymentMethods = string.Join(", ", (model.SelectedExcludedPaymentMethods ?? new List<string>()).Where((string systemName) => !string.IsNullOrWhiteSpace(systemName)).Select((string systemName) => systemName.Trim()).Distinct(StringComparer.InvariantCultureIgnoreCase));
		fattureInCloudSettings.SkipZeroTotalOrders = model.SkipZeroTotalOrders;
		// The attempt count is kept between 1 and 100: a posted 0 is stored as 1 and 250 as 100.
		fattureInCloudSettings.MaxUploadAttempts = Math.Clamp(model.MaxUploadAttempts, 1, 100);
		// Text fields are trimmed and truncated to their maximum length by
		// CommonHelper.EnsureMaximumLength. UnitName uses a fixed 50 characters, and DocumentNotes
		// has no limit here.
		fattureInCloudSettings.Numeration = CommonHelper.EnsureMaximumLength(model.Numeration?.Trim() ?? string.Empty, FattureInCloudDefaults.MaxNumerationLength);
		fattureInCloudSettings.InvoiceDateSource = ParseEnum<InvoiceDateSource>(model.InvoiceDateSourceId, InvoiceDateSource.ExportDate);
		fattureInCloudSettings.TaxMode = ParseEnum<TaxMode>(model.TaxModeId, TaxMode.Auto);
		fattureInCloudSettings.DocumentLanguage = ParseEnum<DocumentLanguage>(model.DocumentLanguageId, DocumentLanguage.Italian);
		fattureInCloudSettings.TemplateId = Math.Max(0, model.TemplateId);
		fattureInCloudSettings.VisibleSubject = CommonHelper.EnsureMaximumLength(model.VisibleSubject?.Trim() ?? string.Empty, FattureInCloudDefaults.MaxSubjectLength);
		fattureInCloudSettings.DocumentNotes = model.DocumentNotes?.Trim() ?? string.Empty;
		fattureInCloudSettings.UnitName = CommonHelper.EnsureMaximumLength(model.UnitName?.Trim() ?? string.Empty, 50);
		// Payment terms are kept between 0 and 365 days.
		fattureInCloudSettings.PaymentTermDays = Math.Clamp(model.PaymentTermDays, 0, 365);
		fattureInCloudSettings.VerifyTotals = model.VerifyTotals;
		fattureInCloudSettings.ClientMode = ParseEnum<ClientMode>(model.ClientModeId, ClientMode.PerCustomer);
		fattureInCloudSettings.UseCompanyAsClient = model.UseCompanyAsClient;
		fattureInCloudSettings.TaxCodeAttributeName = model.TaxCodeAttributeName?.Trim() ?? string.Empty;
		fattureInCloudSettings.PecAttributeName = model.PecAttributeName?.Trim() ?? string.Empty;
		fattureInCloudSettings.SdiCodeAttributeName = model.SdiCodeAttributeName?.Trim() ?? string.Empty;
		fattureInCloudSettings.ItemSyncMode = ParseEnum<ItemSyncMode>(model.ItemSyncModeId, ItemSyncMode.CustomLines);
		fattureInCloudSettings.ProductKey = ParseEnum<ProductKey>(model.ProductKeyId, ProductKey.Sku);
		fattureInCloudSettings.TaxRegime = ParseEnum<TaxRegime>(model.TaxRegimeId, TaxRegime.Ordinary);
		fattureInCloudSettings.SalesType = ParseEnum<SalesType>(model.SalesTypeId, SalesType.Goods);
		fattureInCloudSettings.ZeroRateVatTypeId = Math.Max(0, model.ZeroRateVatTypeId);
		fattureInCloudSettings.ForfettarioVatTypeId = Math.Max(0, model.ForfettarioVatTypeId);
		fattureInCloudSettings.IntraEuGoodsVatTypeId = Math.Max(0, model.IntraEuGoodsVatTypeId);
		fattureInCloudSettings.IntraEuServicesVatTypeId = Math.Max(0, model.IntraEuServicesVatTypeId);
		fattureInCloudSettings.ExportGoodsVatTypeId = Math.Max(0, model.ExportGoodsVatTypeId);
		fattureInCloudSettings.ExportServicesVatTypeId = Math.Max(0, model.ExportServicesVatTypeId);
		fattureInCloudSettings.ApplyStampDuty = model.ApplyStampDuty;
		// The amount is rounded to two decimals and then clamped to 0–100. Math.Round on a decimal
		// rounds halves to even by default, so 2.005 becomes 2.00. 150 becomes 100 and -1 becomes
		// 0.
		fattureInCloudSettings.StampDutyAmount = Math.Clamp(Math.Round(model.StampDutyAmount, 2), 0m, 100m);
		fattureInCloudSettings.DefaultPaymentMethodId = Math.Max(0, model.DefaultPaymentMethodId);
		fattureInCloudSettings.DefaultPaymentAccountId = Math.Max(0, model.DefaultPaymentAccountId);
		fattureInCloudSettings.PaymentMethodMappings = model.PaymentMethodMappings?.Trim() ?? string.Empty;
		// A blank code is stored as empty. Otherwise it is trimmed and upper-cased, so "mp05" and
		// "MP05" are stored the same.
		fattureInCloudSettings.EInvoicePaymentCode = (string.IsNullOrWhiteSpace(model.EInvoicePaymentCode) ? string.Empty : model.EInvoicePaymentCode.Trim().ToUpperInvariant());
		fattureInCloudSettings.MarkOrdersPaid = model.MarkOrdersPaid;
		fattureInCloudSettings.SyncRefunds = model.SyncRefunds;
		fattureInCloudSettings.VoidCancelledOrders = model.VoidCancelledOrders;
		fattureInCloudSettings.AddInvoiceToOrderNotes = model.AddInvoiceToOrderNotes;
		fattureInCloudSettings.SendInvoiceEmail = model.SendInvoiceEmail;
		fattureInCloudSettings.CreateAsEInvoice = model.CreateAsEInvoice;
		fattureInCloudSettings.SendEInvoiceToSdi = model.SendEInvoiceToSdi;
		fattureInCloudSettings.VerifyEInvoiceXml = model.VerifyEInvoiceXml;
		fattureInCloudSettings.EInvoiceDryRun = model.EInvoiceDryRun;
		fattureInCloudSettings.LogMode = ParseEnum<IntegrationLogMode>(model.LogModeId, IntegrationLogMode.All);
		// Negative retention is stored as 0.
		fattureInCloudSettings.LogRetentionDays = Math.Max(0, model.LogRetentionDays);
		fattureInCloudSettings.showDebugInfo = model.showDebugInfo;
		fattureInCloudSettings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;
		// These three settings are saved through SaveSettingAsync, which takes no store argument
		// here, so they always go to the global configuration whatever the scope. That matches the
		// global read in PrepareConfigurationModelAsync.
		await _settingService.SaveSettingAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.LogRetentionDays);
		await _settingService.SaveSettingAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.showDebugInfo);
		await _settingService.SaveSettingAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.SerialNumber);
		// SaveSettingOverridablePerStoreAsync writes the value for the scope when the override
		// flag is set or the scope is 0. Otherwise it deletes the store's row, so the store
		// inherits the global value again.
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.Enabled, model.Enabled_OverrideForStore, storeScope);
		// AuthMode and the credential fields also become store overrides when storeSpecificToken
		// is true, so a store's own token is never paired with inherited credentials.
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.AuthMode, model.AuthModeId_OverrideForStore || storeSpecificToken, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ManualAccessToken, model.ManualAccessToken_OverrideForStore || storeSpecificToken, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ClientId, model.ClientId_OverrideForStore || storeSpecificToken, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ClientSecret, model.ClientSecret_OverrideForStore || storeSpecificToken, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.CompanyId, model.CompanyId_OverrideForStore || storeSpecificToken, storeScope);
		// Globally the token is always written back, and a store that owns its token saves it for
		// itself. A reset under a store scope without its own token deletes that store's token
		// entry instead.
		if ((tokenReset || storeScope == 0) || storeSpecificToken)
		{
			if ((storeScope == 0) || storeSpecificToken)
			{
				await _stateService.SaveTokenAsync(storeScope, accessToken, refreshToken, accessTokenExpiresOnUtc);
			}
			else
			{
				await _stateService.DeleteTokenAsync(storeScope);
			}
		}
		// The remaining fields follow the posted override flags alone, with no token-related
		// forcing.
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.DocumentType, model.DocumentTypeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ExportTrigger, model.ExportTriggerId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ExportFromDateUtc, model.ExportFromDateUtc_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ExcludedPaymentMethods, model.ExcludedPaymentMethods_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.SkipZeroTotalOrders, model.SkipZeroTotalOrders_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.MaxUploadAttempts, model.MaxUploadAttempts_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.Numeration, model.Numeration_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.InvoiceDateSource, model.InvoiceDateSourceId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.TaxMode, model.TaxModeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.DocumentLanguage, model.DocumentLanguageId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.TemplateId, model.TemplateId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.VisibleSubject, model.VisibleSubject_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.DocumentNotes, model.DocumentNotes_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.UnitName, model.UnitName_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.PaymentTermDays, model.PaymentTermDays_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.VerifyTotals, model.VerifyTotals_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ClientMode, model.ClientModeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.UseCompanyAsClient, model.UseCompanyAsClient_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.TaxCodeAttributeName, model.TaxCodeAttributeName_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.PecAttributeName, model.PecAttributeName_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.SdiCodeAttributeName, model.SdiCodeAttributeName_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ItemSyncMode, model.ItemSyncModeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ProductKey, model.ProductKeyId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.TaxRegime, model.TaxRegimeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.SalesType, model.SalesTypeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ZeroRateVatTypeId, model.ZeroRateVatTypeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ForfettarioVatTypeId, model.ForfettarioVatTypeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.IntraEuGoodsVatTypeId, model.IntraEuGoodsVatTypeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.IntraEuServicesVatTypeId, model.IntraEuServicesVatTypeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ExportGoodsVatTypeId, model.ExportGoodsVatTypeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ExportServicesVatTypeId, model.ExportServicesVatTypeId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.ApplyStampDuty, model.ApplyStampDuty_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.StampDutyAmount, model.StampDutyAmount_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.DefaultPaymentMethodId, model.DefaultPaymentMethodId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.DefaultPaymentAccountId, model.DefaultPaymentAccountId_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.PaymentMethodMappings, model.PaymentMethodMappings_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.EInvoicePaymentCode, model.EInvoicePaymentCode_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.MarkOrdersPaid, model.MarkOrdersPaid_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.SyncRefunds, model.SyncRefunds_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.VoidCancelledOrders, model.VoidCancelledOrders_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.AddInvoiceToOrderNotes, model.AddInvoiceToOrderNotes_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.SendInvoiceEmail, model.SendInvoiceEmail_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.CreateAsEInvoice, model.CreateAsEInvoice_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.SendEInvoiceToSdi, model.SendEInvoiceToSdi_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.VerifyEInvoiceXml, model.VerifyEInvoiceXml_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.EInvoiceDryRun, model.EInvoiceDryRun_OverrideForStore, storeScope);
		await _settingService.SaveSettingOverridablePerStoreAsync(fattureInCloudSettings, (FattureInCloudSettings settings) => settings.LogMode, model.LogModeId_OverrideForStore, storeScope);
		// The setting service cache is cleared first, and then the cached dictionary of all
		// settings is removed, so the next LoadSettingAsync reads the new values.
		await _settingService.ClearCacheAsync();
		await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
		// The lookup lists depend on the token and the company, so the plugin's own cache is
		// cleared only when either changed.
		if (tokenReset || companyChanged)
		{
			await _fattureInCloudService.ClearCacheAsync();
		}
		return tokenReset && !string.IsNullOrWhiteSpace(accessToken) || companyChanged && fattureInCloudSettings.CompanyId > 0;
	}
 
        /// <summary>
        /// NonAction keeps this public method from being routed as an action, while handlers in the
        /// controller still call it directly.
        /// </summary>
        [NonAction]
        public async Task TestConnectionAsync(int storeScope)
        {
            // Three outcomes. A non-empty error gives an error notification. No company with no
            // error gives a warning. Otherwise a success message shows the company name and plan.
            var (company, companyInfo, error) = await _fattureInCloudService.TestConnectionAsync(storeScope);
            if (!string.IsNullOrEmpty(error))
            {
                var locale = await _localizationService.GetResourceAsync(b.a(b.a("XX:c^ZEsE]DdCSXXk`GXG[jbJdK", 135), 61045u));
                _notificationService.ErrorNotification(string.Format(locale, error));
                return;
            }

            if (company == null)
            {
                var locale = await _localizationService.GetResourceAsync(b.a(b.a("Fv=>ZdufVoa:m[b~vDeFxz\"hqlhv|sKxynw{m", 135), 60042u));
                _notificationService.WarningNotification(locale);
                return;
            }

            var localeSuccess = await _localizationService.GetResourceAsync(b.a(b.a("KW?F\"Z8CQ[8A=82nA`NL_\"@<AaS7]aT", 135), 60843u));
            // Values from companyInfo take priority over those on company. For the plan,
            // companyInfo's plan name is used first, then company's plan, then the final
            // expression on the line.
            _notificationService.SuccessNotification(string.Format(localeSuccess,
                companyInfo?.Name ?? company.Name,
                companyInfo?.FicPlanName ?? company.FicPlan ?? b.a(b.a("LO", 79), 61170u)));
        }
}
