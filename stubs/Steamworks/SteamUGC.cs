// Stand-in for Steamworks.NET: the UGC (Workshop) part, item state, subscribing and download info.
// No Workshop server exists here: a subscribed item waits for a download that never starts.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamUGC
    {
        private static readonly Dictionary<ulong, EItemState> _items = new();

        public static uint GetItemState(PublishedFileId_t nPublishedFileID)
        {
            SteamAPI.Need();
            return _items.TryGetValue(nPublishedFileID.m_PublishedFileId, out var s) ? (uint)s : 0u;
        }

        public static SteamAPICall_t SubscribeItem(PublishedFileId_t nPublishedFileID)
        {
            SteamAPI.Need();
            ulong id = nPublishedFileID.m_PublishedFileId;
            if (id != 0) Mark(id, EItemState.k_EItemStateSubscribed | EItemState.k_EItemStateDownloadPending);
            return new SteamAPICall_t(SteamAPI.NextCall());
        }

        /// <summary>
        /// bHighPriority is ignored here, whereas Steam uses it to move the download ahead of
        /// others.
        /// </summary>
        public static bool DownloadItem(PublishedFileId_t nPublishedFileID, bool bHighPriority)
        {
            SteamAPI.Need();
            ulong id = nPublishedFileID.m_PublishedFileId;
            if (id == 0) return false;
            Mark(id, EItemState.k_EItemStateDownloadPending);
            return true;
        }

        // Steam answers only for items with a download under way or done; nothing ever downloads here.
        public static bool GetItemDownloadInfo(PublishedFileId_t nPublishedFileID, out ulong punBytesDownloaded, out ulong punBytesTotal)
        {
            SteamAPI.Need();
            punBytesDownloaded = 0;
            punBytesTotal = 0;
            return _items.TryGetValue(nPublishedFileID.m_PublishedFileId, out var s)
                && (s & (EItemState.k_EItemStateDownloading | EItemState.k_EItemStateInstalled)) != 0;
        }

        private static void Mark(ulong id, EItemState bits)
        {
            _items.TryGetValue(id, out var s);
            _items[id] = s | bits;
        }
    }

    public struct PublishedFileId_t : IEquatable<PublishedFileId_t>
    {
        public ulong m_PublishedFileId;

        public PublishedFileId_t(ulong value) { m_PublishedFileId = value; }

        public static bool operator ==(PublishedFileId_t x, PublishedFileId_t y) => x.m_PublishedFileId == y.m_PublishedFileId;
        public static bool operator !=(PublishedFileId_t x, PublishedFileId_t y) => !(x == y);
        public bool Equals(PublishedFileId_t other) => this == other;
        public override bool Equals(object obj) => obj is PublishedFileId_t o && this == o;
        public override int GetHashCode() => m_PublishedFileId.GetHashCode();
        public override string ToString() => m_PublishedFileId.ToString();
    }

    [Flags]
    public enum EItemState
    {
        k_EItemStateNone = 0,
        k_EItemStateSubscribed = 1,
        k_EItemStateLegacyItem = 2,
        k_EItemStateInstalled = 4,
        k_EItemStateNeedsUpdate = 8,
        k_EItemStateDownloading = 16,
        k_EItemStateDownloadPending = 32,
    }
}
