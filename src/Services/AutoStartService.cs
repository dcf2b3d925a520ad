using Microsoft.Win32;
using SchoolBell.Windows.Helpers;
using Serilog;

namespace SchoolBell.Windows.Services;

/// <summary>
/// Manages the per-user Windows auto-start registration through
/// HKCU\Software\Microsoft\Windows\CurrentVersion\Run. We never need admin
/// rights for this and deliberately do not use HKLM.
/// </summary>
public class AutoStartService : IAutoStartService
{
    private readonly ILogger _logger;
    private readonly string _runKeyPath;
    private readonly string _valueName;

    /// <summary>
    /// The key path and value name can be overridden; by default the standard Run key and the
    /// "SchoolBell" value are used.
    /// </summary>
    public AutoStartService(ILogger logger, string? runKeyPath = null, string? valueName = null)
    {
        _logger = logger;
        _runKeyPath = runKeyPath ?? Constants.AutoStartRunKeyPath;
        _valueName = valueName ?? Constants.AutoStartRunKeyName;
    }

    public bool IsEnabled()
    {
        // Without a known executable path there is nothing to compare, so the answer is false.
        var exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath))
        {
            return false;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_runKeyPath, writable: false);
            var current = key?.GetValue(_valueName) as string;
            // Only counts as enabled when the registered command points at this executable.
            return !string.IsNullOrEmpty(current) && current.Contains(exePath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to read auto-start registry state");
            return false;
        }
    }

    public void Enable()
    {
        var exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath))
        {
            _logger.Warning("Cannot enable auto-start: process path is unavailable");
            return;
        }

        try
        {
            // The Run key is created when missing so enabling works on a fresh profile.
            using var key = Registry.CurrentUser.OpenSubKey(_runKeyPath, writable: true)
                            ?? Registry.CurrentUser.CreateSubKey(_runKeyPath);
            var value = BuildRunCommand(exePath);
            key!.SetValue(_valueName, value, RegistryValueKind.String);
            _logger.Information("Auto-start enabled");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to enable auto-start");
        }
    }

    public void Disable()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_runKeyPath, writable: true);
            // Disabling when nothing is registered is a no-op apart from the log line.
            if (key?.GetValue(_valueName) is not null)
            {
                key.DeleteValue(_valueName, throwOnMissingValue: false);
            }
            _logger.Information("Auto-start disabled");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to disable auto-start");
        }
    }

    /// <summary>
    /// Builds the Run-key command line: the quoted executable path followed by
    /// the background switch so a login launch starts minimized to tray.
    /// </summary>
    internal static string BuildRunCommand(string exePath) => $"\"{exePath}\" {Constants.MinimizedArg}";
}
