using System.Net.NetworkInformation;

namespace SchoolBell.Windows.Services;

/// <summary>
/// Network availability as the OS reports it.
/// </summary>
public class ConnectivityService : IConnectivityService
{
    public ConnectivityService()
    {
        IsOnline = NetworkInterface.GetIsNetworkAvailable();
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
    }

    public bool IsOnline { get; private set; }

    public event EventHandler<bool>? ConnectivityChanged;

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        IsOnline = e.IsAvailable;
        ConnectivityChanged?.Invoke(this, e.IsAvailable);
    }
}
