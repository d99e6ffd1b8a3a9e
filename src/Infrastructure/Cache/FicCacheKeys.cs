using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.FattureInCloud.Infrastructure.Cache;

public static class FicCacheKeys
{
    public const string FicPrefix = "MelveVo.FattureInCloud.Fic.";
    public const string TaxMappingPrefix = "MelveVo.FattureInCloud.TaxMapping.";

    public static CacheKey VatTypesCacheKey => new(FicPrefix + "VatTypes");
    public static CacheKey PaymentMethodsCacheKey => new(FicPrefix + "PaymentMethods");
    public static CacheKey PaymentAccountsCacheKey => new(FicPrefix + "PaymentAccounts");
    public static CacheKey PreCreateInfoCacheKey => new(FicPrefix + "PreCreateInfo");
    public static CacheKey CompaniesCacheKey => new(FicPrefix + "Companies");
    public static CacheKey ClientIdCacheKey => new(FicPrefix + "ClientId");
    public static CacheKey ProductIdCacheKey => new(FicPrefix + "ProductId");
    public static CacheKey OAuthStateCacheKey => new(FicPrefix + "OAuthState");
    public static CacheKey TaxMappingAllCacheKey => new(TaxMappingPrefix + "All");
}
