/*
 * Follows exported orders through the documents the plug-in creates remotely. These are credit
 * notes for refunds and cancellations, e-invoices with their outcome read back, a payment recorded
 * remotely, and the invoice PDF delivered by order note and email. ExportedOrderAsync places an
 * order from a seeded order id (1 unless given) and exports it. The Send helpers call plug-in
 * methods by name through shop.BehindLicenceCheckAsync, building the argument array from the
 * resolved settings and connection, so each array must match the named method's parameter order.
 * Remote state is changed through the API's /_stub endpoints and read back with RefreshStatus.
 */
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Orders;

namespace Tests;

[Collection(nameof(Shop))]
public class DocumentTests(Shop shop)
{
    private async Task<int> ExportedOrderAsync(int seededOrderId = 1)
    {
        var orderId = await shop.PlaceOrderAsync(seededOrderId);
        await shop.ExportAsync(orderId);
        return orderId;
    }

    /// <summary>
    /// The arguments go in this order: the refund, then settings, then connection, then
    /// UploadSource.Manual.
    /// </summary>
    private Task SendRefundAsync(FicRefundSync refund) =>
        shop.BehindLicenceCheckAsync<object>(refund.StoreId, "SendRefundAsync", (settings, connection) => [refund, settings, connection, UploadSource.Manual]);

    private Task SendRefundEInvoiceAsync(FicRefundSync refund) =>
        shop.BehindLicenceCheckAsync<object>(refund.StoreId, "SendRefundEInvoiceAsync", (settings, connection) => [refund, settings, connection]);

    /// <summary>
    /// The record's StoreId picks which store's settings and connection the licence check resolves.
    /// </summary>
    private async Task SendEInvoiceAsync(int orderId)
    {
        var record = await shop.RecordAsync(orderId);
        await shop.BehindLicenceCheckAsync<object>(record.StoreId, "SendEInvoiceAsync", (settings, connection) => [record, settings, connection]);
    }

    /// <summary>
    /// Single() requires exactly one refund per order, which each test here keeps by refunding or
    /// cancelling only once.
    /// </summary>
    private async Task<FicRefundSync> RefundAsync(int orderId) =>
        (await shop.With<IFicOrderSyncService, IList<FicRefundSync>>(service => service.GetRefundsByOrderIdAsync(orderId))).Single();

    [Fact]
    public async Task Refund_BecomesACreditNoteWithItsPdf()
    {
        await shop.ConnectAsync();
        var orderId = await ExportedOrderAsync();

        // A 10.00 refund becomes a Partial refund in Pending. Sending it creates a credit note of
        // 10.00 gross, and its download starts with the PDF signature "%PDF".
        await shop.PostAsync($"/Admin/Order/Refund/{orderId}", ("amount", "10.00"));
        var refund = await RefundAsync(orderId);
        Assert.Equal((FicRefundType.Partial, FicRefundStatus.Pending), (refund.RefundType, refund.Status));
        await SendRefundAsync(refund);

        refund = await RefundAsync(orderId);
        Assert.Equal(FicRefundStatus.Created, refund.Status);
        var creditNote = await shop.ApiAsync($"issued_documents/{refund.CreditNoteId}");
        Assert.Equal(("credit_note", 10.00m), ((string)creditNote!["type"], (decimal)creditNote["amount_gross"]));
        var pdf = await shop.Admin.GetAsync($"/Admin/FattureInCloudOrderSync/DownloadCreditNote?refundId={refund.Id}");
        Assert.StartsWith("%PDF", await pdf.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task TwoRateOrder_KeepsItsDiscountAndGiftCardAndIsRefundedByRate()
    {
        await shop.ConnectAsync();
        // Seeded order 5 exports as a document of 26.50 gross. Its negative lines are the discount
        // split by rate, -3.45 on VAT id 1 and -1.55 on id 2 (together -5.00), and -10.00 on id 5.
        var orderId = await ExportedOrderAsync(5);

        var document = await shop.DocumentAsync(orderId);
        Assert.Equal(26.50m, (decimal)document!["amount_gross"]);
        Assert.Equal([(1, -3.45m), (2, -1.55m), (5, -10.00m)], document["items_list"]!.AsArray()
            .Where(item => (decimal)item!["gross_price"] < 0).Select(item => ((int)item!["vat"]!["id"], (decimal)item["gross_price"])));

        // The 10.00 refund is split by rate too: 7.41 on VAT id 1 and 2.59 on id 2, which add up
        // to 10.00.
        await shop.PostAsync($"/Admin/Order/Refund/{orderId}", ("amount", "10.00"));
        await SendRefundAsync(await RefundAsync(orderId));
        var creditNote = await shop.ApiAsync($"issued_documents/{(await RefundAsync(orderId)).CreditNoteId}");
        Assert.Equal([(1, 7.41m), (2, 2.59m)], creditNote!["items_list"]!.AsArray().Select(item => ((int)item!["vat"]!["id"], (decimal)item["gross_price"])));

        // In Net mode the order gets an extra item with no price set (ProductId 2, quantity 1).
        await shop.ConnectAsync(settings => settings.TaxMode = TaxMode.Net);
        var withFreeItem = await shop.PlaceOrderAsync();
        await shop.With<IRepository<OrderItem>>(items => items.InsertAsync(new OrderItem { OrderId = withFreeItem, ProductId = 2, Quantity = 1 }));
        // The order discount is set to 6.10 with a total of 24.40. After export the document has
        // exactly one negative net line, -5.00, so the free item adds no negative line of its own.
        await shop.With<IOrderService>(async orders =>
        {
            var order = await orders.GetOrderByIdAsync(withFreeItem);
            (order.OrderDiscount, order.OrderTotal) = (6.10m, 24.40m);
            await orders.UpdateOrderAsync(order);
        });
        await shop.ExportAsync(withFreeItem);
        document = await shop.DocumentAsync(withFreeItem);
        Assert.Equal(-5.00m, (decimal)document!["items_list"]!.AsArray().Single(item => (decimal)item!["net_price"] < 0)!["net_price"]);
    }

    [Fact]
    public async Task CancelledOrder_IsVoidedWithACreditNoteForTheWholeInvoice()
    {
        await shop.ConnectAsync();
        var orderId = await ExportedOrderAsync();

        // Setting the order to Cancelled creates a Void refund. Sending it gives a credit note for
        // the whole 30.50 gross, and the order's record becomes Voided.
        await shop.PostAsync($"/Admin/Order/SetStatus/{orderId}?status=Cancelled");
        var refund = await RefundAsync(orderId);
        await SendRefundAsync(refund);

        refund = await RefundAsync(orderId);
        Assert.Equal((FicRefundType.Void, FicRefundStatus.Created), (refund.RefundType, refund.Status));
        Assert.Equal(30.50m, (decimal)(await shop.ApiAsync($"issued_documents/{refund.CreditNoteId}"))!["amount_gross"]);
        Assert.Equal(FicSyncStatus.Voided, (await shop.RecordAsync(orderId)).Status);
    }

    [Fact]
    public async Task EInvoice_IsSentToSdiAndItsOutcomeIsReadBack()
    {
        await shop.ConnectAsync();
        // Seeded order 3 passes the e-invoice check that order 1 fails in the next test.
        var orderId = await ExportedOrderAsync(3);

        // After sending, the record's e-invoice state is Pending and the remote document's
        // ei_status is "sent".
        await SendEInvoiceAsync(orderId);
        var record = await shop.RecordAsync(orderId);
        Assert.Equal(FicEInvoiceStatus.Pending, record.EInvoiceState);
        Assert.Equal("sent", (string)(await shop.DocumentAsync(orderId))!["ei_status"]);

        // The remote status is set to rejected with a reason. RefreshStatus reads it back as
        // Rejected and keeps the reason in EInvoiceError.
        await shop.Api.PostAsync($"/_stub/c/{Shop.CompanyId}/issued_documents/{record.DocumentId}/ei_status?status=rejected&reason=Codice+destinatario+errato", null);
        await shop.PostAsync("/Admin/FattureInCloudOrderSync/RefreshStatus", ("orderId", orderId.ToString()));
        record = await shop.RecordAsync(orderId);
        Assert.Equal(FicEInvoiceStatus.Rejected, record.EInvoiceState);
        Assert.Contains("Codice destinatario errato", record.EInvoiceError);

        await shop.Api.PostAsync($"/_stub/c/{Shop.CompanyId}/issued_documents/{record.DocumentId}/ei_status?status=accepted", null);
        await shop.PostAsync("/Admin/FattureInCloudOrderSync/RefreshStatus", ("orderId", orderId.ToString()));
        Assert.Equal(FicEInvoiceStatus.Accepted, (await shop.RecordAsync(orderId)).EInvoiceState);

        // The credit note of a refund can be sent as an e-invoice too. The refund is read again
        // after SendRefundAsync so that it carries the CreditNoteId the e-invoice send needs.
        await shop.PostAsync($"/Admin/Order/Refund/{orderId}", ("amount", "10.00"));
        var refund = await RefundAsync(orderId);
        await SendRefundAsync(refund);
        await SendRefundEInvoiceAsync(await RefundAsync(orderId));
        refund = await RefundAsync(orderId);
        Assert.Equal(FicEInvoiceStatus.Pending, refund.EInvoiceState);
        Assert.Equal("sent", (string)(await shop.ApiAsync($"issued_documents/{refund.CreditNoteId}"))!["ei_status"]);
    }

    [Fact]
    public async Task EInvoice_ThatFailsVerificationIsRetriedThenAbandoned()
    {
        await shop.ConnectAsync();
        var orderId = await ExportedOrderAsync();

        // Order 1 fails verification on entity.vat_number. The state is Failed, the error names
        // that field, and a retry is scheduled for later.
        await SendEInvoiceAsync(orderId);
        var record = await shop.RecordAsync(orderId);
        Assert.Equal(FicEInvoiceStatus.Failed, record.EInvoiceState);
        Assert.Contains("entity.vat_number", record.EInvoiceError);
        Assert.True(record.NextAttemptOnUtc > DateTime.UtcNow);

        // With MaxUploadAttempts at 1, the next failed send marks the e-invoice Abandoned instead
        // of scheduling another retry.
        await shop.ConnectAsync(settings => settings.MaxUploadAttempts = 1);
        await SendEInvoiceAsync(orderId);
        Assert.Equal(FicEInvoiceStatus.Abandoned, (await shop.RecordAsync(orderId)).EInvoiceState);
    }

    [Fact]
    public async Task PaymentOnFattureInCloud_MarksTheOrderPaid()
    {
        await shop.ConnectAsync();
        var orderId = await ExportedOrderAsync(3);
        Assert.Equal(FicPaymentStatus.NotPaid, (await shop.RecordAsync(orderId)).PaymentStatus);

        // Marking the document paid remotely and refreshing sets the record to Paid with
        // MarkedPaidOnUtc. It also sets the shop order's own PaymentStatus to Paid.
        await shop.Api.PostAsync($"/_stub/c/{Shop.CompanyId}/issued_documents/{(await shop.RecordAsync(orderId)).DocumentId}/paid", null);
        await shop.PostAsync("/Admin/FattureInCloudOrderSync/RefreshStatus", ("orderId", orderId.ToString()));

        var record = await shop.RecordAsync(orderId);
        Assert.Equal(FicPaymentStatus.Paid, record.PaymentStatus);
        Assert.NotNull(record.MarkedPaidOnUtc);
        Assert.Equal(PaymentStatus.Paid, (await shop.With<IOrderService, Order>(service => service.GetOrderByIdAsync(orderId))).PaymentStatus);
    }

    [Fact]
    public async Task Delivery_AttachesThePdfToTheOrderAndEmailsIt()
    {
        await shop.ConnectAsync(settings => (settings.AddInvoiceToOrderNotes, settings.SendInvoiceEmail) = (true, true));
        var orderId = await ExportedOrderAsync();
        // The export alone leaves DocumentStatus Pending. Delivery happens only in the
        // TrySendDocumentAsync call below.
        Assert.Equal(FicDocumentStatus.Pending, (await shop.RecordAsync(orderId)).DocumentStatus);

        var record = await shop.RecordAsync(orderId);
        // The argument array is null, the record, true, settings and connection, in that order.
        await shop.BehindLicenceCheckAsync<object>(record.StoreId, "TrySendDocumentAsync", (settings, connection) => [null, record, true, settings, connection]);

        // Delivery marks the record Sent. It adds exactly one order note that is shown to the
        // customer and has a download. It also queues an email, the newest one, with an attachment
        // file that exists on disk. Only the first 21 characters of the email body are compared.
        Assert.Equal(FicDocumentStatus.Sent, (await shop.RecordAsync(orderId)).DocumentStatus);
        var notes = await shop.With<IOrderService, IList<OrderNote>>(service => service.GetOrderNotesByOrderIdAsync(orderId));
        Assert.Single(notes, note => note.DisplayToCustomer && note.DownloadId > 0);
        var email = await shop.With<IRepository<QueuedEmail>, QueuedEmail>(emails => Task.FromResult(emails.Table.OrderByDescending(row => row.Id).First()));
        Assert.Equal(("mario.rossi@example.com", "<p>Hello Mario Rossi,"), (email.To, email.Body[..21]));
        Assert.True(File.Exists(email.AttachmentFilePath));
        // DownloadInvoice answers with the application/pdf content type.
        var pdf = await shop.Admin.GetAsync($"/Admin/FattureInCloudOrderSync/DownloadInvoice?orderId={orderId}");
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType!.MediaType);
    }
}
