/*
 * Abstract FishNet transport base that adds traffic counters, per-connection identity, ping,
 * send-status and loss queries, and a last-disconnect reason that subclasses set.
 */
using System;
using FishNet.Transporting;

namespace ValsaVan.Net;

public abstract class RvTransport : Transport
{
    public long BytesSent, BytesReceived, PacketsSent, PacketsReceived, SendFailures;
    public abstract string KindName { get; }
    public abstract bool IdentityVerified { get; }
    public abstract ulong GetConnectionSteamId(int connectionId);
    public abstract bool GetSendStatus(int connectionId, out int sendRateBps, out int pendingBytes);

    // Why the most recent client disconnect happened, when known. Empty when unknown.
    public string LastClientDisconnectReason { get; protected set; } = string.Empty;

    /// <summary>
    /// Subclasses that do not override this report -1.
    /// </summary>
    public virtual int GetLossPercent(int connectionId, bool asServer) => -1;
    public abstract int GetPingMs(int connectionId, bool asServer);

    /// <summary>
    /// Static, so one value is shared by every transport; it is null until assigned.
    /// </summary>
    public static Func<ulong, bool> AccessGate;
}
