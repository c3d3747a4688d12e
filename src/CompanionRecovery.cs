/*
 * Keeps charmed alpha companions owned by the local player findable and recoverable. Update moves
 * scripted travels every frame, then once per second scans loaded companions: a follower that
 * keeps drifting beyond 45 m for ten checks is put on Stay with a five-minute recovery timer, and
 * an unfollowed companion away from any crafting station is sent to its anchor after five minutes.
 * Anchors (beacon or crafting-station ZDO ids) and per-species backups are written to ZDO keys and
 * mirrored as invariant strings into the player's m_customData. EnsurePersistentState reloads them
 * whenever the player instance or identity scope changes, and recall helpers pick open ground with
 * TryFindFreeGround.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using AllaRio.ValheimCore;
using HarmonyLib;
using UnityEngine;

namespace AllaRio.CompanionTraining
{
    /// <summary>
    /// All state is static and keyed by Character. Every dictionary and set is cleared together
    /// when the identity stops being ready or when EnsurePersistentState sees a new player instance
    /// or scope, so no entry outlives one character in one scope. Pending recovery itself lives on
    /// the companion's ZDO, so clearing these collections does not cancel it.
    /// </summary>
    internal static class CompanionRecovery
    {
        /// <summary>
        /// Progress tracker for one follower, read and written only by the once-per-second check in
        /// Update.
        /// </summary>
        private sealed class FollowState
        {
            /// <summary>
            /// Consecutive checks in which the companion was beyond LostDistance and had not closed
            /// at least 1 m since the previous check.
            /// </summary>
            internal int Failures;
            /// <summary>
            /// float.MaxValue minus 1 rounds back to float.MaxValue, so on the first check distance
            /// &gt;= LastDistance - 1 is false and the first check can never count as a failure.
            /// </summary>
            internal float LastDistance = float.MaxValue;
        }

        /// <summary>
        /// A pending trip to the home anchor. UpdateHomeTravelMovement walks it every frame and
        /// UpdateHomeTravels ends it by teleporting.
        /// </summary>
        private sealed class HomeTravel
        {
            /// <summary>
            /// The anchor ZDO is re-read each tick, so the destination follows the anchor if its
            /// position changes.
            /// </summary>
            internal ZDO Anchor;
            internal Vector3 Position;
            /// <summary>
            /// Time.time when ReturnHome queued the trip; UpdateHomeTravels allows walking for
            /// under two seconds after this.
            /// </summary>
            internal float Started;
        }

        /// <summary>
        /// A timed scripted move used by ComeBack and RunFromDanger. When it ends, follow is
        /// restored if RestoreFollow is set; otherwise the saved patrol is restored if HadPatrol is
        /// set.
        /// </summary>
        private sealed class CommandTravel
        {
            /// <summary>
            /// Destination; the trip ends once the companion is within 2 m of it.
            /// </summary>
            internal Vector3 Position;
            internal bool RestoreFollow;
            /// <summary>
            /// Patrol point written back on completion, only when HadPatrol is true and
            /// RestoreFollow is not.
            /// </summary>
            internal Vector3 OldPatrol;
            internal bool HadPatrol;
            /// <summary>
            /// Absolute Time.time deadline, not a duration.
            /// </summary>
            internal float Until;
        }

        /// <summary>
        /// Keys on the companion's ZDO for its crafting-station anchor. The ZDOID is stored as a
        /// long user part and a uint id widened to long, plus the station position at the time of
        /// attaching. The same names are reused as suffixes inside backup keys.
        /// </summary>
        private const string AnchorUser = "AllaRio.Companion.AnchorUser", AnchorId = "AllaRio.Companion.AnchorId";
        private const string AnchorX = "AllaRio.Companion.AnchorX", AnchorY = "AllaRio.Companion.AnchorY", AnchorZ = "AllaRio.Companion.AnchorZ";
        /// <summary>
        /// RecoveryPending marks a companion held on Stay for recovery. RecoveryDue holds the UTC
        /// tick deadline after which one anchor attempt is made.
        /// </summary>
        private const string RecoveryPending = "AllaRio.Companion.RecoveryPending", RecoveryDue = "AllaRio.Companion.RecoveryDue";
        /// <summary>
        /// Beacon id keys. TryGetAnchor checks these before the station anchor.
        /// </summary>
        private const string BeaconUser = "AllaRio.Companion.BeaconUser", BeaconId = "AllaRio.Companion.BeaconId";
        /// <summary>
        /// Distance in metres beyond which a follower can start to count as stuck.
        /// </summary>
        private const float LostDistance = 45f;
        /// <summary>
        /// Checks run one second apart, so ten consecutive failures means roughly ten seconds
        /// without closing the gap.
        /// </summary>
        private const int FailedChecks = 10;
        /// <summary>
        /// TicksPerMinute is 600,000,000, so the delay is 3,000,000,000 ticks. It is compared with
        /// DateTime.UtcNow.Ticks, so it measures wall-clock time, not game time.
        /// </summary>
        private const long RecoveryDelay = TimeSpan.TicksPerMinute * 5;
        private static readonly Dictionary<Character, FollowState> States = new Dictionary<Character, FollowState>();
        /// <summary>
        /// Companions already given a recovery this session. HashSet.Add returning false blocks
        /// BeginRecovery from starting a second one.
        /// </summary>
        private static readonly HashSet<Character> RecoveryStarted = new HashSet<Character>();
        /// <summary>
        /// UTC ticks when a companion was first seen not following and not at a crafting station.
        /// Removed when it reaches a station or when the five-minute move fires.
        /// </summary>
        private static readonly Dictionary<Character, long> StayFarSince = new Dictionary<Character, long>();
        /// <summary>
        /// Active home trips, added by ReturnHome and removed by UpdateHomeTravels.
        /// </summary>
        private static readonly Dictionary<Character, HomeTravel> HomeTravels = new Dictionary<Character, HomeTravel>();
        /// <summary>
        /// Active command trips, removed by UpdateCommandTravels when they finish.
        /// </summary>
        private static readonly Dictionary<Character, CommandTravel> CommandTravels = new Dictionary<Character, CommandTravel>();
        /// <summary>
        /// Delegate bound by reflection to BaseAI.MoveTo(float dt, Vector3 point, float distance,
        /// bool run), with the AI instance as its first argument. Scripted travel uses it to steer
        /// the vanilla pathing every frame.
        /// </summary>
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
        /// <summary>
        /// Time.time before which the once-per-second scan in Update is skipped.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// Instance id of the player whose persistent data was last loaded into its ZDO; 0 means
        /// nothing is loaded. Paired with persistentScope to detect a reload.
        /// </summary>
        private static int persistentPlayerInstance;
        private static string persistentScope;

        /// <summary>
        /// Uses Time.deltaTime, so it expects frame-by-frame calls. Travel movement runs every
        /// frame, while recovery decisions run at most once per second.
        /// </summary>
        internal static void Update()
        {
            // When the identity is not ready, session state is dropped once (only if something had
            // been loaded) and _nextCheck is reset. The next ready frame then reloads through
            // EnsurePersistentState and scans immediately.
            if (!CompanionIdentity.Ready)
            {
                if (persistentPlayerInstance != 0)
                {
                    States.Clear(); RecoveryStarted.Clear(); StayFarSince.Clear(); HomeTravels.Clear();
                    CommandTravels.Clear();
                    persistentPlayerInstance = 0;
                    persistentScope = null;
                    _nextCheck = 0f;
                }
                return;
            }

            EnsurePersistentState();
            // Both travel updates run before the one-second gate because MoveTo needs a per-frame
            // delta.
            UpdateCommandTravels(Time.deltaTime);
            UpdateHomeTravelMovement(Time.deltaTime);
            // Throttles the scan: for example, at Time.time 12.3 the next scan happens at 13.3 or
            // later.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 1f;

            var player = Player.m_localPlayer;
            if (player == null) return;
            // This second call returns at once when the player instance and scope still match the
            // loaded pair.
            EnsurePersistentState();
            // Home trips are finished (teleported) at the scan rate, not every frame.
            UpdateHomeTravels();

            long playerId = player.GetPlayerID();
            foreach (var character in Character.GetAllCharacters())
            {
                // Only alpha companions whose owner key matches this player's id are handled;
                // other tames are ignored.
                if (character == null || !CharmBinding.IsAlpha(character))
                    continue;
                var view = character.GetComponent<ZNetView>();
                var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null || zdo.GetLong(CharmBinding.OwnerKey, 0L) != playerId)
                    continue;
                // Refreshes the stored backup (name, coat, skills, id, last position, anchor) once
                // per second for every owned companion.
                SaveBackup(character);

                var ai = character.GetComponent<MonsterAI>();
                // Not following the local player covers Stay, following someone else, or no
                // MonsterAI. Follow progress is discarded and the stay and recovery timers are
                // handled instead.
                if (ai == null || ai.GetFollowTarget() != player.gameObject)
                {
                    States.Remove(character);
                    // Being at a crafting station resets the stay timer, so a companion parked at
                    // a station is never moved by it.
                    if (CraftingStation.GetCraftingStation(character.transform.position) != null)
                        StayFarSince.Remove(character);
                    else if (!zdo.GetBool(RecoveryPending, false))
                    {
                        // The first sighting records the start tick, and later scans compare
                        // elapsed ticks. For example, first seen at tick T, it is moved on the
                        // first scan at or after T + 3,000,000,000. The entry is removed at that
                        // point, so the timer starts over if the companion still has no station
                        // nearby.
                        if (!StayFarSince.TryGetValue(character, out var start))
                            StayFarSince[character] = DateTime.UtcNow.Ticks;
                        else if (DateTime.UtcNow.Ticks - start >= RecoveryDelay)
                        {
                            StayFarSince.Remove(character);
                            // The companion is placed 2 m along +x from the anchor ZDO's position;
                            // Move then snaps the height to the ground. If TryGetAnchor fails,
                            // nothing happens and the timer restarts on a later scan.
                            if (TryGetAnchor(zdo, out var station, out Vector3 anchor))
                            {
                                Move(character, station.GetPosition() + Vector3.right * 2f);
                                CompanionTrainingPlugin.Log.LogInfo("[COMPANION-RECOVERY] companion left in Stay returned to its linked station after 5 minutes.");
                            }
                        }
                    }
                    // The recovery deadline is checked separately from the stay timer, and only
                    // while the companion is not following.
                    if (zdo.GetBool(RecoveryPending, false))
                    {
                        // A missing RecoveryDue reads as long.MaxValue, so the deadline never
                        // passes.
                        if (DateTime.UtcNow.Ticks >= zdo.GetLong(RecoveryDue, long.MaxValue))
                        {
                            // The flag is cleared before the move, so exactly one anchor attempt
                            // is made. If no anchor resolves, the companion stays where it is with
                            // no further retries.
                            zdo.Set(RecoveryPending, false);
                            RecoveryStarted.Remove(character);
                            if (TryGetAnchor(zdo, out ZDO station, out Vector3 anchor))
                            {
                                Move(character, station.GetPosition() + Vector3.right * 2f);
                                CompanionTrainingPlugin.Log.LogInfo("[COMPANION-RECOVERY] one-time recovery completed at the last intact crafting station.");
                            }
                            else
                                CompanionTrainingPlugin.Log.LogWarning("[COMPANION-RECOVERY] anchor no longer exists; companion remains on Stay.");
                        }
                    }
                    continue;
                }

                // Following the player again cancels any pending recovery.
                if (zdo.GetBool(RecoveryPending, false))
                    zdo.Set(RecoveryPending, false);
                // Example: distances 50, 49.5, 49.2 on successive checks count as failures because
                // each is within 1 m of the previous one (49.5 >= 49). A step from 50 to 48 resets
                // the count, as does any distance of 45 m or less.
                float distance = Vector3.Distance(character.transform.position, player.transform.position);
                if (!States.TryGetValue(character, out FollowState state)) States[character] = state = new FollowState();
                if (distance > LostDistance && distance >= state.LastDistance - 1f)
                    state.Failures++;
                else
                    state.Failures = 0;
                state.LastDistance = distance;
                if (state.Failures < FailedChecks) continue;

                // Dropping the follow target and setting a patrol point makes later scans take the
                // not-following branch, where RecoveryDue is watched.
                ai.SetFollowTarget(null);
                ai.SetPatrolPoint();
                zdo.Set(RecoveryPending, true);
                zdo.Set(RecoveryDue, DateTime.UtcNow.Ticks + RecoveryDelay);
                // Reset so that, if the player re-orders follow, tracking starts from zero.
                state.Failures = 0;
                CompanionTrainingPlugin.Log.LogWarning("[COMPANION-RECOVERY] follow path made no progress after 10 checks; Stay for 5 minutes.");
            }
        }

        /// <summary>
        /// A manual follow or stay order cancels any pending recovery and allows BeginRecovery to
        /// run again. Follow clears progress tracking, while Stay attaches to the nearest owned
        /// beacon in range. The backup is saved last so it copies any new beacon keys.
        /// </summary>
        internal static void OnManualCommand(Character companion, bool following)
        {
            var zdo = GetZdo(companion);
            if (zdo == null)
                return;
            zdo.Set(RecoveryPending, false);
            RecoveryStarted.Remove(companion);
            if (following)
                States.Remove(companion);
            else
                AttachToNearbyBeacon(companion);
            SaveBackup(companion);
        }

        /// <summary>
        /// Chooses the closest beacon owned by the local player within CompanionBeaconRange.
        /// bestRange shrinks to each closer match, so the nearest wins and ties keep the first one
        /// found. If none qualifies, the companion's existing beacon keys are left unchanged.
        /// </summary>
        private static void AttachToNearbyBeacon(Character companion)
        {
            var player = Player.m_localPlayer;
            if (!player || !companion)
                return;
            CompanionBeacon best = null;
            float bestRange = CorePlugin.CompanionBeaconRange.Value;
            foreach (var beacon in CompanionBeacon.Instances)
            {
                if (!beacon || !beacon.IsOwnedBy(player))
                    continue;
                float range = Vector3.Distance(companion.transform.position, beacon.transform.position);
                if (range <= bestRange)
                {
                    bestRange = range;
                    best = beacon;
                }
            }
            var view = best ? best.GetComponent<ZNetView>() : null;
            ZDO zdo = GetZdo(companion);
            if (view == null || !view.IsValid() || zdo == null)
                return;
            // The ZDOID is split into two numbers so it can be stored in long ZDO fields and
            // rebuilt later with new ZDOID(user, id).
            Split(view.GetZDO().m_uid, out long user, out uint id);
            zdo.Set(BeaconUser, user);
            zdo.Set(BeaconId, (long)id);
            // Also enables patrol at the beacon position, so the stay centres on the beacon.
            zdo.Set(ZDOVars.s_patrol, true);
            zdo.Set(ZDOVars.s_patrolPoint, best.transform.position);
        }

        /// <summary>
        /// True only when both stored parts are non-zero and ZDOMan still finds that ZDO, meaning
        /// the beacon exists in the world data.
        /// </summary>
        internal static bool HasBeaconAnchor(Character companion)
        {
            ZDO zdo = GetZdo(companion);
            if (zdo == null || ZDOMan.instance == null)
                return false;
            long user = zdo.GetLong(BeaconUser, 0L);
            // The id was widened to long when stored, so it is cast back to uint for the ZDOID.
            uint id = (uint)zdo.GetLong(BeaconId, 0L);
            return user != 0L && id != 0U && ZDOMan.instance.GetZDO(new ZDOID(user, id)) != null;
        }

        /// <summary>
        /// Puts a companion on Stay for RecoveryDelay, after which Update makes one anchor attempt.
        /// A second call does nothing while the ZDO flag is set or once this session has already
        /// started a recovery for that companion.
        /// </summary>
        internal static void BeginRecovery(Character companion, string reason)
        {
            ZDO zdo = GetZdo(companion);
            MonsterAI ai = companion == null ? null : companion.GetComponent<MonsterAI>();
            // Short-circuit order matters: RecoveryStarted.Add runs only after the ZDO exists and
            // is not pending, so a rejected call never marks the companion as started.
            if (zdo == null || zdo.GetBool(RecoveryPending, false) || !RecoveryStarted.Add(companion))
                return;
            if (ai != null)
            {
                ai.SetFollowTarget(null);
                ai.SetPatrolPoint();
            }
            // The flag and deadline live on the ZDO, so clearing the in-memory collections does
            // not cancel them.
            zdo.Set(RecoveryPending, true);
            zdo.Set(RecoveryDue, DateTime.UtcNow.Ticks + RecoveryDelay);
            CompanionTrainingPlugin.Log.LogWarning("[COMPANION-RECOVERY] " + reason + "; Stay for 5 minutes, then one anchor attempt.");
        }

        /// <summary>
        /// Uses CraftingStation.GetCraftingStation at the companion's position; if no station is
        /// found there, the existing anchor is kept.
        /// </summary>
        internal static void AttachToNearbyStation(Character companion)
        {
            if (companion == null)
                return;
            CraftingStation station = CraftingStation.GetCraftingStation(companion.transform.position);
            if (station != null)
                Attach(companion, station);
        }

        /// <summary>
        /// Records the station as the companion's anchor (id and position), pushes it onto the
        /// player's station history and refreshes the backup so the new anchor is persisted.
        /// Nothing is written unless both ZDOs are valid.
        /// </summary>
        private static void Attach(Character companion, CraftingStation station)
        {
            ZDO zdo = GetZdo(companion);
            ZNetView view = station == null ? null : station.GetComponent<ZNetView>();
            ZDO stationZdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || stationZdo == null)
                return;
            Split(stationZdo.m_uid, out long user, out uint id);
            zdo.Set(AnchorUser, user);
            zdo.Set(AnchorId, (long)id);
            Vector3 position = station.transform.position;
            zdo.Set(AnchorX, position.x);
            zdo.Set(AnchorY, position.y);
            zdo.Set(AnchorZ, position.z);
            RememberStation(stationZdo, position);
            SaveBackup(companion);
            CompanionTrainingPlugin.Log.LogInfo("[COMPANION-RECOVERY] crafting station anchor saved.");
        }

        /// <summary>
        /// Resolves a destination in this priority: the beacon, then the stored station anchor,
        /// then the owner's three-slot station history. position starts as the saved anchor
        /// coordinates; the beacon and history cases replace it with the found ZDO's position,
        /// while the direct station case keeps the saved coordinates. On false, station is null.
        /// </summary>
        private static bool TryGetAnchor(ZDO companion, out ZDO station, out Vector3 position)
        {
            position = new Vector3(companion.GetFloat(AnchorX), companion.GetFloat(AnchorY), companion.GetFloat(AnchorZ));
            station = null;
            long beaconUser = companion.GetLong(BeaconUser, 0L);
            uint beaconId = (uint)companion.GetLong(BeaconId, 0L);
            // Zero in either part means no beacon was ever stored.
            if (beaconUser != 0L && beaconId != 0U && ZDOMan.instance != null)
            {
                station = ZDOMan.instance.GetZDO(new ZDOID(beaconUser, beaconId));
                if (station != null)
                {
                    position = station.GetPosition();
                    return true;
                }
            }
            long user = companion.GetLong(AnchorUser, 0L);
            uint id = (uint)companion.GetLong(AnchorId, 0L);
            if (user == 0L || id == 0U || ZDOMan.instance == null)
                return false;
            // Only ZDOs known to ZDOMan are found, so a station whose ZDO no longer exists falls
            // through to the history.
            station = ZDOMan.instance.GetZDO(new ZDOID(user, id));
            if (station != null)
                return true;

            // The history is stored on the owner's ZDO, so the owner must be a loaded player
            // matching the companion's owner key; otherwise the lookup fails.
            Player owner = null;
            long ownerId = companion.GetLong(CharmBinding.OwnerKey, 0L);
            foreach (var candidate in Player.GetAllPlayers())
                if (candidate && candidate.GetPlayerID() == ownerId)
                {
                    owner = candidate;
                    break;
                }
            ZDO ownerZdo = owner?.GetComponent<ZNetView>()?.GetZDO();
            if (ownerZdo == null)
                return false;
            // Slots are tried newest first (slot 0) and the first one that still exists wins.
            for (int i = 0; i < 3; i++)
            {
                // Keys are built from CompanionIdentity.Scope(World, ownerId) rather than the
                // local Current scope.
                string prefix = CompanionIdentity.Scope(CompanionIdentity.World, ownerId) + "StationHistory." + i + ".";
                long historyUser = ownerZdo.GetLong(prefix + "User", 0L);
                uint historyId = (uint)ownerZdo.GetLong(prefix + "Id", 0L);
                if (historyUser == 0L || historyId == 0U)
                    continue;
                station = ZDOMan.instance.GetZDO(new ZDOID(historyUser, historyId));
                if (station != null)
                {
                    position = station.GetPosition();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps the three most recent stations on the local player's ZDO, newest in slot 0.
        /// Example: [A, B, C] plus D gives [D, A, B], and C is dropped. Re-adding A while it is in
        /// slot 0 changes nothing, but re-adding B gives [B, A, B], since only slot 0 is checked
        /// for duplicates.
        /// </summary>
        private static void RememberStation(ZDO station, Vector3 position)
        {
            ZDO playerZdo = Player.m_localPlayer?.GetComponent<ZNetView>()?.GetZDO();
            if (playerZdo == null || station == null)
                return;
            Split(station.m_uid, out long newUser, out uint newId);
            if (playerZdo.GetLong(StationHistory + "0.User", 0L) == newUser
                && (uint)playerZdo.GetLong(StationHistory + "0.Id", 0L) == newId)
                return;
            // Copies from the end backwards (slot 1 to 2, then slot 0 to 1), so each slot is read
            // before it is overwritten.
            for (int i = 2; i > 0; i--)
            {
                string source = StationHistory + (i - 1) + ".", destination = StationHistory + i + ".";
                playerZdo.Set(destination + "User", playerZdo.GetLong(source + "User", 0L));
                playerZdo.Set(destination + "Id", playerZdo.GetLong(source + "Id", 0L));
            }
            playerZdo.Set(StationHistory + "0.User", newUser);
            playerZdo.Set(StationHistory + "0.Id", (long)newId);
            // All three slots are mirrored into custom data as invariant strings, so
            // EnsurePersistentState can rebuild the history after a reload.
            for (int i = 0; i < 3; i++)
            {
                string prefix = StationHistory + i + ".";
                SetPersistent(Player.m_localPlayer, prefix + "User", playerZdo.GetLong(prefix + "User", 0L).ToString(CultureInfo.InvariantCulture));
                SetPersistent(Player.m_localPlayer, prefix + "Id", playerZdo.GetLong(prefix + "Id", 0L).ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Public entry point that resolves a live station to its ZDO; nothing happens for a
        /// destroyed station or an invalid view.
        /// </summary>
        internal static void RememberStation(CraftingStation station)
        {
            var view = station ? station.GetComponent<ZNetView>() : null;
            if (view && view.IsValid())
                RememberStation(view.GetZDO(), station.transform.position);
        }

        /// <summary>
        /// Moves every loaded alpha owned by the local player that is currently following it to the
        /// given position. Companions on Stay or following someone else stay behind.
        /// </summary>
        internal static void TeleportFollowerTo(Vector3 position)
        {
            var player = Player.m_localPlayer;
            if (player == null)
                return;
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || !CharmBinding.IsAlpha(character))
                    continue;
                ZDO zdo = GetZdo(character);
                var ai = character.GetComponent<MonsterAI>();
                if (zdo == null || zdo.GetLong(CharmBinding.OwnerKey, 0L) != player.GetPlayerID() || ai == null || ai.GetFollowTarget() != player.gameObject)
                    continue;
                Move(character, position);
                CompanionTrainingPlugin.Log.LogInfo("[COMPANION] active follower transferred with its player (within 99m before teleport).");
            }
        }

        /// <summary>
        /// Calls the companion back to the player's current spot. It breaks off combat, counts as a
        /// manual order, and starts a 30-second command trip. A follower keeps following with its
        /// patrol point reset. A staying companion gets a patrol point at the player, which is
        /// restored when the trip ends.
        /// </summary>
        internal static void ComeBack(Character companion, Player player)
        {
            if (!companion || !player)
                return;
            var ai = companion.GetComponent<MonsterAI>();
            ZDO zdo = GetZdo(companion);
            if (!ai || zdo == null)
                return;
            bool restoreFollow = ai.GetFollowTarget() == player.gameObject;
            CompanionDefense.Retreat(ai);
            // Must run before SetPatrol: with following false it may attach a beacon and set the
            // patrol point there, and SetPatrol then replaces that point with the player's
            // position.
            OnManualCommand(companion, restoreFollow);
            if (restoreFollow)
                ai.ResetPatrolPoint();
            else
                SetPatrol(zdo, player.transform.position);
            // The trip ends on arrival within 2 m, after 30 s, or if the companion or its AI is
            // gone.
            CommandTravels[companion] = new CommandTravel
            {
                Position = player.transform.position,
                RestoreFollow = restoreFollow,
                HadPatrol = !restoreFollow,
                OldPatrol = player.transform.position,
                Until = Time.time + 30f
            };
        }

        /// <summary>
        /// Starts a trip home. The follow task is cleared first, then an anchor is resolved through
        /// TryGetAnchor. UpdateHomeTravelMovement walks toward the anchor, and UpdateHomeTravels
        /// finishes the trip by placing the companion on free ground nearby. Without an anchor, the
        /// companion is only left on Stay.
        /// </summary>
        internal static void ReturnHome(Character companion)
        {
            ZDO zdo = GetZdo(companion);
            if (zdo == null)
                return;
            var ai = companion.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // Stop the vanilla follow task before the home task begins.
                ai.SetFollowTarget(null);
                ai.SetPatrolPoint();
            }
            // The resolved position is discarded because the trip reads the anchor ZDO's live
            // position.
            if (TryGetAnchor(zdo, out ZDO anchor, out _))
            {
                if (ai != null)
                {
                    // Clears combat so the home walk is not overridden; the follow target is
                    // cleared again afterwards.
                    CompanionDefense.Retreat(ai);
                    ai.SetFollowTarget(null);
                }
                HomeTravels[companion] = new HomeTravel { Anchor = anchor, Position = anchor.GetPosition(), Started = Time.time };
                CompanionTrainingPlugin.Log.LogInfo("[COMPANION] travelling toward its home anchor.");
            }
            else
                CompanionTrainingPlugin.Log.LogWarning("[COMPANION] no intact home anchor is available.");
        }

        /// <summary>
        /// Flees 25 m straight away from the threat for at most 8 s, then restores follow or the
        /// previous patrol. The threat is the AI's m_targetCreature, read by reflection; without
        /// one it is the player's position. Example: companion at (0,0,0) and target at (3,0,4)
        /// give a flee point of (-15,0,-20).
        /// </summary>
        internal static void RunFromDanger(Character companion, Player player)
        {
            var ai = companion ? companion.GetComponent<MonsterAI>() : null;
            ZDO zdo = GetZdo(companion);
            if (!ai || zdo == null)
                return;
            bool restoreFollow = player && ai.GetFollowTarget() == player.gameObject;
            // With no player, the threat is one unit behind the companion, so the flee direction
            // is its forward vector.
            Vector3 threat = player ? player.transform.position : companion.transform.position - companion.transform.forward;
            var targetField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
            if (targetField?.GetValue(ai) is Character target && target)
                threat = target.transform.position;
            Vector3 away = companion.transform.position - threat;
            // Flattened so the flee point is horizontal; terrain height is left to pathing.
            away.y = 0f;
            // Below about 0.32 m of horizontal separation, the direction is unreliable, so the
            // companion flees backwards instead.
            if (away.sqrMagnitude < 0.1f)
                away = -companion.transform.forward;
            Vector3 destination = companion.transform.position + away.normalized * 25f;
            CompanionDefense.Retreat(ai);
            ai.SetFollowTarget(null);
            // The current patrol flag and point are saved here, so a staying companion returns to
            // its stay spot when the trip ends.
            CommandTravels[companion] = new CommandTravel
            {
                Position = destination,
                RestoreFollow = restoreFollow,
                HadPatrol = zdo.GetBool(ZDOVars.s_patrol),
                OldPatrol = zdo.GetVec3(ZDOVars.s_patrolPoint, companion.transform.position),
                Until = Time.time + 8f
            };
        }

        /// <summary>
        /// Advances command trips every frame. Finished entries are collected and removed after the
        /// loop, because a Dictionary cannot be modified while it is being enumerated.
        /// </summary>
        private static void UpdateCommandTravels(float dt)
        {
            if (CommandTravels.Count == 0)
                return;
            var done = new List<Character>();
            foreach (var pair in CommandTravels)
            {
                Character companion = pair.Key;
                CommandTravel travel = pair.Value;
                var ai = companion ? companion.GetComponent<MonsterAI>() : null;
                // Ends a trip if the companion was destroyed, has no MonsterAI, passed its
                // deadline, or is within 2 m of the destination.
                if (!companion || !ai || Time.time >= travel.Until || Vector3.Distance(companion.transform.position, travel.Position) < 2f)
                {
                    done.Add(companion);
                    continue;
                }
                CompanionDefense.Retreat(ai);
                // Retreat is applied every frame so combat logic does not take over. MoveTo runs
                // toward the point with a 0.8 m stop distance.
                MoveTo(ai, dt, travel.Position, 0.8f, true);
            }
            foreach (Character companion in done)
            {
                // Destroyed companions skip restoration but are still removed by key below.
                if (companion && CommandTravels.TryGetValue(companion, out CommandTravel travel))
                {
                    var ai = companion.GetComponent<MonsterAI>();
                    ZDO zdo = GetZdo(companion);
                    // Follow restoration needs a local player. Otherwise the saved patrol point is
                    // reapplied, but only if the companion had one.
                    if (ai && travel.RestoreFollow && Player.m_localPlayer)
                    {
                        ai.SetFollowTarget(Player.m_localPlayer.gameObject);
                        ai.ResetPatrolPoint();
                    }
                    else if (zdo != null && travel.HadPatrol)
                        SetPatrol(zdo, travel.OldPatrol);
                }
                CommandTravels.Remove(companion);
            }
        }

        /// <summary>
        /// Per-frame walking for home trips. It never removes entries; ending a trip is left to
        /// UpdateHomeTravels.
        /// </summary>
        private static void UpdateHomeTravelMovement(float dt)
        {
            foreach (var pair in HomeTravels)
            {
                Character companion = pair.Key;
                HomeTravel travel = pair.Value;
                var ai = companion ? companion.GetComponent<MonsterAI>() : null;
                if (companion && ai && travel.Anchor != null)
                {
                    CompanionDefense.Retreat(ai);
                    MoveTo(ai, dt, travel.Anchor.GetPosition(), 1.0f, true);
                }
            }
        }

        /// <summary>
        /// Writes the patrol flag and point straight to the ZDO without going through the AI.
        /// </summary>
        internal static void SetPatrol(ZDO zdo, Vector3 point)
        {
            if (zdo == null)
                return;
            zdo.Set(ZDOVars.s_patrol, true);
            zdo.Set(ZDOVars.s_patrolPoint, point);
        }

        /// <summary>
        /// Runs once per second. Trips with a destroyed companion or a null anchor are dropped.
        /// Otherwise the companion is teleported onto free ground within 20 m of the anchor as soon
        /// as the walking condition below fails. The trip ends after one placement attempt, whether
        /// it succeeds or not.
        /// </summary>
        private static void UpdateHomeTravels()
        {
            if (HomeTravels.Count == 0)
                return;
            var done = new List<Character>();
            foreach (var pair in HomeTravels)
            {
                Character companion = pair.Key;
                HomeTravel travel = pair.Value;
                if (!companion || travel.Anchor == null)
                {
                    done.Add(companion);
                    continue;
                }
                // Refreshes the destination from the anchor ZDO in case the anchor moved.
                travel.Position = travel.Anchor.GetPosition();
                float distance = Vector3.Distance(companion.transform.position, travel.Position);
                bool rendered = false;
                // Includes inactive children. The companion counts as seen if any renderer reports
                // isVisible to a camera.
                foreach (var renderer in companion.GetComponentsInChildren<Renderer>(true))
                    if (renderer && renderer.isVisible)
                    {
                        rendered = true;
                        break;
                    }
                // A pet within 3 m is always settled at once; farther away it keeps walking only
                // while visible and for less than two seconds.
                if (distance > 3f && Time.time - travel.Started < 2f && rendered)
                    continue;
                // If no clear spot is found, the companion is left where it is and the trip still
                // ends.
                if (TryFindFreeGround(travel.Position, 20f, out Vector3 safe))
                {
                    Move(companion, safe);
                    var ai = companion.GetComponent<MonsterAI>();
                    if (ai)
                    {
                        ai.SetFollowTarget(null);
                        ai.SetPatrolPoint();
                    }
                    done.Add(companion);
                    continue;
                }
                CompanionTrainingPlugin.Log.LogWarning("[COMPANION] no clear ground found within 20 m of the home anchor.");
                done.Add(companion);
            }
            foreach (Character companion in done)
                HomeTravels.Remove(companion);
        }

        /// <summary>
        /// Recalls the backed-up companion of a species to a beacon. It needs a valid backup and
        /// refuses only when the companion's ZDO is loaded and marked Dead; an unloaded companion
        /// is still requested. The player gets a centre-screen message when no clear ground is
        /// found within 20 m of the beacon. The request passes the beacon's ZDOID and true.
        /// </summary>
        internal static void RecallFromBeacon(CompanionTrainingPlugin.Species species, CompanionBeacon beacon)
        {
            var player = Player.m_localPlayer;
            var view = beacon ? beacon.GetComponent<ZNetView>() : null;
            var beaconZdo = view && view.IsValid() ? view.GetZDO() : null;
            var playerZdo = player?.GetComponent<ZNetView>()?.GetZDO();
            string prefix = BackupPrefix(species);
            if (player == null || beaconZdo == null || playerZdo == null || !playerZdo.GetBool(prefix + "Valid"))
                return;
            // The companion id comes from the backup rather than a loaded character, so companions
            // outside loaded areas can be targeted.
            var id = new ZDOID(playerZdo.GetLong(prefix + "UidUser"), (uint)playerZdo.GetLong(prefix + "UidId"));
            ZDO companionZdo = ZDOMan.instance?.GetZDO(id);
            if (companionZdo != null && companionZdo.GetBool("AllaRio.Companion.Dead"))
                return; // A dead companion cannot be revived by recall.
            if (!TryFindFreeGround(beacon.transform.position, 20f, out Vector3 safe))
            {
                player.Message(MessageHud.MessageType.Center, "Aucun espace dégagé dans les 20 m autour de la balise.");
                return;
            }
            CompanionNetwork.RequestRecall(id, safe, beaconZdo.m_uid, true);
        }

        /// <summary>
        /// Same flow as RecallFromBeacon, but it targets a crafting station and passes false with
        /// the station's ZDOID.
        /// </summary>
        internal static void RecallFromStation(CompanionTrainingPlugin.Species species, CraftingStation station)
        {
            var player = Player.m_localPlayer;
            var playerZdo = player?.GetComponent<ZNetView>()?.GetZDO();
            string prefix = BackupPrefix(species);
            var view = station ? station.GetComponent<ZNetView>() : null;
            if (player == null || view == null || !view.IsValid() || playerZdo == null || !playerZdo.GetBool(prefix + "Valid"))
                return;
            var id = new ZDOID(playerZdo.GetLong(prefix + "UidUser"), (uint)playerZdo.GetLong(prefix + "UidId"));
            ZDO companionZdo = ZDOMan.instance?.GetZDO(id);
            if (companionZdo != null && companionZdo.GetBool("AllaRio.Companion.Dead"))
                return; // A dead companion cannot be revived by recall.
            if (!TryFindFreeGround(station.transform.position, 20f, out Vector3 safe))
            {
                player.Message(MessageHud.MessageType.Center, "Aucun espace dégagé dans les 20 m autour de l'atelier.");
                return;
            }
            CompanionNetwork.RequestRecall(id, safe, view.GetZDO().m_uid, false);
        }

        /// <summary>
        /// True when any loaded alpha owned by the player is following it within range; the
        /// boundary distance counts as within.
        /// </summary>
        internal static bool FollowerIsWithin(Player player, float range)
        {
            if (player == null)
                return false;
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || !CharmBinding.IsAlpha(character))
                    continue;
                ZDO zdo = GetZdo(character);
                var ai = character.GetComponent<MonsterAI>();
                if (zdo == null || zdo.GetLong(CharmBinding.OwnerKey, 0L) != player.GetPlayerID() || ai == null)
                    continue;
                if (ai.GetFollowTarget() == player.gameObject && Vector3.Distance(character.transform.position, player.transform.position) <= range)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Teleports a companion. When solid ground is found, the height is snapped to 0.25 m above
        /// it; otherwise the given y is kept. Velocities are zeroed and the rigidbody, transform
        /// and ZDO positions are set together so physics and the networked copy agree. Nothing
        /// happens without a valid ZNetView.
        /// </summary>
        private static void Move(Character companion, Vector3 position)
        {
            var view = companion.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
                return;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(position, out float ground, 1000))
                position.y = ground + 0.25f;
            var body = companion.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.position = position;
            }
            companion.transform.position = position;
            view.GetZDO()?.SetPosition(position);
        }

        /// <summary>
        /// Backs up a loaded companion only while the identity is ready and the companion belongs
        /// to the local player; the species is resolved here.
        /// </summary>
        internal static void SaveBackup(Character companion)
        {
            var player = Player.m_localPlayer;
            ZDO source = GetZdo(companion);
            ZDO playerZdo = player == null ? null : player.GetComponent<ZNetView>()?.GetZDO();
            if (!CompanionIdentity.Ready || source == null || playerZdo == null || source.GetLong(CharmBinding.OwnerKey, 0L) != player.GetPlayerID())
                return;
            SaveBackupData(source, CompanionTrainingPlugin.GetSpecies(companion));
        }

        /// <summary>
        /// Skips species None, other owners, non-alpha and dead companions, so a dead or retired
        /// companion never overwrites a backup. It writes name (default "Companion"), coat, skills,
        /// id, last position and anchor keys under the species prefix. Then it marks the backup
        /// Valid and mirrors every field into custom data.
        /// </summary>
        internal static void SaveBackupData(ZDO source, CompanionTrainingPlugin.Species species)
        {
            var player = Player.m_localPlayer;
            ZDO playerZdo = player?.GetComponent<ZNetView>()?.GetZDO();
            if (!CompanionIdentity.Ready || playerZdo == null || source == null || species == CompanionTrainingPlugin.Species.None
                || source.GetLong(CharmBinding.OwnerKey, 0L) != player.GetPlayerID() || !source.GetBool(CharmBinding.AlphaKey, false)
                || source.GetBool("AllaRio.Companion.Dead", false))
                return;
            string prefix = BackupPrefix(species);
            playerZdo.Set(prefix + "Name", source.GetString(ZDOVars.s_tamedName, "Companion"));
            playerZdo.Set(prefix + "Coat", source.GetString(CompanionCoatPalette.CoatKey, "FFFFFF"));
            playerZdo.Set(prefix + "Attack", source.GetFloat("AllaRio.Companion.AttackSkill", 0f));
            playerZdo.Set(prefix + "Robust", source.GetFloat("AllaRio.Companion.RobustSkill", 0f));
            Split(source.m_uid, out long user, out uint id);
            playerZdo.Set(prefix + "UidUser", user);
            playerZdo.Set(prefix + "UidId", (long)id);
            Vector3 p = source.GetPosition();
            playerZdo.Set(prefix + "LastX", p.x);
            playerZdo.Set(prefix + "LastY", p.y);
            playerZdo.Set(prefix + "LastZ", p.z);
            playerZdo.Set(prefix + "HasPosition", true);
            CopyAnchor(source, playerZdo, prefix);
            // Valid is set only after every other field has been written.
            playerZdo.Set(prefix + "Valid", true);
            PersistBackup(player, playerZdo, prefix);
        }

        /// <summary>
        /// True when the species backup is Valid and the companion either is not currently loaded
        /// in ZDOMan or is still an alpha, owned by this player and not dead. Because &amp;&amp;
        /// binds tighter than ||, an unloaded companion counts as available.
        /// </summary>
        internal static bool HasBackup(CompanionTrainingPlugin.Species species)
        {
            EnsurePersistentState();
            ZDO zdo = Player.m_localPlayer?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null)
                return false;
            string prefix = BackupPrefix(species);
            if (!zdo.GetBool(prefix + "Valid") || ZDOMan.instance == null)
                return false;
            ZDO candidate = ZDOMan.instance.GetZDO(new ZDOID(zdo.GetLong(prefix + "UidUser"), (uint)zdo.GetLong(prefix + "UidId")));
            return candidate == null || candidate.GetLong(CharmBinding.OwnerKey, 0L) == Player.m_localPlayer.GetPlayerID()
                && candidate.GetBool(CharmBinding.AlphaKey, false) && !candidate.GetBool("AllaRio.Companion.Dead", false);
        }

        /// <summary>
        /// Invalidates every Valid backup whose companion id is not in living, both in the ZDO and
        /// in custom data. An empty collection invalidates all of them.
        /// </summary>
        internal static void ReconcileDiscovered(ICollection<ZDOID> living)
        {
            if (!CompanionIdentity.Ready)
                return;
            var player = Player.m_localPlayer;
            ZDO zdo = player.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null)
                return;
            foreach (CompanionTrainingPlugin.Species species in Enum.GetValues(typeof(CompanionTrainingPlugin.Species)))
            {
                string prefix = BackupPrefix(species);
                if (!zdo.GetBool(prefix + "Valid"))
                    continue;
                var id = new ZDOID(zdo.GetLong(prefix + "UidUser"), (uint)zdo.GetLong(prefix + "UidId"));
                if (living.Contains(id))
                    continue;
                zdo.Set(prefix + "Valid", false);
                SetPersistent(player, prefix + "Valid", "0");
            }
        }

        /// <summary>
        /// Falls back to "Companion" when there is no player, no stored name, or a blank one.
        /// </summary>
        internal static string GetBackupName(CompanionTrainingPlugin.Species species)
        {
            EnsurePersistentState();
            ZDO zdo = Player.m_localPlayer?.GetComponent<ZNetView>()?.GetZDO();
            string name = zdo == null ? "Companion" : zdo.GetString(BackupPrefix(species) + "Name", "Companion");
            return string.IsNullOrWhiteSpace(name) ? "Companion" : name;
        }

        /// <summary>
        /// Reports the first species in enum order with a Valid backup and non-zero id. A loaded
        /// companion that is dead, not alpha or owned by someone else is skipped. A healthy loaded
        /// one reports its live position. If the first such companion is not loaded, its stored
        /// last position is returned, or false when none was recorded, without trying later
        /// species.
        /// </summary>
        internal static bool TryGetActiveBackup(out ZDOID companionId, out string name, out Vector3 position)
        {
            EnsurePersistentState();
            companionId = default;
            name = "Companion";
            position = Vector3.zero;
            ZDO playerZdo = Player.m_localPlayer?.GetComponent<ZNetView>()?.GetZDO();
            if (playerZdo == null)
                return false;
            foreach (CompanionTrainingPlugin.Species species in Enum.GetValues(typeof(CompanionTrainingPlugin.Species)))
            {
                if (species == CompanionTrainingPlugin.Species.None)
                    continue;
                string prefix = BackupPrefix(species);
                if (!playerZdo.GetBool(prefix + "Valid"))
                    continue;
                long user = playerZdo.GetLong(prefix + "UidUser", 0L);
                uint id = (uint)playerZdo.GetLong(prefix + "UidId", 0L);
                if (user == 0L || id == 0U)
                    continue;
                companionId = new ZDOID(user, id);
                name = playerZdo.GetString(prefix + "Name", "Companion");
                ZDO live = ZDOMan.instance?.GetZDO(companionId);
                if (live != null)
                {
                    if (live.GetBool("AllaRio.Companion.Dead", false) || !live.GetBool(CharmBinding.AlphaKey, false)
                        || live.GetLong(CharmBinding.OwnerKey, 0L) != Player.m_localPlayer.GetPlayerID())
                        continue;
                    position = live.GetPosition();
                    var lastPosition = new Vector3(playerZdo.GetFloat(prefix + "LastX"), playerZdo.GetFloat(prefix + "LastY"), playerZdo.GetFloat(prefix + "LastZ"));
                    // The stored position is rewritten only after a move of at least 5 m, since 5
                    // squared is 25. For example, (0,0,0) to (3,0,4) persists, while (3,0,3.9)
                    // does not.
                    if (!playerZdo.GetBool(prefix + "HasPosition") || (position - lastPosition).sqrMagnitude >= 25f)
                    {
                        playerZdo.Set(prefix + "LastX", position.x);
                        playerZdo.Set(prefix + "LastY", position.y);
                        playerZdo.Set(prefix + "LastZ", position.z);
                        playerZdo.Set(prefix + "HasPosition", true);
                        PersistPosition(Player.m_localPlayer, prefix, position);
                    }
                    return true;
                }
                if (!playerZdo.GetBool(prefix + "HasPosition"))
                    return false;
                position = new Vector3(playerZdo.GetFloat(prefix + "LastX"), playerZdo.GetFloat(prefix + "LastY"), playerZdo.GetFloat(prefix + "LastZ"));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Marks a companion as permanently dead. The owner's backup for its species is invalidated
        /// (when the owner is a loaded player), and alpha and owner are cleared on the companion.
        /// The Dead flag then blocks SaveBackupData, HasBackup and the recall methods for this
        /// companion.
        /// </summary>
        internal static void ForgetDead(Character companion)
        {
            ZDO zdo = GetZdo(companion);
            if (zdo == null)
                return;
            long owner = zdo.GetLong(CharmBinding.OwnerKey, 0L);
            var species = CompanionTrainingPlugin.GetSpecies(companion);
            foreach (var candidatePlayer in Player.GetAllPlayers())
            {
                if (candidatePlayer == null || candidatePlayer.GetPlayerID() != owner)
                    continue;
                ZDO playerZdo = candidatePlayer.GetComponent<ZNetView>()?.GetZDO();
                // Built from the owner's scope rather than the local Current scope, so it targets
                // the owner's backup keys.
                string prefix = CompanionIdentity.Scope(CompanionIdentity.World, owner) + "Backup." + species + ".";
                if (playerZdo != null)
                    playerZdo.Set(prefix + "Valid", false);
                SetPersistent(candidatePlayer, prefix + "Valid", "0");
                break;
            }
            zdo.Set(CharmBinding.AlphaKey, false);
            zdo.Set(CharmBinding.OwnerKey, 0L);
            zdo.Set("AllaRio.Companion.Dead", true);
            CompanionTrainingPlugin.Log.LogInfo("[COMPANION] " + CharmBinding.GetCompanionName(companion) + " died permanently; recall backup invalidated.");
        }

        /// <summary>
        /// Retires everything that replacement supersedes. First, every loaded alpha owned by the
        /// player, other than replacement, is turned back into an ordinary tame. Then every species
        /// backup is invalidated, including one pointing at replacement, and its companion ZDO is
        /// retired if it is still an alpha. Only a later SaveBackupData marks a backup valid again.
        /// </summary>
        internal static void ReleasePrevious(Player player, CompanionTrainingPlugin.Species species, Character replacement)
        {
            var playerZdo = player?.GetComponent<ZNetView>()?.GetZDO();
            ZDO replacementZdo = GetZdo(replacement);
            if (playerZdo == null || ZDOMan.instance == null)
                return;
            long owner = player.GetPlayerID();
            foreach (var candidate in Character.GetAllCharacters())
            {
                if (candidate == null || candidate == replacement || !CharmBinding.IsAlpha(candidate))
                    continue;
                var view = candidate.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                    continue;
                ZDO zdo = view.GetZDO();
                if (zdo == null || zdo.GetLong(CharmBinding.OwnerKey, 0L) != owner)
                    continue;
                // Ownership is taken before the ZDO is changed.
                view.ClaimOwnership();
                // Clearing alpha, owner and species while setting the retired flag leaves the
                // creature as a plain tame; its name, coat and other ZDO data are left untouched.
                zdo.Set(CharmBinding.AlphaKey, false);
                zdo.Set(CharmBinding.RetiredKey, true);
                zdo.Set(CharmBinding.OwnerKey, 0L);
                zdo.Set(CharmBinding.SpeciesKey, string.Empty);
                zdo.Set(RecoveryPending, false);
                var ai = candidate.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    ai.SetFollowTarget(null);
                    ai.SetPatrolPoint();
                }
                CompanionTrainingPlugin.Log.LogInfo("[COMPANION] loaded previous companion retired; vanilla tame restored.");
            }
            foreach (CompanionTrainingPlugin.Species other in Enum.GetValues(typeof(CompanionTrainingPlugin.Species)))
            {
                if (other == CompanionTrainingPlugin.Species.None)
                    continue;
                string prefix = BackupPrefix(other);
                if (!playerZdo.GetBool(prefix + "Valid"))
                    continue;
                ZDO previous = ZDOMan.instance.GetZDO(new ZDOID(playerZdo.GetLong(prefix + "UidUser"), (uint)playerZdo.GetLong(prefix + "UidId")));
                playerZdo.Set(prefix + "Valid", false);
                SetPersistent(player, prefix + "Valid", "0");
                if (previous != null && previous != replacementZdo && previous.GetBool(CharmBinding.AlphaKey, false))
                {
                    previous.Set(CharmBinding.AlphaKey, false);
                    previous.Set(CharmBinding.RetiredKey, true);
                    previous.Set(CharmBinding.OwnerKey, 0L);
                    previous.Set(CharmBinding.SpeciesKey, string.Empty);
                    previous.Set(RecoveryPending, false);
                    // Unloaded companions only get the ZDO changes. A loaded instance also has its
                    // AI stopped so it does not keep following.
                    var instance = ZNetScene.instance?.FindInstance(previous.m_uid);
                    var character = instance == null ? null : instance.GetComponent<Character>();
                    var ai = character == null ? null : character.GetComponent<MonsterAI>();
                    if (ai != null)
                    {
                        ai.SetFollowTarget(null);
                        ai.SetPatrolPoint();
                    }
                    CompanionTrainingPlugin.Log.LogInfo("[COMPANION] previous " + other + " retired: vanilla tame restored; name, coat, size and stats retained.");
                }
            }
        }
        /// <summary>
        /// Copies the companion's anchor and beacon keys into the backup under prefix. The
        /// resulting keys are listed in FloatFields and LongFields, so PersistBackup mirrors them.
        /// </summary>
        private static void CopyAnchor(ZDO source, ZDO target, string prefix)
        {
            target.Set(prefix + AnchorUser, source.GetLong(AnchorUser, 0L));
            target.Set(prefix + AnchorId, source.GetLong(AnchorId, 0L));
            target.Set(prefix + AnchorX, source.GetFloat(AnchorX, 0f));
            target.Set(prefix + AnchorY, source.GetFloat(AnchorY, 0f));
            target.Set(prefix + AnchorZ, source.GetFloat(AnchorZ, 0f));
            target.Set(prefix + BeaconUser, source.GetLong(BeaconUser, 0L));
            target.Set(prefix + BeaconId, source.GetLong(BeaconId, 0L));
        }

        /// <summary>
        /// Recall only works while the local player is using a crafting station; otherwise nothing
        /// happens.
        /// </summary>
        internal static void Recall(CompanionTrainingPlugin.Species species)
        {
            CraftingStation station = Player.m_localPlayer?.GetCurrentCraftingStation();
            if (station != null)
                RecallFromStation(species, station);
        }

        /// <summary>
        /// Loads persisted data into the player's ZDO once per player instance and identity scope
        /// pair. It clears session state and personal pins, restores each species' fields from
        /// custom data with type parsing, and restores the three station-history slots. It then
        /// records the pair and requests discovery. Values that fail to parse are skipped and leave
        /// the ZDO value unchanged.
        /// </summary>
        internal static void EnsurePersistentState()
        {
            var player = Player.m_localPlayer;
            ZDO playerZdo = player?.GetComponent<ZNetView>()?.GetZDO();
            // The instance is not recorded on these early exits, so the load is retried on the
            // next call.
            if (!CompanionIdentity.Ready || player == null || playerZdo == null || player.m_customData == null)
                return;
            string scope = CompanionIdentity.Current;
            if (persistentPlayerInstance == player.GetInstanceID() && persistentScope == scope)
                return;

            States.Clear();
            RecoveryStarted.Clear();
            StayFarSince.Clear();
            HomeTravels.Clear();
            CommandTravels.Clear();
            CharmBinding.ClearPersonalPins();
            foreach (CompanionTrainingPlugin.Species species in Enum.GetValues(typeof(CompanionTrainingPlugin.Species)))
            {
                if (species == CompanionTrainingPlugin.Species.None)
                    continue;
                string prefix = BackupPrefix(species);
                foreach (string suffix in StringFields)
                    if (TryPersistent(player, prefix + suffix, out string value))
                        playerZdo.Set(prefix + suffix, value);
                foreach (string suffix in FloatFields)
                    if (TryPersistent(player, prefix + suffix, out string value) && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                        playerZdo.Set(prefix + suffix, parsed);
                foreach (string suffix in LongFields)
                    if (TryPersistent(player, prefix + suffix, out string value) && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed))
                        playerZdo.Set(prefix + suffix, parsed);
                // Only the exact string "1" reads as true; anything else restores false.
                foreach (string suffix in BoolFields)
                    if (TryPersistent(player, prefix + suffix, out string value))
                        playerZdo.Set(prefix + suffix, value == "1");
            }
            for (int i = 0; i < 3; i++)
            {
                string prefix = StationHistory + i + ".";
                if (TryPersistent(player, prefix + "User", out string user) && long.TryParse(user, out long parsedUser))
                    playerZdo.Set(prefix + "User", parsedUser);
                if (TryPersistent(player, prefix + "Id", out string id) && long.TryParse(id, out long parsedId))
                    playerZdo.Set(prefix + "Id", parsedId);
            }

            persistentPlayerInstance = player.GetInstanceID();
            persistentScope = scope;
            CompanionNetwork.RequestDiscovery();
            CompanionTrainingPlugin.Log.LogInfo("[COMPANION] restored character/world scope: " + scope);
        }
        /// <summary>
        /// Writes every backup field as a string. Floats use the "R" round-trip format with the
        /// invariant culture, so parsing them back gives the same value. Bools are stored as "1" or
        /// "0".
        /// </summary>
        private static void PersistBackup(Player player, ZDO data, string prefix)
        {
            foreach (string suffix in StringFields)
                SetPersistent(player, prefix + suffix, data.GetString(prefix + suffix, ""));
            foreach (string suffix in FloatFields)
                SetPersistent(player, prefix + suffix, data.GetFloat(prefix + suffix, 0f).ToString("R", CultureInfo.InvariantCulture));
            foreach (string suffix in LongFields)
                SetPersistent(player, prefix + suffix, data.GetLong(prefix + suffix, 0L).ToString(CultureInfo.InvariantCulture));
            foreach (string suffix in BoolFields)
                SetPersistent(player, prefix + suffix, data.GetBool(prefix + suffix) ? "1" : "0");
        }
        /// <summary>
        /// Persists only the last position and HasPosition, leaving the other backup fields as they
        /// were.
        /// </summary>
        private static void PersistPosition(Player player, string prefix, Vector3 position)
        {
            SetPersistent(player, prefix + "LastX", position.x.ToString("R", CultureInfo.InvariantCulture));
            SetPersistent(player, prefix + "LastY", position.y.ToString("R", CultureInfo.InvariantCulture));
            SetPersistent(player, prefix + "LastZ", position.z.ToString("R", CultureInfo.InvariantCulture));
            SetPersistent(player, prefix + "HasPosition", "1");
        }
        /// <summary>
        /// False, with value null, when the player, its custom data or the key is missing.
        /// </summary>
        private static bool TryPersistent(Player player, string key, out string value) { value = null; return player != null && player.m_customData != null && player.m_customData.TryGetValue(key, out value); }
        /// <summary>
        /// A null value is stored as an empty string. Nothing is written when there is no player or
        /// custom data.
        /// </summary>
        private static void SetPersistent(Player player, string key, string value) { if (player != null && player.m_customData != null) player.m_customData[key] = value ?? ""; }

        /// <summary>
        /// Searches rings 2 m apart from 2 m out to the range, which is clamped to 2–20 m, testing
        /// 16 directions per ring. It returns the first spot on solid ground with normal.y &gt;=
        /// 0.65 that is not lava, not under a built piece or near a fire, and has a clear capsule.
        /// Range 20 gives 10 rings and 160 candidates; range 5 tests only the rings at 2 and 4 m.
        /// On failure, result is origin.
        /// </summary>
        internal static bool TryFindFreeGround(Vector3 origin, float range, out Vector3 result)
        {
            result = origin;
            float maxRange = Mathf.Clamp(range, 2f, 20f);
            for (float distance = 2f; distance <= maxRange; distance += 2f)
            {
                for (int i = 0; i < 16; i++)
                {
                    // Steps of 22.5 degrees; for example, i = 4 gives π/2, which points along +z.
                    float angle = i * Mathf.PI * 2f / 16f;
                    Vector3 candidate = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                    if (ZoneSystem.instance == null
                        || !ZoneSystem.instance.GetSolidHeight(candidate, out float groundY, out Vector3 normal, out _)
                        || normal.y < 0.65f)
                        continue;
                    // Placed 5 cm above the ground.
                    candidate.y = groundY + 0.05f;
                    if (ZoneSystem.instance.IsLava(candidate, false) || HasRoofOrFire(candidate))
                        continue;
                    // Checks a 0.5 m radius capsule whose spheres are centred 0.62 m and 1.65 m
                    // above the point, on all layers, ignoring triggers.
                    if (Physics.CheckCapsule(candidate + Vector3.up * 0.62f, candidate + Vector3.up * 1.65f,
                        0.50f, ~0, QueryTriggerInteraction.Ignore))
                        continue;
                    result = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A roof is any collider belonging to a Piece hit by a ray cast 12 m upward, starting 1.7
        /// m above the point. A fire is any Fireplace collider, triggers included, within 2.5 m of
        /// a point 0.5 m above the ground.
        /// </summary>
        private static bool HasRoofOrFire(Vector3 point)
        {
            foreach (var hit in Physics.RaycastAll(point + Vector3.up * 1.7f, Vector3.up, 12f, ~0,
                QueryTriggerInteraction.Ignore))
                if (hit.collider && hit.collider.GetComponentInParent<Piece>() != null)
                    return true;
            foreach (var collider in Physics.OverlapSphere(point + Vector3.up * 0.5f, 2.5f, ~0,
                QueryTriggerInteraction.Collide))
                if (collider && collider.GetComponentInParent<Fireplace>() != null)
                    return true;
            return false;
        }

        /// <summary>
        /// Suffix lists shared by PersistBackup and EnsurePersistentState that decide each field's
        /// string conversion. A new backup field must be added to the matching list or it is not
        /// persisted.
        /// </summary>
        private static readonly string[] StringFields = { "Name", "Coat" };
        private static readonly string[] FloatFields = { "Attack", "Robust", "LastX", "LastY", "LastZ", AnchorX, AnchorY, AnchorZ };
        private static readonly string[] LongFields = { "UidUser", "UidId", AnchorUser, AnchorId, BeaconUser, BeaconId };
        private static readonly string[] BoolFields = { "HasPosition", "Valid" };

        /// <summary>
        /// Scoped by CompanionIdentity.Current, so each identity scope keeps separate backups, with
        /// the species enum name inside the key.
        /// </summary>
        private static string BackupPrefix(CompanionTrainingPlugin.Species species) { return CompanionIdentity.Current + "Backup." + species + "."; }
        /// <summary>
        /// Prefix for the station-history slots in the current scope.
        /// </summary>
        private static string StationHistory { get { return CompanionIdentity.Current + "StationHistory."; } }
        /// <summary>
        /// Parses the ZDOID's text as the part before and after ':'. Any part that is missing or
        /// fails to parse becomes 0, which every reader treats as absent.
        /// </summary>
        private static void Split(ZDOID uid, out long user, out uint id)
        {
            string[] parts = uid.ToString().Split(':');
            long.TryParse(parts.Length > 0 ? parts[0] : "0", out user);
            uint.TryParse(parts.Length > 1 ? parts[1] : "0", out id);
        }

        /// <summary>
        /// Null for a null character or a missing or invalid ZNetView.
        /// </summary>
        private static ZDO GetZdo(Character character)
        {
            var view = character == null ? null : character.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }
    }
}
