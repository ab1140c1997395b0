/*
 * Registers FishNet serializer delegates for RvPacket and three broadcast types. A static flag
 * makes repeat calls to RegisterOnce do nothing. Each writer's field order is matched by its
 * reader.
 */
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Serializing;

namespace ValsaVan.Net;

public static class RvSerializers
{
    private static bool _done;

    public static void RegisterOnce()
    {
        if (_done) return;
        _done = true;
        // A packet goes as one kind byte followed by its data segment with a size prefix.
        GenericWriter<RvPacket>.SetWrite(static (w, p) => { w.WriteUInt8Unpacked(p.Kind); w.WriteArraySegmentAndSize(p.Data); });
        GenericReader<RvPacket>.SetRead(static r => { byte kind = r.ReadUInt8Unpacked(); return new RvPacket { Kind = kind, Data = r.ReadArraySegmentAndSize() }; });
        // This broadcast has no fields, so nothing is written and reading yields the default
        // value.
        GenericWriter<EmptyStartScenesBroadcast>.SetWrite(static (w, _) => { });
        GenericReader<EmptyStartScenesBroadcast>.SetRead(static _ => default);
        GenericWriter<ClientConnectionChangeBroadcast>.SetWrite(static (w, p) => { w.WriteUInt8Unpacked((byte)(p.Connected ? 1 : 0)); w.WriteInt32(p.Id); });
        GenericReader<ClientConnectionChangeBroadcast>.SetRead(static r => new ClientConnectionChangeBroadcast { Connected = r.ReadUInt8Unpacked() != 0, Id = r.ReadInt32() });
        // A null Values list is sent as count 0 and read back as an empty list.
        GenericWriter<ConnectedClientsBroadcast>.SetWrite(static (w, p) => { var v = p.Values; int n = v == null ? 0 : v.Count; w.WriteInt32(n); for (int i = 0; i < n; i++) w.WriteInt32(v[i]); });
        GenericReader<ConnectedClientsBroadcast>.SetRead(static r => { int n = r.ReadInt32(); var list = new System.Collections.Generic.List<int>(); for (int i = 0; i < n; i++) list.Add(r.ReadInt32()); return new ConnectedClientsBroadcast { Values = list }; });
    }
}
