using System;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Configuration;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

public partial class FattureInCloudService : IFattureInCloudService
{
    public async Task<(FicCompany Company, FicCompanyInfo Info, string Error)> SyncCompanyAsync(int storeScope)
    {
        FattureInCloudSettings settings;
        FicConnection connection;

        settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(storeScope);

        if (!(await _tokenService.GetTokenAsync(storeScope)).HasToken)
            return (null, null, "Plugins.FattureInCloud.Errors.NotConnected");

        connection = await GetConnectionAsync(settings, storeScope);

        var userCompaniesResult = await _apiClient.GetUserCompaniesAsync(connection);
        if (!userCompaniesResult.IsSuccess)
        {
            await _logService.LogAsync(
                settings,
                storeScope,
                FicLogType.Connection,
                FicLogLevel.Error,
                "Plugins.FattureInCloud.Errors.UserCompaniesError" + userCompaniesResult.Error,
                userCompaniesResult.FormatDetails());
            return (null, null, userCompaniesResult.Error);
        }

        var userCompanies = FlattenCompanies(userCompaniesResult.Data?.Data?.Companies);
        if (!userCompanies.Any())
        {
            await _logService.LogAsync(
                settings,
                storeScope,
                FicLogType.Connection,
                FicLogLevel.Error,
                "Plugins.FattureInCloud.Errors.AccountWithoutCompanies",
                userCompaniesResult.FormatDetails());
            return (null, null, "Plugins.FattureInCloud.Errors.AccountWithoutCompanies");
        }

        FicCompany selectedCompany = settings.CompanyId > 0 ? userCompanies.FirstOrDefault(item => item.Id == settings.CompanyId) : null;
        if (settings.CompanyId > 0 && selectedCompany == null)
        {
            var errorMessage = $"Plugins.FattureInCloud.Errors.CompanyNotFound {settings.CompanyId} {settings.CompanyName}";
            await _logService.LogAsync(settings, storeScope, FicLogType.Connection, FicLogLevel.Error, errorMessage, userCompaniesResult.FormatDetails());
            await SaveCompanyAsync(storeScope, null, null);
            return (null, null, errorMessage);
        }

        var operationalCompanies = userCompanies.Where(item => !string.Equals(item.Type, "foint", StringComparison.InvariantCultureIgnoreCase)).ToList();
        selectedCompany ??= operationalCompanies.Count == 1 ? operationalCompanies[0] : userCompanies.Count == 1 ? userCompanies[0] : null;
        if (selectedCompany == null)
        {
            await _logService.LogAsync(
                settings,
                storeScope,
                FicLogType.Connection,
                FicLogLevel.Information,
                $"Plugins.FattureInCloud.Information.SelectCompany {userCompanies.Count}",
                userCompaniesResult.FormatDetails());
            return (null, null, null);
        }

        connection.CompanyId = selectedCompany.Id ?? 0;
        var companyInfoResult = await _apiClient.GetCompanyInfoAsync(connection);
        var companyInfo = companyInfoResult.IsSuccess ? companyInfoResult.Data?.Data : null;
        if (!companyInfoResult.IsSuccess)
        {
            await _logService.LogAsync(
                settings,
                storeScope,
                FicLogType.Connection,
                FicLogLevel.Warning,
                "Plugins.FattureInCloud.Warnings.CompanyInfoError" + selectedCompany.Name + ": " + companyInfoResult.Error,
                companyInfoResult.FormatDetails());
        }

        if (selectedCompany.Id != settings.CompanyId)
            await ClearCacheAsync();

        await SaveCompanyAsync(storeScope, selectedCompany, companyInfo);

        await _logService.LogAsync(
            settings,
            storeScope,
            FicLogType.Connection,
            FicLogLevel.Information,
            "Plugins.FattureInCloud.Information.CompanyAssociated" + (companyInfo?.Name ?? selectedCompany.Name) + " " + selectedCompany.Id +
            "; " + "Plugins.FattureInCloud.Information.Plan" + (companyInfo?.FicPlanName ?? selectedCompany.FicPlan ?? "Plugins.FattureInCloud.Common.NA") +
            (string.IsNullOrWhiteSpace(companyInfo?.FicLicenseExpire ?? selectedCompany.FicLicenseExpire) ? string.Empty : "; " + "Plugins.FattureInCloud.Information.LicenseUntil" + (companyInfo?.FicLicenseExpire ?? selectedCompany.FicLicenseExpire)) +
            "; " + "Plugins.FattureInCloud.Information.ElectronicInvoice" + (companyInfo?.PlanInfo?.Functions?.EInvoice == true ? "Plugins.FattureInCloud.Common.True" : "Plugins.FattureInCloud.Common.False") +
            ".",
            userCompaniesResult.FormatDetails() + Environment.NewLine + Environment.NewLine + companyInfoResult.FormatDetails());

        return (selectedCompany, companyInfo, null);
    }
}
