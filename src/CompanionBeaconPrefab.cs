/*
 * Builds a personal companion beacon piece by cloning the guard stone prefab under an inactive
 * holder object, removing its area-protection components, tinting its materials grey and adding a
 * CompanionBeacon component. The piece is then added to ZNetScene's prefab list and placed after
 * the guard stone in the hammer's build table. Harmony postfixes on both ZNetScene.Awake and
 * ObjectDB.Awake call AddToHammer, which does nothing until both the prefab and ObjectDB exist and
 * skips any piece already inserted. CompanionBeaconUI keeps at most one window open, built from
 * cloned inventory widgets, with one button per species that has a backup. Each button recalls
 * through a callback supplied by the beacon or crafting-station entry point. A crafting-station
 * interaction postfix records the station and can open that same window.
 */
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace AllaRio.CompanionTraining
{
    internal static class CompanionBeaconPrefab
    {
        /// <summary>
        /// Prefab name used both to find the clone source and to choose where the new piece goes in
        /// the hammer table.
        /// </summary>
        private const string SourceName = "guard_stone";
        /// <summary>
        /// The holder is set inactive before the clone is parented to it, so the clone's components
        /// do not start running as a live piece in the world.
        /// </summary>
        private static GameObject root;
        /// <summary>
        /// Cached clone; once it is set, later calls only re-add it to a new scene's list.
        /// </summary>
        private static GameObject prefab;

        internal static void Register(ZNetScene scene)
        {
            if (!scene) return;
            // On a repeated ZNetScene.Awake the cached clone is reused, and the Contains check
            // keeps it from being listed twice.
            if (prefab)
            {
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                return;
            }

            var source = scene.m_prefabs.FirstOrDefault(go => go && go.name == SourceName);
            if (!source)
            {
                CompanionTrainingPlugin.Log.LogError("[BEACON] Vanilla guardstone prefab not found.");
                return;
            }

            root = new GameObject("CompanionBeacon_PrefabRoot");
            Object.DontDestroyOnLoad(root);
            root.SetActive(false);
            prefab = Object.Instantiate(source, root.transform, false);
            prefab.name = CompanionBeacon.PrefabName;

            // Inactive children are included. Each area's effects are turned off before the
            // component is removed, so the clone keeps the guard stone's look without its
            // protection behaviour. DestroyImmediate takes effect before CompanionBeacon is added.
            foreach (var area in prefab.GetComponentsInChildren<PrivateArea>(true))
            {
                if (area.m_enabledEffect) area.m_enabledEffect.SetActive(false);
                if (area.m_areaMarker) area.m_areaMarker.gameObject.SetActive(false);
                if (area.m_connectEffect) area.m_connectEffect.SetActive(false);
                if (area.m_inRangeEffect) area.m_inRangeEffect.SetActive(false);
                Object.DestroyImmediate(area);
            }

            // Without a Piece the clone cannot be built, so it is discarded and prefab is reset to
            // null, letting a later Register start over.
            var piece = prefab.GetComponent<Piece>();
            if (!piece)
            {
                Object.Destroy(prefab);
                prefab = null;
                return;
            }
            piece.m_name = "Balise de Compagnon";
            piece.m_description = "Rappelle uniquement vos compagnons personnels.";
            prefab.AddComponent<CompanionBeacon>();

            // A Lerp factor of 0.68 moves each channel 68% of the way toward the stone grey. For
            // example, a red channel of 1.0 becomes 1.0 + (0.38 − 1.0) × 0.68 = 0.5784.
            var stone = new Color(0.38f, 0.43f, 0.42f, 1f);
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Reading materials gives this renderer its own material instances, so the tint
                // leaves the guard stone's shared materials alone. The edited array is assigned
                // back afterwards.
                var materials = renderer.materials;
                foreach (var material in materials)
                    if (material && material.HasProperty("_Color"))
                        material.color = Color.Lerp(material.color, stone, 0.68f);
                renderer.materials = materials;
            }

            // The prefab is listed only after every edit has succeeded.
            scene.m_prefabs.Add(prefab);
            CompanionTrainingPlugin.Log.LogInfo("[BEACON] Personal Companion beacon registered from Vanilla guardstone.");
        }

        internal static void AddToHammer()
        {
            if (!prefab || !ObjectDB.instance) return;
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>();
            var table = hammer ? hammer.m_itemData.m_shared.m_buildPieces : null;
            // The Contains check keeps the repeated calls from both Awake postfixes from inserting
            // the piece twice.
            if (!table || table.m_pieces.Contains(prefab)) return;

            // If the guard stone is at index 10, the beacon goes to index 11. If the guard stone
            // is absent, the beacon is appended at the end.
            var index = table.m_pieces.FindIndex(go => go && go.name == SourceName);
            if (index < 0) table.m_pieces.Add(prefab);
            else table.m_pieces.Insert(index + 1, prefab);
            CompanionTrainingPlugin.Log.LogInfo("[BEACON] Added beside the Vanilla guardstone in the hammer table.");
        }
    }

    /// <summary>
    /// Registration runs in the prefix, before ZNetScene's own Awake body; the hammer insertion
    /// runs after it.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class CompanionBeaconScenePatch
    {
        [HarmonyPrefix]
        private static void Prefix(ZNetScene __instance)
        {
            CompanionBeaconPrefab.Register(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            CompanionBeaconPrefab.AddToHammer();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class CompanionBeaconObjectDbPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            CompanionBeaconPrefab.AddToHammer();
        }
    }

    internal sealed class CompanionBeaconUI : MonoBehaviour
    {
        /// <summary>
        /// The one open window; OpenWindow replaces it and CloseCurrent clears it.
        /// </summary>
        private static CompanionBeaconUI current;
        /// <summary>
        /// The beacon or station the window belongs to; Update closes the window when it is gone or
        /// too far away.
        /// </summary>
        private Component anchor;
        private Image vanillaBackground;
        private Image windowBackground;

        /// <summary>
        /// The two entry points differ only in which recall method the species buttons call.
        /// </summary>
        internal static void Open(CompanionBeacon source)
        {
            OpenWindow(source, species => CompanionRecovery.RecallFromBeacon(species, source));
        }

        internal static void OpenStation(CraftingStation source)
        {
            OpenWindow(source, species => CompanionRecovery.RecallFromStation(species, source));
        }

        private static void OpenWindow(Component source, System.Action<CompanionTrainingPlugin.Species> recall)
        {
            CloseCurrent();
            var inventory = InventoryGui.instance;
            // Every widget of the window is cloned from these inventory parts, so the window is
            // not built if any of them is missing.
            if (!inventory || !inventory.m_container || !inventory.m_takeAllButton) return;
            var canvas = inventory.GetComponentInParent<Canvas>(true);
            var parent = canvas ? canvas.transform : inventory.transform;
            var vanillaBackground = inventory.m_container.Find("Bkg") as RectTransform;
            if (!vanillaBackground || !vanillaBackground.GetComponent<Image>()) return;

            var window = Object.Instantiate(vanillaBackground.gameObject, parent, false);
            window.name = "CompanionBeaconWindow";
            var instance = window.AddComponent<CompanionBeaconUI>();
            instance.anchor = source;
            current = instance;
            var rt = (RectTransform)window.transform;
            // Centred anchors and pivot make sizeDelta the panel's full size around the middle of
            // the parent.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            // Species appear in enum order, skipping None and any species without a stored backup.
            var backups = System.Enum.GetValues(typeof(CompanionTrainingPlugin.Species)).Cast<CompanionTrainingPlugin.Species>()
                .Where(s => s != CompanionTrainingPlugin.Species.None && CompanionRecovery.HasBackup(s)).ToList();
            // Up to five buttons per row. With 7 backups: columns 5, rows ceil(7/5) = 2, width
            // max(290, 470) = 470 and height 105 + 200 = 305. With none: width 290 and height 205.
            var columns = Mathf.Clamp(backups.Count, 1, 5);
            var rows = Mathf.Max(1, Mathf.CeilToInt(backups.Count / 5f));
            rt.sizeDelta = new Vector2(Mathf.Max(290, columns * 88 + 30), 105 + rows * 100);
            var sourceBackground = vanillaBackground.GetComponent<Image>();
            var panelBackground = window.GetComponent<Image>();
            instance.vanillaBackground = sourceBackground;
            instance.windowBackground = panelBackground;
            instance.SyncBackground();

            var title = Object.Instantiate(inventory.m_containerName, rt);
            title.text = "BALISE DE COMPAGNON";
            var titleRect = title.rectTransform;
            titleRect.anchorMin = titleRect.anchorMax = new Vector2(0.5f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.anchoredPosition = new Vector2(0, -12);
            titleRect.sizeDelta = new Vector2(rt.sizeDelta.x - 70, 28);

            var close = Object.Instantiate(inventory.m_takeAllButton, rt);
            close.onClick.RemoveAllListeners();
            close.onClick.AddListener(CloseCurrent);
            close.GetComponentInChildren<TMPro.TMP_Text>(true).text = "×";
            var closeRect = close.GetComponent<RectTransform>();
            closeRect.anchorMin = closeRect.anchorMax = closeRect.pivot = new Vector2(1f, 1f);
            closeRect.anchoredPosition = new Vector2(-8, -8);
            closeRect.sizeDelta = new Vector2(34, 30);

            for (var i = 0; i < backups.Count; i++)
            {
                // Copying into a local declared inside the loop gives each click closure its own
                // species rather than the shared index.
                var species = backups[i];
                var button = Object.Instantiate(inventory.m_takeAllButton, rt);
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() =>
                {
                    recall(species);
                    CloseCurrent();
                });
                var buttonRect = button.GetComponent<RectTransform>();
                buttonRect.anchorMin = buttonRect.anchorMax = new Vector2(0.5f, 1f);
                buttonRect.pivot = new Vector2(0.5f, 1f);
                buttonRect.sizeDelta = new Vector2(80, 92);
                // Buttons are spaced 88 apart and centred on the column count. With 5 columns, i =
                // 0 sits at x = −176 and i = 4 at 176. Index 5 wraps to x = −176 and y = −52 − 100
                // = −152.
                buttonRect.anchoredPosition = new Vector2((i % 5 - (columns - 1) * 0.5f) * 88f, -52 - (i / 5) * 100);
                var text = button.GetComponentInChildren<TMPro.TMP_Text>(true);
                if (text)
                {
                    text.text = CompanionRecovery.GetBackupName(species);
                    var textRect = text.rectTransform;
                    textRect.anchorMin = new Vector2(0f, 0f);
                    textRect.anchorMax = new Vector2(1f, 0f);
                    textRect.pivot = new Vector2(0.5f, 0f);
                    textRect.anchoredPosition = new Vector2(0f, 3f);
                    // Stretched across the bottom, a width delta of −6 leaves 3 units of margin on
                    // each side of a 19-high name strip.
                    textRect.sizeDelta = new Vector2(-6f, 19f);
                }
                var sprite = CharmRegistry.GetTrophyIcon(species);
                if (sprite)
                {
                    // The portrait fills the button except for a 25-unit band at the bottom left
                    // for the name. raycastTarget is off so clicks pass through to the button.
                    var icon = new GameObject("Portrait", typeof(RectTransform), typeof(Image));
                    icon.transform.SetParent(button.transform, false);
                    var image = icon.GetComponent<Image>();
                    image.sprite = sprite;
                    image.preserveAspect = true;
                    image.raycastTarget = false;
                    var iconRect = (RectTransform)icon.transform;
                    iconRect.anchorMin = Vector2.zero; iconRect.anchorMax = Vector2.one;
                    iconRect.offsetMin = new Vector2(8, 25);
                    iconRect.offsetMax = new Vector2(-8, -5);
                }
            }

            AllaRio.ValheimCore.CoreUiWindows.Open(instance, CloseCurrent);
        }

        /// <summary>
        /// Every frame the background is re-synced, and the window closes when the anchor is
        /// destroyed, there is no local player, or the player is more than 6 units away.
        /// </summary>
        private void Update()
        {
            SyncBackground();
            if (!anchor || !Player.m_localPlayer || Vector3.Distance(anchor.transform.position, Player.m_localPlayer.transform.position) > 6f)
                CloseCurrent();
        }

        private void SyncBackground()
        {
            if (!vanillaBackground || !windowBackground) return;

            // Reprend la même image et les mêmes réglages d’affichage que la fenêtre d’inventaire.
            windowBackground.sprite = vanillaBackground.sprite;
            windowBackground.overrideSprite = vanillaBackground.overrideSprite;
            windowBackground.color = vanillaBackground.color;
            windowBackground.material = vanillaBackground.material;
            windowBackground.type = vanillaBackground.type;
            windowBackground.preserveAspect = vanillaBackground.preserveAspect;
            windowBackground.fillCenter = vanillaBackground.fillCenter;
            windowBackground.pixelsPerUnitMultiplier = vanillaBackground.pixelsPerUnitMultiplier;
        }

        /// <summary>
        /// current is cleared before unregistering and destroying, so a nested call to CloseCurrent
        /// during those steps finds nothing to close.
        /// </summary>
        internal static void CloseCurrent()
        {
            if (!current) return;
            var instance = current;
            current = null;
            AllaRio.ValheimCore.CoreUiWindows.CloseRegistration(instance);
            Destroy(instance.gameObject);
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "Interact")]
    internal static class CompanionWorkshopRecallPatch
    {
        [HarmonyPostfix]
        private static void Postfix(CraftingStation __instance, Humanoid user, bool repeat, bool __result)
        {
            // The postfix ignores repeated interactions, users other than the local player, and
            // stations out of use range. It does not check the interaction's result.
            if (repeat || user != Player.m_localPlayer || !__instance.InUseDistance(user)) return;
            CompanionRecovery.RememberStation(__instance);

            // After the stock interaction, the recall window opens only when this station did not
            // become the player's current crafting station.
            if (Player.m_localPlayer.GetCurrentCraftingStation() != __instance)
                CompanionBeaconUI.OpenStation(__instance);
        }
    }
}
