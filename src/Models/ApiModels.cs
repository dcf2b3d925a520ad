/*
 * Request and response shapes for the API calls covering key and credential logins, token refresh,
 * heartbeat and errors, plus the stored session record. Only StoredSession has logic: IsTokenValid
 * checks that a token exists and that the current UTC time is before the expiry less a
 * caller-chosen margin. String properties start as empty strings, so a field missing from the JSON
 * reads as empty rather than null.
 */
using System.Text.Json.Serialization;

namespace SchoolBell.Windows.Models;

public class DeviceLoginRequest
{
    public string ApiKey { get; set; } = string.Empty;
}

public class DeviceLoginResponse
{
    public string DeviceToken { get; set; } = string.Empty;
    public int ExpiresIn { get; set; }
    public Device? Device { get; set; }
}

public class RefreshRequest
{
    public string RefreshToken { get; set; } = string.Empty;
}

public class ErrorEnvelope
{
    public ApiError? Error { get; set; }
}

public class ApiError
{
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public class Device
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string SchoolCode { get; set; } = string.Empty;
}

public class CredentialLoginRequest
{
    public string SchoolCode { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string DevicePlatform { get; set; } = string.Empty;
}

public class CredentialLoginResponse
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    /// <summary>
    /// Lifetime of AccessToken in seconds.
    /// </summary>
    public int AccessExpiresIn { get; set; }
    public Device? Device { get; set; }
}

public class HeartbeatRequest
{
    public string? Version { get; set; }
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// The device session kept on disk by the token store between runs.
/// </summary>
public class StoredSession
{
    /// <summary>
    /// An empty token makes IsTokenValid return false without looking at the expiry.
    /// </summary>
    public string DeviceToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    /// <summary>
    /// Compared with DateTime.UtcNow, so it must hold UTC. With an expiry of 12:00 UTC and a
    /// five-minute margin, the token counts as valid only until 11:55.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string SchoolCode { get; set; } = string.Empty;

    /// <summary>
    /// The margin is taken off the expiry, so a token counts as stale that long before it runs out.
    /// </summary>
    public bool IsTokenValid(TimeSpan margin) =>
        !string.IsNullOrEmpty(DeviceToken) && DateTime.UtcNow < ExpiresAtUtc - margin;
}
