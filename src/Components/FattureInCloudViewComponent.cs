/*
 * Renders the plugin's widgets in the admin order pages, with InvokeAsync choosing a view by
 * widget zone: buttons on the order list, buttons on order details, and a sync-status block on
 * order details. Each path checks a permission first, then, where an order is involved, loads it,
 * loads the settings of that order's store and asks the Fatture in Cloud service whether the
 * integration is enabled and configured. The details block merges the order's sync record,
 * refunds, permission flags and log count into a FicOrderSyncModel built through FicModelFactory.
 * Every failed check or caught exception returns empty content, so the zone renders nothing;
 * exception messages go to the logger only when the store's showDebugInfo setting is on.
 */
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Factories;
using MelveVo.Plugin.Misc.FattureInCloud.Logger;
using MelveVo.Plugin.Misc.FattureInCloud.Models;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.CSharp.RuntimeBinder;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Misc.FattureInCloud.Components;

/// <summary>
/// Represents the Fatture in Cloud view component
/// </summary>
[ViewComponent(Name = "FattureInCloud")]
public class FattureInCloudViewComponent : NopViewComponent
{
    #region Fields

    /// <summary>
    /// Written to only from the catch blocks, and only when showDebugInfo is set.
    /// </summary>
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IFicLogService _logService;
    private readonly IFattureInCloudService _fattureInCloudService;
    private readonly IFicOrderSyncService _orderSyncService;
    private readonly IOrderService _orderService;
    private readonly IPermissionService _permissionService;
    private readonly ISettingService _settingService;
    private readonly IStoreService _storeService;
    private readonly IWorkContext _workContext;
    private readonly FicModelFactory _modelFactory;

    #endregion

    #region Ctor

    public FattureInCloudViewComponent(ZENDATRALogger zendatraLogger,
        IGenericAttributeService genericAttributeService,
        IFicLogService logService,
        IFattureInCloudService fattureInCloudService,
        IFicOrderSyncService orderSyncService,
        IOrderService orderService,
        IPermissionService permissionService,
        ISettingService settingService,
        IStoreService storeService,
        IWorkContext workContext,
        FicModelFactory modelFactory)
    {
        _zendatraLogger = zendatraLogger;
        _genericAttributeService = genericAttributeService;
        _logService = logService;
        _fattureInCloudService = fattureInCloudService;
        _orderSyncService = orderSyncService;
        _orderService = orderService;
        _permissionService = permissionService;
        _settingService = settingService;
        _storeService = storeService;
        _workContext = workContext;
        _modelFactory = modelFactory;
    }

    #endregion

    #region View component methods

    /// <summary>
    /// Order details buttons widget
    /// </summary>
    protected virtual async Task<IViewComponentResult> GetOrderDetailsButtonsAsync(int orderId)
    {
        // The buttons need edit rights; every early exit returns empty content so the page shows
        // no widget, not an error.
        if (!await _permissionService.AuthorizeAsync(StandardPermission.Orders.ORDERS_EDIT))
            return Content(string.Empty);

        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order == null)
            return Content(string.Empty);

        // Settings are loaded for the order's own store, so in a multi-store setup each order
        // follows its store's configuration.
        var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(order.StoreId);
        if (!await _fattureInCloudService.IsEnabledAndConfiguredAsync(settings, order.StoreId))
            return Content(string.Empty);

        try
        {
            // The lookup sits inside the try so a data-access failure hides the buttons and does
            // not break the order page.
            var record = await _orderSyncService.GetByOrderIdAsync(order.Id);
            // Hide upload button for orders uploaded or voided on FIC
            if (record != null && record.DocumentId > 0)
            {
                // Buttons stay visible when no record exists, when DocumentId is 0, or for any
                // status except Uploaded and Voided; a record with DocumentId 0 and status
                // Uploaded still shows them.
                if (record.Status == FicSyncStatus.Uploaded ||
                    record.Status == FicSyncStatus.Voided)
                    return Content(string.Empty);
            }

            // Only the order id is passed as the view model.
            return View(FattureInCloudDefaults.OrderDetailsButtonsViewComponent, order.Id);
        }
        catch (Exception ex)
        {
            if (settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"FIC: Failed to prepare order detail buttons for order #{order.Id}: {ex.Message}");
            return Content(string.Empty);
        }
    }

    /// <summary>
    /// Zones are compared in order; any zone other than the three handled ones ends at the
    /// OrderDetailsBlock check and gets empty content.
    /// </summary>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object? additionalData = null)
    {
        // The list buttons depend only on edit permission; no order, settings or enablement checks
        // run here.
        if (widgetZone.Equals(AdminWidgetZones.OrderListButtons))
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermission.Orders.ORDERS_EDIT))
                return Content(string.Empty);

            return View(FattureInCloudDefaults.OrderListButtonsViewComponent);
        }

        if (widgetZone.Equals(AdminWidgetZones.OrderDetailsButtons))
        {
            // The zone must hand over an OrderModel with a nonzero Id, or nothing is rendered.
            if (additionalData is not OrderModel model || model.Id == 0)
                return Content(string.Empty);

            return await GetOrderDetailsButtonsAsync(model.Id);
        }

        if (!widgetZone.Equals(AdminWidgetZones.OrderDetailsBlock) ||
            additionalData is not OrderModel orderModel || orderModel.Id == 0)
            return Content(string.Empty);

        // The block needs only view rights, a lower bar than the buttons; editing is gated later
        // through CanEdit.
        if (!await _permissionService.AuthorizeAsync(StandardPermission.Orders.ORDERS_VIEW))
            return Content(string.Empty);

        var order = await _orderService.GetOrderByIdAsync(orderModel.Id);
        if (order == null)
            return Content(string.Empty);

        var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(order.StoreId);
        // Here a disabled integration does not hide the widget by itself, because an existing sync
        // record keeps the block visible.
        var isEnabled = await _fattureInCloudService.IsEnabledAndConfiguredAsync(settings, order.StoreId);

        try
        {
            var record = await _orderSyncService.GetByOrderIdAsync(order.Id);

            // No sync record and integration disabled - hide block
            if (!isEnabled && record == null)
                return Content(string.Empty);

            var canEdit = await _permissionService.AuthorizeAsync(StandardPermission.Orders.ORDERS_EDIT);
            var canViewLog = await _permissionService.AuthorizeAsync(StandardPermission.Orders.ORDERS_VIEW);
            // Refunds are fetched once and used twice: passed to the sync-model factory and turned
            // into refund models below.
            var refunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);

            FicOrderSyncModel model;
            if (record != null)
            {
                // The store comes from the record's StoreId, and a missing store yields a null
                // name instead of an exception.
                var store = await _storeService.GetStoreByIdAsync(record.StoreId);
                model = await _modelFactory.PrepareSyncModelAsync(record, order, store?.Name, refunds);
            }
            else
            {
                // Reached when no record exists but the integration is enabled, so the block shows
                // the order as not yet synced.
                model = new FicOrderSyncModel
                {
                    OrderId = order.Id,
                    CustomOrderNumber = order.CustomOrderNumber
                };
            }

            model.IsEnabled = isEnabled;
            model.CanEdit = canEdit;
            model.CanViewLog = canViewLog;
            // The log count is queried only when the user may view the log; otherwise it is 0.
            model.LogCount = canViewLog ? await _logService.CountByOrderAsync(order.Id) : 0;

            // Refund actions are offered only when the integration is enabled and the user can
            // edit, so each refund model receives the combination of both flags.
            foreach (var refund in refunds)
                model.Refunds.Add(await _modelFactory.PrepareRefundModelAsync(refund, isEnabled && canEdit));

            // A per-customer debug flag, stored as a generic attribute under the plugin log's
            // system name, tells the view whether to show debug output.
            ViewBag.PluginDebug =
                await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(),
                    PluginLog.SystemName);

            return View(FattureInCloudDefaults.OrderDetailsBlockViewComponent, model);
        }
        catch (Exception ex)
        {
            // The failure is logged only in debug mode; either way the block is hidden.
            if (settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"FIC: Failed to prepare sync block for order #{order.Id}: {ex.Message}");
            return Content(string.Empty);
        }
    }

    #endregion
}
