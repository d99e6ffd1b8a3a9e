using System.Net.Http;
using System.Text.Json;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using Nop.Services.Common;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

public partial class FattureInCloudService : IFattureInCloudService
{
    public async Task<(bool, string)> ConnectAsync(int storeScope = 0)
    {
        var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(storeScope);

        var storeId = (await _ficTokenService.GetTokenAsync(storeScope)).StoreId;
        if (storeScope > 0 && storeId == 0)
            return (false, "Plugins.MelveVo.FattureInCloud.Store.NotOverriden");

        if (storeScope == 0)
        {
            settings.ManualAccessToken = string.Empty;
            await _settingService.SaveSettingAsync(settings, setting => setting.ManualAccessToken, 0, false);

            await _ficTokenService.SaveTokenAsync(0, string.Empty, string.Empty);
            await SaveCompanyAsync(0, null, null);
        }
        else
        {
            await _settingService.DeleteSettingAsync(settings, setting => setting.ManualAccessToken, storeScope);

            await _ficTokenService.DeleteTokenAsync(storeScope);

            await _settingService.DeleteSettingAsync(settings, setting => setting.CompanyId, storeScope);
            await _settingService.DeleteSettingAsync(settings, setting => setting.CompanyName, storeScope);
            await _settingService.DeleteSettingAsync(settings, setting => setting.CompanyVatNumber, storeScope);
            await _settingService.DeleteSettingAsync(settings, setting => setting.CompanyPlan, storeScope);

            await _settingService.DeleteSettingAsync(settings, setting => setting.LicenseExpireOnUtc, storeScope);

            await _settingService.DeleteSettingAsync(settings, setting => setting.EInvoiceFunction, storeScope);

            await _settingService.DeleteSettingAsync(settings, setting => setting.ConnectionCheckedOnUtc, storeScope);
        }

        await _settingService.ClearCacheAsync();

        await ClearCacheAsync();

        await _logService.LogAsync(settings, storeScope, FicLogType.Connection, FicLogLevel.Success,
            storeScope == 0 ? "Connection with Fatture in cloud has been removed" : "Connection with Fatture in cloud has been re-established");

        return new(true, null);
    }
}
