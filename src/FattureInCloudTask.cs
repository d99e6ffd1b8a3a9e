/*
 * Runs as a nopCommerce scheduled task that first confirms the plugin is installed, then exports
 * orders and finally prunes old integration log records.
 */
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.FattureInCloud;

public class FattureInCloudTask : IScheduleTask
{
    private readonly IPluginService _pluginService;
    private readonly IFattureInCloudService _fattureInCloudService;
    private readonly IFicLogService _logService;
    private readonly ILogger _logger;

    public FattureInCloudTask(IPluginService pluginService, IFattureInCloudService fattureInCloudService, IFicLogService logService, ILogger logger)
    {
        _pluginService = pluginService;
        _fattureInCloudService = fattureInCloudService;
        _logService = logService;
        _logger = logger;
    }

    /// <summary>
    /// Each stage has its own try block, so an export failure is logged and the log cleanup still
    /// runs; only a failed or negative install check ends the run early.
    /// </summary>
    public async Task ExecuteAsync()
    {
        try
        {
            var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName, LoadPluginsMode.InstalledOnly);
            // A missing descriptor, or one not marked installed, returns without logging and skips
            // both later stages.
            if (descriptor is null || !descriptor.Installed)
                return;
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync(PluginLog.SystemName, ex);
            return;
        }

        try
        {
            await _fattureInCloudService.ExportOrdersAsync(null, false);
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync(PluginLog.SystemName, ex);
        }

        try
        {
            await _logService.DeleteOldRecordsAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync(PluginLog.SystemName2, ex);
        }
    }
}
