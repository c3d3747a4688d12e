/*
 * Opens the game's built-in radial menu with six companion commands when the configured shortcut
 * is pressed. UpdateInput checks the player and UI state and confirms that an owned companion is
 * loaded. It then makes sure the native RadialData asset is initialised and opens the wheel with a
 * reused CompanionRadialConfig. That config picks the companion again when the menu is built and
 * binds each emote-styled button to a command. Stay and Follow change the companion's MonsterAI
 * directly; the other commands hand off to CharmBinding or CompanionRecovery.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Valheim.UI;

namespace AllaRio.CompanionTraining
{
    internal static class CompanionCommandWheel
    {
        /// <summary>
        /// The setter for RadialMenuElement.Name is fetched once by reflection and used by Add to
        /// label each button.
        /// </summary>
        private static readonly MethodInfo SetName = AccessTools.PropertySetter(typeof(RadialMenuElement), "Name");
        /// <summary>
        /// Cached native radial menu, taken from the HUD on first use and reused afterwards.
        /// </summary>
        private static RadialBase radial;
        private static CompanionRadialConfig config;

        internal static void UpdateInput()
        {
            // Returns quietly while the shortcut setting is not bound.
            if (AllaRio.ValheimCore.CorePlugin.CompanionWheelKey == null) return;
            BepInEx.Configuration.KeyboardShortcut shortcut = AllaRio.ValheimCore.CorePlugin.CompanionWheelKey.Value;
            if (!shortcut.IsDown()) return;
            Player player = Player.m_localPlayer; CompanionTrainingPlugin.Log.LogInfo("[COMPANION-WHEEL] Input received: " + shortcut);
            if (player == null) { CompanionTrainingPlugin.Log.LogWarning("[COMPANION-WHEEL] No local player."); return; }
            if (AllaRio.ValheimCore.CoreUiWindows.Active) { CompanionTrainingPlugin.Log.LogWarning("[COMPANION-WHEEL] A Core window currently owns the UI."); return; }
            Character companion = ActiveCompanion(player);
            if (companion == null) { CompanionTrainingPlugin.Log.LogWarning("[COMPANION-WHEEL] No owned companion is loaded."); player.Message(MessageHud.MessageType.Center, "Aucun compagnon personnel disponible.", 0, null); return; }
            // The cached radial is kept only while Unity still reports it alive; otherwise it is
            // looked up again from the HUD.
            radial = radial ? radial : (Hud.instance ? Hud.instance.m_radialMenu : null);
            if (!radial) { CompanionTrainingPlugin.Log.LogWarning("[COMPANION-WHEEL] Native RadialBase was not found, including inactive objects."); return; }
            if (!EnsureRadialData()) { CompanionTrainingPlugin.Log.LogWarning("[COMPANION-WHEEL] Native RadialData asset was not found."); return; }
            radial.CanOpen = true;
            // The companion config is made once and reused on every open.
            config = config ? config : ScriptableObject.CreateInstance<CompanionRadialConfig>();
            // Opens with the game's own config first, then sets the input-delay hook and animation
            // flag before opening again with the companion config, whose commands are the ones
            // shown.
            radial.Open(RadialData.SO.OpenConfig, null);
            // While the wheel is in use, the interaction delay it reports is passed on to the
            // player controller.
            radial.OnInteractionDelay = delay => PlayerController.SetTakeInputDelay(delay);
            radial.ShouldAnimateIn = true;
            radial.Open(config, null);
            CompanionTrainingPlugin.Log.LogInfo("[COMPANION-WHEEL] Native radial opened.");
        }
        /// <summary>
        /// Returns true if RadialData is already set; otherwise scans every loaded RadialDataSO and
        /// initialises RadialData with the first one that has all three pieces the wheel uses.
        /// </summary>
        private static bool EnsureRadialData()
        {
            if (RadialData.SO != null) return true;
            foreach (RadialDataSO candidate in Resources.FindObjectsOfTypeAll<RadialDataSO>())
            {
                // Candidates missing the open config, emote element or mappings are skipped, since
                // UpdateInput and Add need all three.
                if (candidate == null || candidate.OpenConfig == null || candidate.EmoteElement == null || candidate.EmoteMappings == null) continue;
                RadialData.Init(candidate);
                CompanionTrainingPlugin.Log.LogInfo("[COMPANION-WHEEL] Loaded Vanilla RadialData initialized on demand.");
                return true;
            }
            return false;
        }

        private sealed class CompanionRadialConfig : ScriptableObject, IRadialConfig
        {
            public string LocalizedName { get { return "Companion"; } }
            public Sprite Sprite { get { return null; } }
            /// <summary>
            /// The companion is found again when the menu is built, and each action lambda captures
            /// that result; a null companion is passed to the handlers as is.
            /// </summary>
            public void InitRadialConfig(RadialBase target)
            {
                Player player = Player.m_localPlayer; Character companion = ActiveCompanion(player); List<RadialMenuElement> elements = new List<RadialMenuElement>();
                Add(elements, Emotes.sit, "Stay", () => Stay(companion));
                Add(elements, Emotes.wave, "Follow", () => Follow(companion, player));
                Add(elements, Emotes.rest, "Heal", () => CharmBinding.Feed(companion, player));
                Add(elements, Emotes.challenge, "Come Back to me", () => CompanionRecovery.ComeBack(companion, player));
                Add(elements, Emotes.nonono, "Run (from danger)", () => Run(companion, player));
                Add(elements, Emotes.cheer, "Go back home", () => CompanionRecovery.ReturnHome(companion));
                target.ConstructRadial(elements);
            }
            private static void Add(List<RadialMenuElement> list, Emotes emote, string name, Action action)
            {
                // Each button is a copy of the native emote element, styled by that emote's
                // mapping and labelled with the given text.
                EmoteElement element = Instantiate(RadialData.SO.EmoteElement); element.Init(RadialData.SO.EmoteMappings.GetMapping(emote)); SetName.Invoke(element, new object[] { name });
                // Interact always reports success, and CloseOnInteract always closes the wheel
                // after one choice.
                element.Interact = () => { action(); return true; }; element.CloseOnInteract = () => true; list.Add(element);
            }
        }
        /// <summary>
        /// Returns the first owned companion found that follows the player; if none follows, the
        /// nearest owned one. Returns null if none is loaded.
        /// </summary>
        private static Character ActiveCompanion(Player player)
        {
            Character best = null; float bestDistance = float.MaxValue;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                Tameable tameable = candidate ? candidate.GetComponent<Tameable>() : null;
                if (!tameable || !CharmBinding.IsOwnedAlpha(tameable, player)) continue;
                MonsterAI ai = candidate.GetComponent<MonsterAI>();
                if (ai && ai.GetFollowTarget() == player.gameObject) return candidate;
                // Squared distance is enough for comparing and avoids a square root.
                float distance = Vector3.SqrMagnitude(candidate.transform.position - player.transform.position);
                if (distance < bestDistance) { bestDistance = distance; best = candidate; }
            }
            return best;
        }
        private static void Stay(Character companion)
        {
            MonsterAI ai = companion ? companion.GetComponent<MonsterAI>() : null; if (!ai) return;
            // The follow target is cleared and a patrol point is set, and CompanionRecovery is
            // told of a manual command with following false.
            ai.SetFollowTarget(null); ai.SetPatrolPoint(); CompanionRecovery.OnManualCommand(companion, false);
        }
        private static void Follow(Character companion, Player player)
        {
            MonsterAI ai = companion ? companion.GetComponent<MonsterAI>() : null; if (!ai || !player) return;
            // The reverse of Stay: the player becomes the follow target, the patrol point is
            // reset, and the manual command is reported with following true.
            ai.SetFollowTarget(player.gameObject); ai.ResetPatrolPoint(); CompanionRecovery.OnManualCommand(companion, true);
        }
        private static void Run(Character companion, Player player) => CompanionRecovery.RunFromDanger(companion, player);
    }
}
