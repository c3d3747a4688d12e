/*
 * When the local player rides a companion mount, as reported by MountedCompatibility, the prefix
 * on Player.SetControls stores the four attack inputs and clears them, along with dodge, so the
 * original method sees none of them. It also turns a jump press into a mount jump paid for with
 * saddle stamina. The postfix then writes the stored attack values straight into the character's
 * attack fields. Harmony's __state object carries the values from prefix to postfix.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AllaRio.CompanionTraining
{
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class CompanionMountedInputPatch
    {
        /// <summary>
        /// Looked up once; if the method is not found this stays null and mounted jumps are skipped
        /// below.
        /// </summary>
        private static readonly MethodInfo UseSaddleStamina = AccessTools.Method(typeof(Sadle), "UseStamina", new[] { typeof(float) });
        /// <summary>
        /// Each field lookup may yield null, in which case the postfix skips that field.
        /// </summary>
        private static readonly FieldInfo PlayerAttack = AccessTools.Field(typeof(Character), "m_attack");
        private static readonly FieldInfo PlayerAttackHold = AccessTools.Field(typeof(Character), "m_attackHold");
        private static readonly FieldInfo PlayerSecondaryAttack = AccessTools.Field(typeof(Character), "m_secondaryAttack");
        private static readonly FieldInfo PlayerSecondaryAttackHold = AccessTools.Field(typeof(Character), "m_secondaryAttackHold");
        /// <summary>
        /// Limits the missing-method warning to one log entry.
        /// </summary>
        private static bool warnedMissingStaminaMethod;
        private sealed class InputState
        {
            internal bool Mounted;
            internal bool Attack;
            internal bool AttackHold;
            internal bool SecondaryAttack;
            internal bool SecondaryAttackHold;
        }

        /// <summary>
        /// Running first lets this prefix read the raw inputs; prefixes with lower priority see the
        /// cleared flags.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool jump, ref bool dodge, out InputState __state)
        {
            // Always allocated so the postfix gets a non-null state, with Mounted left false when
            // no restore is wanted.
            __state = new InputState();
            if (__instance != Player.m_localPlayer || !MountedCompatibility.TryGetLocalCompanionMount(out Sadle saddle, out Character mount))
            {
                return;
            }

            __state.Mounted = true;
            __state.Attack = attack;
            __state.AttackHold = attackHold;
            __state.SecondaryAttack = secondaryAttack;
            __state.SecondaryAttackHold = secondaryAttackHold;
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            dodge = false;

            // The player's own jump is consumed; only the mount may jump.
            if (!jump) return;
            jump = false;
            float jumpStamina = CompanionTrainingPlugin.MountJumpStamina?.Value ?? 15f;
            // Stamina must strictly exceed the cost: with the default 15, a saddle at exactly 15
            // cannot jump, but one at 15.1 can.
            if (!mount.IsOnGround() || mount.InAttack() || mount.IsStaggering() || saddle.GetStamina() <= jumpStamina) return;
            if (UseSaddleStamina == null)
            {
                if (!warnedMissingStaminaMethod)
                {
                    warnedMissingStaminaMethod = true;
                    CompanionTrainingPlugin.Log.LogWarning("[MOUNT] Saddle stamina method unavailable; mounted jump disabled safely.");
                }
                return;
            }
            UseSaddleStamina.Invoke(saddle, new object[] { jumpStamina });
            mount.Jump(true);
        }

        /// <summary>
        /// Runs after other postfixes so the restored attack flags are the final values.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance, InputState __state)
        {
            // The restore is also skipped if the player is no longer riding when SetControls
            // returns.
            if (__state == null || !__state.Mounted || __instance != Player.m_localPlayer || !__instance.IsRiding()) return;
            PlayerAttack?.SetValue(__instance, __state.Attack);
            PlayerAttackHold?.SetValue(__instance, __state.AttackHold);
            PlayerSecondaryAttack?.SetValue(__instance, __state.SecondaryAttack);
            PlayerSecondaryAttackHold?.SetValue(__instance, __state.SecondaryAttackHold);
        }
    }
}
