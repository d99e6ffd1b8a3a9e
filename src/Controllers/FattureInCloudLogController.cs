/*
 * Serves the admin pages that list, show and delete this plugin's log entries, and every action
 * requires the manage-settings permission. List builds a search model whose dropdowns are filled
 * by PrepareModelAsync and renders the grid view. The grid then posts its filters to LogList,
 * which converts the user's date range to UTC, asks the log service for one page and maps each
 * entry to a row with its store name, localized type and level, and order number. View shows a
 * single entry including its details, while Delete, DeleteSelected and ClearAll remove one,
 * several or all entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Models;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.FattureInCloud.Controllers;

public class FattureInCloudLogController : BaseAdminController
{
    #region Fields

    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IOrderService _orderService;
    private readonly IStoreService _storeService;
    private readonly IFicLogService _logService;

    #endregion

    #region Ctor

    public FattureInCloudLogController(
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IOrderService orderService,
        IStoreService storeService,
        IFicLogService logService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _orderService = orderService;
        _storeService = storeService;
        _logService = logService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Builds the full virtual path of a view in the plugin folder, so "List" becomes
    /// ~/Plugins/Misc.FattureInCloud/Views/FattureInCloudLog/List.cshtml.
    /// </summary>
    private static string GetViewPath(string file)
    {
        return "~/Plugins/Misc.FattureInCloud/Views/FattureInCloudLog/" + file + ".cshtml";
    }

    #endregion

    #region Methods

    /// <summary>
    /// Each dropdown starts with an empty-text item of value "0", which LogList reads as no filter.
    /// The enum values passed to ToSelectListAsync only pick the enum type whose values are listed.
    /// The projection copies just text and value, so no option is preselected.
    /// </summary>
    private async Task PrepareModelAsync(FicLogSearchModel searchModel)
    {
        var emptyText = await _localizationService.GetResourceAsync("Admin.Catalog.Products.List.SearchCategory.AsEmpty");

        searchModel.SetGridPageSize();
        searchModel.AvailableStores.Add(new SelectListItem(emptyText, "0"));
        foreach (var store in await _storeService.GetAllStoresAsync())
            searchModel.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

        searchModel.AvailableLogTypes = (await FicLogType.OrderUpload.ToSelectListAsync())
            .Select(item => new SelectListItem(item.Text, item.Value))
            .ToList();
        // Inserted at index 0 so the empty option sits above the enum items built on the line
        // before.
        searchModel.AvailableLogTypes.Insert(0, new SelectListItem(emptyText, "0"));

        searchModel.AvailableLogLevels = (await FicLogLevel.Success.ToSelectListAsync())
            .Select(item => new SelectListItem(item.Text, item.Value))
            .ToList();
        searchModel.AvailableLogLevels.Insert(0, new SelectListItem(emptyText, "0"));
    }

    #endregion

    #region Methods

    [CheckPermission(Nop.Services.Security.StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List(int? orderId = null)
    {
        // A null, zero or negative order id leaves the filter unset, because a lifted comparison
        // of null with 0 is false.
        var model = new FicLogSearchModel
        {
            OrderId = orderId > 0 ? orderId : null
        };

        await PrepareModelAsync(model);

        return View(GetViewPath("List"), model);
    }

    [HttpPost, CheckPermission(Nop.Services.Security.StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> LogList(FicLogSearchModel searchModel)
    {
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        // Dates in the form are in the user's time zone and must be converted to UTC to match
        // CreatedOnUtc on stored entries.
        var createdFromUtc = searchModel.CreatedFrom.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone) : (DateTime?)null;
        // Adding one day after conversion moves the upper bound to the start of the following day,
        // so entries logged during the chosen "to" day still fall inside the range.
        var createdToUtc = searchModel.CreatedTo.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZone).AddDays(1) : (DateTime?)null;

        // Zero or negative ids for store, type, level and order are sent as null so the service
        // skips those filters.
        var logItems = await _logService.SearchAsync(
            createdFromUtc,
            createdToUtc,
            searchModel.StoreId > 0 ? searchModel.StoreId : null,
            searchModel.LogTypeId > 0 ? searchModel.LogTypeId : null,
            searchModel.LogLevelId > 0 ? searchModel.LogLevelId : null,
            searchModel.OrderId > 0 ? searchModel.OrderId : null,
            searchModel.SearchText,
            searchModel.Page - 1,
            searchModel.PageSize);

        // Loads every referenced order in one call instead of one per row. Entries with OrderId 0
        // are skipped and repeated ids are requested only once.
        var orders = (await _orderService.GetOrdersByIdsAsync(logItems
            .Where(item => item.OrderId > 0)
            .Select(item => item.OrderId)
            .Distinct()
            .ToArray()))
            .ToDictionary(order => order.Id, order => order);

        // Keyed by id so each row finds its store name. GetValueOrDefault gives null for an entry
        // whose store id has no match, such as 0.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

        var model = await new FicLogListModel().PrepareToGridAsync(searchModel, logItems, () =>
        {
            return logItems.SelectAwait(async logItem => new FicLogModel
            {
                Id = logItem.Id,
                StoreName = stores.GetValueOrDefault(logItem.StoreId),
                LogTypeId = logItem.LogTypeId,
                LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
                LogLevelId = logItem.LogLevelId,
                LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
                OrderId = logItem.OrderId,
                CustomOrderNumber = orders.GetValueOrDefault(logItem.OrderId)?.CustomOrderNumber ?? (logItem.OrderId > 0 ? logItem.OrderId.ToString() : null),
                Sku = logItem.Sku,
                Message = logItem.Message,
                CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc)
            });
        });

        return Json(model);
    }

    [CheckPermission(Nop.Services.Security.StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> View(int id)
    {
        var logItem = await _logService.GetByIdAsync(id);
        if (logItem == null)
            return RedirectToAction("List");

        var order = logItem.OrderId > 0 ? await _orderService.GetOrderByIdAsync(logItem.OrderId) : null;
        var store = logItem.StoreId > 0 ? await _storeService.GetStoreByIdAsync(logItem.StoreId) : null;

        var model = new FicLogModel
        {
            Id = logItem.Id,
            StoreName = store?.Name,
            LogTypeId = logItem.LogTypeId,
            LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
            LogLevelId = logItem.LogLevelId,
            LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
            OrderId = logItem.OrderId,
            CustomOrderNumber = order?.CustomOrderNumber ?? (logItem.OrderId > 0 ? logItem.OrderId.ToString() : null),
            Sku = logItem.Sku,
            Message = logItem.Message,
            Details = logItem.Details,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc)
        };

        return View(GetViewPath("View"), model);
    }

    [HttpPost, CheckPermission(Nop.Services.Security.StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Delete(int id)
    {
        // If the id matches nothing, no delete happens and no notification is shown, but the user
        // is still redirected to the list.
        var logItem = await _logService.GetByIdAsync(id);
        if (logItem != null)
        {
            await _logService.DeleteAsync(logItem);

            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Configuration.Settings.GeneralCommon.Deleted"));
        }

        return RedirectToAction("List");
    }

    [HttpPost, CheckPermission(Nop.Services.Security.StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
    {
        // A null or empty selection returns 204 without calling the service.
        if (selectedIds == null || !selectedIds.Any())
            return NoContent();

        await _logService.DeleteAsync(selectedIds.ToArray());

        return Json(new { Result = true });
    }

    [HttpPost, CheckPermission(Nop.Services.Security.StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ClearAll()
    {
        // Removes every entry regardless of the current grid filters.
        await _logService.ClearAsync();

        return Json(new { Result = true });
    }

    #endregion
}
