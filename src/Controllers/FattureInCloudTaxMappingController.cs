using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Models;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;
using System.Globalization;

namespace MelveVo.Plugin.Misc.FattureInCloud.Controllers;

public class FattureInCloudTaxMappingController : BaseAdminController
{
    private readonly ICountryService _countryService;
    private readonly IFattureInCloudService _fattureInCloudService;
    private readonly IFicTaxMappingService _taxMappingService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;
    private readonly TestDataPlugin _licenceService;

    public FattureInCloudTaxMappingController(
        ICountryService countryService,
        IFattureInCloudService fattureInCloudService,
        IFicTaxMappingService taxMappingService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        ISettingService settingService,
        IStoreContext storeContext,
        IStoreService storeService,
        TestDataPlugin licenceService)
    {
        this._countryService = countryService;
        this._fattureInCloudService = fattureInCloudService;
        this._taxMappingService = taxMappingService;
        this._localizationService = localizationService;
        this._notificationService = notificationService;
        this._settingService = settingService;
        this._storeContext = storeContext;
        this._storeService = storeService;
        this._licenceService = licenceService;
    }

    private static string GetViewPath(
        string viewName)
    {
        return "~/Plugins/Misc.FattureInCloud/Views/" + viewName + ".cshtml";
    }

    private async Task NotifyAboutLicenceAsync()
    {
        string message;
        if (!string.IsNullOrEmpty((message = await this._licenceService.GetMessageAboutLicenceAsync())))
            this._notificationService.ErrorNotification(message, true);
    }

    private static bool IsMissingVatTypeAndNote(FicTaxMappingModel model)
    {
        return model.VatTypeId <= 0 && string.IsNullOrWhiteSpace(model.DocumentNote);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List()
    {
        FicTaxMappingSearchModel searchModel = new FicTaxMappingSearchModel();
        searchModel.SetGridPageSize();
        await this.NotifyAboutLicenceAsync();
        return (IActionResult) this.View(FattureInCloudTaxMappingController.GetViewPath("FicTaxMapping/List"), (object) searchModel);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    [HttpPost]
    public async Task<IActionResult> List(FicTaxMappingSearchModel searchModel)
    {
        string anyText = await this._localizationService.GetResourceAsync("Admin.Common.Any");
        string automaticText = await this._localizationService.GetResourceAsync("Admin.Common.AutomaticallyDetermined");
        IList<FicVatType> vatTypes = await this.GetVatTypesAsync(false);
        IPagedList<FicTaxMapping> mappings = await this._taxMappingService.GetAllAsync(searchModel.Page - 1, searchModel.PageSize);
        FicTaxMappingListModel model = await new FicTaxMappingListModel().PrepareToGridAsync(searchModel, (IPagedList<FicTaxMapping>) mappings, (Func<IAsyncEnumerable<FicTaxMappingModel>>) (() => mappings.SelectAwait<FicTaxMapping, FicTaxMappingModel>((Func<FicTaxMapping, ValueTask<FicTaxMappingModel>>) (async mapping => await this.PrepareListItemModelAsync(mapping, anyText, automaticText, vatTypes)))));
        return (IActionResult) this.Json((object) model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Create()
    {
        FicTaxMappingModel model = new FicTaxMappingModel();
        await this.PrepareModelAsync(model);
        await this.NotifyAboutLicenceAsync();
        return (IActionResult) this.View(FattureInCloudTaxMappingController.GetViewPath("FicTaxMapping/Create"), (object) model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    public async Task<IActionResult> Create(FicTaxMappingModel model, bool continueEditing)
    {
        if (FattureInCloudTaxMappingController.IsMissingVatTypeAndNote(model))
            this.ModelState.AddModelError(string.Empty, await this._localizationService.GetResourceAsync("Admin.Common.MappingMustSpecifyVatType"));
        if (!this.ModelState.IsValid)
        {
            await this.PrepareModelAsync(model);
            return (IActionResult) this.View(FattureInCloudTaxMappingController.GetViewPath("FicTaxMapping/Create"), (object) model);
        }
        FicTaxMapping entity = new FicTaxMapping();
        await this.UpdateEntityAsync(entity, model);
        await this._taxMappingService.InsertAsync(entity);
        this._notificationService.SuccessNotification(await this._localizationService.GetResourceAsync("Admin.Common.MappingAdded"));
        IActionResult actionResult = continueEditing ? (IActionResult) this.RedirectToAction("Edit", (object) new
        {
            id = entity.Id
        }) : (IActionResult) this.RedirectToAction("List");
        return actionResult;
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Edit(int id)
    {
        FicTaxMapping mapping = await this._taxMappingService.GetByIdAsync(id);
        IActionResult actionResult;
        if (mapping == null)
        {
            actionResult = (IActionResult) this.RedirectToAction("List");
        }
        else
        {
            FicTaxMappingModel model = new FicTaxMappingModel()
            {
                Id = mapping.Id,
                StoreId = mapping.StoreId,
                CountryId = mapping.CountryId,
                CustomerTypeId = mapping.CustomerTypeId,
                VatTypeId = mapping.VatTypeId,
                VatTypeName = mapping.VatTypeName,
                DocumentNote = mapping.DocumentNote,
                DisplayOrder = mapping.DisplayOrder
            };
            await this.PrepareModelAsync(model);
            await this.NotifyAboutLicenceAsync();
            actionResult = (IActionResult) this.View(FattureInCloudTaxMappingController.GetViewPath("FicTaxMapping/Edit"), (object) model);
        }
        return actionResult;
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    [HttpPost]
    public async Task<IActionResult> Edit(FicTaxMappingModel model, bool continueEditing)
    {
        FicTaxMapping fullEntity = await this._taxMappingService.GetByIdAsync(model.Id);
        if (fullEntity == null)
            return (IActionResult) this.RedirectToAction("List");

        if (FattureInCloudTaxMappingController.IsMissingVatTypeAndNote(model))
            this.ModelState.AddModelError(string.Empty, await this._localizationService.GetResourceAsync("Admin.Common.MappingMustSpecifyVatType"));
        if (this.ModelState.IsValid)
        {
            fullEntity.VatTypeName = fullEntity.VatTypeId == model.VatTypeId ? fullEntity.VatTypeName : null;
            await this.UpdateEntityAsync(fullEntity, model);
            await this._taxMappingService.UpdateAsync(fullEntity);
            this._notificationService.SuccessNotification(await this._localizationService.GetResourceAsync("Admin.Common.MappingUpdated"));
            return continueEditing ? (IActionResult) this.RedirectToAction("Edit", (object) new
            {
                id = fullEntity.Id
            }) : (IActionResult) this.RedirectToAction("List");
        }
        model.VatTypeName = fullEntity.VatTypeName;
        await this.PrepareModelAsync(model);
        return (IActionResult) this.View(FattureInCloudTaxMappingController.GetViewPath("FicTaxMapping/Edit"), (object) model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    [HttpPost]
    public async Task<IActionResult> Delete(int id)
    {
        FicTaxMapping mapping = await this._taxMappingService.GetByIdAsync(id);
        IActionResult actionResult;
        if (mapping == null)
        {
            actionResult = (IActionResult) this.RedirectToAction("List");
        }
        else
        {
            await this._taxMappingService.DeleteAsync(mapping);
            this._notificationService.SuccessNotification(await this._localizationService.GetResourceAsync("Admin.Common.MappingDeleted"));
            actionResult = (IActionResult) this.RedirectToAction("List");
        }
        return actionResult;
    }

    private async Task<IList<FicVatType>> GetVatTypesAsync(bool notify)
    {
        int storeId = await this._storeContext.GetActiveStoreScopeConfigurationAsync();
        FattureInCloudSettings setting = await this._settingService.LoadSettingAsync<FattureInCloudSettings>(storeId);
        (IList<FicVatType> VatTypes, string Error) valueTuple = await this._fattureInCloudService.GetVatTypesAsync(setting, storeId);
        IList<FicVatType> vatTypes = valueTuple.VatTypes;
        string error = valueTuple.Error;
        if (!string.IsNullOrEmpty(error) & notify)
            this._notificationService.ErrorNotification(error);
        return (IList<FicVatType>) vatTypes.Where<FicVatType>((Func<FicVatType, bool>) (vatType => vatType.Id.HasValue && vatType.Value.GetValueOrDefault() == 0M && !vatType.IsDisabled.GetValueOrDefault())).OrderBy<FicVatType, string>((Func<FicVatType, string>) (vatType => vatType.EiType)).ThenBy<FicVatType, string>((Func<FicVatType, string>) (vatType => vatType.Description)).ToList<FicVatType>();
    }

    private async Task PrepareModelAsync(FicTaxMappingModel model)
    {
        string allText = await this._localizationService.GetResourceAsync("Admin.Common.DisplayOnAllStores");
        string anyText = await this._localizationService.GetResourceAsync("Admin.Common.Any");
        model.AvailableStores.Add(new SelectListItem(allText, "0"));
        foreach (Nop.Core.Domain.Stores.Store store in (IEnumerable<Nop.Core.Domain.Stores.Store>) await this._storeService.GetAllStoresAsync())
            model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));
        model.AvailableCountries.Add(new SelectListItem(anyText, "0"));
        IList<Country> countries = await this._countryService.GetAllCountriesAsync(showHidden: true);
        foreach (Country country in (IEnumerable<Country>) countries)
            model.AvailableCountries.Add(new SelectListItem(country.Name, country.Id.ToString()));
        SelectList selectList = await CustomerType.Any.ToSelectListAsync<CustomerType>(markCurrentAsSelected: false);
        model.AvailableCustomerTypes = selectList.Select<SelectListItem, SelectListItem>((Func<SelectListItem, SelectListItem>) (item => new SelectListItem(item.Text, item.Value))).ToList<SelectListItem>();
        IList<FicVatType> vatTypes = await this.GetVatTypesAsync(true);
        model.AvailableVatTypes = (IList<SelectListItem>) vatTypes.Select<FicVatType, SelectListItem>((Func<FicVatType, SelectListItem>) (vatType => new SelectListItem(FicInvoiceBuilder.DescribeVatType(vatType), vatType.Id.Value.ToString((IFormatProvider) CultureInfo.InvariantCulture)))).ToList<SelectListItem>();
        if (model.VatTypeId > 0 && !model.AvailableVatTypes.Any<SelectListItem>((Func<SelectListItem, bool>) (item => item.Value == model.VatTypeId.ToString((IFormatProvider) CultureInfo.InvariantCulture))))
            model.AvailableVatTypes.Add(new SelectListItem(string.IsNullOrWhiteSpace(model.VatTypeName) ? model.VatTypeId.ToString((IFormatProvider) CultureInfo.InvariantCulture) : model.VatTypeName, model.VatTypeId.ToString((IFormatProvider) CultureInfo.InvariantCulture)));
        model.AvailableVatTypes.Insert(0, new SelectListItem(anyText, "0"));
    }

    private async Task UpdateEntityAsync(FicTaxMapping entity, FicTaxMappingModel model)
    {
        entity.StoreId = model.StoreId;
        entity.CountryId = model.CountryId;
        entity.CustomerTypeId = Enum.IsDefined(typeof (CustomerType), (object) model.CustomerTypeId) ? model.CustomerTypeId : 0;
        entity.VatTypeId = Math.Max(0, model.VatTypeId);
        entity.DocumentNote = CommonHelper.EnsureMaximumLength(model.DocumentNote?.Trim() ?? string.Empty, 1000);
        entity.DisplayOrder = model.DisplayOrder;
        FicVatType vatType;
        if (entity.VatTypeId <= 0)
        {
            vatType = (FicVatType) null;
        }
        else
        {
            IList<FicVatType> vatTypes = await this.GetVatTypesAsync(false);
            vatType = vatTypes.FirstOrDefault<FicVatType>((Func<FicVatType, bool>) (x =>
            {
                int? id = x.Id;
                int vatTypeId = entity.VatTypeId;
                return id.GetValueOrDefault() == vatTypeId & id.HasValue;
            }));
        }
        entity.VatTypeName = entity.VatTypeId <= 0 ? string.Empty : CommonHelper.EnsureMaximumLength(vatType == null ? entity.VatTypeName ?? string.Empty : FicInvoiceBuilder.DescribeVatType(vatType), 200);
    }

    private async Task<FicTaxMappingModel> PrepareListItemModelAsync(
        FicTaxMapping mapping,
        string anyText,
        string automaticText,
        IList<FicVatType> vatTypes)
    {
        FicTaxMappingModel model = new FicTaxMappingModel()
        {
            Id = mapping.Id,
            StoreId = mapping.StoreId,
            StoreName = (mapping.StoreId == 0 ? anyText : (await this._storeService.GetStoreByIdAsync(mapping.StoreId))?.Name) ?? anyText,
            CountryId = mapping.CountryId,
            CountryName = (mapping.CountryId == 0 ? anyText : (await this._countryService.GetCountryByIdAsync(mapping.CountryId))?.Name) ?? anyText,
            CustomerTypeId = mapping.CustomerTypeId,
            CustomerTypeName = await this._localizationService.GetLocalizedEnumAsync<CustomerType>(mapping.CustomerType),
            VatTypeId = mapping.VatTypeId
        };
        string str;
        if (mapping.VatTypeId <= 0)
        {
            str = automaticText;
        }
        else
        {
            FicVatType vatType = vatTypes.FirstOrDefault<FicVatType>((Func<FicVatType, bool>) (x =>
            {
                int? id = x.Id;
                int vatTypeId = mapping.VatTypeId;
                return id.GetValueOrDefault() == vatTypeId & id.HasValue;
            }));
            str = vatType != null ? FicInvoiceBuilder.DescribeVatType(vatType) : !string.IsNullOrWhiteSpace(mapping.VatTypeName) ? mapping.VatTypeName : mapping.VatTypeId.ToString((IFormatProvider) CultureInfo.InvariantCulture);
        }
        model.VatTypeName = str;
        model.DocumentNote = mapping.DocumentNote;
        model.DisplayOrder = mapping.DisplayOrder;
        return model;
    }
}
