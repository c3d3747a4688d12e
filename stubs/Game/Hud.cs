// Stand-in for the game: input buttons, the message HUD, the name prompt, the map's pins, the
// inventory window's widgets and the radial menu, as state without drawing.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

/// <summary>The game's named buttons, bound to keys of the engine's input.</summary>
public sealed class ZInput
{
    public static ZInput instance { get; } = new ZInput();
    /// <summary>
    /// These key bindings are fixed here and cannot be changed, unlike the game, where the controls
    /// can be remapped in its settings; any button name not in this table maps to KeyCode.None.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> Bindings = new Dictionary<string, KeyCode>
    {
        ["Use"] = KeyCode.E, ["Crouch"] = KeyCode.LeftControl, ["AltPlace"] = KeyCode.LeftShift, ["Run"] = KeyCode.LeftShift, ["Jump"] = KeyCode.Space
    };
    private static readonly Dictionary<KeyCode, string> Labels = new Dictionary<KeyCode, string>
    {
        [KeyCode.LeftControl] = "$button_lctrl", [KeyCode.LeftShift] = "$button_lshift", [KeyCode.Space] = "$button_space"
    };
    public static KeyCode GetKey(string name) => Bindings.TryGetValue(name, out KeyCode key) ? key : KeyCode.None;
    public static bool GetButton(string name) => Input.GetKey(GetKey(name));
    public static bool GetButtonDown(string name) => Input.GetKeyDown(GetKey(name));
    public string GetBoundKeyString(string name)
    {
        KeyCode key = GetKey(name);
        return key == KeyCode.None ? "MISSING " + name : Labels.TryGetValue(key, out string label) ? label : key.ToString();
    }
}

public sealed class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; private set; }
    public TMP_Text m_messageText;
    public readonly List<string> m_messages = new List<string>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>A centre message replaces the centre text; others go to the top-left list.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // The amount and icon arguments are ignored here, unlike the game's HUD, which shows them
        // beside top-left messages such as item pickups.
        if (type == MessageType.Center) m_messageText.text = text; else m_messages.Add(text);
    }
}

public sealed class TextInput : MonoBehaviour
{
    public static TextInput instance { get; private set; }
    public TextReceiver m_queuedSign;
    public string m_topic = "";
    public int m_charLimit;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool IsVisible() => m_queuedSign != null;
    public void RequestText(TextReceiver sign, string topic, int charLimit) { m_queuedSign = sign; m_topic = topic; m_charLimit = charLimit; }

    // host's part: the player types text and presses enter.
    public void OnEnter(string text)
    {
        TextReceiver receiver = m_queuedSign; m_queuedSign = null;
        if (text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        receiver?.SetText(text);
    }
}

public sealed class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Death, Bed, Shout, None }
    public sealed class PinData { public string m_name; public PinType m_type; public Vector3 m_pos; public bool m_save, m_checked; public long m_ownerID; }
    public static Minimap instance { get; private set; }
    public readonly List<PinData> m_pins = new List<PinData>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }
    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public sealed class UITooltip : MonoBehaviour
{
    public string m_topic = "", m_text = "";
}

public static class PlayerController
{
    public static float m_takeInputDelay;
    public static void SetTakeInputDelay(float delayInSeconds) => m_takeInputDelay = delayInSeconds;
}

public sealed class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public RadialBase m_radialMenu;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>The inventory window; Awake builds the widgets that its layout holds.</summary>
public sealed class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    public Button m_repairButton, m_takeAllButton;
    public RectTransform m_container;
    public TMP_Text m_containerName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        var repair = new GameObject("RepairButton", typeof(RectTransform), typeof(Image), typeof(Button), typeof(UITooltip));
        repair.transform.SetParent(transform, false);
        ((RectTransform)repair.transform).sizeDelta = new Vector2(40f, 40f);
        var glow = new GameObject("Glow", typeof(RectTransform), typeof(Image));
        glow.transform.SetParent(repair.transform, false);
        var label = new GameObject("Text", typeof(RectTransform), typeof(Text));
        label.transform.SetParent(repair.transform, false);
        m_repairButton = repair.GetComponent<Button>();
        var container = new GameObject("Container", typeof(RectTransform));
        container.transform.SetParent(transform, false);
        m_container = (RectTransform)container.transform;
        new GameObject("Bkg", typeof(RectTransform), typeof(Image)).transform.SetParent(container.transform, false);
        var name = new GameObject("ContainerName", typeof(RectTransform), typeof(TextMeshProUGUI));
        name.transform.SetParent(container.transform, false);
        m_containerName = name.GetComponent<TMP_Text>();
        var takeAll = new GameObject("TakeAll", typeof(RectTransform), typeof(Image), typeof(Button));
        takeAll.transform.SetParent(container.transform, false);
        new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(takeAll.transform, false);
        m_takeAllButton = takeAll.GetComponent<Button>();
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The repair button shows while the player stands at a crafting station.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        m_repairButton.gameObject.SetActive(player && player.GetCurrentCraftingStation());
    }
}

public enum Emotes { wave, sit, challenge, cheer, nonono, thumbsup, point, rest }

namespace Valheim.UI
{
    public interface IRadialConfig
    {
        string LocalizedName { get; }
        Sprite Sprite { get; }
        void InitRadialConfig(RadialBase radial);
    }

    public class RadialMenuElement : ScriptableObject
    {
        public string Name { get; private set; } = "";
        public System.Func<bool> Interact;
        public System.Func<bool> CloseOnInteract;
    }

    public sealed class EmoteMapping { public Emotes Emote; public string Name = ""; }

    public sealed class EmoteMappings : ScriptableObject
    {
        public List<EmoteMapping> m_mappings = new List<EmoteMapping>();
        public EmoteMapping GetMapping(Emotes emote) => m_mappings.FirstOrDefault(m => m.Emote == emote) ?? new EmoteMapping { Emote = emote, Name = emote.ToString() };
    }

    public sealed class EmoteElement : RadialMenuElement
    {
        public Emotes m_emote;
        public void Init(EmoteMapping mapping) => m_emote = mapping.Emote;
    }

    public sealed class RadialDataSO : ScriptableObject
    {
        public IRadialConfig OpenConfig;
        public EmoteElement EmoteElement;
        public EmoteMappings EmoteMappings;
    }

    public static class RadialData
    {
        public static RadialDataSO SO { get; private set; }
        public static void Init(RadialDataSO so) => SO = so;
    }

    /// <summary>The game's emote wheel config, the radial's default.</summary>
    public sealed class EmoteRadialConfig : ScriptableObject, IRadialConfig
    {
        public string LocalizedName => "$radial_emotes";
        public Sprite Sprite => null;
        public void InitRadialConfig(RadialBase radial) =>
            radial.ConstructRadial(new[] { Emotes.wave, Emotes.sit, Emotes.cheer }.Select(e => { var element = Instantiate(RadialData.SO.EmoteElement); element.Init(RadialData.SO.EmoteMappings.GetMapping(e)); return (RadialMenuElement)element; }).ToList());
    }

    public sealed class RadialBase : MonoBehaviour
    {
        public bool CanOpen { get; set; }
        public bool ShouldAnimateIn { get; set; }
        public System.Action<float> OnInteractionDelay { get; set; }
        public bool IsOpen { get; private set; }
        public IRadialConfig CurrentConfig { get; private set; }
        public List<RadialMenuElement> Elements { get; } = new List<RadialMenuElement>();

        public void Open(IRadialConfig config, RadialMenuElement opener = null)
        {
            if (!CanOpen || config == null) return;
            IsOpen = true; CurrentConfig = config;
            config.InitRadialConfig(this);
        }
        public void ConstructRadial(List<RadialMenuElement> elements) { Elements.Clear(); Elements.AddRange(elements); }
        public void Close() { IsOpen = false; Elements.Clear(); }

        // host's part: the player picks an element of the open radial.
        public void Choose(string name)
        {
            RadialMenuElement element = Elements.FirstOrDefault(e => e.Name == name);
            if (!IsOpen || element == null) return;
            element.Interact?.Invoke();
            OnInteractionDelay?.Invoke(0.2f);
            if (element.CloseOnInteract?.Invoke() ?? true) Close();
        }
    }
}
