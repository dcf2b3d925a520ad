namespace SchoolBell.Windows.Services;

/// <summary>
/// Version is set when an update is available; Error when the check could not be made.
/// </summary>
public record UpdateCheckResult(bool UpdateAvailable, string? Version, string? Error);
