/*
 * Creates the plugin's order sync, refund sync, log and tax mapping tables, along with their
 * indexes, as a nopCommerce migration built on FluentMigrator. Up checks for each table and each
 * named index before creating it, so a schema that is partly built is completed rather than
 * failing on objects that already exist. Tables are resolved to physical names once, through the
 * properties below, and that same name is used for both the existence check and the index target.
 * Down reverses only part of Up.
 */
using FluentMigrator;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.FattureInCloud.Data;

/// <summary>
/// Migrazione dello schema del plugin.
/// </summary>
[NopMigration("2026/10/18 09:00:00:0000000", "MelveVo.FattureInCloud base schema", MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
    #region Properties

    /// <summary>
    /// Each name comes from the entity type through NameCompatibilityManager, the same mapping that
    /// Create.TableFor uses, so existence checks and index targets point at the tables actually
    /// created.
    /// </summary>
    private static string OrderSyncTable => NameCompatibilityManager.GetTableName(typeof(FicOrderSync));
    private static string RefundSyncTable => NameCompatibilityManager.GetTableName(typeof(FicRefundSync));
    private static string LogTable => NameCompatibilityManager.GetTableName(typeof(FicLog));
    private static string TaxMappingTable => NameCompatibilityManager.GetTableName(typeof(FicTaxMapping));

    // Nomi stabili degli indici.
    private const string OrderSyncOrderIdIndex = "IX_ZENDATRA_FIC_OrderSync_OrderId";
    /// <summary>
    /// Index names are fixed strings because later runs find indexes by name; renaming a constant
    /// would make its check fail and add a second index beside the old one.
    /// </summary>
    private const string OrderSyncStoreIdStatusIndex = "IX_ZENDATRA_FIC_OrderSync_StoreId_StatusId";
    private const string OrderSyncStoreIdDocStatusIndex = "IX_ZENDATRA_FIC_OrderSync_StoreId_DocumentStatusId";
    private const string OrderSyncDocumentIdIndex = "IX_ZENDATRA_FIC_OrderSync_DocumentId";
    private const string OrderSyncStoreIdEInvoiceStatusIndex = "IX_ZENDATRA_FIC_OrderSync_StoreId_EInvoiceStatusId";
    private const string RefundSyncOrderIdIndex = "IX_ZENDATRA_FIC_RefundSync_OrderId";
    private const string RefundSyncStoreIdStatusIndex = "IX_ZENDATRA_FIC_RefundSync_StoreId_StatusId";
    private const string RefundSyncCreditNoteIdIndex = "IX_ZENDATRA_FIC_RefundSync_CreditNoteId";
    private const string LogCreatedOnUtcIndex = "IX_ZENDATRA_FIC_Log_CreatedOnUtc";
    private const string LogOrderIdIndex = "IX_ZENDATRA_FIC_Log_OrderId";

    #endregion

    #region Methods

    /// <summary>
    /// All four tables are created before any index, since each index check and Create.Index call
    /// needs its table to exist already.
    /// </summary>
    public override void Up()
    {
        // Controlli di coerenza: la migrazione è idempotente, quindi si salta ogni tabella che esiste già.
        if (!Schema.Table(OrderSyncTable).Exists())
            Create.TableFor<FicOrderSync>();

        if (!Schema.Table(RefundSyncTable).Exists())
            Create.TableFor<FicRefundSync>();

        if (!Schema.Table(LogTable).Exists())
            Create.TableFor<FicLog>();

        if (!Schema.Table(TaxMappingTable).Exists())
            Create.TableFor<FicTaxMapping>();

        // Indici di FicOrderSync.
        if (!Schema.Table(OrderSyncTable).Index(OrderSyncOrderIdIndex).Exists())
            Create.Index(OrderSyncOrderIdIndex).OnTable(OrderSyncTable)
                .OnColumn(nameof(FicOrderSync.OrderId)).Ascending()
                .WithOptions().Unique().WithOptions().NonClustered();

        // The composite indexes lead with StoreId, so a filter on StoreId alone, or on StoreId
        // plus the status column, can use the same index.
        if (!Schema.Table(OrderSyncTable).Index(OrderSyncStoreIdStatusIndex).Exists())
            Create.Index(OrderSyncStoreIdStatusIndex).OnTable(OrderSyncTable)
                .OnColumn(nameof(FicOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(FicOrderSync.StatusId)).Ascending()
                .WithOptions().NonClustered();

        if (!Schema.Table(OrderSyncTable).Index(OrderSyncStoreIdDocStatusIndex).Exists())
            Create.Index(OrderSyncStoreIdDocStatusIndex).OnTable(OrderSyncTable)
                .OnColumn(nameof(FicOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(FicOrderSync.DocumentStatusId)).Ascending()
                .WithOptions().NonClustered();

        if (!Schema.Table(OrderSyncTable).Index(OrderSyncStoreIdEInvoiceStatusIndex).Exists())
            Create.Index(OrderSyncStoreIdEInvoiceStatusIndex).OnTable(OrderSyncTable)
                .OnColumn(nameof(FicOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(FicOrderSync.EInvoiceStatusId)).Ascending()
                .WithOptions().NonClustered();

        // DocumentId is indexed without Unique, unlike OrderId above, so several sync rows may
        // carry the same document id without an insert failing.
        if (!Schema.Table(OrderSyncTable).Index(OrderSyncDocumentIdIndex).Exists())
            Create.Index(OrderSyncDocumentIdIndex).OnTable(OrderSyncTable)
                .OnColumn(nameof(FicOrderSync.DocumentId)).Ascending()
                .WithOptions().NonClustered();

        // Indici di FicRefundSync.
        if (!Schema.Table(RefundSyncTable).Index(RefundSyncOrderIdIndex).Exists())
            Create.Index(RefundSyncOrderIdIndex).OnTable(RefundSyncTable)
                .OnColumn(nameof(FicRefundSync.OrderId)).Ascending()
                .WithOptions().NonClustered();

        if (!Schema.Table(RefundSyncTable).Index(RefundSyncStoreIdStatusIndex).Exists())
            Create.Index(RefundSyncStoreIdStatusIndex).OnTable(RefundSyncTable)
                .OnColumn(nameof(FicRefundSync.StoreId)).Ascending()
                .OnColumn(nameof(FicRefundSync.StatusId)).Ascending()
                .WithOptions().NonClustered();

        // Every refund index is non-unique, so one order or one credit note id may appear on
        // several refund rows.
        if (!Schema.Table(RefundSyncTable).Index(RefundSyncCreditNoteIdIndex).Exists())
            Create.Index(RefundSyncCreditNoteIdIndex).OnTable(RefundSyncTable)
                .OnColumn(nameof(FicRefundSync.CreditNoteId)).Ascending()
                .WithOptions().NonClustered();

        // Indici di FicLog.
        if (!Schema.Table(LogTable).Index(LogCreatedOnUtcIndex).Exists())
            Create.Index(LogCreatedOnUtcIndex).OnTable(LogTable)
                .OnColumn(nameof(FicLog.CreatedOnUtc)).Descending()
                .WithOptions().NonClustered();

        // The CreatedOnUtc index above is built descending, so a scan ordered from the newest log
        // entry can follow the index without a separate sort.
        if (!Schema.Table(LogTable).Index(LogOrderIdIndex).Exists())
            Create.Index(LogOrderIdIndex).OnTable(LogTable)
                .OnColumn(nameof(FicLog.OrderId)).Ascending()
                .WithOptions().NonClustered();
    }

    /// <summary>
    /// The order and refund sync tables and their indexes survive Down, so running Up again
    /// afterwards creates only the log and tax mapping tables and their indexes, while every other
    /// check finds its object and skips it.
    /// </summary>
    public override void Down()
    {
        // Rimuove solo le tabelle di log e di mappatura IVA; le tabelle di sincronizzazione restano.
        if (Schema.Table(LogTable).Exists())
            Delete.Table(LogTable);

        // Each drop is guarded by an existence check, so Down also succeeds when Up never created
        // this table.
        if (Schema.Table(TaxMappingTable).Exists())
            Delete.Table(TaxMappingTable);
    }

    #endregion
}
