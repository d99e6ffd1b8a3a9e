using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Infrastructure;
using MelveVo.Plugin.Misc.FattureInCloud.Infrastructure.Cache;
using MelveVo.Plugin.Misc.FattureInCloud.Logger;
using MelveVo.Plugin.Misc.FattureInCloud.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Addresses;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Cache;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Html;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Vendors;
using Nop.Web.Framework.Mvc.Routing;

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
        /// <summary>
        /// Debug-log flag read from the shared (store 0) settings on the first LogMessageAsync call
        /// and then reused for the lifetime of this instance. A later change to the setting is seen
        /// only by a new instance of the service.
        /// </summary>
        private bool? _showLog;
        /// <summary>
        /// Static, so every instance shares it: one single-slot semaphore per store that owns the
        /// stored token. RefreshTokenAsync holds it while a refresh token is redeemed, so two
        /// callers never redeem the same refresh token at once. Entries are never removed, and the
        /// map grows by one entry per distinct token owner.
        /// </summary>
        private static readonly ConcurrentDictionary<int, SemaphoreSlim> AccessTokenLocks = new();
        /// <summary>
        /// Static per-store semaphores handed out by GetStoreLock. The scheduled run and the manual
        /// upload, PDF, e-invoice and refund actions of a store all take the same one, so they
        /// never process that store's queue rows at the same time.
        /// </summary>
        private static readonly ConcurrentDictionary<int, SemaphoreSlim> OrderSyncLocks = new();

        #endregion

        #region Constructor

        /// <summary>
        /// Receives every collaborator through constructor injection and only stores it. No call is
        /// made here, so building the service has no side effects.
        /// </summary>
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
            // Only OAuth connections with a non-blank refresh token can be refreshed. A null
            // connection, a manually pasted access token or a missing refresh token returns false
            // at once, without logging and without touching the lock.
            if (connection == null || connection.AuthMode != FicAuthMode.OAuth || string.IsNullOrWhiteSpace(connection.RefreshToken))
            {
                return false;
            }

            // Settings are loaded only so the log entries below follow the store's logging
            // options; the credentials used for the refresh come from the connection itself.
            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(connection.StoreId);
            var savedToken = await _stateService.GetTokenAsync(connection.StoreId);
            // The stored token can belong to a different store than the connection, such as the
            // shared scope. That owner id keys both the lock and the save, so stores that share
            // one token wait on one lock and the refreshed pair overwrites the shared row rather
            // than creating a store override.
            var tokenStoreId = savedToken.StoreId;

            var tokenLock = AccessTokenLocks.GetOrAdd(tokenStoreId, _ => new SemaphoreSlim(1, 1));

            // Waits without a timeout or cancellation. The holder keeps the lock through one token
            // HTTP round trip and the save, so other refreshers of the same token queue behind it.
            await tokenLock.WaitAsync();

            try
            {
                // Read again under the lock: a caller that waited may find that the previous
                // holder already stored a new pair.
                var saved = await _stateService.GetTokenAsync(connection.StoreId);

                // Another caller already refreshed when the saved access token differs from the
                // one on this connection and either has no expiry or is still outside the refresh
                // margin. Example: this connection holds token A while the row now holds B, which
                // expires well after now plus the margin; B and its refresh token are copied onto
                // the connection and no second refresh request is sent.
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

                // Redeems the refresh token with the client id and secret from the connection. A
                // failed response is logged as a connection error and returns false, and the
                // stored token stays as it was.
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
                // When the response carries no refresh token, the saved one is kept, so a provider
                // that does not rotate refresh tokens leaves the old one usable.
                var refreshToken = !string.IsNullOrWhiteSpace(response.Data.RefreshToken)
                    ? response.Data.RefreshToken.Trim()
                    : saved.RefreshToken;

                // A missing or non-positive expires_in is read as 86400 seconds, one day. Example:
                // ExpiresIn 3600 at 10:00 UTC gives 11:00 UTC; ExpiresIn null at 10:00 UTC gives
                // 10:00 UTC the next day.
                var expiresOn = DateTime.UtcNow.AddSeconds(response.Data.ExpiresIn is > 0 ? response.Data.ExpiresIn.Value : 86400);

                // Saved under the owner store before the connection object is updated, so every
                // caller that re-reads the state after the lock is released sees the new pair.
                await _stateService.SaveTokenAsync(tokenStoreId, accessToken, refreshToken, expiresOn);

                connection.AccessToken = accessToken;
                connection.RefreshToken = refreshToken;
                connection.AccessTokenExpiresOnUtc = expiresOn;

                await _logService.LogAsync(
                    settings,
                    connection.StoreId,
                    FicLogType.Connection,
                    FicLogLevel.Success,
                    $"OAuth access token refreshed, expires on {expiresOn:dd/MM/yyyy HH:mm:ss}.",
                    response.FormatDetails());

                return true;
            }
            catch (Exception err)
            {
                // Any exception, including one thrown by the logging calls, goes to the platform
                // log and is reported as false; the finally block still frees the lock.
                await _logger.ErrorAsync("FattureInCloud - failed to refresh OAuth access token", err);

                return false;
            }
            finally
            {
                // Released on every path, including the early return when another caller had
                // already refreshed, so a failure here can never leave the token locked.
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
            // ConcurrentDictionary.GetOrAdd may build a spare semaphore when two callers race, but
            // only the stored one is returned, so every caller for a store receives the same
            // instance.
            return OrderSyncLocks.GetOrAdd(storeId, _ => new SemaphoreSlim(1, 1));
        }

        /// <summary>
        /// Gets a text the code keeps in its hidden form: it is handed back as given
        /// </summary>
        /// <param name="value">Text</param>
        /// <returns>The same text</returns>
        protected static string I(string value)
        {
            // Hands its argument back unchanged, so each I(...) call in this class is exactly the
            // literal it wraps.
            return value;
        }

        /// <summary>
        /// Gets the English text of a credit note message; an unknown key is handed back as it is
        /// </summary>
        /// <param name="key">Message key</param>
        /// <returns>Message text</returns>
        protected static string R(string key)
        {
            // Unknown keys come back verbatim, so a missing entry shows up as key text inside the
            // message instead of throwing. Example: R("CreditNote.Failed.Generic") gives "Credit
            // note could not be created", while R("Other.Key") gives "Other.Key".
            return CreditNoteTexts.TryGetValue(key, out var text) ? text : key;
        }

        /// <summary>
        /// Message fragments that TrySyncRefundAsync concatenates around document numbers and
        /// amounts without separators, so most carry their own leading or trailing space. Example:
        /// DocumentLoadPrefix, invoice number 12/A and DocumentLoadSuffix read "The original
        /// document 12/A could not be read from Fatture in Cloud: " followed by the API error text.
        /// </summary>
        private static readonly Dictionary<string, string> CreditNoteTexts = new()
        {
            ["CreditNote.Failed.DocumentLoadPrefix"] = "The original document ",
            ["CreditNote.Failed.DocumentLoadSuffix"] = " could not be read from Fatture in Cloud: ",
            ["CreditNote.Skipped.SavedDocumentMissingEnd"] = " no longer exists on Fatture in Cloud.",
            ["CreditNote.Skipped.FullyRefundedSuffix"] = " is already fully refunded by credit notes.",
            ["CreditNote.Failed.CounterpartyUnavailable"] = "The customer of the original document is not available.",
            ["CreditNote.Failed.MarkerCheckPrefix"] = "Could not check whether the credit note was already created: ",
            ["CreditNote.Failed.CreateResponseInvalid"] = "Unable to read the created credit note id",
            ["CreditNote.Failed.Generic"] = "Credit note could not be created",
            ["CreditNote.Failed.UncertainSuffix"] = " (the credit note may already exist)",
            ["CreditNote.Completed.SuccessAmount"] = " issued: credit note ",
            ["CreditNote.Completed.SuccessSuffix"] = " of ",
            ["CreditNote.Completed.SuccessOriginal"] = " EUR on document ",
            ["CreditNote.Completed.SuccessVoidSuffix"] = "."
        };

        /// <summary>
        /// Checks license status, returns error message if expired, null otherwise
        /// </summary>
        protected async Task<string> CheckLicenseAsync()
        {
            // Only Expired and TrialExpired block. Every other status returns null, and callers
            // treat null as permission to continue.
            var status = await _vsn.GetLicenseStatusAsync();

            if (status == LicenseStatus.Expired || status == LicenseStatus.TrialExpired)
            {
                var msg = await _vsn.GetMessageAboutLicenceAsync();

                // The licence component's own message is preferred; the fixed text is used only
                // when that message is blank.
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
                // Internal notes get the "[FattureInCloud] " prefix so staff can tell them apart;
                // customer-visible notes keep the text exactly as given because the customer reads
                // them.
                var orderNote = new OrderNote
                {
                    OrderId = orderId,
                    Note = displayToCustomer ? note : $"[FattureInCloud] {note}",
                    DisplayToCustomer = displayToCustomer,
                    DownloadId = downloadId,
                    CreatedOnUtc = DateTime.UtcNow
                };

                await _orderService.InsertOrderNoteAsync(orderNote);

                // The Id is filled in by the insert. TrySendDocumentAsync stores it as
                // OrderNoteId, and the 0 returned by the catch block leaves that field at 0, so
                // the PDF note is tried again on a later pass.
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
            // Returns the store id only when that store has its own override of the chosen
            // setting; otherwise 0, the shared scope, so a save lands where the value is actually
            // read from. Example: store 2 without an override of the key gives 0, and store 0 or a
            // negative id always gives 0.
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
            // Every credential is trimmed so stray whitespace never reaches a token or API call.
            // TokenRefresher passes RefreshTokenAsync to the connection, so code that holds only
            // the connection can request a new token.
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
            // The store id is always the first key part, followed by the caller's parameters.
            // Example: VAT types for store 3 and company 55 are cached under parts (3, 55);
            // LoadVatTypesAsync builds the same parts from the connection, so both methods read
            // and fill one entry.
            var keyParams = new object[] { storeId }.Concat(keyParameters).ToArray();
            var key = _staticCacheManager.PrepareKeyForDefaultCache(cacheKey, keyParams);

            // A cache hit returns without building a connection, so no token read and no refresh
            // happen on that path.
            var cache = (Data: await _staticCacheManager.GetAsync<T>(key), Error: (string)null);
            if (cache.Data != null)
            {
                return cache;
            }

            // The connection is built only on a cache miss, and GetConnectionAsync may refresh an
            // OAuth token at this point.
            var connection = await GetConnectionAsync(settings, storeId);

            if (!connection.HasToken)
            {
                // Without a usable token the caller receives null data and this error instead of
                // an API call.
                cache.Error = "New token is required.";

                return cache;
            }

            var response = await request(connection);

            // Failed responses are returned but never cached, so the next call asks the API again.
            if (!response.IsSuccess)
            {
                cache.Error = response.Error;

                return cache;
            }

            // Stored with the key's default cache time, because this method never sets CacheTime;
            // LoadVatTypesAsync sets the list time when it writes the same VAT key.
            await _staticCacheManager.SetAsync(key, response.Data.Data);

            return (response.Data.Data, null);
        }

        /// <summary>
        /// Checks whether the module is connected to ZENDATRA for the store
        /// </summary>
        public virtual async Task<bool> IsConnectedAsync(FattureInCloudSettings settings, int storeId)
        {
            // A selected company is required as well as a stored token; a token without a chosen
            // company counts as not connected, and null settings count as not connected.
            if (settings == null || settings.CompanyId <= 0)
            {
                return false;
            }

            // Only the presence of a stored token is checked, not its expiry, so an expired OAuth
            // token still counts as connected and is refreshed later by GetConnectionAsync.
            var token = await _stateService.GetTokenAsync(storeId);

            return token.HasToken;
        }

        /// <summary>
        /// Checks whether the module is enabled, connected and usable for the store
        /// </summary>
        public virtual async Task<bool> IsEnabledAndConfiguredAsync(FattureInCloudSettings settings, int storeId)
        {
            // Null settings or a disabled plugin return false before any token lookup, because the
            // && stops the evaluation.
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

            // A refresh happens only when all five conditions hold, so a token with no recorded
            // expiry is never refreshed here. Example: an expiry at 12:00 with a margin M triggers
            // a refresh on any call made after 12:00 minus M.
            if (connection.AuthMode == FicAuthMode.OAuth &&
                connection.HasToken &&
                !string.IsNullOrWhiteSpace(connection.RefreshToken) &&
                connection.AccessTokenExpiresOnUtc.HasValue &&
                connection.AccessTokenExpiresOnUtc.Value.Subtract(FattureInCloudDefaults.TokenRefreshMargin) < DateTime.UtcNow)
            {
                // The boolean result is not checked. When the refresh fails, the connection keeps
                // the old token and the API call that follows reports the problem.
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

            // No settings or no token is not treated as an error: an empty list and a null error
            // let the configuration page render without a company choice.
            if (settings == null || !token.HasToken)
            {
                return (new List<FicCompany>(), null);
            }

            // Keyed by a hash of the access token, so a reconnect or refresh that changes the
            // token no longer finds the old entry.
            var key = _staticCacheManager
                .PrepareKeyForDefaultCache(FicCacheKeys.CompaniesCacheKey, FicHttpClient.GetHash(token.AccessToken));

            key.CacheTime = FattureInCloudDefaults.ListCacheMinutes;

            var cached = await _staticCacheManager.GetAsync<List<FicCompany>>(key);

            if (cached != null)
            {
                return (cached, null);
            }

            var connection = await GetConnectionAsync(settings, storeId);
            var response = await _ficHttpClient.GetUserCompaniesAsync(connection);

            // API errors come back with an empty list and are not cached.
            if (!response.IsSuccess)
            {
                return (new List<FicCompany>(), response.Error);
            }

            // Nested controlled companies are flattened and de-duplicated by id before the list is
            // cached.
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
            // The same URL goes into the authorize request and into both code exchanges. OAuth 2.0
            // requires the redirect URI in the token request to match the one in the authorization
            // request, so changing the route or the store URL breaks the flow until the app
            // registration is updated too.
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

            // Both credentials are needed later for the code exchange, so no URL is produced when
            // either one is blank.
            if (string.IsNullOrWhiteSpace(settings.ClientId) || string.IsNullOrWhiteSpace(settings.ClientSecret))
            {
                return (null, "ZENDATRA Client ID and Client Secret must be configured.");
            }

            // Thirty-two lowercase hex digits. ProcessOAuthCallbackAsync accepts only letters and
            // digits up to 64 characters, which this format meets.
            var state = Guid.NewGuid().ToString("N");

            var cacheKey = _staticCacheManager
                .PrepareKeyForDefaultCache(FicCacheKeys.OAuthStateCacheKey, state);

            cacheKey.CacheTime = FattureInCloudDefaults.OAuthStateMinutes;

            // The state maps back to the store scope for OAuthStateMinutes; a callback that
            // arrives later finds nothing and is treated as an invalid state.
            await _staticCacheManager.SetAsync(cacheKey, storeScope.ToString());

            // client_id, redirect_uri and scope are percent-escaped; the state is appended
            // unescaped because it holds only hex digits.
            var url = FattureInCloudDefaults.OAuthAuthorizeUrl
                + "?response_type=code"
                + "&client_id=" + Uri.EscapeDataString(settings.ClientId.Trim())
                + "&redirect_uri=" + Uri.EscapeDataString(GetRedirectUrl())
                + "&scope=" + Uri.EscapeDataString(FattureInCloudDefaults.OAuthScopes)
                + "&state=" + state;

            return (url, null);
        }

        /// <summary>
        /// Completes the OAuth 2.0 flow by exchanging the authorization code for access and refresh tokens
        /// </summary>
        /// <param name="code">Authorization code returned by ZENDATRA</param>
        /// <param name="state">State parameter returned by ZENDATRA</param>
        /// <returns>Result tuple (success, error message, whether to redirect to the settings page)</returns>
        public virtual async Task<(bool Success, string Error, bool RedirectToConfiguration)> CompleteOAuthAsync(string code, string state)
        {
            // The callee takes the state first, so the two arguments are passed in reverse order.
            // The callee's third value reports an invalid state and is returned here in the
            // RedirectToConfiguration slot.
            return await ProcessOAuthCallbackAsync(state, code);
        }

        /// <summary>
        /// Exchanges the authorization code for tokens without consuming the state (CompleteOAuthAsync runs through ProcessOAuthCallbackAsync)
        /// </summary>
        protected virtual async Task<(bool Success, string Error, bool RedirectToConfiguration)> ExchangeOAuthCodeAsync(string code, string state)
        {
            // A missing or unknown state returns (false, null, false): no message and no redirect,
            // so a stray callback leaves no error behind.
            if (string.IsNullOrEmpty(state))
            {
                return (false, null, false);
            }

            var cacheKey = _staticCacheManager
                .PrepareKeyForDefaultCache(FicCacheKeys.OAuthStateCacheKey, state);

            // The state entry is read here but not removed, so it stays usable until it expires;
            // ProcessOAuthCallbackAsync removes it instead.
            var storeScopeRaw = await _staticCacheManager.GetAsync<string>(cacheKey, null);

            if (string.IsNullOrEmpty(storeScopeRaw) || !int.TryParse(storeScopeRaw, out var storeScope))
            {
                return (false, null, false);
            }

            if (string.IsNullOrWhiteSpace(code))
            {
                // The error is stored under the shared last-connection-error key so the
                // configuration page can show it after the redirect.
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
            // The same one-day fallback as the refresh path when expires_in is missing or not
            // positive.
            var expiresIn = response.Data.ExpiresIn is > 0 ? response.Data.ExpiresIn.Value : 86400;

            // The token is saved under the store scope recovered from the state, not the store of
            // the current request.
            await _stateService.SaveTokenAsync(
                storeScope,
                accessToken,
                refreshToken,
                DateTime.UtcNow.AddSeconds(expiresIn));

            settings.AuthMode = FicAuthMode.OAuth;
            // The auth mode switches to OAuth only after the token is saved, so a failed exchange
            // leaves the previous mode as it was.
            await _settingService.SaveSettingAsync(settings, x => x.AuthMode, storeScope, false);

            // An empty string rather than a removal marks that the last attempt succeeded.
            await _staticCacheManager.SetAsync(
                _staticCacheManager.PrepareKeyForDefaultCache(FicCacheKeys.LastConnectionErrorCacheKey),
                string.Empty);

            await _logService.LogAsync(
                settings,
                storeScope,
                FicLogType.Connection,
                FicLogLevel.Success,
                $"Connected to ZENDATRA.FattureInCloud via OAuth (store {storeScope}).");

            return (true, null, true);
        }

        /// <summary>
        /// Tests the ZENDATRA Web API connection and gets the default company info
        /// </summary>
        public virtual async Task<(FicCompany Company, FicCompanyInfo CompanyInfo, string Error)> TestConnectionAsync(int storeScope)
        {
            // SyncCompanyAsync also returns a null error with no company when several companies
            // wait for a choice; that case counts as success here, clears the stored error and
            // returns the empty company.
            var response = await SyncCompanyAsync(storeScope);

            if (!string.IsNullOrEmpty(response.Error))
            {
                await _staticCacheManager.SetAsync(
                    _staticCacheManager.PrepareKeyForDefaultCache(FicCacheKeys.LastConnectionErrorCacheKey),
                    response.Error);

                return (null, null, response.Error);
            }

            await _staticCacheManager.SetAsync(
                _staticCacheManager.PrepareKeyForDefaultCache(FicCacheKeys.LastConnectionErrorCacheKey),
                string.Empty);

            return response;
        }

        /// <summary>
        /// Disconnects from ZENDATRA (clears the stored token)
        /// </summary>
        public virtual async Task<(bool Success, string Error)> DisconnectAsync(int storeScope)
        {
            // Runs the same clean-up as ConnectAsync: at the shared scope it blanks the token and
            // company, at a store scope it deletes that store's overrides so the store inherits
            // the shared connection.
            return await ConnectAsync(storeScope);
        }

        /// <summary>
        /// Deletes the stored token and the company of a store scope only (DisconnectAsync runs through ConnectAsync)
        /// </summary>
        protected virtual async Task<(bool Success, string Error)> DeleteConnectionAsync(int storeScope)
        {
            // Deletes the store's token row and then saves CompanyId 0 in that scope, so
            // IsConnectedAsync turns false for the store even when a shared token still exists.
            await _stateService.DeleteTokenAsync(storeScope);

            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(storeScope);
            settings.CompanyId = 0;
            await _settingService.SaveSettingAsync(settings, x => x.CompanyId, storeScope, false);

            await _logService.LogAsync(
                settings,
                storeScope,
                FicLogType.Connection,
                FicLogLevel.Success,
                $"Disconnected from ZENDATRA.FattureInCloud (store {storeScope}).");

            return (true, null);
        }

        #endregion

        /// <summary>
        /// Returns parents before their controlled companies and skips null entries, ids of 0 or
        /// less and repeated ids. Example: A(1) controlling B(2), with B also listed at the top
        /// level, gives [A, B].
        /// </summary>
        protected static List<FicCompany> FlattenCompanies(IEnumerable<FicCompany> companies)
        {
            var result = new List<FicCompany>();
            CollectCompanies(companies, ref result);

            return result;

            void Add(IEnumerable<FicCompany> values)
            {
                foreach (var company in values ?? [])
                {
                    result.Add(company);
                    Add(company.ControlledCompanies);
                }
            }
        }

        /// <summary>
        /// Cached per store and company through GetCachedAsync. A cache miss without a token yields
        /// an empty list together with the "New token is required." error.
        /// </summary>
        public virtual async Task<(IList<FicVatType> VatTypes, string Error)> GetVatTypesAsync(FattureInCloudSettings settings, int storeId)
        {
            var (data, error) = await GetCachedAsync<List<FicVatType>>(settings, storeId, FicCacheKeys.VatTypesCacheKey, connection => _ficHttpClient.GetVatTypesAsync(connection), settings.CompanyId);

            return (data ?? [], error);
        }

        /// <summary>
        /// Same caching, key shape and empty-list rule as the VAT types.
        /// </summary>
        public virtual async Task<(IList<FicPaymentMethod> PaymentMethods, string Error)> GetPaymentMethodsAsync(FattureInCloudSettings settings, int storeId)
        {
            var (data, error) = await GetCachedAsync<List<FicPaymentMethod>>(settings, storeId, FicCacheKeys.PaymentMethodsCacheKey, connection => _ficHttpClient.GetPaymentMethodsAsync(connection), settings.CompanyId);

            return (data ?? [], error);
        }

        /// <summary>
        /// Same caching, key shape and empty-list rule as the VAT types.
        /// </summary>
        public virtual async Task<(IList<FicPaymentAccount> PaymentAccounts, string Error)> GetPaymentAccountsAsync(FattureInCloudSettings settings, int storeId)
        {
            var (data, error) = await GetCachedAsync<List<FicPaymentAccount>>(settings, storeId, FicCacheKeys.PaymentAccountsCacheKey, connection => _ficHttpClient.GetPaymentAccountsAsync(connection), settings.CompanyId);

            return (data ?? [], error);
        }

        /// <summary>
        /// The document type is added to the key, so pre-create info for invoices and receipts is
        /// cached separately. Unlike the list methods, null data is passed through as null.
        /// </summary>
        public virtual Task<(FicPreCreateInfo PreCreateInfo, string Error)> GetPreCreateInfoAsync(FattureInCloudSettings settings, int storeId, string documentType)
        {
            return GetCachedAsync<FicPreCreateInfo>(settings, storeId, FicCacheKeys.PreCreateInfoCacheKey, connection => _ficHttpClient.GetPreCreateInfoAsync(connection, documentType), settings.CompanyId, documentType);
        }

        /// <summary>
        /// Removes every cache entry whose key starts with the plugin prefix, so the next calls
        /// read those values from the API again.
        /// </summary>
        public virtual async Task ClearCacheAsync()
        {
            await _staticCacheManager.RemoveByPrefixAsync(FicCacheKeys.FicPrefix);
        }

        protected static string GetPdfFileName(string prefix, string number, int orderId)
        {
            // Splitting on the characters the file system forbids and joining the pieces removes
            // them. Example: prefix "Fattura" and number "12/A" give "Fattura 12A.pdf"; a blank
            // number for order 345 gives "Fattura 345.pdf".
            var safeName = string.Concat($"{prefix} {(string.IsNullOrWhiteSpace(number) ? orderId.ToString() : number.Trim())}".Split(Path.GetInvalidFileNameChars()));

            return $"{safeName}.pdf";
        }

        protected static string GetPdfPrefix(FicOrderSync record)
        {
            // Receipts and all other document types get different prefixes; credit notes pass
            // their own prefix directly to GetPdfFileName.
            return record.DocumentType == DocumentType.Receipt ? "Corrispettivo" : "Fattura";
        }

        protected virtual string GetPdfPath(int documentId, string fileName)
        {
            // The folder is created on first use. Files are kept under the plugin folder and
            // nothing in this class deletes them.
            var directory = _fileProvider.MapPath("~/Plugins/Misc.FattureInCloud/DocumentPdf");
            if (!_fileProvider.DirectoryExists(directory))
                _fileProvider.CreateDirectory(directory);

            // The document id prefix keeps two documents with the same number and prefix from
            // sharing one file. Example: id 987 and "Fattura 12A.pdf" give "987-Fattura 12A.pdf".
            return _fileProvider.Combine(directory, $"{documentId}-{fileName}");
        }

        protected virtual async Task<(byte[] Content, string Path, string Error, bool IsConnectionProblem, DateTime? RetryAtUtc)> GetDocumentPdfAsync(int documentId, string fileName, FicConnection connection)
        {
            // A file already on disk is returned as is and never downloaded again, so a document
            // changed later on Fatture in Cloud keeps its first PDF copy.
            var path = GetPdfPath(documentId, fileName);
            if (_fileProvider.FileExists(path))
                return (await _fileProvider.ReadAllBytesAsync(path), path, null, false, null);

            // The document read supplies the download URL. Only this step can report a connection
            // problem and a retry time, which the caller uses to postpone instead of counting a
            // failure.
            var document = await _ficHttpClient.GetDocumentAsync(connection, documentId);
            if (!document.IsSuccess || document.Data?.Data == null)
                return (null, null, document.Error ?? "FIC ha restituito un PDF non valido.", document.IsConnectionProblem, document.RetryAtUtc);

            // Download failures and empty bodies are plain errors and never a postponement.
            var (pdf, content, error) = await _ficHttpClient.DownloadAsync(document.Data.Data.Url, connection);
            if (!pdf.IsSuccess || content == null || content.Length == 0)
                return (null, null, pdf.Error ?? "FIC ha restituito un PDF vuoto.", false, null);

            // Written only after a non-empty download, so a file on disk always holds content that
            // was fully received.
            await _fileProvider.WriteAllBytesAsync(path, content);

            return (content, path, null, false, null);
        }

        protected virtual async Task FailDocumentAsync(FicOrderSync record, Order order, FattureInCloudSettings settings, string error, string details, bool retryable = true)
        {
            // A blank error is replaced so the log and LastError always carry text.
            if (string.IsNullOrWhiteSpace(error))
                error = "Errore sconosciuto di Fatture in Cloud.";

            var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
            // Shares Attempts, LastError and NextAttemptOnUtc with the upload retries of the same
            // row; LinkUploadedAsync reset those fields when the document was linked, so document
            // retries start counting from zero.
            var exhausted = RegisterFailedAttempt(record, settings, error, retryable);
            record.DocumentStatus = exhausted ? FicDocumentStatus.Abandoned : FicDocumentStatus.Failed;
            await _orderSyncService.UpdateAsync(record);
            // The order can be null when the scheduled loop calls this after an exception;
            // GetOrderNumber then prints the order id after a hash sign.
            await _logService.LogAsync(settings, record.StoreId, FicLogType.Document, FicLogLevel.Warning, $"Errore documento {GetDocumentNumber(record)} per ordine {GetOrderNumber(order, record)} (tentativo {record.Attempts}/{maxAttempts}): {error}", details, record.OrderId);
        }

        public virtual async Task<(byte[] Content, string FileName, string Error)> GetInvoicePdfAsync(int orderId)
        {
            var record = await _orderSyncService.GetByOrderIdAsync(orderId);
            // Only rows that carry a Fatture in Cloud document id can have a PDF.
            if (record == null || record.DocumentId <= 0)
                return (null, null, "Documento non trovato.");

            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(record.StoreId);

            var token = await _stateService.GetTokenAsync(record.StoreId);
            // Checked before building a connection, so a disconnected store answers without an API
            // call.
            if (!token.HasToken)
                return (null, null, "Token di autenticazione non disponibile.");

            // Built exactly as TrySendDocumentAsync builds it, so both read and write the same
            // cached file on disk.
            var fileName = GetPdfFileName(GetPdfPrefix(record), GetDocumentNumber(record), record.OrderId);

            var (pdf, _, error, _, _) = await GetDocumentPdfAsync(record.DocumentId, fileName, await GetConnectionAsync(settings, record.StoreId));

            return (pdf, fileName, error);
        }

        public virtual async Task<(byte[] Content, string FileName, string Error)> GetCreditNotePdfAsync(int refundId)
        {
            var refund = await _orderSyncService.GetRefundByIdAsync(refundId);
            if (refund == null || refund.CreditNoteId <= 0)
                return (null, null, "Nota di credito non trovata.");

            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(refund.StoreId);

            var token = await _stateService.GetTokenAsync(refund.StoreId);
            if (!token.HasToken)
                return (null, null, "Token di autenticazione non disponibile.");

            // Credit notes always use the "Nota di credito" prefix with their own number, falling
            // back to the order id when no number is stored.
            var fileName = GetPdfFileName("Nota di credito", GetCreditNoteNumber(refund), refund.OrderId);

            var (pdf, _, error, _, _) = await GetDocumentPdfAsync(refund.CreditNoteId, fileName, await GetConnectionAsync(settings, refund.StoreId));

            return (pdf, fileName, error);
        }

        public static FicEInvoiceStatus ToEInvoiceStatus(string eiStatus)
        {
            // The input is trimmed and lower-cased first, so null, blank and "NOT_SENT" all give
            // NotSent, and any value not listed falls into Pending. Example: " Accettata " gives
            // Accepted, "rifiutata" gives Rejected and "da inviare" gives Pending.
            return (eiStatus ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "" or "not_sent" => FicEInvoiceStatus.NotSent,
                "sent" or "mail_not_sent" or "attesa_risposta" => FicEInvoiceStatus.Pending,
                "accepted" or "delivered" or "accettata" or "accettata_autofattura" or "accettata_ricevuta" => FicEInvoiceStatus.Accepted,
                "rejected" or "rifiutata" or "rifiutata_nuovo_invio" or "mancata_consegna" => FicEInvoiceStatus.Rejected,
                _ => FicEInvoiceStatus.Pending
            };
        }

        protected virtual async Task<string> GetRejectionReasonAsync(FicConnection connection, int documentId)
        {
            var response = await _ficHttpClient.GetEInvoiceRejectionReasonAsync(connection, documentId);
            var data = response.Data?.Data;
            // No reason text means null, and callers then use the default unknown-rejection text.
            if (!response.IsSuccess || data == null || string.IsNullOrWhiteSpace(data.Reason))
                return null;

            // Blank parts are dropped before joining with "; ". Example: code "E1", reason "Bad
            // VAT" and no solution or date give "E1; Bad VAT".
            return string.Join("; ", new[]
            {
                data.Code,
                data.Reason,
                string.IsNullOrWhiteSpace(data.Solution) ? null : $"soluzione: {data.Solution}",
                string.IsNullOrWhiteSpace(data.Date) ? null : $"data FIC: {data.Date} UTC (la data locale è nel Log)"
            }.Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        #region Methods

        /// <summary>
        /// Applies a new e-invoice status to an invoice/credit-note record, manages the retry state and logs
        /// newly rejected documents. Returns <c>true</c> when the record was changed and must be saved.
        /// </summary>
        protected virtual async Task<bool> ApplyEInvoiceStatusAsync(FicOrderSync record, string eiStatus, FattureInCloudSettings settings, FicConnection connection)
        {
            var newState = ToEInvoiceStatus(eiStatus);
            // The raw status is cut to 50 characters to fit its column, and the comparison that
            // follows ignores case, so "Sent" replacing "sent" is not a change.
            var raw = CommonHelper.EnsureMaximumLength(eiStatus, 50);

            var changed = !string.Equals(record.EInvoiceStatus, raw, StringComparison.InvariantCultureIgnoreCase);
            record.EInvoiceStatus = raw;

            // A not-sent report only promotes a record with no state yet or with NotCreated. It
            // never downgrades Failed, Abandoned, Pending or any other state, so retry counters
            // and errors stay untouched; only the raw text may change.
            if (newState == FicEInvoiceStatus.NotSent)
            {
                if (record.EInvoiceState == 0 || record.EInvoiceState == FicEInvoiceStatus.NotCreated)
                {
                    record.EInvoiceState = FicEInvoiceStatus.NotSent;
                    return true;
                }

                return changed;
            }

            if (record.EInvoiceState == newState)
                return changed; //no transition

            record.EInvoiceState = newState;
            // The first real transition stamps the sent time and later transitions keep it.
            // Attempts and the stored error are cleared so the local retry bookkeeping starts over
            // from the new remote state.
            record.EInvoiceSentOnUtc ??= DateTime.UtcNow;
            record.EInvoiceAttempts = 0;
            record.EInvoiceError = null;

            if (newState == FicEInvoiceStatus.Rejected)
            {
                // The reason is fetched from the API only on the move into Rejected, so later
                // polls of an already rejected document make no extra call.
                var reason = await GetRejectionReasonAsync(connection, record.DocumentId);
                // Stored as the raw status, a pipe and the reason, cut to 4000 characters.
                // Example: "rifiutata|E1; Bad VAT".
                record.EInvoiceError = CommonHelper.EnsureMaximumLength($"{raw}|{reason ?? FattureInCloudDefaults.UnknownRejectionReason}", 4000);

                await _logService.LogAsync(settings, record.StoreId,
                    message: $"{FattureInCloudDefaults.LogLog.eInvNotReceived}: {GetDocumentNumber(record)} (Order #{record.OrderId}) {FattureInCloudDefaults.LogLog.eInvRejectedReason} {raw} - {reason ?? FattureInCloudDefaults.UnknownRejectionReason} {FattureInCloudDefaults.LogLog.correctAndResend}", logType: FicLogType.EInvoice, logLevel: FicLogLevel.Error, orderId: record.OrderId);

                await AddOrderNoteAsync(record.OrderId, $"{FattureInCloudDefaults.OrderNote.eInvReadyToBeSend} {GetDocumentNumber(record)} {FattureInCloudDefaults.LogLog.eInvRejectedReason} {raw} - {reason ?? FattureInCloudDefaults.UnknownRejectionReason} {FattureInCloudDefaults.OrderNote.correctAndResend}.");
            }
            else if (string.Equals(raw, FattureInCloudDefaults.EInvoiceStatus.NotSent, StringComparison.InvariantCultureIgnoreCase))
            {
                await _logService.LogAsync(settings, record.StoreId,
                    message: $"eInvoice {GetDocumentNumber(record)} (Order #{record.OrderId}) {FattureInCloudDefaults.LogLog.eInvNotSent}.", logType: FicLogType.EInvoice, logLevel: FicLogLevel.Success, orderId: record.OrderId);
            }
            else if (string.Equals(raw, FattureInCloudDefaults.EInvoiceStatus.Sent, StringComparison.InvariantCultureIgnoreCase))
            {
                await _logService.LogAsync(settings, record.StoreId,
                    message: $"eInvoice {GetDocumentNumber(record)} (Order #{record.OrderId}) {FattureInCloudDefaults.LogLog.eInvSent} {FattureInCloudDefaults.LogLog.waitApprove}", logType: FicLogType.EInvoice, logLevel: FicLogLevel.Success, orderId: record.OrderId);

                await AddOrderNoteAsync(record.OrderId, $"eInvoice {GetDocumentNumber(record)} {FattureInCloudDefaults.OrderNote.eInvSent}");
            }
            else
            {
                await _logService.LogAsync(settings, record.StoreId,
                    message: $"eInvoice {GetDocumentNumber(record)} (Order #{record.OrderId}) {FattureInCloudDefaults.LogLog.eInvChangedStatus}: {raw}", logType: FicLogType.EInvoice, logLevel: FicLogLevel.Success, orderId: record.OrderId);
            }

            // Every real transition returns true so the caller saves the record.
            return true;
        }

        /// <summary>
        /// Applies a new e-invoice status to a credit-note record. Mirrors ApplyEInvoiceStatus (orders) for credit notes.
        /// Returns <c>true</c> when the record was changed and must be saved.
        /// </summary>
        protected virtual async Task<bool> ApplyEInvoiceStatusAsync(FicRefundSync refund, string eiStatus, FattureInCloudSettings settings, FicConnection connection)
        {
            // Same rules as the invoice variant, applied to the credit note's fields. Here the
            // rejection text joins raw status and reason with ": " instead of a pipe, and every
            // transition other than Rejected gets a single generic log entry.
            var newState = ToEInvoiceStatus(eiStatus);
            var raw = CommonHelper.EnsureMaximumLength(eiStatus, 50);

            var changed = !string.Equals(refund.EInvoiceStatus, raw, StringComparison.InvariantCultureIgnoreCase);
            refund.EInvoiceStatus = raw;

            if (newState == FicEInvoiceStatus.NotSent)
            {
                if (refund.EInvoiceState == 0 || refund.EInvoiceState == FicEInvoiceStatus.NotCreated)
                {
                    refund.EInvoiceState = FicEInvoiceStatus.NotSent;
                    return true;
                }

                return changed;
            }

            if (refund.EInvoiceState == newState)
                return changed; //no transition

            refund.EInvoiceState = newState;
            refund.EInvoiceSentOnUtc ??= DateTime.UtcNow;
            refund.EInvoiceAttempts = 0;
            refund.EInvoiceError = null;

            if (newState == FicEInvoiceStatus.Rejected)
            {
                // The rejection reason is read with the credit note's own id, not the original
                // invoice's.
                var reason = await GetRejectionReasonAsync(connection, refund.CreditNoteId);
                refund.EInvoiceError = CommonHelper.EnsureMaximumLength($"{raw}: {reason ?? FattureInCloudDefaults.UnknownRejectionReason}", 4000);

                await _logService.LogAsync(settings, refund.StoreId,
                    message: $"{FattureInCloudDefaults.LogLog.nCrEInvNotReceived}: {GetCreditNoteNumber(refund)} (Order #{refund.OrderId}) {FattureInCloudDefaults.LogLog.eInvRejectedReason} {raw} - {reason ?? FattureInCloudDefaults.UnknownRejectionReason} {FattureInCloudDefaults.LogLog.correctAndResend}", logType: FicLogType.EInvoice, logLevel: FicLogLevel.Error, orderId: refund.OrderId);

                await AddOrderNoteAsync(refund.OrderId, $"{FattureInCloudDefaults.OrderNote.eInvReadyToBeSend} {GetCreditNoteNumber(refund)} {FattureInCloudDefaults.LogLog.nCrEInvRejectedReason} {raw}: {reason ?? FattureInCloudDefaults.UnknownRejectionReason}. {FattureInCloudDefaults.OrderNote.correctAndResend}.");
            }
            else
            {
                await _logService.LogAsync(settings, refund.StoreId,
                    message: $"nCrEInvoice {GetCreditNoteNumber(refund)} (Order #{refund.OrderId}) {FattureInCloudDefaults.LogLog.eInvChangedStatus}: {raw}", logType: FicLogType.EInvoice, logLevel: FicLogLevel.Success, orderId: refund.OrderId);
            }

            return true;
        }

        /// <summary>
        /// Registers a failed e-invoice send: increments the attempt counter and decides whether to retry. Returns
        /// <c>true</c> once the send must be abandoned (non-retryable failure or retries exhausted), e.g. for logging.
        /// </summary>
        protected static bool RegisterEInvoiceFailure(Func<int> increment, Action<DateTime?> setNextAttempt, FattureInCloudSettings settings, bool retryable)
        {
            // A MaxUploadAttempts of zero or less still allows one attempt.
            var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
            // The delegate lets one routine bump either the invoice counter or the refund counter
            // and returns the new value, so both paths share the retry rules.
            var attempts = increment();

            if (!retryable || attempts >= maxAttempts)
                return true; //give up

            var delays = FattureInCloudDefaults.RetryDelays;
            // Attempt n waits delays[n-1], clamped to the last delay. Example: with three delays
            // and a limit of 5, attempts 1 to 3 use delays 0 to 2, attempt 4 reuses delay 2, and
            // attempt 5 gives up. On giving up the next-attempt time is left as it was, unlike
            // RegisterFailedAttempt.
            var delay = delays[Math.Min(attempts, delays.Length) - 1];
            setNextAttempt(DateTime.UtcNow.Add(delay));

            return false;
        }

        #endregion

        #region Constants

        private static readonly ConcurrentDictionary<int, SemaphoreSlim> QueueLocks = new();
        private static readonly ConcurrentDictionary<int, SemaphoreSlim> RefundQueueLocks = new();

        #endregion
        #region E-Invoice / Agenzia delle Entrate

        /// <summary>
        /// Manda a FIC la comunicazione al Sistema di Interscambio. Sui fallimenti riprova fino a
        /// <see cref="FattureInCloudSettings.MaxUploadAttempts"/>, poi abbandona (<see cref="FicEInvoiceStatus.Abandoned"/>).
        /// </summary>
        protected virtual async Task<(bool? Sent, bool StopRun, string Error)> SendEInvoiceAsync(
            FicOrderSync record, FattureInCloudSettings settings, FicConnection connection)
        {
            // Sent is true on success, false on a counted failure and null when nothing was
            // attempted; StopRun asks the caller to leave the store's queue for now.
            var attempt = await TrySendEInvoiceAsync(connection, record.DocumentId, settings);
            if (attempt.StopRun)
            {
                // Connection trouble postpones without counting an attempt and without changing
                // the e-invoice state.
                record.NextAttemptOnUtc = GetPostponeUntilUtc(attempt.RetryAtUtc);
                await _orderSyncService.UpdateAsync(record);
                return (null, true, attempt.Error);
            }

            if (attempt.NotEInvoice)
            {
                // The document on Fatture in Cloud is not electronic, so NotCreated takes it out
                // of the e-invoice work.
                record.EInvoiceState = FicEInvoiceStatus.NotCreated;
                await _orderSyncService.UpdateAsync(record);
                return (null, false, DataContent.ficEinvoiceNotEInvoice);
            }

            if (attempt.AlreadySent)
            {
                // Already transmitted: only the remote status is taken over, and the record is
                // saved only when ApplyEInvoiceStatusAsync reports a change.
                if (await ApplyEInvoiceStatusAsync(record, attempt.RawStatus, settings, connection))
                    await _orderSyncService.UpdateAsync(record);
                return (null, false, $"{DataContent.ficEinvoiceAlreadySentPat}{attempt.RawStatus}{DataContent.ficEinvoiceAlreadySentPat2}");
            }

            if (!attempt.Sent)
            {
                var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
                // Every send failure is retryable here. The count and delay come from
                // RegisterEInvoiceFailure on the e-invoice counter, which is separate from the
                // upload counter.
                var abandoned = RegisterEInvoiceFailure(() => ++record.EInvoiceAttempts,
                    next => record.NextAttemptOnUtc = next, settings, true);

                record.EInvoiceState = abandoned ? FicEInvoiceStatus.Abandoned : FicEInvoiceStatus.Failed;
                record.EInvoiceError = CommonHelper.EnsureMaximumLength(attempt.Error, 4000);
                await _orderSyncService.UpdateAsync(record);

                await _logService.LogAsync(settings, record.StoreId, FicLogType.EInvoice, FicLogLevel.Error,
                    $"{DataContent.ficEinvoiceUploadInvoicePat}{GetDocumentNumber(record)}{DataContent.ficEinvoiceUploadInvoicePat2}{record.OrderId}{DataContent.ficEinvoiceUploadInvoicePat3}{record.EInvoiceAttempts}{DataContent.ficEinvoiceUploadInvoicePat4}{maxAttempts}{DataContent.ficEinvoiceUploadInvoicePat5}{attempt.Error}",
                    attempt.Details, record.OrderId);
                await AddOrderNoteAsync(record.OrderId,
                    $"{DataContent.ficEinvoiceUploadInvoicePat}{GetDocumentNumber(record)}{DataContent.ficEinvoiceUploadOrderdFailed1}{record.EInvoiceAttempts}{DataContent.ficEinvoiceUploadInvoicePat4}{maxAttempts}{DataContent.ficEinvoiceUploadInvoicePat5}{attempt.Error}" +
                    (abandoned ? DataContent.ficEinvoiceAbandonedText : string.Empty));
                return (false, false, attempt.Error);
            }

            // Success of either kind resets the e-invoice counter.
            record.EInvoiceAttempts = 0;
            if (attempt.DryRun)
            {
                // A dry run leaves the state NotSent with a note in EInvoiceError.
                // QueueOrdersAsync treats NotSent with an error as requeueable, so a later manual
                // queue can clear it for a real send.
                record.EInvoiceState = FicEInvoiceStatus.NotSent;
                record.EInvoiceError = $"{DataContent.ficEinvoiceDryRunPat}{DateTime.UtcNow:u}{DataContent.ficEinvoiceDryRunPat2}";
                await _orderSyncService.UpdateAsync(record);
                await _logService.LogAsync(settings, record.StoreId, FicLogType.EInvoice, FicLogLevel.Success,
                    $"{DataContent.ficEinvoiceUploadInvoicePat}{GetDocumentNumber(record)}{DataContent.ficEinvoiceUploadInvoicePat2}{record.OrderId}{DataContent.ficEinvoiceDryRunPat4}",
                    attempt.Details, record.OrderId);
                return (true, false, null);
            }

            // Pending means the send went through and the remote outcome is awaited;
            // CheckDocumentStatusAsync and manual refreshes move it on from there.
            record.EInvoiceState = FicEInvoiceStatus.Pending;
            record.EInvoiceStatus = DataContent.ficEinvoiceInvoiceStatus;
            record.EInvoiceSentOnUtc = DateTime.UtcNow;
            record.EInvoiceError = null;
            await _orderSyncService.UpdateAsync(record);

            await _logService.LogAsync(settings, record.StoreId, FicLogType.EInvoice, FicLogLevel.Success,
                $"{DataContent.ficEinvoiceUploadInvoicePat}{GetDocumentNumber(record)}{DataContent.ficEinvoiceUploadInvoicePat2}{record.OrderId}{DataContent.ficEinvoicePat3}",
                attempt.Details, record.OrderId);
            await AddOrderNoteAsync(record.OrderId,
                $"{DataContent.ficEinvoiceUploadInvoicePat}{GetDocumentNumber(record)}{DataContent.ficEinvoicePat3}");
            return (true, false, null);
        }

        /// <summary>
        /// La nota di credito (e-fattura) NON va spedita finché il documento originale non è nel cassetto.
        /// Se l'originale non c'è ancora: niente comunicazione ora, si ritenterà al prossimo giro.
        /// </summary>
        protected virtual async Task<(bool? Sent, bool StopRun, string Error)> SendRefundEInvoiceAsync(
            FicRefundSync refund, FattureInCloudSettings settings, FicConnection connection)
        {
            // The credit note is held back while the original invoice's row is in any state other
            // than NotCreated, Pending or Accepted, for example NotSent, Failed or Rejected.
            // Nothing is saved and no attempt is counted, so the refund stays due and is tried
            // again next pass; a missing invoice row does not block.
            var order = await _orderSyncService.GetByOrderIdAsync(refund.OrderId);
            if (order != null && order.EInvoiceState != FicEInvoiceStatus.NotCreated
                && order.EInvoiceState != FicEInvoiceStatus.Pending
                && order.EInvoiceState != FicEInvoiceStatus.Accepted)
                return (null, false, $"{DataContent.ficEinvoiceEmitLocalDocument1}{GetDocumentNumber(order)}{DataContent.ficEinvoiceEmitLocalDocument2}");

            var attempt = await TrySendEInvoiceAsync(connection, refund.CreditNoteId, settings);
            if (attempt.StopRun)
            {
                refund.NextAttemptOnUtc = GetPostponeUntilUtc(attempt.RetryAtUtc);
                await _orderSyncService.UpdateRefundAsync(refund);
                return (null, true, attempt.Error);
            }

            if (attempt.NotEInvoice)
            {
                refund.EInvoiceState = FicEInvoiceStatus.NotCreated;
                await _orderSyncService.UpdateRefundAsync(refund);
                return (null, false, DataContent.ficEinvoiceRefundNotEInvoice);
            }

            if (attempt.AlreadySent)
            {
                if (await ApplyEInvoiceStatusAsync(refund, attempt.RawStatus, settings, connection))
                    await _orderSyncService.UpdateRefundAsync(refund);
                return (null, false, $"{DataContent.ficEinvoiceRefundAlreadySentPat}{attempt.RawStatus}{DataContent.ficEinvoiceRefundAlreadySentPat2}");
            }

            // Failures count on the refund's own e-invoice counter and, unlike the invoice path,
            // add no order note.
            if (!attempt.Sent)
            {
                var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
                var abandoned = RegisterEInvoiceFailure(() => ++refund.EInvoiceAttempts,
                    next => refund.NextAttemptOnUtc = next, settings, true);

                refund.EInvoiceState = abandoned ? FicEInvoiceStatus.Abandoned : FicEInvoiceStatus.Failed;
                refund.EInvoiceError = CommonHelper.EnsureMaximumLength(attempt.Error, 4000);
                await _orderSyncService.UpdateRefundAsync(refund);

                await _logService.LogAsync(settings, refund.StoreId, FicLogType.EInvoice, FicLogLevel.Error,
                    $"{DataContent.ficEinvoiceEmitRefund1}{GetCreditNoteNumber(refund)}{DataContent.ficEinvoiceEmitRefund2}{refund.OrderId}{DataContent.ficEinvoiceRefundUploadFailed1}{refund.EInvoiceAttempts}{DataContent.ficEinvoiceRefundUploadFailed2}{maxAttempts}{DataContent.ficEinvoiceRefundUploadFailed3}{attempt.Error}",
                    attempt.Details, refund.OrderId);
                return (false, false, attempt.Error);
            }

            refund.EInvoiceAttempts = 0;
            if (attempt.DryRun)
            {
                refund.EInvoiceState = FicEInvoiceStatus.NotSent;
                refund.EInvoiceError = $"{DataContent.ficEinvoiceRefundDryRunPat}{DateTime.UtcNow:u}{DataContent.ficEinvoiceRefundDryRunPat3}";
                await _orderSyncService.UpdateRefundAsync(refund);
                await _logService.LogAsync(settings, refund.StoreId, FicLogType.EInvoice, FicLogLevel.Success,
                    $"{DataContent.ficEinvoiceEmitRefund1}{GetCreditNoteNumber(refund)}{DataContent.ficEinvoiceEmitRefund2}{refund.OrderId}{DataContent.ficEinvoiceRefundDryRunPat2}",
                    attempt.Details, refund.OrderId);
                return (true, false, null);
            }

            refund.EInvoiceState = FicEInvoiceStatus.Pending;
            refund.EInvoiceStatus = DataContent.ficEinvoiceRefundAlreadySentInvoiceStatus;
            refund.EInvoiceSentOnUtc = DateTime.UtcNow;
            refund.EInvoiceError = null;
            await _orderSyncService.UpdateRefundAsync(refund);

            await _logService.LogAsync(settings, refund.StoreId, FicLogType.EInvoice, FicLogLevel.Success,
                $"{DataContent.ficEinvoiceEmitRefund1}{GetCreditNoteNumber(refund)}{DataContent.ficEinvoiceEmitRefund2}{refund.OrderId}{DataContent.ficEinvoiceRefundSentPat}",
                attempt.Details, refund.OrderId);
            await AddOrderNoteAsync(refund.OrderId,
                $"{DataContent.ficEinvoiceEmitRefund1}{GetCreditNoteNumber(refund)}{DataContent.ficEinvoiceRefundSentPat}");
            return (true, false, null);
        }

        #endregion

        // Due-outbox: sends the store's due invoices and refund documents.
        protected virtual async Task<string?> SendDueEInvoicesAsync(
            Store store, FattureInCloudSettings settings, FicConnection connection,
            FicRunResult runResult)
        {
            // Invoices come first, then credit notes, each limited to QueueBatchSize rows due at
            // this moment.
            foreach (var sync in await _orderSyncService.GetDueEInvoicesAsync(store.Id, DateTime.UtcNow, FattureInCloudDefaults.QueueBatchSize))
            {
                try
                {
                    // The second value is StopRun: on connection trouble the pass stops at once
                    // and the message goes back to the caller, and every remaining row waits for
                    // the next run.
                    var (sent, hasError, errorMessage) = await SendEInvoiceAsync(sync, settings, connection);
                    if (sent == true)
                        runResult.EInvoicesSent++;
                    if (hasError)
                        return errorMessage;
                }
                catch (Exception ex)
                {
                    // An exception on one row is written to the platform log and the loop moves
                    // on; no failure is recorded on the row here.
                    await _logger.ErrorAsync($"{FattureInCloudDefaults.LogPrefix} E-invoice send failed for order #{sync.OrderId}", ex);
                }
            }

            foreach (var refund in await _orderSyncService.GetDueRefundEInvoicesAsync(store.Id, DateTime.UtcNow, FattureInCloudDefaults.QueueBatchSize))
            {
                try
                {
                    var (sent, hasError, errorMessage) = await SendRefundEInvoiceAsync(refund, settings, connection);
                    if (sent == true)
                        runResult.EInvoicesSent++;
                    if (hasError)
                        return errorMessage;
                }
                catch (Exception ex)
                {
                    await _logger.ErrorAsync($"{FattureInCloudDefaults.LogPrefix} E-invoice send failed for refund on order #{refund.OrderId}", ex);
                }
            }

            return null;
        }

        protected static string GetOrderNumber(Order? order, FicOrderSync? record)
        {
            return order?.CustomOrderNumber ?? $"#{record?.OrderId}";
        }

        protected static string GetDocumentNumber(FicOrderSync? record)
        {
            // Number and numeration are joined with no separator. Example: "12" and "/A" give
            // "12/A"; no number but id 987 gives "document #987"; neither, or a null record, gives
            // "pending upload".
            if (!string.IsNullOrWhiteSpace(record?.DocumentNumber))
                return record.DocumentNumber + record.Numeration;
            return record?.DocumentId > 0 ? $"document #{record.DocumentId}" : "pending upload";
        }

        protected static DateTime GetPostponeUntilUtc(DateTime? retryAtUtc)
        {
            const double provisionalPostponeMinutes = 30;
            // A server retry time in the future wins, plus one minute of slack; otherwise the
            // retry is 30 minutes from now. Example: called at 10:00 with a retry time of 10:05
            // gives 10:06; with no retry time or with 09:55 it gives 10:30.
            return retryAtUtc.HasValue && retryAtUtc.Value > DateTime.UtcNow
                ? retryAtUtc.Value.AddMinutes(1)
                : DateTime.UtcNow.AddMinutes(provisionalPostponeMinutes);
        }

        protected static bool IsShipped(Order order)
        {
            // Delivered counts as shipped, so an order that goes straight to Delivered still meets
            // the shipped trigger.
            return order.ShippingStatus is ShippingStatus.Shipped or ShippingStatus.Delivered;
        }

        /// <summary>
        /// Paid only when every document payment plan is paid.
        /// A paid plan next to an unknown one is still not settled:
        /// the unrecognized plan may hold the outstanding balance.
        /// </summary>
        public static FicPaymentStatus ToPaymentStatus(IList<FicDocumentPayment>? payments)
        {
            // Null entries are dropped first; a null or empty list means None.
            var paymentList = payments?.Where(payment => payment is not null).ToList();
            if (paymentList is null || !paymentList.Any())
                return FicPaymentStatus.None;

            // Status strings are compared ignoring case.
            if (paymentList.All(payment => string.Equals(payment.Status, "PAID", StringComparison.InvariantCultureIgnoreCase)))
                return FicPaymentStatus.Paid;

            // Reversed needs at least one reversed entry and no NOT_PAID entry. Example: [PAID,
            // reversed] gives Reversed, while [PAID, NOT_PAID] and [PAID, unknown] give NotPaid.
            if (paymentList.Any(payment => string.Equals(payment.Status, "reversed", StringComparison.InvariantCultureIgnoreCase))
                && !paymentList.Any(payment => string.Equals(payment.Status, "NOT_PAID", StringComparison.InvariantCultureIgnoreCase)))
            {
                return FicPaymentStatus.Reversed;
            }

            return FicPaymentStatus.NotPaid;
        }

        protected static DateTime? GetPaidDate(IList<FicDocumentPayment>? payments)
        {
            // Dates that do not parse are ignored. The latest of the rest is returned with its
            // kind set to Utc and no time-zone conversion; null when none parse.
            var paidDates = payments?
                .Select(payment => FicHttpClient.ParseDate(payment?.PaidDate))
                .Where(date => date.HasValue)
                .Select(date => date!.Value)
                .ToList();
            return paidDates is not null && paidDates.Any()
                ? DateTime.SpecifyKind(paidDates.Max(), DateTimeKind.Utc)
                : null;
        }

        /// <summary>
        /// Explains why an order must not be exported at all, or returns null.
        /// </summary>
        protected static string? GetExportBlocker(Order? order, FattureInCloudSettings settings, UploadSource source)
        {
            // Checks run in a fixed order and the first hit wins, so a deleted order that was also
            // cancelled reports that it no longer exists.
            if (order is null || order.Deleted)
                return "The order no longer exists.";

            // A cancelled or voided order must never be invoiced.
            if (order.OrderStatus == OrderStatus.Cancelled)
                return $"Order {order.CustomOrderNumber} is cancelled.";

            // A full refund blocks the export; a partial refund does not.
            if (order.PaymentStatus == PaymentStatus.Refunded)
                return $"Order {order.CustomOrderNumber} is fully refunded.";

            if (order.PaymentStatus == PaymentStatus.Voided)
                return $"Order {order.CustomOrderNumber} is voided.";

            // The remaining gates are the Automatic sync's own filters. Manual and
            // bulk actions send the order the merchant chose as-is: only the hard
            // blocks above apply.
            if (source is UploadSource.Manual or UploadSource.Bulk)
                return null;

            // A comma list with entries trimmed and empty entries removed, compared ignoring case.
            // Example: " Payments.Manual ,,Payments.CheckMoneyOrder" excludes exactly those two
            // system names.
            var excluded = (settings.ExcludedPaymentMethods ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (!string.IsNullOrWhiteSpace(order.PaymentMethodSystemName)
                && excluded.Contains(order.PaymentMethodSystemName, StringComparer.InvariantCultureIgnoreCase))
            {
                return $"The payment method \"{order.PaymentMethodSystemName}\" is excluded.";
            }

            // Only an exact zero total is skipped, and only when the setting asks for it.
            if (settings.SkipZeroTotalOrders && order.OrderTotal == 0)
                return "The order total is zero.";

            // OrderPlaced and Manual add no gate here; the scheduled pass does not queue orders at
            // all under the Manual trigger.
            switch (settings.ExportTrigger)
            {
                case ExportTrigger.OrderPaid:
                    if (!FicInvoiceBuilder.IsPaid(order))
                        return $"Order {order.CustomOrderNumber} is not paid ({order.PaymentStatus}).";
                    break;
                case ExportTrigger.OrderShipped:
                    if (!IsShipped(order))
                        return $"Order {order.CustomOrderNumber} is not shipped ({order.ShippingStatus}).";
                    break;
                case ExportTrigger.OrderCompleted:
                    if (order.OrderStatus != OrderStatus.Complete)
                        return $"Order {order.CustomOrderNumber} is not completed ({order.OrderStatus}).";
                    break;
            }

            return null;
        }

        // Network failures and throttling are worth retrying; bad data is not.
        protected static bool RegisterFailedAttempt(
            FicOrderSync record, FattureInCloudSettings settings, string error, bool retryable)
        {
            // A limit of zero or less acts as one attempt.
            var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
            record.Attempts++;
            record.LastError = CommonHelper.EnsureMaximumLength(error, 4000, null);

            // A non-retryable error ends the row at once whatever the count. Giving up clears
            // NextAttemptOnUtc, so the row is no longer picked up as due.
            if (!retryable || record.Attempts >= maxAttempts)
            {
                record.NextAttemptOnUtc = null;
                return true;
            }

            var delays = FattureInCloudDefaults.RetryDelays;
            // Same clamped delay table as the e-invoice retries. Example: attempt 2 with four
            // configured delays waits delays[1].
            record.NextAttemptOnUtc = DateTime.UtcNow.Add(delays[Math.Min(record.Attempts, delays.Length) - 1]);
            return false;
        }

        protected static FicUploadResult GetExistingResult(FicOrderSync record)
        {
            // Reports an existing link without touching the row; DocumentNumber uses the same
            // fallback text as the logs.
            return new FicUploadResult
            {
                Outcome = FicUploadResult.UploadOutcome.AlreadyUploaded,
                DocumentId = record.DocumentId,
                DocumentNumber = GetDocumentNumber(record),
                DocumentTotal = record.DocumentTotal,
                ClientId = record.ClientId
            };
        }

        protected static FicUploadResult ErrorResult(string message)
        {
            // A non-retryable failure tied to no queue row, used to refuse manual actions early.
            return new FicUploadResult
            {
                Outcome = FicUploadResult.UploadOutcome.Failed,
                ErrorMessage = message,
                Retryable = false
            };
        }

        /// <summary>
        /// The configured document's VAT types, cached per connection. An empty
        /// list with an error message means the list could not be fetched (so the
        /// invoice must not be uploaded untaxed as if every rate had matched).
        /// </summary>
        protected virtual async Task<(IList<FicVatType> VatTypes, string? ErrorMessage, string? ErrorDetails, bool IsConnectionProblem, DateTime? RetryAtUtc)> LoadVatTypesAsync(
            FattureInCloudSettings settings, FicConnection connection)
        {
            // Same key parts as GetCachedAsync uses for VAT types, store then company, so both
            // methods share one entry; this method also sets the list cache time.
            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(FicCacheKeys.VatTypesCacheKey, connection.StoreId, connection.CompanyId);
            cacheKey.CacheTime = FattureInCloudDefaults.ListCacheMinutes;

            var cached = await _staticCacheManager.GetAsync<List<FicVatType>>(cacheKey, (List<FicVatType>?)null);
            // An empty cached list counts as a miss, so an account that once returned no rates is
            // asked again.
            if (cached is not null && cached.Any())
                return (cached, null, null, false, null);

            var response = await _ficHttpClient.GetVatTypesAsync(connection);
            // A failure returns an empty list with a message. The connection flag and retry time
            // let UploadOrderAsync postpone instead of counting a failed attempt.
            if (!response.IsSuccess || response.Data?.Data is null)
                return (new List<FicVatType>(), $"Could not read the VAT types: {response.Error ?? "unknown error"}", response.FormatDetails(), response.IsConnectionProblem, response.RetryAtUtc);

            await _staticCacheManager.SetAsync(cacheKey, response.Data.Data);
            return (response.Data.Data, null, null, false, null);
        }

        protected virtual async Task<DocumentLookup> FindDocumentByMarkerAsync(string documentType,
            DateTime uncertainSinceUtc, string marker, DateTime documentDate, FicConnection connection,
            Func<int, Task<bool>> isOwnedByOther)
        {
            // An empty lookup, with no match and no error, means nothing was found; Fail and
            // Incomplete fill the error fields.
            var lookup = new DocumentLookup();

            if (string.IsNullOrWhiteSpace(marker))
                return lookup;

            // The uncertain time is converted to an Italian calendar date so it can be compared
            // with the document date.
            var lowerItalian = FicHttpClient.ToItalianDate(uncertainSinceUtc);
            // The range spans from the earlier of the two dates minus one day to the later plus
            // one day. Example: uncertain since day D with a document dated D-2 gives D-3 to D+1.
            var periods = new[] { (start: lowerItalian < documentDate ? lowerItalian : documentDate,
                end: lowerItalian > documentDate ? lowerItalian : documentDate).start.AddDays(-1),
                (start: lowerItalian < documentDate ? lowerItalian : documentDate,
                end: lowerItalian > documentDate ? lowerItalian : documentDate).end.AddDays(1)
            };
            var range = $"date >= '{FicHttpClient.FormatDate(periods[0])}' and date <= '{FicHttpClient.FormatDate(periods[1])}'";
            // The first filter lets the API match the marker in the subject; the second, date
            // range only, is the fallback when the API rejects the first filter as invalid.
            var filters = new List<string>
            {
                $"{range} and subject contains '{FicHttpClient.EscapeQueryValue(marker)}'",
                range
            };
            var filterIndex = 0;
            var filter = filters[filterIndex];
            var page = 1;

            while (page <= FattureInCloudDefaults.MaxLookupPages)
            {
                var response = await _ficHttpClient.ListDocumentsAsync(connection, documentType, filter, "date", page);

                // A validation error switches once to the next filter and restarts at page 1; any
                // other failure ends the search through Fail.
                if (!response.IsSuccess && response.IsValidationError && filterIndex < filters.Count - 1)
                {
                    filter = filters[++filterIndex];
                    page = 1;
                    continue;
                }

                if (!response.IsSuccess)
                    return lookup.Fail(response);

                var items = response.Data?.Data ?? new List<FicIssuedDocument>();

                // Subjects are always checked locally with an ordinal Contains, which the
                // date-only fallback depends on to find the marker.
                foreach (var item in items.Where(item => item.Subject?.Contains(marker, StringComparison.Ordinal) == true))
                {
                    // A document already linked to another row is passed over, so a marker match
                    // never attaches one document to two records.
                    if (!await isOwnedByOther(item.Id!.Value))
                    {
                        lookup.Match = item;
                        return lookup;
                    }
                }

                var lastPage = response.Data?.LastPage ?? page;

                // Stops at the last page or at a short page, meaning no match exists in the range.
                if (page >= lastPage || items.Count < FattureInCloudDefaults.ListPageSize)
                    return lookup;

                page++;
            }

            // Reaching MaxLookupPages without an answer is reported as an error rather than as not
            // found, so callers never create a second document after a partial search.
            return lookup.Incomplete(uncertainSinceUtc);
        }

        protected virtual async Task<DocumentLookup> FindCreatedDocumentAsync(FicOrderSync record, FicInvoiceDraft draft,
            FicConnection connection)
        {
            // Without both an uncertain time and a marker there is nothing to recover.
            if (!record.UncertainSinceUtc.HasValue || string.IsNullOrWhiteSpace(record.UncertainMarker))
                return new DocumentLookup();

            // Receipts and invoices are searched in their own lists, and a draft without a date
            // uses today's Italian date. A hit counts as owned when any sync row already holds
            // that document id.
            return await FindDocumentByMarkerAsync(record.DocumentType == DocumentType.Receipt ? "receipt" : "invoice",
                record.UncertainSinceUtc.Value, record.UncertainMarker,
                draft.DocumentDate == default ? FicHttpClient.GetItalianToday() : draft.DocumentDate, connection,
                async id => (await _orderSyncService.GetByDocumentIdsAsync(new[] { id })).Any());
        }

        protected virtual void ApplyDocument(FicOrderSync record, FicIssuedDocument document)
        {
            // Copies only the values the API actually returned, so a partial document never blanks
            // stored fields.
            if (document == null)
                return;

            // Number and numeration are cut to their column lengths.
            if (document.Number > 0)
                record.DocumentNumber = CommonHelper.EnsureMaximumLength(document.Number.ToString(), FattureInCloudDefaults.MaxNumberLength);

            if (document.Numeration != null)
                record.Numeration = CommonHelper.EnsureMaximumLength(document.Numeration, FattureInCloudDefaults.MaxNumerationLength);

            var date = FicHttpClient.ParseDate(document.Date);

            if (date.HasValue)
                record.DocumentDate = date;

            if (document.AmountGross.HasValue)
                record.DocumentTotal = document.AmountGross.Value;

            // The client id is overwritten only by a positive entity id.
            if (document.Entity?.Id > 0)
                record.ClientId = document.Entity.Id!.Value;
        }

        protected virtual async Task<FicUploadResult> LinkUploadedAsync(FicOrderSync record, Order order,
            FattureInCloudSettings settings, FicConnection connection, FicIssuedDocument document,
            FicInvoiceDraft draft, FicResponse<FicDataResponse<FicIssuedDocument>>? response, bool alreadyExisted)
        {
            // Starts from the builder's warnings; fetch and total problems are appended below.
            var warnings = draft.Warnings.ToList();
            var details = new List<string>();

            if (response != null)
                details.Add(response.FormatDetails());

            // The row becomes Uploaded and every retry and uncertainty field is cleared, whether
            // the document was just created or found again by its marker.
            record.Status = FicSyncStatus.Uploaded;
            record.DocumentType = settings.DocumentType;
            record.DocumentId = document.Id ?? 0;
            record.CompanyId = connection.CompanyId;
            // The client id from the draft is provisional; ApplyDocument replaces it below when
            // the document names its entity.
            record.ClientId = draft.Document?.Entity?.Id ?? 0;
            record.CurrencyCode = "EUR";
            record.VatSummary = draft.VatSummary;
            record.DocumentTotal = draft.ExpectedTotal;
            // Keeps the first upload time when the row already has one.
            record.UploadedOnUtc ??= DateTime.UtcNow;
            record.Attempts = 0;
            record.LastError = null;
            record.NextAttemptOnUtc = null;
            record.UncertainSinceUtc = null;
            record.UncertainMarker = null;

            // The create response may lack the number or the payments list; the full document is
            // fetched then, and a failed fetch only adds a warning.
            if (!document.Number.HasValue || document.PaymentsList == null)
            {
                var fetched = await _ficHttpClient.GetDocumentAsync(connection, record.DocumentId);

                if (fetched.IsSuccess && fetched.Data?.Data != null)
                    document = fetched.Data.Data;
                else
                    warnings.Add("{ dkp }" + fetched.Error);
            }

            ApplyDocument(record, document);

            // Warns when the gross total differs from the expected total by a cent or more, both
            // with and without stamp duty. Example: expected 100.00 and a document of 102.00 with
            // 2.00 stamp duty give no warning; 101.50 with no stamp duty warns.
            if (document.AmountGross.HasValue &&
                Math.Abs(document.AmountGross.Value - draft.ExpectedTotal) >= 0.01M &&
                Math.Abs(document.AmountGross.Value - draft.ExpectedTotal - (document.StampDuty ?? 0)) >= 0.01M)
            {
                warnings.Add(
                    $"{{ dkq }}{document.AmountGross.Value:0.00}{{ dkr }}{draft.ExpectedTotal:0.00}{{ dks }}dkt");
            }

            record.PaymentStatus = ToPaymentStatus(document.PaymentsList);

            // The paid date is set only once, so a later pass does not move it.
            if (record.PaymentStatus == FicPaymentStatus.Paid)
                record.PaidOnUtc ??= GetPaidDate(document.PaymentsList) ?? DateTime.UtcNow;

            // The document's own e-invoice flag wins over the draft's, and a non-electronic
            // document gets state None.
            var isEInvoice = document.EInvoice ?? draft.IsEInvoice;
            record.EInvoiceStatus = CommonHelper.EnsureMaximumLength(document.EiStatus, 50);
            record.EInvoiceState = isEInvoice ? ToEInvoiceStatus(document.EiStatus) : FicEInvoiceStatus.None;
            record.EInvoiceAttempts = 0;
            record.EInvoiceError = null;
            // Pending puts the row into the due-documents queue for the PDF email or note; None
            // keeps it out of that queue.
            record.DocumentStatus = settings.SendInvoiceEmail || settings.AddInvoiceToOrderNotes
                ? FicDocumentStatus.Pending
                : FicDocumentStatus.None;

            // Saved before the logging and follow-up work, so the link survives an exception
            // thrown below.
            await _orderSyncService.UpdateAsync(record);

            var kind = settings.DocumentType == DocumentType.Receipt ? "{ dlq }" :
                isEInvoice ? "{ dgd }" : "{ dhf }";
            var number = GetDocumentNumber(record);
            var result = new FicUploadResult
            {
                Outcome = alreadyExisted ? FicUploadResult.UploadOutcome.AlreadyUploaded :
                    FicUploadResult.UploadOutcome.Uploaded,
                DocumentId = record.DocumentId,
                DocumentNumber = number,
                DocumentTotal = record.DocumentTotal,
                ClientId = record.ClientId,
                RequestJson = response?.RequestBody,
                ResponseJson = response?.Body,
                Warnings = warnings.Any() ? string.Join(Environment.NewLine, warnings) : null
            };

            await _logService.LogAsync(settings, order.StoreId, FicLogType.OrderUpload,
                warnings.Any() || alreadyExisted ? FicLogLevel.Warning : FicLogLevel.Success,
                (alreadyExisted
                     ? $"{{ dkt }}{order.CustomOrderNumber}{{ dlr }}{kind}{{ dki }}{number}{{ dls }}"
                     : $"{{ dkt }}{order.CustomOrderNumber}{{ dkw }}{kind}{{ dki }}{number}{{ dkx }}{record.DocumentTotal:0.00}{{ dky }}{record.VatSummary ?? "{ dkz }"}{{ dlu }}") +
                (warnings.Any() ? $"{{ dlv }}{string.Join("{ dki }", warnings)}" : "{ dky }"), string.Join(Environment.NewLine + Environment.NewLine, details),
                order.Id);

            await AddOrderNoteAsync(order.Id,
                $"{{ dlw }}{kind}{{ dki }}{number}{{ dlx }}{record.DocumentId}{{ dky }}", false);
            // Refunds skipped earlier because no invoice existed can now be issued.
            await RequeueSkippedRefundsAsync(order.Id);

            // An order cancelled while its upload was pending gets its void credit note queued at
            // once.
            if (order.OrderStatus == OrderStatus.Cancelled)
                await HandleOrderCancelledAsync(order);

            return result;
        }

        protected virtual async Task<FicUploadResult> SkipRecordAsync(FicOrderSync record, Order order,
            FattureInCloudSettings settings, string reason)
        {
            // Skipped rows leave the due queue. QueueQualifyingOrdersAsync, QueueOnEventAsync and
            // the manual actions can put them back once the blocker is gone.
            record.Status = FicSyncStatus.Skipped;
            record.LastError = CommonHelper.EnsureMaximumLength(reason, 4000)!;
            record.NextAttemptOnUtc = null;
            await _orderSyncService.UpdateAsync(record);
            await _logService.LogAsync(settings, record.StoreId, FicLogType.OrderUpload, FicLogLevel.Warning,
                $"{{ dmv }}{GetOrderNumber(order, record)}{{ dmw }}{reason}", null, record.OrderId);

            return new FicUploadResult
            {
                Outcome = FicUploadResult.UploadOutcome.Skipped,
                ErrorMessage = reason,
                Retryable = false
            };
        }

        protected virtual async Task<FicUploadResult> SkipUncertainRecordAsync(FicOrderSync record, Order order,
            FattureInCloudSettings settings, FicConnection connection, FicInvoiceDraft draft, string blocker)
        {
            // Without a usable draft there is no document date to search with, so the row is
            // skipped with the draft error appended to the blocker.
            if (!string.IsNullOrEmpty(draft.Error) || draft.Document == null)
                return await SkipRecordAsync(record, order, settings, $"{blocker}{{ dmt }}{draft.Error}");

            var lookup = await FindCreatedDocumentAsync(record, draft, connection);

            // Connection trouble during the search postpones rather than skipping, because a
            // document may exist.
            if (lookup.StopRun)
                return await PostponeAsync(record, order, settings, lookup.Error!, lookup.RetryAtUtc);

            // A search that failed or ran out of pages counts as a retryable failure and keeps the
            // uncertainty for the next try.
            if (!string.IsNullOrEmpty(lookup.Error))
                return await FailUploadAsync(record, order, settings,
                    $"{{ ccq }}{order.CustomOrderNumber}{{ dmx }}{lookup.Error}", lookup.Details, FicLogType.OrderUpload,
                    true);

            // A document found by its marker is linked even though the order is now blocked, so it
            // is not left without a row.
            if (lookup.Match != null)
                return await LinkUploadedAsync(record, order, settings, connection, lookup.Match, draft, null, true);

            // Nothing was created: the uncertainty is cleared so a later revival starts clean, and
            // the row is then skipped.
            record.UncertainSinceUtc = null;
            record.UncertainMarker = null;

            return await SkipRecordAsync(record, order, settings, blocker);
        }

        #region Helper Methods - Retry & Error Handling

        /// <summary>
        /// Postpone a queue record after a transient API condition.
        /// These do not count toward the abandon limit.
        /// </summary>
        protected virtual async Task<FicUploadResult> PostponeAsync(FicOrderSync record, Order order, FattureInCloudSettings settings, string error, DateTime? retryAtUtc)
        {
            // Attempts and status stay as they were; only the error and the next time change.
            record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
            record.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);

            await _orderSyncService.UpdateAsync(record);

            await _logService.LogAsync(settings, record.StoreId, FicLogType.OrderUpload, FicLogLevel.Warning,
                $"FIC upload postponed: {error} Order {GetOrderNumber(order, record)} is scheduled again at {record.NextAttemptOnUtc:u}.",
                null, record.OrderId);

            // StopRun tells the store loop to stop for this run, since the remaining rows would
            // meet the same condition.
            return new FicUploadResult
            {
                Outcome = FicUploadResult.UploadOutcome.Failed,
                ErrorMessage = error,
                StopRun = true
            };
        }

        /// <summary>
        /// Mark a queued order failed until the configured retry limit is reached.
        /// </summary>
        protected virtual async Task<FicUploadResult> FailUploadAsync(FicOrderSync record, Order order, FattureInCloudSettings settings, string error, string details, FicLogType logType, bool retryable, string sku = null)
        {
            // A blank error gets default text so logs and notes always say something.
            if (string.IsNullOrWhiteSpace(error))
                error = "FIC upload failed for an unknown reason.";

            var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
            // Counts the attempt and schedules the retry; abandoned rows leave the queue until
            // someone requeues them.
            var abandoned = RegisterFailedAttempt(record, settings, error, retryable);
            record.Status = abandoned ? FicSyncStatus.Abandoned : FicSyncStatus.Failed;

            await _orderSyncService.UpdateAsync(record);

            await _logService.LogAsync(settings, record.StoreId, logType, FicLogLevel.Warning,
                $"FIC upload failed for order {GetOrderNumber(order, record)}. Attempt {record.Attempts}/{maxAttempts}: {error}",
                details, record.OrderId, sku);

            // The order note tells staff either the scheduled retry time or that the automatic
            // upload stopped.
            await AddOrderNoteAsync(record.OrderId,
                $"{FattureInCloudDefaults.PluginFriendlyName}: attempt {record.Attempts}/{maxAttempts}: {error}" +
                (abandoned ? " Automatic upload abandoned." : $" Retry scheduled on {record.NextAttemptOnUtc:u}."), false);

            return new FicUploadResult
            {
                Outcome = FicUploadResult.UploadOutcome.Failed,
                ErrorMessage = error,
                ErrorDetails = details,
                FailedStep = logType,
                Retryable = retryable,
                Sku = sku
            };
        }
        #endregion

        #region Helper Methods - Queue

        /// <summary>
        /// Get the order, payment and shipping status filters matching the export trigger
        /// </summary>
        protected static (List<int> OrderStatusIds, List<int> PaymentStatusIds, List<int> ShippingStatusIds) GetTriggerFilters(FattureInCloudSettings settings)
        {
            // Defaults: every order status except Cancelled, every payment status except Refunded
            // and Voided, and no shipping filter.
            var orderStatusIds = Enum.GetValues<OrderStatus>()
                .Where(status => status != OrderStatus.Cancelled)
                .Select(status => (int)status)
                .ToList();

            var paymentStatusIds = Enum.GetValues<PaymentStatus>()
                .Where(status => status != PaymentStatus.Refunded && status != PaymentStatus.Voided)
                .Select(status => (int)status)
                .ToList();

            List<int> shippingStatus = null;

            switch (settings.ExportTrigger)
            {
                case ExportTrigger.OrderPaid:
                    // The paid trigger replaces the payment list outright, and partially refunded
                    // orders still count as paid.
                    paymentStatusIds = [(int)PaymentStatus.Paid, (int)PaymentStatus.PartiallyRefunded];
                    break;

                case ExportTrigger.OrderShipped:
                    shippingStatus = [(int)ShippingStatus.Shipped, (int)ShippingStatus.Delivered]; // Shipped & Delivered
                    break;

                case ExportTrigger.OrderCompleted:
                    // The completed trigger replaces the order status list with Complete only, so
                    // cancelled orders stay excluded.
                    orderStatusIds = [(int)OrderStatus.Complete];
                    break;
            }

            // A null shipping list means any shipping status.
            return (orderStatusIds, paymentStatusIds, shippingStatus);
        }

        /// <summary>
        /// Create the queue record of every order of the store, created since the start date, whose status
        /// matches the export trigger. Skipped orders that now qualify are re-queued instead of being duplicated.
        /// </summary>
        protected virtual async Task<(int Queued, int Existing)> QueueQualifyingOrdersAsync(Store store, FattureInCloudSettings settings, DateTime createdFromUtc, DateTime? createdToUtc, UploadSource source)
        {
            var (orderStatusIds, paymentStatus, shippingStatusIds) = GetTriggerFilters(settings);

            var queued = 0;
            var existing = 0;
            var pageIndex = 0;

            while (true)
            {
                // Searches one page of ScanPageSize orders at a time within the store and date
                // window, using the trigger filters.
                IPagedList<Order> orders = await _orderService.SearchOrdersAsync(store.Id, 0, 0, 0, 0, 0, 0, null,
                    createdFromUtc, createdToUtc, orderStatusIds, paymentStatus, shippingStatusIds, null, null, string.Empty, null, pageIndex, FattureInCloudDefaults.ScanPageSize);

                // The sync rows of the page are loaded in one call and looked up by order id.
                var records = (await _orderSyncService.GetByOrderIdsAsync(orders.Select(order => order.Id).ToArray())).ToDictionary(record => record.OrderId);

                foreach (var order in orders)
                {
                    if (!records.TryGetValue(order.Id, out var record))
                    {
                        // New rows are gated with the scheduled rules whatever the source, so a
                        // bulk back-fill applies the same payment-method, zero-total and trigger
                        // filters.
                        if (GetExportBlocker(order, settings, UploadSource.Scheduled) != null)
                            continue;

                        await _orderSyncService.GetOrCreateAsync(order, FicSyncStatus.Pending, source);
                        queued++;
                        continue;
                    }

                    // A skipped row is revived once it passes; its attempt count is kept, unlike
                    // QueueOnEventAsync, which resets it.
                    if (record.Status == FicSyncStatus.Skipped && GetExportBlocker(order, settings, UploadSource.Scheduled) == null)
                    {
                        record.Status = FicSyncStatus.Pending;
                        record.NextAttemptOnUtc = null;
                        record.LastSource = source;
                        await _orderSyncService.UpdateAsync(record);
                        queued++;
                        continue;
                    }

                    // Every other existing row, whether uploaded, failed or pending, is counted
                    // and left alone.
                    existing++;
                }

                if (!orders.HasNextPage)
                    break;

                pageIndex++;
            }

            return (queued, existing);
        }
        #endregion

        #region Helper Methods - Upload Queue

        /// <summary>
        /// Count the outcome of one queue record in the run totals
        /// </summary>
        protected static void CountUploadResult(FicRunResult runResult, FicUploadResult result)
        {
            switch (result.Outcome)
            {
                case FicUploadResult.UploadOutcome.Uploaded:
                case FicUploadResult.UploadOutcome.AlreadyUploaded:
                    runResult.Succeeded++;
                    break;

                case FicUploadResult.UploadOutcome.Skipped:
                    runResult.Skipped++;
                    break;

                default:
                    // Postponed rows carry StopRun and are not counted as failures.
                    if (!result.StopRun)
                        runResult.Failed++;

                    break;
            }
        }

        /// <summary>
        /// Export the due seller documents of one store, including the SDI e-invoice background pass
        /// </summary>
        protected virtual async Task ExportOrdersPerStoreAsync(Store store, FicRunResult runResult, bool waitForRun, ISet<int> checkedCompanies)
        {
            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(store.Id);
            if (!await IsEnabledAndConfiguredAsync(settings, store.Id))
                return;

            var storeLock = GetStoreLock(store.Id);
            // Scheduled runs do not wait at all, while a manual run waits up to ManualRunWait.
            // Either way a busy lock marks the result and returns without touching the store.
            if (!await storeLock.WaitAsync(waitForRun ? FattureInCloudDefaults.ManualRunWait : TimeSpan.Zero))
            {
                runResult.IsBusy = true;
                return;
            }

            try
            {
                // The scan window starts at the later of ExportFromDateUtc and 30 days ago.
                // Example: a start date 90 days back scans the last 30 days, and one 5 days back
                // scans 5.
                var retentionLimit = DateTime.UtcNow.AddDays(-30);
                var createdFromUtc = settings.ExportFromDateUtc > retentionLimit
                    ? settings.ExportFromDateUtc
                    : retentionLimit;

                // Safety net: converge qualifying orders missed by event-driven queueing
                if (settings.ExportTrigger != ExportTrigger.Manual)
                    await QueueQualifyingOrdersAsync(store, settings, createdFromUtc, null, UploadSource.Scheduled);

                // Runs before any upload so gaps between refunded amounts and credit notes are
                // recorded during this pass.
                await FindMissedRefundsAsync(store, settings, createdFromUtc);

                // One connection serves the whole store pass; the token may be refreshed while it
                // is built.
                FicConnection connection = await GetConnectionAsync(settings, store.Id);

                var now = DateTime.UtcNow;
                foreach (var record in await _orderSyncService.GetDueAsync(store.Id, now, FattureInCloudDefaults.QueueBatchSize))
                {
                    runResult.Processed++;

                    // Manual and bulk rows keep their source, so their upload applies only the
                    // hard blockers; every other row uses the scheduled rules.
                    var source = record.LastSource is UploadSource.Manual or UploadSource.Bulk ? record.LastSource : UploadSource.Scheduled;
                    FicUploadResult result;

                    try
                    {
                        result = await UploadOrderAsync(record, settings, source, null, store, connection);
                    }
                    catch (Exception ex)
                    {
                        // An exception counts as a retryable failure. The order is null here, so
                        // messages show the order id.
                        result = await FailUploadAsync(record, null, settings, ex.Message, ex.ToString(), FicLogType.OrderUpload, retryable: true);
                    }

                    CountUploadResult(runResult, result);

                    if (result.StopRun)
                    {
                        // Do not hammer the other due records of this store
                        runResult.Errors.Add($"{store.Name}: {result.ErrorMessage}");
                        return;
                    }
                }

                // The status scan works per company, and checkedCompanies is shared by every store
                // in the run, so stores on one company scan it only once.
                if (checkedCompanies.Add(settings.CompanyId))
                {
                    var documentStatusError = await CheckDocumentStatusAsync(connection, runResult);
                    if (!string.IsNullOrEmpty(documentStatusError))
                    {
                        runResult.Errors.Add($"{store.Name}: {documentStatusError}");
                        return;
                    }
                }

                // Runs after the status scan so payments just read from the API can mark orders
                // paid in the same pass.
                runResult.OrdersMarkedPaid += await RetryMarkOrdersPaidAsync(store.Id, settings);

                foreach (var record in await _orderSyncService.GetDueDocumentsAsync(store.Id, DateTime.UtcNow, FattureInCloudDefaults.QueueBatchSize))
                {
                    try
                    {
                        // A null order makes TrySendDocumentAsync load it. Blocked means the PDF
                        // could not be fetched for a postponable reason, which stops this store.
                        var (sent, blocked, error) = await TrySendDocumentAsync(null, record, false, settings, connection);

                        if (sent)
                            runResult.DocumentsSent++;

                        if (blocked)
                        {
                            runResult.Errors.Add($"{store.Name}: {error}");
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        await FailDocumentAsync(record, null, settings, ex.Message, ex.ToString(), true);
                    }
                }

                foreach (var refund in await _orderSyncService.GetDueRefundsAsync(store.Id, DateTime.UtcNow, FattureInCloudDefaults.QueueBatchSize))
                {
                    try
                    {
                        // True counts as created, false as failed, and null as skipped or
                        // deferred; blocked means a postponement that stops this store.
                        var (created, blocked) = await SendRefundAsync(refund, settings, connection, UploadSource.Scheduled);

                        if (created == true)
                            runResult.RefundsCreated++;
                        else if (created == false)
                            runResult.RefundsFailed++;

                        if (blocked)
                        {
                            runResult.Errors.Add($"{store.Name}: {refund.LastError}");
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        runResult.RefundsFailed++;

                        // The exception text becomes a retryable refund failure.
                        await FailRefundAsync(refund, null, settings, ex.Message, ex.ToString(), true);
                    }
                }

                // E-invoices go last, after this pass's invoices and credit notes exist; an error
                // is recorded, and since nothing follows, the store ends normally.
                if (settings.SendEInvoiceToSdi)
                {
                    var eInvoiceError = await SendDueEInvoicesAsync(store, settings, connection, runResult);
                    if (!string.IsNullOrEmpty(eInvoiceError))
                    {
                        runResult.Errors.Add($"{store.Name}: {eInvoiceError}");
                    }
                }
            }
            finally
            {
                storeLock.Release();
            }
        }
        #endregion

        #region Helper Methods - Queueing & Processing

        /// <summary>
        /// Add an order to the queue the moment a right event is raised: no need to wait for the background task.
        /// Skipped orders are re-queued when the event matches the export trigger.
        /// </summary>
        protected virtual async Task QueueOnEventAsync(Order order, ExportTrigger trigger, string eventName)
        {
            if (order == null)
                return;

            try
            {
                var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(order.StoreId);
                // Only the event that matches the configured trigger counts, and only for orders
                // created on or after the export start date.
                if (settings.ExportTrigger != trigger || order.CreatedOnUtc < settings.ExportFromDateUtc || !await IsEnabledAndConfiguredAsync(settings, order.StoreId))
                    return;

                var record = await _orderSyncService.GetByOrderIdAsync(order.Id);
                if (record == null)
                {
                    // Event rows are gated with the same filters as scheduled ones, since only
                    // Manual and Bulk sources bypass them.
                    if (GetExportBlocker(order, settings, UploadSource.Event) == null)
                        await _orderSyncService.GetOrCreateAsync(order, FicSyncStatus.Pending, UploadSource.Event);

                    return;
                }

                // A skipped row is revived with a fresh attempt count.
                if (record.Status == FicSyncStatus.Skipped && GetExportBlocker(order, settings, UploadSource.Event) == null)
                {
                    record.Status = FicSyncStatus.Pending;
                    record.Attempts = 0;
                    record.NextAttemptOnUtc = null;
                    record.LastSource = UploadSource.Event;
                    await _orderSyncService.UpdateAsync(record);
                }
            }
            catch (Exception exception)
            {
                // Failures go only to the debug log, so an event handler never breaks the order
                // workflow that raised the event.
                await LogMessageAsync($"{eventName}: order {order.Id} was not added to the {FattureInCloudDefaults.PluginFriendlyName} queue: {exception.Message}");
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Export eligible orders
        /// </summary>
        /// <param name="storeId">When supplied, restricts the run to that store; otherwise every store is processed.</param>
        /// <returns>
        /// 1. The report of the execution.
        /// </returns>
        public virtual async Task<FicRunResult> ExportOrdersAsync(int? storeId = null, bool waitForRun = false)
        {
            var result = new FicRunResult();
            // An expired licence stops the whole run before any store is touched.
            var licenseError = await CheckLicenseAsync();

            if (!string.IsNullOrEmpty(licenseError))
            {
                await _logger.WarningAsync(licenseError);
                result.Errors.Add(licenseError);
                return result;
            }

            // Shared across the store loop so each company's status scan runs once per run.
            var checkedCompanies = new HashSet<int>();

            foreach (var store in await _storeService.GetAllStoresAsync())
            {
                if (storeId.HasValue && store.Id != storeId.Value)
                    continue;

                try
                {
                    await ExportOrdersPerStoreAsync(store, result, waitForRun, checkedCompanies);
                }
                catch (Exception exception)
                {
                    // A failure in one store is recorded and logged, and the loop moves on to the
                    // next store.
                    result.Errors.Add(store.Name + ": " + exception.Message);
                    await _logger.ErrorAsync($"FattureInCloud run of store {store.Id} ({store.Name}) failed", exception);

                    var ficSettingsForStore = await _settingService.LoadSettingAsync<FattureInCloudSettings>(store.Id);
                    await _logService.LogAsync(ficSettingsForStore, store.Id, FicLogType.Connection, FicLogLevel.Error, "FattureInCloud run of store " + store.Name + " failed: " + exception.Message, exception.ToString());
                }
            }

            return result;
        }

        /// <summary>
        /// Queues an explicit set of orders, only those eligible, replacing whatever errors with a manual run
        /// </summary>
        /// <param name="orderIds">
        /// 1. The requested orders.
        /// </param>
        /// <returns>
        /// 1. The number of orders queued.
        /// </returns>
        public virtual async Task<(int Queued, int Failed)> QueueOrdersAsync(IList<int> orderIds, UploadSource source)
        {
            // Non-positive and repeated ids are dropped. Example: [5, 5, 0, 7] becomes [5, 7].
            var ids = (orderIds ?? new List<int>()).Where(id => id > 0).Distinct().ToArray();

            if (!ids.Any())
                return (0, 0);

            var queued = 0;
            var settingsByStore = new Dictionary<int, FattureInCloudSettings>();
            var enabledByStore = new Dictionary<int, bool>();

            foreach (var order in await _orderService.GetOrdersByIdsAsync(ids))
            {
                // Settings and the enabled check are loaded once per store and reused for every
                // order of that store.
                if (!settingsByStore.TryGetValue(order.StoreId, out var settings))
                {
                    settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(order.StoreId);
                    settingsByStore[order.StoreId] = settings;
                    enabledByStore[order.StoreId] = await IsEnabledAndConfiguredAsync(settings, order.StoreId);
                }

                if (!enabledByStore[order.StoreId])
                    continue;

                var existing = await _orderSyncService.GetByOrderIdAsync(order.Id);

                // An order that already has a document is not uploaded again; its failed follow-up
                // work is put back instead.
                if (existing?.Status == FicSyncStatus.Uploaded && existing.DocumentId > 0)
                {
                    var requeued = false;

                    // A failed or abandoned PDF send goes back to Pending with a fresh count.
                    if (existing.DocumentStatus == FicDocumentStatus.Failed || existing.DocumentStatus == FicDocumentStatus.Abandoned)
                    {
                        existing.DocumentStatus = FicDocumentStatus.Pending;
                        existing.Attempts = 0;
                        existing.NextAttemptOnUtc = null;
                        requeued = true;
                    }

                    // Failed and abandoned e-invoices, and NotSent ones that carry an error such
                    // as a dry-run note, go back to NotSent with a fresh count.
                    if (existing.EInvoiceState == FicEInvoiceStatus.Failed
                        || existing.EInvoiceState == FicEInvoiceStatus.Abandoned
                        || (existing.EInvoiceState == FicEInvoiceStatus.NotSent && !string.IsNullOrEmpty(existing.EInvoiceError)))
                    {
                        existing.EInvoiceState = FicEInvoiceStatus.NotSent;
                        existing.EInvoiceError = null;
                        existing.EInvoiceAttempts = 0;
                        existing.NextAttemptOnUtc = null;
                        requeued = true;
                    }

                    if (requeued)
                    {
                        existing.LastSource = source;
                        await _orderSyncService.UpdateAsync(existing);
                    }

                    foreach (var refund in await _orderSyncService.GetRefundsByOrderIdAsync(order.Id))
                    {
                        var refundRequeued = false;

                        // Failed, abandoned and skipped refunds return to Pending with a fresh
                        // count.
                        if (refund.Status == FicRefundStatus.Failed
                            || refund.Status == FicRefundStatus.Abandoned
                            || refund.Status == FicRefundStatus.Skipped)
                        {
                            refund.Status = FicRefundStatus.Pending;
                            refund.Attempts = 0;
                            refund.NextAttemptOnUtc = null;
                            refundRequeued = true;
                        }

                        // A credit note created but not transmitted is requeued on its own: the document itself exists
                        if (refund.Status == FicRefundStatus.Created
                            && (refund.EInvoiceState == FicEInvoiceStatus.Failed
                                || refund.EInvoiceState == FicEInvoiceStatus.Abandoned
                                || (refund.EInvoiceState == FicEInvoiceStatus.NotSent && !string.IsNullOrEmpty(refund.EInvoiceError))))
                        {
                            refund.EInvoiceState = FicEInvoiceStatus.NotSent;
                            refund.EInvoiceError = null;
                            refund.EInvoiceAttempts = 0;
                            refund.NextAttemptOnUtc = null;
                            refundRequeued = true;
                        }

                        if (refundRequeued)
                        {
                            await _orderSyncService.UpdateRefundAsync(refund);
                            requeued = true;
                        }
                    }

                    // An uploaded order counts as queued once if anything at all was put back.
                    if (requeued)
                        queued++;

                    continue;
                }

                // An order whose invoice was voided by a credit note is never uploaded again.
                if (existing?.Status == FicSyncStatus.Voided && existing.DocumentId > 0)
                    continue;

                // Manual and bulk sources meet only the hard blockers.
                if (GetExportBlocker(order, settings, source) != null)
                    continue;

                var sync = existing ?? await _orderSyncService.GetOrCreateAsync(order, FicSyncStatus.Pending, source);

                // Human user intent: a retry on an order they look at resets the automatic attempts
                if (sync.Status == FicSyncStatus.Abandoned || sync.Status == FicSyncStatus.Skipped)
                    sync.Attempts = 0;

                sync.Status = FicSyncStatus.Pending;
                sync.NextAttemptOnUtc = null;
                sync.LastSource = source;
                await _orderSyncService.UpdateAsync(sync);
                queued++;
                settings = null;
            }

            // The second value counts everything else that was requested: missing orders, disabled
            // stores, blocked orders and uploaded ones with nothing to redo. Example: 5 ids with 3
            // queued give (3, 2).
            return (queued, ids.Length - queued);
        }

        /// <summary>
        /// Back-fill: queues the orders already eligible that have no export yet
        /// </summary>
        /// <param name="storeId">
        /// 1. The scoped store, <c>null</c> for all.
        /// </param>
        /// <param name="createdFromUtc">
        /// 1. The beginning of the window.
        /// </param>
        /// <param name="createdToUtc">
        /// 1. The end of the window.
        /// </param>
        /// <returns>The number of orders queued.</returns>
        public virtual async Task<(int Queued, int Failed)> QueueMissingOrdersAsync(int? storeId, DateTime createdFromUtc, DateTime createdToUtc)
        {
            var queued = 0;
            var existing = 0;

            foreach (var store in await _storeService.GetAllStoresAsync())
            {
                // A null or non-positive store id means every store.
                if (storeId.HasValue && storeId.Value > 0 && store.Id != storeId.Value)
                    continue;

                var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(store.Id);

                if (!await IsEnabledAndConfiguredAsync(settings, store.Id))
                    continue;

                // The Bulk source is stored on new or revived rows, but the gate applied is the
                // scheduled one.
                var (queuedForStore, existingForStore) = await QueueQualifyingOrdersAsync(store, settings, createdFromUtc, createdToUtc, UploadSource.Bulk);
                queued += queuedForStore;
                existing += existingForStore;
            }

            return (queued, existing);
        }

        /// <summary>
        /// Handles the order-placed event
        /// </summary>
        /// <param name="order">
        /// 1. The order.
        /// </param>
        public virtual Task HandleOrderPlacedAsync(Order order)
        {
            // Each handler only queues; nothing is uploaded until the next run or a manual action.
            return QueueOnEventAsync(order, ExportTrigger.OrderPlaced, "order placed");
        }

        /// <summary>
        /// Handles the order-paid event
        /// </summary>
        /// <param name="order">
        /// 1. The order.
        /// </param>
        public virtual Task HandleOrderPaidAsync(Order order)
        {
            return QueueOnEventAsync(order, ExportTrigger.OrderPaid, "order paid");
        }

        /// <summary>
        /// Handles the order-shipped event
        /// </summary>
        /// <param name="order">
        /// 1. The order.
        /// </param>
        public virtual Task HandleOrderShippedAsync(Order order)
        {
            return QueueOnEventAsync(order, ExportTrigger.OrderShipped, "order shipped");
        }

        /// <summary>
        /// Handles the order-completed event
        /// </summary>
        /// <param name="order">
        /// 1. The order.
        /// </param>
        public virtual Task HandleOrderCompletedAsync(Order order)
        {
            return QueueOnEventAsync(order, ExportTrigger.OrderCompleted, "order completed");
        }

        #region Credit notes

        /// <summary>
        /// Registers the effect of a failed attempt
        /// </summary>
        /// <param name="refund">
        /// 1. The credit note.
        /// </param>
        /// <param name="settings">
        /// 1. The settings.
        /// </param>
        /// <param name="error">
        /// 1. The failure.
        /// </param>
        /// <param name="retryable">
        /// 1. A value indicating whether the failure is transient.
        /// </param>
        /// <returns><c>true</c> when it ends with failure, false to retry on the next pass.</returns>
        protected static bool RegisterFailedAttempt(FicRefundSync refund, FattureInCloudSettings settings, string error, bool retryable)
        {
            // Mirrors the order version on the refund's own counter: at least one attempt, an
            // immediate end on non-retryable errors, and the clamped delay table otherwise.
            var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);

            refund.Attempts++;
            refund.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

            if (!retryable || refund.Attempts >= maxAttempts)
            {
                refund.NextAttemptOnUtc = null;
                return true;
            }

            var delays = FattureInCloudDefaults.RetryDelays;
            refund.NextAttemptOnUtc = DateTime.UtcNow.Add(delays[Math.Min(refund.Attempts, delays.Length) - 1]);
            return false;
        }

        /// <summary>
        /// The refund rendered for logs
        /// </summary>
        /// <param name="refund">
        /// 1. The credit note.
        /// </param>
        /// <param name="order">
        /// 1. The order.
        /// </param>
        /// <returns>The description.</returns>
        protected static string DescribeRefund(FicRefundSync refund, Order order)
        {
            // Example: a partial refund of 30 on order 1001 reads "Credit note 30.00 for order
            // 1001"; without the order the reference is a hash sign and the order id.
            var reference = order?.CustomOrderNumber ?? ("#" + refund.OrderId);

            return refund.RefundType == FicRefundType.Void
                ? "Credit note for voided order " + reference
                : $"Credit note {refund.Amount:0.00} for order {reference}";
        }

        /// <summary>
        /// The number of the credit note, stored locally or rebuilt from its identifier
        /// </summary>
        /// <param name="refund">
        /// 1. The credit note.
        /// </param>
        /// <returns>The formatted number.</returns>
        protected static string GetCreditNoteNumber(FicRefundSync refund)
        {
            // Same pattern as GetDocumentNumber: number plus numeration, else a hash sign and the
            // id, else "credit note".
            if (!string.IsNullOrWhiteSpace(refund?.CreditNoteNumber))
                return refund.CreditNoteNumber + refund.Numeration;

            return refund?.CreditNoteId > 0 ? "#" + refund.CreditNoteId : "credit note";
        }

        /// <summary>
        /// Marks a credit note as not to be issued
        /// </summary>
        /// <param name="refund">
        /// 1. The credit note.
        /// </param>
        /// <param name="order">
        /// 1. The order.
        /// </param>
        /// <param name="settings">
        /// 1. The settings.
        /// </param>
        /// <param name="reason">
        /// 1. The reason.
        /// </param>
        protected virtual async Task SkipRefundAsync(FicRefundSync refund, Order order, FattureInCloudSettings settings, string reason)
        {
            // Skipped refunds leave the queue; RequeueSkippedRefundsAsync and QueueOrdersAsync can
            // bring them back.
            refund.Status = FicRefundStatus.Skipped;
            refund.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
            refund.NextAttemptOnUtc = null;

            await _orderSyncService.UpdateRefundAsync(refund);

            await _logService.LogAsync(settings, refund.StoreId, FicLogType.CreditNote, FicLogLevel.Warning, DescribeRefund(refund, order) + " not issued: " + reason, orderId: refund.OrderId);
        }

        /// <summary>
        /// Registers a failed attempt, ending it as failure when attempts are exhausted
        /// </summary>
        protected virtual async Task FailRefundAsync(FicRefundSync refund, Order order, FattureInCloudSettings settings, string error, string details, bool retryable)
        {
            if (string.IsNullOrWhiteSpace(error))
                error = "Credit note could not be created";

            var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
            // Counts the attempt and schedules the retry; abandoned refunds wait for a manual
            // requeue.
            var abandoned = RegisterFailedAttempt(refund, settings, error, retryable);

            refund.Status = abandoned ? FicRefundStatus.Abandoned : FicRefundStatus.Failed;

            await _orderSyncService.UpdateRefundAsync(refund);

            var description = DescribeRefund(refund, order);

            await _logService.LogAsync(settings, refund.StoreId, FicLogType.CreditNote, FicLogLevel.Error, $"{description} failed (attempt {refund.Attempts}/{maxAttempts}): {error}", details, refund.OrderId);

            // The note gives either the next retry time or, once the limit is reached, the way to
            // restart.
            await AddOrderNoteAsync(refund.OrderId, $"{description} failed (attempt {refund.Attempts}/{maxAttempts}): {error}" + (abandoned ? " Maximum attempts reached, to retry with: nopCommerce:FattureInCloud:ForceOrderExport" : " Next attempt on " + $"{refund.NextAttemptOnUtc:f} UTC"), false);
        }

        /// <summary>
        /// Postpones without counting an attempt whenever the source is not ours
        /// </summary>
        protected virtual async Task PostponeRefundAsync(FicRefundSync refund, FattureInCloudSettings settings, string error, DateTime? retryAtUtc)
        {
            // Same rule as PostponeAsync: no attempt counted and the status unchanged.
            refund.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
            refund.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);

            await _orderSyncService.UpdateRefundAsync(refund);
            await _logService.LogAsync(settings, refund.StoreId, FicLogType.Connection, FicLogLevel.Error, $"Credit note postponed: {error}. Next attempt on {refund.NextAttemptOnUtc:f} UTC", orderId: refund.OrderId);
        }

        /// <summary>
        /// Completes a credit note, recording the remainders that were only reported
        /// </summary>
        protected virtual async Task CompleteRefundAsync(FicRefundSync refund, Order order, FattureInCloudSettings settings, string message, string details, string warning = null)
        {
            refund.Status = FicRefundStatus.Created;
            refund.Attempts = 0;
            // A warning still completes the refund; it stays in LastError and lowers the log level
            // to Warning.
            refund.LastError = string.IsNullOrEmpty(warning) ? null : CommonHelper.EnsureMaximumLength(warning, 4000);
            refund.NextAttemptOnUtc = null;
            refund.UncertainSinceUtc = null;
            refund.UncertainMarker = null;
            refund.CompletedOnUtc = DateTime.UtcNow;

            await _orderSyncService.UpdateRefundAsync(refund);
            await _logService.LogAsync(settings, refund.StoreId, FicLogType.CreditNote, string.IsNullOrEmpty(warning) ? FicLogLevel.Success : FicLogLevel.Warning, message + (string.IsNullOrEmpty(warning) ? string.Empty : ". " + warning), details, refund.OrderId);
            await AddOrderNoteAsync(refund.OrderId, message, false);
        }

        /// <summary>
        /// Puts back in the queue the skipped credit notes of the order that were never issued
        /// </summary>
        /// <param name="orderId">
        /// 1. The order.
        /// </param>
        protected virtual async Task RequeueSkippedRefundsAsync(int orderId)
        {
            foreach (var refund in await _orderSyncService.GetRefundsByOrderIdAsync(orderId))
            {
                // Only refunds never issued are revived; a skipped refund that already has a
                // credit note id is left alone.
                if (refund.Status == FicRefundStatus.Skipped && refund.CreditNoteId <= 0)
                {
                    refund.Status = FicRefundStatus.Pending;
                    refund.Attempts = 0;
                    refund.NextAttemptOnUtc = null;
                    await _orderSyncService.UpdateRefundAsync(refund);
                }
            }
        }

        /// <summary>
        /// Copies what came back of an issued credit note into the refund
        /// </summary>
        /// <param name="refund">
        /// 1. The refund.
        /// </param>
        /// <param name="creditNote">
        /// 1. The returned credit note.
        /// </param>
        protected virtual void ApplyCreditNote(FicRefundSync refund, FicIssuedDocument creditNote)
        {
            if (creditNote == null)
                return;

            // Only a positive number and a present numeration overwrite the stored values.
            if (creditNote.Number.HasValue && creditNote.Number.Value > 0)
                refund.CreditNoteNumber = CommonHelper.EnsureMaximumLength(creditNote.Number.Value.ToString(), FattureInCloudDefaults.MaxNumberLength);

            if (creditNote.Numeration != null)
                refund.Numeration = CommonHelper.EnsureMaximumLength(creditNote.Numeration, FattureInCloudDefaults.MaxNumerationLength);
        }

        #endregion

        #endregion

        protected virtual async Task<(bool? Retry, bool IsCancellation)> CompleteKnownCreditNoteAsync(FicRefundSync refund, FicOrderSync record, Order order,
            FattureInCloudSettings settings, FicConnection connection)
        {
            // The refund already has a credit note id, so nothing is created again; the read only
            // refreshes the number and the e-invoice state.
            FicResponse<FicDataResponse<FicIssuedDocument>> creditNoteResponse = await _ficHttpClient.GetDocumentAsync(connection, refund.CreditNoteId);

            // A failed read is ignored and completion goes ahead with the stored values.
            if (creditNoteResponse.IsSuccess && creditNoteResponse.Data?.Data is not null)
            {
                ApplyCreditNote(refund, creditNoteResponse.Data.Data);
                refund.EInvoiceStatus = CommonHelper.EnsureMaximumLength(creditNoteResponse.Data.Data.EiStatus, 50);
                // Non-electronic credit notes are marked NotCreated.
                refund.EInvoiceState = creditNoteResponse.Data.Data.EInvoice == true
                    ? ToEInvoiceStatus(creditNoteResponse.Data.Data.EiStatus)
                    : FicEInvoiceStatus.NotCreated;
            }

            // A void credit note also retires the original invoice's row.
            if (refund.RefundType == FicRefundType.Void && record.Status != FicSyncStatus.Voided)
            {
                record.Status = FicSyncStatus.Voided;
                await _orderSyncService.UpdateAsync(record);
            }

            var createdBy = DescribeRefund(refund, order) +
                            $" credit note {GetCreditNoteNumber(refund)} already exists on Fatture in Cloud.";
            await CompleteRefundAsync(refund, order, settings, createdBy, null, null);
            return (true, false);
        }

        protected virtual async Task<(bool? Retry, bool IsCancellation)> SendRefundAsync(FicRefundSync refund, FattureInCloudSettings settings, FicConnection connection, UploadSource source)
        {
            var order = await _orderService.GetOrderByIdAsync(refund.OrderId);
            // Without an order no credit note can be built, so the refund is skipped for good.
            if (order is null)
            {
                await SkipRefundAsync(refund, null, settings, "The nopCommerce order no longer exists.");
                return (null, false);
            }

            var record = await _orderSyncService.GetByOrderIdAsync(refund.OrderId);

            // A known credit note id means the document exists, so the refund is completed instead
            // of sent again.
            if (record is not null && refund.CreditNoteId > 0)
                return await CompleteKnownCreditNoteAsync(refund, record, order, settings, connection);

            if (record is null || record.DocumentId <= 0 || record.Status != FicSyncStatus.Uploaded)
            {
                // An invoice still waiting to upload defers the refund by ten minutes without
                // counting an attempt.
                if (record is { Status: FicSyncStatus.Pending or FicSyncStatus.Failed })
                {
                    refund.LastError = "The invoice has not been sent to Fatture in Cloud yet.";
                    refund.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(10);
                    await _orderSyncService.UpdateRefundAsync(refund);
                    return (null, false);
                }

                // Any other state without a linked invoice skips the refund;
                // RequeueSkippedRefundsAsync revives it once the invoice is linked.
                await SkipRefundAsync(refund, order, settings, record?.Status == FicSyncStatus.Voided ? "The original invoice was voided." : "The order is not synced with Fatture in Cloud.");
                return (null, false);
            }

            // The matching setting, VoidCancelledOrders for Void refunds and SyncRefunds for the
            // rest, must be on unless the action is manual. Example: with SyncRefunds off a
            // scheduled partial refund is skipped but a manual one goes ahead.
            if ((refund.RefundType == FicRefundType.Void ? !settings.VoidCancelledOrders : !settings.SyncRefunds) && source != UploadSource.Manual)
            {
                await SkipRefundAsync(refund, order, settings, refund.RefundType == FicRefundType.Void ? "Void refunds are disabled." : "Refund synchronization is disabled.");
                return (null, false);
            }

            // The credit note must be issued in the invoice's company, so a changed company
            // setting skips the refund; either id at 0 turns this check off.
            if (record.CompanyId > 0 && connection.CompanyId > 0 && record.CompanyId != connection.CompanyId)
            {
                await SkipRefundAsync(refund, order, settings,
                    $"The invoice {GetDocumentNumber(record)} was uploaded with company {record.CompanyId}, which differs from the selected company.");
                return (null, false);
            }

            // All refunds of the order are passed along so void amounts and sequence positions can
            // be worked out.
            var orderRefunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
            return await TrySyncRefundAsync(refund, record, order, orderRefunds, connection, settings);
        }

        protected static (FicRefundType RefundType, decimal Amount, string Reason)? GetMissedRefund(Order order, FicOrderSync record,
            IList<FicRefundSync> orderRefunds, bool cancellation)
        {
            if (cancellation)
            {
                // A cancelled order needs a void only when it has no void of any status and no
                // full refund that was not skipped; the void covers the invoice total.
                return orderRefunds.Any(refund => refund.RefundType == FicRefundType.Void) ||
                       orderRefunds.Any(refund => refund.RefundType == FicRefundType.Full && refund.Status != FicRefundStatus.Skipped)
                    ? null
                    : (FicRefundType.Void, record.DocumentTotal, "The refund was processed without a queue entry.");
            }

            var creditRefunds = orderRefunds.Where(refund => refund.RefundType != FicRefundType.Void).ToList();
            // Every non-void refund counts, whatever its status. Example: 30.00 refunded with a
            // 20.00 partial already recorded leaves 10.00 missing; 100.00 refunded on a 100.00
            // order with no earlier rows leaves 100.00.
            var missedTotal = Math.Round(order.RefundedAmount - creditRefunds.Sum(refund => refund.Amount), 2, MidpointRounding.AwayFromZero);
            // Full only when no credit refund exists yet and the gap reaches the order total
            // within half a cent; a zero or negative gap returns null.
            return missedTotal > 0
                ? (!creditRefunds.Any() && missedTotal >= order.OrderTotal - 0.005m ? FicRefundType.Full : FicRefundType.Partial,
                    missedTotal,
                    $"Refund of {order.RefundedAmount:N2} was recorded but {missedTotal:N2} of it has no matching credit note.")
                : null;
        }

        protected virtual async Task AddMissedRefundAsync(Order order, FattureInCloudSettings settings, FicRefundType refundType, decimal amount, string reason)
        {
            var now = DateTime.UtcNow;
            // Inserted as Abandoned, so it is never issued automatically; it records the gap for
            // the merchant, and QueueOrdersAsync can turn it back to Pending. The amount is
            // rounded to four decimals.
            var refund = new FicRefundSync
            {
                OrderId = order.Id,
                StoreId = order.StoreId,
                RefundType = refundType,
                Status = FicRefundStatus.Abandoned,
                Amount = Math.Round(amount, 4),
                LastError = CommonHelper.EnsureMaximumLength(reason + " This refund did not generate a credit note.", 4000),
                CreatedOnUtc = now,
                UpdatedOnUtc = now
            };
            await _orderSyncService.InsertRefundAsync(refund);
            await _logService.LogAsync(settings, order.StoreId, FicLogType.CreditNote, FicLogLevel.Warning,
                DescribeRefund(refund, order) + " detected: " + refund.LastError, orderId: order.Id);
            await AddOrderNoteAsync(order.Id, DescribeRefund(refund, order) + " detected: " + refund.LastError, false, 0);
        }

        #region Methods
        protected virtual async Task FindMissedRefundsAsync(Store store, FattureInCloudSettings settings, DateTime createdFromUtc)
        {
            // Nothing to look for when both refund syncing and cancelled-order voiding are off.
            if (!settings.SyncRefunds && !settings.VoidCancelledOrders)
                return;

            var refundFilters = new List<(List<int>? OrderStatusIds, List<int>? PaymentStatusIds)>();
            // Refund filter: partially refunded or refunded payments, with any order status.
            if (settings.SyncRefunds)
                refundFilters.Add((null, new List<int> { (int)PaymentStatus.PartiallyRefunded, (int)PaymentStatus.Refunded }));
            // Cancellation filter: cancelled orders with any payment status; its null payment list
            // is how the loop tells the two filters apart.
            if (settings.VoidCancelledOrders)
                refundFilters.Add((new List<int> { (int)OrderStatus.Cancelled }, null));

            foreach (var filter in refundFilters)
            {
                var pageIndex = 0;

                while (true)
                {
                    // Pages of 200 orders created since the window start.
                    var orders = await _orderService.SearchOrdersAsync(
                        store.Id,
                        createdFromUtc: createdFromUtc,
                        orderStatusIds: filter.OrderStatusIds,
                        paymentStatusIds: filter.PaymentStatusIds,
                        pageIndex: pageIndex,
                        pageSize: 200);

                    var orderIds = orders.Select(order => order.Id).ToArray();
                    var records = (await _orderSyncService.GetByOrderIdsAsync(orderIds))
                        .ToDictionary(record => record.OrderId);
                    var refunds = (await _orderSyncService.GetRefundsByOrderIdsAsync(orderIds))
                        .ToLookup(refund => refund.OrderId);

                    foreach (var order in orders)
                    {
                        // Only orders with an uploaded invoice can receive a credit note.
                        if (!records.TryGetValue(order.Id, out var record) || record.Status != FicSyncStatus.Uploaded || record.DocumentId <= 0)
                            continue;

                        var cancellation = filter.PaymentStatusIds == null;
                        var missedRefund = GetMissedRefund(order, record, refunds[order.Id].ToList(), cancellation);
                        if (missedRefund == null)
                            continue;

                        var notes = await _orderService.GetOrderNotesByOrderIdAsync(order.Id);
                        // Orders with any note from the last ten minutes are left for a later
                        // pass.
                        if (notes.Any(note => note.CreatedOnUtc > DateTime.UtcNow.AddMinutes(-10)))
                            continue;

                        // The order's refunds are read again just before inserting and the gap is
                        // recomputed, so a refund row added since the page was read is not
                        // duplicated.
                        var orderRefunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
                        missedRefund = GetMissedRefund(order, record, orderRefunds, cancellation);
                        if (missedRefund == null)
                            continue;

                        await AddMissedRefundAsync(order, settings, missedRefund.Value.RefundType, missedRefund.Value.Amount, missedRefund.Value.Reason);
                    }

                    if (!orders.HasNextPage)
                        break;

                    pageIndex++;
                }
            }
        }

        public virtual async Task HandleOrderRefundedAsync(Order order, decimal amount)
        {
            // Zero or negative amounts are ignored.
            if (order == null || amount <= decimal.Zero)
                return;

            try
            {
                var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(order.StoreId);
                // Only Enabled and SyncRefunds are checked here; whether the invoice exists is
                // decided later by SendRefundAsync.
                if (!settings.Enabled || !settings.SyncRefunds)
                    return;

                var refunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
                var hasNonVoidRefund = refunds
                    .Where(refund => refund.RefundType != FicRefundType.Void)
                    .ToList()
                    .Any();

                // Full only for the first non-void refund that reaches the total within half a
                // cent. Example: a 49.996 refund on a 50.00 order is Full, and any later refund is
                // Partial.
                var isFullRefund = !hasNonVoidRefund && amount >= order.OrderTotal - 0.005m;
                var refundType = isFullRefund ? FicRefundType.Full : FicRefundType.Partial;

                var now = DateTime.UtcNow;
                // The row is only queued; the credit note is issued by the next run or a manual
                // send.
                await _orderSyncService.InsertRefundAsync(new FicRefundSync
                {
                    OrderId = order.Id,
                    StoreId = order.StoreId,
                    RefundType = refundType,
                    Status = FicRefundStatus.Pending,
                    Amount = Math.Round(amount, 4),
                    CreatedOnUtc = now,
                    UpdatedOnUtc = now
                });
            }
            catch (Exception exception)
            {
                await LogMessageAsync($"Fatture in Cloud PUSH: cannot process refund event for order #{order.Id}. Amount: {amount}. Reason: {exception.Message}");
                await _logger.ErrorAsync($"Fatture in Cloud refund PUSH failed. Amount: {amount}. Order number: {order.CustomOrderNumber}", exception);
            }
        }

        public virtual async Task HandleOrderCancelledAsync(Order order)
        {
            if (order == null)
                return;

            try
            {
                var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(order.StoreId);
                if (!settings.Enabled || !settings.VoidCancelledOrders)
                    return;

                var record = await _orderSyncService.GetByOrderIdAsync(order.Id);
                // A cancellation before the invoice exists is handled later: LinkUploadedAsync
                // calls this method again once the document is linked.
                if (record?.Status != FicSyncStatus.Uploaded || record.DocumentId <= 0)
                    return;

                var refunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
                // A void that was skipped earlier, or a skipped full refund, does not block a new
                // void.
                var hasActiveVoid = refunds.Any(refund => refund.RefundType == FicRefundType.Void && refund.Status != FicRefundStatus.Skipped);
                var hasFullRefund = refunds.Any(refund => refund.RefundType == FicRefundType.Full && refund.Status != FicRefundStatus.Skipped);
                if (hasActiveVoid || hasFullRefund)
                    return;

                var now = DateTime.UtcNow;
                // The void starts at the invoice total; TrySyncRefundAsync lowers it by credit
                // notes already issued.
                await _orderSyncService.InsertRefundAsync(new FicRefundSync
                {
                    OrderId = order.Id,
                    StoreId = order.StoreId,
                    RefundType = FicRefundType.Void,
                    Status = FicRefundStatus.Pending,
                    Amount = Math.Round(record.DocumentTotal, 4),
                    CreatedOnUtc = now,
                    UpdatedOnUtc = now
                });
            }
            catch (Exception exception)
            {
                await LogMessageAsync($"Fatture in Cloud PUSH: cannot process cancellation event for order #{order.Id}. Reason: {exception.Message}");
                await _logger.ErrorAsync($"Fatture in Cloud cancellation PUSH failed. Order number: {order.CustomOrderNumber}", exception);
            }
        }

        protected virtual async Task<bool> TryMarkOrderPaidAsync(FicOrderSync record, FattureInCloudSettings settings)
        {
            // Each row is marked once, and MarkedPaidOnUtc records that it happened.
            if (!settings.MarkOrdersPaid || record.MarkedPaidOnUtc.HasValue)
                return false;

            var order = await _orderService.GetOrderByIdAsync(record.OrderId);
            if (order == null || order.Deleted)
                return false;
            // Only pending or authorized orders move; anything already paid, refunded or voided is
            // left alone.
            if (order.PaymentStatus != PaymentStatus.Pending && order.PaymentStatus != PaymentStatus.Authorized)
                return false;
            if (!_orderProcessingService.CanMarkOrderAsPaid(order))
                return false;

            // Marks through the platform's order processing service and then stamps the row so
            // RetryMarkOrdersPaidAsync skips it.
            await _orderProcessingService.MarkOrderAsPaidAsync(order);
            record.MarkedPaidOnUtc = DateTime.UtcNow;
            await _orderSyncService.UpdateAsync(record);
            var paidOn = record.PaidOnUtc.HasValue ? $" ({record.PaidOnUtc:O})." : ".";
            await _logService.LogAsync(settings, record.StoreId, FicLogType.Payment, FicLogLevel.Success,
                $"Order #{order.CustomOrderNumber} marked as paid from FIC document {GetDocumentNumber(record)}" + paidOn,
                orderId: order.Id);
            await AddOrderNoteAsync(order.Id, $"Fatture in Cloud: order marked as paid from document {GetDocumentNumber(record)}.");
            return true;
        }

        protected virtual async Task<int> RetryMarkOrdersPaidAsync(int storeId, FattureInCloudSettings settings)
        {
            if (!settings.MarkOrdersPaid)
                return 0;

            var markedPaid = 0;
            // Looks back MarkPaidRetryDays and takes at most MarkPaidRetryBatchSize rows that are
            // paid on Fatture in Cloud but not yet marked in the store.
            var createdFromUtc = DateTime.UtcNow.AddDays(-FattureInCloudDefaults.MarkPaidRetryDays);
            foreach (var record in await _orderSyncService.GetPaidNotMarkedAsync(storeId, createdFromUtc, FattureInCloudDefaults.MarkPaidRetryBatchSize))
            {
                if (await TryMarkOrderPaidAsync(record, settings))
                    markedPaid++;
            }

            return markedPaid;
        }

        protected virtual async Task<(bool Changed, bool MarkedPaid)> ApplyDocumentStatusAsync(FicOrderSync record, FicIssuedDocument document, FattureInCloudSettings settings, FicConnection connection)
        {
            if (document == null)
                return (false, false);

            // A snapshot of the stored fields, compared by tuple equality after the update to tell
            // whether anything changed.
            var before = (record.DocumentNumber, record.Numeration, record.DocumentTotal, record.PaymentStatusId, record.EInvoiceStatusId, record.EInvoiceStatus, record.DocumentDate, record.ClientId);
            var oldPaymentStatus = record.PaymentStatus;
            ApplyDocument(record, document);

            // A document without a payments list keeps the stored payment status.
            if (document.PaymentsList != null)
                record.PaymentStatus = ToPaymentStatus(document.PaymentsList);
            // The paid date is taken only on the move into Paid.
            if (record.PaymentStatus == FicPaymentStatus.Paid && oldPaymentStatus != FicPaymentStatus.Paid)
                record.PaidOnUtc = GetPaidDate(document.PaymentsList) ?? DateTime.UtcNow;

            var requestChanged = false;
            // A null EInvoice flag leaves the e-invoice fields alone.
            if (document.EInvoice == true)
                requestChanged = await ApplyEInvoiceStatusAsync(record, document.EiStatus, settings, connection);
            else if (document.EInvoice == false && record.EInvoiceState != FicEInvoiceStatus.NotCreated)
            {
                record.EInvoiceState = FicEInvoiceStatus.NotCreated;
                requestChanged = true;
            }

            var changed = requestChanged || !before.Equals((record.DocumentNumber, record.Numeration, record.DocumentTotal, record.PaymentStatusId, record.EInvoiceStatusId, record.EInvoiceStatus, record.DocumentDate, record.ClientId));
            if (changed)
                await _orderSyncService.UpdateAsync(record);

            // Logged only on the move into Reversed.
            if (record.PaymentStatus == FicPaymentStatus.Reversed && oldPaymentStatus != FicPaymentStatus.Reversed)
                await _logService.LogAsync(settings, record.StoreId, FicLogType.Payment, FicLogLevel.Warning,
                    $"FIC document {GetDocumentNumber(record)} for order #{record.OrderId} was reversed.", orderId: record.OrderId);

            // Tried on every pass while Paid; TryMarkOrderPaidAsync returns false once the order
            // is marked.
            var markedPaid = record.PaymentStatus == FicPaymentStatus.Paid && await TryMarkOrderPaidAsync(record, settings);
            return (changed, markedPaid);
        }

        protected virtual async Task<bool> ApplyRefundStatusAsync(FicRefundSync refund, FicIssuedDocument creditNote, FattureInCloudSettings settings, FicConnection connection)
        {
            if (creditNote == null)
                return false;

            // Same snapshot approach for the credit note fields.
            var before = (refund.CreditNoteNumber, refund.Numeration, refund.EInvoiceStatusId, refund.EInvoiceStatus);
            ApplyCreditNote(refund, creditNote);

            var requestChanged = false;
            if (creditNote.EInvoice == true)
                requestChanged = await ApplyEInvoiceStatusAsync(refund, creditNote.EiStatus, settings, connection);
            else if (creditNote.EInvoice == false && refund.EInvoiceState != FicEInvoiceStatus.NotCreated)
            {
                refund.EInvoiceState = FicEInvoiceStatus.NotCreated;
                requestChanged = true;
            }

            var changed = requestChanged || !before.Equals((refund.CreditNoteNumber, refund.Numeration, refund.EInvoiceStatusId, refund.EInvoiceStatus));
            if (changed)
                await _orderSyncService.UpdateRefundAsync(refund);

            return changed;
        }
        #endregion

        private static readonly ConcurrentDictionary<int, SemaphoreSlim> _connectionLocks = new();
        private static readonly ConcurrentDictionary<int, SemaphoreSlim> _documentLocks = new();
        /// <summary>
        /// The three document types scanned by CheckDocumentStatusAsync, in the order the saved
        /// cursor's type index refers to.
        /// </summary>
        protected static readonly string[] StatusCheckTypes = { I("409A837C62EA3C7A"), I("B655C0A98BEE36D0"), I("57C868AC9FAFC7F7") };

        protected virtual async Task<string?> CheckDocumentStatusAsync(FicConnection connection, MelveVo.Plugin.Misc.FattureInCloud.Domain.FicRunResult runResult)
        {
            // State is kept per company and stored under the connection's store.
            var connectionId = connection.CompanyId;
            var stateName = I("3B2DC48DC72E5F17") + connectionId.ToString(CultureInfo.InvariantCulture);
            var previousCheck = await _stateService.GetValueAsync<string>(stateName, connection.StoreId) ?? string.Empty;
            // Taken before scanning and saved as the next start, so documents changed during the
            // scan are read again next time.
            var checkStart = FicHttpClient.ToItalianDateTime(DateTime.UtcNow);
            // A saved cursor is split on '|' into start time, type index and page.
            var state = previousCheck.Split('|');
            var startType = 0;
            var startPage = 1;
            DateTime from;
            // A complete and valid cursor resumes exactly where a page-limited pass stopped,
            // keeping the same start time.
            if (state.Length == 3 && TryParse(state[0], out var previousCursor)
                && int.TryParse(state[1], out var previousType) && int.TryParse(state[2], out var previousPage)
                && previousType is >= 0 and < 3 && previousPage >= 1)
            {
                from = previousCursor;
                startType = previousType;
                startPage = previousPage;
            }
            else
            {
                // Otherwise the scan starts from the last finished run minus
                // StatusCheckOverlapDays or, on first use, StatusCheckInitialDays before today.
                from = TryParse(state[0], out var previousRun)
                    ? previousRun.AddDays(-FattureInCloudDefaults.StatusCheckOverlapDays)
                    : checkStart.Date.AddDays(-FattureInCloudDefaults.StatusCheckInitialDays);
            }
            var settingsByStore = new Dictionary<int, FattureInCloudSettings>();
            var filter = I("98DE2537CCEDD3A3C8C26CAF675DF92D") + FicHttpClient.FormatDateTime(from) + I("E6EAE5F80273E25196AE5924F829A8E2");
            var dateOnly = false;
            // One page budget covers all types in this pass.
            var pagesLeft = FattureInCloudDefaults.StatusCheckMaxPages;
            for (var typeIndex = startType; typeIndex < StatusCheckTypes.Length; typeIndex++)
            {
                var type = StatusCheckTypes[typeIndex];
                for (var page = typeIndex == startType ? startPage : 1; ; page++)
                {
                    // Budget used up: the start time, the current type and the previous page (at
                    // least 1) are saved, and the method ends without error; the next pass resumes
                    // there and reads that page once more.
                    if (pagesLeft-- <= 0)
                    {
                        await _stateService.SetValueAsync(stateName, FicHttpClient.FormatDateTime(from) + I("2B03C24F47D01F0A") + typeIndex + I("2B03C24F47D01F0A") + Math.Max(1, page - 1), connection.StoreId);
                        return null;
                    }
                    var response = await _ficHttpClient.ListDocumentsAsync(connection, type, filter, I("5DF38F931CDAC34230FC615A26A3A03A"), page);
                    // On a validation error the filter falls back once to a date-only form and the
                    // same page is requested again.
                    if (!response.IsSuccess && response.IsValidationError && !dateOnly)
                    {
                        dateOnly = true;
                        filter = I("98DE2537CCEDD3A3C8C26CAF675DF92D") + FicHttpClient.FormatDate(from.Date) + I("E6EAE5F80273E25196AE5924F829A8E2");
                        response = await _ficHttpClient.ListDocumentsAsync(connection, type, filter, I("5DF38F931CDAC34230FC615A26A3A03A"), page);
                    }
                    // A 403 that is not rate limiting and not the listed error code skips only
                    // this type, with a debug-log entry.
                    if (!response.IsSuccess && response.StatusCode == 403 && !response.IsRateLimited && !string.Equals(response.ErrorCode, I("3C1E7ADEF98AE151"), StringComparison.InvariantCultureIgnoreCase))
                    {
                        await LogMessageAsync(I("8891F03B8F3900CCC603309C8917EAFF") + type + I("AC99902C7F67322F1058CE39EEACD3CC") + response.Error);
                        break;
                    }
                    if (!response.IsSuccess)
                    {
                        // Connection trouble stops the scan and returns the error without moving
                        // the cursor.
                        if (response.IsConnectionProblem)
                            return response.Error;
                        await _logService.LogAsync(await LoadStoreSettingsAsync(connection.StoreId), connection.StoreId, MelveVo.Plugin.Misc.FattureInCloud.Domain.FicLogType.PaymentStatus, MelveVo.Plugin.Misc.FattureInCloud.Domain.FicLogLevel.Error, I("D34A81E33E1CF4D0A7ADB02AE366B22D") + response.Error, response.FormatDetails());
                        // Other errors are logged and the scan ends without saving, so the next
                        // pass starts from the old cursor.
                        return null;
                    }
                    var documents = (response.Data?.Data ?? new List<FicIssuedDocument>()).Where(i => i is { Id: > 0 }).ToList();
                    if (documents.Any())
                    {
                        // Repeated ids keep their last copy.
                        var byId = documents.GroupBy(item => item.Id!.Value).ToDictionary(group => group.Key, group => group.Last());
                        var ids = byId.Keys.ToArray();
                        foreach (var record in await _orderSyncService.GetByDocumentIdsAsync(ids))
                        {
                            // Rows with no company or the same company are updated; rows of
                            // another company are left alone.
                            if (record.CompanyId <= 0 || record.CompanyId == connection.CompanyId)
                            {
                                var changed = await ApplyDocumentStatusAsync(record, byId[record.DocumentId], await LoadStoreSettingsAsync(record.StoreId), connection);
                                if (changed.Item2)
                                    runResult.OrdersMarkedPaid++;
                            }
                        }
                        foreach (var refundRecord in await _orderSyncService.GetRefundsByCreditNoteIdsAsync(ids))
                        {
                            if (refundRecord.CompanyId <= 0 || refundRecord.CompanyId == connection.CompanyId)
                                await ApplyRefundStatusAsync(refundRecord, byId[refundRecord.CreditNoteId], await LoadStoreSettingsAsync(refundRecord.StoreId), connection);
                        }
                    }
                    // A type ends on its last page or on a page of fewer than 100 items.
                    if (page >= (response.Data?.LastPage ?? page) || (response.Data?.Data?.Count ?? 0) < 100)
                        break;
                }
            }
            // Finished: a plain start time replaces any cursor.
            await _stateService.SetValueAsync(stateName, FicHttpClient.FormatDateTime(checkStart), connection.StoreId);
            return null;

            async Task<FattureInCloudSettings> LoadStoreSettingsAsync(int storeId)
            {
                // Settings are loaded once per store for the whole scan.
                if (!settingsByStore.TryGetValue(storeId, out var storeSettings))
                {
                    storeSettings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(storeId);
                    settingsByStore[storeId] = storeSettings;
                }
                return storeSettings;
            }
        }

        private static void CollectCompanies(IEnumerable<FicCompany>? items, ref List<FicCompany> result)
        {
            // Walks controlled companies depth first, adding each parent before its children.
            var collected = result;
            foreach (var company in items ?? Enumerable.Empty<FicCompany>())
            {
                if (company?.Id > 0 && collected.All(item => item.Id != company.Id))
                    collected.Add(company);
                CollectCompanies(company?.ControlledCompanies, ref result);
            }
        }

        /// <summary>
        /// Keeps letters and digits in upper case so spacing and punctuation differences do not
        /// block a match. Example: "it 12 34-56" gives "IT123456"; null gives an empty string.
        /// </summary>
        internal static string NormalizeVat(string? value) => new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        /// <summary>
        /// Exact format with the invariant culture; no other layout parses.
        /// </summary>
        internal static bool TryParse(string value, out DateTime date) => DateTime.TryParseExact(value, I("50F9B940DAABE4C86A278BFE0F820172"), CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

        /// <summary>
        /// Result of one TrySendEInvoiceAsync call: at most one of Sent, NotEInvoice and
        /// AlreadySent is set, and none of them on an error.
        /// </summary>
        protected class EInvoiceAttempt
        {
            public bool Sent { get; set; }
            public bool DryRun { get; set; }
            public bool NotEInvoice { get; set; }
            public bool AlreadySent { get; set; }
            public string? RawStatus { get; set; }
            public string? Error { get; set; }
            public string? Details { get; set; }
            public bool StopRun { get; set; }
            public DateTime? RetryAtUtc { get; set; }
        }

        /// <summary>
        /// Result of client resolution: a positive ClientId means success, and CacheKey names the
        /// cache entry used so a failed upload can drop it.
        /// </summary>
        protected class ClientOutcome
        {
            public int ClientId { get; set; }
            public string? Error { get; set; }
            public string? Details { get; set; }
            public bool StopRun { get; set; }
            public DateTime? RetryAtUtc { get; set; }
            public string? CacheKey { get; set; }
        }

        /// <summary>
        /// Result of a marker search: Match set, an error set, or neither when nothing was found.
        /// </summary>
        protected class DocumentLookup
        {
            public FicIssuedDocument? Match { get; set; }
            public string? Error { get; set; }
            public string? Details { get; set; }
            public bool StopRun { get; set; }
            public DateTime? RetryAtUtc { get; set; }

            /// <summary>
            /// Copies error, details and retry time from the response; StopRun is set only on
            /// connection problems.
            /// </summary>
            public DocumentLookup Fail<TData>(FicResponse<TData> response)
            {
                Error = response.Error;
                Details = response.FormatDetails();
                StopRun = response.IsConnectionProblem;
                RetryAtUtc = response.RetryAtUtc;
                return this;
            }

            /// <summary>
            /// Marks a search that ran out of pages; the uncertain time goes into the message.
            /// </summary>
            public DocumentLookup Incomplete(DateTime uncertainSinceUtc)
            {
                Error = $"{I("07A93F9F81A38A5ACFFB108795E59EE9")}{uncertainSinceUtc:u}{I("D469044363A68BF2")}{I("E226F845B6D29091A9675F56AE84DA2E")}";
                return this;
            }
        }

        public virtual async Task<(MelveVo.Plugin.Misc.FattureInCloud.Domain.FicOrderSync? Sync, string? Error)> RefreshStatusManuallyAsync(int orderId)
        {
            var record = await _orderSyncService.GetByOrderIdAsync(orderId);
            // Without a linked document there is nothing to read.
            if (record is not { DocumentId: > 0 })
                return (record, I("8D0118B1E9DE372ED9BFB3E27535201260AD2A4A7F21533D"));
            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(record.StoreId);
            if (!(await _stateService.GetTokenAsync(record.StoreId)).HasToken)
                return (record, I("DFB4LFB9FDG0"));
            var connection = await GetConnectionAsync(settings, record.StoreId);
            var response = await _ficHttpClient.GetDocumentAsync(connection, record.DocumentId);
            if (!response.IsSuccess || response.Data?.Data == null)
                return (record, response.Error ?? I("44506EB9EDA7ACB9F60153B2B0C4FDF066B07491135500EDF8B9F890F80F39A3"));
            // Same update as the scheduled scan, including marking the order paid.
            await ApplyDocumentStatusAsync(record, response.Data.Data, settings, connection);
            var refunds = await _orderSyncService.GetRefundsByOrderIdAsync(orderId);
            // Credit notes that cannot be read are passed over without an error.
            foreach (var refund in refunds.Where(refund => refund.CreditNoteId > 0))
            {
                var refundResponse = await _ficHttpClient.GetDocumentAsync(connection, refund.CreditNoteId);
                if (refundResponse.IsSuccess && refundResponse.Data?.Data != null)
                    await ApplyRefundStatusAsync(refund, refundResponse.Data.Data, settings, connection);
            }
            return (record, null);
        }

        #region Methods

        /// <summary>Completes the OAuth authorization by exchanging the returned code for tokens.</summary>
        /// <param name="state">The OAuth state value returned by the authorization server.</param>
        /// <param name="code">The authorization code returned by the authorization server.</param>
        /// <returns>
        /// Whether the authorization succeeded, a message for the user, and whether the state was invalid.
        /// </returns>
        public async Task<(bool Success, string Message, bool InvalidState)> ProcessOAuthCallbackAsync(string state, string code)
        {
            // The state must be 1 to 64 letters or digits, the shape of the value
            // GetAuthorizationUrlAsync issues.
            if (string.IsNullOrWhiteSpace(state) || state.Length > 64 || !state.All(char.IsLetterOrDigit))
                return (false, null, true);

            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(FicCacheKeys.OAuthStateCacheKey, state);
            var storedStoreId = await _staticCacheManager.GetAsync(cacheKey, (string)null);
            if (string.IsNullOrEmpty(storedStoreId) || !int.TryParse(storedStoreId, out var storeId))
                return (false, null, true);

            // Removed before the code exchange, so one state cannot be used twice, even when the
            // exchange fails.
            await _staticCacheManager.RemoveAsync(FicCacheKeys.OAuthStateCacheKey, state);

            // A missing code is reported with an empty message, not as an invalid state.
            if (string.IsNullOrWhiteSpace(code))
                return (false, "", false);

            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(storeId);

            var response = await _ficHttpClient.TokenAsync(new FicTokenRequest
            {
                GrantType = FicGrantType.AuthorizationCode,
                ClientId = settings.ClientId?.Trim(),
                ClientSecret = settings.ClientSecret?.Trim(),
                RedirectUri = GetRedirectUrl(),
                Code = code.Trim()
            });

            if (!response.IsSuccess)
            {
                await _logService.LogAsync(settings, storeId, FicLogType.Connection, FicLogLevel.Error,
                    "" + response.Error, response.FormatDetails(), 0, null);
                return (false, response.Error, false);
            }

            var token = response.Data;
            // One day when expires_in is missing or not positive.
            var expiresAt = DateTime.UtcNow.AddSeconds(token.ExpiresIn is int seconds && seconds > 0 ? seconds : 86400);

            // The auth mode is saved first, then the token; a missing refresh token is stored as
            // an empty string.
            settings.AuthMode = FicAuthMode.OAuth;
            await _settingService.SaveSettingAsync(settings, x => x.AuthMode, storeId, false);

            await _stateService.SaveTokenAsync(storeId, token.AccessToken.Trim(), token.RefreshToken?.Trim() ?? string.Empty, expiresAt);

            // Both the settings cache and the plugin cache are cleared so no value from the old
            // connection survives.
            await _settingService.ClearCacheAsync();
            await ClearCacheAsync();

            await _logService.LogAsync(settings, storeId, FicLogType.Connection, FicLogLevel.Success,
                $"{expiresAt}", response.FormatDetails(), 0, null);

            // Selects or confirms the company; its error, if any, becomes the message even though
            // the connection itself succeeded.
            var (_, _, message) = await SyncCompanyAsync(storeId);

            return (true, message, false);
        }

        #endregion

        public async Task<(bool, string)> ConnectAsync(int storeScope = 0)
        {
            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(storeScope);

            // The token's owner store: 0 when the store inherits the shared token.
            var storeId = (await _stateService.GetTokenAsync(storeScope)).StoreId;
            // A store without its own token has nothing to remove; the returned text is a resource
            // key.
            if (storeScope > 0 && storeId == 0)
                return (false, "Plugins.MelveVo.FattureInCloud.Store.NotOverriden");

            if (storeScope == 0)
            {
                // Shared scope: the manual token and the token row are blanked and the company
                // cleared, which disconnects every store that inherits them.
                settings.ManualAccessToken = string.Empty;
                await _settingService.SaveSettingAsync(settings, setting => setting.ManualAccessToken, 0, false);

                await _stateService.SaveTokenAsync(0, string.Empty, string.Empty, null);
                await UpdateCompanyAsync(null, null, 0);
            }
            else
            {
                // Store scope: the overrides are deleted so the store falls back to the shared
                // connection, which is why the log below reports the connection as re-established.
                await _settingService.DeleteSettingAsync(settings, setting => setting.ManualAccessToken, storeScope);

                await _stateService.DeleteTokenAsync(storeScope);

                await _settingService.DeleteSettingAsync(settings, setting => setting.CompanyId, storeScope);
                await _settingService.DeleteSettingAsync(settings, setting => setting.CompanyName, storeScope);
                await _settingService.DeleteSettingAsync(settings, setting => setting.CompanyVatNumber, storeScope);
                await _settingService.DeleteSettingAsync(settings, setting => setting.CompanyPlan, storeScope);

                await _settingService.DeleteSettingAsync(settings, setting => setting.LicenseExpireOnUtc, storeScope);

                await _settingService.DeleteSettingAsync(settings, setting => setting.EInvoiceFunction, storeScope);

                await _settingService.DeleteSettingAsync(settings, setting => setting.ConnectionCheckedOnUtc, storeScope);
            }

            await _settingService.ClearCacheAsync();

            await ClearCacheAsync();

            await _logService.LogAsync(settings, storeScope, FicLogType.Connection, FicLogLevel.Success,
                storeScope == 0 ? "Connection with Fatture in cloud has been removed" : "Connection with Fatture in cloud has been re-established");

            return new(true, null);
        }

        #region Methods


        #region Upload

        /// <summary>
        /// Manual upload for a single order from admin UI.
        /// Serializes with other uploads per store via the store lock.
        /// </summary>
        /// <param name="orderId">Order id.</param>
        /// <returns>Sync record and upload result.</returns>
        public async Task<(FicOrderSync Sync, FicUploadResult Result)> ExportOrderManuallyAsync(int orderId)
        {
            var order = await _orderService.GetOrderByIdAsync(orderId);
            if (order == null || order.Deleted)
                return (null, ErrorResult($"Ordine {orderId} non trovato."));

            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(order.StoreId);
            if (!await IsEnabledAndConfiguredAsync(settings, order.StoreId))
                return (null, ErrorResult("Fatture in Cloud non è configurato per questo store."));

            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
                return (null, ErrorResult(licenseError));

            var semaphore = GetStoreLock(order.StoreId);
            // Waits up to ManualRunWait for a running pass to finish.
            if (!await semaphore.WaitAsync(FattureInCloudDefaults.ManualRunWait))
                return (null, ErrorResult("Un'operazione è già in corso su questo shop. Riprovare tra qualche secondo."));

            try
            {
                // Read again under the lock, since the order may have changed while waiting.
                order = await _orderService.GetOrderByIdAsync(orderId);
                if (order == null || order.Deleted)
                    return (null, ErrorResult($"Ordine {orderId} non trovato."));

                // Creates the row when it is missing.
                var sync = await _orderSyncService.GetOrCreateAsync(order, FicSyncStatus.Pending, UploadSource.Manual);

                if (sync.Status == FicSyncStatus.Uploaded && sync.DocumentId > 0)
                    return (sync, GetExistingResult(sync));

                if (sync.Status == FicSyncStatus.Voided && sync.DocumentId > 0)
                    return (sync, ErrorResult(
                        $"Questo ordine ha già il documento FiC #{GetDocumentNumber(sync)} annullato in chiusura. " +
                        $"Solo l'ordine {order.CustomOrderNumber} richiede un nuovo documento."));

                // Reset attempt budget if previous run was abandoned or skipped: explicit admin retry deserves a fresh budget.
                if (sync.Status == FicSyncStatus.Abandoned || sync.Status == FicSyncStatus.Skipped)
                    sync.Attempts = 0;

                // Set only in memory; UploadOrderAsync saves it together with the outcome.
                sync.Status = FicSyncStatus.Pending;
                // No store or connection is passed, so UploadOrderAsync loads both.
                var result = await UploadOrderAsync(sync, settings, UploadSource.Manual, order);
                return (sync, result);
            }
            finally
            {
                semaphore.Release();
            }
        }

        #endregion Upload

        #endregion Methods

        #region Methods

        /// <inheritdoc />
        public virtual async Task<FicUploadResult> UploadOrderAsync(FicOrderSync record,
            FattureInCloudSettings settings, UploadSource source, Order order = null, Store store = null,
            FicConnection connection = null)
        {
            // Rows already linked or voided return their existing result without an API call.
            if (record.Status is FicSyncStatus.Uploaded or FicSyncStatus.Voided && record.DocumentId > 0)
                return GetExistingResult(record);

            order ??= await _orderService.GetOrderByIdAsync(record.OrderId);

            //the document is already known: mark the record as uploaded
            if (order is not null && record.DocumentId > 0)
            {
                // A row with a document id but another status is set to Uploaded without
                // contacting the API.
                record.Status = FicSyncStatus.Uploaded;
                record.LastError = null;
                record.NextAttemptOnUtc = null;
                await _orderSyncService.UpdateAsync(record);
                return GetExistingResult(record);
            }

            // Computed now, but an order whose last upload is uncertain still continues, so the
            // search below can find a document that was already created.
            string blocker = GetExportBlocker(order, settings, source);
            if (blocker is not null && (order is null || record.UncertainSinceUtc is null))
                return await SkipRecordAsync(record, order, settings, blocker);

            // The order is not null here: a null order always has a blocker and was skipped above.
            store ??= await _storeService.GetStoreByIdAsync(order.StoreId);
            if (store is null)
                return await FailUploadAsync(record, order, settings,
                    $"Store not found for order {order.CustomOrderNumber} (storeId {order.StoreId})", null, FicLogType.OrderUpload, false);

            //skip stores where the integration is disabled or not configured
            if (!await IsEnabledAndConfiguredAsync(settings, order.StoreId))
                return await SkipRecordAsync(record, order, settings, "FattureInCloud disabled or not configured for this store");

            // The scheduled loop passes its shared connection; manual calls build one.
            connection ??= await GetConnectionAsync(settings, order.StoreId);

            //load vat types (may postpone on connection problems)
            record.LastSource = source;
            // VAT types come first: a connection problem postpones, and any other failure is a
            // retryable tax failure.
            var (vatTypes, vatError, vatCause, postpone, retryAt) = await LoadVatTypesAsync(settings, connection);
            if (postpone)
                return await PostponeAsync(record, order, settings, vatError, retryAt);
            if (!string.IsNullOrEmpty(vatError))
                return await FailUploadAsync(record, order, settings, vatError, vatCause, FicLogType.Tax, true);

            //build the document
            var invoice = await _invoiceBuilder.BuildAsync(order, settings, store, vatTypes);

            // The blocked uncertain case now has a draft whose date the search can use.
            if (blocker is not null)
                return await SkipUncertainRecordAsync(record, order, settings, connection, invoice, blocker);

            // Builder errors carry their own step, retryability and SKU.
            if (!string.IsNullOrEmpty(invoice.Error))
                return await FailUploadAsync(record, order, settings, invoice.Error, null, invoice.FailedStep,
                    invoice.Retryable, invoice.Sku);

            //client handling
            ClientOutcome clientOutcome = null;
            // Per-customer mode finds or creates the client and writes its id into the draft's
            // entity before any document call.
            if (settings.ClientMode == ClientMode.PerCustomer)
            {
                clientOutcome = await ResolveClientAsync(connection, invoice, settings, order);
                if (clientOutcome.StopRun)
                    return await PostponeAsync(record, order, settings, clientOutcome.Error, clientOutcome.RetryAtUtc);

                if (clientOutcome.ClientId <= 0)
                    return await FailUploadAsync(record, order, settings, $"Client resolution failed: {clientOutcome.Error}",
                        clientOutcome.Details, FicLogType.Client, true);

                invoice.Document.Entity.Id = clientOutcome.ClientId;
            }

            //recover an upload whose response was lost in an earlier attempt
            if (record.UncertainSinceUtc is not null)
            {
                // Looks for the document an earlier attempt may have created; a match is linked
                // and no new document is made.
                var recovery = await FindCreatedDocumentAsync(record, invoice, connection);
                if (recovery.StopRun)
                    return await PostponeAsync(record, order, settings, recovery.Error, recovery.RetryAtUtc);

                if (!string.IsNullOrEmpty(recovery.Error))
                    return await FailUploadAsync(record, order, settings,
                        $"Document already created for order {order.CustomOrderNumber}, but recovery failed: {recovery.Error}",
                        recovery.Details, FicLogType.OrderUpload, true);

                if (recovery.Match is not null)
                    return await LinkUploadedAsync(record, order, settings, connection, recovery.Match, invoice,
                        null, true);
            }

            // Product sync only adds warnings and never stops the upload.
            await SyncProductsAsync(settings, connection, invoice, order);

            //verify totals (prices, taxes, shipping costs...)
            if (settings.VerifyTotals)
            {
                // Asks the API to compute the totals of the draft.
                var totals = await _ficHttpClient.GetTotalsAsync(connection, invoice.Document);

                if (totals.IsConnectionProblem)
                    return await PostponeAsync(record, order, settings, totals.Error, totals.RetryAtUtc);

                if (!totals.IsSuccess)
                    return await FailUploadAsync(record, order, settings, $"Verify totals failed: {totals.Error}",
                        totals.FormatDetails(), FicLogType.OrderUpload, true);

                // ApplyTotals returns a mismatch message and a delta. With a positive amount due
                // and exactly one payment, that payment becomes amount due plus delta. Example:
                // due 122.00 with a delta of 0.50 sets the payment to 122.50.
                string mismatch;
                decimal amountDueDelta;
                (mismatch, amountDueDelta) = _invoiceBuilder.ApplyTotals(invoice, totals.Data?.Data);

                // A mismatch is not retryable, since a retry would send the same data.
                if (!string.IsNullOrEmpty(mismatch))
                    return await FailUploadAsync(record, order, settings, mismatch, totals.FormatDetails(), FicLogType.Tax, false);

                //shift the payment to absorb the difference between the real total and the documented one
                if (totals.Data?.Data?.AmountDue is > 0 and var realAmountDue && invoice.Document.PaymentsList?.Count == 1)
                    invoice.Document.PaymentsList[0].Amount = realAmountDue + amountDueDelta;
            }

            //record the attempt before the call: if the response gets lost, the document is recoverable
            string uncertainMarker = Guid.NewGuid().ToString("N");
            // Marker and time are saved before the POST; if the reply is lost, the next attempt
            // searches for this marker instead of creating again.
            record.UncertainSinceUtc = DateTime.UtcNow;
            record.UncertainMarker = uncertainMarker;
            record.DocumentType = settings.DocumentType;
            // The subject carries the marker that FindDocumentByMarkerAsync searches for.
            invoice.Document.Subject = FicInvoiceBuilder.GetOrderSubject(order, uncertainMarker);
            await _orderSyncService.UpdateAsync(record);

            //create document
            var createResult = await _ficHttpClient.CreateDocumentAsync(connection, invoice.Document);

            // A readable id links the document at once.
            if (createResult.IsSuccess && createResult.Data?.Data?.Id > 0)
                return await LinkUploadedAsync(record, order, settings, connection, createResult.Data.Data, invoice,
                    createResult, false);

            //a document may exist: keep the record uncertain so it gets recovered and never double-created
            bool maybeCreated = createResult.IsUncertain || createResult.IsSuccess;

            // A plain failure means nothing was created, so the marker is dropped.
            if (!maybeCreated)
            {
                record.UncertainSinceUtc = null;
                record.UncertainMarker = null;
            }

            // Connection trouble postpones, and an uncertain marker stays for the next attempt.
            if (createResult.IsConnectionProblem)
                return await PostponeAsync(record, order, settings, createResult.Error, createResult.RetryAtUtc);

            // Drops the cached client id so the next attempt resolves the client again.
            if (!string.IsNullOrEmpty(clientOutcome?.CacheKey))
                await _staticCacheManager.RemoveAsync(FicCacheKeys.ClientIdCacheKey, connection.CompanyId, clientOutcome.CacheKey);

            // Example: an uncertain failure reads as the API error followed by " (document may
            // already exist)"; success without an id reads "Unable to read the created document id
            // (document may already exist)".
            string errorMessage = (createResult.IsSuccess
                ? "Unable to read the created document id"
                : createResult.Error ?? "Invalid response") + (maybeCreated ? " (document may already exist)" : "");

            return await FailUploadAsync(record, order, settings, errorMessage, createResult.FormatDetails(),
                FicLogType.OrderUpload, true);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Get data from server or cache
        /// </summary>
        /// <typeparam name="T">Record type</typeparam>
        /// <param name="settings">FIC settings</param>
        /// <param name="storeId">Current store identifier</param>
        /// <param name="cacheKey">Cache key</param>
        /// <param name="keyParameters">Cache key parameters</param>
        /// <param name="request">API request</param>
        /// <returns>Task with record of the data and an error message</returns>
        private async Task<(T Response, string Error)> GetDataAsync<T>(FattureInCloudSettings settings, int storeId, CacheKey cacheKey, object[] keyParameters,
            Func<FicConnection, Task<FicResponse<FicDataResponse<T>>>> request) where T : class
        {
            //ensure connected
            if (!await IsConnectedAsync(settings, storeId))
                return (Response: default, Error: null);

            //try to get data from the cache
            var preparedKey = _staticCacheManager.PrepareKeyForDefaultCache(cacheKey, keyParameters);
            // Sets the list cache time on the key.
            preparedKey.CacheTime = FattureInCloudDefaults.ListCacheMinutes;
            var data = await _staticCacheManager.GetAsync<T>(preparedKey, default);
            if (data is not null)
                return (Response: data, Error: null);

            //get connection
            var connection = await GetConnectionAsync(settings, storeId);

            //send a new request
            var response = await request(connection);
            // Null data counts as a failure, and the error falls back to the status code when the
            // API gave no text.
            if (!response.IsSuccess || response.Data?.Data is null)
                return (Response: default, Error: response.Error ?? $"{response.StatusCode} {response.StatusCode.ToString()}");

            await _staticCacheManager.SetAsync(preparedKey, response.Data.Data);

            return (response.Data.Data, null);
        }

        #endregion

        #region Send customer notification

        public async Task<(string error, bool success)> SendCustomerNotificationAsync(Order order, FicOrderSync record, string pdfPath, string fileName)
        {
            // The second return value tells FailDocumentAsync whether a retry may help: template
            // and account problems are retryable, a missing recipient is not, and success returns
            // (null, false).
            var store = await _storeService.GetStoreByIdAsync(order.StoreId);
            var notificationTemplates = await _messageTemplateService.GetMessageTemplatesByNameAsync(
                FattureInCloudDefaults.InvoiceEmailTemplateName,
                order.StoreId);
            // Only the first template with the configured name for the store is used.
            var notificationTemplate = notificationTemplates.FirstOrDefault();

            if (notificationTemplate == null)
                return ("Customer notification message template not found.", true);

            if (!notificationTemplate.IsActive)
                return ("Customer notification message template is disabled.", true);

            // The billing address email comes first, the customer account email second.
            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
            var customerEmail = billingAddress?.Email;

            if (string.IsNullOrWhiteSpace(customerEmail))
            {
                var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
                customerEmail = customer?.Email;
            }

            if (string.IsNullOrWhiteSpace(customerEmail))
                return ("Unable to send customer notification: missing recipient email.", false);

            var languageId = order.CustomerLanguageId;
            var language = await _languageService.GetLanguageByIdAsync(languageId);
            // An unknown or unpublished customer language falls back to the first language of the
            // store; with none at all, id 0 is used.
            if (language == null || !language.Published)
            {
                language = (await _languageService.GetAllLanguagesAsync(storeId: order.StoreId)).FirstOrDefault();
            }

            var langId = language?.Id ?? 0;

            // The email account is chosen in order: the template's localized account, the default
            // account, then the first account.
            var newEmailAccountId = await _localizationService.GetLocalizedAsync(notificationTemplate,
                messageTemplate => messageTemplate.EmailAccountId, langId);

            var emailAccount = await _emailAccountService.GetEmailAccountByIdAsync(newEmailAccountId);
            if (emailAccount == null)
                emailAccount = await _emailAccountService.GetEmailAccountByIdAsync(_emailAccountSettings.DefaultEmailAccountId);

            if (emailAccount == null)
                emailAccount = (await _emailAccountService.GetAllEmailAccountsAsync()).FirstOrDefault();

            if (emailAccount == null)
                return ("Unable to send customer notification: no email account configured.", true);

            var tokens = new List<Token>();
            await _messageTokenProvider.AddStoreTokensAsync(tokens, store, emailAccount, langId);
            await _messageTokenProvider.AddOrderTokensAsync(tokens, order, langId);
            await _messageTokenProvider.AddCustomerTokensAsync(tokens, order.CustomerId);
            
            // Two extra tokens for the template; the total uses "F2" with the current culture, so
            // an Italian culture prints a decimal comma.
            tokens.Add(new Token("FIC.InvoiceNumber", GetDocumentNumber(record)));
            tokens.Add(new Token("FIC.InvoiceTotal", record.DocumentTotal.ToString("F2")));

            // Trimmed to an empty string when there is no billing address.
            var toName = $"{billingAddress?.FirstName} {billingAddress?.LastName}".Trim();

            // Queues the email with the PDF path and file name as its attachment.
            await _workflowMessageService.SendNotificationAsync(
                notificationTemplate,
                emailAccount,
                langId,
                tokens,
                customerEmail,
                toName,
                attachmentFilePath: pdfPath,
                attachmentFileName: fileName);

            return (null, false);
        }

        #endregion

        private async Task<ClientOutcome> ResolveClientAsync(FicConnection connection, FicInvoiceDraft draft, FattureInCloudSettings settings, Order order)
        {
            var outcome = new ClientOutcome();
            // Keys go in order VAT number, tax code, email, each with a lower-cased cache name.
            // Example: VAT "IT123" gives "fic-client-vat-it123".
            var data = draft.ClientData ?? new FicClientData();
            var keys = new List<(string Kind, string Value, string CacheKey)>();
            if (!string.IsNullOrWhiteSpace(data.VatNumber)) keys.Add(("vat", data.VatNumber, CacheNamePrefix + "-client-vat-" + data.VatNumber.ToLowerInvariant()));
            if (!string.IsNullOrWhiteSpace(data.TaxCode)) keys.Add(("tax", data.TaxCode, CacheNamePrefix + "-client-tax-" + data.TaxCode.ToLowerInvariant()));
            if (!string.IsNullOrWhiteSpace(data.Email)) keys.Add(("email", data.Email, CacheNamePrefix + "-client-email-" + data.Email.ToLowerInvariant()));

            if (keys.Any())
            {
                // Only the first key is read from and written to the cache, scoped to the
                // connection's company.
                var cached = await _staticCacheManager.GetAsync(BuildClientCacheKey(keys[0].CacheKey), (string)null);
                if (int.TryParse(cached, out var id) && id > 0)
                {
                    outcome.ClientId = id;
                    outcome.CacheKey = keys[0].CacheKey;
                    return outcome;
                }
            }

            // Searches by each key in turn; a found client ends the method here.
            if (await FindExistingClientAsync(connection, data, keys, outcome)) return outcome;
            // A search failure returns with its error, so no client is created while its existence
            // is unknown.
            if (!string.IsNullOrEmpty(outcome.Error)) return outcome;

            // Creates a client from the draft.
            var create = await _ficHttpClient.CreateClientAsync(connection, draft.Client);
            if (create.IsSuccess && create.Data?.Data?.Id > 0)
            {
                outcome.ClientId = create.Data.Data.Id.Value;
                if (keys.Any())
                {
                    outcome.CacheKey = keys[0].CacheKey;
                    await _staticCacheManager.SetAsync(BuildClientCacheKey(keys[0].CacheKey), outcome.ClientId.ToString());
                }
                await _logService.LogAsync(settings, order.StoreId, FicLogType.Client, FicLogLevel.Success, "Client created on Fatture in Cloud: " + draft.Client.Name + " for order " + order.CustomOrderNumber, create.FormatDetails(), order.Id, null);
                return outcome;
            }

            // A conflict on create means the client now exists; one more search picks it up.
            if (create.IsConflict && keys.Any() && await FindExistingClientAsync(connection, data, keys, outcome)) return outcome;

            // Otherwise the create error is returned, and connection problems set StopRun so the
            // caller postpones.
            outcome.Error = create.Error ?? "Unable to create client.";
            outcome.Details = create.FormatDetails();
            outcome.StopRun = create.IsConnectionProblem;
            outcome.RetryAtUtc = create.RetryAtUtc;
            return outcome;

            CacheKey BuildClientCacheKey(string name) => _staticCacheManager.PrepareKeyForDefaultCache(FicCacheKeys.ClientIdCacheKey, connection.CompanyId, name);
        }

        private const string CacheNamePrefix = "fic";

        /// <summary>
        /// Looks for an existing client on Fatture in Cloud by each key in turn (VAT number, tax code, e-mail) and caches
        /// the client found under the first key. A failed search fills the outcome error and returns false.
        /// </summary>
        private async Task<bool> FindExistingClientAsync(FicConnection connection, FicClientData data,
            List<(string Kind, string Value, string CacheKey)> keys, ClientOutcome outcome)
        {
            foreach (var key in keys)
            {
                // Maps the key kind to the API search field.
                var field = key.Kind switch { "vat" => "vat_number", "tax" => "tax_code", _ => "email" };
                var search = await _ficHttpClient.FindClientsAsync(connection, field, key.Value);
                if (!search.IsSuccess)
                {
                    outcome.Error = search.Error;
                    outcome.Details = search.FormatDetails();
                    outcome.StopRun = search.IsConnectionProblem;
                    outcome.RetryAtUtc = search.RetryAtUtc;
                    return false;
                }

                // The search result is checked locally: VAT number and tax code match after
                // normalizing, email after trimming and ignoring case.
                var client = search.Data?.Data?.FirstOrDefault(item => item.Id > 0 && key.Kind switch
                {
                    "vat" => NormalizeVat(item.VatNumber) == NormalizeVat(key.Value),
                    "tax" => NormalizeVat(item.TaxCode) == NormalizeVat(key.Value),
                    _ => string.Equals(item.Email?.Trim(), key.Value.Trim(), StringComparison.OrdinalIgnoreCase)
                });

                if (client == null)
                    continue;

                outcome.ClientId = client.Id!.Value;
                // Cached under the first key even when found by a later one. Example: a client
                // found by email while a VAT number is present is cached under the VAT name.
                outcome.CacheKey = keys[0].CacheKey;
                await _staticCacheManager.SetAsync(_staticCacheManager.PrepareKeyForDefaultCache(FicCacheKeys.ClientIdCacheKey, connection.CompanyId, keys[0].CacheKey),
                    outcome.ClientId.ToString());
                return true;
            }

            return false;
        }

        public async Task SyncProductsAsync(FattureInCloudSettings settings, FicConnection connection, FicInvoiceDraft draft, Order order)
        {
            // Custom-lines mode or a draft without product candidates does nothing.
            if (settings.ItemSyncMode == ItemSyncMode.CustomLines || !draft.ProductCandidates.Any())
                return;

            // Lines with the same code, ignoring case, share one product lookup.
            foreach (var group in draft.ProductCandidates.GroupBy(candidate => candidate.Code, StringComparer.InvariantCultureIgnoreCase))
            {
                var first = group.First();
                // Cached per company and lower-cased code.
                var productIdKey = _staticCacheManager.PrepareKeyForDefaultCache(
                    FicCacheKeys.ProductIdCacheKey,
                    connection.CompanyId,
                    group.Key.ToLowerInvariant());
                var cachedProductId = await _staticCacheManager.GetAsync<string>(productIdKey, (string)null);

                if (!int.TryParse(cachedProductId, out var productId) || productId <= 0)
                {
                    var search = await _ficHttpClient.FindProductsAsync(connection, group.Key);
                    if (!search.IsSuccess)
                    {
                        // Failed searches, failed creations and missing products become draft
                        // warnings, and those lines get no product id.
                        draft.Warnings.Add($"Impossibile cercare il prodotto {group.Key} su Fatture in Cloud: {search.Error}");
                        continue;
                    }

                    // The API result is checked for an exact code match ignoring case.
                    var existing = search.Data?.Data?.FirstOrDefault(product =>
                        string.Equals(product.Code, group.Key, StringComparison.OrdinalIgnoreCase));

                    if (existing is not null)
                        productId = existing.Id!.Value;
                    else if (settings.ItemSyncMode == ItemSyncMode.MatchAndCreate)
                    {
                        // MatchAndCreate builds the product from the first line of the group; the
                        // net or the gross price is filled according to the draft's pricing mode.
                        var create = await _ficHttpClient.CreateProductAsync(connection, new FicProduct
                        {
                            Name = first.Name,
                            Code = group.Key,
                            Description = first.Description,
                            NetPrice = draft.UseGross ? null : first.NetPrice,
                            GrossPrice = draft.UseGross ? first.GrossPrice : null,
                            UseGrossPrice = draft.UseGross,
                            DefaultVat = first.VatTypeId is null ? null : new FicVatType { Id = first.VatTypeId },
                            Measure = first.Measure
                        });

                        if (!create.IsSuccess || create.Data?.Data?.Id is not > 0)
                        {
                            draft.Warnings.Add($"Impossibile creare il prodotto {group.Key} su Fatture in Cloud: {create.Error}");
                            await _logService.LogAsync(settings, order.StoreId, FicLogType.Item, FicLogLevel.Error,
                                $"Impossibile creare il prodotto {group.Key} per ordine {order.CustomOrderNumber}: {create.Error}",
                                create.FormatDetails(), order.Id, group.Key);
                            continue;
                        }

                        productId = create.Data.Data.Id!.Value;
                        await _logService.LogAsync(settings, order.StoreId, FicLogType.Item, FicLogLevel.Success,
                            $"Prodotto {group.Key} creato automaticamente per ordine {order.CustomOrderNumber}",
                            create.FormatDetails(), order.Id, group.Key);
                    }
                    else
                    {
                        draft.Warnings.Add($"Prodotto {group.Key} non trovato su Fatture in Cloud.");
                        continue;
                    }

                    // Only found or created ids are cached.
                    await _staticCacheManager.SetAsync(productIdKey, productId.ToString());
                }

                // Every line of the group gets the same product id.
                foreach (var candidate in group)
                    candidate.Line.ProductId = productId;
            }
        }

        #region Methods

        public async Task UpdateCompanyAsync(FicCompany company, FicCompanyInfo info, int storeScope = 0)
        {
            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(storeScope);

            // Writes into the store scope only when that store already overrides the company;
            // otherwise into the scope that owns the token.
            var isOverridden = storeScope > 0 && await _settingService.SettingExistsAsync(settings, s => s.CompanyId, storeScope);

            var originalStoreId = isOverridden ? storeScope : (await _stateService.GetTokenAsync(storeScope)).StoreId;

            // A null company clears every company field, and values from the company info win over
            // those from the company list.
            settings.CompanyId = company?.Id ?? 0;
            settings.CompanyName = info?.Name ?? company?.Name ?? string.Empty;
            settings.CompanyVatNumber = info?.VatNumber ?? company?.VatNumber ?? string.Empty;
            settings.CompanyPlan = info?.FicPlanName ?? company?.FicPlan ?? string.Empty;

            var licenseExpiringOn = info?.FicLicenseExpire ?? company?.FicLicenseExpire;

            var licenseParsedDate = FicHttpClient.ParseDate(licenseExpiringOn);

            // The parsed date is marked Utc without conversion; a value that does not parse clears
            // it.
            settings.LicenseExpireOnUtc = licenseParsedDate != null ? DateTime.SpecifyKind(licenseParsedDate.Value, DateTimeKind.Utc) : null;
            settings.EInvoiceFunction = info?.PlanInfo?.Functions?.EInvoice ?? false;
            // The check time is set only when a company is given.
            settings.ConnectionCheckedOnUtc = company != null ? DateTime.UtcNow : null;

            await _settingService.SaveSettingAsync(settings, s => s.CompanyId, originalStoreId, false);
            await _settingService.SaveSettingAsync(settings, s => s.CompanyName, originalStoreId, false);
            await _settingService.SaveSettingAsync(settings, s => s.CompanyVatNumber, originalStoreId, false);
            await _settingService.SaveSettingAsync(settings, s => s.CompanyPlan, originalStoreId, false);
            await _settingService.SaveSettingAsync(settings, s => s.LicenseExpireOnUtc, originalStoreId, false);
            await _settingService.SaveSettingAsync(settings, s => s.EInvoiceFunction, originalStoreId, false);
            await _settingService.SaveSettingAsync(settings, s => s.ConnectionCheckedOnUtc, originalStoreId, false);

            // Clears the settings cache so the new values are read back.
            await _settingService.ClearCacheAsync();
        }

        #endregion

        private async Task<(bool? Result, bool StopProcessing)> TrySyncRefundAsync(
            FicRefundSync refund, FicOrderSync record, Order order, IList<FicRefundSync> orderRefunds,
            FicConnection connection, FattureInCloudSettings settings)
        {
            // The original invoice is read first; it supplies the credit note's counterparty,
            // lines and current total.
            var response = await _ficHttpClient.GetDocumentAsync(connection, record.DocumentId);
            var original = response.Data?.Data;

            if (!response.IsSuccess || original == null)
            {
                if (response.IsConnectionProblem)
                {
                    await PostponeRefundAsync(refund, settings, response.Error, response.RetryAtUtc);
                    return (null, true);
                }

                // An invoice deleted on Fatture in Cloud skips the refund for good.
                if (response.IsNotFound)
                {
                    await SkipRefundAsync(refund, order, settings,
                        $"{R("CreditNote.Failed.DocumentLoadPrefix")}{GetDocumentNumber(record)}{R("CreditNote.Skipped.SavedDocumentMissingEnd")}");
                    return (null, false);
                }

                await FailRefundAsync(refund, order, settings,
                    $"{R("CreditNote.Failed.DocumentLoadPrefix")}{GetDocumentNumber(record)}{R("CreditNote.Failed.DocumentLoadSuffix")}{response.Error}",
                    response.FormatDetails(), retryable: true);
                return (false, false);
            }

            // Fresh values from the original are saved on the invoice row.
            ApplyDocument(record, original);
            await _orderSyncService.UpdateAsync(record);

            decimal? voidGross = null;
            if (refund.RefundType == FicRefundType.Void)
            {
                // Credits already issued in this company are subtracted from a void.
                var alreadyRefunded = orderRefunds
                    .Where(item => item.CompanyId == connection.CompanyId && item.Status == FicRefundStatus.Created)
                    .Sum(item => item.Amount);

                if (alreadyRefunded > 0)
                {
                    // Example: an original gross of 100.00 with a 30.00 credit note already
                    // created leaves 70.00 for the void; 100.00 already credited leaves nothing
                    // and the void is skipped.
                    var grossRemaining = Math.Round((original.AmountGross ?? record.DocumentTotal) - alreadyRefunded, 2, MidpointRounding.AwayFromZero);

                    if (grossRemaining <= 0)
                    {
                        await SkipRefundAsync(refund, order, settings,
                            $"{R("CreditNote.Failed.DocumentLoadPrefix")}{GetDocumentNumber(record)}{R("CreditNote.Skipped.FullyRefundedSuffix")}");
                        return (null, false);
                    }

                    voidGross = grossRemaining;
                    // The refund amount is lowered to match.
                    refund.Amount = grossRemaining;
                }
            }

            var (vatTypes, vatLoadError, vatLoadDetails, vatLoadTransient, vatLoadRetryAt) = await LoadVatTypesAsync(settings, connection);

            if (vatLoadTransient)
            {
                await PostponeRefundAsync(refund, settings, vatLoadError, vatLoadRetryAt);
                return (null, true);
            }

            if (!string.IsNullOrEmpty(vatLoadError))
            {
                await FailRefundAsync(refund, order, settings, vatLoadError, vatLoadDetails, retryable: true);
                return (false, false);
            }

            // The 1-based position of this refund among the order's refunds as the service returns
            // them; a missing id gives 0, which is raised to 1 below.
            var sequenceIndex = orderRefunds
                .Select(item => item.Id)
                .ToList()
                .IndexOf(refund.Id) + 1;

            // The builder returns the payload and the gross amount it actually credits.
            var (payload, effectiveGross) = _invoiceBuilder.BuildCreditNote(
                order, settings, original, refund, Math.Max(1, sequenceIndex), voidGross, vatTypes);

            // Without a counterparty no credit note can be made, and the failure is not retryable.
            if (payload.Entity == null)
            {
                await FailRefundAsync(refund, order, settings, R("CreditNote.Failed.CounterpartyUnavailable"), null, false);
                return (false, false);
            }

            var auditDetails = new List<string>();
            FicIssuedDocument? existingCreditNote = null;

            // Tentativo corrente senza riscontro: prima della POST si cerca una nota già emessa con
            // il marcatore della voce, così un crash o un timeout del tentativo precedente non può
            // produrre una seconda nota di credito.
            if (refund.UncertainSinceUtc.HasValue && !string.IsNullOrWhiteSpace(refund.UncertainMarker))
            {
                // Searches for a credit note carrying this refund's marker; a hit held by another
                // refund is passed over.
                var lookup = await FindDocumentByMarkerAsync("credit_note",
                    refund.UncertainSinceUtc.Value, refund.UncertainMarker, FicHttpClient.GetItalianToday(), connection, leak => RewindEInvoiceDraftAsync(refund.CreditNoteId, leak));

                if (lookup.StopRun)
                {
                    await PostponeRefundAsync(refund, settings, lookup.Error, lookup.RetryAtUtc);
                    return (null, true);
                }

                if (!string.IsNullOrEmpty(lookup.Error))
                {
                    await FailRefundAsync(refund, order, settings,
                        $"{R("CreditNote.Failed.MarkerCheckPrefix")}{lookup.Error}", lookup.Details, retryable: true);
                    return (false, false);
                }

                existingCreditNote = lookup.Match;
            }

            if (existingCreditNote == null)
            {
                // A new marker is saved before the POST, as for invoices.
                var marker = Guid.NewGuid().ToString("N");
                refund.UncertainSinceUtc = DateTime.UtcNow;
                refund.UncertainMarker = marker;
                payload.Subject = FicInvoiceBuilder.GetRefundSubject(order, refund, marker);
                await _orderSyncService.UpdateRefundAsync(refund);

                var createResponse = await _ficHttpClient.CreateDocumentAsync(connection, payload);
                auditDetails.Add(createResponse.FormatDetails());

                if (!createResponse.IsSuccess || createResponse.Data?.Data?.Id is not > 0)
                {
                    // Uncertain when the API says so or answered success without a readable id;
                    // the marker then stays for the next search.
                    var uncertain = createResponse.IsUncertain || createResponse.IsSuccess;
                    if (!uncertain)
                    {
                        refund.UncertainSinceUtc = null;
                        refund.UncertainMarker = null;
                    }

                    if (createResponse.IsConnectionProblem)
                    {
                        await PostponeRefundAsync(refund, settings, createResponse.Error, createResponse.RetryAtUtc);
                        return (null, true);
                    }

                    var prefix = createResponse.IsSuccess ? R("CreditNote.Failed.CreateResponseInvalid") : (createResponse.Error ?? R("CreditNote.Failed.Generic"));
                    var suffix = uncertain ? R("CreditNote.Failed.UncertainSuffix") : string.Empty;

                    await FailRefundAsync(refund, order, settings, $"{prefix}{suffix}",
                        string.Join($"{Environment.NewLine}{Environment.NewLine}", auditDetails), retryable: true);
                    return (false, false);
                }

                existingCreditNote = createResponse.Data.Data;
            }

            // Links the credit note and records its company.
            refund.CreditNoteId = existingCreditNote.Id ?? 0;
            refund.CompanyId = connection.CompanyId;
            ApplyCreditNote(refund, existingCreditNote);

            // The e-invoice flag comes from the created document, else the payload, else false;
            // non-electronic notes get NotCreated.
            var sdiAccepted = existingCreditNote.EInvoice ?? payload.EInvoice ?? false;
            refund.EInvoiceStatus = CommonHelper.EnsureMaximumLength(existingCreditNote.EiStatus, 50);
            refund.EInvoiceState = sdiAccepted ? ToEInvoiceStatus(existingCreditNote.EiStatus) : FicEInvoiceStatus.NotCreated;
            refund.EInvoiceAttempts = 0;
            refund.EInvoiceError = null;
            await _orderSyncService.UpdateRefundAsync(refund);

            if (refund.RefundType == FicRefundType.Void)
            {
                // A void credit note retires the original invoice's row.
                record.Status = FicSyncStatus.Voided;
                await _orderSyncService.UpdateAsync(record);
            }

            // Example message: "Credit note 30.00 for order 1001 issued: credit note 5/NC of 30.00
            // EUR on document 12/A."
            await CompleteRefundAsync(refund, order, settings,
                $"{DescribeRefund(refund, order)}{R("CreditNote.Completed.SuccessAmount")}{GetCreditNoteNumber(refund)}{R("CreditNote.Completed.SuccessSuffix")}{effectiveGross:N2}{R("CreditNote.Completed.SuccessOriginal")}{GetDocumentNumber(record)}{R("CreditNote.Completed.SuccessVoidSuffix")}",
                string.Join($"{Environment.NewLine}{Environment.NewLine}", auditDetails));

            return (true, false);
        }

        /// <summary>
        /// Tells whether a credit note found on Fatture in Cloud by its marker already belongs to another refund.
        /// </summary>
        /// <param name="creditNoteId">Credit note identifier of the refund being synchronized</param>
        /// <param name="documentId">Identifier of the credit note found</param>
        private async Task<bool> RewindEInvoiceDraftAsync(int creditNoteId, int documentId)
        {
            // The refund's own credit note never counts as held by another refund.
            if (documentId == creditNoteId)
                return false;

            // Any refund row holding the found id means another refund owns it.
            return (await _orderSyncService.GetRefundsByCreditNoteIdsAsync(new[] { documentId })).Any();
        }

        #region Methods

        public async Task<(bool Queued, bool PostponedUntilDocumentAvailable, string Error)> TrySendDocumentAsync(Order order, FicOrderSync record, bool manual,
            FattureInCloudSettings settings, FicConnection connection)
        {
            order ??= await _orderService.GetOrderByIdAsync(record.OrderId);
            if (order == null || order.Deleted)
            {
                // A deleted order ends document work for good.
                record.DocumentStatus = FicDocumentStatus.Skipped;
                await _orderSyncService.UpdateAsync(record);
                return (false, false, string.Empty);
            }

            // A manual call always emails; the note is added only when enabled and not added
            // before.
            bool sendEmailForThisRun = manual || settings.SendInvoiceEmail;
            bool addPdfNoteForThisRun = settings.AddInvoiceToOrderNotes && record.OrderNoteId == 0;

            //nothing to do if both actions are disabled
            if (!sendEmailForThisRun && !addPdfNoteForThisRun)
            {
                // Nothing to do: None takes the row out of the document queue.
                record.DocumentStatus = FicDocumentStatus.None;
                await _orderSyncService.UpdateAsync(record);

                return (false, false, null);
            }

            //get pdf
            var pdfPrefix = GetPdfPrefix(record);
            var documentNumber = GetDocumentNumber(record);
            var pdfFileName = GetPdfFileName(pdfPrefix, documentNumber, record.OrderId);
            // The second value is the saved file path, passed on as the email attachment path.
            var (binary, pdfLanguageId, pdfError, postponeDocumentRetrieval, postponeUntilUtc) =
                await GetDocumentPdfAsync(record.DocumentId, pdfFileName, connection);
            var errors = new List<string>();

            //failure
            if (binary == null)
            {
                //the PDF is not ready yet - postpone the next attempt
                if (postponeDocumentRetrieval)
                {
                    // PDF not ready or connection trouble: retry later without counting; the
                    // second result asks the store loop to stop.
                    record.NextAttemptOnUtc = GetPostponeUntilUtc(postponeUntilUtc);

                    await _orderSyncService.UpdateAsync(record);

                    return (false, true, pdfError);
                }

                // Other PDF failures count as retryable document failures.
                await FailDocumentAsync(record, order, settings, $"{FattureInCloudDefaults.HttpResponseGetDocumentErrorField}: {pdfError}", null, true);

                return (false, false, pdfError);
            }

            //add PDF as order note
            if (addPdfNoteForThisRun)
            {
                // The PDF is stored as a nopCommerce download so the customer-visible note can
                // link to it.
                var download = new Download
                {
                    DownloadGuid = Guid.NewGuid(),
                    UseDownloadUrl = false,
                    DownloadUrl = string.Empty,
                    DownloadBinary = binary,
                    ContentType = FattureInCloudDefaults.PdfContentType,
                    Filename = Path.GetFileNameWithoutExtension(pdfFileName),
                    Extension = FattureInCloudDefaults.PdfExtension,
                    IsNew = true
                };

                //insert download
                await _downloadService.InsertDownloadAsync(download);

                //add order note
                var language = await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId);
                // English only when the language is known and not Italian; an unknown language
                // gets the Italian text.
                var message = language?.LanguageCulture?.StartsWith(FattureInCloudDefaults.ItalianLanguageCode, StringComparison.InvariantCultureIgnoreCase) == false
                    ? FattureInCloudDefaults.OrderNoteMessageFormatEn
                    : FattureInCloudDefaults.OrderNoteMessageFormatIt;

                // The note id is kept so the note is not added again on a retry; a failed insert
                // leaves 0.
                record.OrderNoteId = await AddOrderNoteAsync(order.Id,
                    FicDocumentTexts.Format(language?.LanguageCulture,
                        message,
                        GetDocumentNumber(record)), true, download.Id);

                await _orderSyncService.UpdateAsync(record);

                // errors holds the messages of completed actions, joined into the success log and
                // note below.
                errors.Add(FattureInCloudDefaults.OrderNoteAddedMessage);
            }

            //send invoice email
            string errorSend = null!;
            bool isRetryableEmailFailure = false;
            // An email failure returns an error and a retry flag; success adds its message.
            if (sendEmailForThisRun)
            {
                (errorSend, isRetryableEmailFailure) = await SendCustomerNotificationAsync(order, record, pdfLanguageId, pdfFileName);

                if (string.IsNullOrEmpty(errorSend))
                    errors.Add(FattureInCloudDefaults.EmailMessage);
            }

            //success
            if (errors.Any())
            {
                // Logged as success when at least one action completed, even if the email then
                // failed.
                record.DocumentSentOnUtc = DateTime.UtcNow;

                await _logService.LogAsync(settings, record.StoreId, FicLogType.Document, FicLogLevel.Success,
                    $"{string.Format(FattureInCloudDefaults.FormatLogSuccessMessage, GetDocumentNumber(record), order.CustomOrderNumber)} - " +
                    $"{string.Join(FattureInCloudDefaults.FormatMessageSeparator, errors)}",
                    orderId: order.Id);

                await AddOrderNoteAsync(order.Id,
                    $"{FicOrderSyncTexts.Format(FicOrderSyncTexts.RequestDocumentSuccess, FattureInCloudDefaults.Tokens.DocumentNumber, GetDocumentNumber(record))} - " +
                    $"{string.Join(FattureInCloudDefaults.FormatMessageSeparator, errors)}",
                    false);
            }

            //email could not be queued
            if (!string.IsNullOrEmpty(errorSend))
            {
                // An email failure counts a document attempt with the retry flag from
                // SendCustomerNotificationAsync; a note already added is not repeated next time.
                await FailDocumentAsync(record, order, settings,
                    $"{FattureInCloudDefaults.HttpResponseQueueErrorField}: {errorSend}", null, isRetryableEmailFailure);

                // The first value reports whether any action completed.
                return (errors.Any(), false, errorSend);
            }

            //no errors - done
            record.DocumentStatus = FicDocumentStatus.Sent;
            // Everything done: the row is Sent and its attempt count reset.
            record.Attempts = 0;
            record.NextAttemptOnUtc = null;
            await _orderSyncService.UpdateAsync(record);

            return (errors.Any(), false, null);
        }

        #endregion

#pragma warning disable CS0419, CS1573, CS1587
        /// <summary>
        /// Tries to send the FIC document for an order that has already been uploaded to FIC.
        /// </summary>
        public async Task<(FicOrderSync Sync, string Error)> SendDocumentManuallyAsync(int orderId)
        {
            var sync = await _orderSyncService.GetByOrderIdAsync(orderId);
            // Only an uploaded row with a document can send its PDF.
            if (sync == null || sync.Status != FicSyncStatus.Uploaded || sync.DocumentId <= 0)
                return (sync, "FIC sync is not ready yet: the order has not been uploaded to FIC. Please Prepare & upload this order to FIC first.");

            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(sync.StoreId);
            if (!await IsEnabledAndConfiguredAsync(settings, sync.StoreId))
                return (sync, "FIC plugin is disabled or not configured for this store.");

            var licenseState = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseState))
                return (sync, licenseState);

            var storeLock = GetStoreLock(sync.StoreId);
            if (!await storeLock.WaitAsync(FattureInCloudDefaults.ManualRunWait))
                return (sync, "A FIC sync is already running in this store. Please try again shortly.");

            try
            {
                //re-read the sync row under the lock (the in-memory object may be stale)
                sync = await _orderSyncService.GetByOrderIdAsync(orderId);
                if (sync == null || sync.Status != FicSyncStatus.Uploaded || sync.DocumentId <= 0)
                    return (sync, "FIC sync is not ready yet: the order has not been uploaded to FIC. Please Prepare & upload this order to FIC first.");

                var connection = await GetConnectionAsync(settings, sync.StoreId);
                // Manual mode always emails the customer.
                var (ok, _, error) = await TrySendDocumentAsync(null, sync, true, settings, connection);
                // Returns a null error only when an action completed and no error came back.
                return (sync, !ok || !string.IsNullOrEmpty(error) ? error ?? "Unable to send the FIC document." : null);
            }
            finally
            {
                storeLock.Release();
            }
        }

        /// <summary>
        /// Attempts to send the FIC electronic invoice when the issued document is eligible and configured.
        /// </summary>
        private async Task<EInvoiceAttempt> TrySendEInvoiceAsync(FicConnection connection, int documentId, FattureInCloudSettings settings)
        {
            var attempt = new EInvoiceAttempt();

            var documentResponse = await _ficHttpClient.GetDocumentAsync(connection, documentId);
            // A failed read stops the store run only on connection trouble.
            if (!documentResponse.IsSuccess || documentResponse.Data?.Data == null)
            {
                attempt.Error = $"Unable to read electronic invoice state: {documentResponse.Error}";
                attempt.Details = documentResponse.FormatDetails();
                attempt.StopRun = documentResponse.IsConnectionProblem;
                attempt.RetryAtUtc = documentResponse.RetryAtUtc;
                return attempt;
            }

            var document = documentResponse.Data.Data;
            // Non-electronic documents are reported, not sent.
            if (document.EInvoice != true)
            {
                attempt.NotEInvoice = true;
                return attempt;
            }

            attempt.RawStatus = document.EiStatus;

            var eiState = (document.EiStatus ?? string.Empty).Trim().ToLowerInvariant();
            // Any status other than not-sent counts as sent, except "in creazione" and "da
            // inviare", which ToEInvoiceStatus maps to Pending but are treated here as still to
            // send.
            var alreadySent = ToEInvoiceStatus(document.EiStatus) != FicEInvoiceStatus.NotSent
                && eiState != "in creazione"
                && eiState != "da inviare";

            if (alreadySent)
            {
                attempt.AlreadySent = true;
                return attempt;
            }

            // Optional XML check before sending; its failure counts like a send failure.
            if (settings.VerifyEInvoiceXml)
            {
                var verifyResponse = await _ficHttpClient.VerifyEInvoiceXmlAsync(connection, documentId);
                if (!verifyResponse.IsSuccess || verifyResponse.Data?.Data?.Success == false)
                {
                    attempt.Error = $"Electronic invoice XML verification failed: {verifyResponse.Error ?? "XML generation verification failed."}" +
                        (string.IsNullOrWhiteSpace(verifyResponse.ValidationFields)
                            ? string.Empty
                            : $" Validation fields: {verifyResponse.ValidationFields}");
                    attempt.Details = verifyResponse.FormatDetails();
                    attempt.StopRun = verifyResponse.IsConnectionProblem;
                    attempt.RetryAtUtc = verifyResponse.RetryAtUtc;
                    return attempt;
                }
            }

            // The dry-run flag goes to the API call.
            var sendResponse = await _ficHttpClient.SendEInvoiceAsync(connection, documentId, settings.EInvoiceDryRun);
            attempt.Details = sendResponse.FormatDetails();

            if (!sendResponse.IsSuccess)
            {
                // An uncertain send adds a hint to check Fatture in Cloud before retrying.
                attempt.Error = $"Unable to send electronic invoice: {sendResponse.Error}{(sendResponse.IsUncertain ? " Please check FIC before retrying." : string.Empty)}";
                attempt.StopRun = sendResponse.IsConnectionProblem;
                attempt.RetryAtUtc = sendResponse.RetryAtUtc;
                return attempt;
            }

            attempt.Sent = true;
            attempt.DryRun = settings.EInvoiceDryRun;
            return attempt;
        }

        #region Methods

        /// <inheritdoc />
        public async Task<(FicOrderSync Sync, string Error)> SendEInvoiceManuallyAsync(int orderId)
        {
            var sync = await _orderSyncService.GetByOrderIdAsync(orderId);
            // Voided rows can still send their e-invoice; the errors returned here are resource
            // keys.
            if (sync is null || sync.DocumentId <= 0 || sync.Status is not (FicSyncStatus.Uploaded or FicSyncStatus.Voided))
                return (sync, "FattureInCloud.EInvoice.RetryUnavailable");
            if (sync.EInvoiceState == FicEInvoiceStatus.NotCreated)
                return (sync, "FattureInCloud.EInvoice.RetryWrongStatus");

            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(sync.StoreId);
            if (!await IsEnabledAndConfiguredAsync(settings, sync.StoreId))
                return (sync, "FattureInCloud.Test.NotConfigured");

            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
                return (sync, licenseError);

            var storeLock = GetStoreLock(sync.StoreId);
            if (!await storeLock.WaitAsync(FattureInCloudDefaults.ManualRunWait))
                return (sync, "FattureInCloud.Save.AlreadyRunning");
            try
            {
                // riallinea lo stato aggiornato dal disco prima dell'invio, per evitare
                // overwrite con la copia in memoria potenzialmente precedente.
                sync = await _orderSyncService.GetByOrderIdAsync(orderId);
                if (sync is null || sync.DocumentId <= 0)
                    return (sync, "FattureInCloud.EInvoice.RetryUnavailable");
                // A fresh e-invoice count for a manual send.
                sync.EInvoiceAttempts = 0;

                var conn = await GetConnectionAsync(settings, sync.StoreId);
                var (success, _, error) = await SendEInvoiceAsync(sync, settings, conn);
                // Anything but a real send returns an error, falling back to a resource key.
                return (sync, success == true ? null : error ?? "FattureInCloud.Test.LoginFailed");
            }
            finally
            {
                storeLock.Release();
            }
        }

        #endregion

        /// <summary>
        /// Invia a Fatture In Cloud, in modalità elettronica, la nota di credito
        /// già creata per il rimborso indicato.
        /// </summary>
        public async Task<(FicRefundSync Sync, string Error)> SendRefundEInvoiceManuallyAsync(int refundId)
        {
            var sync = await _orderSyncService.GetRefundByIdAsync(refundId);
            // Only a created credit note can be sent.
            if (sync == null || sync.CreditNoteId <= 0 || sync.Status != FicRefundStatus.Created)
                return (sync, "Originale non ancora sincronizzato.");

            if (sync.EInvoiceState == FicEInvoiceStatus.NotCreated)
                return (sync, "Il rimborso non prevede fattura elettronica.");

            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(sync.StoreId);
            if (!await IsEnabledAndConfiguredAsync(settings, sync.StoreId))
                return (sync, "Plugin non configurato.");
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
                return (sync, licenseError);

            var sem = GetStoreLock(sync.StoreId);
            if (!await sem.WaitAsync(FattureInCloudDefaults.ManualRunWait))
                return (sync, "Un'altra operazione è in corso.");
            try
            {
                // Rilettura del rimborso sotto lock: guardia
                // contro doppio invio concorrente.
                sync = await _orderSyncService.GetRefundByIdAsync(refundId);
                if (sync == null || sync.CreditNoteId <= 0)
                    return (sync, "Originale non ancora sincronizzato.");

                // A fresh e-invoice count for a manual send.
                sync.EInvoiceAttempts = 0;
                var conn = await GetConnectionAsync(settings, sync.StoreId);
                var (sent, recreated, error) = await SendRefundEInvoiceAsync(sync, settings, conn);
                return (sync, sent == true ? null : (error ?? "Invio non riuscito"));
            }
            finally { sem.Release(); }
        }

        public async Task<(FicRefundSync Sync, string Error)> SendRefundManuallyAsync(int refundId)
        {
            var refundSync = await _orderSyncService.GetRefundByIdAsync(refundId);
            if (refundSync == null)
                return (null, "Rimborso non trovato.");

            // A credit note already issued is never sent again.
            if (refundSync.Status == FicRefundStatus.Created)
                return (refundSync, "Nota di credito già emessa.");

            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(refundSync.StoreId);
            if (!await IsEnabledAndConfiguredAsync(settings, refundSync.StoreId))
                return (refundSync, "Impostare il plugin prima dell’utilizzo.");

            // Convalida licenza
            var licenseOk = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseOk))
                return (refundSync, licenseOk);

            // Semaforo per store
            var storeLock = GetStoreLock(refundSync.StoreId);
            if (!await storeLock.WaitAsync(FattureInCloudDefaults.ManualRunWait))
                return (refundSync, "Sincronizzazione in corso, riprova tra poco.");

            try
            {
                // Ricarica e verifica stato corrente (evita doppioni se nel frattempo è partito il job)
                refundSync = await _orderSyncService.GetRefundByIdAsync(refundId);
                if (refundSync == null)
                    return (null, "Rimborso non trovato.");

                if (refundSync.Status == FicRefundStatus.Created)
                    return (refundSync, "Nota di credito già emessa.");

                // Attendibilmente portiamo in Pending per il singolo tentativo manuale
                if (refundSync.Status != FicRefundStatus.Failed)
                    refundSync.Attempts = 0;

                // A Failed refund keeps its count while every other state starts fresh; the Manual
                // source lets SendRefundAsync ignore disabled refund settings.
                refundSync.Status = FicRefundStatus.Pending;

                var conn = await GetConnectionAsync(settings, refundSync.StoreId);

                var (isSuccessfull, notes) = await SendRefundAsync(refundSync, settings, conn, UploadSource.Manual);
                // The error comes from LastError as written by the failure or skip paths.
                return (refundSync, (isSuccessfull == true) ? null : refundSync.LastError ?? "Errore durante l’invio della nota di credito.");
            }
            finally
            {
                storeLock.Release();
            }
        }

        public async Task<(FicCompany Company, FicCompanyInfo Info, string Error)> SyncCompanyAsync(int storeScope)
        {
            FattureInCloudSettings settings;
            FicConnection connection;

            settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>(storeScope);

            // No token: a resource-key error and no API call.
            if (!(await _stateService.GetTokenAsync(storeScope)).HasToken)
                return (null, null, "Plugins.FattureInCloud.Errors.NotConnected");

            connection = await GetConnectionAsync(settings, storeScope);

            var userCompaniesResult = await _ficHttpClient.GetUserCompaniesAsync(connection);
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
            // A configured company that the account no longer sees clears the stored company.
            if (settings.CompanyId > 0 && selectedCompany == null)
            {
                var errorMessage = $"Plugins.FattureInCloud.Errors.CompanyNotFound {settings.CompanyId} {settings.CompanyName}";
                await _logService.LogAsync(settings, storeScope, FicLogType.Connection, FicLogLevel.Error, errorMessage, userCompaniesResult.FormatDetails());
                await UpdateCompanyAsync(null, null, storeScope);
                return (null, null, errorMessage);
            }

            // Companies of the listed type are left out of the automatic pick.
            var operationalCompanies = userCompanies.Where(item => !string.Equals(item.Type, "foint", StringComparison.InvariantCultureIgnoreCase)).ToList();
            // Pick order: the configured company, else the only remaining company, else the only
            // company at all. Example: two companies, one of the excluded type, picks the other.
            selectedCompany ??= operationalCompanies.Count == 1 ? operationalCompanies[0] : userCompanies.Count == 1 ? userCompanies[0] : null;
            if (selectedCompany == null)
            {
                await _logService.LogAsync(
                    settings,
                    storeScope,
                    FicLogType.Connection,
                    FicLogLevel.Success,
                    $"Plugins.FattureInCloud.Information.SelectCompany {userCompanies.Count}",
                    userCompaniesResult.FormatDetails());
                // Several candidates: nothing is chosen and no error is returned, so the admin
                // must select one.
                return (null, null, null);
            }

            // Company info is read for the chosen company; a failure only logs a warning and null
            // info is saved.
            connection.CompanyId = selectedCompany.Id ?? 0;
            var companyInfoResult = await _ficHttpClient.GetCompanyInfoAsync(connection);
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

            // Changing company clears the cached lists of the old one.
            if (selectedCompany.Id != settings.CompanyId)
                await ClearCacheAsync();

            await UpdateCompanyAsync(selectedCompany, companyInfo, storeScope);

            await _logService.LogAsync(
                settings,
                storeScope,
                FicLogType.Connection,
                FicLogLevel.Success,
                "Plugins.FattureInCloud.Information.CompanyAssociated" + (companyInfo?.Name ?? selectedCompany.Name) + " " + selectedCompany.Id +
                "; " + "Plugins.FattureInCloud.Information.Plan" + (companyInfo?.FicPlanName ?? selectedCompany.FicPlan ?? "Plugins.FattureInCloud.Common.NA") +
                (string.IsNullOrWhiteSpace(companyInfo?.FicLicenseExpire ?? selectedCompany.FicLicenseExpire) ? string.Empty : "; " + "Plugins.FattureInCloud.Information.LicenseUntil" + (companyInfo?.FicLicenseExpire ?? selectedCompany.FicLicenseExpire)) +
                "; " + "Plugins.FattureInCloud.Information.ElectronicInvoice" + (companyInfo?.PlanInfo?.Functions?.EInvoice == true ? "Plugins.FattureInCloud.Common.True" : "Plugins.FattureInCloud.Common.False") +
                ".",
                userCompaniesResult.FormatDetails() + Environment.NewLine + Environment.NewLine + companyInfoResult.FormatDetails());

            return (selectedCompany, companyInfo, null);
        }

        private struct CompaniesResult
        {

            public List<FicCompany> result;
        }
    }
}
