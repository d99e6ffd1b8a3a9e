/*
 * Serves the admin pages and actions for tracking how orders are synchronized with the external
 * invoicing provider. List fills the filter dropdowns, and SyncList runs a paged search over sync
 * records. SyncList then loads the orders, refunds and store names for that page in bulk, so each
 * grid row is built without its own queries. Manual action endpoints hand the work to
 * IFattureInCloudService and report the outcome through admin notifications plus a JSON Result
 * flag. The download endpoints stream a PDF or redirect back, and the queue endpoints turn
 * selected ids or a date range into queued orders, returning a message with the counts.
 */
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Factories;
using MelveVo.Plugin.Misc.FattureInCloud.Models;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Orders;
using Nop.Services;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Helpers;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.FattureInCloud.Controllers;

/// <summary>
/// Admin controller listing each order's FattureinCloud synchronization state.
/// </summary>
public class FattureInCloudOrderSyncController : BaseAdminController
{
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly IFattureInCloudService _fattureInCloudService;
    private readonly IFicOrderSyncService _orderSyncService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IOrderService _orderService;
    private readonly IStoreService _storeService;
    /// <summary>
    /// Concrete factory that SyncList uses to turn each sync record, with its order, store name and
    /// refunds, into a grid row model.
    /// </summary>
    private readonly FicModelFactory _modelFactory;

    public FattureInCloudOrderSyncController(IDateTimeHelper dateTimeHelper,
        IFattureInCloudService fattureInCloudService,
        IFicOrderSyncService orderSyncService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IOrderService orderService,
        IStoreService storeService,
        FicModelFactory modelFactory)
    {
        _dateTimeHelper = dateTimeHelper;
        _fattureInCloudService = fattureInCloudService;
        _orderSyncService = orderSyncService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _orderService = orderService;
        _storeService = storeService;
        _modelFactory = modelFactory;
    }

    /// <summary>
    /// Resolves the plugin view name.
    /// </summary>
    private static string GetViewName(string name)
    {
        // Every "Views." occurrence is removed, not just a leading one. For example,
        // "Views.OrderSyncList" becomes
        // "~/Plugins/Misc.FattureInCloud/Views/FattureInCloudOrderSync/OrderSyncList.cshtml".
        return "~/Plugins/Misc.FattureInCloud/Views/FattureInCloudOrderSync/" + name.Replace("Views.", string.Empty) + ".cshtml";
    }

    /// <summary>
    /// Parses a comma-separated list of identifiers into distinct positive ids.
    /// </summary>
    private static IList<int> ParseSelectedIds(string selectedIds)
    {
        // Null input yields an empty list. Entries that fail int.TryParse (text, overflow) map to
        // 0 and are dropped along with negatives. For example, " 5, x,5, -2,7" becomes [5, 7].
        return (selectedIds ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(id => int.TryParse(id, out var value) ? value : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Fills the dropdowns and defaults for the list page; each "All" value is chosen to match how
    /// SyncList decides whether a filter applies.
    /// </summary>
    private async Task PrepareSearchModelAsync(FicOrderSyncSearchModel searchModel)
    {
        var allText = await _localizationService.GetResourceAsync("Admin.Common.All");
        searchModel.SetGridPageSize();

        // Store "All" uses "0" because SyncList only filters by store when StoreId is greater than
        // 0.
        searchModel.AvailableStores.Add(new SelectListItem { Text = allText, Value = "0" });
        foreach (var store in await _storeService.GetAllStoresAsync())
            searchModel.AvailableStores.Add(new SelectListItem { Text = store.Name, Value = store.Id.ToString() });

        // The enum value only selects the enum type whose members are listed; the items are copied
        // into fresh SelectListItem objects before being stored.
        searchModel.AvailableStatuses = (await FicSyncStatus.Pending.ToSelectListAsync(false))
            .Select(item => new SelectListItem { Text = item.Text, Value = item.Value })
            .ToList();
        // Status "All" uses "0" because SyncList only applies the status filter when StatusId is
        // greater than 0.
        searchModel.AvailableStatuses.Insert(0, new SelectListItem { Text = allText, Value = "0" });

        searchModel.AvailablePaymentStatuses = (await FicPaymentStatus.None.ToSelectListAsync(false))
            .Select(item => new SelectListItem { Text = item.Text, Value = item.Value })
            .ToList();
        // Payment and e-invoice filters use -1 for "All" because SyncList filters on any value of
        // 0 or more, which keeps 0 selectable as a real filter.
        searchModel.AvailablePaymentStatuses.Insert(0, new SelectListItem { Text = allText, Value = "-1" });
        // The default matches the "All" entry, so the first search is not filtered by payment
        // status.
        searchModel.PaymentStatusId = -1;

        searchModel.AvailableEInvoiceStatuses = (await FicEInvoiceStatus.None.ToSelectListAsync(false))
            .Select(item => new SelectListItem { Text = item.Text, Value = item.Value })
            .ToList();
        searchModel.AvailableEInvoiceStatuses.Insert(0, new SelectListItem { Text = allText, Value = "-1" });
        searchModel.EInvoiceStatusId = -1;

        // Pre-fills the "queue missing" range with the last 30 days up to today, in server local
        // time.
        searchModel.MissingFrom = DateTime.Today.AddDays(-30);
        searchModel.MissingTo = DateTime.Today;
    }

    /// <summary>
    /// Resolves a document's visible number, falling back to its provider id.
    /// </summary>
    private static string GetDocumentNumber(FicOrderSync record)
    {
        // A null record yields null, which then appears as an empty slot in the formatted
        // notification.
        if (record == null)
            return null;

        // The visible number and numeration are joined directly: "12" with "/A" gives "12/A".
        // Without a number, the provider id is shown, for example "#4567".
        return !string.IsNullOrWhiteSpace(record.DocumentNumber)
            ? record.DocumentNumber + record.Numeration
            : $"#{record.DocumentId}";
    }

    /// <summary>
    /// Builds a plain result with a localized notification.
    /// </summary>
    private async Task<IActionResult> ActionResultAsync(string error, string successResource, params object[] args)
    {
        // An empty error counts as success. The localized success text is formatted with args,
        // while an error is shown as given. The JSON Result flag lets the calling page know
        // whether the action worked.
        if (string.IsNullOrEmpty(error))
            _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync(successResource), args));
        else
            _notificationService.ErrorNotification(error);

        return Json(new { Result = string.IsNullOrEmpty(error) });
    }

    /// <summary>
    /// Builds an electronic invoice result carrying the provider state and error.
    /// </summary>
    private async Task<IActionResult> EInvoiceResultAsync(string error, string status, string note)
    {
        // Shared by the order and refund e-invoice endpoints. The status is the localized
        // e-invoice state.
        if (string.IsNullOrEmpty(error))
        {
            _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.FileUpload.FattureinCloud.OrderSync.Notifications.EInvoiceSent"), status));

            // A provider note can accompany a successful send, so it is shown as a warning rather
            // than as an error.
            if (!string.IsNullOrEmpty(note))
                _notificationService.WarningNotification(note);
        }
        else
        {
            // Failures wrap the error in a localized template instead of showing it raw.
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.FileUpload.FattureinCloud.OrderSync.Notifications.EInvoiceFailed"), error));
        }

        return Json(new { Result = string.IsNullOrEmpty(error) });
    }

    #region Methods

    /// <summary>
    /// Renders the page only; the grid data comes from SyncList.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List()
    {
        var model = new FicOrderSyncSearchModel();
        await PrepareSearchModelAsync(model);

        return View(GetViewName("Views.OrderSyncList"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> SyncList(FicOrderSyncSearchModel searchModel)
    {
        // Values of 0 or less for store, status and order, and negative values for payment and
        // e-invoice state, mean "no filter". The grid page is 1-based while pageIndex is 0-based,
        // so page 1 becomes index 0.
        var records = await _orderSyncService.SearchAsync(
            storeId: searchModel.StoreId > 0 ? searchModel.StoreId : null,
            statusId: searchModel.StatusId > 0 ? searchModel.StatusId : null,
            paymentStatusId: searchModel.PaymentStatusId >= 0 ? searchModel.PaymentStatusId : null,
            eInvoiceStatusId: searchModel.EInvoiceStatusId >= 0 ? searchModel.EInvoiceStatusId : null,
            orderId: searchModel.OrderId > 0 ? searchModel.OrderId : null,
            documentText: searchModel.DocumentText,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // Several records can share an order, so ids are deduplicated before the bulk loads.
        var orderIds = records.Select(record => record.OrderId).Distinct().ToArray();

        // Keyed by id so rows can look up their order. GetValueOrDefault passes null for an order
        // that was not returned.
        var orders = (await _orderService.GetOrdersByIdsAsync(orderIds)).ToDictionary(order => order.Id);
        // A lookup returns an empty sequence for a missing key, so orders without refunds get an
        // empty list instead of an exception.
        var refunds = (await _orderSyncService.GetRefundsByOrderIdsAsync(orderIds)).ToLookup(refund => refund.OrderId);

        // All stores are loaded once; a record whose store id is not found gets a null name.
        var storeNames = (await _storeService.GetAllStoresAsync())
            .ToDictionary(store => store.Id, store => store.Name);

        // The row factory is passed as a delegate, so rows are built from the already loaded
        // dictionaries and lookup.
        var model = await new FicOrderSyncListModel().PrepareToGridAsync(searchModel, records,
            () => records.SelectAwait(async record => await _modelFactory.PrepareSyncModelAsync(record,
                orders.GetValueOrDefault(record.OrderId),
                storeNames.GetValueOrDefault(record.StoreId),
                refunds[record.OrderId].ToList())));

        return Json(model);
    }

    /// <summary>
    /// Exports a single order to Fatture in Cloud.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> ExportOrder(int orderId)
    {
        // Only the upload result is used; the first tuple item is discarded.
        var (_, result) = await _fattureInCloudService.ExportOrderManuallyAsync(orderId);

        // Success requires both an empty error and an Uploaded or AlreadyUploaded outcome. Any
        // other outcome with no error message still counts as a failure and is reported by its
        // enum name.
        var succeeded = string.IsNullOrEmpty(result.ErrorMessage) && result.Outcome is FicUploadResult.UploadOutcome.Uploaded or FicUploadResult.UploadOutcome.AlreadyUploaded;

        if (succeeded)
        {
            _notificationService.SuccessNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.FileUpload.FattureinCloud.OrderSync.Notifications.Exported"), result.DocumentNumber));

            // Warnings are shown alongside the success message, not instead of it.
            if (!string.IsNullOrEmpty(result.Warnings))
                _notificationService.WarningNotification(result.Warnings);
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.FileUpload.FattureinCloud.OrderSync.Notifications.ExportFailed"),
                string.IsNullOrEmpty(result.ErrorMessage) ? result.Outcome.ToString() : result.ErrorMessage));
        }

        return Json(new { Result = succeeded });
    }

    /// <summary>
    /// Refreshes a single order's status from Fatture in Cloud.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> RefreshStatus(int orderId)
    {
        // Both the record and the error come back, so the notification can show the refreshed
        // state on success.
        var (record, error) = await _fattureInCloudService.RefreshStatusManuallyAsync(orderId);

        // Three format arguments fill the template: document number, localized payment status and
        // localized e-invoice state. Each is null when no record came back.
        return await ActionResultAsync(error,
            "Plugins.FileUpload.FattureinCloud.OrderSync.Notifications.StatusRefreshed",
            GetDocumentNumber(record),
            record == null ? null : await _localizationService.GetLocalizedEnumAsync(record.PaymentStatus),
            record == null ? null : await _localizationService.GetLocalizedEnumAsync(record.EInvoiceState));
    }

    /// <summary>
    /// Sends an already exported document to its customer, bypassing the automatic settings.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> SendDocument(int orderId)
    {
        // Same flow as RefreshStatus, with only the document number as the format argument.
        var (record, error) = await _fattureInCloudService.SendDocumentManuallyAsync(orderId);

        return await ActionResultAsync(error,
            "Plugins.FileUpload.FattureinCloud.OrderSync.Notifications.DocumentSent",
            GetDocumentNumber(record));
    }

    /// <summary>
    /// Sends an order invoice to the Agenzia delle Entrate, bypassing the automatic settings.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> SendEInvoice(int orderId)
    {
        // The record's e-invoice error is passed as the note, so it appears as a warning even when
        // the send itself succeeded.
        var (record, error) = await _fattureInCloudService.SendEInvoiceManuallyAsync(orderId);

        return await EInvoiceResultAsync(error,
            record == null ? null : await _localizationService.GetLocalizedEnumAsync(record.EInvoiceState),
            record?.EInvoiceError);
    }

    /// <summary>
    /// Sends a credit note invoice to the Agenzia delle Entrate, bypassing the automatic settings.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> SendRefundEInvoice(int refundId)
    {
        // Mirrors SendEInvoice, but works from a refund id and the refund's own e-invoice state
        // and error.
        var (refund, error) = await _fattureInCloudService.SendRefundEInvoiceManuallyAsync(refundId);

        return await EInvoiceResultAsync(error,
            refund == null ? null : await _localizationService.GetLocalizedEnumAsync(refund.EInvoiceState),
            refund?.EInvoiceError);
    }

    /// <summary>
    /// Downloads the provider-hosted invoice PDF.
    /// </summary>
    [CheckPermission(StandardPermission.Orders.ORDERS_VIEW)]
    public async Task<IActionResult> DownloadInvoice(int orderId)
    {
        // A null byte array signals failure. The error is then shown and the admin is sent back to
        // the order edit page.
        var (bytes, fileName, error) = await _fattureInCloudService.GetInvoicePdfAsync(orderId);

        if (bytes != null)
            return File(bytes, MimeTypes.ApplicationPdf, fileName);

        _notificationService.ErrorNotification(error);
        return RedirectToAction("Edit", "Order", new { id = orderId });
    }

    /// <summary>
    /// Downloads the provider-hosted credit note PDF.
    /// </summary>
    [CheckPermission(StandardPermission.Orders.ORDERS_VIEW)]
    public async Task<IActionResult> DownloadCreditNote(int refundId)
    {
        // Same as DownloadInvoice, but the redirect target needs the refund's order id, so the
        // refund is loaded only on failure.
        var (bytes, fileName, error) = await _fattureInCloudService.GetCreditNotePdfAsync(refundId);

        if (bytes != null)
            return File(bytes, MimeTypes.ApplicationPdf, fileName);

        _notificationService.ErrorNotification(error);

        var refund = await _orderSyncService.GetRefundByIdAsync(refundId);

        // If the refund cannot be found, the admin goes to the order list instead of an order
        // page.
        return refund == null
            ? RedirectToAction(nameof(List), "Order")
            : RedirectToAction("Edit", "Order", new { id = refund.OrderId });
    }

    /// <summary>
    /// Sends a single refund as a credit note.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> SendRefund(int refundId)
    {
        // Reports a credit note send. The refund's LastError can accompany a success and is then
        // shown as a warning.
        var (refund, error) = await _fattureInCloudService.SendRefundManuallyAsync(refundId);

        if (string.IsNullOrEmpty(error))
        {
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync(
                "Plugins.FileUpload.FattureinCloud.OrderSync.Notifications.CreditNoteSent"));

            if (!string.IsNullOrEmpty(refund?.LastError))
                _notificationService.WarningNotification(refund.LastError);
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync(
                "Plugins.FileUpload.FattureinCloud.OrderSync.Notifications.CreditNoteFailed"), error));
        }

        return Json(new { Result = string.IsNullOrEmpty(error) });
    }

    /// <summary>
    /// Queues the selected orders for synchronization.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> QueueSelected(string selectedIds)
    {
        // The ids here are order ids sent as one comma-separated string.
        var ids = ParseSelectedIds(selectedIds);

        // With nothing valid selected, only a message is returned and nothing is queued.
        if (!ids.Any())
            return Json(new { Message = await _localizationService.GetResourceAsync("Admin.Common.NoItemsSelected") });

        // The service returns how many orders were queued and how many were skipped; both fill the
        // message template.
        var (queued, skipped) = await _fattureInCloudService.QueueOrdersAsync(ids, UploadSource.Bulk);

        return Json(new
        {
            Message = string.Format(await _localizationService.GetResourceAsync("Plugins.FileUpload.FattureinCloud.OrderSync.Notifications.Queued"), queued, skipped)
        });
    }

    /// <summary>
    /// Re-queues the selected entries so they are synchronized again.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RetrySelected(ICollection<int> selectedIds)
    {
        // Unlike QueueSelected, ids arrive as a bound collection and refer to sync records.
        if (selectedIds == null || !selectedIds.Any())
            return Json(new { Message = await _localizationService.GetResourceAsync("Admin.Common.NoItemsSelected") });

        //the selected identifiers refer to synchronization records, not orders
        var orderIds = new List<int>();

        // Distinct avoids loading the same record twice. Records that no longer exist are dropped
        // without affecting the counts.
        foreach (var recordId in selectedIds.Distinct())
        {
            var record = await _orderSyncService.GetByIdAsync(recordId);

            if (record != null)
                orderIds.Add(record.OrderId);
        }

        // Retrying goes through the same queueing path as a bulk selection of orders.
        var (queued, skipped) = await _fattureInCloudService.QueueOrdersAsync(orderIds, UploadSource.Bulk);

        return Json(new
        {
            Message = string.Format(await _localizationService.GetResourceAsync("Plugins.FileUpload.FattureinCloud.OrderSync.Notifications.EntriesQueued"), queued, skipped)
        });
    }

    /// <summary>
    /// Queues the orders of a date range that are missing from this sync.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> QueueMissing(int storeId, DateTime? from, DateTime? to)
    {
        // Both bounds are required and must not be reversed. A single day (from equal to to) is
        // allowed.
        if (from == null || to == null || from > to)
            return Json(new { Message = await _localizationService.GetResourceAsync("Plugins.FileUpload.FattureinCloud.OrderSync.Notifications.InvalidRange") });

        // The dates are taken as calendar days in the admin's time zone and converted to UTC for
        // the query.
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        var fromUtc = _dateTimeHelper.ConvertToUtcTime(from.Value.Date, timeZone);
        // The end bound is the last second of the "to" day. For example, from and to on the same
        // day cover 00:00:00 to 23:59:59 local time.
        var toUtc = _dateTimeHelper.ConvertToUtcTime(to.Value.Date.AddDays(1).AddSeconds(-1), timeZone);

        // A store id of 0 means all stores. The result counts orders newly queued and orders that
        // already had a sync entry.
        var (queued, existing) = await _fattureInCloudService.QueueMissingOrdersAsync(storeId > 0 ? storeId : null, fromUtc, toUtc);

        return Json(new
        {
            Message = string.Format(await _localizationService.GetResourceAsync("Plugins.FileUpload.FattureinCloud.OrderSync.Notifications.MissingQueued"), queued, existing)
        });
    }

    #endregion
}
