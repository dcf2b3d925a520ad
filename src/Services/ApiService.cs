/*
 * Authenticates this device against the sync API and wraps the sync endpoints for commands,
 * heartbeats, logs, schedules and tones. A login or refresh response goes through
 * SaveAndApplyAsync, which writes a StoredSession to the token store and then sets its access
 * token as the shared ApiClient's bearer and copies the device name and school code into the
 * public properties. RestoreSessionAsync rebuilds that state at start-up: it refreshes an expired
 * token, or falls back to offline mode when the server cannot be reached. The constructor wires
 * the client to call back here for silent refresh and subscribes to its UnauthorizedExpired event.
 * Paths that clear the session raise SessionEnded.
 */
using System.Globalization;
using System.Text.Json;
using Serilog;
using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.Models;

namespace SchoolBell.Windows.Services;

public class ApiService : IApiService
{
    /// <summary>
    /// The margin is subtracted once from the server's lifetime when a token is saved, and it is
    /// also passed to IsTokenValid on restore. With an AccessExpiresIn of 900, the stored
    /// ExpiresAtUtc lands 780 seconds after the save.
    /// </summary>
    private static readonly TimeSpan ExpiryMargin = TimeSpan.FromSeconds(120);

    private readonly ApiClient _client;
    private readonly ITokenStore _tokenStore;
    private readonly ILogger _logger;

    public string DeviceName { get; private set; } = string.Empty;
    public string SchoolCode { get; private set; } = string.Empty;

    public ApiService(ApiClient client, ITokenStore tokenStore, ILogger logger)
    {
        _client = client;
        _tokenStore = tokenStore;
        _logger = logger;

        // The client gets a callback that reloads the stored session and tries a refresh. It
        // yields true only when new tokens were saved and applied. The event subscription on the
        // next line resets offline mode and raises SessionEnded without touching the token store.
        _client.UnauthorizedHandler = TrySilentRefreshAsync;
        _client.UnauthorizedExpired += OnUnauthorizedExpired;
    }

    /// <summary>
    /// This tracks only whether the client currently holds a bearer token. A session restored in
    /// offline mode with an expired token therefore still counts as authenticated.
    /// </summary>
    public bool IsAuthenticated => _client.HasBearer;
    public bool IsInOfflineMode { get; private set; }

    public event EventHandler? SessionEnded;

    public async Task<CredentialLoginResponse> LoginWithCredentialsAsync(string schoolCode, string email, string password, CancellationToken cancellationToken = default)
    {
        // Blank arguments fail before any request is sent. They are wrapped in ApiException, the
        // same type thrown further down for an empty server response.
        if (string.IsNullOrWhiteSpace(schoolCode))
            throw new ApiException(new ArgumentException("School code is required.", nameof(schoolCode)));
        if (string.IsNullOrWhiteSpace(email))
            throw new ApiException(new ArgumentException("Email is required.", nameof(email)));
        if (string.IsNullOrWhiteSpace(password))
            throw new ApiException(new ArgumentException("Password is required.", nameof(password)));

        _logger.Information("[auth] Credential login for school={School}", schoolCode);
        // The school code and email are trimmed, the password is sent as typed, and the machine
        // name identifies the device.
        var request = new CredentialLoginRequest
        {
            SchoolCode = schoolCode.Trim(),
            Email = email.Trim(),
            Password = password,
            DeviceName = Environment.MachineName,
            DevicePlatform = "WINDOWS",
        };

        // No silent token refresh on a 401 here: a rejected login is a wrong credential, and
        // surfaces at once as such.
        var response = await _client.PostJsonAsync<CredentialLoginResponse>("sync/login", request, cancellationToken, allowAuthRetry: false)
            ?? throw new ApiException(new InvalidOperationException("Empty login response from server."));

        var device = response.Device;
        // Missing device fields fall back to empty strings. A missing school code falls back to
        // the schoolCode argument as passed in, untrimmed.
        await SaveAndApplyAsync(response.AccessToken, response.RefreshToken, response.AccessExpiresIn,
            device?.Id ?? string.Empty, device?.Name ?? string.Empty, device?.SchoolCode ?? schoolCode, cancellationToken);
        IsInOfflineMode = false;
        _logger.Information("[auth] Login succeeded for {DeviceName}", DeviceName);
        return response;
    }

    public async Task<bool> RestoreSessionAsync(CancellationToken cancellationToken = default)
    {
        var session = await _tokenStore.LoadAsync(cancellationToken);
        // A stored session without a device token counts as no session, so the caller has to log
        // in.
        if (session is null || string.IsNullOrEmpty(session.DeviceToken))
            return false;

        // Still valid → resume online.
        if (session.IsTokenValid(ExpiryMargin))
        {
            ApplySession(session);
            IsInOfflineMode = false;
            _logger.Information("[auth] Restored session for {DeviceName}", session.DeviceName);
            return true;
        }

        if (string.IsNullOrEmpty(session.RefreshToken))
        {
            _logger.Information("[auth] Session expired and no refresh token saved; login required");
            return false;
        }

        // Expired → refresh (so the user doesn't have to re-enter credentials).
        try
        {
            // The refresh keeps the device id, name and school code from the stored session and
            // replaces only the tokens and the expiry.
            await RefreshCoreAsync(session, interactive: false, cancellationToken);
            IsInOfflineMode = false;
            _logger.Information("[auth] Silently refreshed expired session for {DeviceName}", DeviceName);
            return true;
        }
        catch (ApiException ex) when (ex.IsUnauthorized)
        {
            // Only an unauthorized answer discards the stored session. Clearing it also raises
            // SessionEnded through ClearLocalSessionAsync.
            _logger.Warning("Refresh rejected ({Code}); clearing session", ex.Code);
            await ClearLocalSessionAsync(cancellationToken);
            return false;
        }
        catch (Exception ex) // server unreachable or failing → offline mode with the last known values
        {
            _logger.Warning(ex, "Cannot reach server to refresh; continuing in offline mode");
            // The expired token is still set as bearer, so IsAuthenticated reports true while
            // IsInOfflineMode marks the values as last known.
            ApplySession(session);
            IsInOfflineMode = true;
            return true;
        }
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        await ClearLocalSessionAsync(cancellationToken);
        _logger.Information("Logged out");
    }

    public async Task<List<Command>> GetPendingCommandsAsync(CancellationToken cancellationToken = default)
    {
        var response = await _client.GetJsonAsync<PendingCommandsResponse>("sync/commands/pending", cancellationToken: cancellationToken);
        // A null body yields an empty list rather than null.
        return response?.Commands ?? [];
    }

    public Task AckCommandAsync(string commandId, string status, string? error = null, CancellationToken cancellationToken = default)
    {
        // Escaping keeps an id that contains a slash or other reserved characters inside a single
        // path segment.
        var path = $"sync/commands/{Uri.EscapeDataString(commandId)}/ack";
        return _client.PostAsync(path, new AckRequest { Status = status, Error = error }, cancellationToken);
    }

    public Task SendHeartbeatAsync(string? version, string status, CancellationToken cancellationToken = default)
    {
        return _client.PostAsync("sync/heartbeat", new HeartbeatRequest { Version = version, Status = status }, cancellationToken);
    }

    public async Task<LogBatchResponse> UploadLogsAsync(IReadOnlyList<LogEntry> logs, CancellationToken cancellationToken = default)
    {
        // The read-only list is copied into the request's own list.
        var request = new LogBatchRequest { Logs = logs.ToList() };
        // Unlike login and refresh, a 401 on a log batch may be healed by a silent token refresh.
        var response = await _client.PostJsonAsync<LogBatchResponse>("sync/logs", request, cancellationToken, allowAuthRetry: true);
        return response ?? new LogBatchResponse();
    }

    public Task<ScheduleDay?> GetScheduleTodayAsync(int? version, CancellationToken cancellationToken = default)
    {
        // With version 7 the path becomes sync/schedule/today?version=7. Without a version the
        // query string is left off, and a null body comes back as null.
        var path = version is int v ? $"sync/schedule/today?version={v}" : "sync/schedule/today";
        return _client.GetJsonAsync<ScheduleDay>(path, cancellationToken: cancellationToken);
    }

    public async Task<List<ScheduleDay>> GetScheduleRangeAsync(DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        // Invariant culture keeps the year-month-day form fixed whatever the machine's locale and
        // calendar settings are.
        var fromQ = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var toQ = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var path = $"sync/schedule/range?from={fromQ}&to={toQ}";

        // The body is read as a string and parsed here, so an empty body or a parse failure can be
        // logged together with the raw text.
        var raw = await _client.GetRawAsync(path, cancellationToken);
        if (string.IsNullOrWhiteSpace(raw))
        {
            _logger.Warning("[sync] /schedule/range returned an empty body");
            return [];
        }

        ScheduleRangeResponse? response;
        try
        {
            response = JsonSerializer.Deserialize<ScheduleRangeResponse>(raw, JsonHelper.ApiOptions);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[sync] /schedule/range deserialization FAILED. Raw(first 500): {Raw}", Trim(raw, 500));
            // After logging, the original deserialization exception reaches the caller.
            throw;
        }
        // A body that parses but has no items array also yields an empty list, which is logged as
        // a warning with a raw excerpt.
        var items = response?.Items ?? [];
        if (items.Count == 0)
        {
            _logger.Warning("[sync] /schedule/range parsed 0 item(s) — response envelope may not expose an 'items' array. Raw(first 500): {Raw}", Trim(raw, 500));
        }
        else
        {
            _logger.Information("[sync] /schedule/range returned {Count} item(s)", items.Count);
        }
        return items;
    }

    /// <summary>
    /// This shortens log excerpts: a 600-character string becomes its first 500 characters plus an
    /// ellipsis, and shorter strings pass through unchanged.
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    public async Task<ToneManifest> GetTonesAsync(CancellationToken cancellationToken = default)
    {
        var response = await _client.GetJsonAsync<ToneManifest>("sync/tones", cancellationToken: cancellationToken);
        // A null manifest becomes an empty one.
        return response ?? new ToneManifest();
    }

    public Task<ToneDownloadResult> DownloadToneAsync(string toneId, string? etag, string destFilePath, CancellationToken cancellationToken = default)
    {
        // The tone id is escaped into one path segment; the etag and destination path go to the
        // client unchanged.
        var path = $"sync/tones/{Uri.EscapeDataString(toneId)}/download";
        return _client.DownloadAsync(path, destFilePath, etag, cancellationToken);
    }

    // --- Private ------------------------------------------------------------

    private async Task RefreshCoreAsync(StoredSession session, bool interactive, CancellationToken cancellationToken)
    {
        _logger.Information(interactive ? "[auth] Refreshing session" : "[auth] Auto-refreshing expired session");

        var request = new RefreshRequest { RefreshToken = session.RefreshToken };
        // The refresh request opts out of the client's auth retry. A rejected refresh token
        // therefore reaches RestoreSessionAsync or TrySilentRefreshAsync as an ApiException, and
        // there an unauthorized code clears the session.
        var response = await _client.PostJsonAsync<CredentialLoginResponse>("sync/refresh", request, cancellationToken, allowAuthRetry: false)
            ?? throw new ApiException(new InvalidOperationException("Empty refresh response from server."));

        await SaveAndApplyAsync(response.AccessToken, response.RefreshToken, response.AccessExpiresIn,
            session.DeviceId, session.DeviceName, session.SchoolCode, cancellationToken);
    }

    private async Task SaveAndApplyAsync(string accessToken, string refreshToken, int accessExpiresIn,
        string deviceId, string deviceName, string schoolCode, CancellationToken cancellationToken)
    {
        // Negative lifetimes are clamped to zero. Such a token is stored with an expiry 120
        // seconds before the moment of saving.
        var expiry = DateTime.UtcNow.AddSeconds(Math.Max(0, accessExpiresIn)) - ExpiryMargin;
        var session = new StoredSession
        {
            DeviceToken = accessToken,
            RefreshToken = refreshToken,
            ApiKey = string.Empty, // legacy field — kept empty under the new auth
            ExpiresAtUtc = expiry,
            DeviceId = deviceId,
            DeviceName = deviceName,
            SchoolCode = schoolCode,
        };

        // The session is persisted before the bearer and properties change. If saving throws, the
        // in-memory state stays as it was.
        await _tokenStore.SaveAsync(session, cancellationToken);
        ApplySession(session);
    }

    private async Task<bool> TrySilentRefreshAsync(CancellationToken cancellationToken)
    {
        // The refresh token is read from the store rather than from memory, so this uses whatever
        // the last save wrote.
        var session = await _tokenStore.LoadAsync(cancellationToken);
        if (session is null || string.IsNullOrEmpty(session.RefreshToken))
            return false;

        try
        {
            await RefreshCoreAsync(session, interactive: false, cancellationToken);
            IsInOfflineMode = false;
            return true;
        }
        catch (ApiException ex) when (ex.IsUnauthorized)
        {
            await ClearLocalSessionAsync(cancellationToken); // refresh token rejected → logout
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure leaves the stored session and the bearer untouched and only
            // reports false.
            _logger.Warning(ex, "Silent token refresh failed");
            return false;
        }
    }

    private void OnUnauthorizedExpired(object? sender, EventArgs e)
    {
        // Unlike ClearLocalSessionAsync, this leaves the token store, the bearer and the device
        // properties as they are.
        IsInOfflineMode = false;
        RaiseSessionEnded();
    }

    private async Task ClearLocalSessionAsync(CancellationToken cancellationToken)
    {
        await _tokenStore.ClearAsync(cancellationToken);
        // The store is cleared first, then the bearer. IsAuthenticated is already false and the
        // names are empty by the time SessionEnded listeners run.
        _client.SetBearerToken(null);
        IsInOfflineMode = false;
        DeviceName = string.Empty;
        SchoolCode = string.Empty;
        RaiseSessionEnded();
    }

    private void ApplySession(StoredSession session)
    {
        _client.SetBearerToken(session.DeviceToken);
        DeviceName = session.DeviceName;
        SchoolCode = session.SchoolCode;
    }

    private void RaiseSessionEnded()
    {
        try
        {
            // Handler exceptions are logged and swallowed, so the logout and refresh paths still
            // finish after notifying listeners.
            SessionEnded?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "SessionEnded handler threw");
        }
    }
}
