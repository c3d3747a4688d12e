/*
 * Carries companion recall requests to the server through routed RPCs and applies them there
 * against shared ZDO state. RequestRecall packs the companion id, a position, the anchor id and a
 * beacon flag. A hosting server applies the request directly; a client sends it, and the server
 * handles it in OnRecall using the sender's peer player id. ApplyRecall checks ownership and the
 * anchor, finds free ground near the anchor, takes ZDO ownership, moves the companion and records
 * the anchor, and the result text is then shown to the requester.
 */
using UnityEngine;

namespace AllaRio.CompanionTraining;

internal static class CompanionNetwork
{
    private const string RecallRpc = "AllaRio_CompanionRecall_v1";
    private const string RecallResultRpc = "AllaRio_CompanionRecallResult_v1";
    /// <summary>
    /// Holds the ZRoutedRpc instance the handlers are registered on; comparing it with the current
    /// instance makes a new session's instance get registered again.
    /// </summary>
    private static ZRoutedRpc registered;

    internal static void RequestDiscovery() => CompanionDiscovery.Begin();

    internal static void EnsureRegistered()
    {
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
        registered = ZRoutedRpc.instance;
        registered.Register<ZPackage>(RecallRpc, OnRecall);
        registered.Register<bool, string>(RecallResultRpc, OnRecallResult);
        CompanionTrainingPlugin.Log.LogInfo("[COMPANION-NET] Secure server recall RPC registered.");
    }

    internal static void RequestRecall(ZDOID companion, Vector3 target, ZDOID anchor, bool beacon)
    {
        EnsureRegistered();
        if (registered == null) return;
        var package = new ZPackage();
        package.Write(companion); package.Write(target); package.Write(anchor); package.Write(beacon);
        // On the host, the package is rewound and read back locally with the local player as
        // owner, and the result is shown directly instead of being routed.
        if (ZNet.instance && ZNet.instance.IsServer())
        {
            package.SetPos(0);
            var ownerId = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
            var accepted = ApplyRecall(ownerId, package, out var message);
            OnRecallResult(0, accepted, message);
        }
        else registered.InvokeRoutedRPC(RecallRpc, package);
    }

    private static void OnRecall(long sender, ZPackage package)
    {
        // Only the server applies recalls, and the owner id comes from the sender's peer record,
        // not from the package; peers without a player id are ignored.
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        var peer = ZNet.instance.GetPeer(sender); if (peer == null || peer.m_playerID == 0L) return;
        var accepted = ApplyRecall(peer.m_playerID, package, out var message);
        registered.InvokeRoutedRPC(sender, RecallResultRpc, accepted, message);
    }

    private static void OnRecallResult(long sender, bool accepted, string message)
    {
        var player = Player.m_localPlayer;
        // When the result carries no message, the fallback text is chosen by accepted.
        if (player != null) player.Message(MessageHud.MessageType.Center, message ?? (accepted ? "Companion rappelé." : "Rappel refusé par le serveur."));
    }

    private static bool ApplyRecall(long playerId, ZPackage package, out string message)
    {
        // This default refusal text stays for every failure except the free-ground search, which
        // sets its own message.
        message = "Rappel refusé par le serveur.";
        if (playerId == 0L || ZDOMan.instance == null || package == null) return false;
        ZDOID companionId;
        Vector3 supplied;
        ZDOID anchorId;
        bool beacon;
        try
        {
            companionId = package.ReadZDOID();
            // The requested position is read to consume the package, but it is replaced by the
            // free-ground search result before it is used.
            supplied = package.ReadVector3();
            anchorId = package.ReadZDOID();
            beacon = package.ReadBool();
        }
        catch (System.Exception exception)
        {
            CompanionTrainingPlugin.Log.LogWarning("[COMPANION-NET] Malformed recall request rejected: " + exception.GetType().Name);
            return false;
        }

        var companion = ZDOMan.instance.GetZDO(companionId); var anchor = ZDOMan.instance.GetZDO(anchorId);
        // The companion must exist, be bound to this player through CharmBinding.OwnerKey and not
        // be marked dead.
        if (companion == null || anchor == null || companion.GetLong(CharmBinding.OwnerKey, 0L) != playerId || companion.GetBool("AllaRio.Companion.Dead", false)) return false;
        var anchorPrefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(anchor.GetPrefab());
        // A beacon anchor must be a CompanionBeacon prefab created by the same player; any other
        // anchor only needs to be a crafting station.
        var valid = beacon
            ? anchorPrefab != null && anchorPrefab.GetComponent<CompanionBeacon>() != null && anchor.GetLong(ZDOVars.s_creator, 0L) == playerId
            : anchorPrefab != null && anchorPrefab.GetComponent<CraftingStation>() != null;
        if (!valid) return false;

        // The small search is deliberately inside this RPC, after validating its owner and anchor.
        if (!CompanionRecovery.TryFindFreeGround(anchor.GetPosition(), 20f, out supplied)) { message = "Aucun espace dégagé dans les 20 m autour de l'ancre."; return false; }

        // Ownership is taken for this session before the position and keys are written, then
        // ForceSendZDO pushes the changes to peers.
        companion.SetOwner(ZDOMan.GetSessionID());
        companion.SetPosition(supplied);
        var user = beacon ? "AllaRio.Companion.BeaconUser" : "AllaRio.Companion.AnchorUser";
        var id = beacon ? "AllaRio.Companion.BeaconId" : "AllaRio.Companion.AnchorId";
        // The anchor ZDOID is stored as two keys, its UserID and its ID cast to long.
        companion.Set(user, anchorId.UserID); companion.Set(id, (long)anchorId.ID);
        if (!beacon)
        {
            var position = anchor.GetPosition();
            companion.Set("AllaRio.Companion.AnchorX", position.x); companion.Set("AllaRio.Companion.AnchorY", position.y); companion.Set("AllaRio.Companion.AnchorZ", position.z);
        }
        ZDOMan.instance.ForceSendZDO(companionId);

        // If the companion is instantiated here, its transform and rigidbody are moved to the same
        // spot as the ZDO.
        var instance = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(companionId);
        var character = instance == null ? null : instance.GetComponent<Character>();
        var ai = character == null ? null : character.GetComponent<MonsterAI>();
        if (character != null) { character.transform.position = supplied; var body = character.GetComponent<Rigidbody>(); if (body != null) body.position = supplied; }
        CompanionRecovery.SetPatrol(companion, supplied);
        // Following is cleared and the patrol point reset, then the patrol is set again so the
        // reset does not leave it cleared.
        if (ai != null) { ai.SetFollowTarget(null); ai.ResetPatrolPoint(); CompanionRecovery.SetPatrol(companion, supplied); }
        message = beacon ? "Companion rappelé à sa balise personnelle." : "Companion rappelé à cet atelier.";
        return true;
    }
}
