// Stand-in for nopCommerce (not the real framework): migration attribute and process type.
using System.Globalization;
using FluentMigrator;

namespace Nop.Data.Migrations;

public enum MigrationProcessType
{
    NoMatter
}

/// <summary>
/// A FluentMigrator migration whose version is the given date ("yyyy/MM/dd HH:mm:ss:fffffff") in ticks; the stand-in runs
/// every migration whatever its process type.
/// </summary>
public class NopMigrationAttribute : MigrationAttribute
{
    public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess)
        : base(ToVersion(dateTime), description)
    {
    }

    private static long ToVersion(string dateTime) =>
        DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks;
}
