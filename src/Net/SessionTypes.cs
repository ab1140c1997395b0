/*
 * Session phases from offline through lobby and loading to in game, plus lobby visibility choices.
 */
using FishNet.Managing;
using UnityEngine;
using ValsaVan.Net;
using ValsaVan.Security;
using ValsaVan.Sync;

namespace ValsaVan.Net
{
    public enum Phase { Offline, Lobby, Loading, InGame }

    public enum Visibility { Public, FriendsOnly, InviteOnly, Lan }
}
