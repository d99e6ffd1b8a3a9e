using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.FattureInCloud.Logger;

/// <summary>
/// Locale resources of the plugin.
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>prefixes of every resource the plugin owns</summary>
    private static readonly string[] Prefixes =
    [
        "Plugins.Misc.FattureInCloud.", "Plugins.Misc.MelveVo.FattureInCloud.", "MelveVo.Plugin.Misc.FattureInCloud.",
        "Admin.MelveVo.Plugin.Misc.FattureInCloud.", "Plugins.ZENDATRA.FIC", "Plugins.FattureInCloud.",
        "Plugins.MelveVo.FattureInCloud.", "Plugins.FileUpload.FattureinCloud."
    ];

    private static readonly Dictionary<string, string> Resources = new()
    {
    };

    public static async Task InstallAsync()
    {
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);
    }

    public static async Task UnInstallAsync()
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        foreach (var prefix in Prefixes)
            await localizationService.DeleteLocaleResourcesAsync(prefix);
    }

    /// <summary>
    /// Writes the resources again; <paramref name="settingsUpdated"/> tells that the stored settings come from an older release.
    /// </summary>
    public static async Task UpdateAsync(bool settingsUpdated)
    {
        await InstallAsync();
    }
}
