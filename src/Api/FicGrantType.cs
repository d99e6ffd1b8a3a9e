namespace MelveVo.Plugin.Misc.FattureInCloud.Api;

/// <summary>
/// OAuth 2.0 grant types sent to the token endpoint.
/// </summary>
public static class FicGrantType
{
    public const string AuthorizationCode = "authorization_code";
    public const string RefreshToken = "refresh_token";
}
