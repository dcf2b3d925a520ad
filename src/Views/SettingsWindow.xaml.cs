/*
 * Code-behind for the settings window. It binds a SettingsViewModel, initializes it on load, and
 * handles buttons that open the log folder or the newest log, guide the user through an update,
 * and open help links. Every shell launch is wrapped, so a failure shows a warning message box
 * instead of throwing.
 */
using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.ViewModels;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace SchoolBell.Windows.Views;

public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _viewModel;

    public SettingsWindow(SettingsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.InitializeAsync();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnOpenLogFolderClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the folder first lets the shell open it even before any log has been
            // written; CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(Constants.LogsPath);
            Process.Start(new ProcessStartInfo(Constants.LogsPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not open the log folder: {ex.Message}", "Peldelix Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnViewLogsClick(object sender, RoutedEventArgs e)
    {
        var latest = LatestLogFile();
        // A missing folder, no matching files and a read error all end up here.
        if (latest is null)
        {
            MessageBox.Show(this, "No log files yet.", "Peldelix Settings", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // Notepad handles a changing log file better than the default handler (which
            // often has the file locked by the Serilog sink mid-write).
            Process.Start(new ProcessStartInfo("notepad.exe", latest) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not open logs: {ex.Message}", "Peldelix Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static string? LatestLogFile()
    {
        try
        {
            if (!Directory.Exists(Constants.LogsPath))
                return null;
            var dir = new DirectoryInfo(Constants.LogsPath);
            // Picks the most recently written file that matches app-*.log. Any IO error is
            // swallowed and returned as null, which the caller reports as no logs.
            return dir.GetFiles("app-*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault()?.FullName;
        }
        catch
        {
            return null;
        }
    }

    private async void OnCheckForUpdatesClick(object sender, RoutedEventArgs e)
    {
        var result = await _viewModel.CheckForUpdatesAsync();
        // Each step waits on the user. A failed check shows its Error text or the up-to-date
        // notice, and download and restart are confirmed separately, so declining at either prompt
        // simply returns.
        if (!result.UpdateAvailable)
        {
            MessageBox.Show(this, result.Error ?? "You're running the latest version.", "Check for Updates",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var ok = MessageBox.Show(this, $"Peldelix {result.Version} is available.\n\nDownload it now?",
            "Update available", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (ok != MessageBoxResult.Yes)
            return;

        var downloaded = await _viewModel.DownloadUpdateAsync();
        if (!downloaded)
        {
            MessageBox.Show(this, "The download failed. Please try again later.", "Update", MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var restart = MessageBox.Show(this, "Update ready. Restart now to apply?", "Update ready",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (restart == MessageBoxResult.Yes)
        {
            // This window is closed first, then control passes to RestartToApply.
            Close();
            _viewModel.RestartToApply();
        }
    }

    private const string DocumentationUrl = "https://support.example/docs#readme";
    private const string SupportUrl = "https://support.example/issues";

    private void OnDocumentationClick(object sender, RoutedEventArgs e) => OpenLink(DocumentationUrl);
    private void OnSupportClick(object sender, RoutedEventArgs e) => OpenLink(SupportUrl);

    private void OpenLink(string url)
    {
        try
        {
            // UseShellExecute hands the URL to its default handler instead of treating it as an
            // executable path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not open the link: {ex.Message}", "Peldelix Settings", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
