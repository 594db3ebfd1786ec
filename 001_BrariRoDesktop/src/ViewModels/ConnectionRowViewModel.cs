/*
 * Holds the display state of one network connection for the process tree, copied from a
 * ConnectionSnapshot. Identity fields are fixed at construction, and every other field is
 * refreshed through ApplySnapshot. Each setter raises a change notification only when its value
 * differs, so repeated snapshots update only what changed. Byte counts are kept both as raw
 * numbers and as text formatted by DashboardViewModel.FormatBytes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BrariRo.Shared.Models;

namespace BrariRo.Desktop.ViewModels;

/// <summary>
/// A flat row in the expandable process tree, representing a single connection.
/// </summary>
public sealed class ConnectionRowViewModel : ObservableObject
{
    /// <summary>
    /// The key the parent process row uses to match incoming snapshots to this row, so it never
    /// changes after construction.
    /// </summary>
    public string Id { get; }
    public string Protocol { get; }
    public string LocalAddress { get => _localAddress; private set => SetProperty(ref _localAddress, value); }
    public ushort LocalPort { get => _localPort; private set => SetProperty(ref _localPort, value); }
    public string RemoteAddress { get => _remoteAddress; private set => SetProperty(ref _remoteAddress, value); }
    public ushort RemotePort { get => _remotePort; private set => SetProperty(ref _remotePort, value); }
    public string State { get => _state; private set => SetProperty(ref _state, value); }
    public uint Pid { get => _pid; private set => SetProperty(ref _pid, value); }
    public string ProcessName { get => _processName; private set => SetProperty(ref _processName, value); }
    public string ProcessPath { get => _processPath; private set => SetProperty(ref _processPath, value); }
    public string Direction { get => _direction; private set => SetProperty(ref _direction, value); }
    public string BytesSent { get => _bytesSent; private set => SetProperty(ref _bytesSent, value); }
    public string BytesReceived { get => _bytesReceived; private set => SetProperty(ref _bytesReceived, value); }

    /// <summary>
    /// The unformatted byte counts, stored next to the formatted BytesSent and BytesReceived
    /// strings.
    /// </summary>
    public long RawBytesSent { get => _rawBytesSent; private set => SetProperty(ref _rawBytesSent, value); }
    public long RawBytesReceived { get => _rawBytesReceived; private set => SetProperty(ref _rawBytesReceived, value); }

    private ushort _localPort;
    private ushort _remotePort;
    private uint _pid;
    private long _rawBytesSent;
    private long _rawBytesReceived;

    public string Remote => $"{RemoteAddress}:{RemotePort}";
    public string Local  => $"{LocalAddress}:{LocalPort}";

    private string _localAddress = "", _remoteAddress = "", _state = "", _processName = "", _processPath = "", _direction = "", _bytesSent = "", _bytesReceived = "";

    /// <summary>
    /// Only Id and Protocol are taken here; every other field is filled by the same ApplySnapshot
    /// path that later updates use.
    /// </summary>
    public ConnectionRowViewModel(ConnectionSnapshot c)
    {
        Id = c.Id;
        Protocol = c.Protocol;
        ApplySnapshot(c);
    }

    /// <summary>
    /// Overwrites all mutable fields from the snapshot. A field holding an equal value raises no
    /// notification.
    /// </summary>
    public void ApplySnapshot(ConnectionSnapshot c)
    {
        LocalAddress = c.LocalAddress;
        LocalPort = c.LocalPort;
        RemoteAddress = c.RemoteAddress;
        RemotePort = c.RemotePort;
        State = c.State;
        Pid = c.Pid;
        ProcessName = c.ProcessName;
        ProcessPath = c.ProcessPath;
        Direction = c.Direction;
        RawBytesSent = c.BytesSent;
        RawBytesReceived = c.BytesReceived;
        // Formatted from the snapshot's raw count, so the text and the raw value always come from
        // the same snapshot.
        BytesSent = DashboardViewModel.FormatBytes(c.BytesSent);
        BytesReceived = DashboardViewModel.FormatBytes(c.BytesReceived);
    }
}
