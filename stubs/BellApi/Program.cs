// A plain stand-in for the cloud bell API, for trying the program on this machine; it is not the
// real service. It answers under /api/v1/ what the app's ApiService calls, in snake_case JSON, from
// data.json and the files in tones/, both read again on each request so a tester can edit them.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

var root = app.Environment.ContentRootPath;
var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
var accessTokens = new ConcurrentDictionary<string, DateTime>();
var refreshTokens = new ConcurrentDictionary<string, string>();
var commands = new List<QueuedCommand>();
var seenLogIds = new ConcurrentDictionary<string, byte>();

StubData Data() => JsonSerializer.Deserialize<StubData>(File.ReadAllText(Path.Combine(root, "data.json")), jsonOptions)!;

IResult Error(int status, string code, string message) =>
    Results.Json(new { Error = new { Code = code, Message = message } }, statusCode: status);

IResult IssueTokens(StubData data, string deviceName)
{
    var access = Guid.NewGuid().ToString("N");
    var refresh = Guid.NewGuid().ToString("N");
    accessTokens[access] = DateTime.UtcNow.AddSeconds(data.AccessExpiresIn);
    refreshTokens[refresh] = deviceName;
    return Results.Ok(new
    {
        AccessToken = access,
        RefreshToken = refresh,
        AccessExpiresIn = data.AccessExpiresIn,
        Device = new { Id = "stub-device", Name = deviceName, SchoolCode = data.SchoolCode },
    });
}

string ToneUrl(HttpRequest request, string id) => $"{request.Scheme}://{request.Host}/api/v1/sync/tones/{Uri.EscapeDataString(id)}/download";

object Day(HttpRequest request, StubData data, DateOnly date) => new
{
    Date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
    data.Timezone,
    DayType = "REGULAR",
    data.ScheduleVersion,
    Events = data.Events.Select(e => new
    {
        e.Id,
        e.Name,
        e.Time,
        e.Type,
        Bell = e.Bell is null ? null : new { e.Bell.ToneId, ToneUrl = ToneUrl(request, e.Bell.ToneId), e.Bell.Repeat, e.Bell.Gap },
    }),
};

DateOnly Today(StubData data) =>
    DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, data.Timezone));

byte[]? ToneBytes(StubData data, string id, out string etag)
{
    var tone = data.Tones.FirstOrDefault(t => t.Id == id);
    var bytes = tone is null ? null : File.ReadAllBytes(Path.Combine(root, "tones", tone.File));
    etag = bytes is null ? string.Empty : $"\"{Convert.ToHexString(SHA256.HashData(bytes))[..16]}\"";
    return bytes;
}

var sync = app.MapGroup("/api/v1/sync");

sync.MapPost("/login", (LoginBody body) =>
{
    var data = Data();
    return body.SchoolCode == data.SchoolCode && body.Email == data.Email && body.Password == data.Password
        ? IssueTokens(data, string.IsNullOrWhiteSpace(body.DeviceName) ? "Bell PC" : body.DeviceName)
        : Error(401, "AUTH_INVALID", "Wrong school code, email or password.");
});

sync.MapPost("/refresh", (RefreshBody body) =>
    refreshTokens.TryRemove(body.RefreshToken, out var deviceName)
        ? IssueTokens(Data(), deviceName)
        : Error(401, "AUTH_INVALID", "Unknown refresh token."));

// Every other route wants a bearer token that this stand-in issued and that has not run out.
var secured = sync.MapGroup("").AddEndpointFilter(async (context, next) =>
{
    var header = context.HttpContext.Request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : string.Empty;
    return accessTokens.TryGetValue(token, out var expires) && expires > DateTime.UtcNow
        ? await next(context)
        : Error(401, "AUTH_INVALID", "Missing or expired token.");
});

secured.MapGet("/schedule/today", (HttpRequest request, int? version) =>
{
    var data = Data();
    return version == data.ScheduleVersion ? Results.StatusCode(304) : Results.Ok(Day(request, data, Today(data)));
});

secured.MapGet("/schedule/range", (HttpRequest request, DateOnly from, DateOnly to) =>
{
    var data = Data();
    var days = new List<object>();
    for (var date = from; date <= to; date = date.AddDays(1)) days.Add(Day(request, data, date));
    return Results.Ok(new { Items = days });
});

secured.MapGet("/tones", (HttpRequest request) =>
{
    var data = Data();
    return Results.Ok(new
    {
        Items = data.Tones.Select(t =>
        {
            ToneBytes(data, t.Id, out var etag);
            return new { t.Id, t.Name, Url = ToneUrl(request, t.Id), Etag = etag };
        }),
    });
});

secured.MapGet("/tones/{id}/download", (HttpContext context, string id) =>
{
    var bytes = ToneBytes(Data(), id, out var etag);
    if (bytes is null) return Error(404, "NOT_FOUND", $"No tone {id}.");
    context.Response.Headers.ETag = etag;
    return context.Request.Headers.IfNoneMatch.ToString() == etag ? Results.StatusCode(304) : Results.File(bytes, "audio/mpeg");
});

secured.MapGet("/commands/pending", () =>
{
    lock (commands) return Results.Ok(new { Commands = commands.ToList() });
});

secured.MapPost("/commands/{id}/ack", (string id, AckBody body) =>
{
    lock (commands) commands.RemoveAll(c => c.Id == id);
    app.Logger.LogInformation("Command {Id} acked {Status} {Error}", id, body.Status, body.Error);
    return Results.NoContent();
});

secured.MapPost("/heartbeat", (JsonObject body) =>
{
    app.Logger.LogInformation("Heartbeat {Body}", body.ToJsonString());
    return Results.NoContent();
});

secured.MapPost("/logs", (LogsBody body) =>
{
    var accepted = body.Logs.Count(l => seenLogIds.TryAdd(l["log_id"]?.ToString() ?? string.Empty, 0));
    app.Logger.LogInformation("Logs {Logs}", JsonSerializer.Serialize(body.Logs));
    return Results.Ok(new { Accepted = accepted, Duplicates = body.Logs.Count - accepted });
});

// No token: a tester queues a command for the PC, such as {"type":"PLAY_TONE","payload":{...}}.
app.MapPost("/admin/commands", (CommandBody body) =>
{
    var command = new QueuedCommand(Guid.NewGuid().ToString("N"), body.Type, body.Payload);
    lock (commands) commands.Add(command);
    return Results.Ok(command);
});

app.Run();

record StubData(string SchoolCode, string Email, string Password, int AccessExpiresIn, string Timezone, int ScheduleVersion, List<StubEvent> Events, List<StubTone> Tones);
record StubEvent(string Id, string Name, string Time, string Type, StubBell? Bell);
record StubBell(string ToneId, int Repeat, double Gap);
record StubTone(string Id, string Name, string File);
record LoginBody(string SchoolCode, string Email, string Password, string? DeviceName);
record RefreshBody(string RefreshToken);
record AckBody(string Status, string? Error);
record LogsBody(List<JsonObject> Logs);
record CommandBody(string Type, JsonObject? Payload);
record QueuedCommand(string Id, string Type, JsonObject? Payload);
