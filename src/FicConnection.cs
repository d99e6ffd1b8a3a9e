/*
 * Holds one store's Fatture in Cloud connection: company, OAuth tokens, client credentials, auth
 * mode, and a pluggable refresh callback, plus two readiness checks on token and company.
 */
using MelveVo.Plugin.Misc.FattureInCloud.Domain;

namespace MelveVo.Plugin.Misc.FattureInCloud;

public class FicConnection
{
    public int StoreId { get; set; }
    public int CompanyId { get; set; }
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public DateTime? AccessTokenExpiresOnUtc { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public FicAuthMode AuthMode { get; set; }
    /// <summary>
    /// Callback that receives this same instance, so it can write new token values into it; the
    /// bool result reports whether the refresh succeeded.
    /// </summary>
    public Func<FicConnection, Task<bool>> TokenRefresher { get; set; }
    public bool HasToken => !string.IsNullOrWhiteSpace(AccessToken);
    public bool HasCompany => CompanyId > 0;
}
