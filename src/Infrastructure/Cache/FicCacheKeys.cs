/*
 * Holds the plugin's cache key templates. The numbered placeholders are filled with arguments when
 * a concrete key is made for one lookup. Two prefixes group the keys, so every key in a group can
 * be matched by its prefix.
 */
using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.FattureInCloud.Infrastructure.Cache;

public static class FicCacheKeys
{
    public const string FicPrefix = "MelveVo.FattureInCloud.Fic.";
    public const string TaxMappingPrefix = "MelveVo.FattureInCloud.TaxMapping.";

    /// <summary>
    /// Each property uses an expression body, so every access builds a new CacheKey instance rather
    /// than sharing one.
    /// </summary>
    public static CacheKey VatTypesCacheKey => new(FicPrefix + "VatTypes.{0}.{1}");
    public static CacheKey PaymentMethodsCacheKey => new(FicPrefix + "PaymentMethods.{0}.{1}");
    public static CacheKey PaymentAccountsCacheKey => new(FicPrefix + "PaymentAccounts.{0}.{1}");
    public static CacheKey PreCreateInfoCacheKey => new(FicPrefix + "PreCreateInfo.{0}.{1}.{2}");
    public static CacheKey CompaniesCacheKey => new(FicPrefix + "Companies.{0}");
    public static CacheKey ClientIdCacheKey => new(FicPrefix + "ClientId.{0}.{1}");
    public static CacheKey ProductIdCacheKey => new(FicPrefix + "ProductId.{0}.{1}");
    public static CacheKey OAuthStateCacheKey => new(FicPrefix + "OAuthState.{0}");
    /// <summary>
    /// This template has no placeholder, so it always names one single entry.
    /// </summary>
    public static CacheKey LastConnectionErrorCacheKey => new(FicPrefix + "LastConnectionError");
    public static CacheKey TaxMappingAllCacheKey => new(TaxMappingPrefix + "All");
}
