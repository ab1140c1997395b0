/*
 * Starts a host and a guest NetworkManager, each on a LanTransport bound to one free loopback
 * port. It echoes an RvPacket from the guest to the host and back, checks that the guest's socket
 * is released when the host drops it, and then reads the refusals a raw LiteNetLib client gets for
 * a wrong key and an old version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FishNet.Managing;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using ValsaVan.Net;
using Xunit;

namespace ValsaVan.Tests;

// The FishNet envelope over the plug-in's LanTransport, joined over 127.0.0.1 as NetSession joins it.
public class TransportTests
{
    /// <summary>
    /// Runs one engine frame of 0.016 on each pass, calls each, then sleeps 5 ms until done holds.
    /// After timeoutMs it returns false instead of throwing, so each caller asserts with its own
    /// message.
    /// </summary>
    static bool Pump(Func<bool> done, Action each = null, int timeoutMs = 5000)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.ElapsedMilliseconds > timeoutMs) return false;
            EngineLoop.Frame(0.016f);
            each?.Invoke();
            Thread.Sleep(5);
        }
        return true;
    }

    static NetworkManager Node(string name)
    {
        var go = new GameObject(name);
        go.AddComponent<LanTransport>();
        return go.AddComponent<NetworkManager>();   // wakes with the LanTransport beside it
    }

    // What the host's LanTransport answers a raw LiteNetLib client sending this connect payload.
    static string Refusal(string key, int version)
    {
        string reason = null;
        var listener = new EventBasedNetListener();
        // Takes the string carried in the disconnect data when one can be read, and otherwise the
        // reason's name. Pump's result is ignored, so a timeout returns null.
        listener.PeerDisconnectedEvent += (_, info) =>
            reason = info.AdditionalData != null && info.AdditionalData.TryGetString(out var s) ? s : info.Reason.ToString();
        var raw = new NetManager(listener);
        raw.Start();
        var w = new NetDataWriter();
        // The connect payload is the key string, then the int version, then a ulong, in that
        // order.
        w.Put(key); w.Put(version); w.Put(76561198000000001UL);
        raw.Connect("127.0.0.1", LanTransport.Port, w);
        // PollEvents is passed as each so the listener's disconnect event fires on this thread
        // while pumping.
        Pump(() => reason != null, raw.PollEvents);
        raw.Stop();
        return reason;
    }

    // The sockets this process holds open.
    static int Sockets() => Directory.GetFiles("/proc/self/fd").Count(f => new FileInfo(f).LinkTarget?.StartsWith("socket:") == true);

    [Fact]
    public void LanCarriesPacketsBothWaysAndRefusesForeignClients()
    {
        RvSerializers.RegisterOnce();
        // Binding to port 0 lets the system pick a free port, and the probe is closed before the
        // host binds it.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            LanTransport.Port = (ushort)((IPEndPoint)probe.Client.LocalEndPoint).Port;
        var host = Node("host");
        var guest = Node("guest");
        try
        {
            (byte Kind, byte[] Bytes)? atHost = null, atGuest = null;
            host.ServerManager.RegisterBroadcast<RvPacket>((conn, p, ch) =>
            {
                // ToArray copies the bytes, so the recorded value no longer points into the
                // segment the handler was given.
                atHost = (p.Kind, p.Data.ToArray());
                host.ServerManager.Broadcast(conn, p);   // straight back, from the transport's buffer
            });
            guest.ClientManager.RegisterBroadcast<RvPacket>((p, ch) => atGuest = (p.Kind, p.Data.ToArray()));

            Assert.True(host.ServerManager.StartConnection());
            // The baseline is taken while the host listens but before the guest connects, so the
            // check after the drop shows the guest's socket was closed.
            int sockets = Sockets();
            guest.TransportManager.Transport.SetClientAddress("127.0.0.1");
            Assert.True(guest.ClientManager.StartConnection());
            Assert.True(Pump(() => guest.ClientManager.Connection.IsActive), "the guest never joined");
            Assert.True(host.ServerManager.Clients.ContainsKey(guest.ClientManager.Connection.ClientId));

            var body = new byte[3000];
            new System.Random(5).NextBytes(body);
            // Offset 7 checks that the segment's offset is honoured, and 2900 bytes is more than
            // one 1500-byte Ethernet frame holds.
            guest.ClientManager.Broadcast(new RvPacket { Kind = 42, Data = new ArraySegment<byte>(body, 7, 2900) });
            // Waiting for the echo is enough, because the host's handler sets atHost before it
            // broadcasts back.
            Assert.True(Pump(() => atGuest != null), "no echo came back");
            var sent = body.Skip(7).Take(2900).ToArray();
            Assert.Equal(42, atHost.Value.Kind);
            Assert.Equal(sent, atHost.Value.Bytes);
            Assert.Equal(42, atGuest.Value.Kind);
            Assert.Equal(sent, atGuest.Value.Bytes);

            // The host closes the guest's connection: the guest's socket goes with it.
            host.TransportManager.Transport.StopConnection(guest.ClientManager.Connection.ClientId, true);
            Assert.True(Pump(() => !guest.ClientManager.Started), "the guest was not dropped");
            Assert.Equal(sockets, Sockets());

            // These calls run while the host still listens, since Refusal connects to it.
            Assert.Equal("Not a ValsaVan LAN client.", Refusal("Some-Other-Game", 8));
            Assert.StartsWith("Version mismatch", Refusal(LanTransport.ConnectKey, 7));
        }
        finally
        {
            // Teardown runs even after a failed assert, so neither connection nor object outlives
            // the test.
            guest.ClientManager.StopConnection();
            host.ServerManager.StopConnection(true);
            UnityEngine.Object.DestroyImmediate(guest.gameObject);
            UnityEngine.Object.DestroyImmediate(host.gameObject);
        }
    }
}
