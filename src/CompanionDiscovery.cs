/*
 * Asks the server for the local player's living alpha companions in this world and saves a backup
 * for each one once its ZDO is loaded locally. Begin starts a round with a fresh token and the
 * current account scope. Update registers both RPCs on each new ZRoutedRpc instance, handles
 * pending IDs, and repeats the query every ten seconds until it is answered and drained. OnQuery,
 * on the server, matches the caller to its player ID, collects up to 32 matching ZDOs and replies.
 * OnReply accepts only the server's answer for the current token and scope. A host calls the
 * handlers directly.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AllaRio.CompanionTraining
{
    internal static class CompanionDiscovery
    {
        /// <summary>
        /// RPC names; client and server register and invoke the same strings.
        /// </summary>
        private const string Query = "AllaRio_CompanionDiscover_v1", Reply = "AllaRio_CompanionDiscovered_v1";
        /// <summary>
        /// Reflected access to ZDOMan's ZDO table so the server can scan every ZDO it holds.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
        /// <summary>
        /// IDs returned by the server whose backup has not been saved yet.
        /// </summary>
        private static readonly List<ZDOID> pending = new List<ZDOID>();
        /// <summary>
        /// registered remembers which ZRoutedRpc instance got the handlers, so a new instance is
        /// registered again.
        /// </summary>
        private static ZRoutedRpc registered; private static string token, scope; private static float nextRequest; private static bool awaiting;

        internal static void Begin()
        {
            // A new 32-character token per round ('N' format) lets OnReply reject answers to
            // earlier rounds.
            token = Guid.NewGuid().ToString("N"); scope = CompanionIdentity.Current; pending.Clear(); awaiting = true; nextRequest = 0f;
        }

        internal static void Update()
        {
            if (ZRoutedRpc.instance == null) return;
            if (!ReferenceEquals(registered, ZRoutedRpc.instance))
            {
                registered = ZRoutedRpc.instance;
                registered.Register<ZPackage>(Query, OnQuery); registered.Register<ZPackage>(Reply, OnReply);
            }
            // Cancel stale work when the account scope changes.
            if (!CompanionIdentity.Ready) return;
            // The scope changed since Begin, so pending IDs are dropped and no more queries go out
            // until Begin runs again.
            if (scope != CompanionIdentity.Current) { pending.Clear(); awaiting = false; return; }
            // Walks backwards so RemoveAt does not skip entries; IDs whose ZDO is not loaded yet
            // stay for a later frame.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                ZDO data = ZDOMan.instance?.GetZDO(pending[i]); if (data == null) continue;
                GameObject prefab = ZNetScene.instance?.GetPrefab(data.GetPrefab());
                // The ID is removed even when no prefab is found, so it is not retried.
                if (prefab) CompanionRecovery.SaveBackupData(data, CompanionTrainingPlugin.GetSpecies(prefab.transform));
                pending.RemoveAt(i);
            }
            // Keep asking until the server has answered and every returned companion is loaded.
            if ((!awaiting && pending.Count == 0) || Time.unscaledTime < nextRequest) return;
            nextRequest = Time.unscaledTime + 10f;
            ZPackage request = new ZPackage();
            // Writes world, player ID and token in the order OnQuery reads them.
            request.Write(CompanionIdentity.World); request.Write(Player.m_localPlayer.GetPlayerID()); request.Write(token);
            // On a host the package is rewound and handled directly with sender 0, which the
            // handlers treat as the local player.
            if (ZNet.instance.IsServer()) { request.SetPos(0); OnQuery(0L, request); }
            else registered.InvokeRoutedRPC(Query, request);
        }
        private static void OnQuery(long sender, ZPackage request)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            // The owner comes from the sending peer, not from the package; the packaged requester
            // must then equal it.
            long owner = sender == 0L ? (Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L) : (ZNet.instance.GetPeer(sender)?.m_playerID ?? 0L);
            if (owner == 0L) return;
            try
            {
                long world = request.ReadLong(), requester = request.ReadLong(); string requestToken = request.ReadString();
                // The token must be 32 characters, the length of an 'N'-format Guid.
                if (world != CompanionIdentity.World || requester != owner || requestToken.Length != 32) return;
                List<ZDOID> ids = new List<ZDOID>();
                foreach (ZDO zdo in Objects.Invoke(ZDOMan.instance).Values)
                {
                    // Skips ZDOs that belong to another player, are not marked alpha, or are
                    // marked dead.
                    if (zdo.GetLong(CharmBinding.OwnerKey, 0L) != owner || !zdo.GetBool(CharmBinding.AlphaKey) || zdo.GetBool("AllaRio.Companion.Dead")) continue;
                    ids.Add(zdo.m_uid);
                    // Refresh the ZDO for the requester only; do not flood unrelated peers.
                    if (sender != 0L) ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
                    // At most 32 IDs are sent, matching the cap OnReply enforces.
                    if (ids.Count == 32) break;
                }
                ZPackage response = new ZPackage();
                response.Write(world); response.Write(owner); response.Write(requestToken); response.Write(ids.Count);
                foreach (ZDOID id in ids) response.Write(id);
                if (sender == 0L) { response.SetPos(0); OnReply(0L, response); }
                else registered.InvokeRoutedRPC(sender, Reply, response);
            }
            catch (Exception exception) { CompanionTrainingPlugin.Log.LogWarning("[COMPANION] Discovery request rejected: " + exception.GetType().Name); }
        }
        private static void OnReply(long sender, ZPackage reply)
        {
            if (!CompanionIdentity.Ready || scope != CompanionIdentity.Current) return;
            // Only a reply from the server peer, or from sender 0 on a host, is accepted.
            long serverPeer = ZNet.instance.IsServer() ? 0L : (ZNet.instance.GetServerPeer()?.m_uid ?? 0L);
            if ((ZNet.instance.IsServer() && sender != 0L) || (!ZNet.instance.IsServer() && sender != serverPeer)) return;
            try
            {
                long world = reply.ReadLong(), owner = reply.ReadLong(); string replyToken = reply.ReadString(); int count = reply.ReadInt();
                // Replies for another world, another player or an older token, or with a count
                // outside 0 to 32, are dropped.
                if (world != CompanionIdentity.World || owner != Player.m_localPlayer.GetPlayerID() || replyToken != token || count < 0 || count > 32) return;
                List<ZDOID> ids = new List<ZDOID>();
                for (int i = 0; i < count; i++) ids.Add(reply.ReadZDOID());
                // The server's list is authoritative: reconcile with it, then resume recovery for the returned set.
                CompanionRecovery.ReconcileDiscovered(ids); pending.Clear(); pending.AddRange(ids); awaiting = false;
            }
            catch (Exception exception) { CompanionTrainingPlugin.Log.LogWarning("[COMPANION] Discovery reply rejected: " + exception.GetType().Name); }
        }
    }
}
