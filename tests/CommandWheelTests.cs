/*
 * The G key opens the command wheel, and its six orders are checked. Follow and Stay change the
 * follow target and patrol point, Heal spends food, and Come Back, Run and Go Home move the
 * companion. The wheel stays shut when there is no companion or while a beacon window is open.
 */
using System.Linq;
using Valheim.UI;
using UnityEngine;
using Xunit;

namespace CompanionTraining.Tests;

public sealed class CommandWheelTests : WorldTest
{
    /// <summary>
    /// Presses G and runs one frame so the key is handled, then returns the HUD radial menu whether
    /// or not it opened.
    /// </summary>
    private static RadialBase Wheel()
    {
        Input.PressKey(KeyCode.G);
        Engine.RunFrame();
        return Hud.instance.m_radialMenu;
    }

    private static void Order(string name)
    {
        RadialBase radial = Wheel();
        // If the wheel did not open, the failure message shows the last five log lines.
        Assert.True(radial.IsOpen, string.Join("\n", Loader.Log.TakeLast(5)));
        radial.Choose(name);
    }

    [Fact]
    public void TheKeyOpensSixOrdersAndStayFollowHealObey()
    {
        Character wolf = Companion();
        MonsterAI ai = wolf.GetComponent<MonsterAI>();
        Assert.Equal(new[] { "Stay", "Follow", "Heal", "Come Back to me", "Run (from danger)", "Go back home" }, Wheel().Elements.Select(e => e.Name));
        // Closed here because each Order call opens the wheel again with the key.
        Hud.instance.m_radialMenu.Close();

        Order("Follow");
        Assert.Equal(player.gameObject, ai.GetFollowTarget());
        wolf.transform.position = new Vector3(3f, 0f, 1f);
        // Stay pins the patrol point to where the wolf stands at that moment, (3, 0, 1).
        Order("Stay");
        Assert.Null(ai.GetFollowTarget());
        Assert.Equal(new Vector3(3f, 0f, 1f), Zdo(wolf).GetVec3(ZDOVars.s_patrolPoint, Vector3.zero));

        wolf.SetHealth(100f);
        player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("RawMeat"), 1);
        Order("Heal");
        Assert.Equal(0, player.GetInventory().CountItems("$item_meat_raw"));
    }

    [Fact]
    public void ComeBackRunAndGoHomeMoveTheCompanion()
    {
        GameHost.Build("piece_workbench", new Vector3(0f, 0f, 8f), player.GetPlayerID());
        Character wolf = Companion(position: new Vector3(0f, 0f, 4f));
        // Two uses make the wolf follow and then stay near the workbench.
        player.Interact(wolf.gameObject, false, false);
        player.Interact(wolf.gameObject, false, false);
        player.transform.position = new Vector3(30f, 0f, 0f);
        Frames(0.2f);

        Order("Come Back to me");
        Frames(10f);
        Assert.True(Vector3.Distance(wolf.transform.position, player.transform.position) < 3f);

        Character skeleton = Creature("Skeleton", wolf.transform.position + Vector3.forward * 2f, tamed: false);
        // The hit names the skeleton as attacker by its ZDO id, so a hostile is near the player
        // when Run is chosen.
        player.Damage(new HitData { m_damage = new DamageTypes { m_slash = 1f }, m_attacker = Zdo(skeleton).m_uid });
        Vector3 from = wolf.transform.position;
        Order("Run (from danger)");
        float farthest = 0f;
        // Runs eight seconds at 60 frames per second and keeps the largest distance reached, which
        // must be at least 22.9 m.
        for (float t = 0f; t < 8f; t += 1f / 60f) { Engine.RunFrame(); farthest = Mathf.Max(farthest, Vector3.Distance(wolf.transform.position, from)); }
        Assert.True(farthest > 23f - 0.1f);
        ZNetScene.instance.Destroy(skeleton.gameObject);

        Order("Go back home");
        Frames(3f);
        Assert.InRange(Vector3.Distance(wolf.transform.position, new Vector3(0f, 0f, 8f)), 1.5f, 20f);
    }

    [Fact]
    public void NoCompanionOrAnOpenCoreWindowKeepsTheWheelShut()
    {
        Assert.False(Wheel().IsOpen);
        // With no companion, the wheel stays closed and the centre message shows the no-companion
        // text.
        Assert.Equal("Aucun compagnon personnel disponible.", Centre);

        Companion();
        GameObject beacon = GameHost.Build("piece_companion_beacon", new Vector3(0f, 0f, 3f), player.GetPlayerID());
        player.Interact(beacon, false, false);
        Assert.False(Wheel().IsOpen);
    }
}
