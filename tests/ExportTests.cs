/*
 * Runs whole exports end to end through the shared Shop fixture. Each test calls ConnectAsync
 * first, which resets the settings a previous test may have changed. It then places orders by
 * reordering seeded ones and exports them directly, through admin posts or through the scheduled
 * task. Finally it checks both the local sync record and the document read back from the Fatture
 * in Cloud API. The fixture's database is shared and the tests run one after another, so each test
 * that adds tax mappings deletes them in a finally block.
 */
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Services;

namespace Tests;

[Collection(nameof(Shop))]
public class ExportTests(Shop shop)
{
    [Fact]
    public async Task ExportOrder_CreatesTheInvoiceOnFattureInCloud()
    {
        await shop.ConnectAsync();
        var orderId = await shop.PlaceOrderAsync();

        // Seeded order 1 totals 30.50 gross, and PlaceOrderAsync copies its items, so the uploaded
        // invoice must carry that amount.
        Assert.Equal(FicUploadResult.UploadOutcome.Uploaded, (await shop.ExportAsync(orderId)).Outcome);

        // The record keeps the API document's id and number, which lets DocumentAsync read the
        // created document back through the record.
        var record = await shop.RecordAsync(orderId);
        Assert.Equal(FicSyncStatus.Uploaded, record.Status);
        var document = await shop.DocumentAsync(orderId);
        Assert.Equal("invoice", (string)document!["type"]);
        Assert.Equal(30.50m, (decimal)document["amount_gross"]);
        Assert.Equal(record.DocumentNumber, document["number"]!.ToString());
    }

    [Fact]
    public async Task PaidOrder_IsQueuedByItsEventAndExportedByTheScheduledRun()
    {
        await shop.ConnectAsync();
        var orderId = await shop.PlaceOrderAsync();
        // Under the default OrderPaid trigger, placing the order alone creates no sync record.
        Assert.Null(await shop.RecordAsync(orderId));

        // Marking the order paid fires the trigger event, which queues the order as Pending
        // without uploading it.
        await shop.PostAsync($"/Admin/Order/MarkPaid/{orderId}");
        Assert.Equal(FicSyncStatus.Pending, (await shop.RecordAsync(orderId)).Status);

        // One entry 40 days old and one 1 day old are seeded so the log cleanup done by the
        // scheduled run can be observed: afterwards the old one must be gone and the recent one
        // kept.
        await shop.With<Nop.Data.IRepository<FicLog>>(async log =>
        {
            await log.InsertAsync(new FicLog { Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-40) });
            await log.InsertAsync(new FicLog { Message = "recent", CreatedOnUtc = DateTime.UtcNow.AddDays(-1) });
        });
        // The task run prunes the log but leaves the order Pending, so the upload is left to
        // ExportStoresAsync, which runs each store's export directly.
        await shop.RunTaskAsync();
        var messages = (await shop.With<IFicLogService, Nop.Core.IPagedList<FicLog>>(log => log.SearchAsync())).Select(entry => entry.Message).ToList();
        Assert.Contains("recent", messages);
        Assert.DoesNotContain("old", messages);
        Assert.Equal(FicSyncStatus.Pending, (await shop.RecordAsync(orderId)).Status);

        await shop.ExportStoresAsync();
        Assert.Equal(FicSyncStatus.Uploaded, (await shop.RecordAsync(orderId)).Status);
    }

    [Theory]
    [InlineData(ExportTrigger.OrderPlaced, null)]
    [InlineData(ExportTrigger.OrderShipped, "Ship/{0}")]
    [InlineData(ExportTrigger.OrderCompleted, "SetStatus/{0}?status=Complete")]
    public async Task OrderEvents_QueueTheOrderWhenTheyAreTheTrigger(ExportTrigger trigger, string change)
    {
        // change is the admin route under /Admin/Order/ that fires the trigger, with {0} taking
        // the order id. Null means placing the order is itself the trigger, so the record must
        // already exist.
        await shop.ConnectAsync(settings => settings.ExportTrigger = trigger);
        var orderId = await shop.PlaceOrderAsync();
        if (change != null)
        {
            Assert.Null(await shop.RecordAsync(orderId));
            await shop.PostAsync("/Admin/Order/" + string.Format(change, orderId));
        }

        // Records queued by an order event carry UploadSource.Event as their last source.
        Assert.Equal((FicSyncStatus.Pending, UploadSource.Event), ((await shop.RecordAsync(orderId)).Status, (await shop.RecordAsync(orderId)).LastSource));
    }

    [Fact]
    public async Task BulkQueue_QueuesTheSelectedOrdersWhateverTheTrigger()
    {
        // With the Manual trigger, marking the order paid queues nothing, so the record that
        // follows can only come from the bulk action.
        await shop.ConnectAsync(settings => settings.ExportTrigger = ExportTrigger.Manual);
        var orderId = await shop.PlaceOrderAsync();
        await shop.PostAsync($"/Admin/Order/MarkPaid/{orderId}");
        Assert.Null(await shop.RecordAsync(orderId));

        // selectedIds is a comma-separated list; an extra 0 is sent alongside the real id, and the
        // real order must still end up queued with source Bulk.
        await shop.PostAsync("/Admin/FattureInCloudOrderSync/QueueSelected", ("selectedIds", $"{orderId},0"));

        var record = await shop.RecordAsync(orderId);
        Assert.Equal((FicSyncStatus.Pending, UploadSource.Bulk), (record.Status, record.LastSource));
        // RetrySelected takes record ids, not order ids, and reports in its page how many entries
        // it queued.
        var retried = await shop.PostAsync("/Admin/FattureInCloudOrderSync/RetrySelected", ("selectedIds", record.Id.ToString()));
        Assert.Contains("1 entries queued", await retried.Content.ReadAsStringAsync());

        // This copy of seeded order 4 gets no record of its own, so QueueMissing for store 2 over
        // today's date must pick it up; the test relies on that order landing in store 2.
        var missing = await shop.PlaceOrderAsync(4);
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var queued = await shop.PostAsync("/Admin/FattureInCloudOrderSync/QueueMissing", ("storeId", "2"), ("from", today), ("to", today));
        Assert.Contains("orders queued", await queued.Content.ReadAsStringAsync());
        Assert.Equal(UploadSource.Bulk, (await shop.RecordAsync(missing)).LastSource);
    }

    [Fact]
    public async Task ExportBlockers_SkipCancelledOrdersAndLeaveExcludedPaymentMethodsOut()
    {
        // The test relies on the placed orders using Payments.CheckMoneyOrder, so excluding it
        // must keep the paid order out.
        await shop.ConnectAsync(settings => settings.ExcludedPaymentMethods = "Payments.CheckMoneyOrder");
        var cancelled = await shop.PlaceOrderAsync();
        await shop.PostAsync($"/Admin/Order/SetStatus/{cancelled}?status=Cancelled");
        var excluded = await shop.PlaceOrderAsync();
        await shop.PostAsync($"/Admin/Order/MarkPaid/{excluded}");

        // Exported directly, a cancelled order still gets a record, marked Skipped. The excluded
        // order gets no record at all, even though MarkPaid fired its trigger.
        Assert.Equal(FicUploadResult.UploadOutcome.Skipped, (await shop.ExportAsync(cancelled)).Outcome);
        Assert.Equal(FicSyncStatus.Skipped, (await shop.RecordAsync(cancelled)).Status);
        Assert.Null(await shop.RecordAsync(excluded));
    }

    [Fact]
    public async Task VatTypes_FollowTheCustomerCountryUnlessAMappingSaysOtherwise()
    {
        await shop.ConnectAsync();
        // Seeded orders 2 and 4 differ in customer country; the VAT type ids asserted below are
        // the ones the export picks for each, read from the first item line.
        var intraEu = await shop.PlaceOrderAsync(2);
        var export = await shop.PlaceOrderAsync(4);
        await shop.ExportAsync(intraEu);
        await shop.ExportAsync(export);
        Assert.Equal(9, (int)(await shop.DocumentAsync(intraEu))!["items_list"]![0]!["vat"]!["id"]);
        Assert.Equal(8, (int)(await shop.DocumentAsync(export))!["items_list"]![0]!["vat"]!["id"]);

        // The tuple assignment sets both settings at once. Under the Forfettario regime the
        // configured VAT type 7 replaces the country-based choice, and the ConnectAsync that
        // follows restores the ordinary regime.
        await shop.ConnectAsync(settings => (settings.TaxRegime, settings.ForfettarioVatTypeId) = (TaxRegime.Forfettario, 7));
        var forfettario = await shop.PlaceOrderAsync(4);
        await shop.ExportAsync(forfettario);
        Assert.Equal(7, (int)(await shop.DocumentAsync(forfettario))!["items_list"]![0]!["vat"]!["id"]);
        await shop.ConnectAsync();

        // A mapping created through the admin form for store 0, country 2 and customer type 10
        // must override the country rule for a copy of seeded order 2. Its DocumentNote must also
        // reach the document's notes.
        await shop.PostAsync("/Admin/FattureInCloudTaxMapping/Create", ("StoreId", "0"), ("CountryId", "2"), ("CustomerTypeId", "10"),
            ("VatTypeId", "6"), ("DocumentNote", "Reverse charge"), ("DisplayOrder", "0"));
        // Single() also checks that no mapping is left over from an earlier test.
        var mapping = (await shop.With<IFicTaxMappingService, Nop.Core.IPagedList<FicTaxMapping>>(service => service.GetAllAsync())).Single();
        try
        {
            var mapped = await shop.PlaceOrderAsync(2);
            await shop.ExportAsync(mapped);
            var document = await shop.DocumentAsync(mapped);
            Assert.Equal(6, (int)document!["items_list"]![0]!["vat"]!["id"]);
            Assert.Contains("Reverse charge", (string)document["notes"]);
        }
        finally
        {
            // Deleting in finally keeps the mapping from leaking into later tests even when an
            // assertion fails.
            await shop.PostAsync($"/Admin/FattureInCloudTaxMapping/Delete/{mapping.Id}");
        }

        Assert.Empty(await shop.With<IFicTaxMappingService, Nop.Core.IPagedList<FicTaxMapping>>(service => service.GetAllAsync()));
    }

    [Fact]
    public async Task FailedExport_IsRetriedLaterThenAbandoned()
    {
        // With two attempts allowed, the first failure reschedules the order and the second
        // abandons it.
        await shop.ConnectAsync(settings => settings.MaxUploadAttempts = 2);
        // A store-2 mapping to VAT type 999 makes the upload of a copy of seeded order 4 fail; the
        // test relies on the API rejecting that id.
        await shop.With<IFicTaxMappingService>(service => service.InsertAsync(new FicTaxMapping { StoreId = 2, VatTypeId = 999 }));
        try
        {
            var orderId = await shop.PlaceOrderAsync(4);

            await shop.ExportAsync(orderId);
            var record = await shop.RecordAsync(orderId);
            Assert.Equal((FicSyncStatus.Failed, 1), (record.Status, record.Attempts));
            // A failed record gets a future NextAttemptOnUtc; once Attempts reaches
            // MaxUploadAttempts it becomes Abandoned and the retry time is cleared.
            Assert.True(record.NextAttemptOnUtc > DateTime.UtcNow);

            await shop.ExportAsync(orderId);
            record = await shop.RecordAsync(orderId);
            Assert.Equal((FicSyncStatus.Abandoned, 2), (record.Status, record.Attempts));
            Assert.Null(record.NextAttemptOnUtc);
        }
        finally
        {
            await shop.With<IFicTaxMappingService>(async service => await service.DeleteAsync((await service.GetAllAsync()).Single()));
        }
    }

    [Fact]
    public async Task LostResponse_IsRecoveredByItsMarkerInsteadOfCreatingASecondDocument()
    {
        await shop.ConnectAsync();
        var orderId = await shop.PlaceOrderAsync();
        await shop.ExportAsync(orderId);
        var record = await shop.RecordAsync(orderId);
        var documentId = record.DocumentId;
        // The export writes a 32-character lowercase hex marker into the document subject, and it
        // is taken out here to put the record back into the uncertain state.
        var marker = Regex.Match((string)(await shop.DocumentAsync(orderId))!["subject"], "[0-9a-f]{32}").Value;
        var invoices = (await shop.ApiAsync("issued_documents?type=invoice&per_page=100"))!.AsArray().Count;

        (record.Status, record.DocumentId, record.UncertainSinceUtc, record.UncertainMarker) = (FicSyncStatus.Pending, 0, DateTime.UtcNow.AddMinutes(-1), marker);
        await shop.With<IFicOrderSyncService>(service => service.UpdateAsync(record));
        await shop.ExportAsync(orderId);

        Assert.Equal(documentId, (await shop.RecordAsync(orderId)).DocumentId);
        // The invoice count, read with per_page=100, must not grow, so no second document was
        // created.
        Assert.Equal(invoices, (await shop.ApiAsync("issued_documents?type=invoice&per_page=100"))!.AsArray().Count);
    }

    [Fact]
    public async Task Products_AreCreatedOncePerCodeAndClientsOncePerCustomer()
    {
        // MatchAndCreate makes the export look up catalogue products by item code and create any
        // that are missing.
        await shop.ConnectAsync(settings => settings.ItemSyncMode = ItemSyncMode.MatchAndCreate);
        // Both orders copy seeded order 3, so they share the same products and the same customer.
        var first = await shop.PlaceOrderAsync(3);
        var second = await shop.PlaceOrderAsync(3);

        await shop.ExportAsync(first);
        await shop.ExportAsync(second);

        var products = (await shop.ApiAsync("products?per_page=100"))!.AsArray();
        // Exactly two products exist after two exports, one per code.
        Assert.Equal(["LAM-010", "TAZ-001"], products.Select(product => (string)product!["code"]).Order());
        var items = (await shop.DocumentAsync(second))!["items_list"]!.AsArray();
        // The second document's lines point at those products' ids, compared as sorted lists.
        Assert.Equal(products.Select(product => (int)product!["id"]).Order(), items.Select(item => (int)item!["product_id"]).Order());
        // Both documents name the same client entity, and the client list holds a single client
        // with that customer's email.
        Assert.Equal((int)(await shop.DocumentAsync(first))!["entity"]!["id"], (int)(await shop.DocumentAsync(second))!["entity"]!["id"]);
        Assert.Single((await shop.ApiAsync("entities/clients?per_page=100"))!.AsArray(), client => (string)client!["email"] == "laura.bianchi@example.com");
    }
}
