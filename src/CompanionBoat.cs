/*
 * Seats charmed companions on the chairs of the boat the local player rides, and sets them back on
 * land when that player leaves it. Each frame, Update first mirrors the deck flags stored in
 * companions' ZDOs into local attachments. It then drops or detaches passengers that are dead or
 * no longer flagged, and holds the rest in place. Finally, if the local player is steering or
 * seated, it assigns chair slots and boards the companions that player owns. Decked and SwimSpeeds
 * are static per-client state keyed by Character, and DeckState keeps what Detach needs to undo an
 * attachment.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AllaRio.CompanionTraining
{
    internal static class CompanionBoat
    {
        /// <summary>
        /// ZDO keys that carry boarding across the network: a flag, the boat's ZDOID split into
        /// user and id, and the chair slot index (-1 when unset).
        /// </summary>
        private const string DeckedKey = "AllaRio.Companion.Boat.Decked";
        private const string BoatUserKey = "AllaRio.Companion.Boat.User";
        private const string BoatIdKey = "AllaRio.Companion.Boat.Id";
        private const string AnchorIndexKey = "AllaRio.Companion.Boat.Anchor";

        /// <summary>
        /// Holds an entry only while this client has frozen and hidden a companion; an entry's
        /// presence is what makes AttachLocalRepresentation skip and Detach act.
        /// </summary>
        private static readonly Dictionary<Character, DeckState> Decked = new Dictionary<Character, DeckState>();
        /// <summary>
        /// Holds each companion's swim speed from before its first boost, so repeated boosts
        /// multiply the original rather than compounding.
        /// </summary>
        private static readonly Dictionary<Character, float> SwimSpeeds = new Dictionary<Character, float>();

        /// <summary>
        /// The seat pose is kept in ship-local space so it follows the ship as it moves and rolls;
        /// the two dictionaries keep each component's enabled flag from before boarding.
        /// </summary>
        private sealed class DeckState
        {
            internal Ship Ship;
            internal Transform Anchor;
            internal int AnchorIndex;
            internal Vector3 FloorLocal;
            internal Quaternion RotationLocal;
            internal bool AiWasEnabled;
            internal bool BodyWasKinematic;
            internal GameObject PassengerCard;
            internal readonly Dictionary<Collider, bool> Colliders = new Dictionary<Collider, bool>();
            internal readonly Dictionary<Renderer, bool> Renderers = new Dictionary<Renderer, bool>();
        }

        /// <summary>
        /// Syncing runs first so passengers flagged by other peers are attached before the validity
        /// pass below checks them.
        /// </summary>
        internal static void Update()
        {
            SynchronizeNetworkPassengers();

            // Keys are copied because Detach removes entries while this loop runs.
            foreach (Character passenger in Decked.Keys.ToList())
            {
                // A destroyed Unity object compares equal to null; its passenger card is destroyed
                // and its entry dropped without restoring anything else.
                if (passenger == null)
                {
                    if (Decked[passenger].PassengerCard != null) Object.Destroy(Decked[passenger].PassengerCard);
                    Decked.Remove(passenger);
                    continue;
                }

                ZDO zdo = GetZdo(passenger);
                bool networkDeckState = zdo != null &&
                    zdo.GetBool(DeckedKey, false) &&
                    CharmBinding.IsAlpha(passenger);

                // A passenger is let go when dead, when its flag is cleared, or when it is no
                // longer Alpha.
                if (passenger.IsDead() || !networkDeckState)
                {
                    ZNetView view = passenger.GetComponent<ZNetView>();
                    // The ZDO keys are cleared only by the owner of a still-flagged companion; any
                    // other client just drops its local representation.
                    bool ownNetworkState = zdo != null &&
                        zdo.GetBool(DeckedKey, false) &&
                        view != null &&
                        view.IsValid() &&
                        view.IsOwner();
                    Detach(passenger, null, false, 0, ownNetworkState);
                    continue;
                }

                KeepOnDeck(passenger, Decked[passenger]);
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Leaving the boat puts this player's passengers down beside them and undoes any swim
            // boosts still pending.
            Ship boat = Ship.GetLocalShip();
            if (boat == null || !boat.IsPlayerInBoat(player))
            {
                DisembarkOwned(player);
                RestoreAllSwim();
                return;
            }

            // A player standing on deck without steering or sitting keeps current passengers but
            // boards no new ones.
            if (player.GetControlledShip() != boat && !player.IsAttached())
            {
                return;
            }

            List<Transform> anchors = GetAnchors(boat);
            if (anchors.Count == 0)
            {
                return;
            }

            // The assignments cover every owner's companions, so the list is filtered to the local
            // player's below.
            Dictionary<Character, int> assignments = BuildAssignments(boat, anchors);
            foreach (KeyValuePair<Character, int> assignment in assignments)
            {
                Character companion = assignment.Key;
                ZDO zdo = GetZdo(companion);
                if (zdo == null || zdo.GetLong(CharmBinding.OwnerKey, 0L) != player.GetPlayerID() || companion == null)
                {
                    continue;
                }

                // A companion already on the same boat and slot is left alone; one on a different
                // slot or boat is detached, with its keys cleared, and then boarded again.
                if (Decked.TryGetValue(companion, out DeckState existing))
                {
                    if (existing.Ship == boat && existing.AnchorIndex == assignment.Value)
                    {
                        continue;
                    }

                    Detach(companion, null, false, 0, true);
                }

                Transform anchor = anchors[assignment.Value];
                // A companion more than 14 m from its chair gets a swim boost and is tried again
                // next frame, so it boards once it has swum within range.
                if (Vector3.Distance(companion.transform.position, anchor.position) > 14f)
                {
                    BoostSwim(companion);
                    continue;
                }

                Board(companion, boat, anchor, assignment.Value);
            }
        }

        /// <summary>
        /// Takes ownership before writing so the four keys come from the owner, then builds the
        /// local attachment. The id is stored as a long and cast back to uint when read.
        /// </summary>
        private static void Board(Character companion, Ship ship, Transform anchor, int anchorIndex)
        {
            ZNetView companionView = companion.GetComponent<ZNetView>();
            ZNetView shipView = ship.GetComponent<ZNetView>();
            if (companionView == null || !companionView.IsValid() || shipView == null || !shipView.IsValid())
            {
                return;
            }

            companionView.ClaimOwnership();
            ZDO zdo = companionView.GetZDO();
            ZDO boatZdo = shipView.GetZDO();
            if (zdo == null || boatZdo == null)
            {
                return;
            }

            zdo.Set(DeckedKey, true);
            zdo.Set(BoatUserKey, boatZdo.m_uid.UserID);
            zdo.Set(BoatIdKey, (long)boatZdo.m_uid.ID);
            zdo.Set(AnchorIndexKey, anchorIndex);

            AttachLocalRepresentation(companion, ship, anchor, anchorIndex);
            CompanionTrainingPlugin.Log.LogInfo($"[COMPANION-BOAT] {CharmBinding.GetCompanionName(companion)} boarded on network slot {anchorIndex}.");
        }

        /// <summary>
        /// Returns early for a companion already in Decked, so a repeat call cannot record the
        /// already-disabled components as their prior state. The swim boost is applied only on the
        /// owner's client.
        /// </summary>
        private static void AttachLocalRepresentation(Character companion, Ship ship, Transform anchor, int anchorIndex)
        {
            if (companion == null || ship == null || anchor == null || Decked.ContainsKey(companion))
            {
                return;
            }

            ZNetView companionView = companion.GetComponent<ZNetView>();
            if (companionView != null && companionView.IsValid() && companionView.IsOwner())
            {
                BoostSwim(companion);
            }

            MonsterAI monsterAI = companion.GetComponent<MonsterAI>();
            Rigidbody body = companion.GetComponent<Rigidbody>();
            // FindDeckSurface reads the companion's collider bounds, so it runs before those
            // colliders are disabled below.
            Vector3 floor = FindDeckSurface(ship, anchor, companion);
            // Example: a ship at (10,0,0), unrotated, with a floor point at (11,1.5,0) gives
            // FloorLocal (1,1.5,0). After the ship moves to (20,0,0), KeepOnDeck places the
            // companion at (21,1.5,0). RotationLocal is applied the same way, so it reproduces the
            // anchor's facing.
            DeckState state = new DeckState
            {
                Ship = ship,
                Anchor = anchor,
                AnchorIndex = anchorIndex,
                FloorLocal = ship.transform.InverseTransformPoint(floor),
                RotationLocal = Quaternion.Inverse(ship.transform.rotation) * anchor.rotation,
                AiWasEnabled = monsterAI != null && monsterAI.enabled,
                BodyWasKinematic = body != null && body.isKinematic
            };
            Decked[companion] = state;

            if (monsterAI != null)
            {
                monsterAI.enabled = false;
            }

            if (body != null)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
            }

            // Colliders on inactive children are included as well, so none of them can collide
            // with the deck while the body is kinematic.
            foreach (Collider collider in companion.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null)
                {
                    continue;
                }

                state.Colliders[collider] = collider.enabled;
                collider.enabled = false;
            }

            // Only when an icon is found are the renderers hidden and replaced by a flat card;
            // without one, the companion stays visible on its seat.
            Sprite icon = GetAnimalIcon(companion);
            if (icon != null)
            {
                foreach (Renderer renderer in companion.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null)
                    {
                        continue;
                    }

                    state.Renderers[renderer] = renderer.enabled;
                    renderer.enabled = false;
                }

                state.PassengerCard = CreatePassengerCard(companion, state, icon);
            }

            KeepOnDeck(companion, state);
        }

        /// <summary>
        /// Only the owning client moves the body and writes its position; every client re-places
        /// the card over the seat.
        /// </summary>
        private static void KeepOnDeck(Character companion, DeckState state)
        {
            if (companion == null || state?.Ship == null || state.Anchor == null)
            {
                return;
            }

            ZNetView view = companion.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner())
            {
                Vector3 floor = state.Ship.transform.TransformPoint(state.FloorLocal);
                Quaternion rotation = state.Ship.transform.rotation * state.RotationLocal;
                SetNetworkPosition(companion, floor, rotation);
            }

            if (state.PassengerCard != null)
            {
                // The card is centred half a diameter plus 0.08 m above the floor point: 0.555 m
                // for a 0.95 m card, and 0.705 m for a Lox's 1.25 m card.
                float diameter = CompanionTrainingPlugin.GetSpecies(companion) == CompanionTrainingPlugin.Species.Lox ? 1.25f : 0.95f;
                state.PassengerCard.transform.position =
                    state.Ship.transform.TransformPoint(state.FloorLocal) + state.Ship.transform.up * ((diameter * 0.5f) + 0.08f);
                Camera camera = Camera.main;
                if (camera != null)
                {
                    Vector3 toCamera = camera.transform.position - state.PassengerCard.transform.position;
                    // Turning is skipped when the camera is within 0.1 m, because a near-zero look
                    // direction has no usable facing. Using the ship's up makes the card tilt with
                    // the hull.
                    if (toCamera.sqrMagnitude > 0.01f)
                    {
                        state.PassengerCard.transform.rotation =
                            Quaternion.LookRotation(toCamera.normalized, state.Ship.transform.up);
                    }
                }
            }
        }

        /// <summary>
        /// Handles three cases for each character. A flagged non-Alpha one is detached, with its
        /// keys cleared by the owner. An unflagged one is detached locally only. A flagged one is
        /// attached to the boat and slot its ZDO names.
        /// </summary>
        private static void SynchronizeNetworkPassengers()
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null)
                {
                    continue;
                }

                ZDO zdo = GetZdo(character);
                if (zdo != null && zdo.GetBool(DeckedKey, false) && !CharmBinding.IsAlpha(character))
                {
                    ZNetView invalidCompanionView = character.GetComponent<ZNetView>();
                    bool ownInvalidState = invalidCompanionView != null &&
                        invalidCompanionView.IsValid() &&
                        invalidCompanionView.IsOwner();
                    if (Decked.ContainsKey(character))
                    {
                        Detach(character, null, false, 0, ownInvalidState);
                    }

                    continue;
                }

                if (zdo == null || !zdo.GetBool(DeckedKey, false))
                {
                    if (Decked.ContainsKey(character))
                    {
                        Detach(character, null, false, 0, false);
                    }

                    continue;
                }

                // Rebuilds the boat's ZDOID from the two stored longs, casting the id back to the
                // uint it was saved from.
                ZDOID boatId = new ZDOID(
                    zdo.GetLong(BoatUserKey, 0L),
                    (uint)zdo.GetLong(BoatIdKey, 0L));
                GameObject boatObject = ZNetScene.instance?.FindInstance(boatId);
                Ship ship = boatObject == null ? null : boatObject.GetComponent<Ship>();
                List<Transform> anchors = ship == null ? null : GetAnchors(ship);
                int anchorIndex = zdo.GetInt(AnchorIndexKey, -1);
                // A boat that is not loaded here, or a slot outside its chair list, leaves any
                // current attachment as it is until a later frame resolves it.
                if (ship == null || anchors == null || anchorIndex < 0 || anchorIndex >= anchors.Count)
                {
                    continue;
                }

                if (Decked.TryGetValue(character, out DeckState existing))
                {
                    if (existing.Ship == ship && existing.AnchorIndex == anchorIndex)
                    {
                        continue;
                    }

                    Detach(character, null, false, 0, false);
                }

                AttachLocalRepresentation(character, ship, anchors[anchorIndex], anchorIndex);
            }
        }

        /// <summary>
        /// Returns a slot for each companion, never giving one slot twice. Chairs with a player
        /// attached are excluded first. Companions already flagged on this boat then keep their
        /// stored slot if it is still free, or else take the lowest free one. After that, followers
        /// of players seated or steering aboard fill the remaining slots.
        /// </summary>
        private static Dictionary<Character, int> BuildAssignments(Ship ship, List<Transform> anchors)
        {
            Dictionary<Character, int> assignments = new Dictionary<Character, int>();
            HashSet<int> unavailable = new HashSet<int>();
            for (int i = 0; i < anchors.Count; i++)
            {
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player != null && player.GetAttachPoint() == anchors[i])
                    {
                        unavailable.Add(i);
                    }
                }
            }

            ZDO boatZdo = ship.GetComponent<ZNetView>()?.GetZDO();
            if (boatZdo == null)
            {
                return assignments;
            }

            // Sorting by owner, then ZDOID, lets every client process companions in the same
            // order, so competing claims for a slot resolve the same way.
            List<Character> followers = Character.GetAllCharacters()
                .Where(character => character != null && CharmBinding.IsAlpha(character) && GetZdo(character) != null)
                .OrderBy(character => GetZdo(character).GetLong(CharmBinding.OwnerKey, 0L))
                .ThenBy(character => GetZdo(character).m_uid.UserID)
                .ThenBy(character => GetZdo(character).m_uid.ID)
                .ToList();

            foreach (Character follower in followers)
            {
                ZDO zdo = GetZdo(follower);
                if (!zdo.GetBool(DeckedKey, false) ||
                    zdo.GetLong(BoatUserKey, 0L) != boatZdo.m_uid.UserID ||
                    (uint)zdo.GetLong(BoatIdKey, 0L) != boatZdo.m_uid.ID)
                {
                    continue;
                }

                // Example: three chairs with a player on chair 1 gives unavailable {1}. A decked
                // companion preferring 1 gets 0, the next newcomer gets 2, and a further one finds
                // none.
                int preferred = zdo.GetInt(AnchorIndexKey, -1);
                int index = preferred >= 0 && preferred < anchors.Count && !unavailable.Contains(preferred)
                    ? preferred
                    : FirstFree(anchors.Count, unavailable);
                if (index >= 0)
                {
                    assignments[follower] = index;
                    unavailable.Add(index);
                }
            }

            foreach (Character follower in followers)
            {
                if (assignments.ContainsKey(follower))
                {
                    continue;
                }

                // A Lox is offered a new slot only on boats whose prefab name passes AllowsLox.
                if (CompanionTrainingPlugin.GetSpecies(follower) == CompanionTrainingPlugin.Species.Lox && !AllowsLox(ship))
                {
                    continue;
                }

                // The owner is taken as the Player on the follow target. That player must be in
                // this boat and steering or seated, the same condition Update applies to the local
                // player.
                Player owner = follower.GetComponent<MonsterAI>()?.GetFollowTarget()?.GetComponent<Player>();
                if (owner == null || !ship.IsPlayerInBoat(owner) || (owner.GetControlledShip() != ship && !owner.IsAttached()))
                {
                    continue;
                }

                int index = FirstFree(anchors.Count, unavailable);
                if (index < 0)
                {
                    // Breaking is enough here, because no later follower could find a free slot
                    // either.
                    break;
                }

                assignments[follower] = index;
                unavailable.Add(index);
            }

            return assignments;
        }

        /// <summary>
        /// Returns the lowest index below count that is not taken, or -1 when all are taken or
        /// count is zero.
        /// </summary>
        private static int FirstFree(int count, HashSet<int> unavailable)
        {
            for (int i = 0; i < count; i++)
            {
                if (!unavailable.Contains(i))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Collects the attach points of every Chair under the ship, including inactive ones,
        /// without duplicates. They are sorted by StablePath so that a slot index sent over the
        /// network names the same chair on each client.
        /// </summary>
        private static List<Transform> GetAnchors(Ship ship)
        {
            List<Transform> result = new List<Transform>();
            foreach (Chair chair in ship.GetComponentsInChildren<Chair>(true))
            {
                Transform anchor = chair == null ? null : chair.m_attachPoint;
                if (anchor != null && !result.Contains(anchor))
                {
                    result.Add(anchor);
                }
            }

            return result.OrderBy(StablePath).ToList();
        }

        /// <summary>
        /// Builds a root-first path from each level's four-digit sibling index and name. For
        /// example, root 0 "Ship" with child 3 "chair" gives "0000/Ship/0003/chair/". The zero
        /// padding keeps string order matching numeric order up to index 9999.
        /// </summary>
        private static string StablePath(Transform transform)
        {
            string path = "";
            for (Transform current = transform; current != null; current = current.parent)
            {
                path = $"{current.GetSiblingIndex():D4}/{current.name}/{path}";
            }

            return path;
        }

        /// <summary>
        /// The standing height is the pivot's height above the collider bottom, clamped to 0.05–2.5
        /// m. For example, a pivot at y 1.0 with a bottom at 0.4 gives 0.6.
        /// </summary>
        private static Vector3 FindDeckSurface(Ship ship, Transform anchor, Character companion)
        {
            float standingHeight = 0.05f;
            Collider companionCollider = companion.GetComponent<Collider>();
            if (companionCollider != null)
            {
                standingHeight = Mathf.Clamp(companion.transform.position.y - companionCollider.bounds.min.y, 0.05f, 2.5f);
            }

            // The ray starts 2 m above the anchor and runs 6 m along the ship's down, so it covers
            // from 2 m above to 4 m below the anchor, ignoring triggers.
            RaycastHit[] hits = Physics.RaycastAll(
                anchor.position + ship.transform.up * 2f,
                -ship.transform.up,
                6f,
                ~0,
                QueryTriggerInteraction.Ignore);
            RaycastHit? best = null;
            float bestDistance = float.MaxValue;
            foreach (RaycastHit hit in hits)
            {
                // Only hits on the ship's own hierarchy count, and the nearest one wins. For
                // example, a deck hit at y 3.2 with a standing height of 0.6 gives a floor of 3.8
                // on a level ship.
                if (hit.collider == null || !hit.collider.transform.IsChildOf(ship.transform) || hit.distance >= bestDistance)
                {
                    continue;
                }

                best = hit;
                bestDistance = hit.distance;
            }

            // With no deck hit, the anchor's own position is used as the surface.
            Vector3 point = best.HasValue ? best.Value.point : anchor.position;
            return point + ship.transform.up * standingHeight;
        }

        /// <summary>
        /// Matches substrings of the lowercased prefab name, so any name containing one of the four
        /// words qualifies.
        /// </summary>
        private static bool AllowsLox(Ship ship)
        {
            string name = Utils.GetPrefabName(ship.gameObject).ToLowerInvariant();
            return name.Contains("viking") || name.Contains("long") || name.Contains("ashland") || name.Contains("drakkar");
        }

        /// <summary>
        /// Uses the species' trophy item icon. It falls back to the registry icon for species
        /// without a trophy mapping, when ObjectDB is not ready, or when the item has no icon.
        /// </summary>
        private static Sprite GetAnimalIcon(Character companion)
        {
            string item = CompanionTrainingPlugin.GetSpecies(companion) switch
            {
                CompanionTrainingPlugin.Species.Boar => "TrophyBoar",
                CompanionTrainingPlugin.Species.Wolf => "TrophyWolf",
                CompanionTrainingPlugin.Species.Lox => "TrophyLox",
                CompanionTrainingPlugin.Species.Asksvin => "TrophyAsksvin",
                CompanionTrainingPlugin.Species.Moose => "TrophyMoose",
                CompanionTrainingPlugin.Species.OdinBear => "TrophyMidgardBear",
                _ => null
            };
            GameObject prefab = !string.IsNullOrEmpty(item) ? ObjectDB.instance?.GetItemPrefab(item) : null;
            Sprite sprite = prefab?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
            return sprite != null ? sprite : CharmRegistry.GetIcon(CompanionTrainingPlugin.GetSpecies(companion));
        }

        /// <summary>
        /// The card is parented to the ship while keeping its world pose, then scaled so the
        /// sprite's height equals the seat diameter. For example, a 0.5-unit-tall sprite at 0.95 m
        /// gets scale 1.9; the 0.01 floor avoids dividing by a zero height.
        /// </summary>
        private static GameObject CreatePassengerCard(Character companion, DeckState state, Sprite icon)
        {
            GameObject card = new GameObject("CompanionPassenger_" + CharmBinding.GetCompanionName(companion));
            card.transform.SetParent(state.Ship.transform, true);
            SpriteRenderer renderer = card.AddComponent<SpriteRenderer>();
            renderer.sprite = icon;
            renderer.color = Color.white;
            renderer.sortingOrder = 20;
            float diameter = CompanionTrainingPlugin.GetSpecies(companion) == CompanionTrainingPlugin.Species.Lox ? 1.25f : 0.95f;
            float baseDiameter = Mathf.Max(0.01f, icon.bounds.size.y);
            card.transform.localScale = Vector3.one * (diameter / baseDiameter);
            return card;
        }

        /// <summary>
        /// Returns Alpha characters whose ZDO names this player as owner and whose AI is following
        /// this player.
        /// </summary>
        private static List<Character> FindFollowers(Player player)
        {
            List<Character> result = new List<Character>();
            long owner = player.GetPlayerID();
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || !CharmBinding.IsAlpha(character))
                {
                    continue;
                }

                ZNetView view = character.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                MonsterAI ai = character.GetComponent<MonsterAI>();
                if (zdo != null &&
                    zdo.GetLong(CharmBinding.OwnerKey, 0L) == owner &&
                    ai != null &&
                    ai.GetFollowTarget() == player.gameObject)
                {
                    result.Add(character);
                }
            }

            return result;
        }

        /// <summary>
        /// Velocities are zeroed, and both the rigidbody and the transform are set so physics and
        /// rendering agree. The position is also written to the ZDO for other peers.
        /// </summary>
        private static void SetNetworkPosition(Character companion, Vector3 position, Quaternion rotation)
        {
            Rigidbody body = companion.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.position = position;
                body.rotation = rotation;
            }

            companion.transform.SetPositionAndRotation(position, rotation);
            companion.GetComponent<ZNetView>()?.GetZDO()?.SetPosition(position);
        }

        /// <summary>
        /// The counter rises per companion, so each one gets its own landing spot around the
        /// player.
        /// </summary>
        private static void DisembarkOwned(Player player)
        {
            if (player == null)
            {
                return;
            }

            int index = 0;
            long owner = player.GetPlayerID();
            foreach (Character companion in Decked.Keys.ToList())
            {
                ZDO zdo = GetZdo(companion);
                if (zdo != null && zdo.GetLong(CharmBinding.OwnerKey, 0L) == owner)
                {
                    Detach(companion, player, true, index++, true);
                }
            }
        }

        /// <summary>
        /// Removing the entry first stops KeepOnDeck from placing the companion again. Every
        /// recorded renderer, collider, kinematic flag and AI state is then restored, skipping
        /// destroyed components. Passing a player also sets it as the follow target.
        /// </summary>
        private static void Detach(Character companion, Player player, bool placeByPlayer, int index, bool clearNetwork)
        {
            if (companion == null || !Decked.TryGetValue(companion, out DeckState state))
            {
                return;
            }

            Decked.Remove(companion);
            if (clearNetwork)
            {
                ZNetView companionView = companion.GetComponent<ZNetView>();
                if (companionView != null && companionView.IsValid())
                {
                    companionView.ClaimOwnership();
                    ZDO zdo = companionView.GetZDO();
                    if (zdo != null)
                    {
                        zdo.Set(DeckedKey, false);
                        zdo.Set(BoatUserKey, 0L);
                        zdo.Set(BoatIdKey, 0L);
                        zdo.Set(AnchorIndexKey, -1);
                    }
                }
            }

            if (state.PassengerCard != null)
            {
                Object.Destroy(state.PassengerCard);
            }

            foreach (var pair in state.Renderers)
            {
                if (pair.Key != null)
                {
                    pair.Key.enabled = pair.Value;
                }
            }

            foreach (var pair in state.Colliders)
            {
                if (pair.Key != null)
                {
                    pair.Key.enabled = pair.Value;
                }
            }

            Rigidbody body = companion.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.isKinematic = state.BodyWasKinematic;
            }

            MonsterAI ai = companion.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.enabled = state.AiWasEnabled;
                if (player != null)
                {
                    ai.SetFollowTarget(player.gameObject);
                    ai.ResetPatrolPoint();
                }
            }

            RestoreSwim(companion);
            if (placeByPlayer && player != null)
            {
                // Spots lie on a widening spiral: index 0 is 2 m along +x, index 1 is 75° round at
                // 2.4 m, and index 2 is 150° round at 2.8 m.
                float yaw = index * 75f * Mathf.Deg2Rad;
                Vector3 position = player.transform.position +
                    new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw)) * (2f + (index * 0.4f));
                // When no solid ground height is found, the player's own height is kept.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(position, out float ground))
                {
                    position.y = ground + 0.1f;
                }

                SetNetworkPosition(companion, position, companion.transform.rotation);
            }

            CompanionTrainingPlugin.Log.LogInfo($"[COMPANION-BOAT] {CharmBinding.GetCompanionName(companion)} disembarked and resumed Follow.");
        }

        /// <summary>
        /// Example: an original speed of 2 becomes 3, and it stays 3 on every later call until it
        /// is restored.
        /// </summary>
        private static void BoostSwim(Character companion)
        {
            if (companion == null)
            {
                return;
            }

            if (!SwimSpeeds.ContainsKey(companion))
            {
                SwimSpeeds[companion] = companion.m_swimSpeed;
            }

            companion.m_swimSpeed = SwimSpeeds[companion] * 1.5f;
        }

        /// <summary>
        /// Puts the saved speed back and forgets it, so a later boost captures a fresh original.
        /// </summary>
        private static void RestoreSwim(Character companion)
        {
            if (companion != null && SwimSpeeds.TryGetValue(companion, out float speed))
            {
                companion.m_swimSpeed = speed;
            }

            if (companion != null)
            {
                SwimSpeeds.Remove(companion);
            }
        }

        /// <summary>
        /// Decked companions keep their boost here, because Detach restores it when they leave.
        /// </summary>
        private static void RestoreAllSwim()
        {
            foreach (Character companion in SwimSpeeds.Keys.ToList())
            {
                if (!Decked.ContainsKey(companion))
                {
                    RestoreSwim(companion);
                }
            }
        }

        /// <summary>
        /// Returns null for a null character, a missing view, or an invalid view.
        /// </summary>
        private static ZDO GetZdo(Character companion)
        {
            ZNetView view = companion == null ? null : companion.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }
    }
}
