// Stand-in for the game's assets: the prefabs of the creatures, items, pieces and ships that the
// host's world uses, built under an inactive root so that nothing in them wakes up.
using System.Collections.Generic;
using UnityEngine;

internal static class GamePrefabs
{
    private static GameObject root;

    internal static void Build(out List<GameObject> prefabs, out List<GameObject> items)
    {
        root = new GameObject("_GamePrefabs");
        root.SetActive(false);
        var meat = Item("RawMeat", "$item_meat_raw", ItemDrop.ItemData.ItemType.Consumable, 50);
        var bite = Item("CreatureBite", "$item_bite", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        bite.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_slash = 20f;
        var sword = Item("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        sword.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_slash = 50f;
        var knife = Item("KnifeButcher", "$item_knife_butcher", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        knife.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_slash = 10f;
        knife.GetComponent<ItemDrop>().m_itemData.m_shared.m_tamedOnly = true;
        var ore = Item("CopperOre", "$item_copperore", ItemDrop.ItemData.ItemType.Material, 30);
        ore.GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = false;
        var hammer = Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1);
        PieceTable table = hammer.AddComponent<PieceTable>();
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        var wall = Piece("woodwall", new Vector3(2f, 2f, 0.2f));
        var roof = Piece("wood_roof", new Vector3(4f, 0.2f, 4f));
        var workbench = Piece("piece_workbench", new Vector3(1.5f, 1f, 1f));
        var station = workbench.AddComponent<CraftingStation>(); station.m_name = "$piece_workbench"; station.m_craftRequireRoof = true;
        var chest = Piece("piece_chest_wood", new Vector3(1f, 1f, 1f)); chest.AddComponent<Container>();
        var fire = Piece("fire_pit", new Vector3(1f, 0.3f, 1f)); fire.AddComponent<Fireplace>();
        var heat = Child(fire, "Heat"); var heatArea = heat.AddComponent<BoxCollider>(); heatArea.isTrigger = true; heatArea.size = new Vector3(4f, 2f, 4f);
        var ward = Piece("guard_stone", new Vector3(0.6f, 2f, 0.6f));
        var area = ward.AddComponent<PrivateArea>();
        area.m_enabledEffect = Child(ward, "EnabledEffect"); area.m_connectEffect = Child(ward, "ConnectEffect"); area.m_inRangeEffect = Child(ward, "InRangeEffect");
        area.m_areaMarker = Child(ward, "AreaMarker").AddComponent<CircleProjector>();
        Child(ward, "Model").AddComponent<MeshRenderer>().sharedMaterials = new[] { Material("GuardStone_mat", new Color(0.5f, 0.5f, 0.6f), null) };
        table.m_pieces.AddRange(new[] { workbench, chest, fire, wall, roof, ward });

        var player = Networked("Player", ZoneSystem.CharacterLayer);
        Capsule(player, 0.4f, 1.8f);
        player.AddComponent<Player>().m_faction = Character.Faction.Players;

        var wolf = Creature("Wolf", Character.Faction.MountainMonsters, 80f, bite, meat);
        var lox = Creature("Lox", Character.Faction.PlainsMonsters, 1000f, bite, meat);
        var saddle = Child(lox, "Saddle").AddComponent<Sadle>();
        lox.GetComponent<Tameable>().m_saddle = saddle;
        var boar = Creature("Boar", Character.Faction.AnimalsVeg, 10f, bite, meat);
        var asksvin = Creature("Asksvin", Character.Faction.PlainsMonsters, 500f, bite, meat);
        var skeleton = Creature("Skeleton", Character.Faction.Undead, 40f, bite, null);
        Object.DestroyImmediate(skeleton.GetComponent<Tameable>());
        skeleton.GetComponent<MonsterAI>().m_attackPlayerObjects = true;
        var dverger = Creature("Dverger", Character.Faction.Dverger, 200f, bite, null);
        Object.DestroyImmediate(dverger.GetComponent<Tameable>());
        dverger.GetComponent<MonsterAI>().m_aggravatable = true;

        prefabs = new List<GameObject> { player, wolf, lox, boar, asksvin, skeleton, dverger, workbench, chest, fire, wall, roof, ward, Ship("Karve", 2), Ship("VikingShip", 4) };
        items = new List<GameObject> { meat, bite, sword, knife, ore, hammer };
        prefabs.AddRange(items);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static GameObject Networked(string name, int layer = 0)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(root.transform, false);
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncTransform>();
        return go;
    }

    private static void Capsule(GameObject go, float radius, float height)
    {
        go.AddComponent<Rigidbody>();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = radius; capsule.height = height; capsule.center = new Vector3(0f, height / 2f, 0f);
    }

    private static GameObject Item(string name, string displayName, ItemDrop.ItemData.ItemType type, int stack)
    {
        var go = Networked(name);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = displayName; drop.m_itemData.m_shared.m_itemType = type; drop.m_itemData.m_shared.m_maxStackSize = stack;
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    private static GameObject Piece(string name, Vector3 size)
    {
        var go = Networked(name);
        var box = go.AddComponent<BoxCollider>(); box.size = size; box.center = new Vector3(0f, size.y / 2f, 0f);
        go.AddComponent<Piece>().m_name = "$" + name;
        go.AddComponent<WearNTear>();
        return go;
    }

    private static Material Material(string name, Color color, Texture texture)
    {
        var material = new Material(Shader.Find("Custom/Creature")) { name = name };
        material.color = color; material.mainTexture = texture;
        return material;
    }

    /// <summary>A brown coat with darker guard hairs, a black nose patch and transparent edges.</summary>
    private static Texture2D CoatTexture(string name)
    {
        var texture = new Texture2D(16, 16) { name = name };
        var pixels = new Color[256];
        for (int i = 0; i < pixels.Length; i++)
        {
            float shade = 0.85f + 0.15f * ((i * 7) % 5) / 4f;
            pixels[i] = new Color(0.55f * shade, 0.38f * shade, 0.24f * shade, 1f);
        }
        for (int i = 0; i < 16; i++) { pixels[i] = new Color(0.02f, 0.02f, 0.02f, 1f); pixels[255 - i] = new Color(0.5f, 0.4f, 0.3f, 0f); }
        texture.SetPixels(pixels);
        return texture;
    }

    private static GameObject Creature(string name, Character.Faction faction, float health, GameObject weapon, GameObject food)
    {
        var go = Networked(name, ZoneSystem.CharacterLayer);
        Capsule(go, 0.6f, 1.2f);
        var humanoid = go.AddComponent<Humanoid>();
        humanoid.m_name = "$enemy_" + name.ToLowerInvariant(); humanoid.m_faction = faction; humanoid.m_health = health; humanoid.m_defaultItems = new[] { weapon };
        var ai = go.AddComponent<MonsterAI>();
        if (food) ai.m_consumeItems.Add(food.GetComponent<ItemDrop>());
        go.AddComponent<Tameable>();
        // The body here is a bare SkinnedMeshRenderer with no mesh, bones or animation, carrying
        // only its two materials, unlike the game's creatures, which are built on rigged, animated
        // models.
        Child(go, "Body").AddComponent<SkinnedMeshRenderer>().sharedMaterials = new[]
        {
            Material(name + "Body_mat", Color.white, CoatTexture(name + "_coat")),
            Material(name + "Eyes_mat", Color.white, CoatTexture(name + "_eye"))
        };
        return go;
    }

    private static GameObject Ship(string name, int chairs)
    {
        var go = Networked(name);
        var ship = go.AddComponent<Ship>();
        var hull = Child(go, "Hull").AddComponent<BoxCollider>();
        hull.size = new Vector3(4f, 1f, 4f + chairs * 2f); hull.center = new Vector3(0f, 0.5f, 0f);
        ship.m_floatCollider = hull;
        for (int i = 0; i < chairs; i++)
        {
            var chair = Child(go, "Chair" + i).AddComponent<Chair>();
            chair.transform.localPosition = new Vector3(0f, 1f, -chairs + i * 2f + 1f);
            chair.m_attachPoint = Child(chair.gameObject, "AttachPoint").transform;
        }
        Child(go, "Rudder").AddComponent<ShipControlls>().m_ship = ship;
        return go;
    }
}
