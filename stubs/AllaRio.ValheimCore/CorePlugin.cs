// Replacement of the maker's core plug-in, written from its callers: the shared settings that the
// companion plug-in reads, one open core window at a time, and crafting from nearby containers.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AllaRio.ValheimCore
{
    [BepInPlugin("allario.valheimcore", "Valheim Core", "1.0.8")]
    public sealed class CorePlugin : BaseUnityPlugin
    {
        public static ConfigEntry<KeyboardShortcut> CompanionWheelKey;
        public static ConfigEntry<float> CompanionFollowRange, CompanionStayRange, CompanionBeaconRange;
        public static ConfigEntry<bool> CraftFromContainers, BuildFromContainers;
        public static ConfigEntry<float> CraftRange, BuildRange;

        private void Awake()
        {
            CompanionWheelKey = Config.Bind("Companion", "Command wheel key", new KeyboardShortcut(KeyCode.G), "Opens the companion command wheel.");
            CompanionFollowRange = Config.Bind("Companion", "Follow detection range", 30f, new ConfigDescription("Detection range of a following companion.", new AcceptableValueRange<float>(5f, 100f)));
            CompanionStayRange = Config.Bind("Companion", "Stay defence range", 30f, new ConfigDescription("Range a staying companion guards.", new AcceptableValueRange<float>(5f, 100f)));
            CompanionBeaconRange = Config.Bind("Companion", "Beacon range", 30f, new ConfigDescription("Range of a companion beacon.", new AcceptableValueRange<float>(5f, 100f)));
            CraftFromContainers = Config.Bind("Storage", "Craft from containers", true, "Crafting takes resources from nearby containers.");
            CraftRange = Config.Bind("Storage", "Craft range", 20f, new ConfigDescription("Container range for crafting.", new AcceptableValueRange<float>(1f, 100f)));
            BuildFromContainers = Config.Bind("Storage", "Build from containers", false, "Building takes resources from nearby containers.");
            BuildRange = Config.Bind("Storage", "Build range", 20f, new ConfigDescription("Container range for building.", new AcceptableValueRange<float>(1f, 100f)));
            Logger.LogInfo("Valheim Core 1.0.8 loaded.");
        }
    }

    /// <summary>At most one core window is open; opening one closes the previous.</summary>
    public static class CoreUiWindows
    {
        private static Component current;
        private static Action closeCurrent;
        public static bool Active => current;

        public static void Open(Component window, Action close)
        {
            if (current && current != window) { Action previous = closeCurrent; current = null; closeCurrent = null; previous?.Invoke(); }
            current = window; closeCurrent = close;
        }

        public static void CloseRegistration(Component window)
        {
            if (current != window) return;
            current = null; closeCurrent = null;
        }
    }
}

namespace AllaRio.CoreStorage
{
    public static class StoragePolicy
    {
        public static bool CraftFromContainers => ValheimCore.CorePlugin.CraftFromContainers?.Value ?? false;
        public static bool BuildFromContainers => ValheimCore.CorePlugin.BuildFromContainers?.Value ?? false;
        public static float CraftRange => ValheimCore.CorePlugin.CraftRange?.Value ?? 0f;
        public static float BuildRange => ValheimCore.CorePlugin.BuildRange?.Value ?? 0f;
    }

    public sealed class ResourceCost
    {
        public string Name;
        public int Amount;
    }

    public static class ResourceLedger
    {
        /// <summary>True when the player's inventory and the containers within range hold every cost;
        /// then, when asked, the missing amounts are moved from those containers into the inventory.</summary>
        public static bool Prepare(Player player, List<ResourceCost> costs, float range, bool moveToInventory)
        {
            if (player == null || costs == null) return false;
            Inventory inventory = player.GetInventory();
            List<Inventory> containers = UnityEngine.Object.FindObjectsOfType<Container>()
                .Where(c => Vector3.Distance(c.transform.position, player.transform.position) <= range)
                .Select(c => c.GetInventory()).ToList();
            foreach (ResourceCost cost in costs)
                if (inventory.CountItems(cost.Name) + containers.Sum(c => c.CountItems(cost.Name)) < cost.Amount) return false;
            if (!moveToInventory) return true;
            foreach (ResourceCost cost in costs)
            {
                int missing = cost.Amount - inventory.CountItems(cost.Name);
                foreach (Inventory container in containers)
                    foreach (ItemDrop.ItemData item in container.GetAllItems().Where(i => i.m_shared.m_name == cost.Name).ToList())
                        for (; missing > 0 && item.m_stack > 0; missing--) { container.RemoveOneItem(item); inventory.AddItem(item.m_dropPrefab, 1); }
            }
            return true;
        }
    }
}
