/*
 * Keeps the signed-in device session in one JSON file and reads it back, with a missing or
 * unparsable file treated as no session. SaveAsync creates the parent folder before writing, and
 * HasValidSessionAsync loads the file and asks the stored session whether its token is still
 * valid.
 */
using SchoolBell.Windows.Helpers;
using SchoolBell.Windows.Models;
using Serilog;

namespace SchoolBell.Windows.Services;

/// <summary>
/// Keeps the device session as a JSON file, by default at Constants.SessionPath.
/// </summary>
public class TokenStore : ITokenStore
{
    private readonly ILogger _logger;
    private readonly string _path;

    public TokenStore(ILogger logger, string? path = null)
    {
        _logger = logger;
        _path = path ?? Constants.SessionPath;
    }

    public async Task<StoredSession?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_path)) return null;
        try
        {
            return JsonHelper.Deserialize<StoredSession>(await File.ReadAllTextAsync(_path, cancellationToken));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Warning(ex, "[auth] Saved session at {Path} is unreadable", _path);
            return null;
        }
    }

    public async Task SaveAsync(StoredSession session, CancellationToken cancellationToken = default)
    {
        // GetFullPath comes first so that a bare file name still gives a directory name, the
        // current one, rather than an empty string.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        await File.WriteAllTextAsync(_path, JsonHelper.Serialize(session), cancellationToken);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        if (File.Exists(_path)) File.Delete(_path);
        return Task.CompletedTask;
    }

    /// <summary>
    /// TimeSpan.Zero allows no early-expiry margin; a missing or unreadable session gives null, and
    /// null == true is false.
    /// </summary>
    public async Task<bool> HasValidSessionAsync(CancellationToken cancellationToken = default) =>
        (await LoadAsync(cancellationToken))?.IsTokenValid(TimeSpan.Zero) == true;
}
