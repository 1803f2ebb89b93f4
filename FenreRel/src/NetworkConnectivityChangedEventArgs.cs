/*
 * Event data holding a network-available flag and a message, both set only in the constructor and
 * read-only afterwards.
 */
namespace FenreRel.Models;

public class NetworkConnectivityChangedEventArgs : EventArgs
{
    public bool IsAvailable { get; }

    public string Message { get; }

    public NetworkConnectivityChangedEventArgs(bool isAvailable, string message)
    {
        IsAvailable = isAvailable;
        Message = message;
    }
}
