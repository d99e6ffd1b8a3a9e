/*
 * Wraps every call to the remote invoicing API. It throttles requests per company (or per token
 * when there is no company), retries, reads rate-limit headers and turns HTTP failures into flags
 * on FicResponse. SendAsync is the main path: it checks the connection, waits for a slot on a
 * shared gate, sends, classifies the outcome through ApplyError and ParseError, logs, and then
 * loops, waits or returns. The gate state lives in a static dictionary, so every instance in the
 * process shares throttling and holds. TokenAsync and DownloadAsync bypass the gate. The static
 * helpers format and parse dates in Italian local time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Misc.FattureInCloud.Api;
using MelveVo.Plugin.Misc.FattureInCloud.Domain;
using MelveVo.Plugin.Misc.FattureInCloud.Logger;
using Nop.Services.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace MelveVo.Plugin.Misc.FattureInCloud.Services;

public class FicHttpClient
{
    /// <summary>
    /// Gate state keyed by GetGateKey, shared by every instance in the process. Entries are created
    /// on first use and never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IngressState> IngressStates = new();

    /// <summary>
    /// Shared by request serialization, response deserialization and error parsing. Nulls are
    /// omitted from outgoing JSON. Numbers parse as decimal so amounts keep their precision. Date
    /// strings stay strings, so ParseDate and ParseDateTime handle them.
    /// </summary>
    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
        ContractResolver = new DefaultContractResolver(),
        Culture = CultureInfo.InvariantCulture,
        FloatParseHandling = FloatParseHandling.Decimal,
        DateParseHandling = DateParseHandling.None
    };

    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly HttpClient _httpClient;
    protected readonly ISettingService _settingService;
    /// <summary>
    /// Cached per instance after the first settings load. A later change to the setting is not seen
    /// by this instance.
    /// </summary>
    private bool? _showDebugInfo;

    public FicHttpClient(ZENDATRALogger zendatraLogger, HttpClient httpClient, ISettingService settingService)
    {
        // The injected client gets no overall timeout. Each request in this class carries its own
        // CancellationTokenSource with RequestTimeoutSeconds, and only that token drives
        // IsTimeout.
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(FattureInCloudDefaults.UserAgent);

        _zendatraLogger = zendatraLogger;
        _httpClient = httpClient;
        _settingService = settingService;
    }

    /// <summary>
    /// Produces a log-safe hint of a token. A secret longer than 12 characters keeps only the last
    /// four characters of its trimmed form, so a 20-character value ending in "abcd" becomes
    /// "fic_…abcd". Shorter values show only the prefix, and null or empty gives an empty string.
    /// </summary>
    public static string Mask(string secret)
    {
        if (string.IsNullOrEmpty(secret))
            return string.Empty;

        return secret.Length > 12 ? "fic_…" + secret.Trim()[^4..] : "fic_…";
    }

    /// <summary>
    /// Returns the first 32 hex characters (16 of the 32 hash bytes) of SHA-256 over the trimmed
    /// UTF-8 text. Null hashes the same as an empty string.
    /// </summary>
    public static string GetHash(string text)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text?.Trim() ?? string.Empty))).Substring(0, 32);
    }

    /// <summary>
    /// A positive company id shares one gate for all tokens of that company. Otherwise the gate is
    /// per token, keyed by a hash rather than the raw token.
    /// </summary>
    protected static string GetGateKey(FicConnection connection)
    {
        return connection.CompanyId <= 0 ? "user-" + GetHash(connection.AccessToken) : "company-" + connection.CompanyId;
    }

    protected static async Task WaitForSlotAsync(string gateKey)
    {
        var state = IngressStates.GetOrAdd(gateKey, _ => new IngressState());
        TimeSpan delay;

        lock (state.SyncRoot)
        {
            var now = DateTime.UtcNow;
            // A slot in the past is clamped to now, so an idle gate does not build up credit for
            // bursts.
            var slot = state.NextSlot > now ? state.NextSlot : now;
            state.NextSlot = slot.Add(FattureInCloudDefaults.MinRequestInterval);
            delay = slot - now;
        }

        if (delay > TimeSpan.Zero)
            await Task.Delay(delay);
    }

    /// <summary>
    /// Pushes the gate's next slot to now plus the delay, but never moves it earlier. This makes
    /// every queued caller on the gate respect a server Retry-After.
    /// </summary>
    protected static void DelaySlots(string gateKey, TimeSpan delay)
    {
        var state = IngressStates.GetOrAdd(gateKey, _ => new IngressState());
        lock (state.SyncRoot)
        {
            var delayedUntil = DateTime.UtcNow.Add(delay);
            if (delayedUntil > state.NextSlot)
                state.NextSlot = delayedUntil;
        }
    }

    /// <summary>
    /// Returns the hold end only while it is still in the future. An unknown gate or an expired
    /// hold returns null, so callers proceed.
    /// </summary>
    protected static DateTime? GetHold(string gateKey)
    {
        if (!IngressStates.TryGetValue(gateKey, out var state))
            return null;

        lock (state.SyncRoot)
            return state.HoldUntil > DateTime.UtcNow ? state.HoldUntil : null;
    }

    /// <summary>
    /// Holds the gate until one minute past the next full UTC hour. A call at 14:37 UTC holds until
    /// 15:01 UTC.
    /// </summary>
    protected static DateTime SetHold(string gateKey)
    {
        var now = DateTime.UtcNow;
        var retryAt = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).AddHours(1).AddMinutes(1);
        return SetHold(gateKey, retryAt);
    }

    /// <summary>
    /// Keeps the later of the existing and the requested hold, so a shorter hold never shortens a
    /// longer one. It returns the requested time even when the stored hold is later.
    /// </summary>
    protected static DateTime SetHold(string gateKey, DateTime untilUtc)
    {
        var state = IngressStates.GetOrAdd(gateKey, _ => new IngressState());
        lock (state.SyncRoot)
        {
            if (untilUtc > state.HoldUntil)
                state.HoldUntil = untilUtc;
        }

        return untilUtc;
    }

    protected async Task<bool> IsDebugEnabledAsync()
    {
        if (_showDebugInfo == null)
        {
            var settings = await _settingService.LoadSettingAsync<FattureInCloudSettings>();
            _showDebugInfo = settings.showDebugInfo;
        }

        return _showDebugInfo.Value;
    }

    /// <summary>
    /// Prefers a positive Retry-After delta, then a future Retry-After date. Otherwise it backs off
    /// exponentially: attempt 1 waits 1s, attempt 2 waits 2s, attempt 3 waits 4s. A null response,
    /// as after a timeout or network error, uses the backoff.
    /// </summary>
    protected static TimeSpan GetRetryDelay(HttpResponseMessage response, int attempt)
    {
        var retryAfter = response?.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delay && delay > TimeSpan.Zero)
            return delay;

        if (retryAfter?.Date is { } date && date > DateTimeOffset.UtcNow)
            return date - DateTimeOffset.UtcNow;

        return TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
    }

    /// <summary>
    /// Reads the first value of the header as an invariant integer. A missing header, a null
    /// response or a non-numeric value yields null.
    /// </summary>
    protected static int? GetIntHeader(HttpResponseMessage response, string name)
    {
        return response != null && response.Headers.TryGetValues(name, out var values)
            && int.TryParse(values.FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    /// <summary>
    /// Drops pairs with a null or empty value, so optional filters can be passed as null. Only
    /// values are URI-escaped; keys are used as given. For example, type=x and q=null give
    /// "?type=x", and no usable pairs give an empty string, not "?".
    /// </summary>
    protected static string BuildQuery(IEnumerable<KeyValuePair<string, string>> query)
    {
        var parameters = query?.Where(parameter => !string.IsNullOrEmpty(parameter.Value))
            .Select(parameter => parameter.Key + "=" + Uri.EscapeDataString(parameter.Value)).ToList();

        return parameters?.Any() == true ? "?" + string.Join("&", parameters) : string.Empty;
    }

    /// <summary>
    /// Logs only when debug info is enabled. Bodies are cut to 20000 characters and the token is
    /// masked; a null token logs as empty.
    /// </summary>
    protected async Task LogRequestAsync<TResult>(FicResponse<TResult> result, int attempt, string token)
    {
        if (!await IsDebugEnabledAsync())
            return;

        await _zendatraLogger.LogMessageAsync($"FIC #{attempt} {result.Method} {result.Url} HTTP {result.StatusCode} {result.DurationMs}ms token {Mask(token)} rate hourly {result.HourlyRemaining} monthly {result.MonthlyRemaining}{Environment.NewLine}Request: {Truncate(result.RequestBody, 20000)}{Environment.NewLine}Response: {Truncate(result.Body, 20000)}"
            + (string.IsNullOrEmpty(result.Error) ? string.Empty : Environment.NewLine + "Error: " + result.Error));
    }

    /// <summary>
    /// Fills the error text and flags on result, and returns whether SendAsync may retry the same
    /// request. It is called only for non-success status codes.
    /// </summary>
    protected static bool ApplyError<TResult>(FicResponse<TResult> result, HttpResponseMessage response, bool isGet)
    {
        (result.Error, result.ErrorCode, result.ValidationFields) = ParseError(result.StatusCode, result.Body);

        switch (response.StatusCode)
        {
            case HttpStatusCode.BadRequest:
            case HttpStatusCode.MethodNotAllowed:
            case HttpStatusCode.NotAcceptable:
            case HttpStatusCode.UnsupportedMediaType:
                result.IsValidationError = true;
                return false;
            case HttpStatusCode.Unauthorized:
                result.IsAuthorizationError = true;
                result.Error += " Nop non ha aggiornato il token: ricollegati.";
                return false;
            // A 403 with Retry-After is treated like 429, as a retryable rate limit. SendAsync
            // then spreads the delay to the gate or sets a hold.
            case HttpStatusCode.Forbidden:
                if (response.Headers.RetryAfter != null)
                    return true;
                result.IsAuthorizationError = true;
                // An error code of limit.exceeded (case-insensitive) marks the monthly plan limit.
                // Any other 403 is reported as a permission problem.
                result.Error += string.Equals(result.ErrorCode, "limit.exceeded", StringComparison.InvariantCultureIgnoreCase)
                    ? " Limite mensile del piano raggiunto."
                    : " Permesso insufficiente: riconcedere il permesso necessario o ricollegarsi.";
                return false;
            case HttpStatusCode.NotFound:
                result.IsNotFound = true;
                return false;
            case HttpStatusCode.Conflict:
                result.IsConflict = true;
                result.IsValidationError = true;
                // Flags a plan limit when the parsed error text contains "limite" in any case.
                result.IsPlanLimit = (result.Error ?? string.Empty).Contains("limite", StringComparison.InvariantCultureIgnoreCase);
                result.Error += " Dato gia esistente in FIC.";
                return false;
            case HttpStatusCode.UnprocessableEntity:
                result.IsValidationError = true;
                return false;
            case HttpStatusCode.TooManyRequests:
                return true;
            // 5xx responses are retried only for GET. For other methods the server may have
            // applied the change, so they are marked uncertain and not repeated. Any other
            // unlisted status is neither retried nor flagged.
            default:
                if (result.StatusCode >= 500)
                {
                    if (!isGet)
                        result.IsUncertain = true;

                    return isGet;
                }

                return false;
        }
    }

    /// <summary>
    /// Builds a readable message from an error body. It tries these shapes in order: an error that
    /// is a plain string with an optional description; an error object with message, error_code and
    /// fields_errors; a top-level message. Malformed JSON, or a shape with no text, falls back to
    /// the raw body cut to 500 characters.
    /// </summary>
    public static (string Error, string ErrorCode, string ValidationFields) ParseError(int statusCode, string body)
    {
        // A status of 0 or below (no response) drops the HTTP code from the prefix.
        var prefix = statusCode > 0 ? $"FIC HTTP {statusCode}" : "FIC";
        if (string.IsNullOrWhiteSpace(body))
            return (prefix, null, null);

        try
        {
            if (JToken.Parse(body) is JObject root)
            {
                var error = root.ToObject<FicApiError>(JsonSerializer.Create(SerializerSettings));
                // A string error becomes the ErrorCode, with the description appended after " - "
                // when present.
                if (error?.Error is JValue simpleError && simpleError.Type == JTokenType.String)
                {
                    var code = simpleError.ToString();
                    return (prefix + ": " + code + (string.IsNullOrWhiteSpace(error.ErrorDescription) ? string.Empty : " - " + error.ErrorDescription), code, null);
                }

                if (error?.Error is JObject details)
                {
                    var message = details.Value<string>("message");
                    var errorCode = details.Value<string>("error_code");
                    var fields = new List<string>();
                    var fieldsToken = details["fields_errors"];

                    // fields_errors may be an object mapping field to one value or an array of
                    // messages, or a flat array. Non-string items are written as compact JSON.
                    if (fieldsToken is JObject fieldsObject)
                    {
                        foreach (var property in fieldsObject.Properties())
                        {
                            var values = property.Value is JArray array
                                ? array.Select(item => item.Type == JTokenType.String ? item.ToString() : item.ToString(Formatting.None))
                                : new[] { property.Value.Type == JTokenType.String ? property.Value.ToString() : property.Value.ToString(Formatting.None) };

                            fields.Add(property.Name + ": " + string.Join("; ", values));
                        }
                    }
                    else if (fieldsToken is JArray array)
                    {
                        fields.AddRange(array.Select(item => item.Type == JTokenType.String ? item.ToString() : item.ToString(Formatting.None)));
                    }

                    // Duplicate field entries are removed. For example, message "Bad" with field
                    // name ["required"] yields "Bad Campi: name: required." and a validation text
                    // of "name: required".
                    var validation = fields.Any() ? string.Join(" | ", fields.Distinct()) : null;
                    var parts = new[] { message, validation == null ? null : "Campi: " + validation + "." };
                    var text = string.Join(" ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));

                    // When both message and fields are empty, parsing falls through to the
                    // top-level message and then to the raw body.
                    if (!string.IsNullOrWhiteSpace(text))
                        return (prefix + ": " + text, errorCode, validation);
                }

                var plainMessage = root.Value<string>("message");
                if (!string.IsNullOrWhiteSpace(plainMessage))
                    return (prefix + ": " + plainMessage, null, null);
            }
        }
        catch
        {
        }

        return (prefix + ": " + (body.Length > 500 ? body[..500] : body), null, null);
    }

    /// <summary>
    /// Trims and strips pipe and open-parenthesis characters. The value is then placed inside
    /// single quotes in a q filter by FindClientsAsync and FindProductsAsync.
    /// </summary>
    public static string EscapeQueryValue(string value)
    {
        return (value ?? string.Empty).Trim().Replace("|", string.Empty).Replace("(", string.Empty);
    }

    public static string FormatDate(DateTime date)
    {
        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes the wall-clock time with no offset or Kind conversion. Callers pass a time already in
    /// Italian local time, for example from ToItalianDateTime.
    /// </summary>
    public static string FormatDateTime(DateTime italianDateTime)
    {
        return italianDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps only the first 10 characters, so a timestamp with a time part parses as its date.
    /// Anything not in yyyy-MM-dd form gives null.
    /// </summary>
    public static DateTime? ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var text = value.Trim();
        if (text.Length > 10)
            text = text[..10];

        return DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;
    }

    /// <summary>
    /// Offset-less formats are read as Italian wall time and converted to UTC. A value with an
    /// offset, which parses with Local kind, is converted through ToUniversalTime instead. Other
    /// strings go through DateTimeOffset parsing, which assumes UTC when no offset is given.
    /// </summary>
    public static DateTime? ParseDateTime(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var text = value.Trim();
        if (DateTime.TryParseExact(text, new[] { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ssK" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var italian))
        {
            try
            {
                return italian.Kind == DateTimeKind.Local
                    ? italian.ToUniversalTime()
                    : TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(italian, DateTimeKind.Unspecified), GetItalianTimeZone());
            }
            catch
            {
                // Falls back to treating the parsed value as UTC when the conversion throws.
                return DateTime.SpecifyKind(italian, DateTimeKind.Utc);
            }
        }

        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var offset)
            ? offset.UtcDateTime
            : null;
    }

    /// <summary>
    /// Tries the IANA id first and then the Windows id, so it resolves on both platform families.
    /// If neither exists it falls back to UTC. The lookup runs on every call, with no caching.
    /// </summary>
    public static TimeZoneInfo GetItalianTimeZone()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome"); }
        catch
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time"); }
            catch { return TimeZoneInfo.Utc; }
        }
    }

    public static DateTime GetItalianToday()
    {
        return ToItalianDateTime(DateTime.UtcNow).Date;
    }

    public static DateTime ToItalianDate(DateTime utcDate)
    {
        return ToItalianDateTime(utcDate).Date;
    }

    public static DateTime ToItalianDateTime(DateTime utcDate)
    {
        // Forces the Kind to UTC first, so an Unspecified or Local input is read as a UTC instant
        // rather than rejected by the conversion.
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcDate, DateTimeKind.Utc), GetItalianTimeZone());
    }

    public static string Truncate(string text, int maxLength)
    {
        // Appends "..." after the cut, so the result can be up to three characters longer than
        // maxLength. Null and empty are returned unchanged.
        return string.IsNullOrEmpty(text) || text.Length <= maxLength ? text : text[..maxLength] + "...";
    }

    /// <summary>
    /// Prefixes the company id and normalises the leading slash. Company 5 with "/info" gives
    /// "/c/5/info".
    /// </summary>
    protected static string CompanyPath(FicConnection connection, string path)
    {
        return "/c/" + connection.CompanyId.ToString(CultureInfo.InvariantCulture) + "/" + path.TrimStart('/');
    }

    /// <summary>
    /// Runs the full request cycle. Each pass through the loop builds a fresh result, so flags from
    /// a failed attempt never leak into the next. The loop ends by returning on a terminal outcome,
    /// a reached attempt limit, a too-long retry delay, a hold, or a failed token refresh.
    /// </summary>
    public virtual async Task<FicResponse<TResult>> SendAsync<TResult>(FicConnection connection, HttpMethod method, string path, IEnumerable<KeyValuePair<string, string>> query = null, object body = null, bool requiresCompany = true)
    {
        var url = FattureInCloudDefaults.ApiBaseUrl + path + BuildQuery(query);
        var json = body != null ? JsonConvert.SerializeObject(body, SerializerSettings) : null;
        var isGet = method == HttpMethod.Get;
        var refreshed = false;
        var attempt = 1;

        while (true)
        {
            var result = new FicResponse<TResult> { Method = method.Method, Url = url, RequestBody = json };
            // Connection checks run on every pass, because a token refresh may change the
            // connection between passes.
            if (connection == null || !connection.HasToken)
            {
                result.Error = "FIC non collegato.";
                result.IsAuthorizationError = true;
                return result;
            }

            if (requiresCompany && !connection.HasCompany)
            {
                result.Error = "Azienda FIC non impostata.";
                result.IsAuthorizationError = true;
                return result;
            }

            var gateKey = GetGateKey(connection);
            // An active hold fails fast without touching the network. Callers get IsRateLimited
            // and RetryAtUtc instead of waiting.
            var hold = GetHold(gateKey);
            if (hold != null)
            {
                result.Error = $"Limite FIC raggiunto: nuovi tentativi permessi dopo {hold:dd/MM/yyyy HH:mm:ss} UTC.";
                result.IsRateLimited = true;
                result.RetryAtUtc = hold;
                return result;
            }

            bool retry;
            TimeSpan delay;
            await WaitForSlotAsync(gateKey);

            using (var request = new HttpRequestMessage(method, url))
            {
                // The token is re-read from the connection each pass, so a token refreshed by
                // TokenRefresher is used on the retry.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", connection.AccessToken.Trim());
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (json != null)
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using (var requestTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(FattureInCloudDefaults.RequestTimeoutSeconds)))
                {
                    // The response is declared outside a using block because it is still needed
                    // after the try, for Retry-After, and is disposed by hand on each exit path.
                    HttpResponseMessage response = null;
                    retry = false;
                    var stopwatch = Stopwatch.StartNew();
                    try
                    {
                        response = await _httpClient.SendAsync(request, requestTimeout.Token);
                        var content = await response.Content.ReadAsStringAsync(requestTimeout.Token);
                        stopwatch.Stop();
                        result.StatusCode = (int)response.StatusCode;
                        result.Body = content;
                        result.IsSuccess = response.IsSuccessStatusCode;
                        result.HourlyRemaining = GetIntHeader(response, "X-RateLimit-Remaining");
                        result.MonthlyRemaining = GetIntHeader(response, "X-Remaining-Monthly-Total-Calls");

                        if (result.IsSuccess)
                        {
                            // An empty success body leaves Data at its default and still counts as
                            // success.
                            if (!string.IsNullOrWhiteSpace(content))
                            {
                                try
                                {
                                    result.Data = JsonConvert.DeserializeObject<TResult>(content, SerializerSettings);
                                }
                                catch (Exception exception)
                                {
                                    // A body that cannot be read after a successful write is
                                    // marked uncertain, because the change may exist on the
                                    // server.
                                    result.IsSuccess = false;
                                    result.IsUncertain = !isGet;
                                    result.Error = "Errore lettura risposta FIC: " + exception.Message;
                                }
                            }
                        }
                        else
                        {
                            retry = ApplyError(result, response, isGet);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        stopwatch.Stop();
                        result.Error = $"FIC non ha risposto entro {FattureInCloudDefaults.RequestTimeoutSeconds}s.";
                        result.IsTimeout = true;
                        result.IsUncertain = !isGet;
                        retry = isGet;
                    }
                    catch (HttpRequestException exception)
                    {
                        stopwatch.Stop();
                        result.Error = "Errore di rete: " + exception.Message;
                        // Connection and name-resolution errors are retried even for writes and
                        // are not flagged uncertain. Any other network error on a write is flagged
                        // uncertain and not retried.
                        retry = isGet
                            || exception.HttpRequestError == HttpRequestError.ConnectionError
                            || exception.HttpRequestError == HttpRequestError.NameResolutionError;
                        result.IsUncertain = !isGet && !retry;
                    }
                    result.DurationMs = (int)stopwatch.ElapsedMilliseconds;
                    await LogRequestAsync(result, attempt, connection.AccessToken);

                    // When the hourly allowance drops below the floor, the gate is held until
                    // shortly after the next hour. This applies even if this response succeeded,
                    // so later calls fail fast instead of using up the quota.
                    if (result.HourlyRemaining is { } remainingHour && remainingHour < FattureInCloudDefaults.HourlyRemainingFloor)
                        SetHold(gateKey);

                    // A 401 is retried once after a token refresh, only in OAuth mode with a
                    // refresher and a refresh token. The continue skips the attempt increment, so
                    // the retried request keeps its attempt number.
                    if (result.StatusCode == 401 && !refreshed
                        && connection.AuthMode == FicAuthMode.OAuth
                        && connection.TokenRefresher != null
                        && !string.IsNullOrWhiteSpace(connection.RefreshToken))
                    {
                        refreshed = true;
                        response?.Dispose();
                        if (await connection.TokenRefresher(connection))
                            continue;

                        // A failed refresh returns the 401 result already marked as an
                        // authorization error by ApplyError.
                        return result;
                    }

                    // A server limit is a 429, or a 403 with Retry-After. It never applies to
                    // timeouts or network errors, where there is no response.
                    var serverRateLimited = result.StatusCode == 429 || (result.StatusCode == 403 && response?.Headers.RetryAfter != null);
                    delay = retry ? GetRetryDelay(response, attempt) : TimeSpan.Zero;
                    // A server limit within MaxRetryDelay spaces out the whole gate. A longer one
                    // becomes a hold, so other callers stop sending until it ends.
                    if (serverRateLimited && delay <= FattureInCloudDefaults.MaxRetryDelay)
                        DelaySlots(gateKey, delay);
                    else if (serverRateLimited)
                        SetHold(gateKey, DateTime.UtcNow.Add(delay));
                    response?.Dispose();

                    // The result is returned as-is when retry is not allowed, when attempts are
                    // used up, or when the server asks for a wait longer than MaxRetryDelay.
                    if (!retry || attempt >= FattureInCloudDefaults.MaxAttemptsPerRequest || delay > FattureInCloudDefaults.MaxRetryDelay)
                    {
                        if (serverRateLimited)
                        {
                            result.IsRateLimited = true;
                            result.IsAuthorizationError = false;
                            // Reports when the caller may try again; a zero delay becomes one
                            // minute. For example, a 429 with Retry-After of 30s on the last
                            // attempt sets RetryAtUtc 30s ahead.
                            result.RetryAtUtc = DateTime.UtcNow.Add(delay > TimeSpan.Zero ? delay : TimeSpan.FromMinutes(1));
                            result.Error = result.Error + " Ritenta oltre " + result.RetryAtUtc.Value.ToString("dd/MM/yyyy HH:mm:ss") + " UTC.";
                        }
                        return result;
                    }

                    // This wait comes on top of the WaitForSlotAsync at the start of the next
                    // pass. For rate limits, DelaySlots has already pushed that slot.
                    if (delay > TimeSpan.Zero)
                        await Task.Delay(delay);
                }
            }

            attempt++;
        }
    }

    /// <summary>
    /// Calls the OAuth token endpoint once, with no gate, no retries and no refresh. The real
    /// secrets go in the request body, while RequestBody holds a copy with client secret, code and
    /// refresh token masked for logging.
    /// </summary>
    public virtual async Task<FicResponse<FicTokenResponse>> TokenAsync(FicTokenRequest tokenRequest)
    {
        var json = JsonConvert.SerializeObject(tokenRequest, SerializerSettings);
        var result = new FicResponse<FicTokenResponse>
        {
            Method = HttpMethod.Post.Method,
            Url = FattureInCloudDefaults.OAuthTokenUrl,
            RequestBody = JsonConvert.SerializeObject(new FicTokenRequest
            {
                GrantType = tokenRequest.GrantType,
                ClientId = tokenRequest.ClientId,
                ClientSecret = Mask(tokenRequest.ClientSecret),
                RedirectUri = tokenRequest.RedirectUri,
                Code = Mask(tokenRequest.Code),
                RefreshToken = Mask(tokenRequest.RefreshToken)
            }, SerializerSettings)
        };

        using (var request = new HttpRequestMessage(HttpMethod.Post, FattureInCloudDefaults.OAuthTokenUrl))
        {
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using (var requestTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(FattureInCloudDefaults.RequestTimeoutSeconds)))
            {
                var stopwatch = Stopwatch.StartNew();

                try
                {
                    using (var response = await _httpClient.SendAsync(request, requestTimeout.Token))
                    {
                        var content = await response.Content.ReadAsStringAsync(requestTimeout.Token);
                        stopwatch.Stop();
                        result.StatusCode = (int)response.StatusCode;
                        result.IsSuccess = response.IsSuccessStatusCode;

                        if (result.IsSuccess)
                        {
                            try
                            {
                                result.Data = JsonConvert.DeserializeObject<FicTokenResponse>(content, SerializerSettings);
                            }
                            catch (Exception exception)
                            {
                                result.IsSuccess = false;
                                result.Error = "Errore lettura token FIC: " + exception.Message;
                            }

                            // Replaces the success body with a summary that shows masked tokens,
                            // so the log never holds the raw access or refresh token.
                            result.Body = result.Data == null ? null
                                : "{\"token_type\":\"" + result.Data.TokenType + "\",\"access_token\":\"" + Mask(result.Data.AccessToken)
                                + "\",\"refresh_token\":\"" + Mask(result.Data.RefreshToken) + "\",\"expires_in\":" + result.Data.ExpiresIn;

                            // A success response without an access token is turned into a failure.
                            if (result.IsSuccess && string.IsNullOrWhiteSpace(result.Data?.AccessToken))
                            {
                                result.IsSuccess = false;
                                result.Error = "FIC non ha restituito il token atteso.";
                            }
                        }
                        else
                        {
                            result.Body = content;
                            (result.Error, result.ErrorCode, _) = ParseError(result.StatusCode, content);
                            // 400 and 401 from the token endpoint are reported as authorization
                            // errors, so callers treat them as a need to reconnect.
                            result.IsAuthorizationError = result.StatusCode == 400 || result.StatusCode == 401;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    stopwatch.Stop();
                    result.Error = $"FIC non ha risposto entro {FattureInCloudDefaults.RequestTimeoutSeconds}s.";
                    result.IsTimeout = true;
                }
                catch (HttpRequestException exception)
                {
                    stopwatch.Stop();
                    result.Error = "Errore di rete: " + exception.Message;
                }
                result.DurationMs = (int)stopwatch.ElapsedMilliseconds;
                // Passes a null token, so the log line shows no token hint.
                await LogRequestAsync(result, 1, null);
                return result;
            }
        }
    }

    /// <summary>
    /// Fetches a file from an absolute URL with no gate. The first attempt is anonymous. A second
    /// attempt adds the bearer token only when the first got 401 or 403 and the connection has a
    /// token. Success returns the bytes and media type; every failure returns null content with the
    /// error in the result.
    /// </summary>
    public virtual async Task<(FicResponse<object> Result, byte[] Content, string ContentType)> DownloadAsync(string url, FicConnection connection = null)
    {
        // The URL is cut to 300 characters for the log only; the full URL is still requested.
        var result = new FicResponse<object> { Method = HttpMethod.Get.Method, Url = Truncate(url, 300) };
        if (string.IsNullOrWhiteSpace(url))
        {
            result.Error = "URL non disponibile.";
            return (result, null, null);
        }

        for (var attempt = 1; attempt <= 2; attempt++)
        {
            var withToken = attempt == 2;
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (withToken)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", connection.AccessToken.Trim());
                // PDF is preferred, and XML is accepted at quality 0.5.
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/pdf"));
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml", 0.5));

                using (var requestTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(FattureInCloudDefaults.RequestTimeoutSeconds)))
                {
                    var stopwatch = Stopwatch.StartNew();
                    try
                    {
                        using (var response = await _httpClient.SendAsync(request, requestTimeout.Token))
                        {
                            result.StatusCode = (int)response.StatusCode;
                            result.IsSuccess = response.IsSuccessStatusCode;

                            if (result.IsSuccess)
                            {
                                var content = await response.Content.ReadAsByteArrayAsync(requestTimeout.Token);
                                var contentType = response.Content.Headers.ContentType?.MediaType;
                                stopwatch.Stop();
                                result.DurationMs = (int)stopwatch.ElapsedMilliseconds;
                                result.Body = content.Length + " bytes " + contentType;
                                await LogRequestAsync(result, attempt, withToken ? connection.AccessToken : null);
                                return (result, content, contentType);
                            }

                            else
                            {
                                var body = await response.Content.ReadAsStringAsync(requestTimeout.Token);
                                result.Body = body;
                                stopwatch.Stop();
                                (result.Error, result.ErrorCode, _) = ParseError(result.StatusCode, result.Body);
                                result.IsNotFound = response.StatusCode == HttpStatusCode.NotFound;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        stopwatch.Stop();
                        result.Error = $"FIC non ha risposto entro {FattureInCloudDefaults.RequestTimeoutSeconds}s.";
                        result.IsTimeout = true;
                    }
                    catch (HttpRequestException exception)
                    {
                        stopwatch.Stop();
                        result.Error = "Errore di rete: " + exception.Message;
                    }
                    result.DurationMs = (int)stopwatch.ElapsedMilliseconds;
                    await LogRequestAsync(result, attempt, withToken ? connection.AccessToken : null);
                    // Only an auth status on the anonymous attempt leads to the token attempt.
                    // After the second attempt the loop bound ends the retries anyway.
                    if ((result.StatusCode == 401 || result.StatusCode == 403) && connection != null && connection.HasToken)
                        continue;

                    break;
                }
            }
        }

        return (result, null, null);
    }

    public virtual Task<FicResponse<FicDataResponse<FicUserCompanies>>> GetUserCompaniesAsync(FicConnection connection)
    {
        // Account-level path with no company prefix, so requiresCompany is off and it works before
        // a company is chosen.
        return SendAsync<FicDataResponse<FicUserCompanies>>(connection, HttpMethod.Get, "/user/companies", requiresCompany: false);
    }

    public virtual Task<FicResponse<FicDataResponse<FicCompanyInfo>>> GetCompanyInfoAsync(FicConnection connection)
    {
        return SendAsync<FicDataResponse<FicCompanyInfo>>(connection, HttpMethod.Get, CompanyPath(connection, "/info"));
    }

    public virtual Task<FicResponse<FicDataResponse<List<FicVatType>>>> GetVatTypesAsync(FicConnection connection)
    {
        return SendAsync<FicDataResponse<List<FicVatType>>>(connection, HttpMethod.Get, CompanyPath(connection, "/info/vat_types"));
    }

    public virtual Task<FicResponse<FicDataResponse<List<FicPaymentMethod>>>> GetPaymentMethodsAsync(FicConnection connection)
    {
        return SendAsync<FicDataResponse<List<FicPaymentMethod>>>(connection, HttpMethod.Get, CompanyPath(connection, "/info/payment_methods"));
    }

    public virtual Task<FicResponse<FicDataResponse<List<FicPaymentAccount>>>> GetPaymentAccountsAsync(FicConnection connection)
    {
        return SendAsync<FicDataResponse<List<FicPaymentAccount>>>(connection, HttpMethod.Get, CompanyPath(connection, "/info/payment_accounts"));
    }

    public virtual Task<FicResponse<FicDataResponse<FicPreCreateInfo>>> GetPreCreateInfoAsync(FicConnection connection, string type)
    {
        // The type value goes to the query. A null or empty type is left out by BuildQuery.
        return SendAsync<FicDataResponse<FicPreCreateInfo>>(connection, HttpMethod.Get, CompanyPath(connection, "/info/precreate"),
            new List<KeyValuePair<string, string>> { new("type", type) });
    }

    public virtual Task<FicResponse<FicListResponse<FicEntity>>> FindClientsAsync(FicConnection connection, string field, string value)
    {
        // Builds a filter of the form field = 'value'. The value is cleaned by EscapeQueryValue,
        // but the field name is used as given.
        return SendAsync<FicListResponse<FicEntity>>(connection, HttpMethod.Get, CompanyPath(connection, "/entities/clients"), new List<KeyValuePair<string, string>>
        {
            new("fieldset", "detailed"), new("per_page", FattureInCloudDefaults.ListPageSize.ToString(CultureInfo.InvariantCulture)), new("q", field + " = '" + EscapeQueryValue(value) + "'")
        });
    }

    public virtual Task<FicResponse<FicDataResponse<FicEntity>>> CreateClientAsync(FicConnection connection, FicEntity client)
    {
        return SendAsync<FicDataResponse<FicEntity>>(connection, HttpMethod.Post, CompanyPath(connection, "/entities/clients"), null, new FicEntityRequest { Data = client });
    }

    public virtual Task<FicResponse<FicListResponse<FicProduct>>> FindProductsAsync(FicConnection connection, string code)
    {
        // Asks for a single product by code, so only the first match is returned.
        return SendAsync<FicListResponse<FicProduct>>(connection, HttpMethod.Get, CompanyPath(connection, "/products"), new List<KeyValuePair<string, string>>
        {
            new("fieldset", "detailed"), new("per_page", 1.ToString(CultureInfo.InvariantCulture)), new("q", "code = '" + EscapeQueryValue(code) + "'")
        });
    }

    public virtual Task<FicResponse<FicDataResponse<FicProduct>>> CreateProductAsync(FicConnection connection, FicProduct product)
    {
        return SendAsync<FicDataResponse<FicProduct>>(connection, HttpMethod.Post, CompanyPath(connection, "/products"), null, new FicProductRequest { Data = product });
    }

    public virtual Task<FicResponse<FicDataResponse<FicTotals>>> GetTotalsAsync(FicConnection connection, FicIssuedDocument document)
    {
        return SendAsync<FicDataResponse<FicTotals>>(connection, HttpMethod.Post, CompanyPath(connection, "/issued_documents/totals"), null, new FicTotalsRequest { Data = document });
    }

    public virtual Task<FicResponse<FicDataResponse<FicIssuedDocument>>> CreateDocumentAsync(FicConnection connection, FicIssuedDocument document)
    {
        // Always creates the document with FixPayments enabled in the request options.
        return SendAsync<FicDataResponse<FicIssuedDocument>>(connection, HttpMethod.Post, CompanyPath(connection, "/issued_documents"), null, new FicCreateDocumentRequest { Data = document, Options = new FicDocumentOptions { FixPayments = true } });
    }

    public virtual Task<FicResponse<FicDataResponse<FicIssuedDocument>>> GetDocumentAsync(FicConnection connection, int documentId)
    {
        return SendAsync<FicDataResponse<FicIssuedDocument>>(connection, HttpMethod.Get, CompanyPath(connection, "/issued_documents/" + documentId.ToString(CultureInfo.InvariantCulture)), new List<KeyValuePair<string, string>> { new("fieldset", "detailed") });
    }

    public virtual Task<FicResponse<FicListResponse<FicIssuedDocument>>> ListDocumentsAsync(FicConnection connection, string type, string filter, string sort, int page)
    {
        // Page is clamped to at least 1. Null or empty sort and filter values are left out of the
        // query.
        return SendAsync<FicListResponse<FicIssuedDocument>>(connection, HttpMethod.Get, CompanyPath(connection, "/issued_documents"), new List<KeyValuePair<string, string>>
        {
            new("type", type), new("fieldset", "detailed"), new("per_page", FattureInCloudDefaults.ListPageSize.ToString(CultureInfo.InvariantCulture)), new("page", Math.Max(1, page).ToString(CultureInfo.InvariantCulture)), new("sort", sort), new("q", filter)
        });
    }

    public virtual Task<FicResponse<FicDataResponse<FicXmlVerifyResult>>> VerifyEInvoiceXmlAsync(FicConnection connection, int documentId)
    {
        return SendAsync<FicDataResponse<FicXmlVerifyResult>>(connection, HttpMethod.Get, CompanyPath(connection, "/issued_documents/" + documentId.ToString(CultureInfo.InvariantCulture) + "/einvoice/xml/verify"));
    }

    public virtual Task<FicResponse<FicDataResponse<FicSendEInvoiceResult>>> SendEInvoiceAsync(FicConnection connection, int documentId, bool dryRun)
    {
        // dryRun is sent in the options of the request, so the same call serves both a trial and a
        // real send.
        return SendAsync<FicDataResponse<FicSendEInvoiceResult>>(connection, HttpMethod.Post, CompanyPath(connection, "/issued_documents/" + documentId.ToString(CultureInfo.InvariantCulture) + "/einvoice/send_to_sdi"),
            null, new FicSendEInvoiceRequest { Options = new FicSendEInvoiceOptions { DryRun = dryRun } });
    }

    public virtual Task<FicResponse<FicDataResponse<FicEInvoiceRejection>>> GetEInvoiceRejectionReasonAsync(FicConnection connection, int documentId)
    {
        return SendAsync<FicDataResponse<FicEInvoiceRejection>>(connection, HttpMethod.Get, CompanyPath(connection, "/issued_documents/" + documentId.ToString(CultureInfo.InvariantCulture) + "/einvoice/rejection_reason"));
    }

    /// <summary>
    /// Per-gate throttle and hold times in UTC, read and written only under SyncRoot. MinValue
    /// means no pending slot and no hold.
    /// </summary>
    private class IngressState
    {
        public readonly object SyncRoot = new();
        public DateTime NextSlot = DateTime.MinValue;
        public DateTime HoldUntil = DateTime.MinValue;
    }
}
