using FluentMigrator;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.FattureInCloud.Data;

/// <summary>
/// Migrazione che aggiunge la tabella di stato interno del plugin.
/// </summary>
[NopMigration("2026/11/12 20:19:08:2957431", "MelveVo.FattureInCloud state table", MigrationProcessType.NoMatter)]
public class StateMigration : Migration
{
    #region Properties

    private static string TableName => NameCompatibilityManager.GetTableName(typeof(FicState));

    private const string NameStoreIndex = "IX_ZENDATRA_FIC_State_Name_StoreId";

    #endregion

    #region Methods

    public override void Up()
    {
        // Controllo di coerenza: salta la creazione se la tabella esiste già.
        if (!Schema.Table(TableName).Exists())
            Create.TableFor<FicState>();

        // Indice unico (Name + StoreId).
        if (!Schema.Table(TableName).Index(NameStoreIndex).Exists())
            Create.Index(NameStoreIndex).OnTable(TableName)
                .OnColumn("Name").Ascending()
                .OnColumn("StoreId").Ascending()
                .WithOptions().Unique().WithOptions().NonClustered();
    }

    public override void Down()
    {
        // Rimuove la tabella solo se esiste.
        if (Schema.Table(TableName).Exists())
            Delete.Table(TableName);
    }

    #endregion
}
