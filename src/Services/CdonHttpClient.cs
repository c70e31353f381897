/*
 * Wraps calls to the CDON marketplace REST API for one account at a time. The typed endpoint
 * methods at the bottom build a path, an optional query and an optional body, and each delegates
 * to SendAsync. SendAsync builds the URL from the account's sandbox or production base and adds
 * Basic authorization. It also enforces a per-request timeout, deserializes successful JSON into
 * the requested type and turns failures into readable error text through ParseError. A 429 is
 * retried for any method; server errors, 408, timeouts and network failures are retried only for
 * GET, within an attempt limit and a maximum wait.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Services.Configuration;
using MelveVo.Plugin.Marketplace.Cdon.Api;
using MelveVo.Plugin.Marketplace.Cdon.Domain;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Cdon.Logger;

namespace MelveVo.Plugin.Marketplace.Cdon.Services;

public class CdonHttpClient
{
    /// <summary>
    /// Shared by request serialization and response deserialization: nulls are left out of outgoing
    /// bodies, dates stay as strings instead of being converted, and floating-point numbers are
    /// read as decimal so amounts keep exact precision.
    /// </summary>
    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
        Culture = CultureInfo.InvariantCulture,
        DateParseHandling = DateParseHandling.None,
        FloatParseHandling = FloatParseHandling.Decimal
    };

    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly HttpClient _httpClient;
    protected readonly ISettingService _settingService;
    /// <summary>
    /// Nullable so the debug setting is loaded lazily on first use and then cached for this
    /// instance's lifetime; later changes to the setting are not seen by an existing instance.
    /// </summary>
    private bool? _debugEnabled;

    public CdonHttpClient(ZENDATRALogger zendatraLogger, HttpClient httpClient, ISettingService settingService)
    {
        // The client's own timeout is disabled because SendAsync gives each call its own deadline
        // through a linked cancellation token. The default headers set here change the injected
        // HttpClient, so they go with every request sent through it.
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(CdonDefaults.UserAgent);
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _zendatraLogger = zendatraLogger;
        _httpClient = httpClient;
        _settingService = settingService;
    }

    protected async Task<bool> IsDebugEnabledAsync()
    {
        _debugEnabled ??= (await _settingService.LoadSettingAsync<CdonMarketplaceSettings>()).showDebugInfo;
        return _debugEnabled.Value;
    }

    /// <summary>
    /// Pairs with null or empty values are dropped, so optional parameters can be passed without
    /// checks. Values are escaped and spaces become '+', but keys are not escaped. Example: state
    /// "in progress", page "2" and x "" give "?state=in+progress&amp;page=2". Null or all-empty
    /// input yields an empty string, so the URL gets no '?'.
    /// </summary>
    protected static string BuildQuery(IEnumerable<KeyValuePair<string, string>> query)
    {
        var pairs = query?.Where(parameter => !string.IsNullOrEmpty(parameter.Value))
            .Select(parameter => $"{parameter.Key}={Uri.EscapeDataString(parameter.Value).Replace("%20", "+")}")
            .ToList();

        return pairs is null || !pairs.Any() ? string.Empty : $"?{string.Join('&', pairs)}";
    }

    /// <summary>
    /// The policy header picks the reset header: "quota" in any case selects the quota reset, and
    /// anything else, including no header, selects the burst reset. The reset value is a Unix time
    /// in seconds, and the wait runs until then, with a floor of one second when that time has
    /// already passed. Without a parsable reset the wait is 2^(attempt-1) seconds, so 1, 2 and 4
    /// seconds for attempts 1, 2 and 3.
    /// </summary>
    protected static (TimeSpan Delay, string Policy) GetRateLimitDelay(HttpResponseMessage response, int attempt)
    {
        var policy = response?.Headers.TryGetValues(CdonDefaults.RateLimitPolicyHeader, out var policyValues) == true
            ? policyValues.FirstOrDefault()?.Trim()
            : null;
        var resetHeader = string.Equals(policy, "quota", StringComparison.InvariantCultureIgnoreCase)
            ? CdonDefaults.RateLimitQuotaResetHeader
            : CdonDefaults.RateLimitBurstResetHeader;

        if (response?.Headers.TryGetValues(resetHeader, out var resetValues) == true &&
            long.TryParse(resetValues.FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var resetAt))
        {
            var resetDelay = DateTimeOffset.FromUnixTimeSeconds(resetAt) - DateTimeOffset.UtcNow;
            return (resetDelay < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : resetDelay, policy);
        }

        return (TimeSpan.FromSeconds(Math.Pow(2, attempt - 1)), policy);
    }

    /// <summary>
    /// Returns true for every path outside the orders prefix and the articles bulk prefix, compared
    /// case-insensitively. It only decides whether a 403 gets the missing-permission hint.
    /// </summary>
    protected static bool IsPermissionPath(string path)
    {
        return !path.StartsWith(CdonDefaults.OrdersPath, StringComparison.InvariantCultureIgnoreCase)
            && !path.StartsWith(CdonDefaults.ArticlesPath + "/bulk", StringComparison.InvariantCultureIgnoreCase);
    }

    public static string GetBaseUrl(CdonAccount account)
    {
        return account.UseSandbox ? CdonDefaults.SandboxBaseUrl : CdonDefaults.ProductionBaseUrl;
    }

    public static string GetAuthorizationHeader(CdonAccount account)
    {
        // The Merchant ID is trimmed but the token is not; the "id:token" pair is UTF-8 encoded
        // and Base64 wrapped as in the standard HTTP Basic scheme.
        var credentials = $"{account.MerchantId?.Trim()}:{account.ApiToken}";
        return $"Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials))}";
    }

    /// <summary>
    /// A status of zero or less is reported as "Network error". With an empty body the text is the
    /// status plus the reason phrase. A JSON object body with errorMessage, errorMsg or detail,
    /// taken in that order, yields that message followed by compacted errors and validationErrors.
    /// Any other body, including one that fails to parse, falls through to the raw-text form below.
    /// </summary>
    public static string ParseError(int statusCode, string body, string reasonPhrase = null)
    {
        var status = statusCode > 0 ? $"HTTP {statusCode}" : "Network error";
        if (string.IsNullOrWhiteSpace(body))
        {
            return string.IsNullOrWhiteSpace(reasonPhrase) ? status : $"{status}: {reasonPhrase}";
        }

        try
        {
            if (JToken.Parse(body) is JObject json)
            {
                var message = json.Value<string>("errorMessage")
                    ?? json.Value<string>("errorMsg")
                    ?? json.Value<string>("detail");
                if (!string.IsNullOrWhiteSpace(message))
                {
                    // Returns null for a missing token, a JSON null, or an empty array or object,
                    // so the join below filters them out. Strings are used as they are, other
                    // tokens become single-line JSON, and the result is cut to 500 characters.
                    static string Compact(JToken token)
                    {
                        if (token == null || token.Type == JTokenType.Null || token is JContainer { HasValues: false })
                            return null;

                        var text = token.Type == JTokenType.String ? token.ToString() : token.ToString(Formatting.None);
                        return text.Length > 500 ? text[..500] : text;
                    }

                    var description = Compact(json["errors"]);
                    var validationErrors = Compact(json["validationErrors"]);

                    return string.Join(" — ", new[] { $"{status}: {message.Trim()}", description, validationErrors }
                        .Where(part => !string.IsNullOrEmpty(part)));
                }
            }
        }
        catch
        {
        }

        // Fallback for non-JSON bodies, JSON without a message field, or a parse exception
        // swallowed above: the body is cut to 500 characters and CRLF pairs become separators, so
        // the error stays on one line.
        return $"{status}: {reasonPhrase} — {(body.Length > 500 ? body[..500] : body)}".Replace("\r\n", " — ");
    }

    /// <summary>
    /// HTTP errors, timeouts, HttpRequestException and response parse failures come back as a
    /// CdonResponse instead of being thrown. Cancelling the caller's token does throw
    /// OperationCanceledException, both during a request and during a retry wait.
    /// </summary>
    public virtual async Task<CdonResponse<TResult>> SendAsync<TResult>(CdonAccount account, HttpMethod method, string path,
        IEnumerable<KeyValuePair<string, string>> query = null, object body = null, TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        var url = GetBaseUrl(account) + path + BuildQuery(query);
        var json = body is null ? null : JsonConvert.SerializeObject(body, SerializerSettings);
        // Missing credentials stop the call before any network activity; the result still carries
        // the method, URL and serialized body so the caller can report them.
        if (string.IsNullOrWhiteSpace(account.MerchantId) || string.IsNullOrWhiteSpace(account.ApiToken))
        {
            return new CdonResponse<TResult> { Method = method.Method, Url = url, RequestBody = json, Error = "CDON account has no Merchant ID or API token." };
        }

        // Only GET is treated as safe to repeat; POST and PUT are retried only on 429.
        var isIdempotent = method == HttpMethod.Get;
        var authorization = GetAuthorizationHeader(account);
        // The loop has no condition and ends only through the return below or a thrown exception.
        for (var attempt = 1; ; attempt++)
        {
            // A new result on each attempt keeps a failed attempt's status, body or error out of
            // the one that is finally returned.
            var result = new CdonResponse<TResult> { Method = method.Method, Url = url, RequestBody = json };
            HttpResponseMessage response = null;
            var canRetry = false;
            var delay = TimeSpan.Zero;
            string policy = null;

            using (var request = new HttpRequestMessage(method, url))
            {
                request.Headers.TryAddWithoutValidation("Authorization", authorization);
                if (json is not null)
                {
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                // The linked source is cancelled by the caller's token or when the timeout
                // elapses. It covers both sending and reading the body, so a slow body read also
                // counts as a timeout.
                using (var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // CdonDefaults supplies the default timeout unless the caller passes one; the
                    // categories and test-order calls pass 120 seconds, and the carrier and
                    // shipping calls pass 30.
                    var timeoutValue = timeout ?? TimeSpan.FromSeconds(CdonDefaults.RequestTimeoutSeconds);
                    requestTimeout.CancelAfter(timeoutValue);
                    var stopwatch = Stopwatch.StartNew();
                    try
                    {
                        response = await _httpClient.SendAsync(request, requestTimeout.Token);
                        var responseBody = await response.Content.ReadAsStringAsync(requestTimeout.Token);
                        stopwatch.Stop();
                        result.StatusCode = (int)response.StatusCode;
                        result.Body = responseBody;
                        result.IsSuccess = response.IsSuccessStatusCode;

                        if (result.IsSuccess)
                        {
                            // A successful response with an empty body leaves Data at its default
                            // and IsSuccess true.
                            if (!string.IsNullOrWhiteSpace(responseBody))
                            {
                                try
                                {
                                    result.Data = JsonConvert.DeserializeObject<TResult>(responseBody, SerializerSettings);
                                }
                                catch (Exception ex)
                                {
                                    // A parse failure turns a 2xx into a failure, and that failure
                                    // is not retried, because canRetry stays false.
                                    result.IsSuccess = false;
                                    result.Error = "CDON response could not be parsed: " + ex.Message +
                                        " Body: " + (responseBody.Length > 500 ? responseBody[..500] : responseBody);
                                }
                            }
                        }
                        else if (result.StatusCode is >= 300 and < 400)
                        {
                            // Redirect bodies are neither deserialized nor retried; the status
                            // code and raw body remain on the result.
                            result.Error = $"CDON bulk call was redirected with HTTP {result.StatusCode}. The request was not parsed to avoid an invalid HTML response error.";
                        }
                        else
                        {
                            result.Error = ParseError(result.StatusCode, responseBody, response.ReasonPhrase);
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                result.Error += " — Verify the Merchant ID and API token in the marketplace settings.";
                            }
                            else if (response.StatusCode == HttpStatusCode.Forbidden && IsPermissionPath(path))
                            {
                                result.Error += " — The API token is valid but does not include this permission. Enable it in CDON Merchant Center API settings.";
                            }

                            // A 429 is retried whatever the method, with the wait taken from the
                            // rate-limit headers instead of the linear backoff.
                            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                            {
                                (delay, policy) = GetRateLimitDelay(response, attempt);
                                canRetry = true;
                            }
                            else if (isIdempotent && ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout))
                            {
                                // Linear backoff of 1, 2, 3 seconds and so on by attempt, for a
                                // GET answered with 5xx or 408.
                                delay = TimeSpan.FromSeconds(attempt);
                                canRetry = true;
                            }
                        }
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        // The when filter separates a timeout from caller cancellation: only when
                        // the caller's token is not cancelled is the exception treated as this
                        // request's timeout. Otherwise it propagates out of SendAsync.
                        stopwatch.Stop();
                        result.Error = $"CDON request timed out after {timeoutValue.TotalSeconds:0} seconds.";
                        canRetry = isIdempotent;
                        delay = TimeSpan.FromSeconds(attempt);
                    }
                    catch (HttpRequestException ex)
                    {
                        stopwatch.Stop();
                        result.Error = "CDON request failed: " + ex.Message;
                        canRetry = isIdempotent;
                        delay = TimeSpan.FromSeconds(attempt);
                    }
                    finally
                    {
                        // Disposal is safe here because the body has already been copied into a
                        // string.
                        response?.Dispose();
                    }

                    result.DurationMs = (int)stopwatch.ElapsedMilliseconds;
                    // With debug enabled, every attempt is logged, including those later retried,
                    // with request and response bodies cut to 20000 characters.
                    if (await IsDebugEnabledAsync())
                    {
                        await _zendatraLogger.LogMessageAsync("CDON API Attempt " + attempt + ": " + method.Method + " " + url +
                            " => HTTP " + result.StatusCode + " (" + result.DurationMs + " ms)" + Environment.NewLine +
                            "Request: " + CdonLogService.Truncate(json, 20000) + Environment.NewLine +
                            "Response: " + CdonLogService.Truncate(result.Body, 20000) +
                            (string.IsNullOrEmpty(result.Error) ? string.Empty : Environment.NewLine + "Error: " + result.Error));
                    }

                    var rateLimited = result.StatusCode == (int)HttpStatusCode.TooManyRequests;
                    // The result is returned when the error is not retryable, the attempt limit is
                    // reached, or the planned wait exceeds the maximum. A distant rate-limit reset
                    // therefore ends the call with an error instead of blocking.
                    if (!canRetry || attempt >= CdonDefaults.MaxAttemptsPerRequest || delay > CdonDefaults.MaxRetryDelay)
                    {
                        if (rateLimited)
                        {
                            // ErrorCode and policy are set only on a 429 that is actually
                            // returned, so callers can detect rate limiting; "unknown" marks a
                            // missing policy header.
                            result.ErrorCode = CdonDefaults.RateLimitErrorCode;
                            result.RateLimitPolicy = string.IsNullOrEmpty(policy) ? "unknown" : policy;
                        }
                        return result;
                    }

                    if (delay > TimeSpan.Zero)
                    {
                        // The wait uses the caller's token, not the timeout token, so it does not
                        // count toward the next attempt's timeout.
                        await Task.Delay(delay, cancellationToken);
                    }
                }
            }
        }
    }

    public virtual async Task<CdonResponse<BulkResponse>> CreateArticlesAsync(CdonAccount account, CreateArticleRequest request)
    {
        // A POST, so only a 429 is retried; the per-item outcome is in the BulkResponse, not in
        // IsSuccess alone.
        return await SendAsync<BulkResponse>(account, HttpMethod.Post, CdonDefaults.ArticlesBulkPath, body: request);
    }

    public virtual async Task<CdonResponse<BulkResponse>> UpdateArticlesAsync(CdonAccount account, UpdateArticleRequest request)
    {
        return await SendAsync<BulkResponse>(account, HttpMethod.Put, CdonDefaults.ArticlesBulkPath, body: request);
    }

    public virtual async Task<CdonResponse<List<V1Article>>> GetArticlesAsync(CdonAccount account, int page, int limit, bool? forSale = null)
    {
        var query = new Dictionary<string, string>
        {
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["page"] = page.ToString(CultureInfo.InvariantCulture)
        };
        // forSale is sent only when true; false and null both leave it out.
        if (forSale == true)
        {
            query["forSale"] = "true";
        }

        return await SendAsync<List<V1Article>>(account, HttpMethod.Get, CdonDefaults.ArticlesPath, query);
    }

    public virtual async Task<CdonResponse<V1ArticleWrapper>> GetArticleBySkuAsync(CdonAccount account, string sku)
    {
        // A null SKU becomes an empty path segment after escaping, so the request goes to the bare
        // SKU path.
        return await SendAsync<V1ArticleWrapper>(account, HttpMethod.Get, CdonDefaults.ArticleBySkuPath + Uri.EscapeDataString(sku ?? string.Empty));
    }

    public virtual async Task<CdonResponse<V1Article>> GetArticleAsync(CdonAccount account, string articleId)
    {
        return await SendAsync<V1Article>(account, HttpMethod.Get, CdonDefaults.ArticlesPath + "/id/" + Uri.EscapeDataString(articleId ?? string.Empty));
    }

    public virtual async Task<CdonResponse<SkuStatusResponse>> GetSkuStatusesAsync(CdonAccount account, IList<string> skus)
    {
        // Only the first StatusBatchSize SKUs are sent and the rest are ignored, so callers must
        // split larger lists themselves.
        var request = new SkuStatusRequest { Skus = skus.Take(CdonDefaults.StatusBatchSize).ToList() };
        return await SendAsync<SkuStatusResponse>(account, HttpMethod.Post, CdonDefaults.StatusesBySkuPath, body: request);
    }

    public virtual async Task<CdonResponse<List<CdonCategory>>> GetCategoriesAsync(CdonAccount account, string market, string language)
    {
        // CategoriesPath is a format string with market at index 0 and language at index 1.
        var path = string.Format(CultureInfo.InvariantCulture, CdonDefaults.CategoriesPath,
            Uri.EscapeDataString(market), Uri.EscapeDataString(language));
        return await SendAsync<List<CdonCategory>>(account, HttpMethod.Get, path, timeout: TimeSpan.FromSeconds(120));
    }

    public virtual async Task<CdonResponse<List<CdonApiOrder>>> GetOrdersAsync(CdonAccount account, string state, int page, int limit)
    {
        // A null or empty state is dropped by BuildQuery, so no state filter is sent.
        var query = new Dictionary<string, string>
        {
            ["state"] = state,
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["page"] = page.ToString(CultureInfo.InvariantCulture)
        };

        return await SendAsync<List<CdonApiOrder>>(account, HttpMethod.Get, CdonDefaults.OrdersPath, query);
    }

    public virtual async Task<CdonResponse<CdonApiOrder>> GetOrderAsync(CdonAccount account, string orderId)
    {
        return await SendAsync<CdonApiOrder>(account, HttpMethod.Get, CdonDefaults.OrderPath + Uri.EscapeDataString(orderId ?? string.Empty));
    }

    public virtual async Task<CdonResponse<DescriptionResponse>> AcceptOrderAsync(CdonAccount account, string orderId)
    {
        return await SendAsync<DescriptionResponse>(account, HttpMethod.Put, CdonDefaults.OrderPath + Uri.EscapeDataString(orderId ?? string.Empty) + "/accept");
    }

    public virtual async Task<CdonResponse<DescriptionResponse>> FulfillOrderAsync(CdonAccount account, string orderId, FulfillRequest request)
    {
        // A null request becomes an empty FulfillRequest, so a JSON body is always sent.
        return await SendAsync<DescriptionResponse>(account, HttpMethod.Put, CdonDefaults.OrderPath + Uri.EscapeDataString(orderId ?? string.Empty) + "/fulfillment", body: request ?? new FulfillRequest());
    }

    public virtual async Task<CdonResponse<DescriptionResponse>> CancelOrderAsync(CdonAccount account, string orderId)
    {
        return await SendAsync<DescriptionResponse>(account, HttpMethod.Put, CdonDefaults.OrderPath + Uri.EscapeDataString(orderId ?? string.Empty) + "/cancellation");
    }

    public virtual async Task<CdonResponse<TestOrderResponse>> CreateTestOrderAsync(CdonAccount account, string articleId, int quantity)
    {
        var request = new TestOrderRequest
        {
            ArticleId = articleId,
            Quantity = Math.Clamp(quantity, 1, CdonDefaults.TestOrderMaxQuantity)
        };
        // This POST uses the orders prefix, so IsPermissionPath returns false and a 403 here gets
        // no permission hint.
        return await SendAsync<TestOrderResponse>(account, HttpMethod.Post, CdonDefaults.OrdersPath, body: request, timeout: TimeSpan.FromSeconds(120));
    }

    public virtual async Task<CdonResponse<List<CarrierService>>> GetCarrierServicesAsync(CdonAccount account)
    {
        return await SendAsync<List<CarrierService>>(account, HttpMethod.Get, CdonDefaults.CarrierCodesPath, timeout: TimeSpan.FromSeconds(30));
    }

    public virtual async Task<CdonResponse<List<ShippingConfiguration>>> GetShippingConfigurationsAsync(CdonAccount account)
    {
        return await SendAsync<List<ShippingConfiguration>>(account, HttpMethod.Get, CdonDefaults.ShippingConfigurationsPath, timeout: TimeSpan.FromSeconds(30));
    }
}
