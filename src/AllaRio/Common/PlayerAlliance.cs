/*
 * Decides whether characters count as allied with players, and uses that to decide which damage
 * goes through between characters and against pieces placed by players. IsPlayerAlly is the shared
 * test. It accepts players, tamed creatures, the two player factions, and characters whose network
 * object has either flag set. It also accepts Greydwarf or Greyling prefabs within 100 units of a
 * living player whose network object has the aura flag. The two Allow methods return true when the
 * hit should go through.
 */
using System;
using UnityEngine;

namespace AllaRio.Common;

internal static class PlayerAlliance
{
    internal static bool IsPlayerAlly(Character? character)
    {
        if (!character)
        {
            return false;
        }

        if (character.IsPlayer() || character.IsTamed() || character.GetFaction() == Character.Faction.Players || character.GetFaction() == Character.Faction.PlayerSpawned)
        {
            return true;
        }

        // Uses the override view when one is set, otherwise the character's own component; an
        // invalid view gives no ZDO, so the flag check is skipped.
        ZNetView view = character.m_nViewOverride ? character.m_nViewOverride : character.GetComponent<ZNetView>();
        ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
        if (zdo != null && (zdo.GetBool("AllaRio.Companion.Alpha") || zdo.GetBool("MR_BoundSkeleton")))
        {
            return true;
        }

        string prefab = Utils.GetPrefabName(character.gameObject);
        if (!prefab.StartsWith("Greydwarf", StringComparison.OrdinalIgnoreCase) && !prefab.StartsWith("Greyling", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        foreach (Player player in Player.GetAllPlayers())
        {
            if (!player || player.IsDead())
            {
                continue;
            }

            // Compares squared distances, so no square root is needed. The limit 100f * 100f is
            // 10000, a 100-unit radius: a player 80 units away gives 6400 and passes.
            if ((player.transform.position - character.transform.position).sqrMagnitude > 100f * 100f)
            {
                continue;
            }

            ZNetView playerView = player.GetComponent<ZNetView>();
            if (playerView && playerView.IsValid() && playerView.GetZDO().GetBool("MR_SylvianAura"))
            {
                return true;
            }
        }

        return false;
    }

    internal static bool AreAllies(Character? a, Character? b) => IsPlayerAlly(a) && IsPlayerAlly(b);

    internal static bool AllowCharacterDamage(Character target, HitData hit)
    {
        Character? attacker = hit?.GetAttacker();
        // Hits with no attacker, or from one player to another, are allowed here without any
        // alliance check.
        if (!attacker || !target || attacker.IsPlayer() && target.IsPlayer())
        {
            return true;
        }

        // A player holding a weapon marked tamed-only may still hit tamed creatures, even though
        // both sides count as allies.
        if (attacker.IsPlayer() && target.IsTamed() && attacker is Humanoid { } humanoid && humanoid.GetCurrentWeapon()?.m_shared?.m_tamedOnly == true)
        {
            return true;
        }

        return !AreAllies(attacker, target);
    }

    internal static bool IsPlayerBuilding(Component? component)
    {
        Piece? piece = component ? component.GetComponentInParent<Piece>() : null;
        return piece && piece.IsPlacedByPlayer();
    }

    internal static bool AllowBuildingDamage(Component? building, HitData hit)
    {
        Character? attacker = hit?.GetAttacker();
        // Blocks the hit only when a non-player ally of players strikes a piece placed by a
        // player.
        return !attacker || attacker.IsPlayer() || !IsPlayerAlly(attacker) || !IsPlayerBuilding(building);
    }
}
