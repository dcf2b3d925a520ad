using System.Text.Json.Serialization;

namespace SchoolBell.Windows.Models;

public class DeviceLoginRequest
{
    public string ApiKey { get; set; } = string.Empty;
}

public class DeviceLoginResponse
{
    public string DeviceToken { get; set; } = string.Empty;
    /// <summary>
    /// ExpiresIn is the lifetime of DeviceToken as given by the server.
    /// </summary>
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
