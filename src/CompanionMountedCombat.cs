/*
 * Drives attacks for a ridden Humanoid mount on the machine that owns it, by choosing a target
 * itself and calling MonsterAI's private DoAttack through reflection. Update is throttled per
 * mount to one pass every 0.2 s and waits on both the weapon and AI attack intervals. It then
 * scans all characters for enemies within 20 m that the AI can see, that are inside weapon reach
 * and inside the attack angle, and picks the nearest. When no enemy is even visible, control
 * passes to CompanionDefense.Retreat.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AllaRio.CompanionTraining;

internal static class CompanionMountedCombat
{
    private static readonly MethodInfo DoAttack = AccessTools.Method(typeof(MonsterAI), "DoAttack");
    private static readonly MethodInfo CanSee = AccessTools.Method(typeof(BaseAI), "CanSeeTarget", new[] { typeof(Character) });
    /// <summary>
    /// Keyed by mount, holding the Time.time before which Update returns early.
    /// </summary>
    private static readonly Dictionary<Character, float> nextChecks = new();
    internal static void Update(Character mount)
    {
        if (!mount || !mount.HaveRider() || mount is not Humanoid) return;
        if (nextChecks.TryGetValue(mount, out var next) && Time.time < next) return;
        // The next check time is set before the ownership and weapon checks, so a mount that fails
        // them also waits 0.2 s.
        nextChecks[mount] = Time.time + 0.2f;
        var ai = mount.GetComponent<MonsterAI>();
        var view = mount.GetComponent<ZNetView>();
        if (!ai || !view || !view.IsValid() || !view.IsOwner() || mount.InAttack()) return;
        var weapon = (mount as Humanoid).GetCurrentWeapon();
        if (weapon == null || Time.time - weapon.m_lastAttackTime < weapon.m_shared.m_aiAttackInterval || mount.GetTimeSinceLastAttack() < ai.m_minAttackInterval) return;
        // best starts at 400, the square of 20 m, so only nearer candidates can win; visible
        // records whether any enemy in range passed the sight check, even if it is out of reach.
        Character target = null; var best = 400f; var visible = false;
        foreach (var candidate in Character.GetAllCharacters())
        {
            if (!candidate || candidate == mount || candidate.IsDead() || !CharmBinding.AreEnemies(mount, candidate)) continue;
            var to = candidate.GetTopPoint() - mount.GetCenterPoint();
            // Squared distances avoid a square root, and 400 is 20 m squared.
            var distance = to.sqrMagnitude; if (distance >= 400f) continue;
            // If the reflection lookup found no CanSeeTarget method, the sight check is skipped
            // rather than failing.
            if (CanSee != null && !(bool)CanSee.Invoke(ai, new object[] { candidate })) continue;
            visible = true;
            // Reach is measured to the candidate's surface: 3.5 m to its top point minus a radius
            // of 1 gives 2.5, which must be below m_aiAttackRange.
            if (Mathf.Max(0f, to.magnitude - candidate.GetRadius()) >= weapon.m_shared.m_aiAttackRange) continue;
            var flat = Vector3.ProjectOnPlane(to, Vector3.up);
            // The angle uses only the horizontal direction, and a target almost straight above or
            // below (flat length under about 0.03 m) skips the angle test.
            if (flat.sqrMagnitude > .001f && Vector3.Angle(mount.transform.forward, flat) > weapon.m_shared.m_aiAttackMaxAngle) continue;
            if (distance < best) { target = candidate; best = distance; }
        }
        // A visible enemy that is out of reach or angle leads to neither an attack nor a retreat.
        if (target) DoAttack?.Invoke(ai, new object[] { target, false }); else if (!visible) CompanionDefense.Retreat(ai);
    }
}
