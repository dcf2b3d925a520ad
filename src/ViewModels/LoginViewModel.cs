/*
 * Drives a WPF sign-in screen. It holds the typed school code, email and password, and enables the
 * login command only while all three are non-blank and no request is running. It copies session
 * state from the API service into bindable properties, either from a restored session in
 * InitializeAsync or from a credential login. LoginAsync, LogoutAsync and ForceLogout switch
 * between signed-in and signed-out states, and every API call shares one cancellation token.
 */
using System.Windows;
using ApiException = SchoolBell.Windows.Helpers.ApiException;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolBell.Windows.Services;
using Serilog;

namespace SchoolBell.Windows.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly IApiService _api;
    private readonly ILogger _logger;
    /// <summary>
    /// Readonly and never replaced, so once Cancel fires, every later API call receives an
    /// already-cancelled token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string _schoolCode = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string _email = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string _password = string.Empty;

    /// <summary>
    /// CanLogin also reads this, so the login command is disabled while a request is in flight.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isLoggedIn;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private string _deviceName = string.Empty;

    public LoginViewModel(IApiService api, ILogger logger)
    {
        _api = api;
        _logger = logger;
    }

    public async Task InitializeAsync()
    {
        var restored = await _api.RestoreSessionAsync(_cts.Token);
        // If nothing is restored, the properties keep their defaults and IsLoggedIn stays false.
        if (!restored)
        {
            return;
        }

        DeviceName = _api.DeviceName;
        SchoolCode = _api.SchoolCode;
        IsLoggedIn = true;
        StatusMessage = _api.IsInOfflineMode
            ? "Signed in offline from saved session"
            : "Signed in from saved session";
    }

    /// <summary>
    /// Whitespace counts as empty, so an email of " " keeps the command disabled.
    /// </summary>
    private bool CanLogin() =>
        !IsBusy && !string.IsNullOrWhiteSpace(SchoolCode)
                && !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(Password);

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync()
    {
        IsBusy = true;
        StatusMessage = null;

        try
        {
            var resp = await _api.LoginWithCredentialsAsync(SchoolCode, Email, Password, _cts.Token);
            // Falls back to the service's DeviceName when the response carries no device.
            DeviceName = resp.Device?.Name ?? _api.DeviceName;
            IsLoggedIn = true;
            // The password is cleared after success and after API errors. It is not cleared in the
            // generic catch below.
            Password = string.Empty;
        }
        catch (ApiException ex)
        {
            IsLoggedIn = false;
            Password = string.Empty;
            // An unauthorized reply always gets the credential message, whatever its code.
            StatusMessage = ex.IsUnauthorized
                ? "Invalid school code, email, or password."
                : FriendlyMessage(ex);
            _logger.Warning(ex, "Device login failed ({Code})", ex.Code);
        }
        catch (Exception ex)
        {
            IsLoggedIn = false;
            StatusMessage = "Unexpected error during login.";
            _logger.Error(ex, "Device login failed unexpectedly");
        }
        finally
        {
            // Resetting IsBusy here also re-evaluates CanLogin, on every outcome.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        _cts.Cancel();
        var app = Application.Current;
        // Application.Current is null outside a running WPF application, hence the null check.
        app?.Dispatcher.BeginInvoke(() => app.Shutdown());
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        await _api.LogoutAsync(_cts.Token);
        ResetToLoggedOut("Signed out");
    }

    public void ForceLogout(string? message = null)
    {
        // A forced logout while already signed out is ignored unless it carries a message, which
        // is still shown.
        if (!IsLoggedIn && string.IsNullOrEmpty(message))
        {
            return;
        }

        ResetToLoggedOut(message);
    }

    private void ResetToLoggedOut(string? message)
    {
        IsLoggedIn = false;
        DeviceName = string.Empty;
        SchoolCode = string.Empty;
        // A null message leaves the previous StatusMessage in place.
        if (message is not null)
        {
            StatusMessage = message;
        }
    }

    /// <summary>
    /// A VALIDATION error prefers the server's own message text. Unknown codes fall back to the
    /// exception's Message.
    /// </summary>
    private static string FriendlyMessage(ApiException ex) => ex.Code switch
    {
        "AUTH_INVALID" => "Invalid school code, email, or password.",
        "SCOPE_DENIED" => "This key is not permitted for device sync.",
        "VALIDATION" => ex.Error?.Message ?? "The request was rejected (validation).",
        "RATE_LIMITED" => "Too many attempts. Please wait and try again.",
        "NETWORK" => "Cannot reach the server. Check your internet connection.",
        "INTERNAL" => "The server reported an error. Try again shortly.",
        _ => ex.Message,
    };
}
