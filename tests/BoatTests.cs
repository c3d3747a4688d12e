/*
 * Xunit tests that put a companion on a ship, advance frames and check the outcome through the
 * companion's ZDO keys, its disabled colliders and renderers, and the passenger sprite shown on
 * the ship. Board is the shared setup: it spawns the ship ten units ahead, interacts with the
 * companion if one is given, lifts the player to deck height and then takes the steering controls.
 * Each test then runs Frames and asserts on the result. The last test skips Board and writes a
 * decked state straight into a ZDO, as another player's companion would carry it.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CompanionTraining.Tests;

public sealed class BoatTests : WorldTest
{
    /// <summary>
    /// A null companion skips the companion interaction, since a destroyed or null Unity object
    /// converts to false; this lets a test board a second ship with a companion it already set up.
    /// Passing steer as false leaves the player on deck without taking the controls.
    /// </summary>
    private GameObject Board(string ship, Character companion, bool steer = true)
    {
        GameObject boat = GameHost.Spawn(ship, new Vector3(0f, 0f, 10f));
        if (companion) player.Interact(companion.gameObject, false, false);
        player.transform.position = new Vector3(0f, 1f, 10f);
        if (steer) player.Interact(boat.GetComponentInChildren<ShipControlls>().gameObject, false, false);
        return boat;
    }

    /// <summary>
    /// Chairs are indexed in the order GetComponentsInChildren returns them, and the chosen chair's
    /// attach point is what the tests compare positions with.
    /// </summary>
    private static Transform Chair(GameObject boat, int index) => boat.GetComponentsInChildren<Chair>()[index].m_attachPoint;

    [Fact]
    public void AFollowerIsDeckedOnTheLowestFreeChairAndMovesWithTheShip()
    {
        Character wolf = Companion();
        GameObject boat = Board("Karve", wolf);
        // The player takes chair 0, so the lowest free chair is index 1, which the Anchor key is
        // expected to hold.
        player.AttachStart(Chair(boat, 0));
        Frames(0.2f);
        ZDO zdo = Zdo(wolf);
        Assert.True(zdo.GetBool("AllaRio.Companion.Boat.Decked"));
        Assert.Equal(Zdo(boat.transform).m_uid.ID, (uint)zdo.GetLong("AllaRio.Companion.Boat.Id"));
        Assert.Equal(1, zdo.GetInt("AllaRio.Companion.Boat.Anchor"));
        // A decked companion is expected to be hidden and unable to collide: every collider and
        // renderer, inactive children included, must be disabled, and a passenger sprite named
        // after it must appear on the ship.
        Assert.All(wolf.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
        Assert.All(wolf.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
        Assert.NotNull(boat.GetComponentsInChildren<SpriteRenderer>().Single(s => s.name == "CompanionPassenger_Fenrir").sprite);

        // The offset to the ship is recorded before both ship and player move by (5, 0, 3). After
        // more frames the offset must be unchanged, so the companion travels with the ship instead
        // of staying behind.
        Vector3 offset = wolf.transform.position - boat.transform.position;
        boat.transform.position += new Vector3(5f, 0f, 3f);
        player.transform.position += new Vector3(5f, 0f, 3f);
        Frames(0.2f);
        Assert.Equal(offset, wolf.transform.position - boat.transform.position);
    }

    [Fact]
    public void LeavingTheShipPutsTheCompanionBesideTheOwnerRestored()
    {
        Character wolf = Companion();
        Board("Karve", wolf);
        Frames(0.2f);
        Assert.True(Zdo(wolf).GetBool("AllaRio.Companion.Boat.Decked"));
        // Releasing the controls and moving the player to (20, 0, 40) takes the player off the
        // ship. The companion must then be undecked with boat id 0, within 3 units of the player,
        // following the player with MonsterAI enabled, and with every collider and renderer back
        // on.
        player.StopDoodadControl();
        player.transform.position = new Vector3(20f, 0f, 40f);
        Frames(0.2f);
        Assert.False(Zdo(wolf).GetBool("AllaRio.Companion.Boat.Decked"));
        Assert.Equal(0L, Zdo(wolf).GetLong("AllaRio.Companion.Boat.Id"));
        Assert.True(Vector3.Distance(wolf.transform.position, player.transform.position) < 3f);
        Assert.Equal(player.gameObject, wolf.GetComponent<MonsterAI>().GetFollowTarget());
        Assert.True(wolf.GetComponent<MonsterAI>().enabled);
        Assert.All(wolf.GetComponentsInChildren<Collider>(true), c => Assert.True(c.enabled));
        Assert.All(wolf.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
    }

    [Fact]
    public void AFarFollowerSwimsFasterUntilTheOwnerLeaves()
    {
        Character wolf = Companion();
        // Zero walk and run speed stop the wolf from closing the gap by itself. At z 40 it stays
        // 30 units from the ship at z 10 and does not deck, and its swim speed is expected to be 3
        // while the owner steers and 2 once the owner leaves.
        wolf.m_runSpeed = wolf.m_speed = 0f;
        Board("Karve", wolf);
        wolf.transform.position = new Vector3(0f, 0f, 40f);
        Frames(0.2f);
        Assert.False(Zdo(wolf).GetBool("AllaRio.Companion.Boat.Decked"));
        Assert.Equal(3f, wolf.m_swimSpeed);
        player.StopDoodadControl();
        player.transform.position = new Vector3(20f, 0f, 40f);
        Frames(0.2f);
        Assert.Equal(2f, wolf.m_swimSpeed);
    }

    [Fact]
    public void ALoxBoardsOnlyALongShip()
    {
        // A lox must stay off a Karve but deck on a VikingShip. The Karve is destroyed and the
        // controls released first, so the second Board steers the new ship without interacting
        // with the lox again.
        Character lox = Companion("Bjorn", "Lox");
        GameObject karve = Board("Karve", lox);
        Frames(0.2f);
        Assert.False(Zdo(lox).GetBool("AllaRio.Companion.Boat.Decked"));
        ZNetScene.instance.Destroy(karve);
        player.StopDoodadControl();
        Board("VikingShip", null);
        Frames(0.2f);
        Assert.True(Zdo(lox).GetBool("AllaRio.Companion.Boat.Decked"));
    }

    /// <summary>
    /// The ZDO of a plain wolf is written as if another player (owner 999, ZDO owner 77) had decked
    /// it on chair 2. After frames the wolf must sit exactly on that chair, stay hidden, and have
    /// exactly one passenger sprite on the ship.
    /// </summary>
    [Fact]
    public void AnotherPlayersDeckedCompanionIsMirrored()
    {
        GameObject boat = GameHost.Spawn("VikingShip", new Vector3(0f, 0f, 10f));
        Character wolf = Creature("Wolf", new Vector3(30f, 0f, 0f));
        ZDO zdo = Zdo(wolf);
        zdo.Set("AllaRio.Companion.Alpha", true);
        zdo.Set("AllaRio.Companion.Owner", 999L);
        zdo.Set("AllaRio.Companion.Boat.Decked", true);
        zdo.Set("AllaRio.Companion.Boat.User", Zdo(boat.transform).m_uid.UserID);
        zdo.Set("AllaRio.Companion.Boat.Id", (long)Zdo(boat.transform).m_uid.ID);
        zdo.Set("AllaRio.Companion.Boat.Anchor", 2);
        zdo.SetPosition(Chair(boat, 2).position);
        zdo.SetOwner(77L);
        Frames(0.2f);
        Assert.Equal(Chair(boat, 2).position, wolf.transform.position);
        Assert.All(wolf.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
        Assert.Single(boat.GetComponentsInChildren<SpriteRenderer>());
    }
}
