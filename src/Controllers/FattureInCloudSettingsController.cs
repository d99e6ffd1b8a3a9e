using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Logger;
using MelveVo.Plugin.Misc.FattureInCloud.Models;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
 
namespace MelveVo.Plugin.Misc.FattureInCloud.Controllers;
 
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
    private static string ViewPath(string viewName)
    {
        return "~/Plugins/Misc.FattureInCloud/Views/Admin/" + viewName + ".cshtml";
    }
 
    private IActionResult RedirectToConfigure()
    {
        return RedirectToAction(nameof(Configure), "MiscPlugin", new { area = AreaNames.ADMIN });
    }
 
    private static async Task<IList<SelectListItem>> BuildSelectListAsync<TEnum>(TEnum value)
        where TEnum : struct, Enum
    {
        return (await value.ToSelectListAsync()).ToList();
    }
 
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
 
    private static TEnum ToEnum<TEnum>(int value, TEnum defaultValue)
        where TEnum : struct, Enum
    {
        if (!Enum.IsDefined(typeof(TEnum), value))
        {
            return defaultValue;
        }
 
        return (TEnum)(object)value;
    }
 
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
 
    private async Task<IList<string>> GetAvailableAttributeNamesAsync(
        FattureInCloudSettings settings,
        bool isConnected,
        IList<FicVatType> vatTypes,
        IList<string> attributeNames)
    {
        if (!isConnected || vatTypes.Count == 0)
        {
            return attributeNames;
        }
 
        if (string.IsNullOrEmpty(settings.CompanyId) ||
            string.IsNullOrEmpty(settings.AccessToken))
        {
            return attributeNames;
        }
 
        var company = new FicCompany
        {
            Id = settings.CompanyId,
            ApiUid = settings.ApiUid,
            ApiKey = settings.ApiKey,
            AccessToken = settings.AccessToken,
            RefreshToken = settings.RefreshToken,
            TokenExpiresAt = settings.TokenExpiresAt
        };
        var probeClient = new FicApiClient(settings, zendatraLogger, company);
        var probeDocument = new FicDocument
        {
            Date = await dateTimeHelper.ConvertToUserTimeAsync(DateTime.UtcNow),
            Currency = new FicCurrency { Id = 124 },
            VatTypes = vatTypes
        };
        var detectedAttributes = await invoiceBuilder.GetAttributeNamesAsync(
            probeDocument,
            settings,
            probeClient);
 
        return attributeNames
            .Concat(detectedAttributes)
            .Distinct()
            .ToList();
    }
 
    private async Task<ConfigurationModel> PrepareConfigurationModelAsync(int storeScope)
    {
        var settings = await settingService.LoadSettingAsync<FattureInCloudSettings>(storeScope);
        var isConnected = !string.IsNullOrWhiteSpace(settings.CompanyId) &&
            !string.IsNullOrWhiteSpace(settings.AccessToken);
 
        var paymentMethods = await paymentPluginManager.LoadAllPluginsAsync(storeId: storeScope);
        var paymentMethodScope = storeScope;
        if (paymentMethods.Count == 0 && storeScope != 0)
        {
            paymentMethods = await paymentPluginManager.LoadAllPluginsAsync(storeId: 0);
            paymentMethodScope = 0;
        }
 
        var paymentMethodItems = new List<SelectListItem>();
        foreach (var paymentMethod in paymentMethods
                     .Where(method => method.IsPaymentMethodActive(paymentMethodScope))
                     .OrderBy(method => method.PluginDescriptor.DisplayOrder)
                     .ThenBy(method => method.PluginDescriptor.FriendlyName ?? method.PluginDescriptor.SystemName))
        {
            paymentMethodItems.Add(new SelectListItem(
                paymentMethod.PluginDescriptor.FriendlyName ?? paymentMethod.PluginDescriptor.SystemName,
                paymentMethod.PluginDescriptor.SystemName));
        }
        AddMissingSelectListItem(paymentMethodItems, settings.PaymentMethod);
 
        var documentTypeItems = ((FicDocumentType[])Enum.GetValues(typeof(FicDocumentType)))
            .Select(value => new SelectListItem(value.GetText(), value.ToString()))
            .ToList();
        var documentType = FattureInCloudDefaults.NormalizeDocumentType(settings.DocumentType);
        AddMissingSelectListItem(documentTypeItems, documentType);
 
        IList<string> companyNamesWhenInvoice = new List<string> { "Fattura" };
        IList<string> companyNamesWhenReceipt = new List<string> { "Ricevuta" };
        IList<string> companyNamesWhenDelivery = new List<string> { "Nota di consegna" };
        IList<string> companyNamesWhenOrder = new List<string> { "Ordine" };
        IList<string> companyNamesWhenCreditNote = new List<string> { "Nota di credito" };
        if (isConnected)
        {
            var companyClient = new FicApiClient(settings, zendatraLogger);
            var companyInfoLoaded = false;
            try
            {
                var company = await companyClient.GetCompanyInfoAsync();
                if (company?.DocTypes?.Count > 0)
                {
                    var invoice = company.DocTypes.Invoices.Select(item => item.Name)?.ToList();
                    if (invoice?.Count > 0) companyNamesWhenInvoice = invoice;
                    var receipt = company.DocTypes.Receipts.Select(item => item.Name)?.ToList();
                    if (receipt?.Count > 0) companyNamesWhenReceipt = receipt;
                    var delivery = company.DocTypes.DeliveryNotes.Select(item => item.Name)?.ToList();
                    if (delivery?.Count > 0) companyNamesWhenDelivery = delivery;
                    var order = company.DocTypes.Orders.Select(item => item.Name)?.ToList();
                    if (order?.Count > 0) companyNamesWhenOrder = order;
                    var creditNote = company.DocTypes.CreditNotes.Select(item => item.Name)?.ToList();
                    if (creditNote?.Count > 0) companyNamesWhenCreditNote = creditNote;
                    companyInfoLoaded = true;
                }
            }
            catch (Exception exception)
            {
                await zendatraLogger.ErrorAsync("Impossibile recuperare la company Fatture in Cloud", exception);
            }
 
            if (!companyInfoLoaded)
            {
                notificationService.WarningNotification(
                    "Impossibile recuperare i tipi documento della company Fatture in Cloud. Verranno proposti i valori attualmente selezionati.");
            }
        }
 
        var answers = new QuestionsAnswers();
        var preloadedLists = new QuestionsAnswers();
        var classificationName = string.Empty;
        var paymentAccountName = string.Empty;
        var measurementUnit = FattureInCloudDefaults.DefaultMeasurementUnit;
        var notificationMethod = FattureInCloudDefaults.DefaultNotificationMethod;
        var useContactEmailAsNcPec = FattureInCloudDefaults.DefaultUseContactEmailAsNcPec;
        var notificationSubject = FattureInCloudDefaults.GetDefaultNotificationSubject(await dateTimeHelper.GetCurrentTimeZoneAsync());
        var notificationBody = FattureInCloudDefaults.GetDefaultNotificationBody(await dateTimeHelper.GetCurrentTimeZoneAsync());
        IList<FicVatType> vatTypes = [];
        IList<FicLanguage> languages = [];
        IList<FicNumerationScope> numerationScopes = [];
        IList<FicClassificationType> classificationTypes = [];
        IList<FicPaymentAccount> paymentAccounts = [];
        IList<FicPaymentMethod> paymentCompanyMethods = [];
        IList<FicCashAccount> cashAccounts = (isConnected &&
            FattureInCloudDefaults.SupportsCashAccounts(documentType))
            ? await stateService.GetCashAccountsAsync(storeScope, false)
            : [];
        IList<FicStockWarehouse> stockWarehouses = isConnected
            ? await stateService.GetStockWarehousesAsync(storeScope, false)
            : [];
        IList<FicStockMovement> stockMovements = isConnected
            ? await stateService.GetStockMovementsAsync(storeScope, false)
            : [];
        IList<SelectListItem> languageItems = [];
        IList<SelectListItem> numerationItems = [];
        IList<SelectListItem> classificationTypeItems = [];
 
        if (isConnected)
        {
            answers = await stateService.GetQuestionsAnswersAsync(storeScope, false);
 
            preloadedLists = await stateService.GetAllDropdownsAsync(storeScope, false);
            vatTypes = (await stateService.GetCachedVatTypeItemsAsync(storeScope, false)).ToList();
            languages = await stateService.GetLanguagesAsync(storeScope, false);
            numerationScopes = await stateService.GetNumerationScopesAsync(storeScope, false);
            classificationTypes = await stateService.GetClassificationTypesAsync(storeScope, false);
            paymentAccounts = await stateService.GetPaymentAccountsAsync(storeScope, false);
            paymentCompanyMethods = await stateService.GetPaymentMethodsAsync(storeScope, false);
 
            if (answers.DefaultMeasurementUnit != null)
            {
                var defaultUnit = preloadedLists.MeasurementUnits.FirstOrDefault(x => x.Value == answers.DefaultMeasurementUnit);
                if (defaultUnit != null)
                {
                    measurementUnit = defaultUnit.Value;
                }
            }
 
            if (answers.NotificationName != null)
            {
                var notificationMethods = answers.TransmissionMethods ?? preloadedLists.NotificationMethods;
                var notification = notificationMethods.FirstOrDefault(x => x.Name == answers.NotificationName);
                if (notification != null)
                {
                    notificationMethod = notification.Id;
                }
            }
 
            if (answers.NotificationSubjectCustom != null)
            {
                notificationSubject = answers.NotificationSubjectCustom;
            }
 
            if (answers.NotificationBody != null)
            {
                notificationBody = answers.NotificationBody;
            }
 
            useContactEmailAsNcPec = answers.NotificationCustomPec ?? FattureInCloudDefaults.DefaultUseContactEmailAsNcPec;
            languageItems = languages.Select(item => new SelectListItem(item.Name, item.Code)).ToList();
            numerationItems = numerationScopes.Select(item => new SelectListItem(item.Name, item.Id.ToString())).ToList();
            classificationTypeItems = classificationTypes.Select(item => new SelectListItem($"{item.Name} - {item.Description}", item.Id)).ToList();
        }
 
        var model = new ConfigurationModel
        {
            AuthModeId = settings.AuthMode,
            AccessToken = settings.AccessToken,
            RefreshToken = settings.RefreshToken,
            TokenExpiresAt = settings.TokenExpiresAt,
            RedirectUri = FattureInCloudDefaults.BuildAbsoluteRoute(
                storeContext,
                FattureInCloudDefaults.OAuthCallbackRoute),
            GrantedScopes = settings.GrantedScopes,
            ApiUid = settings.ApiUid,
            ApiKey = settings.ApiKey,
            CompanyId = settings.CompanyId,
            DefaultCashAccountName = settings.DefaultCashAccountName,
            StockWarehouseId = settings.StockWarehouseId,
            SubjectText = settings.SubjectText,
            NoteText = settings.NoteText,
            DocumentType = documentType,
            IsConnected = isConnected,
            AvailablePaymentMethods = paymentMethodItems,
            DocumentTypes = documentTypeItems,
            TrackingNumField = settings.TrackingNumField,
            PlaceCarrierDetails = settings.PlaceCarrierDetails,
            IssueProformaInvoice = settings.IssueProformaInvoice,
            NotificationMethod = notificationMethod.ToString(),
            NotificationCustomSubject = settings.NotificationCustomSubject,
            NotificationCustomBody = settings.NotificationCustomBody,
            PaymentMethod = settings.PaymentMethod,
            UseGlobalCurrency = settings.UseGlobalCurrency,
            UseContactEmailAsElectronicInvoicePec = useContactEmailAsNcPec,
            NotificationSubject = notificationSubject,
            NotificationBody = notificationBody,
            MeasurementUnit = measurementUnit,
            AttributeName = settings.AttributeName,
            AttributeValue = settings.AttributeValue,
            AttachOrderPdf = settings.AttachOrderPdf,
            ExcludeRefundedFromSending = settings.ExcludeRefundedFromSending,
            UseGrossPriceWithVat = settings.UseGrossPriceWithVat,
            SyncInterval = settings.SyncInterval,
            OrderTagField = settings.OrderTagField,
            ContactTagField = settings.ContactTagField,
            CrLineAssistant = settings.CrLineAssistant,
            DdtBasePath = settings.DdtBasePath,
            DdtTestRelative = settings.DdtTestRelative,
            InvoiceBasePath = settings.InvoiceBasePath,
            InvoiceTestRelative = settings.InvoiceTestRelative,
            NcBasePath = settings.NcBasePath,
            NcTestRelative = settings.NcTestRelative,
            RicBasePath = settings.RicBasePath,
            RicTestRelative = settings.RicTestRelative
        };
 
        if (isConnected)
        {
            AddMissingSelectListItem(languageItems, answers.Language?.Id ?? settings.LanguageCode);
            AddMissingSelectListItem(numerationItems, answers.NumerationScope?.Id.ToString() ?? settings.NumerationId);
            AddMissingSelectListItem(classificationTypeItems, answers.ClassificationType?.Id ?? settings.ClassificationTypeId);
        }
 
        model.AuthModes = await BuildSelectListAsync(ToEnum<FicAuthMode>(settings.AuthMode, default));
        model.LanguageCodes = languageItems;
        model.Numerations = numerationItems;
        model.ClassificationTypes = classificationTypeItems;
        model.AttachOrderPdfs = await BuildSelectListAsync(
            ToEnum<FicOrderPdfAttachment>((int)settings.AttachOrderPdf, default));
        model.NotificationMethods = await BuildSelectListAsync(
            ToEnum<FicNotificationMethod>(notificationMethod, default));
        model.CrLineAssistants = await BuildSelectListAsync(
            ToEnum<FicCrLineAssistant>((int)settings.CrLineAssistant, default));
        model.EInvoiceSupport = await BuildSelectListAsync(
            ToEnum<FicTriState>((int)settings.EInvoiceSupport, default));
        model.TaxFreeAssistance = await BuildSelectListAsync(
            ToEnum<FicTriState>((int)settings.TaxFreeAssistance, default));
        var attributeNames = GetAvailableAttributeNames(answers.Attributes);
 
        if (isConnected)
        {
            model.CompanyNamesWhenInvoice = companyNamesWhenInvoice.Select(name => new SelectListItem(name, name)).ToList();
            model.CompanyNamesWhenReceipt = companyNamesWhenReceipt.Select(name => new SelectListItem(name, name)).ToList();
            model.CompanyNamesWhenDelivery = companyNamesWhenDelivery.Select(name => new SelectListItem(name, name)).ToList();
            model.CompanyNamesWhenOrder = companyNamesWhenOrder.Select(name => new SelectListItem(name, name)).ToList();
            model.CompanyNamesWhenCreditNote = companyNamesWhenCreditNote.Select(name => new SelectListItem(name, name)).ToList();
            model.DefaultCashAccounts = [
                new SelectListItem { Value = null, Text = await localizationService.GetResourceAsync("Admin.Common.None") },
                .. cashAccounts.Select(item => new SelectListItem(item.Name, item.Name))];
        }
        else
        {
            model.BankAccounts = [.. preloadedLists.BankAccounts];
            model.CashAccounts = [.. preloadedLists.CashAccounts];
            model.Denominations = [.. preloadedLists.Denominations];
            model.Headquarters = [.. preloadedLists.Headquarters];
            model.ProductCodes = [.. preloadedLists.ProductCodes];
            model.VatLabels = [.. preloadedLists.VatLabels];
        }
 
        model.StockWarehouses = stockWarehouses.Select(item => new SelectListItem(item.Name, item.Id.ToString())).ToList();
        AddMissingSelectListItem(model.StockWarehouses, settings.StockWarehouseId);
        model.StockMovements = stockMovements.Select(item => new SelectListItem(item.Name, item.Id.ToString())).ToList();
        AddMissingSelectListItem(model.StockMovements, settings.StockMovementId);
 
        model.AttributeNames =
            await GetAvailableAttributeNamesAsync(settings, isConnected, vatTypes, attributeNames);
 
        return model;
    }
 
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure()
    {
        var storeScope = await storeContext.GetActiveStoreScopeConfigurationAsync();
        var model = await PrepareConfigurationModelAsync(storeScope);
 
        await GenerateKeyVerificaAsync();
 
        return View(ViewPath("Configure"), model);
    }
 
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        if (!ModelState.IsValid)
        {
            return await Configure();
        }
 
        var storeScope = await storeContext.GetActiveStoreScopeConfigurationAsync();
        var connectionChanged = await SaveModelAsync(model, storeScope);
 
        await testDataPlugin.RefreshRegisterAsync();
 
        notificationService.SuccessNotification(
            await localizationService.GetResourceAsync(MessageResource.Updated));
 
        if (connectionChanged)
        {
            await ClearConnectionDataAsync(storeScope);
        }
 
        return RedirectToConfigure();
    }
 
    [HttpPost]
    [ActionName(nameof(Configure))]
    [FormValueRequired("connect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Connect(ConfigurationModel model)
    {
        var storeScope = await storeContext.GetActiveStoreScopeConfigurationAsync();
        model.AuthModeId = (int)FicAuthMode.OAuth2;
        await SaveModelAsync(model, storeScope);
 
        var (url, error) = await fattureInCloudService.GetAuthorizationUrlAsync(storeScope);
        if (!string.IsNullOrEmpty(error))
        {
            notificationService.ErrorNotification(string.Format(
                await localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.OAuthConnectionError"),
                error));
 
            return RedirectToConfigure();
        }
 
        return Redirect(url!);
    }
 
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> OAuthCallback(string code, string state, string error, string error_description)
    {
        if (!string.IsNullOrWhiteSpace(error))
        {
            notificationService.ErrorNotification(string.Format(
                await localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.OAuthError"),
                string.IsNullOrWhiteSpace(error_description) ? error : error + ": " + error_description));
 
            return RedirectToConfigure();
        }
 
        var (success, completeError, missingConfiguration) = await fattureInCloudService.CompleteOAuthAsync(code, state);
        if (missingConfiguration)
        {
            notificationService.ErrorNotification(
                await localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.OAuthMissingConfiguration"));
 
            return RedirectToConfigure();
        }
 
        if (!success)
        {
            notificationService.ErrorNotification(string.Format(
                await localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.OAuthError"),
                completeError));
 
            return RedirectToConfigure();
        }
 
        notificationService.SuccessNotification(
            await localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.OAuthConnected"));
 
        if (!string.IsNullOrEmpty(completeError))
        {
            notificationService.WarningNotification(string.Format(
                await localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.OAuthCompletedWithWarning"),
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
        var storeScope = await storeContext.GetActiveStoreScopeConfigurationAsync();
 
        await SaveModelAsync(model, storeScope);
        await ClearConnectionDataAsync(storeScope);
 
        return RedirectToConfigure();
    }
 
    [HttpPost]
    [ActionName(nameof(Configure))]
    [FormValueRequired("disconnect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Disconnect()
    {
        var storeScope = await storeContext.GetActiveStoreScopeConfigurationAsync();
        var (success, message) = await fattureInCloudService.DisconnectAsync(storeScope);
        if (!success)
        {
            notificationService.ErrorNotification(message);
            return RedirectToConfigure();
        }
 
        notificationService.SuccessNotification(
            await localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.Disconnected"));
 
        return RedirectToConfigure();
    }
 
    [HttpPost]
    [ActionName(nameof(Configure))]
    [FormValueRequired("reloadlists")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ReloadLists()
    {
        await fattureInCloudService.ClearCacheAsync();
 
        notificationService.SuccessNotification(
            await localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.ReloadListsDone"));
 
        return RedirectToConfigure();
    }
 
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ManualRunTask()
    {
        try
        {
            var runResult = await fattureInCloudService.ExportOrdersAsync(force: true);
 
            var message = runResult.IsBusy && runResult.Processed == 0
                ? await localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.Busy")
                : string.Format(await localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.ManualRunDone"),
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
                message += " " + await localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.Busy");
            }
 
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
            await InstallLocaleResources.InstallAsync();
 
            notificationService.SuccessNotification(
                await localizationService.GetResourceAsync("Plugins.Misc.FattureInCloud.Configure.RestoreDefaultResourcesDone"));
        }
        catch (Exception exception)
        {
            await notificationService.ErrorNotificationAsync(exception);
        }
 
        return RedirectToConfigure();
    }
}
