/*
 * Provides the admin pages for tax mapping records, each of which links a store, a country and a
 * customer type to a VAT type, a document note, or both. The GET List action renders the grid
 * page, and the POST List action returns one page of rows as JSON, built by
 * PrepareListItemModelAsync. Create and Edit check that a VAT type or a note is present, then copy
 * the form onto the entity through UpdateEntityAsync, which also stores a readable VAT type name.
 * VAT types come from GetVatTypesAsync, which uses the settings of the active store scope. The GET
 * views also show any licence message.
 */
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

/// <summary>
/// Every public action requires the MANAGE_SETTINGS configuration permission.
/// </summary>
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

    /// <summary>
    /// Builds a path inside the plugin's Views folder, for example "FicTaxMapping/List" becomes
    /// "~/Plugins/Misc.FattureInCloud/Views/FicTaxMapping/List.cshtml".
    /// </summary>
    private static string GetViewPath(
        string viewName)
    {
        return "~/Plugins/Misc.FattureInCloud/Views/" + viewName + ".cshtml";
    }

    private async Task NotifyAboutLicenceAsync()
    {
        // An error notification is added only when the licence service returns a non-empty
        // message.
        string message = await this._licenceService.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(message))
            this._notificationService.ErrorNotification(message, true);
    }

    /// <summary>
    /// A mapping must carry a VAT type id above zero or a non-blank note. For example, VatTypeId 0
    /// with a note of "   " counts as missing both.
    /// </summary>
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
        return this.View(GetViewPath("FicTaxMapping/List"), searchModel);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    [HttpPost]
    public async Task<IActionResult> List(FicTaxMappingSearchModel searchModel)
    {
        // The texts and VAT types are loaded once per request and passed to every row, so they are
        // not fetched again for each mapping. Passing false means an API error does not raise a
        // notification during the JSON grid call.
        string anyText = await this._localizationService.GetResourceAsync("Admin.Common.Any");
        string automaticText = await this._localizationService.GetResourceAsync("Admin.Common.AutomaticallyDetermined");
        IList<FicVatType> vatTypes = await this.GetVatTypesAsync(false);
        // The grid's page number is 1-based and the service takes a 0-based index, so grid page 1
        // asks for index 0.
        IPagedList<FicTaxMapping> mappings = await this._taxMappingService.GetAllAsync(searchModel.Page - 1, searchModel.PageSize);
        FicTaxMappingListModel model = await new FicTaxMappingListModel().PrepareToGridAsync(searchModel, mappings, () => mappings.SelectAwait(async mapping => await this.PrepareListItemModelAsync(mapping, anyText, automaticText, vatTypes)));
        return this.Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Create()
    {
        FicTaxMappingModel model = new FicTaxMappingModel();
        await this.PrepareModelAsync(model);
        await this.NotifyAboutLicenceAsync();
        return this.View(GetViewPath("FicTaxMapping/Create"), model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    public async Task<IActionResult> Create(FicTaxMappingModel model, bool continueEditing)
    {
        // The error is added at model level, with an empty key, because it concerns two fields
        // together.
        if (IsMissingVatTypeAndNote(model))
            this.ModelState.AddModelError(string.Empty, await this._localizationService.GetResourceAsync("Admin.Common.MappingMustSpecifyVatType"));
        if (!this.ModelState.IsValid)
        {
            // Select lists are not posted back with the form, so they are rebuilt before the view
            // is shown again.
            await this.PrepareModelAsync(model);
            return this.View(GetViewPath("FicTaxMapping/Create"), model);
        }
        FicTaxMapping entity = new FicTaxMapping();
        await this.UpdateEntityAsync(entity, model);
        await this._taxMappingService.InsertAsync(entity);
        this._notificationService.SuccessNotification(await this._localizationService.GetResourceAsync("Admin.Common.MappingAdded"));
        // When "save-continue" was pressed, the user is sent to Edit using the id the entity has
        // after InsertAsync.
        return continueEditing ? this.RedirectToAction("Edit", new
        {
            id = entity.Id
        }) : this.RedirectToAction("List");
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Edit(int id)
    {
        FicTaxMapping mapping = await this._taxMappingService.GetByIdAsync(id);
        // An unknown id returns to the list without showing any message.
        if (mapping == null)
            return this.RedirectToAction("List");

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
        return this.View(GetViewPath("FicTaxMapping/Edit"), model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    [HttpPost]
    public async Task<IActionResult> Edit(FicTaxMappingModel model, bool continueEditing)
    {
        // The stored entity is loaded first, so an id that was posted but no longer exists goes
        // back to the list instead of creating a record.
        FicTaxMapping fullEntity = await this._taxMappingService.GetByIdAsync(model.Id);
        if (fullEntity == null)
            return this.RedirectToAction("List");

        if (IsMissingVatTypeAndNote(model))
            this.ModelState.AddModelError(string.Empty, await this._localizationService.GetResourceAsync("Admin.Common.MappingMustSpecifyVatType"));
        if (this.ModelState.IsValid)
        {
            // If the VAT type has changed, the cached name is cleared so it cannot label the new
            // type. For example, old type 5 named "X" and new type 7 that is missing from the API
            // list is saved with an empty name rather than "X". If the type is unchanged, the old
            // name stays as a fallback.
            fullEntity.VatTypeName = fullEntity.VatTypeId == model.VatTypeId ? fullEntity.VatTypeName : null;
            await this.UpdateEntityAsync(fullEntity, model);
            await this._taxMappingService.UpdateAsync(fullEntity);
            this._notificationService.SuccessNotification(await this._localizationService.GetResourceAsync("Admin.Common.MappingUpdated"));
            return continueEditing ? this.RedirectToAction("Edit", new
            {
                id = fullEntity.Id
            }) : this.RedirectToAction("List");
        }
        // When validation fails, the stored name is copied back so PrepareModelAsync can label a
        // saved VAT type that is missing from the current list.
        model.VatTypeName = fullEntity.VatTypeName;
        await this.PrepareModelAsync(model);
        return this.View(GetViewPath("FicTaxMapping/Edit"), model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    [HttpPost]
    public async Task<IActionResult> Delete(int id)
    {
        FicTaxMapping mapping = await this._taxMappingService.GetByIdAsync(id);
        if (mapping == null)
            return this.RedirectToAction("List");

        await this._taxMappingService.DeleteAsync(mapping);
        this._notificationService.SuccessNotification(await this._localizationService.GetResourceAsync("Admin.Common.MappingDeleted"));
        return this.RedirectToAction("List");
    }

    /// <summary>
    /// Settings are loaded for the active store scope configuration. The result keeps only entries
    /// that have an Id, whose Value is zero or null, and that are not disabled, sorted by EiType
    /// and then by Description. The notify flag decides whether an API error becomes an admin
    /// notification.
    /// </summary>
    private async Task<IList<FicVatType>> GetVatTypesAsync(bool notify)
    {
        int storeId = await this._storeContext.GetActiveStoreScopeConfigurationAsync();
        FattureInCloudSettings setting = await this._settingService.LoadSettingAsync<FattureInCloudSettings>(storeId);
        (IList<FicVatType> vatTypes, string error) = await this._fattureInCloudService.GetVatTypesAsync(setting, storeId);
        if (!string.IsNullOrEmpty(error) && notify)
            this._notificationService.ErrorNotification(error);
        return vatTypes.Where(vatType => vatType.Id.HasValue && vatType.Value.GetValueOrDefault() == 0M && !vatType.IsDisabled.GetValueOrDefault()).OrderBy(vatType => vatType.EiType).ThenBy(vatType => vatType.Description).ToList();
    }

    private async Task PrepareModelAsync(FicTaxMappingModel model)
    {
        string allText = await this._localizationService.GetResourceAsync("Admin.Common.DisplayOnAllStores");
        string anyText = await this._localizationService.GetResourceAsync("Admin.Common.Any");
        // Store value "0" stands for all stores; country value "0" below stands for any country.
        model.AvailableStores.Add(new SelectListItem(allText, "0"));
        foreach (Nop.Core.Domain.Stores.Store store in await this._storeService.GetAllStoresAsync())
            model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));
        model.AvailableCountries.Add(new SelectListItem(anyText, "0"));
        // showHidden: true also lists hidden countries, so mappings can target them.
        IList<Country> countries = await this._countryService.GetAllCountriesAsync(showHidden: true);
        foreach (Country country in countries)
            model.AvailableCountries.Add(new SelectListItem(country.Name, country.Id.ToString()));
        SelectList selectList = await CustomerType.Any.ToSelectListAsync(markCurrentAsSelected: false);
        // The enum's SelectList is copied into plain SelectListItems so it fits the model's list
        // property.
        model.AvailableCustomerTypes = selectList.Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        IList<FicVatType> vatTypes = await this.GetVatTypesAsync(true);
        model.AvailableVatTypes = vatTypes.Select(vatType => new SelectListItem(FicInvoiceBuilder.DescribeVatType(vatType), vatType.Id.Value.ToString(CultureInfo.InvariantCulture))).ToList();
        // If the saved VAT type is no longer in the filtered list, for example because it is now
        // disabled, an item is added for it so the dropdown can still show it. The label is the
        // stored name, or the id when the name is blank, for example "12".
        if (model.VatTypeId > 0 && !model.AvailableVatTypes.Any(item => item.Value == model.VatTypeId.ToString(CultureInfo.InvariantCulture)))
            model.AvailableVatTypes.Add(new SelectListItem(string.IsNullOrWhiteSpace(model.VatTypeName) ? model.VatTypeId.ToString(CultureInfo.InvariantCulture) : model.VatTypeName, model.VatTypeId.ToString(CultureInfo.InvariantCulture)));
        // The "Any" option with value "0" is put first, after the check above, and stands for no
        // specific VAT type.
        model.AvailableVatTypes.Insert(0, new SelectListItem(anyText, "0"));
    }

    private async Task UpdateEntityAsync(FicTaxMapping entity, FicTaxMappingModel model)
    {
        entity.StoreId = model.StoreId;
        entity.CountryId = model.CountryId;
        // A customer type id that is not defined in CustomerType is stored as 0, and a negative
        // VAT type id is stored as 0.
        entity.CustomerTypeId = Enum.IsDefined(typeof(CustomerType), model.CustomerTypeId) ? model.CustomerTypeId : 0;
        entity.VatTypeId = Math.Max(0, model.VatTypeId);
        // The note is trimmed, null becomes empty, and the text is cut to 1000 characters.
        entity.DocumentNote = CommonHelper.EnsureMaximumLength(model.DocumentNote?.Trim() ?? string.Empty, 1000);
        entity.DisplayOrder = model.DisplayOrder;
        FicVatType vatType;
        if (entity.VatTypeId <= 0)
        {
            vatType = null;
        }
        else
        {
            // The VAT type API is called only when a VAT type is selected.
            IList<FicVatType> vatTypes = await this.GetVatTypesAsync(false);
            vatType = vatTypes.FirstOrDefault(x => x.Id == entity.VatTypeId);
        }
        // The name is empty when there is no VAT type, and the live description when the type is
        // found. Otherwise it keeps the entity's existing name, which is null on Create and
        // becomes empty. The value is cut to 200 characters.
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
            CustomerTypeName = await this._localizationService.GetLocalizedEnumAsync(mapping.CustomerType),
            VatTypeId = mapping.VatTypeId
        };
        if (mapping.VatTypeId <= 0)
        {
            // A mapping without a VAT type is shown with the "automatically determined" text.
            model.VatTypeName = automaticText;
        }
        else
        {
            FicVatType vatType = vatTypes.FirstOrDefault(x => x.Id == mapping.VatTypeId);
            // The label falls back in order from the live API description, to the stored name, to
            // the raw id. For example, type 9 that is gone from the API and has no stored name
            // shows as "9".
            model.VatTypeName = vatType != null ? FicInvoiceBuilder.DescribeVatType(vatType) : !string.IsNullOrWhiteSpace(mapping.VatTypeName) ? mapping.VatTypeName : mapping.VatTypeId.ToString(CultureInfo.InvariantCulture);
        }
        model.DocumentNote = mapping.DocumentNote;
        model.DisplayOrder = mapping.DisplayOrder;
        return model;
    }
}
