/*
 * Defines the three named connection states: Idle, Online and Offline.
 */
using Microsoft.Extensions.Hosting;

namespace SchoolBell.Windows.Helpers;

public enum ConnectionState
{
    Idle,
    Online,
    Offline
}
