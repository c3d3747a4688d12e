// Stand-in for the game: items, inventories, containers, the object database, build pieces,
// crafting stations, wards and fireplaces, in plain form.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public sealed class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Tool }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public float m_lastAttackTime;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public sealed class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
            public bool m_tamedOnly, m_teleportable = true;
            public DamageTypes m_damages;
            public float m_aiAttackInterval = 1f, m_aiAttackRange = 2f, m_aiAttackMaxAngle = 30f, m_attackDuration = 0.5f;
            public object m_consumeStatusEffect;
        }
    }
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    /// <summary>
    /// The name, width and height are ignored, so this stub's inventory has no grid and never runs
    /// out of room, unlike the game's fixed-size inventory.
    /// </summary>
    public Inventory(string name, int w, int h) { }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    /// <summary>Adds a stack of the prefab's item, joining an existing stack of the same item.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        // The whole amount joins the first same-named stack that is still below its maximum, so
        // that stack can grow past its maximum size. The game fills a stack only up to its
        // maximum.
        ItemDrop.ItemData item = m_inventory.FirstOrDefault(i => i.m_shared.m_name == drop.m_itemData.m_shared.m_name && i.m_stack < i.m_shared.m_maxStackSize);
        if (item != null) { item.m_stack += amount; return item; }
        item = drop.m_itemData.Clone(); item.m_stack = amount; item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        return item;
    }
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
    public bool IsTeleportable() => m_inventory.All(i => i.m_shared.m_teleportable);
}

public sealed class Container : MonoBehaviour
{
    private Inventory m_inventory;
    private void Awake() { m_inventory = new Inventory("Chest", 5, 2); }
    public Inventory GetInventory() => m_inventory;
}

public sealed class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public CraftingStation m_craftingStation;
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; UpdateRegisters(); }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) m_itemByHash[Utils.GetPrefabName(item).GetStableHashCode()] = item;
    }
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
}

public sealed class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public sealed class Piece : StaticTarget
{
    public string m_name = "", m_description = "";
    private ZNetView m_nview;
    public sealed class Requirement { public ItemDrop m_resItem; public int m_amount = 1, m_amountPerLevel = 1; public bool m_recover = true; }
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    public void SetCreator(long uid) => m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
}

/// <summary>Health of a built or natural object, destroyed at zero.</summary>
public abstract class ObjectHealth : MonoBehaviour
{
    protected ZNetView m_nview;
    protected virtual float MaxHealth => 100f;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, MaxHealth);
    protected void TakeDamage(HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }
}

public sealed class WearNTear : ObjectHealth
{
    public float m_health = 400f;
    protected override float MaxHealth => m_health;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { if (m_nview.IsValid()) RPC_Damage(0L, hit); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit) => TakeDamage(hit);
}

public sealed class Destructible : ObjectHealth
{
    public float m_health = 100f;
    protected override float MaxHealth => m_health;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { if (m_nview.IsValid()) RPC_Damage(0L, hit); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit) => TakeDamage(hit);
}

public sealed class CraftingStation : MonoBehaviour, Interactable
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_useDistance = 2f, m_rangeBuild = 20f;
    public bool m_craftRequireRoof;

    private void Awake() => s_allStations.Add(this);
    private void OnDestroy() => s_allStations.Remove(this);

    public static CraftingStation GetCraftingStation(Vector3 point) =>
        s_allStations.FirstOrDefault(s => s && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;

    /// <summary>A station that needs a roof can be used only under a collider above it.</summary>
    public bool CheckUsable(Player player, bool showMessage)
    {
        if (!m_craftRequireRoof || Physics.Raycast(transform.position + Vector3.up * 2f, Vector3.up, out _, 30f, ~0, QueryTriggerInteraction.Ignore)) return true;
        if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_stationneedroof");
        return false;
    }

    /// <summary>Within use distance, a usable station becomes the player's current one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || !InUseDistance(user)) return false;
        if (!CheckUsable(player, true)) return false;
        player.SetCraftingStation(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public sealed class CircleProjector : MonoBehaviour { }

/// <summary>
/// Only the effect and marker fields are kept. This stub has no ward behaviour, unlike the game,
/// where a ward protects the area around it.
/// </summary>
public sealed class PrivateArea : MonoBehaviour
{
    public GameObject m_enabledEffect, m_connectEffect, m_inRangeEffect;
    public CircleProjector m_areaMarker;
}

public sealed class Fireplace : MonoBehaviour { }
