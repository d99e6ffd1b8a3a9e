/*
 * Asks a remote licence server whether this store may use the plugin, and keeps the answer for the
 * life of the instance. GetLicenseStatusAsync posts the saved serial number and the store URL
 * once, turns the answer into a LicenseStatus and caches it. The message, renewal and refresh
 * methods read or reset that cached status and the errors gathered from server calls.
 */
using System.Net.Http.Json;
using Nop.Core;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.FattureInCloud;

/// <summary>
/// Licence service of the plugin: the licence server alone grants a licence for the saved serial number, or a trial
/// period, to this store's URL. Whatever it does not grant counts as not granted.
/// </summary>
public class TestDataPlugin
{
    /// <summary>environment variable that points the plugin at the licence server</summary>
    public const string LicenseServerVariable = "FIC_LICENSE_SERVER_URL";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingService _settingService;
    private readonly IWebHelper _webHelper;
    /// <summary>
    /// Errors pile up across calls; only RenewTrialPeriodAsync and RefreshRegisterAsync clear them.
    /// </summary>
    private readonly List<string> _errors = new();
    private DateTime? _trialEndUtc;
    /// <summary>
    /// Null until the first verification; once it is set, status calls return it without contacting
    /// the server.
    /// </summary>
    private LicenseStatus? _status;

    public TestDataPlugin(IHttpClientFactory httpClientFactory, ISettingService settingService, IWebHelper webHelper)
    {
        _httpClientFactory = httpClientFactory;
        _settingService = settingService;
        _webHelper = webHelper;
    }

    /// <summary>
    /// A non-empty environment variable replaces the built-in address; the trailing slash is
    /// trimmed so that paths starting with "/" join with a single slash.
    /// </summary>
    private static string ServerUrl => (Environment.GetEnvironmentVariable(LicenseServerVariable) is { Length: > 0 } url ? url : "https://plugins.example").TrimEnd('/');

    /// <summary>
    /// Sends a request to the licence server: the answer when it grants it, otherwise null, with the error kept.
    /// </summary>
    private async Task<LicenseAnswer> AskServerAsync(string path, object request)
    {
        try
        {
            using var response = await _httpClientFactory.CreateClient().PostAsJsonAsync(ServerUrl + path, request);
            // A body that is not JSON makes this throw, and the catch below records it as a
            // no-answer error.
            var answer = await response.Content.ReadFromJsonAsync<LicenseAnswer>();
            if (response.IsSuccessStatusCode && answer != null)
                return answer;

            // A refusal keeps the server's own error text when there is one; otherwise it keeps
            // the HTTP code, as in "The licence server answered 403."
            _errors.Add(answer?.Error ?? $"The licence server answered {(int)response.StatusCode}.");
        }
        catch (Exception exception)
        {
            _errors.Add("The licence server gave no answer: " + exception.Message);
        }

        return null;
    }

    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        if (_status.HasValue)
            return _status.Value;

        var serialNumber = (await _settingService.LoadSettingAsync<FattureInCloudSettings>()).SerialNumber?.Trim();
        var answer = await AskServerAsync("/api/licence/verify", new { serialNumber, storeUrl = await GetStoreUrlAsync(), plugin = PluginLog.SystemName });
        _trialEndUtc = answer?.TrialEndUtc;
        // Only Registered or Expired from the server is taken as is; any other answer, or none,
        // falls back to the trial end. With no answer, _trialEndUtc is null, the comparison below
        // is false and the status is TrialExpired. A future trial end gives Unregistered with a
        // blank serial and BadSerialNumber otherwise.
        if (Enum.TryParse<LicenseStatus>(answer?.Status, true, out var status) && status is LicenseStatus.Registered or LicenseStatus.Expired)
            _status = status;
        else if (_trialEndUtc > DateTime.UtcNow)
            _status = string.IsNullOrEmpty(serialNumber) ? LicenseStatus.Unregistered : LicenseStatus.BadSerialNumber;
        else
            _status = LicenseStatus.TrialExpired;

        return _status.Value;
    }

    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var status = await GetLicenseStatusAsync();
        var answer = string.Join(" ", _errors);

        // Registered gives no message; Unregistered and any other status fall to the plain trial
        // text.
        return status switch
        {
            LicenseStatus.Registered => null,
            LicenseStatus.Expired => "The licence of the Fatture in Cloud plugin has expired. " + answer,
            LicenseStatus.TrialExpired => (_trialEndUtc.HasValue ? $"The trial period ended on {GetTrialPeriodEnd()}" : "The licence server granted no licence and no trial period to this store")
                + ": exports stop until it accepts a serial number. " + answer,
            LicenseStatus.BadSerialNumber => $"The licence server refused the serial number. Trial version until {GetTrialPeriodEnd()}. " + answer,
            _ => $"Trial version of the Fatture in Cloud plugin until {GetTrialPeriodEnd()}."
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
        _errors.Clear();
        var answer = await AskServerAsync("/api/licence/trial", new { storeUrl = await GetStoreUrlAsync(), plugin = PluginLog.SystemName });
        // An answer without a trial end counts as a refusal; the generic error is added only when
        // the call recorded none.
        if (answer?.TrialEndUtc is null)
        {
            if (!_errors.Any())
                _errors.Add("The licence server did not renew the trial period.");
            return false;
        }

        (_status, _trialEndUtc) = (null, answer.TrialEndUtc);
        // The cached status was just cleared, so the next status call asks the server again, and
        // its answer replaces this trial end.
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
        // Clearing the cache first makes the status call below contact the server instead of
        // returning the old result.
        _status = null;
        _errors.Clear();
        await GetLicenseStatusAsync();
    }

    private class LicenseAnswer
    {
        public string Status { get; set; }
        public DateTime? TrialEndUtc { get; set; }
        public string Error { get; set; }
    }
}
