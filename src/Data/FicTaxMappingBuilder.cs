/*
 * Maps the tax mapping table's two optional text columns, limiting the VAT type name to 200
 * characters and the document note to 1000.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.FattureInCloud.Data;

public class FicTaxMappingBuilder : NopEntityBuilder<FicTaxMapping>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn(nameof(FicTaxMapping.VatTypeName)).AsString(200).Nullable()
             .WithColumn(nameof(FicTaxMapping.DocumentNote)).AsString(1000).Nullable();
    }
}
