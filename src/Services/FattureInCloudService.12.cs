using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services
{
    /// <summary>Provides the default Fatture in Cloud service implementation.</summary>
    /// <param name="apiService">Service used to call the Fatture in Cloud API.</param>
    /// <param name="cacheService">Service used to read and remove cache entries.</param>
    /// <param name="logService">Service used to persist logs.</param>
    /// <param name="requestLogService">Service used to persist request logs.</param>
    /// <param name="repository">Repository used to store OAuth tokens.</param>
    /// <param name="settingService">Service used to load and save plugin settings.</param>
    public partial class FattureInCloudService(
        IFattureInCloudAPIService apiService,
        IStaticCacheManager cacheService,
        IFicLogService logService,
        IFicRequestLogService requestLogService,
        IFattureInCloudTokenRepository repository, ISettingService settingService) : IFattureInCloudService
    {
        #region Methods

        /// <summary>Completes the OAuth authorization by exchanging the returned code for tokens.</summary>
        /// <param name="state">The OAuth state value returned by the authorization server.</param>
        /// <param name="code">The authorization code returned by the authorization server.</param>
        /// <returns>
        /// Whether the authorization succeeded, a message for the user, and whether the state was invalid.
        /// </returns>
        public async Task<(bool Success, string Message, bool InvalidState)> ProcessOAuthCallbackAsync(string state, string code)
        {
            if (string.IsNullOrWhiteSpace(state) || state.Length > 64 || !state.All(char.IsLetterOrDigit))
                return (false, null, true);

            var cacheKey = cacheService.PrepareKeyForDefaultCache(FicCacheKeys.OAuthStateCacheKey, state);
            var storedStoreId = await cacheService.GetAsync(cacheKey, (string)null);
            if (string.IsNullOrEmpty(storedStoreId) || !int.TryParse(storedStoreId, out var storeId))
                return (false, null, true);

            await cacheService.RemoveAsync(FicCacheKeys.OAuthStateCacheKey, state);

            if (string.IsNullOrWhiteSpace(code))
                return (false, "", false);

            var settings = await settingService.LoadSettingAsync<FattureInCloudSettings>(storeId);

            var response = await apiService.TokenAsync(new FicTokenRequest
            {
                GrantType = "",
                ClientId = settings.ClientId?.Trim(),
                ClientSecret = settings.ClientSecret?.Trim(),
                RedirectUri = GetRedirectUrl(),
                Code = code.Trim()
            });

            if (!response.IsSuccess)
            {
                await logService.LogAsync(settings, storeId, FicLogType.Connection, FicLogLevel.Error,
                    "" + response.Error, response.FormatDetails(), 0, null);
                return (false, response.Error, false);
            }

            var token = response.Data;
            var expiresAt = DateTime.UtcNow.AddSeconds(token.ExpiresIn is int seconds && seconds > 0 ? seconds : 86400);

            settings.AuthMode = FicAuthMode.OAuth;
            await settingService.SaveSettingAsync(settings, x => x.AuthMode, storeId, false);

            await repository.SaveTokenAsync(storeId, token.AccessToken.Trim(), token.RefreshToken?.Trim() ?? string.Empty, expiresAt);

            await settingService.ClearCacheAsync();
            await ClearCacheAsync();

            await logService.LogAsync(settings, storeId, FicLogType.Connection, FicLogLevel.Information,
                $"{expiresAt}", response.FormatDetails(), 0, null);

            var (_, _, message) = await TestConnectionAsync(storeId);

            return (true, message, false);
        }

        #endregion
    }
}
