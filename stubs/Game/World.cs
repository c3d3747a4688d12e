// Stand-in for the game: the flat world (terrain height 0, no lava), ships with chairs and a
// rudder, and the host's start of a single-world session with one local player.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Valheim.UI;

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }
    /// <summary>Characters stand on the ground but are not ground themselves.</summary>
    public const int CharacterLayer = 9;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) => GetSolidHeight(p, out height, out _, out _, heightMargin);
    /// <summary>The top of the highest solid collider under the point, else the terrain at 0.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, out Vector3 normal, out GameObject go, int heightMargin = 1000)
    {
        height = 0f; normal = Vector3.up; go = null;
        if (Physics.Raycast(p + Vector3.up * heightMargin, Vector3.down, out RaycastHit hit, heightMargin * 2f, ~(1 << CharacterLayer), QueryTriggerInteraction.Ignore) && hit.point.y > 0f)
        { height = hit.point.y; normal = hit.normal; go = hit.collider.gameObject; }
        return true;
    }
    public bool IsLava(Vector3 p, bool defaultTrue) => false;
}

public sealed class Ship : MonoBehaviour
{
    public BoxCollider m_floatCollider;
    /// <summary>The ship the local player stands in, if any.</summary>
    public static Ship GetLocalShip() => Player.m_localPlayer ? Object.FindObjectsOfType<Ship>().FirstOrDefault(s => s.IsPlayerInBoat(Player.m_localPlayer)) : null;
    public bool IsPlayerInBoat(Player player)
    {
        Bounds b = m_floatCollider.bounds; Vector3 p = player.transform.position;
        return p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z && p.y >= b.min.y - 1f && p.y <= b.max.y + 3f;
    }
}

public sealed class Chair : MonoBehaviour, Interactable
{
    public Transform m_attachPoint;
    public bool Interact(Humanoid user, bool hold, bool alt) { if (hold || !(user is Player player)) return false; player.AttachStart(m_attachPoint); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public sealed class ShipControlls : MonoBehaviour, Interactable, IDoodadController
{
    public Ship m_ship;
    public bool Interact(Humanoid user, bool hold, bool alt) { if (hold || !(user is Player player)) return false; player.StartDoodadControl(this); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public Component GetControlledComponent() => m_ship;
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) { }
}

/// <summary>The host's start of a world: the game's prefabs, managers, HUD and players.</summary>
public static class GameHost
{
    private static readonly Dictionary<long, Dictionary<string, string>> SavedData = new Dictionary<long, Dictionary<string, string>>();
    private static long nextSession = 1000;

    // host's part: start a world with the given id; any previous world is stopped.
    public static void StartWorld(long worldUid, string worldName = "World")
    {
        StopWorld();
        new ZDOMan(++nextSession);
        new ZRoutedRpc();
        var net = new GameObject("_ZNet").AddComponent<ZNet>();
        net.m_world = new World { m_uid = worldUid, m_name = worldName };
        GamePrefabs.Build(out List<GameObject> prefabs, out List<GameObject> items);
        var scene = new GameObject("_NetScene"); scene.SetActive(false);
        scene.AddComponent<ZNetScene>().m_prefabs = prefabs;
        scene.SetActive(true);
        var db = new GameObject("_ObjectDB"); db.SetActive(false);
        db.AddComponent<ObjectDB>().m_items = items;
        db.SetActive(true);
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        var hud = new GameObject("_Hud", typeof(Canvas));
        hud.AddComponent<MessageHud>().m_messageText = new GameObject("Message", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        hud.AddComponent<TextInput>();
        hud.AddComponent<Minimap>();
        hud.AddComponent<Hud>().m_radialMenu = new GameObject("Radial", typeof(RadialBase)).GetComponent<RadialBase>();
        var inventory = new GameObject("Inventory", typeof(RectTransform));
        inventory.transform.SetParent(hud.transform, false);
        inventory.AddComponent<InventoryGui>();
        if (Resources.FindObjectsOfTypeAll<RadialDataSO>().Length == 0)
        {
            var radial = ScriptableObject.CreateInstance<RadialDataSO>();
            radial.OpenConfig = ScriptableObject.CreateInstance<EmoteRadialConfig>();
            radial.EmoteElement = ScriptableObject.CreateInstance<EmoteElement>();
            radial.EmoteMappings = ScriptableObject.CreateInstance<EmoteMappings>();
        }
    }

    // host's part: unload the world's objects and end the session.
    public static void StopWorld()
    {
        SceneManager.LoadScene("start");
        ZDOMan.instance?.ShutDown();
        ZRoutedRpc.instance?.ShutDown();
    }

    // host's part: the local player of a character; its saved data is kept across player objects.
    public static Player SpawnPlayer(long playerID, string name, Vector3 position)
    {
        Player player = Spawn("Player", position).GetComponent<Player>();
        if (!SavedData.TryGetValue(playerID, out Dictionary<string, string> data)) SavedData[playerID] = data = new Dictionary<string, string>();
        player.SetPlayerID(playerID, name, data);
        Player.m_localPlayer = player;
        return player;
    }

    // host's part: a networked object of the named prefab.
    public static GameObject Spawn(string prefab, Vector3 position) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);

    // host's part: a piece built by the given player.
    public static GameObject Build(string prefab, Vector3 position, long creator)
    {
        GameObject piece = Spawn(prefab, position);
        piece.GetComponent<Piece>().SetCreator(creator);
        return piece;
    }
}
