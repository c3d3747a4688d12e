/*
 * Tunes how far a companion wanders and how far it notices threats, and sends idle companions to
 * defend player buildings that are hit. ApplyRange first lets the owning player copy the
 * configured follow, stay and beacon ranges into the companion's ZDO. The network owner then
 * derives wander and detection ranges from that ZDO and from the companion's state. The Harmony
 * postfix on WearNTear.Damage passes damaged player structures to NotifyAttack. NotifyAttack
 * points nearby non-following alpha companions, whose network object this client owns, at the
 * attacker.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AllaRio.CompanionTraining
{
    internal static class CompanionDefense
    {
        /// <summary>
        /// ZDO keys for the owner's configured ranges; the comparison reads default to -1 so an
        /// unset key counts as changed, while the range reads default to 30.
        /// </summary>
        private const string FollowRangeKey = "AllaRio.Companion.FollowRange";
        private const string StayRangeKey = "AllaRio.Companion.StayRange";
        private const string BeaconRangeKey = "AllaRio.Companion.BeaconRange";

        /// <summary>
        /// Drops the remembered vanilla wander range for this companion.
        /// </summary>
        internal static void Forget(Character companion) { if (companion != null) VanillaWander.Remove(companion); }

        internal static void ApplyRange(Character companion)
        {
            MonsterAI ai = companion ? companion.GetComponent<MonsterAI>() : null;
            ZNetView znet = companion ? companion.GetComponent<ZNetView>() : null;
            if (!ai || !znet || !znet.IsValid()) return;
            ZDO zdo = znet.GetZDO();
            // The companion's owning player pushes changed ranges into the ZDO; only the network owner
            // executes the AI mutation below.
            if (Player.m_localPlayer && zdo.GetLong(CharmBinding.OwnerKey, 0L) == Player.m_localPlayer.GetPlayerID())
            {
                float follow = AllaRio.ValheimCore.CorePlugin.CompanionFollowRange.Value;
                float stay = AllaRio.ValheimCore.CorePlugin.CompanionStayRange.Value;
                float beacon = AllaRio.ValheimCore.CorePlugin.CompanionBeaconRange.Value;
                // Ranges are written only when one differs from the ZDO, so an unchanged config
                // causes no ownership claim.
                if (!Mathf.Approximately(zdo.GetFloat(FollowRangeKey, -1f), follow) ||
                    !Mathf.Approximately(zdo.GetFloat(StayRangeKey, -1f), stay) ||
                    !Mathf.Approximately(zdo.GetFloat(BeaconRangeKey, -1f), beacon))
                {
                    // Ownership is claimed before writing, which also makes this client the one
                    // that runs the AI changes below.
                    if (!znet.IsOwner()) znet.ClaimOwnership();
                    zdo.Set(FollowRangeKey, follow); zdo.Set(StayRangeKey, stay); zdo.Set(BeaconRangeKey, beacon);
                }
            }
            // Everything after this runs only on the ZDO owner, which need not be the companion's
            // player.
            if (!znet.IsOwner()) return;
            Tameable tameable = companion.GetComponent<Tameable>();
            bool saddled = tameable && tameable.m_saddle && companion.HaveRider();
            // The first wander range seen is kept as the vanilla value so it can be restored when
            // no beacon applies.
            if (!VanillaWander.ContainsKey(companion)) VanillaWander[companion] = ai.m_randomMoveRange;
            bool following = ai.GetFollowTarget();
            bool beaconActive = !following && CompanionRecovery.HasBeaconAnchor(companion);
            float followRange = zdo.GetFloat(FollowRangeKey, 30f);
            float stayRange = zdo.GetFloat(StayRangeKey, 30f);
            float beaconRange = zdo.GetFloat(BeaconRangeKey, 30f);
            ai.m_randomMoveRange = beaconActive ? beaconRange : VanillaWander[companion];
            // Detection is 20 when ridden with a saddle, the follow range while following, and
            // otherwise the stay range plus the beacon range if a beacon applies; e.g. stay 30 and
            // beacon 30 give 60.
            float detection = saddled ? 20f : (following ? followRange : stayRange + (beaconActive ? beaconRange : 0f));
            ai.m_alertRange = detection;
            ai.m_viewRange = detection;
            ai.m_hearRange = detection;
        }

        internal static void NotifyAttack(Vector3 defendedPosition, Character attacker)
        {
            if (!attacker) return;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                Tameable tameable = candidate ? candidate.GetComponent<Tameable>() : null;
                ZNetView nview = candidate ? candidate.GetComponent<ZNetView>() : null;
                if (!tameable || !CharmBinding.IsAlpha(candidate) || !nview || !nview.IsValid() || !nview.IsOwner() || !CharmBinding.AreEnemies(candidate, attacker)) continue;
                MonsterAI ai = candidate.GetComponent<MonsterAI>(); if (!ai || ai.GetFollowTarget()) continue; // A followed companion guards the owner/party, not alien structures.
                Vector3 center = candidate.transform.position;
                // A patrolling companion defends around its patrol point rather than where it
                // currently stands.
                if (nview && nview.IsValid() && nview.GetZDO().GetBool(ZDOVars.s_patrol)) center = nview.GetZDO().GetVec3(ZDOVars.s_patrolPoint, center);
                // Only companions within their stay range of the damaged structure respond; e.g.
                // with the default 30, a hit 35 m away is ignored.
                if (Vector3.Distance(center, defendedPosition) > nview.GetZDO().GetFloat(StayRangeKey, 30f)) continue;
                // The null-conditional calls do nothing if the reflected member was not found.
                SetTarget?.Invoke(ai, new object[] { attacker });
                SetAlerted?.Invoke(ai, new object[] { true });
            }
        }
        /// <summary>
        /// Clears both target fields and drops the alert flag so the companion stops engaging.
        /// </summary>
        internal static void Retreat(MonsterAI ai)
        {
            if (!ai) return;
            TargetCreature?.SetValue(ai, null);
            TargetStatic?.SetValue(ai, null);
            SetAlerted?.Invoke(ai, new object[] { false });
        }

        private static readonly MethodInfo SetTarget = AccessTools.Method(typeof(MonsterAI), "SetTarget");
        private static readonly MethodInfo SetAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        private static readonly FieldInfo TargetCreature = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly FieldInfo TargetStatic = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
        private static readonly Dictionary<Character, float> VanillaWander = new Dictionary<Character, float>();
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class CompanionStructureDefensePatch
    {
        [HarmonyPostfix]
        private static void Postfix(WearNTear __instance, HitData hit)
        {
            // Only player buildings trigger a response, and the attacker is taken from the hit
            // data.
            if (__instance && hit != null && CompanionAlliances.IsPlayerBuilding(__instance)) CompanionDefense.NotifyAttack(__instance.transform.position, hit.GetAttacker());
        }
    }
}
