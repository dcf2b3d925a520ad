/*
 * Tests SettingsService directly and through SettingsViewModel. Page edits are saved without being
 * awaited, so the first test polls the store until each value lands, then opens a second view
 * model over the same cache to prove values load from storage, and finally resets to defaults. The
 * second test covers window snapshot defaults and round trip, clamping of out-of-range values, and
 * falling back to defaults when the stored JSON cannot be parsed.
 */
using System.Net;
using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.Models;
using SchoolBell.Windows.Services;
using SchoolBell.Windows.ViewModels;

namespace SchoolBell.Windows.Tests;

public class SettingsTests
{
    /// <summary>
    /// Each call builds a new SyncService and view model over the cache, settings and api it is
    /// given, so two pages sharing a cache read the same saved state.
    /// </summary>
    private static SettingsViewModel CreateViewModel(LocalCache cache, SettingsService settings, AudioPlayer player, ApiService api)
    {
        var timer = new RealTimerProvider();
        var sync = new SyncService(api, cache, new ConnectivityService(), settings, timer, TestSupport.Logger);
        return new SettingsViewModel(new AutoStartService(TestSupport.Logger), settings, api, player, new AudioDeviceService(TestSupport.Logger),
            sync, cache, new UpdateService(TestSupport.Logger), TestSupport.Logger);
    }

    /// <summary>
    /// Polls up to 200 times at 10 ms, about two seconds, and returns the first snapshot the
    /// predicate accepts; if none does, it throws TimeoutException.
    /// </summary>
    private static async Task<UserSettings> WaitForSavedAsync(SettingsService settings, Func<UserSettings, bool> saved)
    {
        // The view model saves each edit without awaiting it.
        for (var i = 0; i < 200; i++)
        {
            var current = await settings.GetUserSettingsAsync();
            if (saved(current)) return current;
            await Task.Delay(10);
        }
        throw new TimeoutException("The edit was not saved.");
    }

    [Fact]
    public async Task Edits_are_saved_as_made_and_a_fresh_settings_page_loads_them()
    {
        var cache = TestSupport.CreateCache();
        var settings = new SettingsService(cache);
        // Every request gets 404; the page's device name comes from the saved session that
        // CreateSignedInApiAsync restores, which names "Hall PC".
        var api = await TestSupport.CreateSignedInApiAsync(new FakeBellServer((_, _) => FakeBellServer.Status(HttpStatusCode.NotFound)));
        var player = new AudioPlayer(TestSupport.Logger, new RealTimerProvider(), new RecordingOutputFactory());
        var page = CreateViewModel(cache, settings, player, api);
        var changed = new List<string?>();
        // Property names are recorded so the test can confirm the Devices list change was
        // announced to bindings.
        page.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        await page.InitializeAsync();
        Assert.Equal("Hall PC", page.DeviceName);
        // Exactly one device is listed, and its Id is empty.
        Assert.Equal(string.Empty, Assert.Single(page.Devices).Id);
        Assert.Contains(nameof(page.Devices), changed);

        // Each edit is awaited before the next because saves run unawaited, and waiting also keeps
        // one edit's save from racing the next.
        page.MasterVolume = 35;
        await WaitForSavedAsync(settings, s => s.MasterVolume == 35);
        page.ShowTrayBalloon = false;
        await WaitForSavedAsync(settings, s => !s.ShowTrayBalloon);
        page.SyncIntervalMinutes = 15;
        await WaitForSavedAsync(settings, s => s.SyncIntervalMinutes == 15);

        // The volume edit reaches the live player as well as the store.
        Assert.Equal(35, player.MasterVolume);
        Assert.False(await settings.GetShowTrayBalloonAsync());
        // A new page and a new player over the same cache, so the values checked next can only
        // come from storage.
        var reopened = CreateViewModel(cache, settings, new AudioPlayer(TestSupport.Logger, new RealTimerProvider(), new RecordingOutputFactory()), api);
        await reopened.InitializeAsync();
        Assert.Equal((35, false, 15), (reopened.MasterVolume, reopened.ShowTrayBalloon, reopened.SyncIntervalMinutes));

        await reopened.ResetToDefaultsAsync();
        // After reset the stored master volume is the default, 80.
        Assert.Equal(80, (await settings.GetUserSettingsAsync()).MasterVolume);
    }

    [Fact]
    public async Task Settings_are_clamped_fall_back_to_defaults_and_keep_the_window_snapshot()
    {
        var cache = TestSupport.CreateCache();
        var settings = new SettingsService(cache);

        // With nothing stored, the snapshot has the default size, no position and is not
        // minimized.
        var fresh = await settings.GetWindowSnapshotAsync();
        Assert.Equal((Constants.DefaultWindowWidth, Constants.DefaultWindowHeight, null, null, false), (fresh.Width, fresh.Height, fresh.Left, fresh.Top, fresh.Minimized));

        // Fractional and negative values survive the round trip as they are: width 1024.5 is not
        // rounded and left -8 is not clamped.
        await settings.SaveWindowSnapshotAsync(new WindowStateSnapshot { Width = 1024.5, Height = 600, Left = -8, Top = 40, Minimized = true });
        var snap = await settings.GetWindowSnapshotAsync();
        Assert.Equal((1024.5, 600d, -8d, 40d, true), (snap.Width, snap.Height, snap.Left, snap.Top, snap.Minimized));

        // Out-of-range input is clamped on save or read: volume 150 becomes 100 and a sync
        // interval of 0 becomes 1.
        await settings.SaveUserSettingsAsync(new UserSettings { MasterVolume = 150, SyncIntervalMinutes = 0 });
        var clamped = await settings.GetUserSettingsAsync();
        Assert.Equal((100, 1), (clamped.MasterVolume, clamped.SyncIntervalMinutes));

        // Unparseable text written straight under the user settings key bypasses SettingsService,
        // and the next read returns defaults rather than throwing.
        await cache.SetSettingAsync(Constants.UserSettingsKey, "{not json");
        Assert.Equal(UserSettings.Defaults().MasterVolume, (await settings.GetUserSettingsAsync()).MasterVolume);

        // The tray balloon setter writes into the same record that GetUserSettingsAsync reads.
        await settings.SetShowTrayBalloonAsync(false);
        Assert.False((await settings.GetUserSettingsAsync()).ShowTrayBalloon);
    }
}
