/*
 * Companion combat rules are checked through real attacks in the live world: species stats, Attack
 * and Robust skill gain, the regeneration delay, who counts as an enemy, blocked friendly and
 * building damage, detection ranges for each order, guarding while staying, and what death does to
 * the backup. Each test spawns creatures near the shared player and reads health, MonsterAI fields
 * and companion keys on the ZDO. Tests that change CorePlugin settings put them back in a finally
 * block, because those settings outlive a single test.
 */
using System.Linq;
using AllaRio.ValheimCore;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CompanionTraining.Tests;

public sealed class CombatTests : WorldTest
{
    /// <summary>
    /// Builds a bare slash hit credited to the attacker, so a test can hurt a target without
    /// running an attack. A slash of zero lets a test check that a harmless hit changes nothing.
    /// </summary>
    private static HitData Hit(Character attacker, float slash)
    {
        var hit = new HitData { m_damage = new DamageTypes { m_slash = slash } };
        hit.SetAttacker(attacker);
        return hit;
    }

    /// <summary>
    /// Reads the skill stored on the companion's ZDO; "Attack" becomes the key
    /// AllaRio.Companion.AttackSkill.
    /// </summary>
    private static float Skill(Character c, string name) => Zdo(c).GetFloat("AllaRio.Companion." + name + "Skill");

    [Fact]
    public void StatsFollowSpeciesAndSkillsRiseOnRealHitsBetweenEnemies()
    {
        var wolf = (Humanoid)Companion();
        Character lox = Creature("Lox", new Vector3(3f, 0f, 0f), tamed: false);
        Character skeleton = Creature("Skeleton", new Vector3(-2f, 0f, 0f), tamed: false);
        // The default companion is a wolf, and its species alone sets max health to 300 before any
        // skill is gained.
        Assert.Equal(300f, wolf.GetMaxHealth());

        // One real hit on the lox adds exactly one point of Attack skill.
        wolf.StartAttack(lox, false);
        Assert.Equal(800f, lox.GetHealth(), 1);
        Assert.Equal(1f, Skill(wolf, "Attack"));

        ((Humanoid)skeleton).StartAttack(wolf, false);
        // The asserted loss is 20 × 100 / 110 ≈ 18.18, leaving about 281.82. That same hostile hit
        // adds one Robust point and lifts max health from 300 to 303.
        Assert.Equal(300f - 20f * 100f / 110f, wolf.GetHealth(), 2);
        Assert.Equal(1f, Skill(wolf, "Robust"));
        Assert.Equal(303f, wolf.GetMaxHealth(), 2);

        // A zero-damage enemy hit and a real hit from the player both leave Robust at 1.
        wolf.Damage(Hit(skeleton, 0f));
        wolf.Damage(Hit(player, 50f));
        Assert.Equal(1f, Skill(wolf, "Robust"));

        Frames(2f);
        // At 99.5, one more point would make 100.5, but the assertion expects exactly 100.
        Zdo(wolf).Set("AllaRio.Companion.AttackSkill", 99.5f);
        Character prey = Creature("Skeleton", new Vector3(-2f, 0f, 0f), tamed: false);
        prey.SetHealth(1f);
        wolf.StartAttack(prey, false);
        Assert.Equal(100f, Skill(wolf, "Attack"));
        Frames(1f);
        wolf.StartAttack(lox, false);
        // After a frame, a hit at Attack 100 must take 400 off the lox; the assertion writes this
        // as 200 doubled.
        Assert.Equal(800f - 200f * 2f, lox.GetHealth(), 1);
    }

    /// <summary>
    /// Lets a fresh skeleton land one real attack, then removes it so it cannot keep fighting.
    /// Returns the companion's remaining health.
    /// </summary>
    private static float Bitten(Character companion)
    {
        Character skeleton = Creature("Skeleton", new Vector3(-2f, 0f, 0f), tamed: false);
        ((Humanoid)skeleton).StartAttack(companion, false);
        ZNetScene.instance.Destroy(skeleton.gameObject);
        return companion.GetHealth();
    }

    [Fact]
    public void RegenerationWaitsSixtySecondsOutOfCombat()
    {
        Character wolf = Companion();
        float wounded = Bitten(wolf);
        // Fifty-five seconds after the bite, no health has come back yet.
        Frames(55f, 0.1f);
        Assert.Equal(wounded, wolf.GetHealth());
        // A second bite at the 55 s mark restarts the wait, so 110 s after the first bite health
        // still has not moved.
        wounded = Bitten(wolf);
        Frames(55f, 0.1f);
        Assert.Equal(wounded, wolf.GetHealth());
        // Six more seconds put the wolf 61 s past its last bite, and by then it must have regained
        // at least 15 health.
        Frames(6f, 0.1f);
        Assert.True(wolf.GetHealth() >= wounded + 15f);
    }

    [Fact]
    public void AlliesAreNotEnemiesAndAnUnaggravatedDvergrIsSpared()
    {
        Character wolf = Companion();
        Character dvergr = Creature("Dverger", new Vector3(4f, 0f, 0f), tamed: false);
        // Neither the player nor an unprovoked dvergr counts as an enemy of the companion, in
        // either direction.
        Assert.False(BaseAI.IsEnemy(player, wolf));
        Assert.False(BaseAI.IsEnemy(wolf, dvergr));
        Assert.False(BaseAI.IsEnemy(dvergr, wolf));
        // A single 1-point hit from the player provokes the dvergr, and after that the wolf treats
        // it as an enemy.
        dvergr.Damage(Hit(player, 1f));
        Assert.True(BaseAI.IsEnemy(wolf, dvergr));
    }

    [Fact]
    public void FriendlyDamageIsBlockedButATamedOnlyWeaponStillHits()
    {
        Character wolf = Companion();
        player.EquipItem(player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("SwordIron"), 1));
        player.StartAttack(wolf, false);
        // The iron sword swing is blocked, so health stays at the full 300.
        Assert.Equal(300f, wolf.GetHealth());
        Frames(1f);
        player.EquipItem(player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("KnifeButcher"), 1));
        player.StartAttack(wolf, false);
        // The butcher knife is let through and does lower the wolf's health.
        Assert.True(wolf.GetHealth() < 300f);
    }

    [Fact]
    public void AlliesNeitherTargetNorDamagePlayerBuildings()
    {
        var wall = GameHost.Build("woodwall", new Vector3(0f, 0f, 5f), player.GetPlayerID()).GetComponent<WearNTear>();
        Character skeleton = Creature("Skeleton", new Vector3(0f, 0f, 8f), tamed: false);
        // m_targetStatic is private, so it is read through a Harmony reflection handle.
        var target = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
        Frames(0.1f);
        Assert.Same(wall.GetComponent<Piece>(), target.GetValue(skeleton.GetComponent<MonsterAI>()));

        // Once tamed, the skeleton drops the wall as a target, and its 50-point hit leaves the
        // wall at 400.
        skeleton.SetTamed(true);
        Frames(0.1f);
        Assert.Null(target.GetValue(skeleton.GetComponent<MonsterAI>()));
        wall.Damage(Hit(skeleton, 50f));
        Assert.Equal(400f, wall.GetHealth());

        // Untamed again, the same hit takes the wall from 400 to 350.
        skeleton.SetTamed(false);
        wall.Damage(Hit(skeleton, 50f));
        Assert.Equal(350f, wall.GetHealth());
    }

    [Fact]
    public void DetectionRangesFollowTheCoreRanges()
    {
        // The follow and stay ranges get different values, 25 and 35, so each assertion shows
        // which one the AI picked up.
        CorePlugin.CompanionFollowRange.Value = 25f;
        CorePlugin.CompanionStayRange.Value = 35f;
        try
        {
            Character lox = Companion("Bjorn", "Lox");
            GameHost.Build("piece_companion_beacon", new Vector3(0f, 0f, 5f), player.GetPlayerID());
            MonsterAI ai = lox.GetComponent<MonsterAI>();
            Frames(0.2f);
            Assert.Equal(35f, ai.m_viewRange);
            player.Interact(lox.gameObject, false, false);
            Frames(0.2f);
            Assert.Equal(25f, ai.m_alertRange);
            // A second use means stay: view range becomes 35 + 30 = 65, random movement reaches 30
            // m, and the beacon becomes the patrol point.
            player.Interact(lox.gameObject, false, false);
            Frames(0.2f);
            Assert.Equal(35f + 30f, ai.m_viewRange);
            Assert.Equal(30f, ai.m_randomMoveRange);
            Assert.Equal(new Vector3(0f, 0f, 5f), Zdo(lox).GetVec3(ZDOVars.s_patrolPoint, Vector3.zero));
            // Mounting through the saddle sets the hear range to 20.
            player.Interact(lox.GetComponent<Tameable>().m_saddle.gameObject, false, false);
            Frames(0.2f);
            Assert.Equal(20f, ai.m_hearRange);
        }
        finally { CorePlugin.CompanionFollowRange.Value = 30f; CorePlugin.CompanionStayRange.Value = 30f; }
    }

    [Fact]
    public void StayingCompanionsDefendBuildingsAndProtectedCharacters()
    {
        Character guard = Companion();
        MonsterAI ai = guard.GetComponent<MonsterAI>();
        Character skeleton = Creature("Skeleton", new Vector3(0f, 0f, 40f), tamed: false);
        var wall = GameHost.Build("woodwall", new Vector3(0f, 0f, 20f), player.GetPlayerID()).GetComponent<WearNTear>();
        Frames(0.2f);

        // The first use makes the guard follow, and a hit on the wall gives it no target.
        player.Interact(guard.gameObject, false, false);
        wall.Damage(Hit(skeleton, 10f));
        Assert.Null(ai.GetTargetCreature());

        // The second use makes it stay, and the same wall hit now sets the skeleton as an alerted
        // target.
        player.Interact(guard.gameObject, false, false);
        wall.Damage(Hit(skeleton, 10f));
        Assert.Same(skeleton, ai.GetTargetCreature());
        Assert.True(ai.IsAlerted());

        // A different skeleton striking the player takes over as the target, and four seconds
        // later that skeleton's health is below 40.
        Character other = Creature("Skeleton", new Vector3(0f, 0f, -20f), tamed: false);
        player.Damage(Hit(other, 5f));
        Assert.Same(other, ai.GetTargetCreature());
        Frames(4f);
        Assert.True(other.GetHealth() < 40f);
    }

    [Fact]
    public void DeathInvalidatesTheBackupAndMarksTheCompanionDead()
    {
        Character wolf = Companion();
        // The ZDO is kept before death because the wolf object is destroyed afterwards.
        ZDO zdo = Zdo(wolf);
        Assert.Contains(player.m_customData, pair => pair.Key.EndsWith("Backup.Wolf.Valid") && pair.Value == "1");
        wolf.SetHealth(5f);
        wolf.Damage(Hit(Creature("Skeleton", new Vector3(-2f, 0f, 0f), tamed: false), 50f));
        // One frame handles the death. The destroyed wolf then compares as false, the Dead flag
        // stays on the kept ZDO, and the backup entry changes to "0".
        Engine.RunFrame();
        Assert.False(wolf);
        Assert.True(zdo.GetBool("AllaRio.Companion.Dead"));
        Assert.Contains(player.m_customData, pair => pair.Key.EndsWith("Backup.Wolf.Valid") && pair.Value == "0");
    }
}
