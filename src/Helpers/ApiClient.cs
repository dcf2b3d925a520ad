/*
 * Wraps one HttpClient so that every call goes through SendCoreAsync. That method builds a fresh
 * request for each attempt and retries transient statuses and transport errors with backoff. It
 * heals a 401 once through UnauthorizedHandler and turns any other non-2xx status into
 * ApiException. The public helpers differ only in how they read the successful response: JSON
 * deserialisation, raw text, nothing at all, or streaming to a file. A 304 counts as success and
 * reaches the helpers, which map it to default, empty text or NotModified. The bearer token lives
 * on the client's default headers, so SetBearerToken affects every later request.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SchoolBell.Windows.Models;
using Serilog;

namespace SchoolBell.Windows.Helpers;

/// <summary>
/// Central HTTP client for the School Bell API. Handles the device bearer token, JSON envelopes, and
/// bounded retries for transient transport failures, timeouts, 429s and 5xx responses.
/// </summary>
public class ApiClient
{
    /// <summary>
    /// The constructor rewrites this client's BaseAddress and Timeout, which HttpClient only
    /// permits before it sends its first request.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ILogger _logger;
    /// <summary>
    /// Mirrors the Authorization header so HasBearer can answer without reading the headers.
    /// </summary>
    private string? _bearer;

    public ApiClient(HttpClient http, ILogger logger)
    {
        _http = http;
        _logger = logger;

        // Constants.ApiBaseUrl is "…/api/v1" with no trailing slash, so BaseAddress must end with one
        // for relative paths ("schools/{code}/devices/{key}") to resolve under it. Calling paths carry
        // no leading slash; a leading one would resolve to an absolute root path.
        var baseAddress = _http.BaseAddress ?? new Uri(Constants.ApiBaseUrl, UriKind.Absolute);
        if (!baseAddress.AbsoluteUri.EndsWith("/", StringComparison.Ordinal))
        {
            baseAddress = new Uri(baseAddress.AbsoluteUri + "/");
        }

        _http.BaseAddress = baseAddress;
        // The timeout applies to each attempt, and a timeout is retried like a network error. A
        // single call can therefore wait through up to MaxRetries + 1 timeouts plus the backoff
        // delays.
        _http.Timeout = TimeSpan.FromSeconds(Constants.HttpTimeoutSeconds);
    }

    public bool HasBearer => !string.IsNullOrEmpty(_bearer);

    /// <summary>
    /// Acquires a fresh bearer token after a 401; the request is retried once if it returns <c>true</c>.
    /// </summary>
    public Func<CancellationToken, Task<bool>>? UnauthorizedHandler { get; set; }

    /// <summary>
    /// Raised when a 401 could not be healed by <see cref="UnauthorizedHandler"/>.
    /// </summary>
    public event EventHandler? UnauthorizedExpired;

    public void SetBearerToken(string? token)
    {
        // Null or empty clears the header, so later requests go out unauthenticated until a token
        // is set again.
        _bearer = token;
        _http.DefaultRequestHeaders.Authorization = string.IsNullOrEmpty(token)
            ? null
            : new AuthenticationHeaderValue("Bearer", token);
    }

    public Task<T?> GetJsonAsync<T>(
        string path,
        IReadOnlyDictionary<string, string>? headers = null,
        CancellationToken cancellationToken = default)
        => SendAsync<T>(HttpMethod.Get, path, body: null, headers, cancellationToken);

    /// <summary>Fetches raw response content (empty string on 304/204).</summary>
    public async Task<string> GetRawAsync(string path, CancellationToken cancellationToken = default)
    {
        // SendCoreAsync has already thrown for every non-2xx status except 304, so only successes
        // and 304 get this far.
        using var response = await SendCoreAsync(HttpMethod.Get, path, body: null, headers: null, cancellationToken);
        if (response.StatusCode is HttpStatusCode.NotModified or HttpStatusCode.NoContent)
        {
            return string.Empty;
        }

        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    /// <summary>
    /// POST a JSON body and deserialize the JSON response. Passing <paramref name="allowAuthRetry"/>
    /// false skips the silent token refresh on 401.
    /// </summary>
    public Task<TResponse?> PostJsonAsync<TResponse>(
        string path,
        object? body,
        CancellationToken cancellationToken = default,
        bool allowAuthRetry = true)
        => SendAsync<TResponse>(HttpMethod.Post, path, body, headers: null, cancellationToken, allowAuthRetry);

    public Task PostAsync(string path, object? body, CancellationToken cancellationToken = default)
        => SendNoContentAsync(HttpMethod.Post, path, body, cancellationToken);

    /// <summary>Streams a file to <paramref name="destFilePath"/>; 304 → <see cref="ToneDownloadStatus.NotModified"/>.</summary>
    public async Task<ToneDownloadResult> DownloadAsync(
        string path,
        string destFilePath,
        string? ifNoneMatch,
        CancellationToken cancellationToken = default)
    {
        var headers = ifNoneMatch is null
            ? null
            : new Dictionary<string, string> { ["If-None-Match"] = ifNoneMatch };

        using var response = await SendCoreAsync(HttpMethod.Get, path, body: null, headers, cancellationToken);
        // Falls back to the caller's tag when the server sends no ETag, so the stored tag survives
        // a response that omits it.
        var etag = response.Headers.ETag?.Tag ?? ifNoneMatch;

        // SendCoreAsync returns 304 instead of throwing, which is what makes this branch
        // reachable; the existing file is left untouched.
        if (response.StatusCode == HttpStatusCode.NotModified)
        {
            return new ToneDownloadResult(ToneDownloadStatus.NotModified, etag);
        }

        var dir = Path.GetDirectoryName(destFilePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // FileMode.Create truncates any existing file at this path before the new body is written
        // into it.
        await using var fs = new FileStream(
            destFilePath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The body is pulled from the connection here, chunk by chunk, because SendCoreAsync only
        // waited for the headers.
        await response.Content.CopyToAsync(fs, cancellationToken);

        return new ToneDownloadResult(ToneDownloadStatus.Downloaded, etag);
    }

    private async Task<T?> SendAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        IReadOnlyDictionary<string, string>? headers,
        CancellationToken ct,
        bool allowAuthRetry = true)
    {
        using var response = await SendCoreAsync(method, path, body, headers, ct, allowAuthRetry);

        if (response.StatusCode is HttpStatusCode.NotModified or HttpStatusCode.NoContent)
        {
            return default;
        }

        // A blank body yields default instead of being passed to the deserializer, which would
        // throw on empty input.
        var json = await response.Content.ReadAsStringAsync(ct);
        if (string.IsNullOrWhiteSpace(json))
        {
            return default;
        }

        // A body that is not valid JSON for T throws JsonException here, not ApiException.
        return JsonSerializer.Deserialize<T>(json, JsonHelper.ApiOptions);
    }

    private async Task SendNoContentAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // Only the status matters: non-2xx statuses already throw inside SendCoreAsync, and the
        // using block just releases the connection.
        using var response = await SendCoreAsync(method, path, body, headers: null, ct);
    }

    /// <summary>
    /// Sends with retries, a one-shot silent token refresh on 401 (callers keep the 401 → AUTH_INVALID
    /// mapping when the retry also fails), and non-2xx mapped to <see cref="ApiException"/>.
    /// </summary>
    private async Task<HttpResponseMessage> SendCoreAsync(
        HttpMethod method,
        string path,
        object? body,
        IReadOnlyDictionary<string, string>? headers,
        CancellationToken ct,
        bool allowAuthRetry = true)
    {
        // Counts the retries used so far. With MaxRetries at 3, a call sends at most four times.
        // After a silent refresh the recursive call starts its own count from zero.
        var attempt = 0;
        while (true)
        {
            HttpResponseMessage? response = null;
            try
            {
                // A new message is built for every attempt because an HttpRequestMessage cannot be
                // sent twice, so the body is also serialised again each time.
                using var request = BuildRequest(method, path, body, headers);
                // ResponseHeadersRead returns before the body is buffered. Whoever receives the
                // response owns it and must dispose it to free the connection.
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

                // Once the retries are used up, a transient status falls through to the error
                // branch below. For example, a fourth 503 becomes an ApiException with code
                // INTERNAL.
                if (IsTransient(response.StatusCode) && attempt < Constants.MaxRetries)
                {
                    var delay = GetBackoff(attempt, response);
                    var statusCode = response.StatusCode;
                    // Disposed before the delay so the connection is not held open while waiting.
                    response.Dispose();
                    _logger.Warning(
                        "Transient {Status} from {Path}; retry {Attempt}/{Max} in {Ms}ms",
                        (int)statusCode, path, attempt + 1, Constants.MaxRetries, (int)delay.TotalMilliseconds);
                    await Task.Delay(delay, ct);
                    attempt++;
                    continue;
                }

                // 304 is not a success code, but it is returned to the caller because the
                // conditional GETs in this class expect it.
                if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotModified)
                {
                    // 401: healed once by a silent refresh and a retry; an unhealable 401 raises
                    // UnauthorizedExpired. Without a handler the 401 maps straight to ApiException.
                    if (response.StatusCode == HttpStatusCode.Unauthorized && allowAuthRetry)
                    {
                        var refresh = UnauthorizedHandler;
                        if (refresh is not null)
                        {
                            var refreshed = false;
                            try
                            {
                                refreshed = await refresh(ct);
                            }
                            catch (Exception ex)
                            {
                                // A broken handler is not an API failure; treat it as a failed refresh
                                // and keep the original caller-facing 401 mapping.
                                _logger.Warning(ex, "Silent token refresh callback threw for {Path}", path);
                            }

                            response.Dispose();
                            if (refreshed)
                            {
                                _logger.Information("Retrying {Path} after silent token refresh", path);
                                // Passing allowAuthRetry false means a second 401 goes straight to
                                // ApiException, so there is at most one refresh per call.
                                return await SendCoreAsync(method, path, body, headers, ct, allowAuthRetry: false);
                            }

                            _logger.Warning("Silent token refresh failed for {Path}; session expired", path);
                            RaiseUnauthorizedExpired();
                            // No error body is read on this path, so Code becomes AUTH_INVALID and
                            // the message is the generic status text.
                            throw new ApiException(HttpStatusCode.Unauthorized, null);
                        }
                    }

                    using (response)
                    {
                        // The error body is read into the exception before the using block
                        // disposes the response.
                        throw await BuildApiExceptionAsync(response, ct);
                    }
                }

                return response;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation by the caller reaches this catch. A timeout also throws a
                // subtype of OperationCanceledException, but it fails the filter and is retried
                // below.
                response?.Dispose();
                throw;
            }
            catch (HttpRequestException ex) when (attempt < Constants.MaxRetries)
            {
                // After the last retry the filter no longer matches, and the HttpRequestException
                // propagates to the caller as it is.
                response?.Dispose();
                var delay = GetBackoff(attempt, null);
                _logger.Warning(ex, "Network error calling {Path}; retry {Attempt}/{Max} in {Ms}ms",
                    path, attempt + 1, Constants.MaxRetries, (int)delay.TotalMilliseconds);
                // If cancellation happens during this wait, the resulting exception leaves the
                // catch block and goes to the caller.
                await Task.Delay(delay, ct);
            }
            catch (TaskCanceledException ex) when (attempt < Constants.MaxRetries)
            {
                // HttpClient timeout surfaces as TaskCanceledException.
                response?.Dispose();
                var delay = GetBackoff(attempt, null);
                _logger.Warning(ex, "Timeout calling {Path}; retry {Attempt}/{Max} in {Ms}ms",
                    path, attempt + 1, Constants.MaxRetries, (int)delay.TotalMilliseconds);
                await Task.Delay(delay, ct);
            }

            // Only the network-error and timeout paths reach this line. Success returns, and the
            // transient-status path increments the count itself before its continue.
            attempt++;
        }
    }

    private HttpRequestMessage BuildRequest(
        HttpMethod method,
        string path,
        object? body,
        IReadOnlyDictionary<string, string>? headers)
    {
        // The path is relative and resolves against BaseAddress, which the constructor ensured
        // ends with a slash.
        var request = new HttpRequestMessage(method, path);

        if (headers is not null)
        {
            foreach (var kv in headers)
            {
                request.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
            }
        }

        if (body is not null)
        {
            // Uses the snake_case API options, so properties whose value is null are left out of
            // the body.
            var json = JsonSerializer.Serialize(body, JsonHelper.ApiOptions);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        return request;
    }

    private static async Task<ApiException> BuildApiExceptionAsync(
        HttpResponseMessage response,
        CancellationToken ct)
    {
        // Any failure while reading or parsing the body, including cancellation, leaves error
        // null. The exception then falls back to a code and message derived from the status.
        ApiError? error = null;
        try
        {
            var json = await response.Content.ReadAsStringAsync(ct);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var envelope = JsonSerializer.Deserialize<ErrorEnvelope>(json, JsonHelper.ApiOptions);
                error = envelope?.Error;
            }
        }
        catch
        {
            // Body wasn't a standard envelope; fall through with no ApiError.
        }

        return new ApiException(response.StatusCode, error);
    }

    private void RaiseUnauthorizedExpired()
    {
        // Subscriber exceptions are logged and swallowed so they cannot replace the ApiException
        // thrown right after this call.
        try
        {
            UnauthorizedExpired?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "UnauthorizedExpired handler threw");
        }
    }

    /// <summary>
    /// 408, 429, 500, 502, 503 and 504 are retried. Every other status, such as 501 or any other
    /// 4xx, fails on the first response.
    /// </summary>
    private static bool IsTransient(HttpStatusCode status) =>
        status is HttpStatusCode.RequestTimeout
            or HttpStatusCode.TooManyRequests
            or HttpStatusCode.InternalServerError
            or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable
            or HttpStatusCode.GatewayTimeout;

    private static TimeSpan GetBackoff(int attempt, HttpResponseMessage? response)
    {
        // Only the relative form of Retry-After is used. A header in date form leaves Delta null,
        // so the delay falls back to doubling from 400 ms.
        var retryAfter = response?.Headers.RetryAfter?.Delta;
        if (retryAfter is { } delta)
        {
            return delta;
        }

        // 400ms, 800ms, 1600ms
        return TimeSpan.FromMilliseconds(400 * Math.Pow(2, attempt));
    }
}
