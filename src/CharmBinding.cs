/*
 * Turns a tamed level-3 creature into a named, owned companion and then runs its combat stats,
 * skill growth, wounded state, feeding, healing, size and map pin. Binding is two-step: TryBegin
 * or TryBeginDirect freezes the target and opens a naming prompt, and the prompt's reply reaches
 * Commit, which re-checks the target and writes the companion flags into the creature's ZDO.
 * Persistent facts (alpha, owner, skills, wounded, feed timers) live in ZDO keys so they travel
 * with the creature. Values that must be put back later (speeds, flee threshold, scale, collider
 * size, pins) live in static dictionaries on the local client and are restored by the matching
 * undo method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AllaRio.CompanionTraining
{
    /// <summary>
    /// Static helper used by the plugin's patches; all state is either in the target creature's ZDO
    /// or in the static collections below, and one naming prompt at a time is tracked through
    /// _pending.
    /// </summary>
    internal static class CharmBinding
    {
        /// <summary>
        /// Maximum distance in metres between player and target, checked when binding starts and
        /// again when the name is committed.
        /// </summary>
        private const float Range = 5f;
        /// <summary>
        /// ZDO bool marking an active companion; most methods here return early unless it is set.
        /// </summary>
        internal const string AlphaKey = "AllaRio.Companion.Alpha";
        internal const string OwnerKey = "AllaRio.Companion.Owner";
        internal const string SpeciesKey = "AllaRio.Companion.Species";
        /// <summary>
        /// ZDO bool for a former companion; IsTrained and ApplyAlphaVisual accept it, and Commit
        /// keeps the skills of a creature that has it.
        /// </summary>
        internal const string RetiredKey = "AllaRio.Companion.Retired";
        private const string AlphaScaleAppliedKey = "AllaRio.Companion.AlphaScaleApplied";
        /// <summary>
        /// Wounded and healing flags are both cleared together by FinishWounded and by Commit.
        /// </summary>
        private const string WoundedKey = "AllaRio.Companion.Wounded";
        private const string HealKey = "AllaRio.Companion.Healing";

        /// <summary>
        /// Both feed keys hold DateTime.UtcNow tick values rather than Time.time, so the windows
        /// are wall-clock based and stored on the ZDO.
        /// </summary>
        private const string FeedUntilKey = "AllaRio.Companion.FeedUntil";
        private const string FeedCooldownKey = "AllaRio.Companion.FeedCooldown";
        /// <summary>
        /// Remembers whether the companion was following when it was wounded, so FinishWounded can
        /// put it back on its owner.
        /// </summary>
        private const string WasFollowKey = "AllaRio.Companion.WasFollow";
        /// <summary>
        /// Skill keys hold floats that Skill and AddSkill clamp to 0..100; each point adds 1% to
        /// the related stats.
        /// </summary>
        private const string AttackSkillKey = "AllaRio.Companion.AttackSkill";
        private const string RobustSkillKey = "AllaRio.Companion.RobustSkill";

        /// <summary>
        /// The single open naming request; Commit ignores replies from any other PendingName, and
        /// every exit from Commit except the empty-name re-prompt sets it back to null.
        /// </summary>
        private static PendingName _pending;

        /// <summary>
        /// Time.time at which the next one-second heal tick is allowed, per companion.
        /// </summary>
        private static readonly Dictionary<Character, float> NextRegen = new Dictionary<Character, float>();
        /// <summary>
        /// Time.time of the last combat contact, used to hold off passive regeneration for 60
        /// seconds.
        /// </summary>
        private static readonly Dictionary<Character, float> LastCombat = new Dictionary<Character, float>();
        /// <summary>
        /// Original walk/run speeds (x = walk, y = run) saved while wounded; kept apart from
        /// NamingSpeeds so the two slowdowns each restore from their own record.
        /// </summary>
        private static readonly Dictionary<Character, Vector2> SavedSpeeds = new Dictionary<Character, Vector2>();
        private static readonly Dictionary<Character, Vector2> NamingSpeeds = new Dictionary<Character, Vector2>();
        /// <summary>
        /// Original flee threshold saved by EnterWounded and put back by FinishWounded.
        /// </summary>
        private static readonly Dictionary<Character, float> SavedFleeThresholds = new Dictionary<Character, float>();
        /// <summary>
        /// Original local scale and collider size are captured once, so repeated ApplyAlphaVisual
        /// calls scale from the first values instead of compounding.
        /// </summary>
        private static readonly Dictionary<Character, Vector3> OriginalScales = new Dictionary<Character, Vector3>();
        /// <summary>
        /// Alpha victims currently being hit with a butcher-type weapon; filled by BeginDamage and
        /// emptied by EndDamage.
        /// </summary>
        private static readonly HashSet<Character> ButcherKills = new HashSet<Character>();
        /// <summary>
        /// Map pins this client added, keyed by the companion's ZDOID.
        /// </summary>
        private static readonly Dictionary<ZDOID, Minimap.PinData> PersonalPins = new Dictionary<ZDOID, Minimap.PinData>();
        private static readonly Dictionary<Character, ColliderShape> OriginalColliders = new Dictionary<Character, ColliderShape>();

        /// <summary>
        /// Removes every personal pin from the minimap if it exists, and empties the dictionary in
        /// any case so stale pin data is not reused.
        /// </summary>
        internal static void ClearPersonalPins()
        {
            if (Minimap.instance != null)
            {
                foreach (Minimap.PinData pin in PersonalPins.Values)
                    if (pin != null) Minimap.instance.RemovePin(pin);
            }
            PersonalPins.Clear();
        }

        /// <summary>
        /// Receiver handed to TextInput for the name prompt; it carries everything Commit needs,
        /// and Item and Inventory are null when binding was started without a charm.
        /// </summary>
        private sealed class PendingName : TextReceiver
        {
            internal readonly Player Player;
            internal readonly Inventory Inventory;
            internal readonly ItemDrop.ItemData Item;
            internal readonly Character Target;
            internal readonly CompanionTrainingPlugin.Species Species;
            internal PendingName(
                Player p,
                Inventory i,
                ItemDrop.ItemData item,
                Character target,
                CompanionTrainingPlugin.Species species)
            {
                Player = p;
                Inventory = i;
                Item = item;
                Target = target;
                Species = species;
            }
            /// <summary>
            /// Returning an empty string makes the prompt open blank.
            /// </summary>
            public string GetText() { return ""; }
            /// <summary>
            /// The prompt's reply goes straight to Commit, which checks that this receiver is still
            /// the pending one.
            /// </summary>
            public void SetText(string text) { CharmBinding.Commit(this, text); }
        }
        internal static bool HasPendingName { get { return _pending != null; } }
        /// <summary>
        /// Retired companions pass this check because only the alpha flag is tested, so they can be
        /// bound again.
        /// </summary>
        internal static bool CanBecomeCompanion(Character c) { return c != null && !c.IsDead() && c.IsTamed() && c.GetLevel() == 3 && !IsAlpha(c) && CompanionTrainingPlugin.GetSpecies(c) != CompanionTrainingPlugin.Species.None; }

        /// <summary>
        /// Must run before the damage is applied, paired with EndDamage afterwards, so
        /// IsButcherKill can be asked in between. Any hit involving an alpha, as victim or
        /// attacker, refreshes its LastCombat time. The victim is marked only if it is an alpha and
        /// the attacker is a player whose current weapon has a prefab name containing "Butcher" or
        /// an item name containing "butcher" or "boucher", case-insensitive.
        /// </summary>
        internal static void BeginDamage(Character victim, HitData hit)
        {
            if (victim == null || hit == null) return;
            if (IsAlpha(victim)) LastCombat[victim] = Time.time;
            Character attacker = hit.GetAttacker();
            if (attacker != null && IsAlpha(attacker)) LastCombat[attacker] = Time.time;
            if (!IsAlpha(victim)) return;

            Player player = hit.GetAttacker() as Player;
            ItemDrop.ItemData item = player == null ? null : player.GetCurrentWeapon();
            string prefab = item == null || item.m_dropPrefab == null ? string.Empty : item.m_dropPrefab.name;
            string name = item == null || item.m_shared == null ? string.Empty : item.m_shared.m_name ?? string.Empty;
            if (prefab.IndexOf("Butcher", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("butcher", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("boucher", StringComparison.OrdinalIgnoreCase) >= 0)
                ButcherKills.Add(victim);
        }

        /// <summary>
        /// Clears the mark so a later hit with another weapon is not treated as a butcher kill.
        /// </summary>
        internal static void EndDamage(Character victim)
        {
            if (victim != null) ButcherKills.Remove(victim);
        }

        internal static bool IsButcherKill(Character victim)
        {
            return victim != null && ButcherKills.Contains(victim);
        }
        /// <summary>
        /// True only when the creature has a valid network view and its ZDO carries the alpha flag;
        /// retired companions return false.
        /// </summary>
        internal static bool IsAlpha(Character c) {
            if (c == null) return false;
            var view = c.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            var zdo = view.GetZDO();
            return zdo != null && zdo.GetBool(AlphaKey, false);
        }
        /// <summary>
        /// Like IsAlpha but also true for retired companions, so it covers any creature that has
        /// ever been bound and not yet reset.
        /// </summary>
        internal static bool IsTrained(Character c)
        {
            if (c == null) return false;
            var view = c.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && (zdo.GetBool(AlphaKey, false) || zdo.GetBool(RetiredKey, false));
        }

        /// <summary>
        /// Reads a skill value from the ZDO, returning 0 when there is no valid view and clamping
        /// stored values to 0..100.
        /// </summary>
        internal static float Skill(Character c, string key)
        {
            var view = c == null ? null : c.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo == null ? 0f : Mathf.Clamp(zdo.GetFloat(key, 0f), 0f, 100f);
        }
        /// <summary>
        /// Species base damage times 1 + attack skill / 100. For example a wolf with attack skill
        /// 50 deals 200 × 1.5 = 300; any species without a case here uses 32.
        /// </summary>
        internal static float CompanionDamage(Character c)
        {
            float skill = 1f + Skill(c, AttackSkillKey) * 0.01f;
            switch (CompanionTrainingPlugin.GetSpecies(c))
            {
                case CompanionTrainingPlugin.Species.Wolf: return 200f * skill;
                case CompanionTrainingPlugin.Species.Lox: return 300f * skill;
                case CompanionTrainingPlugin.Species.Asksvin: return 220f * skill;
                case CompanionTrainingPlugin.Species.Moose: return 180f * skill;
                case CompanionTrainingPlugin.Species.OdinBear: return 220f * skill;
                default: return 32f * skill;
            }
        }
        /// <summary>
        /// Species base health times 1 + robustness / 100; a lox at robustness 100 gets 3500 × 2 =
        /// 7000, and unlisted species start from 60.
        /// </summary>
        internal static float CompanionMaxHealth(Character c)
        {
            float skill = Skill(c, RobustSkillKey);
            switch (CompanionTrainingPlugin.GetSpecies(c))
            {
                case CompanionTrainingPlugin.Species.Wolf: return 300f * (1f + skill * 0.01f);
                case CompanionTrainingPlugin.Species.Lox: return 3500f * (1f + skill * 0.01f);
                case CompanionTrainingPlugin.Species.Asksvin: return 1800f * (1f + skill * 0.01f);
                case CompanionTrainingPlugin.Species.Moose: return 1200f * (1f + skill * 0.01f);
                case CompanionTrainingPlugin.Species.OdinBear: return 1800f * (1f + skill * 0.01f);
                default: return 60f * (1f + skill * 0.01f);
            }
        }
        /// <summary>
        /// Armor uses the same robustness multiplier as health; a wolf at robustness 40 gets 10 ×
        /// 1.4 = 14.
        /// </summary>
        internal static float CompanionArmor(Character c)
        {
            float skill = Skill(c, RobustSkillKey);
            switch (CompanionTrainingPlugin.GetSpecies(c))
            {
                case CompanionTrainingPlugin.Species.Lox: return 40f * (1f + skill * 0.01f);
                case CompanionTrainingPlugin.Species.Wolf: return 10f * (1f + skill * 0.01f);
                case CompanionTrainingPlugin.Species.Asksvin: return 30f * (1f + skill * 0.01f);
                case CompanionTrainingPlugin.Species.Moose: return 25f * (1f + skill * 0.01f);
                case CompanionTrainingPlugin.Species.OdinBear: return 30f * (1f + skill * 0.01f);
                default: return 10f * (1f + skill * 0.01f);
            }
        }

        internal static void AddAttackXp(Character c, float xp) { AddSkill(c, AttackSkillKey, xp, "Attack"); }
        internal static void AddRobustXp(Character c, float xp) { AddSkill(c, RobustSkillKey, xp, "Robustness"); }
        /// <summary>
        /// Adds only non-negative XP to an alpha's skill and caps it at 100; nothing is written or
        /// logged once the value is already at the cap. The GetComponent call is reached only after
        /// IsAlpha has confirmed a valid view.
        /// </summary>
        private static void AddSkill(Character c, string key, float xp, string label)
        {
            if (!IsAlpha(c)) return;
            var zdo = c.GetComponent<ZNetView>().GetZDO();
            if (zdo == null) return;
            float old = Mathf.Clamp(zdo.GetFloat(key, 0f), 0f, 100f);
            float value = Mathf.Clamp(old + Mathf.Max(0f, xp), 0f, 100f);
            if (value != old)
            {
                zdo.Set(key, value);
                CompanionTrainingPlugin.Log.LogInfo("[COMPANION-SKILL] " + label + " " + old.ToString("0.##") + "->" + value.ToString("0.##"));
            }
        }

        internal static bool AreEnemies(Character a, Character b) { return a != null && b != null && BaseAI.IsEnemy(a, b); }

        /// <summary>
        /// Only alphas can be wounded; the flag is read from the ZDO so every client sees the same
        /// state.
        /// </summary>
        internal static bool IsWounded(Character c)
        {
            if (!IsAlpha(c)) return false;
            ZDO zdo = c.GetComponent<ZNetView>().GetZDO();
            return zdo != null && zdo.GetBool(WoundedKey, false);
        }

        /// <summary>
        /// Entered when an alpha would die; returns early if already wounded so the saved flee
        /// threshold and follow state are not overwritten. Sets the flee threshold to 1 to enable
        /// the flee behaviour the log refers to, records whether it was following, staggers it,
        /// halves its speed and forces it alerted.
        /// </summary>
        internal static void EnterWounded(Character c)
        {
            if (!IsAlpha(c)) return;
            ZDO zdo = c.GetComponent<ZNetView>().GetZDO();
            if (zdo == null || zdo.GetBool(WoundedKey, false)) return;

            zdo.Set(WoundedKey, true);
            zdo.Set(HealKey, false);
            MonsterAI ai = c.GetComponent<MonsterAI>();
            bool wasFollow = ai != null && ai.GetFollowTarget() != null;
            // Saved only once, so the first recorded value is what FinishWounded restores.
            if (ai != null && !SavedFleeThresholds.ContainsKey(c)) { SavedFleeThresholds[c] = ai.m_fleeIfLowHealth; ai.m_fleeIfLowHealth = 1f; }
            zdo.Set(WasFollowKey, wasFollow);
            TryStagger(c);

            SetHalfSpeed(c, true);
            BaseAI baseAI = c.GetComponent<BaseAI>();
            if (baseAI != null)
            {
                // SetAlerted is found by reflection on the runtime AI type; a missing method or a
                // thrown exception is ignored.
                var method = AccessTools.Method(baseAI.GetType(), "SetAlerted", new[] { typeof(bool) }, null);
                if (method != null) { try { method.Invoke(baseAI, new object[] { true }); } catch { } }
            }
            CompanionTrainingPlugin.Log.LogInfo("[COMPANION] WOUNDED: " + Utils.GetPrefabName(c.gameObject) + " intercepted at 1 HP; skills preserved, vanilla flee enabled, speed 50%, previous=" + (wasFollow ? "Follow" : "Stay"));
        }

        /// <summary>
        /// Staggers away from where the creature faces by passing the reverse of its forward
        /// vector; the method is looked up on the runtime type first and then on Character, and
        /// failures are swallowed.
        /// </summary>
        private static void TryStagger(Character c)
        {
            try
            {
                var method = AccessTools.Method(c.GetType(), "Stagger", new[] { typeof(Vector3) }, null)
                             ?? AccessTools.Method(typeof(Character), "Stagger", new[] { typeof(Vector3) }, null);
                if (method != null) method.Invoke(c, new object[] { -c.transform.forward });
            }
            catch { }
        }


        /// <summary>
        /// Speed fields are reached by reflection; if either field is missing nothing changes.
        /// Halving always uses the saved originals, so a walk speed of 4 becomes 2 no matter how
        /// often it is called, and restoring happens only when a saved entry exists, which is then
        /// removed.
        /// </summary>
        private static void SetHalfSpeed(Character c, bool half)
        {
            var running = AccessTools.Field(c.GetType(), "m_runSpeed") ?? AccessTools.Field(typeof(Character), "m_runSpeed");
            var walking = AccessTools.Field(c.GetType(), "m_walkSpeed") ?? AccessTools.Field(typeof(Character), "m_walkSpeed");
            if (running == null || walking == null) return;
            if (half)
            {
                if (!SavedSpeeds.ContainsKey(c)) SavedSpeeds[c] = new Vector2((float)walking.GetValue(c), (float)running.GetValue(c));
                Vector2 speeds = SavedSpeeds[c];
                walking.SetValue(c, speeds.x * 0.5f);
                running.SetValue(c, speeds.y * 0.5f);
                return;
            }
            Vector2 restored;
            if (SavedSpeeds.TryGetValue(c, out restored))
            {
                walking.SetValue(c, restored.x);
                running.SetValue(c, restored.y);
                SavedSpeeds.Remove(c);
            }
        }

        /// <summary>
        /// Sets both speeds to 0 while the naming prompt is open and puts the saved values back
        /// afterwards; a second freeze keeps the first saved speeds.
        /// </summary>
        private static void FreezeForNaming(Character c, bool frozen)
        {
            if (c == null) return;
            var running = AccessTools.Field(c.GetType(), "m_runSpeed") ?? AccessTools.Field(typeof(Character), "m_runSpeed");
            var walking = AccessTools.Field(c.GetType(), "m_walkSpeed") ?? AccessTools.Field(typeof(Character), "m_walkSpeed");
            if (running == null || walking == null) return;
            if (frozen)
            {
                if (!NamingSpeeds.ContainsKey(c)) NamingSpeeds[c] = new Vector2((float)walking.GetValue(c), (float)running.GetValue(c));
                walking.SetValue(c, 0f);
                running.SetValue(c, 0f);
                return;
            }
            Vector2 speeds;
            if (NamingSpeeds.TryGetValue(c, out speeds)) { walking.SetValue(c, speeds.x); running.SetValue(c, speeds.y); NamingSpeeds.Remove(c); }
        }

        /// <summary>
        /// Feeding heals an alpha that is alive and below full health. It first looks in the
        /// player's inventory for an item matching the creature's accepted foods by item name or
        /// prefab name, then may look further through the storage ledger. A success consumes one
        /// item, opens a 5-second healing window and starts a 60-second cooldown, both stored as
        /// UTC ticks on the ZDO.
        /// </summary>
        internal static void Feed(Character c, Player player)
        {
            if (!IsAlpha(c) || c.IsDead() || player == null) return;
            var view = c.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return;
            long now = DateTime.UtcNow.Ticks;
            long cooldown = zdo.GetLong(FeedCooldownKey, 0L);
            if (now < cooldown)
            {
                // Remaining cooldown rounded up, so 12.3 seconds left is shown as 13.
                int remaining = Mathf.CeilToInt((cooldown - now) / (float)TimeSpan.TicksPerSecond);
                player.Message(MessageHud.MessageType.Center, "Ce compagnon pourra être nourri dans " + remaining + " s.");
                return;
            }
            // The 0.01 margin treats a companion within a hair of its maximum as already full.
            if (c.GetHealth() >= (CompanionMaxHealth(c) - 0.01f)) { player.Message(MessageHud.MessageType.Center, "Ce compagnon est déjà en pleine santé."); return; }

            MonsterAI ai = c.GetComponent<MonsterAI>();
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData food = inventory == null ? null : inventory.GetAllItems().FirstOrDefault(item =>
                ai != null && ai.m_consumeItems != null &&
                ai.m_consumeItems.Any(accepted => accepted != null && item != null && item.m_shared != null &&
                    (accepted.m_itemData.m_shared.m_name == item.m_shared.m_name ||
                     (item.m_dropPrefab != null && accepted.gameObject.name == item.m_dropPrefab.name))));
            // Fallback: the search range is the larger of the craft and build ranges of whichever
            // container options are on; with both off the range stays 0 and every accepted food is
            // skipped.
            if (food == null && ai != null && ai.m_consumeItems != null)
            {
                float feedRange = 0f;
                if (AllaRio.CoreStorage.StoragePolicy.CraftFromContainers)
                    feedRange = Mathf.Max(feedRange, AllaRio.CoreStorage.StoragePolicy.CraftRange);
                if (AllaRio.CoreStorage.StoragePolicy.BuildFromContainers)
                    feedRange = Mathf.Max(feedRange, AllaRio.CoreStorage.StoragePolicy.BuildRange);

                foreach (ItemDrop accepted in ai.m_consumeItems)
                {
                    string acceptedName = accepted == null ? null : accepted.m_itemData?.m_shared?.m_name;
                    if (string.IsNullOrEmpty(acceptedName) || feedRange <= 0f) continue;
                    var costs = new List<AllaRio.CoreStorage.ResourceCost>
                    {
                        new AllaRio.CoreStorage.ResourceCost { Name = acceptedName, Amount = 1 }
                    };
                    // After Prepare reports success, the inventory is searched again for an item
                    // with that exact name, and the first match ends the loop.
                    if (AllaRio.CoreStorage.ResourceLedger.Prepare(player, costs, feedRange, true) && inventory != null)
                    {
                        food = inventory.GetAllItems().FirstOrDefault(item => (item?.m_shared?.m_name) == acceptedName);
                        if (food != null) break;
                    }
                }
            }
            if (food == null) { player.Message(MessageHud.MessageType.Center, "Vous n'avez aucune nourriture compatible pour soigner ce compagnon."); return; }

            // food can only be non-null when inventory is non-null, because both lookups read from
            // it.
            inventory.RemoveOneItem(food);
            zdo.Set(FeedUntilKey, now + 5L * TimeSpan.TicksPerSecond);
            zdo.Set(FeedCooldownKey, now + 60L * TimeSpan.TicksPerSecond);
            // Clearing the tick time lets the first feeding heal happen on the very next
            // UpdateCompanion.
            NextRegen.Remove(c);
            CompanionTrainingPlugin.Log.LogInfo("[COMPANION] FED: hp=" + c.GetHealth().ToString("0.##") + "/" + CompanionMaxHealth(c).ToString("0.##") + "; +10% max HP/s for 5 seconds.");
        }

        /// <summary>
        /// Per-companion tick, run only by the owner of the network object. While a feed window is
        /// open it heals 10% of max health once per second, for example 30 HP per tick on a 300 HP
        /// wolf. Otherwise it waits until the creature has been out of combat for 60 seconds, then
        /// heals CompanionRegen percent of max health each second, never less than 0.1.
        /// </summary>
        internal static void UpdateCompanion(Character c)
        {
            if (!IsAlpha(c) || c.IsDead()) return;
            float max = CompanionMaxHealth(c);
            var view = c.GetComponent<ZNetView>();
            // Only the owning client changes health and flags, so the same companion is not healed
            // by several clients.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            if (zdo == null) return;
            // Any wounded or healing flag found here ends the wounded state at once (flags, speed,
            // alert and flee threshold restored), so it lasts no longer than the next update.
            if (zdo.GetBool(WoundedKey, false) || zdo.GetBool(HealKey, false)) FinishWounded(c);
            if (c.GetHealth() < max - 0.01f)
            {
                float now = Time.time;
                if (DateTime.UtcNow.Ticks < zdo.GetLong(FeedUntilKey, 0L))
                {
                    float next;
                    if (!NextRegen.TryGetValue(c, out next) || now >= next)
                    {
                        NextRegen[c] = now + 1f;
                        c.Heal(Mathf.Max(0.1f, max * 0.1f), true);
                    }
                    // While fed, passive regeneration is skipped even between feed ticks.
                    return;
                }
        BaseAI ai = c.GetBaseAI();
        // Being alerted or having a target counts as combat and restarts the 60-second wait.
        if (ai != null && (ai.IsAlerted() || ai.GetTargetCreature() != null))
        {
            LastCombat[c] = now;
            return;
        }
        float last;
        // The first time a companion is seen, the wait starts now rather than healing at once.
        if (!LastCombat.TryGetValue(c, out last)) { LastCombat[c] = now; return; }
        if (now - last < 60f) return;
        float nextHeal;
                if (!NextRegen.TryGetValue(c, out nextHeal) || now >= nextHeal) {
                    NextRegen[c] = now + 1f;
                    c.Heal(Mathf.Max(0.1f, max * (CompanionTrainingPlugin.CompanionRegen.Value / 100f)), true);
                }
            }
        }

        /// <summary>
        /// Reverses EnterWounded: clears both flags, restores speed, drops the heal timer and turns
        /// off alerting. If it was following before, it follows its owner again, but only when that
        /// owner is among the currently loaded characters. The saved flee threshold is restored and
        /// forgotten.
        /// </summary>
        private static void FinishWounded(Character c)
        {
            var view = c.GetComponent<ZNetView>(); ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return;
            bool wasFollow = zdo.GetBool(WasFollowKey, false);
            zdo.Set(WoundedKey, false); zdo.Set(HealKey, false); SetHalfSpeed(c, false); NextRegen.Remove(c);
            BaseAI baseAI = c.GetComponent<BaseAI>();
            if (baseAI != null) { var method = AccessTools.Method(baseAI.GetType(), "SetAlerted", new[] { typeof(bool) }, null); if (method != null) { try { method.Invoke(baseAI, new object[] { false }); } catch { } } }
            if (wasFollow)
            {
                Player owner = FindOwner(zdo.GetLong(OwnerKey, 0L));
                if (owner != null) { MonsterAI ai = c.GetComponent<MonsterAI>(); if (ai != null) { ai.SetFollowTarget(owner.gameObject); ai.ResetPatrolPoint(); } }
            }
            MonsterAI restored = c.GetComponent<MonsterAI>(); float flee;
            if (restored != null && SavedFleeThresholds.TryGetValue(c, out flee)) { restored.m_fleeIfLowHealth = flee; SavedFleeThresholds.Remove(c); }
            CompanionTrainingPlugin.Log.LogInfo("[COMPANION] RECOVERED 100%: resumes " + (wasFollow ? "Follow" : "Stay") + ".");
        }

        /// <summary>
        /// Linear search of loaded characters for a player with the given ID; returns null when
        /// that player is not present.
        /// </summary>
        private static Player FindOwner(long id) { foreach (Character c in Character.GetAllCharacters()) { Player p = c as Player; if (p != null && p.GetPlayerID() == id) return p; } return null; }



        /// <summary>
        /// Sets a tame's follow state by calling its Command method through reflection, and does
        /// nothing when the m_follow field already equals the wanted value. Bool parameters after
        /// the user are passed true, others use their default or null, and any exception is
        /// swallowed.
        /// </summary>
        private static void TryCommand(Tameable tame, Humanoid user, bool desiredFollow)
        {
            if (tame == null || user == null) return;
            try
            {
                var fieldInfo = AccessTools.Field(typeof(Tameable), "m_follow");
                if (fieldInfo != null && fieldInfo.FieldType == typeof(bool) && (bool)fieldInfo.GetValue(tame) == desiredFollow) return;
                var method = typeof(Tameable).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "Command" && m.GetParameters().Length >= 1 && typeof(Humanoid).IsAssignableFrom(m.GetParameters()[0].ParameterType)); if (method == null) return;
                var parameters = method.GetParameters(); var args = new object[parameters.Length]; args[0] = user;
                for (int i = 1; i < parameters.Length; i++) { args[i] = parameters[i].ParameterType == typeof(bool) ? (object)true : (parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null); }
                method.Invoke(tame, args);
            }
            catch { }
        }

        /// <summary>
        /// True only for an alpha whose stored owner ID equals this player's ID.
        /// </summary>
        internal static bool IsOwnedAlpha(Tameable tame, Player player) { if (tame == null || player == null) return false; var view = tame.GetComponent<ZNetView>(); if (view == null || !view.IsValid()) return false; var zdo = view.GetZDO(); return zdo != null && zdo.GetBool(AlphaKey, false) && zdo.GetLong(OwnerKey, 0L) == player.GetPlayerID(); }
        internal static bool IsFollowing(Character character) { var ai = character == null ? null : character.GetComponent<MonsterAI>(); return ai != null && ai.GetFollowTarget() != null; }
        /// <summary>
        /// Keeps at most one follower per owner among loaded creatures: every other alpha owned by
        /// this player that is following is switched to stay, with its patrol point set where it
        /// stands.
        /// </summary>
        internal static void StopOtherOwnedCompanions(Player owner, Character selected)
        {
            if (owner == null) return;
            long playerId = owner.GetPlayerID();
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (candidate == null || candidate == selected || !IsAlpha(candidate)) continue;
                ZNetView view = candidate.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null || zdo.GetLong(OwnerKey, 0L) != playerId) continue;
                MonsterAI ai = candidate.GetComponent<MonsterAI>();
                if (ai != null && ai.GetFollowTarget() != null) { ai.SetFollowTarget(null); ai.SetPatrolPoint(); CompanionTrainingPlugin.Log.LogInfo("[COMPANION] other active follower switched to Stay."); }
            }
        }

        /// <summary>
        /// Applies to alphas and retired companions. Scale grows with robustness: an asksvin at 100
        /// gets 1.08 + 0.075 = 1.155, a lox at 100 gets 1.03 + 0.05 = 1.08, others at 100 get 1.2.
        /// The capsule's radius, height and centre are divided by the same factor, which offsets
        /// the larger transform so the collider keeps its original world size.
        /// </summary>
        internal static void ApplyAlphaVisual(Character character)
        {
            if (character == null)
                return;
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
                return;
            ZDO zdo = view.GetZDO();
            if (zdo == null || (!zdo.GetBool(AlphaKey, false) && !zdo.GetBool(RetiredKey, false)))
                return;
            // Captured only on the first call, so reapplying after skill growth scales from the
            // true original.
            if (!OriginalScales.ContainsKey(character))
                OriginalScales[character] = character.transform.localScale;
            CompanionTrainingPlugin.Species species = CompanionTrainingPlugin.GetSpecies(character);
            float scale = species == CompanionTrainingPlugin.Species.Asksvin ? 1.08f + Skill(character, RobustSkillKey) * 0.00075f
                      : species == CompanionTrainingPlugin.Species.Lox ? 1.03f + Skill(character, RobustSkillKey) * 0.0005f
                      : 1.1f + Skill(character, RobustSkillKey) * 0.001f;
            character.transform.localScale = OriginalScales[character] * scale;
            CapsuleCollider capsule = character.GetComponent<CapsuleCollider>();
            if (capsule != null)
            {
                ColliderShape original;
                if (!OriginalColliders.TryGetValue(character, out original))
                {
                    original = new ColliderShape
                    {
                        Collider = capsule,
                        Radius = capsule.radius,
                        Height = capsule.height,
                        Center = capsule.center
                    };
                    OriginalColliders[character] = original;
                }
                capsule.radius = original.Radius / scale;
                capsule.height = original.Height / scale;
                capsule.center = original.Center / scale;
            }
            BaseAI aiForImmunities = character.GetBaseAI();
            if (aiForImmunities != null)
            {
                // Also sets fire and lava avoidance, and avoids water only when the creature is
                // not following someone.
                aiForImmunities.m_avoidFire = true;
                aiForImmunities.m_avoidLava = true;
                var monster = aiForImmunities as MonsterAI;
                aiForImmunities.m_avoidWater = monster == null || monster.GetFollowTarget() == null;
            }
        }

        /// <summary>
        /// Puts back the scale and capsule values saved by ApplyAlphaVisual and forgets them; a
        /// character with no saved entries is left unchanged.
        /// </summary>
        private static void RestoreAlphaVisual(Character character)
        {
            if (character == null)
                return;
            Vector3 scale;
            if (OriginalScales.TryGetValue(character, out scale))
            {
                character.transform.localScale = scale;
                OriginalScales.Remove(character);
            }
            ColliderShape collider;
            if (OriginalColliders.TryGetValue(character, out collider))
            {
                // The stored collider reference is checked because the component may have been
                // destroyed since it was saved.
                if (collider.Collider != null)
                {
                    collider.Collider.radius = collider.Radius;
                    collider.Collider.height = collider.Height;
                    collider.Collider.center = collider.Center;
                }
                OriginalColliders.Remove(character);
            }
        }


        internal static void RestoreReleasedVisual(Character character)
        {
            RestoreAlphaVisual(character);
        }

        /// <summary>
        /// Keeps at most one personal pin: the one for the active backup reported by
        /// CompanionRecovery. Pins for any other ID, or all pins when pins are turned off or there
        /// is no backup, are removed first. The surviving pin is then created if needed and moved
        /// to the live ZDO position, or to the backup position when the ZDO is not loaded.
        /// </summary>
        internal static void UpdatePersonalCompanionPin()
        {
            try
            {
                if (Minimap.instance == null || Player.m_localPlayer == null)
                    return;
                ZDOID activeId;
                string name;
                Vector3 backupPosition;
                bool hasPin = CompanionRecovery.TryGetActiveBackup(out activeId, out name, out backupPosition);
                // ToArray copies the entries so pins can be removed from the dictionary during the
                // loop.
                foreach (var entry in PersonalPins.ToArray())
                {
                    bool obsolete = !CompanionTrainingPlugin.ShowPins.Value || !hasPin || !entry.Key.Equals(activeId);
                    if (!obsolete)
                        continue;
                    if (entry.Value != null)
                        Minimap.instance.RemovePin(entry.Value);
                    PersonalPins.Remove(entry.Key);
                }
                if (!CompanionTrainingPlugin.ShowPins.Value || !hasPin)
                    return;
                ZDO zdo = ZDOMan.instance?.GetZDO(activeId);
                Vector3 position = zdo != null ? zdo.GetPosition() : backupPosition;
                // With pin names turned off the pin keeps an empty label.
                string label = CompanionTrainingPlugin.ShowPinNames.Value ? name : string.Empty;
                Minimap.PinData pin;
                if (!PersonalPins.TryGetValue(activeId, out pin) || pin == null)
                {
                    pin = AddPin(position, Minimap.PinType.Icon3, label);
                    if (pin != null) PersonalPins[activeId] = pin;
                }
                if (pin != null)
                {
                    pin.m_pos = position;
                    pin.m_name = label;
                }
            }
            catch (Exception ex)
            {
                CompanionTrainingPlugin.Log.LogWarning("[COMPANION-PIN] update failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Calls the first Minimap AddPin overload with at least five parameters, through
        /// reflection. It passes position, type and name, then false for the two flags, and fills
        /// any extra parameters with their default value or a zeroed value type; null comes back
        /// when no such method exists.
        /// </summary>
        private static Minimap.PinData AddPin(Vector3 position, Minimap.PinType type, string name)
        {
            var method = typeof(Minimap).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "AddPin" && m.GetParameters().Length >= 5);
            if (method == null)
                return null;
            var parameters = method.GetParameters();
            var args = new object[parameters.Length];
            args[0] = position;
            args[1] = type;
            args[2] = name;
            args[3] = false;
            args[4] = false;
            for (int i = 5; i < args.Length; i++)
                args[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : (parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null);
            return method.Invoke(Minimap.instance, args) as Minimap.PinData;
        }

        /// <summary>
        /// Returns the tamed name stored on the ZDO, or the species label when it is blank or
        /// unreadable, and the fixed string "Companion" if anything throws.
        /// </summary>
        internal static string GetCompanionName(Character c) { try { var view = c.GetComponent<ZNetView>(); ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null; string name = zdo == null ? null : zdo.GetString(ZDOVars.s_tamedName, ""); return string.IsNullOrWhiteSpace(name) ? SpeciesName(CompanionTrainingPlugin.GetSpecies(c)) : name; } catch { return "Companion"; } }

        /// <summary>
        /// Snapshot of a capsule's original size, kept with the collider it came from so
        /// RestoreAlphaVisual can write it back.
        /// </summary>
        private sealed class ColliderShape
        {
            internal CapsuleCollider Collider;
            internal float Radius;
            internal float Height;
            internal Vector3 Center;
        }

        /// <summary>
        /// Charm path: picks the nearest living, tamed, level-3, non-alpha creature of the charm's
        /// species within Range. With no target or no text input it refuses and returns false;
        /// otherwise it freezes the target, records the pending request and opens a prompt limited
        /// to 20 characters.
        /// </summary>
        internal static bool TryBegin(Player player, Inventory inventory, ItemDrop.ItemData item, CompanionTrainingPlugin.Species species)
        {
            Character target = Character.GetAllCharacters()
                .Where(candidate => candidate != null && !candidate.IsDead() && !IsAlpha(candidate) &&
                    candidate.IsTamed() && candidate.GetLevel() == 3 &&
                    CompanionTrainingPlugin.GetSpecies(candidate) == species &&
                    Vector3.Distance(player.transform.position, candidate.transform.position) <= Range)
                .OrderBy(candidate => Vector3.Distance(player.transform.position, candidate.transform.position))
                .FirstOrDefault();
            // The distance is used only for the log line.
            float distance = target == null ? Range + 0.001f : Vector3.Distance(player.transform.position, target.transform.position);

            if (target == null)
            {
                player.Message(MessageHud.MessageType.Center, "Trouvez un compagnon digne");
                CompanionTrainingPlugin.Log.LogInfo("[CHARM] use refused: no tame 2-star " + species + " within " + Range + "m");
                return false;
            }

            if (TextInput.instance == null)
            {
                player.Message(MessageHud.MessageType.Center, "Fenêtre de nom indisponible.");
                return false;
            }

            FreezeForNaming(target, true);
            _pending = new PendingName(player, inventory, item, target, species);
            TextInput.instance.RequestText(_pending, "Choisissez un nom à votre compagnon", 20);
            CompanionTrainingPlugin.Log.LogInfo("[CHARM] binding pending: " + species + ", target=" + Utils.GetPrefabName(target.gameObject) + ", distance=" + distance.ToString("0.00") + "m");
            return true;
        }

        /// <summary>
        /// Binding without a charm: the target is given directly, so Item and Inventory stay null
        /// and nothing is consumed in Commit. The coat palette selection is reset before the prompt
        /// opens.
        /// </summary>
        internal static bool TryBeginDirect(Player player, Character target)
        {
            if (player == null || !CanBecomeCompanion(target) || Vector3.Distance(player.transform.position, target.transform.position) > Range)
                return false;
            if (TextInput.instance == null)
            {
                player.Message(MessageHud.MessageType.Center, "Fenêtre de nom indisponible.");
                return false;
            }
            CompanionTrainingPlugin.Species species = CompanionTrainingPlugin.GetSpecies(target);
            FreezeForNaming(target, true);
            _pending = new PendingName(player, null, null, target, species);
            CompanionCoatPalette.ResetSelection();
            TextInput.instance.RequestText(_pending, "Choisissez un nom à votre compagnon", 20);
            CompanionTrainingPlugin.Log.LogInfo("[COMPANION] direct binding pending: " + species + ", target=" + Utils.GetPrefabName(target.gameObject));
            return true;
        }

        /// <summary>
        /// Handles the prompt reply. An empty or blank name re-opens the prompt and leaves the
        /// target frozen and the request pending. Every other failure unfreezes the target, clears
        /// the request and resets the coat selection. On success it claims network ownership before
        /// writing the ZDO flags, sets full health, names the creature, consumes one charm and
        /// saves a recovery backup.
        /// </summary>
        private static void Commit(PendingName p, string raw)
        {
            // A reply from an older receiver after a newer request began is ignored.
            if (_pending != p) return;
            string name = (raw ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                p.Player.Message(MessageHud.MessageType.Center, "Le compagnon doit avoir un nom.");
                TextInput input = TextInput.instance;
                if (input != null) input.RequestText(p, "Choisissez un nom à votre compagnon", 20);
                return;
            }
            // The target is checked again because it may have died, changed or moved away while
            // the prompt was open.
            if (p.Target == null || p.Target.IsDead() || !p.Target.IsTamed() || p.Target.GetLevel() != 3 ||
                CompanionTrainingPlugin.GetSpecies(p.Target) != p.Species ||
                Vector3.Distance(p.Player.transform.position, p.Target.transform.position) > Range)
            {
                p.Player.Message(MessageHud.MessageType.Center, "La liaison a été annulée : cible invalide ou hors de portée.");
                FreezeForNaming(p.Target, false);
                _pending = null;
                CompanionCoatPalette.ResetSelection();
                return;
            }
            // A charm stack of 0 or less means the charm was used or dropped while naming.
            if (p.Item != null && p.Item.m_stack <= 0)
            {
                p.Player.Message(MessageHud.MessageType.Center, "Le charme n'est plus disponible.");
                FreezeForNaming(p.Target, false);
                _pending = null;
                CompanionCoatPalette.ResetSelection();
                return;
            }

            long owner = p.Player.GetPlayerID();
            CompanionRecovery.ReleasePrevious(p.Player, p.Species, p.Target);
            var view = p.Target.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                p.Player.Message(MessageHud.MessageType.Center, "La liaison a échoué : ZNetView invalide.");
                FreezeForNaming(p.Target, false);
                _pending = null;
                CompanionCoatPalette.ResetSelection();
                return;
            }
            // Ownership is claimed first so this client is the one whose ZDO writes and later
            // UpdateCompanion ticks apply.
            view.ClaimOwnership();
            var zdo = view.GetZDO();
            if (zdo == null) {
                FreezeForNaming(p.Target, false);
                _pending = null;
                CompanionCoatPalette.ResetSelection();
                return;
            }
            bool wasRetired = zdo.GetBool(RetiredKey, false);
            zdo.Set(AlphaKey, true);
            zdo.Set(RetiredKey, false);
            zdo.Set(OwnerKey, owner);
            zdo.Set(SpeciesKey, p.Species.ToString());
            // A retired companion keeps its earlier attack and robustness skills; a new one starts
            // both at 0.
            if (!wasRetired) { zdo.Set(AttackSkillKey, 0f); zdo.Set(RobustSkillKey, 0f); }
            zdo.Set(WoundedKey, false); zdo.Set(HealKey, false);
            CompanionCoatPalette.SaveSelected(zdo);
            ApplyAlphaVisual(p.Target);
            CompanionCoatPalette.Apply(p.Target);
            // Health is set after the visual and species data are in place, using the
            // robustness-based maximum.
            p.Target.SetHealth(CompanionMaxHealth(p.Target));
            CompanionTrainingPlugin.Log.LogInfo("[COMPANION] Alpha visual/stats applied: " + p.Species + " scale=" + p.Target.transform.localScale +
                ", HP=" + CompanionMaxHealth(p.Target).ToString("0.#") + ", damage=" + CompanionDamage(p.Target).ToString("0.#") + ", armor=" + CompanionArmor(p.Target).ToString("0.#") + ".");

            Tameable tame = p.Target.GetComponent<Tameable>();
            if (tame != null)
            {
                // RPC_SetName is called directly with sender 0; if it is missing or throws, the
                // name is written straight to the ZDO instead.
                var method = AccessTools.Method(typeof(Tameable), "RPC_SetName");
                if (method != null)
                {
                    try { method.Invoke(tame, new object[] { 0L, name }); }
                    catch { zdo.Set(ZDOVars.s_tamedName, name); }
                }
                else zdo.Set(ZDOVars.s_tamedName, name);
            }
            else zdo.Set(ZDOVars.s_tamedName, name);

            if (p.Item != null && p.Inventory != null) p.Inventory.RemoveOneItem(p.Item);
            p.Player.Message(MessageHud.MessageType.Center, name + " est désormais votre compagnon.");
            CompanionTrainingPlugin.Log.LogInfo("[COMPANION] binding committed: species=" + p.Species + ", name='" + name + "', owner=" + owner + ".");
            CompanionRecovery.SaveBackup(p.Target);
            FreezeForNaming(p.Target, false);
            _pending = null;
            CompanionCoatPalette.ResetSelection();
        }

        /// <summary>
        /// French display labels; any species without a case here, including Lox, gets the default
        /// label.
        /// </summary>
        private static string SpeciesName(CompanionTrainingPlugin.Species s) { switch (s) { case CompanionTrainingPlugin.Species.Wolf: return "loup"; case CompanionTrainingPlugin.Species.Boar: return "sanglier"; case CompanionTrainingPlugin.Species.Asksvin: return "asksvin"; case CompanionTrainingPlugin.Species.Moose: return "élan"; case CompanionTrainingPlugin.Species.OdinBear: return "ours d’Odin"; default: return "lox"; } }
    }
}
