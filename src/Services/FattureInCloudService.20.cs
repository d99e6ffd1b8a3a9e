using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

public partial class FattureInCloudService : IFattureInCloudService
{
    #region Methods

    public async Task UpdateCompanyAsync(FicCompany company, FicCompanyInfo info, int storeScope = 0)
    {
        var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(storeScope);

        var isOverridden = storeScope > 0 && await _settingService.SettingExistsAsync(settings, s => s.CompanyId, storeScope);

        var originalStoreId = isOverridden ? storeScope : (await _httpClient.GetTokenAsync(storeScope)).StoreId;

        settings.CompanyId = company?.Id ?? 0;
        settings.CompanyName = info?.Name ?? company?.Name ?? string.Empty;
        settings.CompanyVatNumber = info?.VatNumber ?? company?.VatNumber ?? string.Empty;
        settings.CompanyPlan = info?.FicPlanName ?? company?.FicPlan ?? string.Empty;

        var licenseExpiringOn = info?.FicLicenseExpire ?? company?.FicLicenseExpire;

        var licenseParsedDate = FicHttpClient.ParseDate(licenseExpiringOn);

        settings.LicenseExpireOnUtc = licenseParsedDate != null ? DateTime.SpecifyKind(licenseParsedDate.Value, DateTimeKind.Utc) : null;
        settings.EInvoiceFunction = info?.PlanInfo?.Functions?.EInvoice ?? false;
        settings.ConnectionCheckedOnUtc = company != null ? DateTime.UtcNow : null;

        await _settingService.SaveSettingAsync(settings, s => s.CompanyId, originalStoreId, false);
        await _settingService.SaveSettingAsync(settings, s => s.CompanyName, originalStoreId, false);
        await _settingService.SaveSettingAsync(settings, s => s.CompanyVatNumber, originalStoreId, false);
        await _settingService.SaveSettingAsync(settings, s => s.CompanyPlan, originalStoreId, false);
        await _settingService.SaveSettingAsync(settings, s => s.LicenseExpireOnUtc, originalStoreId, false);
        await _settingService.SaveSettingAsync(settings, s => s.EInvoiceFunction, originalStoreId, false);
        await _settingService.SaveSettingAsync(settings, s => s.ConnectionCheckedOnUtc, originalStoreId, false);

        await _settingService.ClearCacheAsync();
    }

    #endregion
}
