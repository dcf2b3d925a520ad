using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using NAudio.Wave;
using SchoolBell.Windows.Data;
using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.Models;
using SchoolBell.Windows.Services;

namespace SchoolBell.Windows.Tests;

/// <summary>
/// Shared pieces of the tests: a temp app data folder, a SQLite cache, a fake clock, an HTTP
/// handler that answers as the bell service would, and a sound output that records what it plays.
/// </summary>
internal static class TestSupport
{
    public static readonly Serilog.ILogger Logger = Serilog.Core.Logger.None;

    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "schoolbell-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void PointAppDataAtTempFolder()
    {
        // Constants.AppDataPath follows ApplicationData, which is $XDG_CONFIG_HOME on Linux.
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    public static string TempPath(string name) => Path.Combine(Root, Guid.NewGuid().ToString("N") + "-" + name);

    public static LocalCache CreateCache()
    {
        var options = new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={TempPath("cache.db")}").Options;
        var factory = new PooledDbContextFactory<AppDbContext>(options);
        using (var db = factory.CreateDbContext()) db.Database.EnsureCreated();
        return new LocalCache(factory);
    }

    public static (ApiService Api, ApiClient Client, TokenStore Tokens) CreateApi(FakeBellServer server, string? sessionPath = null)
    {
        var client = new ApiClient(new HttpClient(server) { BaseAddress = new Uri("http://bell.test/api/v1") }, Logger);
        var tokens = new TokenStore(Logger, sessionPath ?? TempPath("device.session"));
        return (new ApiService(client, tokens, Logger), client, tokens);
    }

    /// <summary>
    /// An ApiService resumed from a saved, still valid session, as the program does at start.
    /// </summary>
    public static async Task<ApiService> CreateSignedInApiAsync(FakeBellServer server)
    {
        var (api, _, tokens) = CreateApi(server);
        await tokens.SaveAsync(new StoredSession { DeviceToken = "device-token", RefreshToken = "refresh-token", ExpiresAtUtc = DateTime.UtcNow.AddHours(1), DeviceName = "Hall PC", SchoolCode = "GHS" });
        Assert.True(await api.RestoreSessionAsync());
        return api;
    }

    /// <summary>
    /// A short mono 16-bit PCM tone; AudioFileReader reads WAV by its extension.
    /// </summary>
    public static string WriteWav()
    {
        var path = TempPath("tone.wav");
        using var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 1));
        writer.Write(new byte[1600], 0, 1600);
        return path;
    }
}

internal sealed class FakeTimer : ITimerProvider
{
    public FakeTimer(DateTime utcNow) => UtcNow = utcNow;

    public DateTime UtcNow { get; set; }

    public List<int> Delays { get; } = new();

    /// <summary>
    /// Real milliseconds each delay takes, so that a service loop can run without spinning.
    /// </summary>
    public int PauseMs { get; init; }

    public Task DelayAsync(int millisecondsDelay, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Delays.Add(millisecondsDelay);
        UtcNow = UtcNow.AddMilliseconds(millisecondsDelay);
        return PauseMs > 0 ? Task.Delay(PauseMs, cancellationToken) : Task.CompletedTask;
    }
}

/// <summary>
/// Answers each request through the test's own function and keeps what was asked.
/// </summary>
internal sealed class FakeBellServer : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, string, HttpResponseMessage> _answer;

    public FakeBellServer(Func<HttpRequestMessage, string, HttpResponseMessage> answer) => _answer = answer;

    public List<(HttpMethod Method, string Path, string Body, string? IfNoneMatch, string? Bearer)> Requests { get; } = new();

    public static HttpResponseMessage Json(object body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonHelper.Serialize(body), Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Status(HttpStatusCode status) => new(status);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        var path = request.RequestUri!.PathAndQuery.Replace("/api/v1/", string.Empty);
        Requests.Add((request.Method, path, body,
            request.Headers.TryGetValues("If-None-Match", out var tags) ? tags.Single() : null,
            request.Headers.Authorization?.Parameter));
        return _answer(request, path);
    }
}

/// <summary>
/// Sound output that plays nothing: it counts plays and finishes at once, or holds until cancelled.
/// </summary>
internal sealed class RecordingOutputFactory : IAudioOutputFactory
{
    public bool HoldUntilCancelled { get; init; }
    public int Plays { get; private set; }
    public int Stops { get; private set; }

    public IAudioOutput Create(int deviceNumber = -1) => new Output(this);

    private sealed class Output(RecordingOutputFactory owner) : IAudioOutput
    {
        public void Init(IWaveProvider source) { }
        public void Play() => owner.Plays++;
        public void Stop() => owner.Stops++;
        public void SetVolume(float volume) { }
        public Task WaitForCompletionAsync(CancellationToken cancellationToken = default) =>
            owner.HoldUntilCancelled ? Task.Delay(Timeout.Infinite, cancellationToken) : Task.CompletedTask;
        public void Dispose() { }
    }
}
