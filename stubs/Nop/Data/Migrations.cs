// Stand-in for nopCommerce (not the real framework): migration attribute and process type.
using System.Globalization;
using FluentMigrator;

namespace Nop.Data.Migrations;

public enum MigrationProcessType
{
    NoMatter,
    Installation,
    Update
}

/// <summary>A FluentMigrator migration whose version is the given date ("yyyy/MM/dd HH:mm:ss:fffffff") in ticks.</summary>
public class NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess)
    : MigrationAttribute(ToVersion(dateTime), description)
{
    public MigrationProcessType TargetMigrationProcess { get; } = targetMigrationProcess;

    private static long ToVersion(string dateTime) =>
        DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks;
}
