/*
 * Keeps player allies from treating each other as enemies or damaging each other, and keeps allied
 * creatures away from player-built structures. CompanionAlliances supplies two predicates used by
 * the Harmony patches below. Those patches hook enemy checks, target selection, and both the local
 * and RPC damage entry points of characters, building pieces and destructibles. The ally and
 * damage rules themselves come from PlayerAlliance.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using AllaRio.Common;

namespace AllaRio.CompanionTraining;

/// <summary>Alliance policy for companions toward characters and player buildings.</summary>
internal static class CompanionAlliances
{
    /// <summary>
    /// A character is protected if PlayerAlliance treats it as a player ally, or if its prefab name
    /// starts with Dverger or Dvergr and it is not aggravated; a Dvergr without a BaseAI also
    /// counts as protected. The "(Clone)" suffix is stripped so instances match their prefab name.
    /// </summary>
    internal static bool IsProtected(Character character)
    {
        if (character == null) return false;
        if (PlayerAlliance.IsPlayerAlly(character)) return true;
        var prefab = character.gameObject.name.Replace("(Clone)", "");
        if (prefab.StartsWith("Dverger", StringComparison.OrdinalIgnoreCase) == false &&
            prefab.StartsWith("Dvergr", StringComparison.OrdinalIgnoreCase) == false) return false;
        var ai = character.GetBaseAI();
        return ai == null || ai.IsAggravated() == false;
    }

    /// <summary>
    /// True when the component or one of its parents is a Piece placed by a player; objects without
    /// a Piece return false.
    /// </summary>
    internal static bool IsPlayerBuilding(Component component)
    {
        var piece = component == null ? null : component.GetComponentInParent<Piece>();
        return piece != null && piece.IsPlacedByPlayer();
    }
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
internal static class CompanionAlliancePatch
{
    /// <summary>
    /// Can only turn a true result into false: allies never count as enemies, and an alpha on
    /// either side leaves protected characters alone.
    /// </summary>
    private static void Postfix(Character a, Character b, ref bool __result)
    {
        if (__result == false || a == null || b == null) return;
        if (PlayerAlliance.AreAllies(a, b)) { __result = false; return; }
        if (CharmBinding.IsAlpha(a) && CompanionAlliances.IsProtected(b) ||
            CharmBinding.IsAlpha(b) && CompanionAlliances.IsProtected(a)) __result = false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class CompanionFriendlyDamagePatch
{
    /// <summary>
    /// Returning false from a Harmony prefix skips the original Damage, so a disallowed hit never
    /// applies; the RPC patch below covers damage arriving over the network.
    /// </summary>
    private static bool Prefix(Character __instance, HitData hit) =>
        PlayerAlliance.AllowCharacterDamage(__instance, hit);
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class CompanionFriendlyNetworkDamagePatch
{
    private static bool Prefix(Character __instance, HitData hit) =>
        PlayerAlliance.AllowCharacterDamage(__instance, hit);
}

[HarmonyPatch(typeof(BaseAI), "CanSeeTarget", typeof(StaticTarget))]
internal static class CompanionBuildingSelectionPatch
{
    /// <summary>
    /// Makes allied non-player AIs unable to see player buildings, so they cannot select them;
    /// returning false skips the original method and uses the forced result.
    /// </summary>
    private static bool Prefix(BaseAI __instance, StaticTarget __0, ref bool __result)
    {
        var character = __instance.GetComponent<Character>();
        if (character == null || character.IsPlayer() ||
            PlayerAlliance.IsPlayerAlly(character) == false ||
            CompanionAlliances.IsPlayerBuilding(__0) == false) return true;
        __result = false; return false;
    }
}

[HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
internal static class CompanionBuildingTargetPatch
{
    /// <summary>
    /// Clears a player building already held as the static target before UpdateTarget runs,
    /// complementing the sight check above.
    /// </summary>
    private static void Prefix(MonsterAI __instance, ref StaticTarget ___m_targetStatic)
    {
        var character = __instance.GetComponent<Character>();
        if (character != null && character.IsPlayer() == false &&
            PlayerAlliance.IsPlayerAlly(character) &&
            CompanionAlliances.IsPlayerBuilding(___m_targetStatic)) ___m_targetStatic = null;
    }
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
internal static class CompanionBuildingDamagePatch
{
    /// <summary>
    /// Building damage from both the local and RPC paths goes through AllowBuildingDamage, and
    /// Destructible objects get the same treatment below.
    /// </summary>
    private static bool Prefix(WearNTear __instance, HitData hit) =>
        PlayerAlliance.AllowBuildingDamage(__instance, hit);
}

[HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
internal static class CompanionBuildingRpcDamagePatch
{
    private static bool Prefix(WearNTear __instance, HitData hit) =>
        PlayerAlliance.AllowBuildingDamage(__instance, hit);
}

[HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
internal static class CompanionDestructibleDamagePatch
{
    private static bool Prefix(Destructible __instance, HitData hit) =>
        PlayerAlliance.AllowBuildingDamage(__instance, hit);
}

[HarmonyPatch(typeof(Destructible), "RPC_Damage")]
internal static class CompanionDestructibleNetworkDamagePatch
{
    private static bool Prefix(Destructible __instance, HitData hit) =>
        PlayerAlliance.AllowBuildingDamage(__instance, hit);
}
