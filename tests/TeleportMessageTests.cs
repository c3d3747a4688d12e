/*
 * Checks the centre-screen notice shown when a teleport is refused while the inventory holds ore.
 * The notice must clear four seconds later, counted in unscaled time, even if another player's
 * message arrives in between. A newer centre message from the local player must be left as it is.
 */
using UnityEngine;
using Xunit;

namespace CompanionTraining.Tests;

public sealed class TeleportMessageTests : WorldTest
{
    private void RefusedTeleport()
    {
        player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("CopperOre"), 1);
        Assert.False(player.TeleportTo(new Vector3(100f, 0f, 0f), Quaternion.identity, true));
        Assert.Equal("$msg_noteleport", Centre);
    }

    [Fact]
    public void TheNoTeleportMessageClearsAfterFourUnscaledSeconds()
    {
        RefusedTeleport();
        Player other = GameHost.Spawn("Player", new Vector3(5f, 0f, 0f)).GetComponent<Player>();
        // With time scale at zero, only unscaled time can advance the clearing; the finally block
        // restores the scale for later tests.
        Time.timeScale = 0f;
        try
        {
            Frames(1f);
            other.Message(MessageHud.MessageType.Center, "Bonjour");
            Frames(2.8f);
            // After 1 + 2.8 = 3.8 s the notice still shows; by 4.3 s it must be empty.
            Assert.Equal("$msg_noteleport", Centre);
            Frames(0.5f);
            Assert.Equal("", Centre);
        }
        finally { Time.timeScale = 1f; }
    }

    [Fact]
    public void ANewerCentreMessageIsLeftAlone()
    {
        RefusedTeleport();
        Frames(1f);
        player.Message(MessageHud.MessageType.Center, "Bonjour");
        Frames(4f);
        Assert.Equal("Bonjour", Centre);
    }
}
