/*
 * Declares column sizes and nullability for the order sync entity's table, which the nopCommerce
 * data layer applies when it creates the schema.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.FattureInCloud.Data;

public class FicOrderSyncBuilder : NopEntityBuilder<FicOrderSync>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // DocumentTotal is the only required column here; decimal(18,4) keeps four decimal places,
        // as in 1234.5678. Error texts longer than 4000 characters will not fit.
        table.WithColumn(nameof(FicOrderSync.DocumentNumber)).AsString(100).Nullable()
             .WithColumn(nameof(FicOrderSync.Numeration)).AsString(50).Nullable()
             .WithColumn(nameof(FicOrderSync.DocumentTotal)).AsDecimal(18, 4)
             .WithColumn(nameof(FicOrderSync.CurrencyCode)).AsString(10).Nullable()
             .WithColumn(nameof(FicOrderSync.EInvoiceStatus)).AsString(50).Nullable()
             .WithColumn(nameof(FicOrderSync.EInvoiceError)).AsString(4000).Nullable()
             .WithColumn(nameof(FicOrderSync.UncertainMarker)).AsString(FattureInCloudDefaults.MarkerLength).Nullable()
             .WithColumn(nameof(FicOrderSync.LastError)).AsString(4000).Nullable();
    }
}
