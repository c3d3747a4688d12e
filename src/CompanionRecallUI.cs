/*
 * Adds one recall button per companion species to the inventory screen, cloned from the repair
 * button and stacked below it. The buttons show only while the player is at a crafting station and
 * a backup exists for that species. Create builds the buttons once per InventoryGui and stores
 * them in Entries, and Refresh reads that list to toggle them, so Create has to run first.
 * Clicking a button calls CompanionRecovery.Recall for its species.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AllaRio.CompanionTraining;

internal static class CompanionRecallUI
{
    internal static void Create(InventoryGui gui)
    {
        // A gui that already has buttons returns early, so repeated calls do not stack duplicates.
        if (gui == null || gui.m_repairButton == null || Entries.ContainsKey(gui)) return;
        var created = new List<Entry>();
        // names and species are parallel arrays: each index in one matches the same index in the
        // other.
        string[] names = { "Sanglier", "Loup", "Lox", "Asksvin", "Élan", "Ours d’Odin" };
        CompanionTrainingPlugin.Species[] species = { CompanionTrainingPlugin.Species.Boar, CompanionTrainingPlugin.Species.Wolf, CompanionTrainingPlugin.Species.Lox, CompanionTrainingPlugin.Species.Asksvin, CompanionTrainingPlugin.Species.Moose, CompanionTrainingPlugin.Species.OdinBear };
        var baseButton = gui.m_repairButton.GetComponent<RectTransform>();
        for (var index = 0; index < names.Length; ++index)
        {
            var button = UnityEngine.Object.Instantiate(gui.m_repairButton.gameObject, gui.m_repairButton.transform.parent);
            button.name = "CompanionRecall_" + names[index];
            var typed = button.GetComponent<Button>();
            // The clone carries the repair button's listeners, which are removed before the recall
            // listener is added.
            typed.onClick.RemoveAllListeners();
            // The species is copied to a per-iteration local so each lambda captures its own
            // value.
            var captured = species[index];
            typed.onClick.AddListener(() => CompanionRecovery.Recall(captured));

            // Pure size-preserving layout: the HUD button keeps its own local scale.
            var rect = button.GetComponent<RectTransform>();
            // Each button sits one row lower; with a 40-unit-high repair button, index 0 lands 48
            // below it and index 1 lands 96 below it.
            rect.anchoredPosition = baseButton.anchoredPosition + Vector2.down * ((baseButton.rect.height + 8f) * (index + 1));

            var image = button.GetComponent<Image>();
            var icon = CharmRegistry.GetIcon(captured);
            if (image != null && icon != null)
            {
                image.sprite = icon;
            }
            // All other child images are disabled so only the species icon shows.
            foreach (var other in button.GetComponentsInChildren<Image>(true)) if (other != image) other.enabled = false;

            var label = button.GetComponentInChildren<Text>(true);
            if (label != null) label.text = names[index];
            foreach (var hover in button.GetComponentsInChildren<UITooltip>(true)) hover.m_topic = "Appel du compagnon";
            created.Add(new Entry { Button = typed, Species = captured });
        }
        Entries[gui] = created;
    }

    internal static void Refresh(InventoryGui gui)
    {
        if (gui == null || !Entries.TryGetValue(gui, out var created)) return;
        // Buttons show only at a crafting station while the repair button itself is active.
        var visible = Player.m_localPlayer != null && Player.m_localPlayer.GetCurrentCraftingStation() != null && gui.m_repairButton.gameObject.activeInHierarchy;
        foreach (var entry in created)
        {
            var available = entry.Species != CompanionTrainingPlugin.Species.None && CompanionRecovery.HasBackup(entry.Species);
            entry.Button.gameObject.SetActive(visible && available);
            // Hidden buttons are also made non-interactable, so each button is either shown and
            // usable or hidden and disabled.
            entry.Button.interactable = visible && available;
        }
    }

    private sealed class Entry { internal Button Button; internal CompanionTrainingPlugin.Species Species; }
    /// <summary>
    /// The key is the InventoryGui instance, so each gui keeps its own buttons.
    /// </summary>
    private static readonly Dictionary<InventoryGui, List<Entry>> Entries = new();
}
