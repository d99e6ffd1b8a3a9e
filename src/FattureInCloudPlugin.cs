/*
 * Installs, uninstalls and updates a nopCommerce plugin that shows admin widgets and exports
 * orders. Install seeds default settings, creates an email template with localized text when none
 * exists, adds the plugin to the active widgets and registers a recurring schedule task. Uninstall
 * reverses each step and then deletes the plugin's settings, matching legacy settings and its
 * generic attribute markers. Update compares the stored settings Version with 101 to decide
 * whether locale resources must also refresh settings, and then bumps the stored Version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud.Components;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Misc.FattureInCloud;

/// <summary>
/// A misc plugin that exports orders to Fatture in Cloud.
/// </summary>
public class FattureInCloudPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
{
    #region Class members

    private readonly EmailAccountSettings _emailAccountSettings;
    private readonly ILanguageService _languageService;
    private readonly ILocalizedEntityService _localizedEntityService;
    private readonly IMessageTemplateService _messageTemplateService;
    private readonly ISettingService _settingService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IWebHelper _webHelper;
    /// <summary>
    /// The repository is used directly rather than through a service, so that markers can be
    /// bulk-deleted by key prefix in a single call.
    /// </summary>
    private readonly IRepository<GenericAttribute> _genericAttributeRepository;
    /// <summary>
    /// This injected settings object is edited in place and then saved again during install and
    /// uninstall.
    /// </summary>
    private readonly WidgetSettings _widgetSettings;

    #endregion Class members

    #region Ctor

    /// <summary>
    /// Initializes a new instance of the plugin.
    /// </summary>
    /// <param name="emailAccountSettings">Email account settings</param>
    /// <param name="languageService">Language service</param>
    /// <param name="localizedEntityService">Localized entity service</param>
    /// <param name="messageTemplateService">Message template service</param>
    /// <param name="settingService">Setting service</param>
    /// <param name="scheduleTaskService">Schedule task service</param>
    /// <param name="webHelper">Web helper</param>
    /// <param name="genericAttributeRepository">Generic attribute repository</param>
    /// <param name="widgetSettings">Widget settings</param>
    public FattureInCloudPlugin(EmailAccountSettings emailAccountSettings,
        ILanguageService languageService,
        ILocalizedEntityService localizedEntityService,
        IMessageTemplateService messageTemplateService,
        ISettingService settingService,
        IScheduleTaskService scheduleTaskService,
        IWebHelper webHelper,
        IRepository<GenericAttribute> genericAttributeRepository,
        WidgetSettings widgetSettings)
    {
        _emailAccountSettings = emailAccountSettings;
        _languageService = languageService;
        _localizedEntityService = localizedEntityService;
        _messageTemplateService = messageTemplateService;
        _settingService = settingService;
        _scheduleTaskService = scheduleTaskService;
        _webHelper = webHelper;
        _genericAttributeRepository = genericAttributeRepository;
        _widgetSettings = widgetSettings;
    }

    #endregion Ctor

    #region Methods

    /// <summary>
    /// Creates the plugin's email template when missing, including localized values.
    /// </summary>
    private async Task EnsureMessageTemplateAsync()
    {
        // Templates are looked up by name. If any template with that name exists, nothing is
        // created, so repeated installs never add a duplicate or overwrite an edited template.
        var templates = await _messageTemplateService.GetMessageTemplatesByNameAsync(FattureInCloudDefaults.InvoiceEmailTemplateName);

        if (templates.Any())
            return;

        // The template is tied to whatever default email account is configured at install time.
        // LimitedToStores false makes it available to every store.
        var template = new MessageTemplate
        {
            Name = FattureInCloudDefaults.InvoiceEmailTemplateName,
            Subject = FattureInCloudDefaults.MESSAGE_TEMPLATE_SUBJECT,
            Body = FattureInCloudDefaults.MESSAGE_TEMPLATE_BODY,
            IsActive = true,
            EmailAccountId = _emailAccountSettings.DefaultEmailAccountId,
            LimitedToStores = false
        };

        // Inserting first gives the template its Id, which the localized values saved below are
        // keyed on.
        await _messageTemplateService.InsertMessageTemplateAsync(template);

        // Only languages whose culture starts with the ALL_LOCALES prefix are localized, compared
        // case-insensitively. A language with a null culture is skipped, because the
        // null-conditional comparison yields null rather than true.
        var languages = await _languageService.GetAllLanguagesAsync();

        //localization for message template (subject/body)
        foreach (var lang in languages.Where(language =>
            language.LanguageCulture?.StartsWith(FattureInCloudDefaults.ALL_LOCALES, StringComparison.InvariantCultureIgnoreCase) == true))
        {
            // Each matching language gets the same default subject and body text as the base
            // template.
            await _localizedEntityService.SaveLocalizedValueAsync(template, x => x.Subject,
                FattureInCloudDefaults.MESSAGE_TEMPLATE_SUBJECT, lang.Id);

            await _localizedEntityService.SaveLocalizedValueAsync(template, x => x.Body,
                FattureInCloudDefaults.MESSAGE_TEMPLATE_BODY, lang.Id);
        }
    }

    /// <summary>
    /// Removes the plugin settings and the order markers it has written.
    /// </summary>
    private async Task RemoveSettingsAsync()
    {
        // This removes every stored property of the settings class, including Version, which
        // UpdateAsync relies on.
        await _settingService.DeleteSettingAsync<FattureInCloudSettings>();

        //the legacy split settings are gone as well
        var legacyTokenKeys = new[] { "ficapikey", "ficcompanyid", "ficuid" }
            .Select(name => $"{FattureInCloudDefaults.LegacySettingPrefix}{name}")
            .ToList();

        // A setting is selected when its name starts with the legacy prefix, or when it equals one
        // of the composed legacy keys, both compared case-insensitively. For example, the legacy
        // prefix followed by "FICUID" in capitals still matches.
        var settings = (await _settingService.GetAllSettingsAsync())
            .Where(setting => setting.Name.StartsWith(FattureInCloudDefaults.LegacySettingPrefix, StringComparison.InvariantCultureIgnoreCase)
                || legacyTokenKeys.Contains(setting.Name, StringComparer.InvariantCultureIgnoreCase))
            .ToList();

        // The bulk delete is skipped when nothing matched. After that, generic attributes whose
        // key starts with the admin page prefix are deleted with an ordinal, case-sensitive
        // StartsWith.
        if (settings.Any())
            await _settingService.DeleteSettingsAsync(settings);

        //the markers written next to persisted orders
        await _genericAttributeRepository.DeleteAsync(attribute =>
            attribute.Key.StartsWith(FattureInCloudDefaults.AdminPageAttributePrefix));
    }

    /// <inheritdoc/>
    public async Task<IList<string>> GetWidgetZonesAsync()
    {
        // The zone list is fixed and built synchronously. Task.FromResult only wraps it to satisfy
        // the async signature.
        return await Task.FromResult(new List<string>
        {
            AdminWidgetZones.OrderDetailsBlock,
            AdminWidgetZones.OrderDetailsButtons,
            AdminWidgetZones.OrderListButtons
        });
    }

    /// <inheritdoc/>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        // A null zone throws. Every other zone, including ones not listed above, resolves to the
        // same view component type.
        ArgumentNullException.ThrowIfNull(widgetZone);

        return typeof(FattureInCloudViewComponent);
    }

    /// <inheritdoc/>
    public bool HideInWidgetList => true;

    /// <summary>
    /// Gets the link to the configuration page.
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        // The path is appended straight after the store location, so the result depends on that
        // location ending with a slash.
        return $"{_webHelper.GetStoreLocation()}Admin/FattureInCloudSettings/Configure";
    }

    /// <summary>
    /// Installs the plugin.
    /// </summary>
    public override async Task InstallAsync()
    {
        //locale resources
        await MelveVo.Plugin.Misc.FattureInCloud.Logger.InstallLocaleResources.InstallAsync();

        //settings
        await _settingService.SaveSettingAsync(new FattureInCloudSettings
        {
            Enabled = true,
            AuthMode = FicAuthMode.ManualToken,
            ManualAccessToken = string.Empty,
            ClientId = string.Empty,
            ClientSecret = string.Empty,
            CompanyId = 0,
            CompanyName = string.Empty,
            CompanyVatNumber = string.Empty,
            CompanyPlan = string.Empty,
            LicenseExpireOnUtc = null,
            EInvoiceFunction = false,
            ConnectionCheckedOnUtc = null,
            DocumentType = DocumentType.Invoice,
            ExportTrigger = ExportTrigger.OrderPaid,
            ExportFromDateUtc = DateTime.UtcNow,
            ExcludedPaymentMethods = string.Empty,
            SkipZeroTotalOrders = false,
            MaxUploadAttempts = 5,
            Numeration = string.Empty,
            InvoiceDateSource = InvoiceDateSource.ExportDate,
            TaxMode = TaxMode.Auto,
            DocumentLanguage = DocumentLanguage.Italian,
            TemplateId = 0,
            VisibleSubject = string.Empty,
            DocumentNotes = string.Empty,
            UnitName = string.Empty,
            PaymentTermDays = 30,
            VerifyTotals = true,
            ClientMode = ClientMode.PerCustomer,
            UseCompanyAsClient = true,
            TaxCodeAttributeName = string.Empty,
            PecAttributeName = string.Empty,
            SdiCodeAttributeName = string.Empty,
            ItemSyncMode = ItemSyncMode.CustomLines,
            ProductKey = ProductKey.Sku,
            TaxRegime = TaxRegime.Ordinary,
            SalesType = SalesType.Goods,
            ZeroRateVatTypeId = 0,
            ForfettarioVatTypeId = 0,
            IntraEuGoodsVatTypeId = 0,
            IntraEuServicesVatTypeId = 0,
            ExportGoodsVatTypeId = 0,
            ExportServicesVatTypeId = 0,
            ApplyStampDuty = false,
            StampDutyAmount = 2m,
            DefaultPaymentMethodId = 0,
            DefaultPaymentAccountId = 0,
            PaymentMethodMappings = string.Empty,
            EInvoicePaymentCode = "MP05",
            MarkOrdersPaid = true,
            SyncRefunds = true,
            VoidCancelledOrders = true,
            AddInvoiceToOrderNotes = true,
            SendInvoiceEmail = false,
            CreateAsEInvoice = true,
            SendEInvoiceToSdi = false,
            VerifyEInvoiceXml = true,
            EInvoiceDryRun = false,
            LogMode = IntegrationLogMode.All,
            LogRetentionDays = 30,
            showDebugInfo = false,
            SerialNumber = string.Empty,
            Version = 101
        });

        //message template
        await EnsureMessageTemplateAsync();

        //activate the widget zones
        if (!_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            // The system name is added only when absent, so reinstalling leaves a single entry.
            // The modified settings object is then persisted.
            _widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(_widgetSettings);
        }

        // The task is created only when no task of this type exists. It runs every 600 seconds,
        // which is ten minutes. StopOnError false keeps it scheduled after a failing run.
        if (await _scheduleTaskService.GetTaskByTypeAsync(FattureInCloudDefaults.TaskType) is null)
        {
            //schedule task
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = FattureInCloudDefaults.TaskName,
                Seconds = 600,
                Type = FattureInCloudDefaults.TaskType,
                Enabled = true,
                StopOnError = false
            });
        }

        // The base install runs last, after settings, the template, widget activation and the task
        // are all in place. The seeded Version of 101 means a later update of a fresh install
        // skips the settings step.
        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstalls the plugin.
    /// </summary>
    public override async Task UninstallAsync()
    {
        //locale resources
        await MelveVo.Plugin.Misc.FattureInCloud.Logger.InstallLocaleResources.UnInstallAsync();

        //schedule task
        var task = await _scheduleTaskService.GetTaskByTypeAsync(FattureInCloudDefaults.TaskType);
        // A missing task is tolerated, so uninstall still proceeds if the task was deleted by
        // hand.
        if (task != null)
            await _scheduleTaskService.DeleteTaskAsync(task);

        // This mirrors the install step: the name is removed only if present, and the widget
        // settings are saved only then.
        if (_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            _widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(_widgetSettings);
        }

        //message template
        var messageTemplates = await _messageTemplateService.GetMessageTemplatesByNameAsync(FattureInCloudDefaults.InvoiceEmailTemplateName);
        // Every template carrying the plugin's name is deleted, including any duplicates created
        // outside EnsureMessageTemplateAsync.
        foreach (var messageTemplate in messageTemplates)
            await _messageTemplateService.DeleteMessageTemplateAsync(messageTemplate);

        //settings and order markers
        await RemoveSettingsAsync();

        // The base uninstall runs after all plugin data, settings and markers have been removed.
        await base.UninstallAsync();
    }

    /// <summary>
    /// Performs a plugin update, filling the properties added since the last release.
    /// </summary>
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        //stored settings decide which update steps are needed
        var settings = Nop.Core.Infrastructure.EngineContext.Current.Resolve<ISettingService>();
        // The setting service is resolved from the engine here rather than taken from the injected
        // field. The stored Version then drives the decision below. For example, a stored 100
        // gives true and triggers the settings step, while 101 gives false.
        var storedSettings = await settings.LoadSettingAsync<FattureInCloudSettings>();

        //update locales
        var shouldUpdateSettings = storedSettings.Version < 101;

        // Locale resources are updated in both cases. The flag only tells that step whether
        // settings also need refreshing.
        await MelveVo.Plugin.Misc.FattureInCloud.Logger.InstallLocaleResources.UpdateAsync(shouldUpdateSettings);

        //these property are introduced with plugin version 1.0.1.
        if (shouldUpdateSettings)
        {
            // The in-memory object is bumped first, so that the single-property save below writes
            // 101.
            storedSettings.Version = 101;

            // Only the Version property is saved, for store 0, with cache clearing turned off. The
            // cache is then cleared once explicitly on the next line, so later loads see the new
            // value.
            await settings.SaveSettingAsync(storedSettings, x => x.Version, 0, false);
            await settings.ClearCacheAsync();
        }

        //update plugin
        await base.UpdateAsync(currentVersion, targetVersion);
    }

    #endregion Methods
}
