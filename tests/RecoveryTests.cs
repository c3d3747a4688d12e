/*
 * The companion backup lives in the owner's custom data under keys scoped by world UID and player
 * id. It is restored only for the same character and marked invalid at login when the companion no
 * longer exists. A follower left behind switches to stay and, once its recovery time has passed,
 * is moved to its station. Following through a teleport and the single named map pin are also
 * covered.
 */
using System;
using System.Linq;
using AllaRio.CompanionTraining;
using UnityEngine;
using Xunit;

namespace CompanionTraining.Tests;

public sealed class RecoveryTests : WorldTest
{
    /// <summary>
    /// Builds the prefix of the wolf backup keys for this world and this player id.
    /// </summary>
    private static string Backup(Player p) => "AllaRio.Companion.World." + ZNet.instance.GetWorldUID() + ".Character." + p.GetPlayerID() + ".Backup.Wolf.";

    /// <summary>
    /// Destroys the player, spawns a new one with the given id at the same spot, and runs 0.2 s so
    /// login handling can happen.
    /// </summary>
    private Player Relog(long id)
    {
        Vector3 at = player.transform.position;
        UnityEngine.Object.Destroy(player.gameObject);
        Player again = GameHost.SpawnPlayer(id, "Ragnar", at);
        Frames(0.2f);
        return again;
    }

    [Fact]
    public void TheBackupIsRestoredForTheSameCharacterAndWorldOnly()
    {
        Character wolf = Companion(colour: "Nuit");
        string prefix = Backup(player);
        Assert.Equal("282B30", player.m_customData[prefix + "Coat"]);
        // The backup records the coat colour and the companion's ZDO id.
        Assert.Equal(Zdo(wolf).m_uid.ID.ToString(), player.m_customData[prefix + "UidId"]);
        long id = player.GetPlayerID();

        Player again = Relog(id);
        Assert.True(Zdo(again).GetBool(prefix + "Valid"));
        Assert.Equal("Fenrir", Zdo(again).GetString(prefix + "Name"));

        // A different character id in the same world finds no valid backup and no pin named
        // Fenrir.
        Player other = Relog(id + 1);
        Assert.False(Zdo(other).GetBool(Backup(other) + "Valid"));
        Assert.DoesNotContain(Minimap.instance.m_pins, pin => pin.m_name == "Fenrir");
    }

    [Fact]
    public void ALostFollowerStaysThenReturnsToItsStationWhenDue()
    {
        GameHost.Build("piece_workbench", new Vector3(0f, 0f, 6f), player.GetPlayerID());
        Character wolf = Companion();
        // Three uses mean follow, stay, then follow again, so the wolf ends up following with a
        // station already recorded.
        player.Interact(wolf.gameObject, false, false);
        player.Interact(wolf.gameObject, false, false);
        player.Interact(wolf.gameObject, false, false);
        Assert.NotNull(wolf.GetComponent<MonsterAI>().GetFollowTarget());
        // Zero speed keeps the wolf from catching up once the player is 80 m away.
        wolf.m_runSpeed = wolf.m_speed = 0f;
        player.transform.position = new Vector3(0f, 0f, 80f);
        Frames(12f, 0.1f);
        Assert.Null(wolf.GetComponent<MonsterAI>().GetFollowTarget());
        Assert.True(Zdo(wolf).GetBool("AllaRio.Companion.RecoveryPending"));
        // After twelve seconds it has stopped following, is flagged for recovery, and patrols
        // where it stands. The Vector3.one default would show if no patrol point were stored.
        Assert.Equal(Vector3.zero + Vector3.right * 2f, Zdo(wolf).GetVec3(ZDOVars.s_patrolPoint, Vector3.one));

        // A due time one UTC tick in the past makes recovery happen within the next second. The
        // wolf moves to (2, 0.25, 6) beside the bench at (0, 0, 6), and the flag is cleared.
        Zdo(wolf).Set("AllaRio.Companion.RecoveryDue", DateTime.UtcNow.Ticks - 1L);
        Frames(1.1f, 0.1f);
        Assert.Equal(new Vector3(2f, 0.25f, 6f), wolf.transform.position);
        Assert.False(Zdo(wolf).GetBool("AllaRio.Companion.RecoveryPending"));
    }

    [Fact]
    public void WithoutAnAnchorADueCompanionStaysWhereItIs()
    {
        // No station exists here, so when recovery comes due the wolf stays at x = 2 and a log
        // line says so.
        Character wolf = Companion();
        player.Interact(wolf.gameObject, false, false);
        wolf.m_runSpeed = wolf.m_speed = 0f;
        player.transform.position = new Vector3(0f, 0f, 80f);
        Frames(12f, 0.1f);
        Zdo(wolf).Set("AllaRio.Companion.RecoveryDue", DateTime.UtcNow.Ticks - 1L);
        Frames(1.1f, 0.1f);
        Assert.Equal(2f, wolf.transform.position.x, 3);
        Assert.Contains("[COMPANION-RECOVERY] anchor no longer exists; companion remains on Stay.", NewLog);
    }

    [Fact]
    public void ATeleportBringsTheFollowerAlongUnlessItFails()
    {
        Character wolf = Companion();
        player.Interact(wolf.gameObject, false, false);
        // A successful teleport puts the follower at (501, 0.25, 500), 1 m beside the destination.
        Assert.True(player.TeleportTo(new Vector3(500f, 0f, 500f), Quaternion.identity, true));
        Assert.Equal(new Vector3(501f, 0.25f, 500f), wolf.transform.position);

        // Carrying copper ore makes the teleport fail, and the wolf is not moved.
        player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("CopperOre"), 1);
        Assert.False(player.TeleportTo(new Vector3(900f, 0f, 900f), Quaternion.identity, true));
        Assert.Equal(new Vector3(501f, 0.25f, 500f), wolf.transform.position);
    }

    [Fact]
    public void DiscoveryAtLoginInvalidatesTheBackupOfAMissingCompanion()
    {
        Character wolf = Companion();
        string prefix = Backup(player);
        long id = player.GetPlayerID();
        Player again = Relog(id);
        Assert.Equal("1", again.m_customData[prefix + "Valid"]);

        // With the wolf destroyed, the next login marks the backup invalid both in custom data and
        // on the player's ZDO.
        ZNetScene.instance.Destroy(wolf.gameObject);
        again = Relog(id);
        Assert.Equal("0", again.m_customData[prefix + "Valid"]);
        Assert.False(Zdo(again).GetBool(prefix + "Valid"));
    }

    [Fact]
    public void TheActiveCompanionHasOneMapPinWithItsName()
    {
        Character wolf = Companion();
        wolf.transform.position = new Vector3(10f, 0f, 4f);
        Frames(0.2f);
        Minimap.PinData pin = Assert.Single(Minimap.instance.m_pins);
        Assert.Equal("Fenrir", pin.m_name);
        Assert.Equal(new Vector3(10f, 0f, 4f), pin.m_pos);

        // With names turned off, the pin keeps an empty name; with pins turned off, it is removed.
        // Each setting is restored in finally.
        CompanionTrainingPlugin.ShowPinNames.Value = false;
        try { Frames(0.2f); Assert.Equal("", Assert.Single(Minimap.instance.m_pins).m_name); }
        finally { CompanionTrainingPlugin.ShowPinNames.Value = true; }
        CompanionTrainingPlugin.ShowPins.Value = false;
        try { Frames(0.2f); Assert.Empty(Minimap.instance.m_pins); }
        finally { CompanionTrainingPlugin.ShowPins.Value = true; }
    }
}
