/*
 * Feeding is done by crouch-use. Food comes from the inventory or, when container crafting is on,
 * from a chest within range. Healing runs over a few seconds and a cooldown blocks the next feed.
 * A companion at full health eats nothing, and feeding while riding keeps the rider mounted.
 */
using AllaRio.ValheimCore;
using UnityEngine;
using Xunit;

namespace CompanionTraining.Tests;

public sealed class FeedTests : WorldTest
{
    private const string NoFood = "Vous n'avez aucune nourriture compatible pour soigner ce compagnon.";
    private static GameObject Meat => ZNetScene.instance.GetPrefab("RawMeat");

    /// <summary>
    /// Holding LeftControl turns the use into a feed instead of the follow/stay toggle.
    /// </summary>
    private void Feed(Character companion)
    {
        Input.HoldKey(KeyCode.LeftControl, true);
        player.Interact(companion.gameObject, false, false);
        Input.HoldKey(KeyCode.LeftControl, false);
    }

    [Fact]
    public void FoodFromTheInventoryHealsTenPercentASecondThenCoolsDown()
    {
        Character wolf = Companion();
        wolf.SetHealth(100f);
        player.GetInventory().AddItem(Meat, 2);
        // One of the two raw meats is eaten, and 2.5 s later health has gone from 100 to 190.
        Feed(wolf);
        Assert.Equal(1, player.GetInventory().CountItems("$item_meat_raw"));
        Frames(2.5f);
        Assert.Equal(190f, wolf.GetHealth(), 1);

        Feed(wolf);
        // A second feed right away is refused with a cooldown message (either 59 or 60 seconds is
        // accepted) and eats nothing.
        Assert.Matches(@"^Ce compagnon pourra être nourri dans (59|60) s\.$", Centre);
        Assert.Equal(1, player.GetInventory().CountItems("$item_meat_raw"));
    }

    [Fact]
    public void AFullCompanionEatsNothing()
    {
        Character wolf = Companion();
        player.GetInventory().AddItem(Meat, 1);
        Feed(wolf);
        Assert.Equal("Ce compagnon est déjà en pleine santé.", Centre);
        Assert.Equal(1, player.GetInventory().CountItems("$item_meat_raw"));
    }

    [Fact]
    public void FoodComesFromAChestOnlyWithinTheCoreRangeAndPolicy()
    {
        Character wolf = Companion();
        wolf.SetHealth(100f);
        // The chest 25 m away holds meat but is out of range, so feeding fails.
        Inventory far = GameHost.Build("piece_chest_wood", new Vector3(0f, 0f, 25f), player.GetPlayerID()).GetComponent<Container>().GetInventory();
        far.AddItem(Meat, 1);
        Feed(wolf);
        Assert.Equal(NoFood, Centre);

        Inventory near = GameHost.Build("piece_chest_wood", new Vector3(0f, 0f, 10f), player.GetPlayerID()).GetComponent<Container>().GetInventory();
        near.AddItem(Meat, 2);
        // With CraftFromContainers off, even the chest 10 m away is ignored. The setting is
        // restored in finally because it is shared.
        CorePlugin.CraftFromContainers.Value = false;
        try { Feed(wolf); }
        finally { CorePlugin.CraftFromContainers.Value = true; }
        Assert.Equal(NoFood, Centre);

        // With the setting back on, exactly one meat leaves the near chest and the far chest is
        // untouched.
        Feed(wolf);
        Assert.Equal(1, near.CountItems("$item_meat_raw"));
        Assert.Equal(1, far.CountItems("$item_meat_raw"));
        Assert.Equal(0, player.GetInventory().CountItems("$item_meat_raw"));
        Frames(0.2f);
        Assert.True(wolf.GetHealth() > 100f);
    }

    [Fact]
    public void CrouchUseWhileRidingFeedsOnceWithoutDismounting()
    {
        Character lox = Companion("Bjorn", "Lox");
        lox.SetHealth(1000f);
        player.GetInventory().AddItem(Meat, 3);
        player.Interact(lox.GetComponent<Tameable>().m_saddle.gameObject, false, false);
        Assert.True(player.IsRiding());

        // Crouch-use while mounted feeds once, taking one of three meats, and the player stays in
        // the saddle; plain use afterwards dismounts.
        Input.HoldKey(KeyCode.LeftControl, true);
        Input.PressKey(KeyCode.E);
        Engine.RunFrame();
        Assert.True(player.IsRiding());
        Assert.Equal(2, player.GetInventory().CountItems("$item_meat_raw"));

        Input.HoldKey(KeyCode.LeftControl, false);
        Input.PressKey(KeyCode.E);
        Engine.RunFrame();
        Assert.False(player.IsRiding());
    }
}
