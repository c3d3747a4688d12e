/*
 * Adapts riding for companion mounts, with optional riding mods detected by GUID. Install puts
 * guard prefixes on the TameRiding mod's own patch methods so they are skipped while the local
 * player rides a companion, and blocks that mod's mount attack for alpha companions. The saddle
 * controls prefix reduces input to throttle and steering signs and stores them per saddle.
 * UpdateRiding reads them to drive reverse by hand and marks the mount in Reversing, which stops
 * the game's rotation update for it. Crouch + Use while mounted feeds the companion, with a frame
 * stamp so the input poll and the StopDoodadControl prefix feed only once per frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace AllaRio.CompanionTraining
{
    internal static class MountedCompatibility
    {
        private const string TameRidingGuid = "uk.ainzworth.valheim.tameridingoverhaul";
        private const string OdinGuid = "OdinPlus.OdinMountedCombat";
        internal static void Install(Harmony harmony)
        {
            if (harmony == null) return;
            // The isolation patches are applied only when the TameRiding plugin is loaded.
            if (Chainloader.PluginInfos.TryGetValue(TameRidingGuid, out PluginInfo riding))
            {
                try
                {
                    Assembly ridingAssembly = riding.Instance.GetType().Assembly;
                    // The guard becomes a prefix on the other mod's own Prefix and Postfix
                    // methods. Returning false skips them whenever the local player is on a
                    // companion mount.
                    PatchMethod(harmony, ridingAssembly, "Ainzworth.TameRidingOverhaul.Patches.PlayerSetControlsPatch", "Prefix", nameof(AllowTameRidingPlayerPatch));
                    PatchMethod(harmony, ridingAssembly, "Ainzworth.TameRidingOverhaul.Patches.PlayerUpdateMountedActionsPatch", "Postfix", nameof(AllowTameRidingPlayerPatch));
                    PatchMethod(harmony, ridingAssembly, "Ainzworth.TameRidingOverhaul.Patches.SadleApplyControllsPatch", "Prefix", nameof(AllowTameRidingPlayerPatch));
                    PatchMethod(harmony, ridingAssembly, "Ainzworth.TameRidingOverhaul.Patches.SadleApplyControllsPatch", "Postfix", nameof(AllowTameRidingPlayerPatch));
                    // A missing type or method gives null and that patch is skipped, here and in
                    // PatchMethod.
                    MethodInfo attack = AccessTools.Method(ridingAssembly.GetType("Ainzworth.TameRidingOverhaul.Runtime.MountCombat"), "TryAttack");
                    if (attack != null) harmony.Patch(attack, prefix: new HarmonyMethod(typeof(MountedCompatibility), nameof(AllowCreatureAttack)));
                    CompanionTrainingPlugin.Log.LogInfo("[MOUNT] TameRiding detected but bypassed for companions; Companion riding has priority.");
                }
                catch (Exception e) { CompanionTrainingPlugin.Log.LogWarning("[MOUNT] optional TameRiding isolation unavailable: " + e.GetBaseException().Message); }
            }
            if (Chainloader.PluginInfos.ContainsKey(OdinGuid)) CompanionTrainingPlugin.Log.LogInfo("[MOUNT] OdinMountedCombat detected; rider weapon animations active.");
        }
        private static void PatchMethod(Harmony harmony, Assembly assembly, string typeName, string methodName, string guard)
        {
            MethodInfo m = AccessTools.Method(assembly.GetType(typeName), methodName);
            if (m != null) harmony.Patch(m, prefix: new HarmonyMethod(typeof(MountedCompatibility), guard));
        }
        /// <summary>
        /// Other riders and unmounted players keep the other mod's behaviour.
        /// </summary>
        private static bool AllowTameRidingPlayerPatch() => !TryGetLocalCompanionMount(out _, out _);
        /// <summary>
        /// Harmony fills the mount argument by parameter name. A null mount or a non-alpha mount
        /// lets the attack run.
        /// </summary>
        private static bool AllowCreatureAttack(Humanoid mount) => mount == null || !CharmBinding.IsAlpha(mount);
        internal static bool TryGetLocalCompanionMount(out Sadle saddle, out Character mount)
        {
            saddle = null; mount = null; Player player = Player.m_localPlayer;
            if (player == null || !player.IsRiding()) return false;
            // The doodad controller is either the saddle itself or a component whose parent holds
            // the saddle.
            IDoodadController controller = player.GetDoodadController(); saddle = controller as Sadle;
            if (saddle == null) { Component controlled = controller?.GetControlledComponent(); saddle = controlled == null ? null : controlled.GetComponentInParent<Sadle>(); }
            mount = saddle == null ? null : saddle.GetCharacter();
            return mount != null && CharmBinding.IsAlpha(mount);
        }
    }

    [HarmonyPatch(typeof(Sadle), nameof(Sadle.ApplyControlls))]
    internal static class CompanionSaddleControlsPatch
    {
        internal sealed class ControlState { internal float Throttle, Steering; }
        /// <summary>
        /// Latest throttle and steering signs for each saddle, written by Prefix and read by
        /// CompanionMountedRidingPatch.
        /// </summary>
        internal static readonly Dictionary<Sadle, ControlState> States = new Dictionary<Sadle, ControlState>();
        /// <summary>
        /// Mounts currently being reversed by hand. Their rotation is frozen by
        /// CompanionReverseRotationPatch.
        /// </summary>
        internal static readonly HashSet<Character> Reversing = new HashSet<Character>();
        private static void Prefix(Sadle __instance, ref Vector3 moveDir, ref Vector3 lookDir, ref bool run, ref bool autoRun, ref bool block)
        {
            Character mount = __instance == null ? null : __instance.GetCharacter();
            if (mount == null || !CharmBinding.IsAlpha(mount) || Player.m_localPlayer == null) return;
            autoRun = false;
            // A 0.15 deadzone with a sign: moveDir.z of 0.4 gives 1, -0.6 gives -1, and 0.1 gives
            // 0.
            float throttle = Mathf.Abs(moveDir.z) > .15f ? Mathf.Sign(moveDir.z) : 0f;
            float steering = Mathf.Abs(moveDir.x) > .15f ? Mathf.Sign(moveDir.x) : 0f;
            if (!States.TryGetValue(__instance, out ControlState state)) States[__instance] = state = new ControlState();
            state.Throttle = throttle; state.Steering = steering;
            Vector3 forward = mount.transform.forward; forward.y = 0f; if (forward.sqrMagnitude < .01f) forward = Vector3.forward; forward.Normalize();
            // Looks up to 55 degrees left or right of the mount's flattened forward, never toward
            // the camera direction.
            lookDir = Quaternion.AngleAxis(steering * 55f, Vector3.up) * forward;
            // Block is set when steering with no throttle, so the mount turns in place.
            block = steering != 0f && throttle == 0f;
            // Forward throttle drives straight ahead and runs if Run is held. Zero or negative
            // throttle writes a backward direction with run off.
            if (throttle > 0f) { moveDir = new Vector3(0f, 0f, 1f); run = run || ZInput.GetButton("Run"); }
            else { moveDir = new Vector3(0f, 0f, -1f); run = false; }
        }
    }

    [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
    internal static class CompanionMountedRidingPatch
    {
        private static bool Prefix(Sadle __instance, float dt, ref bool __result)
        {
            Character mount = __instance == null ? null : __instance.GetCharacter();
            if (mount == null || !CharmBinding.IsAlpha(mount)) return true;
            // Without stored state or with throttle at zero or above, the mount leaves reverse,
            // stops walking and takes the vanilla riding path.
            if (!CompanionSaddleControlsPatch.States.TryGetValue(__instance, out CompanionSaddleControlsPatch.ControlState state) || state.Throttle >= 0f)
            { CompanionSaddleControlsPatch.Reversing.Remove(mount); mount.SetWalk(false); return true; }
            MonsterAI ai = mount.GetComponent<MonsterAI>();
            if (ai == null || !__instance.HaveValidUser()) { CompanionSaddleControlsPatch.Reversing.Remove(mount); return true; }
            CompanionSaddleControlsPatch.Reversing.Add(mount);
            if (Mathf.Abs(state.Steering) > .01f)
            {
                // Turns at 70 degrees per second times dt; for example, dt 0.02 gives 1.4 degrees
                // per call.
                Quaternion rotation = Quaternion.AngleAxis(state.Steering * 70f * dt, Vector3.up) * mount.transform.rotation;
                // Both the rigidbody and the transform are set, so the physics and the visible
                // rotation agree.
                Rigidbody body = mount.GetComponent<Rigidbody>(); if (body != null) body.rotation = rotation; mount.transform.rotation = rotation;
            }
            Vector3 forward = mount.transform.forward; forward.y = 0f; forward.Normalize();
            mount.SetLookDir(forward, 0f);
            // Moves backward along the flattened forward at 0.55 strength, forced to a walk.
            mount.SetMoveDir(-forward * .55f);
            mount.SetRun(false);
            mount.SetWalk(true);
            ai.ResetRandomMovement();
            // Reports the update as handled and skips the game's UpdateRiding.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateRotation")]
    internal static class CompanionReverseRotationPatch
    {
        private static bool Prefix(Character __instance, ref float __result)
        {
            // Only mounts that are reversing and have a rider skip rotation, returning 0, so the
            // manual turn above is not overridden.
            if (!CompanionSaddleControlsPatch.Reversing.Contains(__instance) || !__instance.HaveRider()) return true;
            __result = 0f; return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.StopDoodadControl))]
    internal static class CompanionMountedFeedPatch
    {
        /// <summary>
        /// Frame in which the last mounted feed happened; it stops the poll and the prefix from
        /// feeding twice in one frame.
        /// </summary>
        private static int consumedFrame = -1;
        internal static void UpdateInput()
        {
            Player player = Player.m_localPlayer;
            // Called every frame from the plugin's Update. It feeds on the frame Use is pressed
            // while Crouch is held.
            if (player == null || consumedFrame == Time.frameCount || !ZInput.GetButtonDown("Use") || !ZInput.GetButton("Crouch")) return;
            if (!MountedCompatibility.TryGetLocalCompanionMount(out _, out Character mount)) return;
            consumedFrame = Time.frameCount; CharmBinding.Feed(mount, player);
        }
        private static bool Prefix(Player __instance)
        {
            // On Crouch + Use over a companion mount, the dismount is always cancelled, whether or
            // not the feed already ran this frame.
            if (__instance != Player.m_localPlayer || !ZInput.GetButtonDown("Use") || !ZInput.GetButton("Crouch")) return true;
            if (!MountedCompatibility.TryGetLocalCompanionMount(out _, out Character mount)) return true;
            if (consumedFrame != Time.frameCount)
            {
                consumedFrame = Time.frameCount;
                CharmBinding.Feed(mount, __instance);
            }
            return false;
        }
    }
}
