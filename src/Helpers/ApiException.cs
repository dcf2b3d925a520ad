/*
 * Describes a failed API call using the HTTP status, the server's error payload when one was
 * parsed, and a short Code string that callers can switch on. Code is taken from the payload first
 * and derived from the status otherwise.
 */
using System.Net;
using SchoolBell.Windows.Models;

namespace SchoolBell.Windows.Helpers;

/// <summary>
/// A failed API call: a non-2xx response (with the envelope's error when present) or a transport failure.
/// </summary>
public class ApiException : Exception
{
    public ApiException(HttpStatusCode statusCode, ApiError? error)
        : base(error?.Message ?? $"API request failed ({(int)statusCode} {statusCode})")
    {
        StatusCode = statusCode;
        Error = error;
        // For example, a 503 with no payload gets the message "API request failed (503
        // ServiceUnavailable)" and the code INTERNAL.
        Code = error?.Code ?? MapCode(statusCode);
    }

    public ApiException(Exception inner)
        : base("API request failed: " + inner.Message, inner)
    {
        // Used for transport failures. StatusCode stays 0, so IsUnauthorized is false and Error is
        // null.
        StatusCode = default;
        Code = "NETWORK";
    }

    public string Code { get; }

    public HttpStatusCode StatusCode { get; }

    public ApiError? Error { get; }

    public bool IsUnauthorized => StatusCode == HttpStatusCode.Unauthorized;

    private static string MapCode(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized => "AUTH_INVALID",
        HttpStatusCode.Forbidden => "SCOPE_DENIED",
        HttpStatusCode.NotFound => "NOT_FOUND",
        HttpStatusCode.Conflict => "CONFLICT",
        HttpStatusCode.UnprocessableEntity => "VALIDATION",
        HttpStatusCode.TooManyRequests => "RATE_LIMITED",
        _ when (int)status >= 500 => "INTERNAL",
        _ => "ERROR"
    };
}
