using System.Net.Http.Json;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Nop.Core;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.FattureInCloud;

/// <summary>
/// Licence service of the plugin: a trial period from the first check on, then a serial number
/// that only the licence server can accept.
/// </summary>
public class TestDataPlugin
{
    /// <summary>environment variable that points the plugin at the licence server</summary>
    public const string LicenseServerVariable = "FIC_LICENSE_SERVER_URL";

    /// <summary>length of the trial period</summary>
    public const int TrialDays = 30;

    private const string TrialStartStateName = "TrialStartedOnUtc";

    private readonly IFicStateService _stateService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingService _settingService;
    private readonly IWebHelper _webHelper;
    private readonly List<string> _errors = new();
    private DateTime? _trialEndUtc;
    private LicenseStatus? _serverStatus;

    public TestDataPlugin(IFicStateService stateService, IHttpClientFactory httpClientFactory, ISettingService settingService, IWebHelper webHelper)
    {
        _stateService = stateService;
        _httpClientFactory = httpClientFactory;
        _settingService = settingService;
        _webHelper = webHelper;
    }

    private static string ServerUrl => (Environment.GetEnvironmentVariable(LicenseServerVariable) is { Length: > 0 } url ? url : "https://plugins.example").TrimEnd('/');

    private async Task<DateTime> GetTrialEndAsync()
    {
        var startedOnUtc = await _stateService.GetValueAsync<DateTime?>(TrialStartStateName, 0);
        if (!startedOnUtc.HasValue)
        {
            startedOnUtc = DateTime.UtcNow;
            await _stateService.SetValueAsync(TrialStartStateName, startedOnUtc, 0);
        }

        _trialEndUtc = startedOnUtc.Value.AddDays(TrialDays);
        return _trialEndUtc.Value;
    }

    /// <summary>
    /// Sends a request to the licence server; the answer is the status it grants, or the error it gives.
    /// </summary>
    private async Task<(LicenseStatus? Status, string Error)> AskServerAsync(string path, object request)
    {
        try
        {
            using var response = await _httpClientFactory.CreateClient().PostAsJsonAsync(ServerUrl + path, request);
            var answer = await response.Content.ReadFromJsonAsync<LicenseAnswer>();
            if (response.IsSuccessStatusCode && Enum.TryParse<LicenseStatus>(answer?.Status, true, out var status))
                return (status, null);

            return (null, answer?.Error ?? $"The licence server answered {(int)response.StatusCode}.");
        }
        catch (Exception exception)
        {
            return (null, "The licence server could not be reached: " + exception.Message);
        }
    }

    private async Task<LicenseStatus> VerifyAsync(string serialNumber)
    {
        var (status, error) = await AskServerAsync("/api/licence/verify",
            new { serialNumber, storeUrl = await GetStoreUrlAsync(), plugin = PluginLog.SystemName });
        if (error != null)
            _errors.Add(error);

        return status ?? (error.StartsWith("The licence server could not", StringComparison.Ordinal) ? LicenseStatus.ContactToSupport : LicenseStatus.BadSerialNumber);
    }

    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        var trialEndUtc = await GetTrialEndAsync();
        var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>();
        if (!string.IsNullOrWhiteSpace(settings.SerialNumber))
        {
            _serverStatus ??= await VerifyAsync(settings.SerialNumber.Trim());
            if (_serverStatus is LicenseStatus.Registered or LicenseStatus.Expired)
                return _serverStatus.Value;
        }

        return DateTime.UtcNow > trialEndUtc ? LicenseStatus.TrialExpired : _serverStatus ?? LicenseStatus.Unregistered;
    }

    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var status = await GetLicenseStatusAsync();
        var trialEnd = GetTrialPeriodEnd();

        return status switch
        {
            LicenseStatus.Registered => null,
            LicenseStatus.Expired => "The licence of the Fatture in Cloud plugin has expired.",
            LicenseStatus.TrialExpired => $"The trial period of the Fatture in Cloud plugin ended on {trialEnd}: enter a valid serial number.",
            LicenseStatus.BadSerialNumber => $"The licence server refused the serial number. Trial version until {trialEnd}.",
            LicenseStatus.ContactToSupport => $"The serial number could not be verified: {string.Join(" ", _errors)} Trial version until {trialEnd}.",
            _ => $"Trial version of the Fatture in Cloud plugin until {trialEnd}."
        };
    }

    public Task<string> GetStoreUrlAsync()
    {
        return Task.FromResult(_webHelper.GetStoreLocation());
    }

    public string GetTrialPeriodEnd()
    {
        return _trialEndUtc?.ToString(FattureInCloudDefaults.DateFormat) ?? string.Empty;
    }

    /// <summary>
    /// Asks the licence server for a new trial period.
    /// </summary>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        var (status, error) = await AskServerAsync("/api/licence/trial",
            new { storeUrl = await GetStoreUrlAsync(), plugin = PluginLog.SystemName });
        if (error != null || status != LicenseStatus.Unregistered)
        {
            _errors.Add(error ?? "The licence server did not renew the trial period.");
            return false;
        }

        await _stateService.SetValueAsync(TrialStartStateName, (DateTime?)DateTime.UtcNow, 0);
        return true;
    }

    public bool HasErrors()
    {
        return _errors.Any();
    }

    public IEnumerable<string> GetErrors()
    {
        return _errors;
    }

    /// <summary>
    /// Verifies again the serial number just saved.
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        _serverStatus = null;
        _errors.Clear();
        await GetLicenseStatusAsync();
    }

    private class LicenseAnswer
    {
        public string Status { get; set; }
        public string Error { get; set; }
    }
}
