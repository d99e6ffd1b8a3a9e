using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Infrastructure.Cache;
using MelveVo.Plugin.Misc.FattureInCloud.Logger;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services
{
    /// <summary>
    /// ZENDATRA.FattureInCloud plugin service – per-store connection state and ZENDATRA Web API calls
    /// </summary>
    public partial class FattureInCloudService : IFattureInCloudService
    {
        #region Fields

        private readonly EmailAccountSettings _emailAccountSettings;
        private readonly ZENDATRALogger _zendatraLogger;
        private readonly FicHttpClient _ficHttpClient;
        private readonly FicInvoiceBuilder _invoiceBuilder;
        private readonly IAddressService _addressService;
        private readonly ICustomerService _customerService;
        private readonly IDownloadService _downloadService;
        private readonly IEmailAccountService _emailAccountService;
        private readonly IFicLogService _logService;
        private readonly IFicOrderSyncService _orderSyncService;
        private readonly IFicStateService _stateService;
        private readonly ILanguageService _languageService;
        private readonly ILocalizationService _localizationService;
        private readonly ILogger _logger;
        private readonly IMessageTemplateService _messageTemplateService;
        private readonly IMessageTokenProvider _messageTokenProvider;
        private readonly INopFileProvider _fileProvider;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IOrderService _orderService;
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly IStoreService _storeService;
        private readonly IWebHelper _webHelper;
        private readonly IWorkflowMessageService _workflowMessageService;
        private readonly TestDataPlugin _vsn;
        private bool? _showLog;

        #endregion

        #region Constructor

        public FattureInCloudService(EmailAccountSettings emailAccountSettings,
            ZENDATRALogger zendatraLogger,
            FicHttpClient ficHttpClient,
            FicInvoiceBuilder invoiceBuilder,
            IAddressService addressService,
            ICustomerService customerService,
            IDownloadService downloadService,
            IEmailAccountService emailAccountService,
            IFicLogService logService,
            IFicOrderSyncService orderSyncService,
            IFicStateService stateService,
            ILanguageService languageService,
            ILocalizationService localizationService,
            ILogger logger,
            IMessageTemplateService messageTemplateService,
            IMessageTokenProvider messageTokenProvider,
            INopFileProvider fileProvider,
            IOrderProcessingService orderProcessingService,
            IOrderService orderService,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            IStoreService storeService,
            IWebHelper webHelper,
            IWorkflowMessageService workflowMessageService,
            TestDataPlugin vsn)
        {
            _emailAccountSettings = emailAccountSettings;
            _zendatraLogger = zendatraLogger;
            _ficHttpClient = ficHttpClient;
            _invoiceBuilder = invoiceBuilder;
            _addressService = addressService;
            _customerService = customerService;
            _downloadService = downloadService;
            _emailAccountService = emailAccountService;
            _logService = logService;
            _orderSyncService = orderSyncService;
            _stateService = stateService;
            _languageService = languageService;
            _localizationService = localizationService;
            _logger = logger;
            _messageTemplateService = messageTemplateService;
            _messageTokenProvider = messageTokenProvider;
            _fileProvider = fileProvider;
            _orderProcessingService = orderProcessingService;
            _orderService = orderService;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _storeService = storeService;
            _webHelper = webHelper;
            _workflowMessageService = workflowMessageService;
            _vsn = vsn;
        }

        #endregion

        #region Token refresh

        /// <summary>
        /// Refreshes the OAuth access token using the saved refresh token
        /// </summary>
        protected virtual async Task<bool> RefreshTokenAsync(FicConnection connection)
        {
            if (connection == null || connection.AuthMode != FicAuthMode.OAuth || string.IsNullOrWhiteSpace(connection.RefreshToken))
            {
                return false;
            }

            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(connection.StoreId);
            var savedToken = await _stateService.GetTokenAsync(connection.StoreId);
            var tokenStoreId = savedToken.StoreId;

            var tokenLock = AccessTokenLocks.GetOrAdd(tokenStoreId, _ => new SemaphoreSlim(1, 1));

            await tokenLock.WaitAsync();

            try
            {
                var saved = await _stateService.GetTokenAsync(connection.StoreId);

                if (saved.HasToken &&
                    !string.Equals(saved.AccessToken.Trim(), connection.AccessToken, StringComparison.Ordinal) &&
                    (!saved.AccessTokenExpiresOnUtc.HasValue ||
                    saved.AccessTokenExpiresOnUtc.Value.Subtract(FattureInCloudDefaults.TokenRefreshMargin) > DateTime.UtcNow))
                {
                    connection.AccessToken = saved.AccessToken.Trim();
                    connection.RefreshToken = saved.RefreshToken?.Trim();
                    connection.AccessTokenExpiresOnUtc = saved.AccessTokenExpiresOnUtc;

                    return true;
                }

                var response = await _ficHttpClient.TokenAsync(new FicTokenRequest
                {
                    GrantType = FicGrantType.RefreshToken,
                    ClientId = connection.ClientId,
                    ClientSecret = connection.ClientSecret,
                    RefreshToken = connection.RefreshToken
                });

                if (!response.IsSuccess)
                {
                    await _logService.LogAsync(
                        settings,
                        connection.StoreId,
                        FicLogType.Connection,
                        FicLogLevel.Error,
                        $"Failed to refresh OAuth access token: {response.Error}",
                        response.FormatDetails(),
                        0,
                        null);

                    return false;
                }

                var accessToken = response.Data.AccessToken.Trim();
                var refreshToken = !string.IsNullOrWhiteSpace(response.Data.RefreshToken)
                    ? response.Data.RefreshToken.Trim()
                    : saved.RefreshToken;

                var expiresOn = DateTime.UtcNow.AddSeconds(response.Data.ExpiresIn is > 0 ? response.Data.ExpiresIn.Value : 86400);

                await _stateService.SaveTokenAsync(tokenStoreId, accessToken, refreshToken, expiresOn);

                connection.AccessToken = accessToken;
                connection.RefreshToken = refreshToken;
                connection.AccessTokenExpiresOnUtc = expiresOn;

                await _logService.LogAsync(
                    settings,
                    connection.StoreId,
                    FicLogType.Connection,
                    FicLogLevel.Information,
                    $"OAuth access token refreshed, expires on {expiresOn:dd/MM/yyyy HH:mm:ss}.",
                    response.FormatDetails());

                return true;
            }
            catch (Exception err)
            {
                await _logger.ErrorAsync("FattureInCloud - failed to refresh OAuth access token", err);

                return false;
            }
            finally
            {
                tokenLock.Release();
            }
        }

        #endregion

        #region Protected views methods

        /// <summary>
        /// Writes a message to log only if module debug is enabled
        /// </summary>
        /// <param name="message">Message to log</param>
        protected async Task LogMessageAsync(string message)
        {
            var showLog = _showLog ??= (await _settingService.LoadSettingAsync<FattureInCloudSettings>()).showDebugInfo;

            if (showLog)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Gets the store-local lock used by the order lifecycle processing.
        /// </summary>
        /// <param name="storeId">Store identifier</param>
        /// <returns>Store-local semaphore</returns>
        protected static SemaphoreSlim GetStoreLock(int storeId)
        {
            return OrderSyncLocks.GetOrAdd(storeId, _ => new SemaphoreSlim(1, 1));
        }

        /// <summary>
        /// Checks license status, returns error message if expired, null otherwise
        /// </summary>
        protected async Task<string> CheckLicenseAsync()
        {
            var status = await _vsn.GetLicenseStatusAsync();

            if (status == LicenseStatus.Expired || status == LicenseStatus.TrialExpired)
            {
                var msg = await _vsn.GetMessageAboutLicenceAsync();

                return string.IsNullOrWhiteSpace(msg)
                    ? "License expired — please renew at plugins.example"
                    : msg;
            }

            return null;
        }

        /// <summary>
        /// Adds an order note (internal or customer-visible)
        /// </summary>
        /// <param name="orderId">Order identifier</param>
        /// <param name="note">Note text</param>
        /// <param name="displayToCustomer">Whether to show the note to the customer</param>
        /// <param name="downloadId">Download identifier to attach</param>
        /// <returns>Order note identifier</returns>
        protected async Task<int> AddOrderNoteAsync(int orderId, string note, bool displayToCustomer = false, int downloadId = 0)
        {
            try
            {
                var orderNote = new OrderNote
                {
                    OrderId = orderId,
                    Note = displayToCustomer ? note : $"[FattureInCloud] {note}",
                    DisplayToCustomer = displayToCustomer,
                    DownloadId = downloadId,
                    CreatedOnUtc = DateTime.UtcNow
                };

                await _orderService.InsertOrderNoteAsync(orderNote);

                return orderNote.Id;
            }
            catch (Exception ex)
            {
                // Never let an advisory note prevent the main order sync workflow.
                await LogMessageAsync($"FattureInCloudService: impossibile salvare la nota ordine {orderId}: {ex.Message}");

                return 0;
            }
        }

        /// <summary>
        /// Gets the store id used when storing a plugin setting
        /// </summary>
        protected async Task<int> GetSettingStoreAsync<TPropType>(FattureInCloudSettings settings, Expression<Func<FattureInCloudSettings, TPropType>> keySelector, int storeId)
        {
            if (storeId <= 0 || !await _settingService.SettingExistsAsync(settings, keySelector, storeId))
            {
                return 0;
            }

            return storeId;
        }

        /// <summary>
        /// Creates a connection object from stored settings and token
        /// </summary>
        protected virtual FicConnection CreateConnection(FattureInCloudSettings settings, FicToken token, int storeId)
        {
            return new FicConnection
            {
                StoreId = storeId,
                CompanyId = settings.CompanyId,
                AccessToken = token.AccessToken?.Trim(),
                RefreshToken = token.RefreshToken?.Trim(),
                AccessTokenExpiresOnUtc = token.AccessTokenExpiresOnUtc,
                ClientId = settings.ClientId?.Trim(),
                ClientSecret = settings.ClientSecret?.Trim(),
                AuthMode = settings.AuthMode,
                TokenRefresher = RefreshTokenAsync
            };
        }

        /// <summary>
        /// Calls the ZENDATRA API with cache support
        /// </summary>
        protected virtual async Task<(T Data, string Error)> GetCachedAsync<T>(FattureInCloudSettings settings,
            int storeId, CacheKey cacheKey, Func<FicConnection, Task<FicResponse<FicDataResponse<T>>>> request,
            params object[] keyParameters) where T : class
        {
            var keyParams = new object[] { storeId }.Concat(keyParameters).ToArray();
            var key = _staticCacheManager.PrepareKeyForDefaultCache(cacheKey, keyParams);

            var cache = (Data: await _staticCacheManager.GetAsync<T>(key), Error: (string)null);
            if (cache.Data != null)
            {
                return cache;
            }

            var connection = await GetConnectionAsync(settings, storeId);

            if (!connection.HasToken)
            {
                cache.Error = "New token is required.";

                return cache;
            }

            var response = await request(connection);

            if (!response.IsSuccess)
            {
                cache.Error = response.Error;

                return cache;
            }

            await _staticCacheManager.SetAsync(key, response.Data.Data);

            return (response.Data.Data, null);
        }

        /// <summary>
        /// Checks whether the module is connected to ZENDATRA for the store
        /// </summary>
        public virtual async Task<bool> IsConnectedAsync(FattureInCloudSettings settings, int storeId)
        {
            if (settings == null || settings.CompanyId <= 0)
            {
                return false;
            }

            var token = await _stateService.GetTokenAsync(storeId);

            return token.HasToken;
        }

        /// <summary>
        /// Checks whether the module is enabled, connected and usable for the store
        /// </summary>
        public virtual async Task<bool> IsEnabledAndConfiguredAsync(FattureInCloudSettings settings, int storeId)
        {
            return (settings?.Enabled ?? false) && await IsConnectedAsync(settings, storeId);
        }

        /// <summary>
        /// Builds the connection object for the store and refreshes the OAuth token if needed
        /// </summary>
        /// <param name="settings">Plugin settings</param>
        /// <param name="storeId">Store identifier</param>
        /// <returns>Connection object</returns>
        public virtual async Task<FicConnection> GetConnectionAsync(FattureInCloudSettings settings, int storeId)
        {
            var token = await _stateService.GetTokenAsync(storeId);

            var connection = CreateConnection(settings, token, storeId);

            if (connection.AuthMode == FicAuthMode.OAuth &&
                connection.HasToken &&
                !string.IsNullOrWhiteSpace(connection.RefreshToken) &&
                connection.AccessTokenExpiresOnUtc.HasValue &&
                connection.AccessTokenExpiresOnUtc.Value.Subtract(FattureInCloudDefaults.TokenRefreshMargin) < DateTime.UtcNow)
            {
                await RefreshTokenAsync(connection);
            }

            return connection;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the companies accessible with the stored token
        /// </summary>
        public virtual async Task<(IList<FicCompany> Companies, string Error)> GetCompaniesAsync(FattureInCloudSettings settings, int storeId)
        {
            var token = await _stateService.GetTokenAsync(storeId);

            if (settings == null || !token.HasToken)
            {
                return (new List<FicCompany>(), null);
            }

            var key = _staticCacheManager
                .PrepareKeyForDefaultCache(FicCacheKeys.CompaniesCacheKey, FicHttpClient.GetHash(token.AccessToken));

            key.CacheTime = 60;

            var cached = await _staticCacheManager.GetAsync<List<FicCompany>>(key);

            if (cached != null)
            {
                return (cached, null);
            }

            var connection = await GetConnectionAsync(settings, storeId);
            var response = await _ficHttpClient.GetUserCompaniesAsync(connection);

            if (!response.IsSuccess)
            {
                return (new List<FicCompany>(), response.Error);
            }

            var companies = FlattenCompanies(response.Data?.Data?.Companies);

            await _staticCacheManager.SetAsync(key, companies);

            return (companies, null);
        }

        /// <summary>
        /// Gets the absolute OAuth redirect URL (must be registered in the ZENDATRA app)
        /// </summary>
        /// <returns>Redirect URL</returns>
        public virtual string GetRedirectUrl()
        {
            return _webHelper.GetStoreLocation() + FattureInCloudDefaults.OAuthCallbackRoute;
        }

        /// <summary>
        /// Gets the ZENDATRA OAuth authorization URL for the current store
        /// </summary>
        /// <param name="storeScope">Store identifier (token scope)</param>
        /// <returns>Result tuple with URL and error message</returns>
        public virtual async Task<(string Url, string Error)> GetAuthorizationUrlAsync(int storeScope)
        {
            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(storeScope);

            if (string.IsNullOrWhiteSpace(settings.ClientId) || string.IsNullOrWhiteSpace(settings.ClientSecret))
            {
                return (null, "ZENDATRA Client ID and Client Secret must be configured.");
            }

            var state = Guid.NewGuid().ToString("N");

            var cacheKey = _staticCacheManager
                .PrepareKeyForDefaultCache(FicCacheKeys.OAuthStateCacheKey, state);

            cacheKey.CacheTime = 10;

            await _staticCacheManager.SetAsync(cacheKey, storeScope.ToString());

            var url = FattureInCloudDefaults.OAuthBaseUrl
                + "/oauth/authorize?response_type=code"
                + "&client_id=" + Uri.EscapeDataString(settings.ClientId.Trim())
                + "&redirect_uri=" + Uri.EscapeDataString(GetRedirectUrl())
                + "&scope=" + Uri.EscapeDataString(FattureInCloudDefaults.DefaultOAuthScopes)
                + "&state=" + state;

            return (url, null);
        }

        /// <summary>
        /// Completes the OAuth 2.0 flow by exchanging the authorization code for access and refresh tokens
        /// </summary>
        /// <param name="code">Authorization code returned by ZENDATRA</param>
        /// <param name="state">State parameter returned by ZENDATRA</param>
        /// <returns>Result tuple (success, error message, whether to redirect to the settings page)</returns>
        public virtual async Task<(bool Success, string Error, bool RedirectToSettings)> CompleteOAuthAsync(string code, string state)
        {
            if (string.IsNullOrEmpty(state))
            {
                return (false, null, false);
            }

            var cacheKey = _staticCacheManager
                .PrepareKeyForDefaultCache(FicCacheKeys.OAuthStateCacheKey, state);

            var storeScopeRaw = await _staticCacheManager.GetAsync<string>(cacheKey, null);

            if (string.IsNullOrEmpty(storeScopeRaw) || !int.TryParse(storeScopeRaw, out var storeScope))
            {
                return (false, null, false);
            }

            if (string.IsNullOrWhiteSpace(code))
            {
                var error = "Authorization code is missing in the ZENDATRA OAuth callback.";

                await _staticCacheManager.SetAsync(
                    _staticCacheManager.PrepareKeyForDefaultCache(FicCacheKeys.LastConnectionErrorCacheKey),
                    error);

                return (false, error, true);
            }

            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(storeScope);

            var response = await _ficHttpClient.TokenAsync(new FicTokenRequest
            {
                GrantType = FicGrantType.AuthorizationCode,
                ClientId = settings.ClientId,
                ClientSecret = settings.ClientSecret,
                Code = code,
                RedirectUri = GetRedirectUrl()
            });

            if (!response.IsSuccess)
            {
                await _staticCacheManager.SetAsync(
                    _staticCacheManager.PrepareKeyForDefaultCache(FicCacheKeys.LastConnectionErrorCacheKey),
                    response.Error);

                return (false, response.Error, true);
            }

            var accessToken = response.Data.AccessToken.Trim();
            var refreshToken = response.Data.RefreshToken?.Trim();
            var expiresIn = response.Data.ExpiresIn is > 0 ? response.Data.ExpiresIn.Value : 86400;

            await _stateService.SaveTokenAsync(
                storeScope,
                accessToken,
                refreshToken,
                DateTime.UtcNow.AddSeconds(expiresIn));

            settings.AuthMode = FicAuthMode.OAuth;
            await _settingService.SaveSettingAsync(settings, x => x.AuthMode, storeScope, false);

            await _staticCacheManager.SetAsync(
                _staticCacheManager.PrepareKeyForDefaultCache(FicCacheKeys.LastConnectionErrorCacheKey),
                string.Empty);

            await _logService.LogAsync(
                settings,
                storeScope,
                FicLogType.Connection,
                FicLogLevel.Information,
                $"Connected to ZENDATRA.FattureInCloud via OAuth (store {storeScope}).");

            return (true, null, true);
        }

        /// <summary>
        /// Tests the ZENDATRA Web API connection and gets the default company info
        /// </summary>
        public virtual async Task<(FicCompany Company, FicCompanyInfo Info, string Error)> TestConnectionAsync(int storeScope)
        {
            var connection = await GetConnectionAsync(await _settingService.LoadSettingAsync<FattureInCloudSettings>(storeScope), storeScope);

            var response = await _ficHttpClient.GetCompanyAsync(connection);

            if (!response.IsSuccess)
            {
                await _staticCacheManager.SetAsync(
                    _staticCacheManager.PrepareKeyForDefaultCache(FicCacheKeys.LastConnectionErrorCacheKey),
                    response.Error);

                return (null, null, response.Error);
            }

            await _staticCacheManager.SetAsync(
                _staticCacheManager.PrepareKeyForDefaultCache(FicCacheKeys.LastConnectionErrorCacheKey),
                string.Empty);

            return (response.Data.Data, response.Data.Data?.Info, null);
        }

        /// <summary>
        /// Disconnects from ZENDATRA (clears the stored token)
        /// </summary>
        public virtual async Task<(bool Success, string Error)> DisconnectAsync(int storeScope)
        {
            await _stateService.ClearTokenAsync(storeScope);

            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(storeScope);
            settings.CompanyId = 0;
            await _settingService.SaveSettingAsync(settings, x => x.CompanyId, storeScope, false);

            await _logService.LogAsync(
                settings,
                storeScope,
                FicLogType.Connection,
                FicLogLevel.Information,
                $"Disconnected from ZENDATRA.FattureInCloud (store {storeScope}).");

            return (true, null);
        }

        #endregion
    }
}
