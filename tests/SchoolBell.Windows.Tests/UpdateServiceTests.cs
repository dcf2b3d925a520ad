using SchoolBell.Windows.Services;

namespace SchoolBell.Windows.Tests;

public class UpdateServiceTests
{
    [Fact]
    public async Task Outside_an_installed_app_there_are_no_updates_and_the_check_says_why()
    {
        var updates = new UpdateService(TestSupport.Logger);

        Assert.False(updates.SupportsUpdates);
        var result = await updates.CheckForUpdatesAsync();
        // Without an install (or Velopack's startup hook) the check reports why rather than throwing.
        Assert.False(result.UpdateAvailable);
        Assert.False(string.IsNullOrEmpty(result.Error));
        Assert.False(await updates.DownloadAsync());
    }
}
