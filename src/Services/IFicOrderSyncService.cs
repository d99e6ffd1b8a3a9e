/*
 * Declares reads, searches, due-batch queries and updates for per-order and per-refund sync
 * records. Within this interface, order records are created only through GetOrCreateAsync, while
 * refund records are added with InsertRefundAsync. Each kind is written back through its own
 * update method.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Repository service for <see cref="FicOrderSync"/> and <see cref="FicRefundSync"/>.
/// </summary>
public interface IFicOrderSyncService
{
    Task<FicOrderSync> GetByOrderIdAsync(int orderId);
    /// <summary>
    /// The batch lookups take arrays of ids and return lists, so records for many orders, documents
    /// or credit notes load in one call.
    /// </summary>
    Task<IList<FicOrderSync>> GetByOrderIdsAsync(int[] orderIds);
    Task<IList<FicOrderSync>> GetByDocumentIdsAsync(int[] documentIds);
    Task<FicOrderSync> GetByIdAsync(int id);
    Task UpdateAsync(FicOrderSync record);

    /// <summary>
    /// Every filter defaults to null and pageSize defaults to int.MaxValue, so a call that passes
    /// no paging gets all results as one page.
    /// </summary>
    Task<IPagedList<FicOrderSync>> SearchAsync(
        int? storeId = null,
        int? statusId = null,
        int? paymentStatusId = null,
        int? eInvoiceStatusId = null,
        int? orderId = null,
        string documentText = null,
        int pageIndex = 0,
        int pageSize = int.MaxValue);

    Task<IList<FicOrderSync>> GetDueAsync(int storeId, DateTime utcNow, int batchSize);
    Task<IList<FicOrderSync>> GetDueDocumentsAsync(int storeId, DateTime utcNow, int batchSize);
    Task<IList<FicOrderSync>> GetDueEInvoicesAsync(int storeId, DateTime utcNow, int batchSize);
    /// <summary>
    /// The due queries take the current UTC time, but this one takes paidFromUtc as its starting
    /// time; all of them cap the result at batchSize.
    /// </summary>
    Task<IList<FicOrderSync>> GetPaidNotMarkedAsync(int storeId, DateTime paidFromUtc, int batchSize);

    /// <summary>
    /// Gets the existing sync record for an order or creates a new one with the
    /// given initial status.
    /// </summary>
    Task<FicOrderSync> GetOrCreateAsync(Order order, FicSyncStatus initialStatus, UploadSource source);

    /// <summary>
    /// Refunds come back as a list per order, whereas GetByOrderIdAsync returns a single record.
    /// </summary>
    Task<IList<FicRefundSync>> GetRefundsByOrderIdAsync(int orderId);
    Task<IList<FicRefundSync>> GetRefundsByOrderIdsAsync(int[] orderIds);
    Task<IList<FicRefundSync>> GetRefundsByCreditNoteIdsAsync(int[] creditNoteIds);
    Task<FicRefundSync> GetRefundByIdAsync(int id);
    Task InsertRefundAsync(FicRefundSync refund);
    Task UpdateRefundAsync(FicRefundSync refund);

    Task<IList<FicRefundSync>> GetDueRefundsAsync(int storeId, DateTime utcNow, int batchSize);
    Task<IList<FicRefundSync>> GetDueRefundEInvoicesAsync(int storeId, DateTime utcNow, int batchSize);
}
