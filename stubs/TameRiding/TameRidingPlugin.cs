// Stand-in for the optional riding add-on that MountedCompatibility bypasses: only the type and
// member names that it looks up, each with a plain effect on riding.
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Ainzworth.TameRidingOverhaul
{
    [BepInPlugin("uk.ainzworth.valheim.tameridingoverhaul", "Tame Riding Overhaul", "1.0.0")]
    public sealed class TameRidingPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony(Info.Metadata.GUID).PatchAll(typeof(TameRidingPlugin).Assembly);
    }
}

namespace Ainzworth.TameRidingOverhaul.Patches
{
    /// <summary>A ridden mount always gallops.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    public static class PlayerSetControlsPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Prefix(Player __instance, ref bool run) { if (__instance.IsRiding()) run = true; }
    }

    /// <summary>The rider's attack makes the mount attack.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    public static class PlayerUpdateMountedActionsPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(Player __instance, bool attack)
        {
            if (attack && __instance.GetDoodadController() is Sadle saddle) Runtime.MountCombat.TryAttack(saddle.GetCharacter() as Humanoid);
        }
    }

    /// <summary>Blocking is ignored while riding, and galloping costs saddle stamina.</summary>
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.ApplyControlls))]
    public static class SadleApplyControllsPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Prefix(ref bool block) { block = false; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(Sadle __instance, bool run) { if (run) AccessTools.Method(typeof(Sadle), "UseStamina").Invoke(__instance, new object[] { 1f }); }
    }
}

namespace Ainzworth.TameRidingOverhaul.Runtime
{
    public static class MountCombat
    {
        /// <summary>The mount strikes the nearest enemy within its weapon's reach.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryAttack(Humanoid mount)
        {
            ItemDrop.ItemData weapon = mount ? mount.GetCurrentWeapon() : null;
            if (weapon == null) return false;
            Character target = Character.GetAllCharacters()
                .Where(c => c && c != mount && !c.IsDead() && BaseAI.IsEnemy(mount, c) && Vector3.Distance(c.transform.position, mount.transform.position) <= weapon.m_shared.m_aiAttackRange + c.GetRadius())
                .OrderBy(c => Vector3.Distance(c.transform.position, mount.transform.position)).FirstOrDefault();
            return target && mount.StartAttack(target, false);
        }
    }
}
