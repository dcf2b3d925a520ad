/*
 * Drives sign-in through LoginViewModel and ApiService against FakeBellServer, with each test
 * answering by request path and then checking the recorded Requests for what was sent. Covered are
 * a successful login whose session file lets a new ApiService restore it, a rejected login that
 * stores nothing, silent refresh of an expired session, resuming an expired session offline when
 * the server is unreachable or failing, and a 401 whose refresh also fails, which ends the session
 * and reaches the login page through SessionEnded.
 */
using System.Net;
using SchoolBell.Windows.Models;
using SchoolBell.Windows.ViewModels;

namespace SchoolBell.Windows.Tests;

public class SignInTests
{
    /// <summary>
    /// The refresh token is built from the access token, so a test can tell which pair was stored;
    /// the device name is what the page is expected to show.
    /// </summary>
    private static CredentialLoginResponse Login(string token) => new()
    {
        AccessToken = token,
        RefreshToken = "refresh-" + token,
        AccessExpiresIn = 3600,
        Device = new Device { Id = "d1", Name = "Hall PC", SchoolCode = "GHS" },
    };

    [Fact]
    public async Task Login_shows_the_device_saves_the_session_and_a_restart_restores_it()
    {
        // Only sync/login is answered; any other call gets 404.
        var server = new FakeBellServer((_, path) => path == "sync/login"
            ? FakeBellServer.Json(Login("t1"))
            : FakeBellServer.Status(HttpStatusCode.NotFound));
        // An explicit session path lets the restarted ApiService read the file the login wrote.
        var sessionPath = TestSupport.TempPath("device.session");
        var (api, _, _) = TestSupport.CreateApi(server, sessionPath);
        var login = new LoginViewModel(api, TestSupport.Logger) { SchoolCode = "GHS", Email = "it@ghs.test", Password = "secret" };

        await login.LoginCommand.ExecuteAsync(null);

        Assert.True(login.IsLoggedIn);
        Assert.Equal("Hall PC", login.DeviceName);
        // The password field is cleared once login succeeds.
        Assert.Equal(string.Empty, login.Password);
        // Single proves the login made exactly one request, and its JSON body uses the snake_case
        // key school_code.
        Assert.Contains("\"school_code\":\"GHS\"", server.Requests.Single().Body);
        Assert.True(File.Exists(sessionPath));

        // A fresh ApiService over the same session file stands in for a restart; SchoolCode is
        // then restored from the file rather than typed in.
        var (restarted, _, _) = TestSupport.CreateApi(server, sessionPath);
        var restoredLogin = new LoginViewModel(restarted, TestSupport.Logger);
        await restoredLogin.InitializeAsync();
        Assert.True(restoredLogin.IsLoggedIn);
        Assert.True(restarted.IsAuthenticated);
        Assert.Equal("GHS", restoredLogin.SchoolCode);
    }

    [Fact]
    public async Task A_rejected_login_says_the_credentials_are_wrong()
    {
        // Every request gets 401 with a BAD_CREDENTIALS error envelope.
        var server = new FakeBellServer((_, _) => FakeBellServer.Json(
            new ErrorEnvelope { Error = new ApiError { Code = "BAD_CREDENTIALS", Message = "nope" } }, HttpStatusCode.Unauthorized));
        var (api, _, tokens) = TestSupport.CreateApi(server);
        var login = new LoginViewModel(api, TestSupport.Logger) { SchoolCode = "GHS", Email = "it@ghs.test", Password = "wrong" };

        await login.LoginCommand.ExecuteAsync(null);

        Assert.False(login.IsLoggedIn);
        Assert.Equal("Invalid school code, email, or password.", login.StatusMessage);
        // A rejected login leaves no session in the token store.
        Assert.Null(await tokens.LoadAsync());
    }

    [Fact]
    public async Task An_expired_session_is_refreshed_silently_through_sync_refresh()
    {
        // Only sync/refresh is answered, returning the "t2" token pair.
        var server = new FakeBellServer((_, path) => path == "sync/refresh"
            ? FakeBellServer.Json(Login("t2"))
            : FakeBellServer.Status(HttpStatusCode.NotFound));
        var (api, _, tokens) = TestSupport.CreateApi(server);
        // The session expired a minute ago, so restoring must refresh before it counts as online.
        await tokens.SaveAsync(new StoredSession { DeviceToken = "t1", RefreshToken = "refresh-t1", ExpiresAtUtc = DateTime.UtcNow.AddMinutes(-1), DeviceName = "Hall PC", SchoolCode = "GHS" });

        Assert.True(await api.RestoreSessionAsync());

        Assert.False(api.IsInOfflineMode);
        // The refresh was the only request, and its body carried the stored refresh token under
        // refresh_token.
        Assert.Contains("\"refresh_token\":\"refresh-t1\"", server.Requests.Single().Body);
        var saved = await tokens.LoadAsync();
        Assert.Equal("t2", saved!.DeviceToken);
        Assert.Equal("Hall PC", saved.DeviceName);
        // The saved session now holds "t2" with a new expiry that counts as valid.
        Assert.True(await tokens.HasValidSessionAsync());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task An_unreachable_or_failing_server_resumes_the_expired_session_offline(bool serverError)
    {
        // With false the handler throws as a dropped network would; with true it answers 503 with
        // a Retry-After of zero, so a client that honours the header need not wait.
        var server = new FakeBellServer((_, _) =>
        {
            if (!serverError) throw new HttpRequestException("no route");
            var busy = FakeBellServer.Status(HttpStatusCode.ServiceUnavailable);
            busy.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.Zero);
            return busy;
        });
        var (api, _, tokens) = TestSupport.CreateApi(server);
        await tokens.SaveAsync(new StoredSession { DeviceToken = "t1", RefreshToken = "r1", ExpiresAtUtc = DateTime.UtcNow.AddMinutes(-1), DeviceName = "Hall PC" });

        // Both cases still restore: the expired session is kept, offline mode is on and the stored
        // refresh token is unchanged.
        Assert.True(await api.RestoreSessionAsync());

        Assert.True(api.IsInOfflineMode);
        Assert.Equal("Hall PC", api.DeviceName);
        Assert.Equal("r1", (await tokens.LoadAsync())!.RefreshToken);
    }

    [Fact]
    public async Task A_401_whose_refresh_is_rejected_ends_the_session_and_the_login_screen_returns()
    {
        // Every request gets 401, the refresh included.
        var server = new FakeBellServer((_, _) => FakeBellServer.Status(HttpStatusCode.Unauthorized));
        var api = await TestSupport.CreateSignedInApiAsync(server);
        var login = new LoginViewModel(api, TestSupport.Logger);
        await login.InitializeAsync();
        // The handler is attached after InitializeAsync so that the login page is already shown as
        // signed in when the session ends.
        api.SessionEnded += (_, _) => login.ForceLogout("Session expired — please reconnect.");

        // The code is AUTH_INVALID even though the 401 had no body.
        var ex = await Assert.ThrowsAsync<SchoolBell.Windows.Helpers.ApiException>(() => api.GetPendingCommandsAsync());
        Assert.Equal("AUTH_INVALID", ex.Code);

        // Exactly two requests in this order: the original call, then one refresh; the original is
        // not retried after the refresh fails.
        Assert.Equal(["sync/commands/pending", "sync/refresh"], server.Requests.Select(r => r.Path));
        Assert.False(api.IsAuthenticated);
        Assert.False(login.IsLoggedIn);
        Assert.Equal("Session expired — please reconnect.", login.StatusMessage);
    }
}
