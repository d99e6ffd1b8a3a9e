/*
 * Declares column sizes and nullability for the refund sync entity's table, following the order
 * sync layout but without a currency column.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.FattureInCloud.Data;

public class FicRefundSyncBuilder : NopEntityBuilder<FicRefundSync>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Amount is the only required column, stored as decimal(18,4); UncertainMarker uses the
        // shared length constant, so a marker fits either table.
        table.WithColumn(nameof(FicRefundSync.Amount)).AsDecimal(18, 4)
             .WithColumn(nameof(FicRefundSync.CreditNoteNumber)).AsString(100).Nullable()
             .WithColumn(nameof(FicRefundSync.Numeration)).AsString(50).Nullable()
             .WithColumn(nameof(FicRefundSync.EInvoiceStatus)).AsString(50).Nullable()
             .WithColumn(nameof(FicRefundSync.EInvoiceError)).AsString(4000).Nullable()
             .WithColumn(nameof(FicRefundSync.UncertainMarker)).AsString(FattureInCloudDefaults.MarkerLength).Nullable()
             .WithColumn(nameof(FicRefundSync.LastError)).AsString(4000).Nullable();
    }
}
