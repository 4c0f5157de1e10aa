/*
 * Holds a webcast-switch request's identity and outcome fields, and a record of one broadcast with
 * its JSON and client counts.
 */
using System;

namespace Barrage.Desktop.Presentation;

public sealed class SwitchWebcastRequestedEventArgs : EventArgs
{
    /// <summary>
    /// An omitted connectionId leaves ConnectionId as Guid.Empty.
    /// </summary>
    public SwitchWebcastRequestedEventArgs(string userName, string key, Guid connectionId = default)
    {
        UserName = userName;
        Key = key;
        ConnectionId = connectionId;
    }
    public string UserName { get; }
    public string Key { get; }
    public Guid ConnectionId { get; }
    public int PeerPort { get; init; }
    public object? ResultData { get; set; }
    public bool IsObserver { get; set; }
}

/// <summary>
/// AcceptedClientCount counts the clients that accepted this broadcast, out of TotalClientCount.
/// </summary>
public sealed record BroadcastRecord(object Payload, string Json, int AcceptedClientCount, int TotalClientCount, DateTimeOffset At);
