/*
 * Tests riding on tamed creatures in a simulated world. Each test mounts through the saddle's
 * interaction, then drives the player's controls in 0.05 s frames and checks the mount's position,
 * rotation and the stamina stored in its network record. A named companion is compared with an
 * ordinary tamed mount of the same kind. Further tests cover rider input suppression, the paid
 * jump, and how the ridden companion picks or drops combat targets.
 */
using AllaRio.CompanionTraining;
using UnityEngine;
using Xunit;

namespace CompanionTraining.Tests;

public sealed class RidingTests : WorldTest
{
    private Sadle Mount(Character creature)
    {
        // The saddle is taken from the creature's Tameable, and the interaction must succeed, so a
        // failed mount stops the test before any riding.
        Sadle saddle = creature.GetComponent<Tameable>().m_saddle;
        Assert.True(player.Interact(saddle.gameObject, false, false));
        return saddle;
    }

    private void Ride(Vector3 move, float seconds, bool attack = false, bool jump = false, bool dodge = false)
    {
        // The 1e-4 slack keeps accumulated float error from adding a frame, so 1 s runs exactly 20
        // frames of 0.05 s.
        for (float t = 0f; t < seconds - 1e-4f; t += 0.05f)
        {
            // The single attack flag is passed to four consecutive control arguments, so one
            // switch drives all of them together.
            player.SetControls(move, attack, attack, attack, attack, false, false, jump, false, false, false, dodge);
            Engine.RunFrame(0.05f);
        }
    }

    /// <summary>
    /// If the ZDO has no stamina stored yet, the saddle's maximum is returned.
    /// </summary>
    private static float Stamina(Sadle saddle) => Zdo(saddle.GetCharacter()).GetFloat(ZDOVars.s_stamina, saddle.m_maxStamina);

    [Fact]
    public void ACompanionMountHasDigitalThrottleSteeringAndReverse()
    {
        Character lox = Companion("Bjorn", "Lox");
        Sadle saddle = Mount(lox);
        // Shift is held with half forward input; the mount must cover more than 2 units while
        // stamina stays at maximum.
        Input.HoldKey(KeyCode.LeftShift, true);
        Ride(new Vector3(0f, 0f, 0.5f), 1f);
        Input.HoldKey(KeyCode.LeftShift, false);
        float forward = lox.transform.position.z;
        Assert.True(forward > 2f);
        Assert.Equal(saddle.m_maxStamina, Stamina(saddle));
        // A 0.2 s idle lets the mount settle; after that, a further second of zero input must
        // leave it exactly in place.
        Ride(Vector3.zero, 0.2f);
        Vector3 stopped = lox.transform.position;
        Ride(Vector3.zero, 1f);
        Assert.Equal(stopped, lox.transform.position);

        Ride(new Vector3(0f, 0f, -0.5f), 1f);
        // Half reverse input for 1 s must cover between 1.0 and 1.1 units, that is 2 × 0.55 with a
        // 0.1 tolerance.
        Assert.InRange(stopped.z - lox.transform.position.z, 2f * 0.55f - 0.1f, 2f * 0.55f);
        Ride(new Vector3(0.5f, 0f, -0.5f), 1f);
        // Diagonal back-right input must leave the mount turned 70 degrees from identity, checked
        // to whole degrees.
        Assert.Equal(70f, Quaternion.Angle(Quaternion.identity, lox.transform.rotation), 0);

        // Strongly sideways input with a small forward part must turn the mount in place by more
        // than 20 degrees without moving it.
        Ride(new Vector3(-1f, 0f, 0.1f), 0.1f);
        Vector3 before = lox.transform.position;
        Quaternion facing = lox.transform.rotation;
        Ride(new Vector3(-1f, 0f, 0.1f), 0.5f);
        Assert.Equal(before, lox.transform.position);
        Assert.True(Quaternion.Angle(facing, lox.transform.rotation) > 20f);
    }

    [Fact]
    public void AnotherMountKeepsTheGameRidingAndTheRidingAddOn()
    {
        // A plain tamed Lox that was not named through Companion.
        Character lox = Creature("Lox", new Vector3(2f, 0f, 0f));
        Sadle saddle = Mount(lox);
        Ride(new Vector3(0f, 0f, 1f), 1f);
        Assert.True(lox.transform.position.z > 6f);
        // Unlike the companion, this mount covers more than 6 units and does spend stamina.
        Assert.True(Stamina(saddle) < saddle.m_maxStamina);
        // Here full back input brings the mount to a stop rather than reversing.
        Ride(new Vector3(0f, 0f, -1f), 0.2f);
        Vector3 stopped = lox.transform.position;
        Ride(new Vector3(0f, 0f, -1f), 1f);
        Assert.Equal(stopped, lox.transform.position);
        Assert.Contains("[MOUNT] TameRiding detected but bypassed for companions; Companion riding has priority.", Loader.Log);
    }

    [Fact]
    public void RiderAttacksAndDodgeAreSuppressedAndJumpIsAPaidLeap()
    {
        player.EquipItem(player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("SwordIron"), 1));
        Character lox = Companion("Bjorn", "Lox");
        Sadle saddle = Mount(lox);
        // Attack and dodge input while mounted must start neither action and must cost the mount
        // no stamina.
        Ride(Vector3.forward, 0.1f, attack: true, dodge: true);
        Assert.False(player.InAttack());
        Assert.False(player.InDodge());
        Assert.Equal(saddle.m_maxStamina, Stamina(saddle));

        Ride(Vector3.zero, 0.05f, jump: true);
        Assert.False(lox.IsOnGround());
        // One jump frame lifts the mount and deducts MountJumpStamina once; a second jump while
        // airborne deducts nothing more.
        Assert.Equal(saddle.m_maxStamina - CompanionTrainingPlugin.MountJumpStamina.Value, Stamina(saddle));
        Ride(Vector3.zero, 0.05f, jump: true);
        Assert.Equal(saddle.m_maxStamina - CompanionTrainingPlugin.MountJumpStamina.Value, Stamina(saddle));
        Ride(Vector3.zero, 2f);
        Assert.Equal(0f, lox.transform.position.y);
        // With stamina exactly equal to the jump cost, the jump must not leave the ground.
        Zdo(lox).Set(ZDOVars.s_stamina, CompanionTrainingPlugin.MountJumpStamina.Value);
        Ride(Vector3.zero, 0.05f, jump: true);
        Assert.True(lox.IsOnGround());

        // E dismounts; the same attack input then starts a player attack, so suppression applies
        // only while riding.
        Input.PressKey(KeyCode.E);
        Engine.RunFrame();
        Assert.False(player.IsRiding());
        Ride(Vector3.zero, 0.05f, attack: true);
        Assert.True(player.InAttack());
    }

    [Fact]
    public void TheRiddenCompanionFightsTheNearestEnemyInSightOrRetreats()
    {
        Character lox = Companion("Bjorn", "Lox");
        Mount(lox);
        Character friend = Creature("Boar", lox.transform.position + new Vector3(0.8f, 0f, 1.8f));
        Character skeleton = Creature("Skeleton", lox.transform.position + new Vector3(0f, 0f, 2.2f), tamed: false);
        // The wall stands between the mount and the skeleton, which blocks its line of sight.
        GameObject wall = GameHost.Build("woodwall", lox.transform.position + new Vector3(0f, 0f, 1.2f), player.GetPlayerID());
        Ride(Vector3.zero, 1f);
        // With the wall in place, both creatures keep their health through a full second.
        Assert.Equal(10f, friend.GetHealth());
        Assert.Equal(40f, skeleton.GetHealth());

        ZNetScene.instance.Destroy(wall);
        Ride(Vector3.zero, 0.5f);
        // Unity's destroyed-object check reads false, so the skeleton was killed while the tamed
        // boar stayed untouched.
        Assert.False(skeleton);
        Assert.Equal(10f, friend.GetHealth());

        MonsterAI ai = lox.GetComponent<MonsterAI>();
        // A distant skeleton hits the player and alerts the mount's AI; within 0.5 s the mount
        // must drop the alert and have no target.
        player.Damage(new HitData { m_damage = new DamageTypes { m_slash = 1f }, m_attacker = Zdo(Creature("Skeleton", new Vector3(0f, 0f, -25f), tamed: false)).m_uid });
        Assert.True(ai.IsAlerted());
        Ride(Vector3.zero, 0.5f);
        Assert.False(ai.IsAlerted());
        Assert.Null(ai.GetTargetCreature());
    }
}
