/*
 * Wraps Velopack update checks behind IUpdateService. A new UpdateManager is created for each
 * operation. Calls must happen in order: CheckForUpdatesAsync stores the found release in
 * _pending, and DownloadAsync and RestartToApply act only on that stored release. Every Velopack
 * failure is logged and turned into a false result or a message instead of being thrown.
 */
using SchoolBell.Windows.Helpers;
using Serilog;
using Velopack;

namespace SchoolBell.Windows.Services;

/// <summary>
/// <see cref="IUpdateService"/> backed by Velopack. Updates are hosted as GitHub release assets and
/// read as a plain HTTPS feed. Velopack only self-updates from an install made by its own Setup.exe,
/// so runs from any other environment (<c>dotnet run</c>, the portable publish) turn the check into
/// a no-op.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private const string RepositoryUrl = Constants.VelopackFeedUrl;

    private readonly ILogger _logger;
    /// <summary>
    /// Set only by a successful check that finds a release. Every check clears it first, so a check
    /// that finds nothing or fails also disables any later download and apply.
    /// </summary>
    private UpdateInfo? _pending;

    public UpdateService(ILogger logger)
    {
        _logger = logger;
    }

    public bool SupportsUpdates
    {
        get
        {
            try
            {
                // The manager is rebuilt on each read, so this property does work every time it is
                // evaluated.
                return new UpdateManager(RepositoryUrl).IsInstalled;
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Velopack unavailable (not installed?)");
                return false;
            }
        }
    }

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        _pending = null;

        try
        {
            var manager = new UpdateManager(RepositoryUrl);
            if (!manager.IsInstalled)
            {
                return new UpdateCheckResult(false, null, "Updates are only available in the installed app.");
            }

            var info = await manager.CheckForUpdatesAsync();
            // Null means no newer release was found, so the result reports no update and no error
            // message.
            if (info is null) return new UpdateCheckResult(false, null, null);

            _pending = info;
            // The version text falls back to empty when the release carries no version.
            var version = info.TargetFullRelease?.Version?.ToString() ?? string.Empty;
            return new UpdateCheckResult(true, version, null);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Update check failed");
            return new UpdateCheckResult(false, null, ex.Message);
        }
    }

    public async Task<bool> DownloadAsync(CancellationToken cancellationToken = default)
    {
        if (_pending is null) return false;

        try
        {
            var manager = new UpdateManager(RepositoryUrl);
            // Progress reports are discarded; only completion or an exception is observed.
            await manager.DownloadUpdatesAsync(_pending, progress: _ => { }, cancelToken: cancellationToken);
            _logger.Information(
                "Update {Version} downloaded and staged",
                _pending.TargetFullRelease?.Version);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Update download failed");
            return false;
        }
    }

    public void RestartToApply()
    {
        if (_pending is null) return;

        try
        {
            var manager = new UpdateManager(RepositoryUrl);
            // Velopack applies the staged release and restarts the app; any exception is caught
            // below and only logged.
            manager.ApplyUpdatesAndRestart(_pending.TargetFullRelease);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to apply staged update; it will apply on next launch");
        }
    }
}
