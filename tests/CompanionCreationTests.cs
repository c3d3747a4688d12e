/*
 * These tests cover how a tamed creature becomes a companion: the crouch-use offer on hover, the
 * colour and name dialog, and what that dialog writes to the ZDO and to the owner's backup. They
 * also check name and distance rules, one active companion per owner, owner use toggling follow
 * and stay, and alt use petting. Holding LeftControl while interacting is how crouch-use is
 * performed throughout.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CompanionTraining.Tests;

public sealed class CompanionCreationTests : WorldTest
{
    /// <summary>
    /// The creation prompt line. A test checks that it is the last line of the hover text when it
    /// is offered.
    /// </summary>
    private const string Offer = "[<color=yellow><b>Ctrl gauche + E</b></color>] Créer un compagnon";

    [Fact]
    public void HoverOffersCreationOnlyOnTamedLevelThreeCreatures()
    {
        // Creature defaults give a tamed wolf, which gets the offer; an untamed wolf or a level 2
        // wolf does not.
        Assert.EndsWith("\n" + Offer, Creature("Wolf", Vector3.right * 2f).GetComponent<Tameable>().GetHoverText());
        Assert.DoesNotContain(Offer, Creature("Wolf", Vector3.right * 2f, tamed: false).GetComponent<Tameable>().GetHoverText());
        Assert.DoesNotContain(Offer, Creature("Wolf", Vector3.right * 2f, level: 2).GetComponent<Tameable>().GetHoverText());
    }

    [Fact]
    public void CrouchUseThenColourAndNameMakesACompanion()
    {
        Character wolf = Creature("Wolf", new Vector3(2f, 0f, 0f));
        Input.HoldKey(KeyCode.LeftControl, true);
        Assert.True(player.Interact(wolf.gameObject, false, false));
        Input.HoldKey(KeyCode.LeftControl, false);
        Assert.Equal("Choisissez un nom à votre compagnon", TextInput.instance.m_topic);
        // While the dialog is open, the wolf's run speed is held at 0; after naming it is back at
        // 8.
        Assert.Equal(0f, wolf.m_runSpeed);
        // The "Nuit" coat is stored as hex 282B30. The frame lets the click be handled before the
        // name is entered.
        GUI.Click("Nuit");
        Engine.RunFrame();
        TextInput.instance.OnEnter("Fenrir");

        ZDO zdo = Zdo(wolf);
        Assert.True(zdo.GetBool("AllaRio.Companion.Alpha"));
        Assert.Equal(player.GetPlayerID(), zdo.GetLong("AllaRio.Companion.Owner"));
        Assert.Equal("Wolf", zdo.GetString("AllaRio.Companion.Species"));
        Assert.Equal("Fenrir", zdo.GetString(ZDOVars.s_tamedName));
        Assert.Equal("282B30", zdo.GetString("AllaRio.Companion.CoatColor"));
        // The new companion is scaled to 1.1, starts at 300 health, and has its name saved in the
        // owner's custom data.
        Assert.Equal(1.1f, wolf.transform.localScale.x, 3);
        Assert.Equal(300f, wolf.GetHealth());
        Assert.Equal(8f, wolf.m_runSpeed);
        Assert.Contains(player.m_customData, pair => pair.Key.EndsWith("Backup.Wolf.Name") && pair.Value == "Fenrir");
        Assert.Equal("Fenrir est désormais votre compagnon.", Centre);
    }

    [Fact]
    public void ASecondCompanionRetiresTheFirst()
    {
        Character first = Companion("Fenrir");
        Character second = Companion("Skoll", position: new Vector3(-2f, 0f, 0f));
        // Creating a second companion marks the first as Retired and clears its Alpha flag.
        Assert.True(Zdo(first).GetBool("AllaRio.Companion.Retired"));
        Assert.False(Zdo(first).GetBool("AllaRio.Companion.Alpha"));
        Assert.True(Zdo(second).GetBool("AllaRio.Companion.Alpha"));
    }

    [Fact]
    public void EmptyNameAsksAgainAndATargetOutOfRangeCancels()
    {
        Character wolf = Creature("Wolf", new Vector3(2f, 0f, 0f));
        Input.HoldKey(KeyCode.LeftControl, true);
        player.Interact(wolf.gameObject, false, false);
        Input.HoldKey(KeyCode.LeftControl, false);
        // A name made only of spaces is refused, and the prompt stays open for another try.
        TextInput.instance.OnEnter("   ");
        Assert.Equal("Le compagnon doit avoir un nom.", Centre);
        Assert.True(TextInput.instance.IsVisible());

        // Moving the wolf 6 m away before confirming cancels the bond: no Alpha flag is set and
        // its run speed is restored to 8.
        wolf.transform.position = new Vector3(6f, 0f, 0f);
        TextInput.instance.OnEnter("Fenrir");
        Assert.StartsWith("La liaison a été annulée", Centre);
        Assert.False(Zdo(wolf).GetBool("AllaRio.Companion.Alpha"));
        Assert.Equal(8f, wolf.m_runSpeed);
    }

    [Fact]
    public void OwnerUseTogglesFollowAndStayAndAltUsePets()
    {
        GameHost.Build("piece_workbench", new Vector3(0f, 0f, 6f), player.GetPlayerID());
        Character wolf = Companion("Fenrir");
        Tameable tame = wolf.GetComponent<Tameable>();
        MonsterAI ai = wolf.GetComponent<MonsterAI>();
        // The owner's hover text lists use to follow, crouch-use to feed and shift-use to pet.
        Assert.Equal("Fenrir\n[<color=yellow><b>E</b></color>] Suivre\n[<color=yellow><b>Ctrl gauche + E</b></color>] Nourrir\n[<color=yellow><b>Maj gauche + E</b></color>] Caresser", tame.GetHoverText());

        player.Interact(wolf.gameObject, false, false);
        Assert.Equal(player.gameObject, ai.GetFollowTarget());
        Assert.False(Zdo(wolf).GetBool(ZDOVars.s_patrol));
        Assert.Contains("] Rester\n", tame.GetHoverText());

        // Alt use pets the wolf: the follow target stays the player, the tame-love message
        // appears, and the wolf stays commandable.
        player.Interact(wolf.gameObject, false, true);
        Assert.Equal(player.gameObject, ai.GetFollowTarget());
        Assert.EndsWith("$hud_tamelove", Centre);
        Assert.True(tame.m_commandable);

        // Another plain use switches to stay, sets patrol, and records a non-zero anchor id.
        player.Interact(wolf.gameObject, false, false);
        Assert.Null(ai.GetFollowTarget());
        Assert.True(Zdo(wolf).GetBool(ZDOVars.s_patrol));
        Assert.NotEqual(0L, Zdo(wolf).GetLong("AllaRio.Companion.AnchorId"));
    }

    [Fact]
    public void ANewFollowerSendsTheOwnersOtherFollowerToStay()
    {
        Character wolf = Companion("Fenrir");
        // An earlier companion of the same owner, loaded from an older save, already follows.
        Character earlier = Creature("Boar", new Vector3(-3f, 0f, 0f));
        // These two keys make the boar look like a companion belonging to the same owner.
        Zdo(earlier).Set("AllaRio.Companion.Alpha", true);
        Zdo(earlier).Set("AllaRio.Companion.Owner", player.GetPlayerID());
        earlier.GetComponent<MonsterAI>().SetFollowTarget(player.gameObject);
        // Using the wolf makes it follow, and the earlier follower stops following and switches to
        // patrol.
        player.Interact(wolf.gameObject, false, false);
        Assert.Null(earlier.GetComponent<MonsterAI>().GetFollowTarget());
        Assert.True(Zdo(earlier).GetBool(ZDOVars.s_patrol));
    }
}
