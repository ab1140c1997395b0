using System;
using System.Runtime.InteropServices;
using FishNet.Transporting;
using Steamworks;

namespace ValsaVan.Net;

public sealed partial class SteamSocketsTransport
{
    /// <summary>
    /// Copies a received message into the receive buffer and splits off the trailing channel byte
    /// that SendRaw appends. The segment stays valid only until the next receive.
    /// </summary>
    private bool TryCopy(SteamNetworkingMessage_t msg, out ArraySegment<byte> seg, out Channel ch)
    {
        seg = default;
        ch = Channel.Reliable;
        // Payload plus channel byte: anything shorter carries no channel (or no data pointer) and is dropped.
        if (msg.m_cbSize < 1 || msg.m_pData == IntPtr.Zero) return false;
        // The buffer only grows, at least doubling, so a run of large messages reallocates rarely.
        if (_recvBuffer.Length < msg.m_cbSize) _recvBuffer = new byte[Math.Max(msg.m_cbSize, _recvBuffer.Length * 2)];
        Marshal.Copy(msg.m_pData, _recvBuffer, 0, msg.m_cbSize);
        int payload = msg.m_cbSize - 1;
        // Only 0 is reliable, as in SendRaw; any other byte from the peer reads as unreliable.
        ch = _recvBuffer[payload] == (byte)Channel.Reliable ? Channel.Reliable : Channel.Unreliable;
        seg = new ArraySegment<byte>(_recvBuffer, 0, payload);
        // Counted as on the wire, channel byte included, matching BytesSent in SendRaw.
        BytesReceived += msg.m_cbSize;
        PacketsReceived++;
        return true;
    }
}
