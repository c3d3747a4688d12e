// Stand-in for the game: characters, humanoids, the player, hits and damage, creature AI, taming
// and saddles, in plain form on a flat world.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface TextReceiver { string GetText(); void SetText(string text); }

public interface IDoodadController
{
    Component GetControlledComponent();
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
}

public struct DamageTypes
{
    public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    public void Modify(float multiplier)
    {
        m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
        m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
    }
    /// <summary>Armour takes a share of each damage: ac 100 halves it.</summary>
    public void ApplyArmor(float ac) { if (ac > 0f) Modify(100f / (100f + ac)); }
}

public sealed class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public ZDOID m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    /// <summary>
    /// Here armour scales every damage by 100 / (100 + ac). The game instead subtracts ac from each
    /// damage type when ac is under half of it, and shrinks that damage toward zero otherwise.
    /// </summary>
    public void ApplyArmor(float ac) => m_damage.ApplyArmor(ac);
    public void SetAttacker(Character attacker)
    {
        ZNetView view = attacker ? attacker.GetComponent<ZNetView>() : null;
        m_attacker = view && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
    }
    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go ? go.GetComponent<Character>() : null;
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction;
    public float m_health = 100f;
    public float m_speed = 4f, m_walkSpeed = 2f, m_runSpeed = 8f, m_swimSpeed = 2f, m_turnSpeed = 300f, m_jumpForce = 8f;
    public ZNetView m_nViewOverride;
    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    protected Vector3 m_moveDir, m_lookDir;
    protected bool m_run, m_walk;
    protected bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold;
    private float m_verticalVelocity, m_jumpStartY;
    private bool m_airborne;

    protected virtual void Awake()
    {
        m_nview = m_nViewOverride ? m_nViewOverride : GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        s_characters.Add(this);
    }
    /// <summary>A character starts out looking where it faces.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { m_lookDir = transform.forward; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => m_baseAI;
    public string GetHoverName() => m_name;
    private ZDO Data => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    public bool IsTamed() => Data != null && Data.GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed) => Data?.Set(ZDOVars.s_tamed, tamed);
    public int GetLevel() => Data?.GetInt(ZDOVars.s_level, 1) ?? 1;
    public void SetLevel(int level) => Data?.Set(ZDOVars.s_level, level);
    public float GetHealth() => Data?.GetFloat(ZDOVars.s_health, GetMaxHealth()) ?? 0f;
    public void SetHealth(float health) => Data?.Set(ZDOVars.s_health, Mathf.Max(0f, health));
    public bool IsDead() => GetHealth() <= 0f;
    /// <summary>
    /// Max health here is always m_health, while in the game it is multiplied by the creature's
    /// level.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxHealth() => m_health;
    /// <summary>
    /// showText is ignored here, whereas the game shows a floating heal number when it is true.
    /// </summary>
    public void Heal(float hp, bool showText = true) { if (!IsDead()) SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth())); }
    public bool HaveRider() { Tameable tame = GetComponent<Tameable>(); return tame && tame.m_saddle && tame.m_saddle.HaveValidUser(); }

    /// <summary>
    /// Damage runs at once on this object here, while the game sends it as an RPC to the object's
    /// owner.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { if (m_nview.IsValid()) RPC_Damage(0L, hit); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        Character attacker = hit.GetAttacker();
        if (m_baseAI && attacker && attacker.IsPlayer() && m_baseAI.m_aggravatable) m_baseAI.SetAggravated(true);
        // The total damage comes off unchanged here, with no resistances, blocking or stagger as
        // in the game.
        float health = GetHealth() - hit.GetTotalDamage();
        SetHealth(health);
        if (health <= 0f) OnDeath();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        // Death here only removes the object, while the game also plays death effects.
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
        if (this == Player.m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => m_lookDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void SetWalk(bool walk) => m_walk = walk;
    /// <summary>Airborne from a jump until back down at the height it started from.</summary>
    public bool IsOnGround() => !m_airborne;
    public void Jump(bool force = false)
    {
        if (!IsOnGround() && !force) return;
        m_jumpStartY = transform.position.y; m_verticalVelocity = m_jumpForce; m_airborne = true;
    }
    public virtual bool InAttack() => false;
    /// <summary>
    /// This is never true here, whereas the game's characters stagger after taking enough damage.
    /// </summary>
    public bool IsStaggering() => false;
    public virtual float GetTimeSinceLastAttack() => 1000f;
    public float GetRadius() { CapsuleCollider c = GetComponent<CapsuleCollider>(); return c ? c.radius * transform.lossyScale.x : 0.5f; }
    public Vector3 GetCenterPoint() { Collider c = GetComponent<Collider>(); return c ? c.bounds.center : transform.position + Vector3.up; }
    public Vector3 GetTopPoint() { Collider c = GetComponent<Collider>(); return c ? new Vector3(c.bounds.center.x, c.bounds.max.y, c.bounds.center.z) : transform.position + Vector3.up * 2f; }

    /// <summary>Turns toward the look direction; returns the angle still to turn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float UpdateRotation(float turnSpeed, float dt)
    {
        Vector3 look = m_lookDir; look.y = 0f;
        if (look.sqrMagnitude < 0.01f) return 0f;
        Quaternion target = Quaternion.LookRotation(look.normalized, Vector3.up);
        transform.rotation = Quaternion.RotateTowards(transform.rotation, target, turnSpeed * dt);
        return Quaternion.Angle(transform.rotation, target);
    }

    /// <summary>Moves by the move direction set this frame at the walk, run or normal speed.</summary>
    protected virtual void Update()
    {
        // Movement here steps the position directly, with a gravity of 20 for jumps and no
        // collision or ground check; the game moves characters through their Rigidbody.
        Rigidbody body = GetComponent<Rigidbody>();
        if (IsDead() || (body && body.isKinematic)) return;
        float dt = Time.deltaTime;
        UpdateRotation(m_turnSpeed, dt);
        Vector3 move = m_moveDir; move.y = 0f;
        float speed = m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
        transform.position += move * speed * dt;
        m_moveDir = Vector3.zero;
        if (m_airborne)
        {
            Vector3 p = transform.position; p.y += m_verticalVelocity * dt; m_verticalVelocity -= 20f * dt;
            if (p.y <= m_jumpStartY) { p.y = m_jumpStartY; m_verticalVelocity = 0f; m_airborne = false; }
            transform.position = p;
        }
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    private float m_lastAttackTime = -1000f, m_attackUntil;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", 8, 4);
        foreach (GameObject item in m_defaultItems) EquipItem(m_inventory.AddItem(item, 1));
    }
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    /// <summary>
    /// Any item, even null, becomes the right-hand item here, while the game equips by item type
    /// into the matching slot.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { m_rightItem = item; return item != null; }
    public override bool InAttack() => Time.time < m_attackUntil;
    public override float GetTimeSinceLastAttack() => Time.time - m_lastAttackTime;

    /// <summary>Swings the current weapon; a given target takes the weapon's damage at once.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack()) return false;
        m_lastAttackTime = weapon.m_lastAttackTime = Time.time;
        m_attackUntil = Time.time + weapon.m_shared.m_attackDuration;
        // The target is hit at once, with no reach check or swing; in the game a melee hit lands
        // only when the attack connects.
        if (target)
        {
            var hit = new HitData { m_damage = weapon.m_shared.m_damages, m_point = target.GetCenterPoint(), m_dir = (target.transform.position - transform.position).normalized };
            hit.SetAttacker(this);
            target.Damage(hit);
        }
        return true;
    }
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private long m_playerID;
    private CraftingStation m_currentStation;
    private IDoodadController m_doodadController;
    private Transform m_attachPoint;
    private bool m_attached;
    private float m_dodgeUntil;

    protected override void Awake() { base.Awake(); s_players.Add(this); }
    protected override void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; base.OnDestroy(); }
    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    // host's part: the character that this player object plays, with its saved data.
    public void SetPlayerID(long playerID, string name, Dictionary<string, string> customData) { m_playerID = playerID; m_name = name; m_customData = customData; }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    public IDoodadController GetDoodadController() => m_doodadController;
    public bool IsRiding() => m_doodadController is Sadle;
    public void StartDoodadControl(IDoodadController shipControl) => m_doodadController = shipControl;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopDoodadControl() => m_doodadController = null;
    public Ship GetControlledShip() => m_doodadController is ShipControlls controls ? controls.m_ship : null;
    public bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attachPoint;
    public void AttachStart(Transform attachPoint) { m_attached = true; m_attachPoint = attachPoint; transform.position = attachPoint.position; }
    public bool InDodge() => Time.time < m_dodgeUntil;

    /// <summary>One frame of the player's controls: riding input goes to the saddle; attack,
    /// jump and dodge act at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (m_doodadController != null) m_doodadController.ApplyControlls(movedir, m_lookDir.sqrMagnitude > 0.01f ? m_lookDir : transform.forward, run, autoRun, blockHold);
        else { SetMoveDir(transform.rotation * movedir); SetRun(run); }
        m_attack = attack; m_attackHold = attackHold; m_secondaryAttack = secondaryAttack; m_secondaryAttackHold = secondaryAttackHold;
        if (attack || secondaryAttack) StartAttack(null, secondaryAttack);
        if (jump) Jump();
        if (dodge && IsOnGround()) m_dodgeUntil = Time.time + 0.6f;
    }

    /// <summary>Refused with "$msg_noteleport" while carrying an item that may not travel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (!m_inventory.IsTeleportable()) { Message(MessageHud.MessageType.Center, "$msg_noteleport"); return false; }
        transform.SetPositionAndRotation(pos, rot);
        return true;
    }

    protected override void Update()
    {
        base.Update();
        if (this == m_localPlayer && m_doodadController != null && ZInput.GetButtonDown("Use")) StopDoodadControl();
    }
}

public class StaticTarget : MonoBehaviour { }

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f, m_hearRange = 30f, m_alertRange = 9999f, m_randomMoveRange = 10f;
    public bool m_avoidFire, m_avoidLava, m_avoidWater = true, m_aggravatable;
    protected Character m_character;
    protected ZNetView m_nview;
    private bool m_alerted, m_aggravated;

    protected virtual void Awake() { m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>(); }

    /// <summary>Tamed creatures side with players; a Dvergr is hostile to players only when aggravated.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b) return false;
        if (a.IsTamed() || b.IsTamed())
        {
            Character other = a.IsTamed() ? b : a;
            return !other.IsTamed() && other.GetFaction() != Character.Faction.Players;
        }
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        if (fa == fb) return false;
        if ((fa == Character.Faction.Dverger && fb == Character.Faction.Players) || (fb == Character.Faction.Dverger && fa == Character.Faction.Players))
        {
            BaseAI dvergr = (fa == Character.Faction.Dverger ? a : b).GetBaseAI();
            return dvergr && dvergr.IsAggravated();
        }
        return true;
    }

    public bool IsAlerted() => m_alerted;
    protected virtual void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsAggravated() => m_aggravated;
    public void SetAggravated(bool aggro) => m_aggravated = aggro;
    public virtual Character GetTargetCreature() => null;
    /// <summary>Creatures here have no random wandering to reset.</summary>
    public void ResetRandomMovement() { }
    public void SetPatrolPoint() { ZDO zdo = m_nview.GetZDO(); zdo.Set(ZDOVars.s_patrol, true); zdo.Set(ZDOVars.s_patrolPoint, transform.position); }
    public void ResetPatrolPoint() => m_nview.GetZDO().Set(ZDOVars.s_patrol, false);

    /// <summary>Walks or runs toward the point; true once within the distance.</summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position; to.y = 0f;
        if (to.magnitude <= dist) return true;
        m_character.SetMoveDir(to.normalized); m_character.SetLookDir(to.normalized); m_character.SetRun(run);
        return false;
    }

    /// <summary>In view range with no other collider in the way.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool CanSeeTarget(Character target)
    {
        // Only distance and blocking colliders count here, while the game's check also limits
        // sight to the creature's view angle.
        Vector3 eye = m_character.GetCenterPoint(), to = target.GetCenterPoint() - eye;
        if (to.magnitude > m_viewRange) return false;
        return !Physics.RaycastAll(eye, to, to.magnitude, ~0, QueryTriggerInteraction.Ignore)
            .Any(hit => !hit.collider.transform.IsChildOf(transform) && !hit.collider.transform.IsChildOf(target.transform));
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool CanSeeTarget(StaticTarget target) => Vector3.Distance(transform.position, target.transform.position) <= m_viewRange;
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_fleeIfLowHealth, m_minAttackInterval;
    public bool m_attackPlayerObjects;
    private GameObject m_follow;
    private Character m_targetCreature;
    private StaticTarget m_targetStatic;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
    public override Character GetTargetCreature() => m_targetCreature;
    private void SetTarget(Character attacker) { m_targetCreature = attacker; m_targetStatic = null; }

    /// <summary>Drops a dead or out-of-range target; without one, a monster that attacks player
    /// objects picks the nearest static target it can see.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        // The game's monster AI also searches for the nearest visible enemy; this stub only keeps
        // or drops a creature target it already has.
        if (!m_targetCreature || m_targetCreature.IsDead() || Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange) m_targetCreature = null;
        if (!m_targetCreature && m_targetStatic == null && m_attackPlayerObjects)
            m_targetStatic = Object.FindObjectsOfType<StaticTarget>().Where(CanSeeTarget).OrderBy(t => Vector3.Distance(t.transform.position, transform.position)).FirstOrDefault();
        canSeeTarget = m_targetCreature && CanSeeTarget(m_targetCreature);
        canHearTarget = canSeeTarget;
    }

    /// <summary>Starts the creature's attack on the target.</summary>
    private bool DoAttack(Character target, bool isFriend)
    {
        Humanoid humanoid = m_character as Humanoid;
        if (!humanoid) return false;
        transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(target.transform.position - transform.position, Vector3.up), Vector3.up);
        return humanoid.StartAttack(target, false);
    }

    private void Update()
    {
        if (!m_nview.IsOwner() || m_character.IsDead()) return;
        UpdateTarget(m_character as Humanoid, Time.deltaTime, out _, out _);
        if (!m_targetCreature) SetAlerted(false);
        ItemDrop.ItemData weapon = m_character is Humanoid humanoid ? humanoid.GetCurrentWeapon() : null;
        if (m_targetCreature && weapon != null)
        {
            // Goes for the target up to the weapon's reach and attacks it at the weapon's interval.
            if (MoveTo(Time.deltaTime, m_targetCreature.transform.position, weapon.m_shared.m_aiAttackRange + m_targetCreature.GetRadius(), true) &&
                m_character.GetTimeSinceLastAttack() >= weapon.m_shared.m_aiAttackInterval) DoAttack(m_targetCreature, false);
        }
        else if (m_follow)
        {
            float distance = Vector3.Distance(m_follow.transform.position, transform.position);
            MoveTo(Time.deltaTime, m_follow.transform.position, 3f, distance > 10f);
        }
    }
}

public sealed class Tameable : MonoBehaviour, Interactable
{
    public bool m_commandable = true;
    public Sadle m_saddle;
    private Character m_character;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;

    private void Awake() { m_character = GetComponent<Character>(); m_monsterAI = GetComponent<MonsterAI>(); m_nview = GetComponent<ZNetView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        // The text here stays unlocalised and lacks the hunger state and rename hint that the game
        // shows for a tamed creature.
        if (!m_character.IsTamed()) return m_character.GetHoverName();
        return GetText() + " ( $hud_tame )\n[<color=yellow><b>$KEY_Use</b></color>] " + (m_commandable ? "$hud_pet / $hud_follow" : "$hud_pet");
    }

    /// <summary>A tamed creature obeys a command when commandable and is petted otherwise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // alt is ignored here, whereas in the game alt-use on a tamed creature opens the rename
        // box.
        if (!m_nview.IsValid() || hold || !m_character.IsTamed()) return false;
        if (m_commandable) Command(user);
        else user.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + " $hud_tamelove");
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>Toggles between following the user and staying.</summary>
    public void Command(Humanoid user, bool message = true)
    {
        if (m_monsterAI.GetFollowTarget() == user.gameObject)
        {
            m_monsterAI.SetFollowTarget(null); m_monsterAI.SetPatrolPoint();
            if (message) user.Message(MessageHud.MessageType.Center, GetText() + " $hud_tamestay");
        }
        else
        {
            m_monsterAI.ResetPatrolPoint(); m_monsterAI.SetFollowTarget(user.gameObject);
            if (message) user.Message(MessageHud.MessageType.Center, GetText() + " $hud_tamefollow");
        }
    }

    public string GetText() { string name = m_nview.GetZDO().GetString(ZDOVars.s_tamedName); return string.IsNullOrEmpty(name) ? m_character.GetHoverName() : name; }
    private void RPC_SetName(long sender, string name) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tamedName, name); }
}

public sealed class Sadle : MonoBehaviour, Interactable, IDoodadController
{
    public float m_maxStamina = 100f, m_staminaRegen = 5f;
    private Character m_character;
    private ZNetView m_nview;
    private Player m_user;
    private Vector3 m_controlDir, m_lookDir;
    private bool m_run;
    private float m_speed;

    private void Awake() { m_character = GetComponentInParent<Character>(); m_nview = GetComponentInParent<ZNetView>(); }
    public Character GetCharacter() => m_character;
    public Component GetControlledComponent() => m_character;
    public bool HaveValidUser() => m_user && m_user.GetDoodadController() == (IDoodadController)this && !m_user.IsDead();
    public float GetStamina() => m_nview.GetZDO().GetFloat(ZDOVars.s_stamina, m_maxStamina);
    private void UseStamina(float v) => m_nview.GetZDO().Set(ZDOVars.s_stamina, Mathf.Max(0f, GetStamina() - v));

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || !m_character.IsTamed() || HaveValidUser()) return false;
        m_user = player; player.StartDoodadControl(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) { m_controlDir = moveDir; m_lookDir = lookDir; m_run = run; }

    /// <summary>Forward input sets the mount going, backward input stops it; it turns to the look direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UpdateRiding(float dt)
    {
        if (!HaveValidUser()) return false;
        // The mount here is either moving or stopped, while the game steps its speed through
        // several levels with each forward or backward press.
        if (m_controlDir.z > 0.5f) m_speed = 1f; else if (m_controlDir.z < -0.5f) m_speed = 0f;
        m_character.SetMoveDir(m_character.transform.forward * m_speed);
        m_character.SetRun(m_run);
        m_character.SetLookDir(m_lookDir);
        return true;
    }

    private void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        // Riding never spends stamina here, whereas the game drains a mount's stamina as it runs.
        if (HaveValidUser()) { UpdateRiding(Time.deltaTime); m_user.transform.position = transform.position + Vector3.up; }
        else m_nview.GetZDO().Set(ZDOVars.s_stamina, Mathf.Min(m_maxStamina, GetStamina() + m_staminaRegen * Time.deltaTime));
    }
}
