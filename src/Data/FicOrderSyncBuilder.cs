using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.FattureInCloud.Data;

public class FicOrderSyncBuilder : NopEntityBuilder<FicOrderSync>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn(nameof(FicOrderSync.OrderStatus)).AsString(50).Nullable()
             .WithColumn(nameof(FicOrderSync.CustomOrderNumber)).AsString(100).Nullable()
             .WithColumn(nameof(FicOrderSync.PaymentStatus)).AsString(50).Nullable()
             .WithColumn(nameof(FicOrderSync.OrderTotal)).AsDecimal(18, 4)
             .WithColumn(nameof(FicOrderSync.CurrencyCode)).AsString(10).Nullable()
             .WithColumn(nameof(FicOrderSync.CustomerEmail)).AsString(200).Nullable()
             .WithColumn(nameof(FicOrderSync.FicDocumentType)).AsString(64).Nullable()
             .WithColumn(nameof(FicOrderSync.SyncError)).AsString(4000).Nullable();
    }
}
