using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Core;
using Nop.Core.Domain.Payments;
using Nop.Data;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

/// <summary>
/// Provides operations for managing synchronization records for orders and refunds in a Fatture in Cloud integration.
/// </summary>
/// <remarks>FicOrderSyncService enables retrieval, creation, updating, and querying of synchronization state for
/// orders and refunds, facilitating integration with external invoicing systems. All methods are designed for use in
/// asynchronous workflows and support batch processing, filtering, and querying by various identifiers such as order
/// ID, document ID, and status.</remarks>
/// <param name="orderSyncRepository">The repository used to access and persist synchronization records associated with orders and invoices.</param>
/// <param name="refundSyncRepository">The repository that provides access to refund synchronization records for managing and querying refund-related
/// invoice data.</param>
/// <param name="orderRepository">The repository used to access order entities and enable order data operations within the service.</param>
public class FicOrderSyncService(
    IRepository<FicOrderSync> orderSyncRepository,
    IRepository<FicRefundSync> refundSyncRepository,
    IRepository<Nop.Core.Domain.Orders.Order> orderRepository) : IFicOrderSyncService
{
    /// <summary>
    /// Asynchronously retrieves the synchronization record for the specified order.
    /// </summary>
    /// <param name="orderId">The unique identifier of the order whose synchronization record is to be retrieved.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the synchronization record for the
    /// specified order, or <see langword="null"/> if no such record exists or the identifier is zero.</returns>
    public virtual async Task<FicOrderSync> GetByOrderIdAsync(int orderId)
    {
        if (orderId == 0)
            return null;
        return await orderSyncRepository.Table
            .FirstOrDefaultAsync(record => record.OrderId == orderId);
    }

    /// <summary>
    /// Asynchronously retrieves a list of order synchronization records corresponding to the specified order
    /// IDs.
    /// </summary>
    /// <param name="orderIds">An array of order IDs to retrieve synchronization records for.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a list of
    /// <see cref="FicOrderSync"/> records matching the specified order IDs, or an empty list if the input
    /// is null or empty.</returns>
    public virtual async Task<IList<FicOrderSync>> GetByOrderIdsAsync(int[] orderIds)
    {
        if (orderIds == null || orderIds.Length == 0)
            return [];
        return await orderSyncRepository.Table
            .Where(record => orderIds.Contains(record.OrderId))
            .ToListAsync();
    }

    /// <summary>
    /// Asynchronously retrieves a list of order synchronization records that match the specified document IDs.
    /// </summary>
    /// <param name="documentIds">An array of document IDs used to filter the order synchronization records. Only positive, non-duplicate IDs are
    /// considered. If the array is null or empty, no records are returned.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a list of order
    /// synchronization records matching the specified document IDs, or an empty list if no IDs are provided or no
    /// records are found.</returns>
    public virtual async Task<IList<FicOrderSync>> GetByDocumentIdsAsync(int[] documentIds)
    {
        var ids = documentIds?.Where(id => id > 0).Distinct().ToArray();
        if (ids == null || ids.Length == 0)
            return [];
        return await orderSyncRepository.Table
            .Where(record => ids.Contains(record.DocumentId))
            .ToListAsync();
    }

    /// <summary>
    /// Asynchronously retrieves the order synchronization record with the specified identifier.
    /// </summary>
    /// <param name="id">The unique identifier of the order synchronization record to retrieve.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the order synchronization record
    /// if found; otherwise, null.</returns>
    public virtual async Task<FicOrderSync> GetByIdAsync(int id)
    {
        if (id == 0)
            return null;
        return await orderSyncRepository.GetByIdAsync(id);
    }

    /// <summary>
    /// Updates the specified order synchronization record in the database asynchronously.
    /// </summary>
    /// <param name="record">The order synchronization record to update. Cannot be null. The record's UpdatedOnUtc property is set to the
    /// current UTC time before updating.</param>
    /// <returns>A task that represents the asynchronous update operation.</returns>
    public virtual async Task UpdateAsync(FicOrderSync record)
    {
        ArgumentNullException.ThrowIfNull(record);
        record.UpdatedOnUtc = DateTime.UtcNow;
        await orderSyncRepository.UpdateAsync(record, false);
    }

    /// <summary>
    /// Asynchronously retrieves a paged list of FicOrderSync records matching the specified filter criteria.
    /// </summary>
    /// <param name="storeId">The identifier of the store to filter the results by. If null, records from all stores are included.</param>
    /// <param name="statusId">The status identifier to filter the results by. If null, records with any status are included.</param>
    /// <param name="paymentStatusId">The payment status identifier to filter the results by. If null, records with any payment status are
    /// included.</param>
    /// <param name="eInvoiceStatusId">The e-invoice status identifier to filter the results by. If null, records with any e-invoice status are
    /// included.</param>
    /// <param name="orderId">The order identifier to filter the results by. If null, records for all orders are included.</param>
    /// <param name="documentText">A string to filter results by document number or ID. If the value is a positive numeric ID, it is matched
    /// against the document ID or as a substring of the document number; otherwise, a substring match is performed on the
    /// document number and numeration.</param>
    /// <param name="pageIndex">The zero-based index of the page to retrieve. Specifies which page of results to return.</param>
    /// <param name="pageSize">The maximum number of records to include per page. Defaults to int.MaxValue if not specified.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a paged list of FicOrderSync
    /// records that match the specified criteria.</returns>
    public virtual async Task<IPagedList<FicOrderSync>> SearchAsync(
        int? storeId = null,
        int? statusId = null,
        int? paymentStatusId = null,
        int? eInvoiceStatusId = null,
        int? orderId = null,
        string documentText = null,
        int pageIndex = 0,
        int pageSize = int.MaxValue)
    {
        var query = orderSyncRepository.Table;
        if (storeId.HasValue)
            query = query.Where(record => record.StoreId == storeId.Value);
        if (statusId.HasValue)
            query = query.Where(record => record.StatusId == statusId.Value);
        if (paymentStatusId.HasValue)
            query = query.Where(record => record.PaymentStatusId == paymentStatusId.Value);
        if (eInvoiceStatusId.HasValue)
            query = query.Where(record => record.EInvoiceStatusId == eInvoiceStatusId.Value);
        if (orderId.HasValue)
            query = query.Where(record => record.OrderId == orderId.Value);
        if (!string.IsNullOrWhiteSpace(documentText))
        {
            var text = documentText.Trim();
            if (int.TryParse(text, out var documentId) && documentId > 0)
                query = query.Where(record => record.DocumentId == documentId ||
                    record.DocumentNumber.Contains(text));
            else
                query = query.Where(record => record.DocumentNumber.Contains(text) ||
                    record.Numeration.Contains(text));
        }
        query = query.OrderByDescending(record => record.UpdatedOnUtc)
            .ThenByDescending(record => record.Id);
        return await query.ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Asynchronously retrieves a list of FicOrderSync records that are due for processing based on their status, next
    /// attempt time, and specified batch size.
    /// </summary>
    /// <param name="storeId">The unique identifier of the store for which to retrieve due records.</param>
    /// <param name="utcNow">The current UTC date and time used to determine which records are due for processing.</param>
    /// <param name="batchSize">The maximum number of records to return in the result list.</param>
    /// <returns>A list of FicOrderSync records that are due for processing for the specified store. The list will
    /// contain up to the number of records specified by batchSize, or fewer if fewer records are available.</returns>
    public virtual async Task<IList<FicOrderSync>> GetDueAsync(int storeId, DateTime utcNow, int batchSize)
    {
        const int pendingId = (int)FicSyncStatus.Pending;
        const int failedId = (int)FicSyncStatus.Failed;
        return await orderSyncRepository.Table
            .Where(record => record.StoreId == storeId)
            .Where(record => record.StatusId == pendingId || record.StatusId == failedId)
            .Where(record => !record.NextAttemptOnUtc.HasValue ||
                record.NextAttemptOnUtc <= utcNow)
            .OrderBy(record => record.OrderId)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Asynchronously retrieves a list of order synchronization records that are due for document processing based on
    /// their status and next attempt time.
    /// </summary>
    /// <remarks>Use this method to obtain order records that require document synchronization after a status
    /// change or retry delay. The results are ordered by order ID and are typically used for batch processing
    /// workflows.</remarks>
    /// <param name="storeId">The unique identifier of the store for which to retrieve due order records.</param>
    /// <param name="utcNow">The current UTC date and time used to determine which records are due for document processing.</param>
    /// <param name="batchSize">The maximum number of records to return in the result list.</param>
    /// <returns>A list of order synchronization records that are ready for document synchronization. The list will
    /// contain up to the specified batch size.</returns>
    public virtual async Task<IList<FicOrderSync>> GetDueDocumentsAsync(int storeId, DateTime utcNow, int batchSize)
    {
        const int uploadedId = (int)FicSyncStatus.Uploaded;
        const int pendingId = (int)FicDocumentStatus.Pending;
        const int failedId = (int)FicDocumentStatus.Failed;
        return await orderSyncRepository.Table
            .Where(record => record.StoreId == storeId)
            .Where(record => record.StatusId == uploadedId && record.DocumentId > 0)
            .Where(record => record.DocumentStatusId == pendingId || record.DocumentStatusId == failedId)
            .Where(record => !record.NextAttemptOnUtc.HasValue ||
                record.NextAttemptOnUtc <= utcNow)
            .OrderBy(record => record.OrderId)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Asynchronously retrieves a list of order synchronization records that are due for e-invoice processing based on
    /// their state and timing criteria.
    /// </summary>
    /// <remarks>Use this method to identify orders that require e-invoice action due to errors or delayed processing. The results are
    /// ordered by order ID and filtered according to the specified store and time window.</remarks>
    /// <param name="storeId">The unique identifier of the store for which to retrieve due e-invoice records.</param>
    /// <param name="utcNow">The current UTC date and time used to determine which records are due for e-invoice processing.</param>
    /// <param name="batchSize">The maximum number of records to return in the list.</param>
    /// <returns>A list of order synchronization records that are ready for e-invoice processing. The list will
    /// contain up to the specified batch size.</returns>
    public virtual async Task<IList<FicOrderSync>> GetDueEInvoicesAsync(int storeId, DateTime utcNow, int batchSize)
    {
        const int uploadedId = (int)FicSyncStatus.Uploaded;
        const int voidedId = (int)FicSyncStatus.Voided;
        const int notSentId = (int)FicEInvoiceStatus.NotSent;
        const int failedId = (int)FicEInvoiceStatus.Failed;
        return await orderSyncRepository.Table
            .Where(record => record.StoreId == storeId)
            .Where(record => record.StatusId == uploadedId || record.StatusId == voidedId)
            .Where(record => record.DocumentId > 0)
            .Where(record => record.EInvoiceStatusId == notSentId && record.EInvoiceError == null ||
                record.EInvoiceStatusId == failedId)
            .Where(record => !record.NextAttemptOnUtc.HasValue ||
                record.NextAttemptOnUtc <= utcNow)
            .OrderBy(record => record.OrderId)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Asynchronously retrieves a list of order synchronization records for orders that have been marked as paid since
    /// a specified UTC date and time, for a given store.
    /// </summary>
    /// <remarks>Use this method to obtain a batch of order synchronization records that may need follow-up due
    /// to recent payment events. Only orders that meet the payment and synchronization criteria are included in the
    /// result.</remarks>
    /// <param name="storeId">The unique identifier of the store whose orders are being queried.</param>
    /// <param name="paidFromUtc">The earliest UTC date and time from which to include paid but unsynced orders. Only orders paid on or after
    /// this time are returned.</param>
    /// <param name="batchSize">The maximum number of records to return in the result list.</param>
    /// <returns>A list of order synchronization records that match the specified criteria. The list will contain up
    /// to the number of records specified by batchSize.</returns>
    public virtual async Task<IList<FicOrderSync>> GetPaidNotMarkedAsync(
        int storeId,
        DateTime paidFromUtc,
        int batchSize)
    {
        const int uploadedId = (int)FicSyncStatus.Uploaded;
        const int paidId = (int)FicPaymentStatus.Paid;
        const int pendingId = (int)PaymentStatus.Pending;
        const int authorizedId = (int)PaymentStatus.Authorized;
        return await orderSyncRepository.Table
            .Join(orderRepository.Table, record => record.OrderId, order => order.Id,
                (record, order) => new { record, order })
            .Where(x => x.record.StoreId == storeId)
            .Where(x => x.record.StatusId == uploadedId)
            .Where(x => x.record.PaymentStatusId == paidId)
            .Where(x => !x.record.MarkedPaidOnUtc.HasValue)
            .Where(x => x.record.PaidOnUtc >= paidFromUtc)
            .Where(x => !x.order.Deleted)
            .Where(x => x.order.PaymentStatusId == pendingId ||
                x.order.PaymentStatusId == authorizedId)
            .OrderBy(x => x.record.OrderId)
            .Select(x => x.record)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Asynchronously retrieves an existing FicOrderSync record for the specified order, or creates a new one if none
    /// exists.
    /// </summary>
    /// <remarks>If the insert fails, the method retries retrieval to return a record that was created
    /// in the meantime.</remarks>
    /// <param name="order">The order for which to retrieve or create the synchronization record. Cannot be null.</param>
    /// <param name="initialStatus">The initial synchronization status to use if a new record is created.</param>
    /// <param name="source">The source of the upload operation, used when creating a new record.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the existing or newly created
    /// FicOrderSync record associated with the specified order.</returns>
    public virtual async Task<FicOrderSync> GetOrCreateAsync(
        Nop.Core.Domain.Orders.Order order,
        FicSyncStatus initialStatus,
        UploadSource source)
    {
        ArgumentNullException.ThrowIfNull(order);
        var existing = await GetByOrderIdAsync(order.Id);
        if (existing != null)
            return existing;
        var now = DateTime.UtcNow;
        var record = new FicOrderSync
        {
            OrderId = order.Id,
            StoreId = order.StoreId,
            Status = initialStatus,
            PaymentStatus = FicPaymentStatus.None,
            DocumentStatus = FicDocumentStatus.None,
            EInvoiceState = FicEInvoiceStatus.None,
            LastSource = source,
            CreatedOnUtc = now,
            UpdatedOnUtc = now,
        };
        try
        {
            await orderSyncRepository.InsertAsync(record, false);
        }
        catch
        {
            existing = await GetByOrderIdAsync(order.Id);
            record = existing ?? throw new NopException(
                $"FattureInCloud sync record for order {order.Id} could not be created or read.");
        }
        return record;
    }

    /// <summary>
    /// Asynchronously retrieves a list of refund synchronization records associated with the specified order ID.
    /// </summary>
    /// <param name="orderId">The unique identifier of the order for which refund synchronization records are to be retrieved.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a list of refund synchronization
    /// records for the specified order, or an empty list if none are found.</returns>
    public virtual async Task<IList<FicRefundSync>> GetRefundsByOrderIdAsync(int orderId)
    {
        if (orderId == 0)
            return [];
        return await refundSyncRepository.Table
            .Where(record => record.OrderId == orderId)
            .OrderBy(record => record.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Asynchronously retrieves a list of refund synchronization records that match the specified order IDs.
    /// </summary>
    /// <param name="orderIds">An array of order IDs used to filter the refund synchronization records. Only records associated with these order
    /// IDs will be returned. If the array is null or empty, no records are returned.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a list of
    /// FicRefundSync objects corresponding to the specified order IDs. If no records are found, the list will be
    /// empty.</returns>
    public virtual async Task<IList<FicRefundSync>> GetRefundsByOrderIdsAsync(int[] orderIds)
    {
        if (orderIds == null || orderIds.Length == 0)
            return [];
        return await refundSyncRepository.Table
            .Where(record => orderIds.Contains(record.OrderId))
            .OrderBy(record => record.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Asynchronously retrieves a list of refund synchronization records that match the specified credit note IDs.
    /// </summary>
    /// <param name="creditNoteIds">An array of credit note IDs used to filter the refund synchronization records. Only records associated with
    /// these credit note IDs are returned. Can be null or empty.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a list of
    /// FicRefundSync objects corresponding to the specified credit note IDs. If no records are found, the list will be
    /// empty.</returns>
    public virtual async Task<IList<FicRefundSync>> GetRefundsByCreditNoteIdsAsync(int[] creditNoteIds)
    {
        var ids = creditNoteIds?.Where(id => id > 0).Distinct().ToArray();
        if (ids == null || ids.Length == 0)
            return [];
        return await refundSyncRepository.Table
            .Where(record => ids.Contains(record.CreditNoteId))
            .ToListAsync();
    }

    /// <summary>
    /// Asynchronously retrieves a refund synchronization record by its unique identifier.
    /// </summary>
    /// <param name="id">The unique identifier of the refund synchronization record to retrieve.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the refund synchronization record
    /// if found; otherwise, null.</returns>
    public virtual async Task<FicRefundSync> GetRefundByIdAsync(int id)
    {
        if (id == 0)
            return null;
        return await refundSyncRepository.GetByIdAsync(id);
    }

    /// <summary>
    /// Inserts a new refund synchronization record into the database asynchronously.
    /// </summary>
    /// <param name="refund">The refund synchronization record to insert. Cannot be null.</param>
    /// <returns>A task that represents the asynchronous insert operation.</returns>
    public virtual async Task InsertRefundAsync(FicRefundSync refund)
    {
        ArgumentNullException.ThrowIfNull(refund);
        await refundSyncRepository.InsertAsync(refund, false);
    }

    /// <summary>
    /// Asynchronously updates the specified refund synchronization record in the database.
    /// </summary>
    /// <remarks>The update timestamp is set to the current UTC time before the record is updated in the
    /// database.</remarks>
    /// <param name="refund">The refund synchronization record to update. Cannot be null. The UpdatedOnUtc property is set to the current
    /// UTC time before updating.</param>
    /// <returns>A task that represents the asynchronous update operation.</returns>
    public virtual async Task UpdateRefundAsync(FicRefundSync refund)
    {
        ArgumentNullException.ThrowIfNull(refund);
        refund.UpdatedOnUtc = DateTime.UtcNow;
        await refundSyncRepository.UpdateAsync(refund, false);
    }

    /// <summary>
    /// Asynchronously retrieves a list of refund synchronization records that are due for processing based on the
    /// specified store, time, and batch size.
    /// </summary>
    /// <remarks>Use this method to obtain refund records that are eligible for document synchronization and
    /// may require upload. The results are ordered by their unique identifier to facilitate batch processing. This
    /// method is typically used in scheduled background operations to ensure consistent synchronization of refund
    /// documents.</remarks>
    /// <param name="storeId">The unique identifier of the store for which to retrieve due refund synchronization records.</param>
    /// <param name="utcNow">The current UTC date and time used to determine which records are due for processing.</param>
    /// <param name="batchSize">The maximum number of records to return in the list.</param>
    /// <returns>A list of refund synchronization records that are due for document processing for the specified
    /// store. The list will contain up to the specified batch size.</returns>
    public virtual async Task<IList<FicRefundSync>> GetDueRefundsAsync(int storeId, DateTime utcNow, int batchSize)
    {
        const int pendingId = (int)FicRefundStatus.Pending;
        const int failedId = (int)FicRefundStatus.Failed;
        return await refundSyncRepository.Table
            .Where(record => record.StoreId == storeId)
            .Where(record => record.StatusId == pendingId || record.StatusId == failedId)
            .Where(record => !record.NextAttemptOnUtc.HasValue ||
                record.NextAttemptOnUtc <= utcNow)
            .OrderBy(record => record.Id)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Asynchronously retrieves a list of refund synchronization records that are due for e-invoice processing based
    /// on their current state and timing criteria.
    /// </summary>
    /// <remarks>Use this method to obtain refund records that are eligible for e-invoice synchronization and
    /// may need to be processed. The results are ordered by record identifier and limited by the specified batch
    /// size.</remarks>
    /// <param name="storeId">The unique identifier of the store for which to retrieve due e-invoice refund records.</param>
    /// <param name="utcNow">The current UTC date and time used to determine which records are due for processing.</param>
    /// <param name="batchSize">The maximum number of records to return in the list.</param>
    /// <returns>A list of refund synchronization records that are ready for e-invoice processing. The list will
    /// contain up to the specified batch size.</returns>
    public virtual async Task<IList<FicRefundSync>> GetDueRefundEInvoicesAsync(int storeId, DateTime utcNow, int batchSize)
    {
        const int createdId = (int)FicRefundStatus.Created;
        const int notSentId = (int)FicEInvoiceStatus.NotSent;
        const int failedId = (int)FicEInvoiceStatus.Failed;
        return await refundSyncRepository.Table
            .Where(record => record.StoreId == storeId)
            .Where(record => record.StatusId == createdId && record.CreditNoteId > 0)
            .Where(record => record.EInvoiceStatusId == notSentId && record.EInvoiceError == null ||
                record.EInvoiceStatusId == failedId)
            .Where(record => !record.NextAttemptOnUtc.HasValue ||
                record.NextAttemptOnUtc <= utcNow)
            .OrderBy(record => record.Id)
            .Take(batchSize)
            .ToListAsync();
    }
}
