/*
 * These tests cover recalling a companion to a station: recall buttons on a roofed workbench's
 * crafting panel, the owner's beacon window, host checks on recall RPCs sent by peers, and the
 * beacon's place in the Hammer menu. A successful recall puts the companion 2 to 20 m from the
 * station. When it fails, the companion stays where it is and a centre message gives the reason.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CompanionTraining.Tests;

public sealed class RecallTests : WorldTest
{
    /// <summary>
    /// Finds every open beacon window by name under the inventory GUI's canvas, so tests can assert
    /// none, one, or which.
    /// </summary>
    private static Transform[] Windows => InventoryGui.instance.GetComponentInParent<Canvas>().GetComponentsInChildren<Transform>().Where(t => t.name == "CompanionBeaconWindow").ToArray();
    /// <summary>
    /// Single() fails the test if there is no window or several, or if no button or several buttons
    /// carry this label.
    /// </summary>
    private static Button WindowButton(string label) => Windows.Single().GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<TMP_Text>().text == label);

    /// <summary>
    /// The roof 3 m above makes the bench usable; in a later test an unroofed bench fails Interact.
    /// </summary>
    private GameObject RoofedWorkbench(Vector3 at)
    {
        GameObject bench = GameHost.Build("piece_workbench", at, player.GetPlayerID());
        GameHost.Build("wood_roof", at + Vector3.up * 3f, player.GetPlayerID());
        return bench;
    }

    [Fact]
    public void WorkbenchButtonsRecallOnlyBackedUpSpeciesToFreeGround()
    {
        Character wolf = Companion();
        GameObject bench = RoofedWorkbench(new Vector3(0f, 0f, 30f));
        player.transform.position = new Vector3(0f, 0f, 29f);
        Assert.True(player.Interact(bench, false, false));
        Frames(0.1f);
        // Recall buttons sit beside the repair button and are named CompanionRecall_ plus a
        // species label. Only the backed-up wolf gets one, and it uses the wolf charm sprite.
        Button[] shown = InventoryGui.instance.m_repairButton.transform.parent.GetComponentsInChildren<Button>().Where(b => b.name.StartsWith("CompanionRecall_")).ToArray();
        Assert.Equal("CompanionRecall_Loup", Assert.Single(shown).name);
        Assert.Equal("WolfCharm.png", shown[0].GetComponent<Image>().sprite.texture.name);

        shown[0].onClick.Invoke();
        Assert.Equal("Companion rappelé à cet atelier.", Centre);
        Assert.InRange(Vector3.Distance(wolf.transform.position, bench.transform.position), 2f, 20f);

        GameObject fire = GameHost.Build("fire_pit", new Vector3(0f, 0f, 30f), player.GetPlayerID());
        // Enlarging the fire's trigger to 50 × 20 × 50 covers the ground around the bench. The
        // second recall then finds no clear spot within 20 m and leaves the wolf where it was.
        fire.GetComponentsInChildren<BoxCollider>().Single(c => c.isTrigger).size = new Vector3(50f, 20f, 50f);
        Vector3 before = wolf.transform.position;
        shown[0].onClick.Invoke();
        Assert.Equal("Aucun espace dégagé dans les 20 m autour de l'atelier.", Centre);
        Assert.Equal(before, wolf.transform.position);
    }

    /// <summary>
    /// The fields are written in the order companion id, position, anchor id, beacon flag, which
    /// the recall handler must read in the same order.
    /// </summary>
    private static ZPackage Request(ZDOID companion, ZDOID anchor, bool beacon)
    {
        var package = new ZPackage();
        package.Write(companion); package.Write(Vector3.zero); package.Write(anchor); package.Write(beacon);
        return package;
    }

    [Fact]
    public void TheHostValidatesRecallRequestsFromPeers()
    {
        Character wolf = Companion();
        ZDOID id = Zdo(wolf).m_uid;
        ZDOID bench = Zdo(GameHost.Build("piece_workbench", new Vector3(0f, 0f, 30f), player.GetPlayerID()).transform).m_uid;
        ZDOID wall = Zdo(GameHost.Build("woodwall", new Vector3(0f, 0f, -30f), player.GetPlayerID()).transform).m_uid;
        ZDOID othersBeacon = Zdo(GameHost.Build("piece_companion_beacon", new Vector3(30f, 0f, 0f), 999L).transform).m_uid;
        // Peer 55 belongs to the wolf's owner; peer 66 belongs to player 999, who owns the other
        // beacon.
        ZNet.instance.AddPeer(new ZNetPeer { m_uid = 55L, m_playerID = player.GetPlayerID() });
        ZNet.instance.AddPeer(new ZNetPeer { m_uid = 66L, m_playerID = 999L });
        Vector3 start = wolf.transform.position;

        // Three requests fail: one from a peer that does not own the wolf, one to a wall, and one
        // to another player's beacon. Each gets a false result and the wolf stays put.
        ZRoutedRpc.instance.Receive(66L, "AllaRio_CompanionRecall_v1", Request(id, bench, false));
        ZRoutedRpc.instance.Receive(55L, "AllaRio_CompanionRecall_v1", Request(id, wall, false));
        ZRoutedRpc.instance.Receive(55L, "AllaRio_CompanionRecall_v1", Request(id, othersBeacon, true));
        Assert.Equal(start, wolf.transform.position);
        Assert.Equal(3, ZRoutedRpc.instance.m_sent.Count(s => s.Method == "AllaRio_CompanionRecallResult_v1" && !(bool)s.Parameters[0]));

        ZRoutedRpc.instance.Receive(55L, "AllaRio_CompanionRecall_v1", Request(id, bench, false));
        Assert.True((bool)ZRoutedRpc.instance.m_sent.Last().Parameters[0]);
        Assert.InRange(Vector3.Distance(wolf.transform.position, new Vector3(0f, 0f, 30f)), 2f, 20f);

        // Once the companion is marked Dead, the same valid request is refused.
        Zdo(wolf).Set("AllaRio.Companion.Dead", true);
        ZRoutedRpc.instance.Receive(55L, "AllaRio_CompanionRecall_v1", Request(id, bench, false));
        Assert.False((bool)ZRoutedRpc.instance.m_sent.Last().Parameters[0]);
    }

    [Fact]
    public void TheBeaconIsAWardlessCloneAfterTheWardStoneInTheHammer()
    {
        GameObject beacon = ZNetScene.instance.GetPrefab("piece_companion_beacon");
        Assert.NotNull(beacon);
        // The beacon has no PrivateArea anywhere, including inactive children.
        Assert.Empty(beacon.GetComponentsInChildren<PrivateArea>(true));
        Assert.Equal("Balise de Compagnon", beacon.GetComponent<Piece>().m_name);
        var pieces = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
        // The beacon comes right after guard_stone in the Hammer's build list and appears there
        // only once.
        Assert.Equal(pieces.FindIndex(p => p.name == "guard_stone") + 1, pieces.IndexOf(beacon));
        Assert.Single(pieces, beacon);
    }

    [Fact]
    public void TheOwnersBeaconWindowRecallsAndClosesOthersAreRefused()
    {
        Character wolf = Companion();
        GameObject beacon = GameHost.Build("piece_companion_beacon", new Vector3(0f, 0f, 40f), player.GetPlayerID());
        GameObject foreign = GameHost.Build("piece_companion_beacon", new Vector3(0f, 0f, -40f), 999L);
        player.transform.position = new Vector3(0f, 0f, 38f);
        Assert.True(player.Interact(beacon, false, false));
        Assert.Equal("BALISE DE COMPAGNON", Windows.Single().GetComponentsInChildren<TMP_Text>().First().text);

        // Recalling from the owner's beacon moves the wolf near it, and the window closes on the
        // next frame.
        WindowButton("Fenrir").onClick.Invoke();
        Assert.Equal("Companion rappelé à sa balise personnelle.", Centre);
        Assert.InRange(Vector3.Distance(wolf.transform.position, beacon.transform.position), 2f, 20f);
        Engine.RunFrame();
        Assert.Empty(Windows);

        player.transform.position = new Vector3(0f, 0f, -38f);
        // Using player 999's beacon is refused and opens no window.
        Assert.False(player.Interact(foreign, false, false));
        Assert.Empty(Windows);

        player.transform.position = new Vector3(0f, 0f, 38f);
        player.Interact(beacon, false, false);
        // Walking 8 m away from an open window closes it within a tenth of a second.
        player.transform.position = new Vector3(0f, 0f, 30f);
        Frames(0.1f);
        Assert.Empty(Windows);
    }

    [Fact]
    public void AnUnusableStationOpensThePickerAndOneWindowClosesAnother()
    {
        Companion();
        GameObject beacon = GameHost.Build("piece_companion_beacon", new Vector3(0f, 0f, 10f), player.GetPlayerID());
        GameObject bench = GameHost.Build("piece_workbench", new Vector3(1f, 0f, 10f), player.GetPlayerID());
        player.transform.position = new Vector3(0.5f, 0f, 9f);
        player.Interact(beacon, false, false);
        Transform first = Windows.Single();
        // Using the unroofed bench fails but opens the picker. After a frame the earlier beacon
        // window is gone, leaving one window that lists Fenrir.
        Assert.False(player.Interact(bench, false, false));
        Engine.RunFrame();
        Assert.False(first);
        Assert.Single(Windows);
        Assert.NotNull(WindowButton("Fenrir"));
    }
}
