/*
 * Holds one lobby entry shown in a browser list, either from an online listing or a LAN reply with
 * its Address, and decides whether it can be joined.
 */
using System;
using System.Collections.Generic;
using LiteNetLib;
using LiteNetLib.Utils;
using MEC;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
namespace ValsaVan.Net {

public sealed class LobbyRow {
  public string Name = "", Host = "", Map = "", Mode = "", Bots = "", State = "";
  public ulong Id;
  public int Players, Max, Version, CycleMaps, PingMs = -1;
  public bool Password, Jip, Lan;
  public string Address = "";             // LAN rows: ip:port of the reply
  public string MapModTitle = "";         // which owned workshop package the map lives in, "" if unknown
  public ulong MapWorkshop;               // the map's workshop item
  public int ModCount;                    // packages the host has enabled
  public List<WsItem> Mods = new List<WsItem>();
  /// <summary>
  /// Needs a matching protocol version and a free slot; in-game lobbies also need join-in-progress,
  /// so "ingame" with Jip false is never joinable.
  /// </summary>
  public bool Joinable
    => (State == "lobby"
        || (State == "ingame" && Jip))
       && Players < Max && Version == ValsaVanPlugin.ProtocolVersion;
}
}
