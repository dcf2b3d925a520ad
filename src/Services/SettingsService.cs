using System.Globalization;
using System.Text.Json;
using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.Models;

namespace SchoolBell.Windows.Services;

/// <summary>
/// User preferences and window geometry, kept as app settings in the local cache.
/// </summary>
public class SettingsService : ISettingsService
{
    private readonly ILocalCache _cache;

    public SettingsService(ILocalCache cache)
    {
        _cache = cache;
    }

    public async Task<UserSettings> GetUserSettingsAsync(CancellationToken cancellationToken = default)
    {
        var raw = await _cache.GetSettingAsync(Constants.UserSettingsKey, cancellationToken);
        UserSettings? settings = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(raw)) settings = JsonHelper.Deserialize<UserSettings>(raw);
        }
        catch (JsonException)
        {
            // An unreadable value falls back to the defaults, like an absent one.
        }
        settings ??= UserSettings.Defaults();
        settings.Clamp();
        return settings;
    }

    public Task SaveUserSettingsAsync(UserSettings settings, CancellationToken cancellationToken = default)
    {
        settings.Clamp();
        return _cache.SetSettingAsync(Constants.UserSettingsKey, JsonHelper.Serialize(settings), cancellationToken);
    }

    public async Task<bool> GetShowTrayBalloonAsync(CancellationToken cancellationToken = default) =>
        (await GetUserSettingsAsync(cancellationToken)).ShowTrayBalloon;

    public async Task SetShowTrayBalloonAsync(bool show, CancellationToken cancellationToken = default)
    {
        var settings = await GetUserSettingsAsync(cancellationToken);
        settings.ShowTrayBalloon = show;
        await SaveUserSettingsAsync(settings, cancellationToken);
    }

    public async Task<WindowStateSnapshot> GetWindowSnapshotAsync(CancellationToken cancellationToken = default)
    {
        return new WindowStateSnapshot
        {
            Width = await GetDoubleAsync(Constants.WindowWidthKey, cancellationToken) ?? Constants.DefaultWindowWidth,
            Height = await GetDoubleAsync(Constants.WindowHeightKey, cancellationToken) ?? Constants.DefaultWindowHeight,
            Left = await GetDoubleAsync(Constants.WindowLeftKey, cancellationToken),
            Top = await GetDoubleAsync(Constants.WindowTopKey, cancellationToken),
            Minimized = await _cache.GetSettingAsync(Constants.WindowMinimizedKey, cancellationToken) == bool.TrueString,
        };
    }

    public async Task SaveWindowSnapshotAsync(WindowStateSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        await SetDoubleAsync(Constants.WindowWidthKey, snapshot.Width, cancellationToken);
        await SetDoubleAsync(Constants.WindowHeightKey, snapshot.Height, cancellationToken);
        await SetDoubleAsync(Constants.WindowLeftKey, snapshot.Left, cancellationToken);
        await SetDoubleAsync(Constants.WindowTopKey, snapshot.Top, cancellationToken);
        await _cache.SetSettingAsync(Constants.WindowMinimizedKey, snapshot.Minimized.ToString(), cancellationToken);
    }

    private async Task<double?> GetDoubleAsync(string key, CancellationToken cancellationToken)
    {
        var raw = await _cache.GetSettingAsync(key, cancellationToken);
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    // The cache cannot delete a key, so a missing position is stored as an empty value.
    private Task SetDoubleAsync(string key, double? value, CancellationToken cancellationToken) =>
        _cache.SetSettingAsync(key, value?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty, cancellationToken);
}
