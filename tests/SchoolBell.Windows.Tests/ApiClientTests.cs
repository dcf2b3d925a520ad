/*
 * Runs the API client against a fake server whose handler picks each response, and checks the
 * client's retry and error rules through the requests that the fake records. A 503 with
 * Retry-After is retried, and a 401 gets one chance to be healed by UnauthorizedHandler before the
 * client gives up. A JSON error envelope becomes an ApiException. Each test builds its own server
 * and client through TestSupport.CreateApi.
 */
using System.Net;
using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.Models;

namespace SchoolBell.Windows.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task A_transient_status_is_retried_then_answered()
    {
        var calls = 0;
        var server = new FakeBellServer((_, _) =>
        {
            // calls++ is a post-increment, so the first request, made while calls is 0, gets the
            // 503 and every later request gets the manifest. Two recorded requests therefore mean
            // exactly one retry.
            if (calls++ > 0) return FakeBellServer.Json(new ToneManifest { Items = [new Tone { Id = "t1" }] });
            var busy = FakeBellServer.Status(HttpStatusCode.ServiceUnavailable);
            busy.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.Zero);
            return busy;
        });
        var (_, client, _) = TestSupport.CreateApi(server);

        var manifest = await client.GetJsonAsync<ToneManifest>("sync/tones");

        Assert.Equal("t1", Assert.Single(manifest!.Items).Id);
        Assert.Equal(2, server.Requests.Count);
    }

    [Fact]
    public async Task A_401_is_healed_once_by_the_unauthorized_handler_and_retried()
    {
        // Only a request carrying the bearer token "new" succeeds, so success proves the retry
        // used the token that the handler set.
        var server = new FakeBellServer((request, _) => request.Headers.Authorization?.Parameter == "new"
            ? FakeBellServer.Json(new PendingCommandsResponse())
            : FakeBellServer.Status(HttpStatusCode.Unauthorized));
        var (_, client, _) = TestSupport.CreateApi(server);
        client.SetBearerToken("old");
        var refreshes = 0;
        client.UnauthorizedHandler = _ =>
        {
            refreshes++;
            client.SetBearerToken("new");
            return Task.FromResult(true);
        };

        Assert.NotNull(await client.GetJsonAsync<PendingCommandsResponse>("sync/commands/pending"));
        Assert.Equal(1, refreshes);
        // The bearers show the first try with the old token and a single retry with the new one,
        // and refreshes being 1 shows the handler ran only once.
        Assert.Equal(["old", "new"], server.Requests.Select(r => r.Bearer));
    }

    [Fact]
    public async Task A_401_that_is_not_healed_raises_UnauthorizedExpired_and_throws_AUTH_INVALID()
    {
        var server = new FakeBellServer((_, _) => FakeBellServer.Status(HttpStatusCode.Unauthorized));
        var (_, client, _) = TestSupport.CreateApi(server);
        // The handler reports that the session could not be renewed, and the test expects the
        // client to raise UnauthorizedExpired once and throw.
        client.UnauthorizedHandler = _ => Task.FromResult(false);
        var expired = 0;
        client.UnauthorizedExpired += (_, _) => expired++;

        var ex = await Assert.ThrowsAsync<ApiException>(() => client.PostAsync("sync/heartbeat", new HeartbeatRequest()));

        Assert.Equal("AUTH_INVALID", ex.Code);
        Assert.True(ex.IsUnauthorized);
        Assert.Equal(1, expired);
    }

    [Fact]
    public async Task An_error_envelope_gives_its_code_and_message_to_the_exception()
    {
        var server = new FakeBellServer((_, _) => FakeBellServer.Json(
            new ErrorEnvelope { Error = new ApiError { Code = "DAY_LOCKED", Message = "The day is locked." } },
            HttpStatusCode.UnprocessableEntity));
        var (_, client, _) = TestSupport.CreateApi(server);

        var ex = await Assert.ThrowsAsync<ApiException>(() => client.GetRawAsync("sync/schedule/today"));

        Assert.Equal("DAY_LOCKED", ex.Code);
        Assert.Equal("The day is locked.", ex.Message);
        // A 422 is not retried: the error surfaces after exactly one request.
        Assert.Single(server.Requests);
    }
}
