/*
 * Hooks a trained-companion system into the game. Awake binds client-only and server-synchronised
 * settings, applies each Harmony-annotated class on its own, then installs riding-mod
 * compatibility. Update runs input, discovery, network and recovery helpers every frame. Every 0.1
 * s of unscaled time it walks all characters and refreshes visuals and behaviour for the trained
 * ones. The nested patch classes send the game's tame interaction, hover text, max health, damage,
 * teleport, inventory UI, death and destroy events into CharmBinding, CompanionRecovery and
 * CompanionDefense. GetSpecies and DisplayKey are shared helpers for classifying creatures and
 * labelling keys.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace AllaRio.CompanionTraining
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("allario.valheimcore", "1.0.8")]
    [BepInDependency("OdinPlus.OdinMountedCombat", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("uk.ainzworth.valheim.tameridingoverhaul", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class CompanionTrainingPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "AllaRio.CompanionTraining";
        public const string PluginName = "Companion Training";
        public const string PluginVersion = "0.6.9";
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> ShowPins;
        internal static ConfigEntry<bool> ShowPinNames;
        internal static ConfigEntry<float> CompanionRegen, CompanionAttackXp, CompanionRobustXp;
        internal static ConfigEntry<float> MountJumpStamina;
        private Harmony harmony;
        private float nextTick;
        /// <summary>
        /// Values returned by GetSpecies; None covers any prefab name it does not match.
        /// </summary>
        internal enum Species { None, Boar, Wolf, Lox, Asksvin, Moose, OdinBear }

        private void Awake()
        {
            Log = Logger;
            ShowPins = LocalBool("5 - Companion Map", "Show Companion Pins", true, "Client-only.");
            ShowPinNames = LocalBool("5 - Companion Map", "Show Companion Names", true, "Client-only.");
            CompanionRegen = SyncedFloat("6 - Companion", "Base regeneration percent per second", 5f, 0, 100f);
            CompanionAttackXp = SyncedFloat("6 - Companion", "Attack skill XP per damaging hit", 1f, .01f, 100f);
            CompanionRobustXp = SyncedFloat("6 - Companion", "Robustness skill XP per hostile hit", 1f, .01f, 100f);
            MountJumpStamina = SyncedFloat("7 - Companion Mount", "Mounted jump stamina cost", 15f, 0f, 100f);
            // One Harmony instance, identified by the plugin GUID, is shared by the per-class
            // patching below and by MountedCompatibility.Install.
            harmony = new Harmony(PluginGuid);
            PatchModulesIndividually();
            MountedCompatibility.Install(harmony);
            Logger.LogInfo("Companion Training 0.6.7 loaded.");
            Logger.LogInfo("Harmony patches registered.");
            Logger.LogInfo("Direct Ctrl+Use companion binding ready; charms disabled.");
        }
        private void OnDestroy() { }
        private void OnGUI()
        {
            // The coat palette is drawn only while CharmBinding reports a pending name.
            if (CharmBinding.HasPendingName) CompanionCoatPalette.DrawPalette();
        }
        private void Update()
        {
            // Input, discovery, network registration and recovery travel run every frame; only
            // the per-creature pass below is throttled.
            CompanionNetwork.EnsureRegistered();
            CompanionDiscovery.Update();
            CompanionCommandWheel.UpdateInput();
            CompanionMountedFeedPatch.UpdateInput();
            CompanionRecovery.Update();
            // Throttles the per-creature pass to one run per 0.1 s. For example, a pass at
            // unscaledTime 12.34 blocks the next one until 12.44. Unscaled time keeps it running
            // when the time scale is changed.
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + .1f;
            // The trained check runs first, so untrained characters are skipped entirely. Trained
            // characters that are not alpha only get their visual and coat refreshed.
            List<Character> characters = Character.GetAllCharacters();
            for (int i = 0; i < characters.Count; i++)
                if (characters[i] != null && CharmBinding.IsTrained(characters[i]))
                {
                    CharmBinding.ApplyAlphaVisual(characters[i]);
                    CompanionCoatPalette.EnsureApplied(characters[i]);
                    // IsAlpha is evaluated again before each of the three calls, so a call that
                    // changes alpha status affects the calls after it.
                    if (CharmBinding.IsAlpha(characters[i])) CharmBinding.UpdateCompanion(characters[i]);
                    if (CharmBinding.IsAlpha(characters[i])) CompanionDefense.ApplyRange(characters[i]);
                    if (CharmBinding.IsAlpha(characters[i])) CompanionMountedCombat.Update(characters[i]);
                }
            // These run at the same throttled rate as the creature pass, after it.
            CompanionBoat.Update(); TeleportMessageFix.Update();
            CharmBinding.UpdatePersonalCompanionPin();
        }
        private void PatchModulesIndividually()
        {
            int ok = 0, failed = 0;
            // Assembly.GetTypes also returns nested types, so the private patch classes below are
            // found here. MountedCompatibility carries no HarmonyPatch attribute and is patched
            // only through Install.
            foreach (Type type in GetType().Assembly.GetTypes())
            {
                // Only types with HarmonyPatch declared directly on them count, because inherited
                // attributes are not searched.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                // Each class is patched inside its own try, so one class that throws is logged and
                // counted as failed while the rest still apply.
                try { harmony.CreateClassProcessor(type).Patch(); ok++; Log.LogInfo("[PATCH] OK " + type.Name); }
                catch (Exception e) { failed++; Log.LogError("[PATCH] FAILED " + type.Name + ": " + e); }
            }
            Log.LogInfo($"[PATCH] registration complete: ok={ok}, failed={failed}.");
        }
        /// <summary>
        /// The AcceptableValueRange constrains the setting between min and max, for example 0 to
        /// 100 for regeneration.
        /// </summary>
        private ConfigEntry<float> SyncedFloat(string section, string key, float value, float min, float max) => Config.Bind(section, key, value, new ConfigDescription("Server-synchronised.", new AcceptableValueRange<float>(min, max)));
        private ConfigEntry<bool> LocalBool(string section, string key, bool value, string description) => Config.Bind(section, key, value, description);
        internal static Species GetSpecies(Component component)
        {
            // Matching is by prefix and ignores case, so any prefab name that starts with "wolf"
            // or "Wolf" maps to Wolf. The bear case needs one of three exact names.
            string p = Utils.GetPrefabName(component.gameObject);
            if (p.StartsWith("Boar", StringComparison.OrdinalIgnoreCase)) return Species.Boar;
            if (p.StartsWith("Wolf", StringComparison.OrdinalIgnoreCase)) return Species.Wolf;
            if (p.StartsWith("Lox", StringComparison.OrdinalIgnoreCase)) return Species.Lox;
            if (p.StartsWith("Asksvin", StringComparison.OrdinalIgnoreCase)) return Species.Asksvin;
            if (p.StartsWith("Moose", StringComparison.OrdinalIgnoreCase)) return Species.Moose;
            if (p == "MidgardBear" || p == "MidgardBear_Polar" || p == "MidgardBear_Black") return Species.OdinBear;
            return Species.None;
        }
        private static string DisplayKey(string value, string fallback)
        {
            // Null, blank or "MISSING"-prefixed key strings fall back to the caller's default
            // label, such as "E".
            if (string.IsNullOrWhiteSpace(value) || value.StartsWith("MISSING")) return fallback;
            // Known button tokens become French labels; any other value is shown unchanged.
            switch (value)
            {
                case "$button_lshift": return "Maj gauche";
                case "$button_rshift": return "Maj droite";
                case "$button_lctrl": return "Ctrl gauche";
                case "$button_rctrl": return "Ctrl droite";
                case "$button_lalt": return "Alt gauche";
                case "$button_ralt": return "Alt droite";
                case "$button_mouse0": return "Souris 1";
                case "$button_mouse1": return "Souris 2";
                case "$button_mouse2": return "Souris 3";
                case "$button_space": return "Espace";
                case "$button_return": return "Entrée";
                default: return value;
            }
        }

        /// <summary>
        /// Applies the alpha visual and coat once at spawn; the throttled Update pass keeps
        /// reapplying them afterwards.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Start")] private static class CompanionVisualStartPatch
        { private static void Postfix(Character __instance) { CharmBinding.ApplyAlphaVisual(__instance); CompanionCoatPalette.Apply(__instance); } }
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))] private static class CompanionInteractPatch
        {
            /// <summary>
            /// Returning true lets the game's Interact run; returning false replaces it, with
            /// __result set to true. __state records whether m_commandable was cleared, so Postfix
            /// can restore it.
            /// </summary>
            private static bool Prefix(Tameable __instance, Humanoid user, bool hold, ref bool alt, ref bool __result, out bool __state)
            {
                __state = false;
                // Hold interactions and users that are not players go through unchanged.
                if (hold || !(user is Player player)) return true;
                Character character = __instance.GetComponent<Character>();
                if (!CharmBinding.IsOwnedAlpha(__instance, player))
                {
                    // An unowned creature that is eligible and is used with Crouch held starts a
                    // direct companion binding instead of the normal interaction.
                    if (ZInput.GetButton("Crouch") && CharmBinding.CanBecomeCompanion(character))
                    { CharmBinding.TryBeginDirect(player, character); __result = true; return false; }
                    return true;
                }
                // For the owner, Crouch + Use feeds the companion. This check comes before the alt
                // check, so holding both feeds.
                if (ZInput.GetButton("Crouch")) { CharmBinding.Feed(character, player); __result = true; return false; }
                // The alt path disables commanding and clears alt before the game's Interact runs,
                // and Postfix turns m_commandable back on.
                if (alt) { __state = __instance.m_commandable; __instance.m_commandable = false; alt = false; return true; }
                // Command is found by name and by a first parameter that accepts a Humanoid,
                // whatever other parameters it has. If none is found, the vanilla interaction
                // runs.
                MethodInfo command = typeof(Tameable).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m => m.Name == "Command" && m.GetParameters().Length >= 1 && typeof(Humanoid).IsAssignableFrom(m.GetParameters()[0].ParameterType));
                if (command == null) return true;
                bool previousFollow = CharmBinding.IsFollowing(character);
                ParameterInfo[] parameters = command.GetParameters(); object[] args = new object[parameters.Length]; args[0] = user;
                // Extra bool parameters get true; any other extra parameter gets its declared
                // default value.
                for (int i = 1; i < args.Length; i++) args[i] = parameters[i].ParameterType == typeof(bool) ? true : parameters[i].DefaultValue;
                command.Invoke(__instance, args);
                bool follow = CharmBinding.IsFollowing(character);
                // Only a change from staying to following stops the player's other owned
                // companions.
                if (!previousFollow && follow) CharmBinding.StopOtherOwnedCompanions(player, character);
                MonsterAI ai = character == null ? null : character.GetComponent<MonsterAI>();
                // Following clears the patrol point. Staying sets one at the current spot, and a
                // companion that was following is also attached to a nearby station.
                if (follow) ai?.ResetPatrolPoint(); else { ai?.SetPatrolPoint(); if (previousFollow) CompanionRecovery.AttachToNearbyStation(character); }
                CompanionRecovery.OnManualCommand(character, follow);
                __result = true; return false;
            }
            private static void Postfix(Tameable __instance, bool __state) { if (__state) __instance.m_commandable = true; }
        }
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))] private static class CompanionHoverPatch
        {
            private static void Postfix(Tameable __instance, ref string __result)
            {
                Player player = Player.m_localPlayer; Character character = __instance.GetComponent<Character>(); if (player == null) return;
                if (!CharmBinding.IsOwnedAlpha(__instance, player))
                {
                    // Hover text for creatures that are neither owned nor eligible is left as the
                    // game built it.
                    if (!CharmBinding.CanBecomeCompanion(character)) return;
                    string useOffer = DisplayKey(ZInput.instance?.GetBoundKeyString("Use"), "E");
                    string crouchOffer = DisplayKey(ZInput.instance?.GetBoundKeyString("Crouch"), "Ctrl");
                    __result += "\n[<color=yellow><b>" + crouchOffer + " + " + useOffer + "</b></color>] Créer un compagnon";
                    return;
                }
                string name = CharmBinding.GetCompanionName(character), command = CharmBinding.IsFollowing(character) ? "Rester" : "Suivre";
                string use = DisplayKey(ZInput.instance?.GetBoundKeyString("Use"), "E");
                string alt = DisplayKey(ZInput.instance?.GetBoundKeyString("AltPlace"), "Maj");
                string crouch = DisplayKey(ZInput.instance?.GetBoundKeyString("Crouch"), "Ctrl");
                // For the owner, the vanilla hover text is replaced entirely by the name and three
                // prompts. Each prompt uses the player's current key bindings.
                __result = name + "\n[<color=yellow><b>" + use + "</b></color>] " + command + "\n[<color=yellow><b>" + crouch + " + " + use + "</b></color>] Nourrir\n[<color=yellow><b>" + alt + " + " + use + "</b></color>] Caresser";
            }
        }
        [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))] private static class CompanionPlayerTeleportPatch
        {
            /// <summary>
            /// Records before the teleport whether a follower is within 99 units. Postfix moves it
            /// only if that was true and TeleportTo returned true, placing it one unit along +x
            /// from the destination.
            /// </summary>
            private static void Prefix(Player __instance, out bool __state) { __state = __instance == Player.m_localPlayer && CompanionRecovery.FollowerIsWithin(__instance, 99f); }
            private static void Postfix(Player __instance, Vector3 pos, bool __result, bool __state) { if (__result && __state && __instance == Player.m_localPlayer) CompanionRecovery.TeleportFollowerTo(pos + Vector3.right); }
        }
        [HarmonyPatch(typeof(InventoryGui), "Awake")] private static class CompanionRecallUiAwakePatch
        { private static void Postfix(InventoryGui __instance) { CompanionRecallUI.Create(__instance); } }
        [HarmonyPatch(typeof(InventoryGui), "Update")] private static class CompanionRecallUiUpdatePatch
        { private static void Postfix(InventoryGui __instance) { CompanionRecallUI.Refresh(__instance); } }
        [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealth))] private static class CompanionMaxHealthPatch
        { private static void Postfix(Character __instance, ref float __result) { if (CharmBinding.IsTrained(__instance)) __result = CharmBinding.CompanionMaxHealth(__instance); } }
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))] private static class CompanionDamageProgressPatch
        {
            /// <summary>
            /// Carries health before the hit, the attacker, and the alpha status of both sides from
            /// Prefix to Postfix.
            /// </summary>
            private sealed class State { internal float Hp; internal Character Attacker; internal bool Victim, Source; }
            private static void Prefix(Character __instance, HitData hit, out State __state)
            {
                __state = new State { Hp = __instance.GetHealth(), Attacker = hit?.GetAttacker(), Victim = CharmBinding.IsAlpha(__instance) };
                CharmBinding.BeginDamage(__instance, hit);
                // Attacker alpha status is read after BeginDamage has run.
                __state.Source = __state.Attacker != null && CharmBinding.IsAlpha(__state.Attacker);
                // ApplyArmor is looked up by reflection each hit; if it is not found, the armor
                // step is skipped.
                if (CharmBinding.IsTrained(__instance) && hit != null) AccessTools.Method(hit.GetType(), "ApplyArmor", new[] { typeof(float) })?.Invoke(hit, new object[] { CharmBinding.CompanionArmor(__instance) });
                if (__state.Attacker != null && CharmBinding.IsTrained(__state.Attacker) && hit != null)
                { float total = hit.m_damage.GetTotalDamage(); if (total > .01f) hit.m_damage.Modify(CharmBinding.CompanionDamage(__state.Attacker) / total); }
            }
            private static void Postfix(Character __instance, HitData hit, State __state)
            {
                // XP and defense alerts need an actual health drop, so fully blocked hits and
                // healing give nothing.
                if (__state != null && __state.Hp - __instance.GetHealth() > 0f)
                {
                    if (__state.Source && CharmBinding.AreEnemies(__state.Attacker, __instance)) CharmBinding.AddAttackXp(__state.Attacker, CompanionAttackXp.Value);
                    if (__state.Victim && __state.Attacker != null && CharmBinding.AreEnemies(__state.Attacker, __instance)) CharmBinding.AddRobustXp(__instance, CompanionRobustXp.Value);
                    // When a protected character loses health, defenders are alerted with the
                    // victim's position and the attacker.
                    if (__state.Attacker != null && CompanionAlliances.IsProtected(__instance)) CompanionDefense.NotifyAttack(__instance.transform.position, __state.Attacker);
                }
                // EndDamage runs even when no health was lost, closing the BeginDamage call from
                // Prefix.
                CharmBinding.EndDamage(__instance);
            }
        }
        [HarmonyPatch(typeof(Character), "OnDeath")] private static class CompanionDeathPatch
        { private static void Prefix(Character __instance) { CompanionDefense.Forget(__instance); if (CharmBinding.IsAlpha(__instance)) CompanionRecovery.ForgetDead(__instance); } }
        [HarmonyPatch(typeof(Character), "OnDestroy")] private static class CompanionDestroyPatch
        { private static void Prefix(Character __instance) { CompanionDefense.Forget(__instance); } }
    }
}
