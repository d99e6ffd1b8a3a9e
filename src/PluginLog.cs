/*
 * Holds the shared name strings and release markers used across the plugin, such as the log source
 * names the scheduled task writes errors under.
 */
namespace MelveVo.Plugin.Misc.FattureInCloud;

public static class PluginLog
{
    public static string SystemName => "FattureInCloud";
    public static string SystemName2 => "Plugin.Misc.FattureInCloud";
    public static string SystemName2All => "Plugin.Misc.FattureInCloud.*";
    public static string SystemName3 => "Misc.FattureInCloud";
    public static string Folder => "Plugin.Misc.FattureInCloud";
    public static DateTime NopCommerceReleaseDate => new(2025, 10, 20);
    public const int ReleaseVersion = 101;
}
