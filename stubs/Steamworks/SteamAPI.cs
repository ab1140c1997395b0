// Stand-in for Steamworks.NET: SteamAPI start-up and callback dispatch, CSteamID, call handles,
// EResult and Constants. The Steam service lives inside this process (see SteamStandIn).
using System;
using System.Collections.Generic;

namespace Steamworks
{
    /// <summary>The stand-in's own control (not in Steamworks.NET): the host program sets the
    /// local user from its command line before SteamAPI.Init. SteamId 0 = Steam is not running.</summary>
    public static class SteamStandIn
    {
        public static ulong SteamId;
        public static string PersonaName;
    }

    public static class SteamAPI
    {
        private static bool _initialized;
        private static readonly Queue<Action> _pending = new();
        private static ulong _lastCall;

        public static bool Init()
        {
            _initialized = SteamStandIn.SteamId != 0;
            return _initialized;
        }

        public static void RunCallbacks()
        {
            if (!_initialized) return;
            // Only what was queued before this call runs; anything posted meanwhile waits for the next one.
            for (int n = _pending.Count; n > 0 && _pending.Count > 0; n--) _pending.Dequeue()();
        }

        public static void Shutdown()
        {
            _initialized = false;
            _pending.Clear();
            SteamMatchmaking.Reset();
            SteamNetworkingSockets.Reset();
            SteamUser.Reset();
        }

        // Every API call made before Init throws, as in Steamworks.NET.
        internal static void Need()
        {
            if (!_initialized) throw new InvalidOperationException("Steamworks is not initialized.");
        }

        internal static void Post(Action a) => _pending.Enqueue(a);
        internal static ulong NextCall() => ++_lastCall;
    }

    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> _live = new();
        private DispatchDelegate _func;

        public static Callback<T> Create(DispatchDelegate func)
        {
            var c = new Callback<T> { _func = func };
            _live.Add(c);
            return c;
        }

        public void Dispose() => _live.Remove(this);

        // Hands a callback to everyone registered for it; the service calls this from RunCallbacks.
        internal static void Dispatch(T param)
        {
            foreach (var c in _live.ToArray()) if (_live.Contains(c)) c._func?.Invoke(param);
        }
    }

    public sealed class CallResult<T> : IDisposable
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private static readonly Dictionary<ulong, CallResult<T>> _waiting = new();
        private APIDispatchDelegate _func;
        private ulong _call;

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T> { _func = func };

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) _func = func;
            Cancel();
            _call = hAPICall.m_SteamAPICall;
            if (_call != 0) _waiting[_call] = this;
        }

        public void Cancel()
        {
            if (_call != 0 && _waiting.TryGetValue(_call, out var w) && w == this) _waiting.Remove(_call);
            _call = 0;
        }

        public void Dispose() => Cancel();

        // Starts an asynchronous call: the answer is worked out and handed to whoever Set this
        // call's handle on the next RunCallbacks.
        internal static SteamAPICall_t Start(Func<T> answer)
        {
            ulong call = SteamAPI.NextCall();
            SteamAPI.Post(() =>
            {
                var result = answer();
                if (_waiting.Remove(call, out var w)) { w._call = 0; w._func?.Invoke(result, false); }
            });
            return new SteamAPICall_t(call);
        }
    }

    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);
        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }

        public static bool operator ==(SteamAPICall_t x, SteamAPICall_t y) => x.m_SteamAPICall == y.m_SteamAPICall;
        public static bool operator !=(SteamAPICall_t x, SteamAPICall_t y) => !(x == y);
        public bool Equals(SteamAPICall_t other) => this == other;
        public override bool Equals(object obj) => obj is SteamAPICall_t o && this == o;
        public override int GetHashCode() => m_SteamAPICall.GetHashCode();
        public override string ToString() => m_SteamAPICall.ToString();
    }

    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID) { m_SteamID = ulSteamID; }

        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID o && Equals(o);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }

    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultNoConnection = 3,
        k_EResultInvalidParam = 8,
        k_EResultInvalidState = 11,
        k_EResultLimitExceeded = 25,
        k_EResultIgnored = 41,
    }

    public static class Constants
    {
        public const int k_nSteamNetworkingSend_UnreliableNoDelay = 5;
        public const int k_nSteamNetworkingSend_Reliable = 8;
        public const int k_nSteamNetworkingSend_ReliableNoNagle = 9;
        public const int k_cbMaxSteamNetworkingSocketsMessageSizeSend = 512 * 1024;
    }
}
