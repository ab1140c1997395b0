// Stand-in for Steamworks.NET: SteamNetworkingSockets (P2P listen sockets, connections, poll
// groups, messages), SteamNetworkingUtils and their handle and data types. Everything lives in
// this process: connecting to an id that listens here works, any other id fails as Steam reports it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Steamworks
{
    public static class SteamNetworkingSockets
    {
        private sealed class Conn
        {
            public uint Handle;
            public Conn Peer;
            public uint Listen;        // the listen socket it came in on, 0 on the connecting side
            public ulong Remote;
            public uint PollGroup;
            public ESteamNetworkingConnectionState State;
            public string EndDebug = string.Empty;
            public long LastMessageNumber;
            public readonly Queue<IntPtr> Inbox = new();
        }

        private sealed class ListenSocket
        {
            public ulong Owner;
            public int VirtualPort;
        }

        private const string NoAnswer = "Timed out attempting to connect";
        private const int SendRateBytesPerSecond = 256 * 1024;

        private static uint _lastHandle;
        private static readonly Dictionary<uint, Conn> _conns = new();
        private static readonly Dictionary<uint, ListenSocket> _listens = new();
        private static readonly HashSet<uint> _pollGroups = new();

        internal static void Reset()
        {
            foreach (var c in _conns.Values) FreeInbox(c);
            _conns.Clear();
            _listens.Clear();
            _pollGroups.Clear();
        }

        private static Conn Find(HSteamNetConnection h)
        {
            SteamAPI.Need();
            return _conns.TryGetValue(h.m_HSteamNetConnection, out var c) ? c : null;
        }

        private static void FreeInbox(Conn c)
        {
            while (c.Inbox.Count > 0) Marshal.FreeHGlobal(c.Inbox.Dequeue());
        }

        // Tells the app about a state change on the next RunCallbacks, unless it has closed the handle by then.
        private static void Report(Conn c)
        {
            var cb = new SteamNetConnectionStatusChangedCallback_t { m_hConn = new HSteamNetConnection(c.Handle) };
            cb.m_info.m_identityRemote.SetSteamID(new CSteamID(c.Remote));
            cb.m_info.m_hListenSocket = new HSteamListenSocket(c.Listen);
            cb.m_info.m_eState = c.State;
            cb.m_info.m_szEndDebug = c.EndDebug;
            SteamAPI.Post(() =>
            {
                if (_conns.ContainsKey(c.Handle)) Callback<SteamNetConnectionStatusChangedCallback_t>.Dispatch(cb);
            });
        }

        /// <summary>
        /// nOptions and pOptions are ignored, so no configuration value takes effect, whereas Steam
        /// applies these values to the new listen socket.
        /// </summary>
        public static HSteamListenSocket CreateListenSocketP2P(int nLocalVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
        {
            SteamAPI.Need();
            uint h = ++_lastHandle;
            _listens[h] = new ListenSocket { Owner = SteamStandIn.SteamId, VirtualPort = nLocalVirtualPort };
            return new HSteamListenSocket(h);
        }

        public static bool CloseListenSocket(HSteamListenSocket hSocket)
        {
            SteamAPI.Need();
            if (!_listens.Remove(hSocket.m_HSteamListenSocket)) return false;
            // Connections accepted through the socket close with it; their peers are told.
            foreach (var c in new List<Conn>(_conns.Values))
                if (c.Listen == hSocket.m_HSteamListenSocket)
                    CloseConnection(new HSteamNetConnection(c.Handle), 0, "Listen socket closed", false);
            return true;
        }

        /// <summary>
        /// As with listen sockets, nOptions and pOptions are ignored here, while Steam applies them
        /// to the outgoing connection.
        /// </summary>
        public static HSteamNetConnection ConnectP2P(ref SteamNetworkingIdentity identityRemote, int nRemoteVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
        {
            SteamAPI.Need();
            ulong target = identityRemote.GetSteamID().m_SteamID;
            var c = new Conn { Handle = ++_lastHandle, Remote = target, State = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting };
            _conns[c.Handle] = c;
            Report(c);

            uint listen = 0;
            foreach (var kv in _listens)
                if (kv.Value.Owner == target && kv.Value.VirtualPort == nRemoteVirtualPort) { listen = kv.Key; break; }
            if (listen == 0)
            {
                // Nobody answers: the attempt ends one RunCallbacks after it was reported as connecting.
                SteamAPI.Post(() =>
                {
                    if (!_conns.ContainsKey(c.Handle) || c.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting) return;
                    c.State = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally;
                    c.EndDebug = NoAnswer;
                    Report(c);
                });
                return new HSteamNetConnection(c.Handle);
            }

            // The listening side sees an incoming connection that it has to accept.
            var s = new Conn
            {
                Handle = ++_lastHandle, Peer = c, Listen = listen, Remote = SteamStandIn.SteamId,
                State = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting,
            };
            c.Peer = s;
            _conns[s.Handle] = s;
            Report(s);
            return new HSteamNetConnection(c.Handle);
        }

        public static EResult AcceptConnection(HSteamNetConnection hConn)
        {
            var s = Find(hConn);
            if (s == null || s.Listen == 0) return EResult.k_EResultInvalidParam;
            if (s.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting || s.Peer == null)
                return EResult.k_EResultInvalidState;
            s.State = s.Peer.State = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected;
            Report(s);
            Report(s.Peer);
            return EResult.k_EResultOK;
        }

        /// <summary>
        /// nReason is dropped: the peer's callback carries only the debug text, while Steam also
        /// hands the reason code to the peer as the end reason.
        /// </summary>
        public static bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger)
        {
            var c = Find(hPeer);
            if (c == null) return false;
            _conns.Remove(c.Handle);
            FreeInbox(c);
            var p = c.Peer;
            if (p != null && _conns.ContainsKey(p.Handle))
            {
                p.Peer = null;
                p.State = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer;
                p.EndDebug = pszDebug ?? string.Empty;
                // With linger the peer hears of the close one RunCallbacks later, after it has
                // had a chance to read what was sent just before it.
                if (bEnableLinger) SteamAPI.Post(() => Report(p));
                else Report(p);
            }
            return true;
        }

        public static HSteamNetPollGroup CreatePollGroup()
        {
            SteamAPI.Need();
            uint h = ++_lastHandle;
            _pollGroups.Add(h);
            return new HSteamNetPollGroup(h);
        }

        public static bool DestroyPollGroup(HSteamNetPollGroup hPollGroup)
        {
            SteamAPI.Need();
            if (!_pollGroups.Remove(hPollGroup.m_HSteamNetPollGroup)) return false;
            foreach (var c in _conns.Values)
                if (c.PollGroup == hPollGroup.m_HSteamNetPollGroup) c.PollGroup = 0;
            return true;
        }

        public static bool SetConnectionPollGroup(HSteamNetConnection hConn, HSteamNetPollGroup hPollGroup)
        {
            var c = Find(hConn);
            uint g = hPollGroup.m_HSteamNetPollGroup;
            if (c == null || (g != 0 && !_pollGroups.Contains(g))) return false;
            c.PollGroup = g;
            return true;
        }

        /// <summary>
        /// nSendFlags is ignored, so every message reaches the peer's inbox whole and in order,
        /// reliable or not; Steam uses these flags to choose reliability and batching.
        /// </summary>
        public static EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, int nSendFlags, out long pOutMessageNumber)
        {
            pOutMessageNumber = 0;
            var c = Find(hConn);
            if (c == null || cbData > Constants.k_cbMaxSteamNetworkingSocketsMessageSizeSend) return EResult.k_EResultInvalidParam;
            if (c.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting) return EResult.k_EResultInvalidState;
            if (c.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected || c.Peer == null) return EResult.k_EResultNoConnection;

            // One unmanaged block: the message struct, then its bytes; Release frees both at once.
            int header = Marshal.SizeOf<SteamNetworkingMessage_t>();
            IntPtr block = Marshal.AllocHGlobal(header + (int)cbData);
            byte[] bytes = new byte[cbData];
            if (cbData > 0) Marshal.Copy(pData, bytes, 0, (int)cbData);
            Marshal.Copy(bytes, 0, block + header, (int)cbData);
            var msg = new SteamNetworkingMessage_t
            {
                m_pData = block + header,
                m_cbSize = (int)cbData,
                m_conn = new HSteamNetConnection(c.Peer.Handle),
            };
            Marshal.StructureToPtr(msg, block, false);
            c.Peer.Inbox.Enqueue(block);
            pOutMessageNumber = ++c.LastMessageNumber;
            return EResult.k_EResultOK;
        }

        public static EResult FlushMessagesOnConnection(HSteamNetConnection hConn)
        {
            // Sends are delivered at once, so there is never anything left to flush.
            return Find(hConn) != null ? EResult.k_EResultOK : EResult.k_EResultInvalidParam;
        }

        public static int ReceiveMessagesOnConnection(HSteamNetConnection hConn, IntPtr[] ppOutMessages, int nMaxMessages)
        {
            var c = Find(hConn);
            if (c == null) return -1;
            return Take(c, ppOutMessages, 0, Math.Min(nMaxMessages, ppOutMessages.Length));
        }

        public static int ReceiveMessagesOnPollGroup(HSteamNetPollGroup hPollGroup, IntPtr[] ppOutMessages, int nMaxMessages)
        {
            SteamAPI.Need();
            if (!_pollGroups.Contains(hPollGroup.m_HSteamNetPollGroup)) return -1;
            int max = Math.Min(nMaxMessages, ppOutMessages.Length), n = 0;
            foreach (var c in _conns.Values)
                if (c.PollGroup == hPollGroup.m_HSteamNetPollGroup) n += Take(c, ppOutMessages, n, max - n);
            return n;
        }

        private static int Take(Conn c, IntPtr[] into, int at, int max)
        {
            int n = 0;
            while (n < max && c.Inbox.Count > 0) into[at + n++] = c.Inbox.Dequeue();
            return n;
        }

        /// <summary>
        /// nLanes and pLanes are never read or written, where Steam fills the status of each lane
        /// requested; ping, send rate and pending bytes here are fixed values rather than measured
        /// ones.
        /// </summary>
        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus, int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes)
        {
            var c = Find(hConn);
            if (c == null) return EResult.k_EResultNoConnection;
            // In-process: no delay and nothing ever waits to be sent.
            pStatus.m_eState = c.State;
            pStatus.m_nPing = 0;
            pStatus.m_nSendRateBytesPerSecond = SendRateBytesPerSecond;
            pStatus.m_cbPendingUnreliable = 0;
            pStatus.m_cbPendingReliable = 0;
            return EResult.k_EResultOK;
        }
    }

    public static class SteamNetworkingUtils
    {
        public static void InitRelayNetworkAccess()
        {
            // In-process connections need no relay; only the Init check remains.
            SteamAPI.Need();
        }
    }

    public struct HSteamNetConnection : IEquatable<HSteamNetConnection>
    {
        public static readonly HSteamNetConnection Invalid = new HSteamNetConnection(0);
        public uint m_HSteamNetConnection;

        public HSteamNetConnection(uint value) { m_HSteamNetConnection = value; }

        public static bool operator ==(HSteamNetConnection x, HSteamNetConnection y) => x.m_HSteamNetConnection == y.m_HSteamNetConnection;
        public static bool operator !=(HSteamNetConnection x, HSteamNetConnection y) => !(x == y);
        public bool Equals(HSteamNetConnection other) => this == other;
        public override bool Equals(object obj) => obj is HSteamNetConnection o && this == o;
        public override int GetHashCode() => m_HSteamNetConnection.GetHashCode();
        public override string ToString() => m_HSteamNetConnection.ToString();
    }

    public struct HSteamListenSocket : IEquatable<HSteamListenSocket>
    {
        public static readonly HSteamListenSocket Invalid = new HSteamListenSocket(0);
        public uint m_HSteamListenSocket;

        public HSteamListenSocket(uint value) { m_HSteamListenSocket = value; }

        public static bool operator ==(HSteamListenSocket x, HSteamListenSocket y) => x.m_HSteamListenSocket == y.m_HSteamListenSocket;
        public static bool operator !=(HSteamListenSocket x, HSteamListenSocket y) => !(x == y);
        public bool Equals(HSteamListenSocket other) => this == other;
        public override bool Equals(object obj) => obj is HSteamListenSocket o && this == o;
        public override int GetHashCode() => m_HSteamListenSocket.GetHashCode();
        public override string ToString() => m_HSteamListenSocket.ToString();
    }

    public struct HSteamNetPollGroup : IEquatable<HSteamNetPollGroup>
    {
        public static readonly HSteamNetPollGroup Invalid = new HSteamNetPollGroup(0);
        public uint m_HSteamNetPollGroup;

        public HSteamNetPollGroup(uint value) { m_HSteamNetPollGroup = value; }

        public static bool operator ==(HSteamNetPollGroup x, HSteamNetPollGroup y) => x.m_HSteamNetPollGroup == y.m_HSteamNetPollGroup;
        public static bool operator !=(HSteamNetPollGroup x, HSteamNetPollGroup y) => !(x == y);
        public bool Equals(HSteamNetPollGroup other) => this == other;
        public override bool Equals(object obj) => obj is HSteamNetPollGroup o && this == o;
        public override int GetHashCode() => m_HSteamNetPollGroup.GetHashCode();
        public override string ToString() => m_HSteamNetPollGroup.ToString();
    }

    /// <summary>
    /// Holds only a SteamID64, unlike Steam's identity, which also records its identity type and
    /// can hold kinds of identity other than a Steam ID.
    /// </summary>
    public struct SteamNetworkingIdentity
    {
        private ulong m_steamID64;

        public void SetSteamID(CSteamID steamID) { m_steamID64 = steamID.m_SteamID; }
        public CSteamID GetSteamID() => new CSteamID(m_steamID64);
    }

    /// <summary>
    /// Empty here, unlike Steam's struct, which carries a configuration value together with its
    /// data type.
    /// </summary>
    public struct SteamNetworkingConfigValue_t
    {
    }

    // The leading fields of Steam's message layout; the stand-in sends nothing else.
    [StructLayout(LayoutKind.Sequential)]
    public struct SteamNetworkingMessage_t
    {
        public IntPtr m_pData;
        public int m_cbSize;
        public HSteamNetConnection m_conn;

        public static void Release(IntPtr pointer)
        {
            if (pointer != IntPtr.Zero) Marshal.FreeHGlobal(pointer);
        }
    }

    public struct SteamNetConnectionInfo_t
    {
        public SteamNetworkingIdentity m_identityRemote;
        public HSteamListenSocket m_hListenSocket;
        public ESteamNetworkingConnectionState m_eState;
        public string m_szEndDebug { get; set; }
    }

    public struct SteamNetConnectionStatusChangedCallback_t
    {
        public HSteamNetConnection m_hConn;
        public SteamNetConnectionInfo_t m_info;
    }

    public struct SteamNetConnectionRealTimeStatus_t
    {
        public ESteamNetworkingConnectionState m_eState;
        public int m_nPing;
        public int m_nSendRateBytesPerSecond;
        public int m_cbPendingUnreliable;
        public int m_cbPendingReliable;
    }

    /// <summary>
    /// Empty here, while Steam's lane status reports queued byte counts and queue time for the
    /// lane.
    /// </summary>
    public struct SteamNetConnectionRealTimeLaneStatus_t
    {
    }

    public enum ESteamNetworkingConnectionState
    {
        k_ESteamNetworkingConnectionState_None = 0,
        k_ESteamNetworkingConnectionState_Connecting = 1,
        k_ESteamNetworkingConnectionState_Connected = 3,
        k_ESteamNetworkingConnectionState_ClosedByPeer = 4,
        k_ESteamNetworkingConnectionState_ProblemDetectedLocally = 5,
    }
}
