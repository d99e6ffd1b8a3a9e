/*
 * Holds a store's OAuth tokens and access-token expiry; HasToken needs only a non-blank access
 * token.
 */
namespace MelveVo.Plugin.Misc.FattureInCloud;

public class FicToken
{
    public int StoreId { get; set; }
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public DateTime? AccessTokenExpiresOnUtc { get; set; }
    public bool HasToken => !string.IsNullOrWhiteSpace(AccessToken);
}
