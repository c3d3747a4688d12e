/*
 * Adds three craftable charm items, one per companion species, to the game's item database and
 * network prefab tables, and builds their crafting recipes. TryRegisterContent is the entry point
 * and can be called repeatedly. It adds items as soon as ObjectDB exists, but adds network prefabs
 * and recipes only once ZNetScene exists, so early calls do partial work and later calls finish
 * it. Create builds each charm by cloning a vanilla item and caches the clone, so the items,
 * network tables and recipes share one prefab per charm. The icon helpers resolve UI sprites,
 * falling back from a charm's own icon to vanilla trophy icons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Reflection;
using TMPro;

namespace AllaRio.CompanionTraining;

internal static class CharmRegistry
{
    /// <summary>
    /// Static description of one charm. Trophy, Hide, Metal and Mead are vanilla item prefab names
    /// used as recipe ingredients, and Name becomes the in-game display name, which IsCharm also
    /// matches on.
    /// </summary>
    internal sealed class Def
    {
        internal string Prefab;
        internal string Name;
        internal string Icon;
        internal string Trophy;
        internal string Hide;
        internal string Metal;
        internal string Mead;
        internal string RecipeLabel;
        internal CompanionTrainingPlugin.Species Species;
        /// <summary>
        /// Minimum workbench level copied into the charm's recipe.
        /// </summary>
        internal int StationLevel;
    }

    /// <summary>
    /// Prefab must stay unique across entries because it keys the prefab cache, the duplicate
    /// checks, the recipe name and the network hash; Icon names an embedded PNG resource.
    /// </summary>
    internal static readonly Def[] Defs =
    {
        new()
        {
            Prefab = "AllaRio_BoarCharm",
            Name = "Charme du Sanglier",
            RecipeLabel = "Boar",
            Icon = "BoarCharm.png",
            Trophy = "TrophyBoar",
            Hide = "LeatherScraps",
            Metal = "Bronze",
            Mead = "MeadHealthMinor",
            Species = CompanionTrainingPlugin.Species.Boar,
            StationLevel = 1
        },
        new()
        {
            Prefab = "AllaRio_WolfCharm",
            Name = "Charme du Loup",
            RecipeLabel = "Wolf",
            Icon = "WolfCharm.png",
            Trophy = "TrophyWolf",
            Hide = "WolfPelt",
            Metal = "Silver",
            Mead = "MeadBzerker",
            Species = CompanionTrainingPlugin.Species.Wolf,
            StationLevel = 3
        },
        new()
        {
            Prefab = "AllaRio_LoxCharm",
            Name = "Charme du Lox",
            RecipeLabel = "Lox",
            Icon = "LoxCharm.png",
            Trophy = "TrophyLox",
            Hide = "LoxPelt",
            Metal = "BlackMetal",
            Mead = "MeadStrength",
            Species = CompanionTrainingPlugin.Species.Lox,
            StationLevel = 4
        }
    };

    /// <summary>
    /// Cache of built charm prefabs keyed by Def.Prefab, so repeated registration passes reuse the
    /// same GameObject instead of cloning again.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Prefabs = new();
    /// <summary>
    /// Sprites per species filled by GetIcon; only non-null results are stored, so a failed lookup
    /// is tried again on the next call.
    /// </summary>
    private static readonly Dictionary<CompanionTrainingPlugin.Species, Sprite> UiIcons = new();
    private static bool _itemsRegistered;
    private static bool _recipesRegistered;
    /// <summary>
    /// Set for the duration of a pass so a call arriving while registration is running returns at
    /// once instead of nesting.
    /// </summary>
    private static bool _registrationInProgress;
    /// <summary>
    /// Keeps the completion messages to a single appearance even though passes keep running.
    /// </summary>
    private static bool _completeLogged;

    internal static void TryRegisterContent(string trigger)
    {
        if (_registrationInProgress) return;
        var db = ObjectDB.instance;
        // Nothing can be registered before ObjectDB has its item list; the call just returns and
        // relies on a later trigger.
        if (db == null || db.m_items == null)
        {
            CompanionTrainingPlugin.Log.LogDebug($"[CHARM] waiting ({trigger}): ObjectDB unavailable");
            return;
        }

        _registrationInProgress = true;
        try
        {
            EnsureItems(db);
            // Recipes need the workbench prefab and network registration needs the scene, so
            // without ZNetScene only the items are added this pass.
            if (ZNetScene.instance != null)
            {
                EnsureNetworkPrefabs(ZNetScene.instance, db);
                EnsureRecipes(db, ZNetScene.instance);
            }
            else CompanionTrainingPlugin.Log.LogDebug($"[CHARM] items ready ({trigger}); recipes waiting for ZNetScene");

            // Both flags are recomputed by name from the live lists on every pass, so they reflect
            // what the databases contain right now.
            _itemsRegistered = Defs.All(d => db.m_items.Any(x => x != null && x.name == d.Prefab));
            _recipesRegistered = db.m_recipes != null && Defs.All(d => db.m_recipes.Any(r => r != null && r.name == "Recipe_" + d.Prefab));
            if (_itemsRegistered && _recipesRegistered && !_completeLogged)
            {
                _completeLogged = true;
                CompanionTrainingPlugin.Log.LogInfo("Vanilla dependencies ready.");
                CompanionTrainingPlugin.Log.LogInfo($"[CHARM] Charms registered: {Defs.Length}.");
                CompanionTrainingPlugin.Log.LogInfo($"[CHARM] registration complete: items={Defs.Length} recipes={Defs.Length}");
                CompanionTrainingPlugin.Log.LogInfo("Companion systems ready.");
            }
        }
        catch (Exception ex)
        {
            // Failures, including the missing-prefab check in EnsureItems, are logged and
            // swallowed; the finally block clears the guard so the next trigger can retry.
            CompanionTrainingPlugin.Log.LogError($"[CHARM] content registration error: {ex}");
        }
        finally { _registrationInProgress = false; }
    }

    /// <summary>
    /// Adds each charm not already present by name, then rebuilds ObjectDB's lookup tables by
    /// calling UpdateRegisters through reflection, so GetItemPrefab can resolve the new names.
    /// </summary>
    private static void EnsureItems(ObjectDB db)
    {
        var added = false;
        foreach (var def in Defs)
        {
            var prefab = Create(def, db);
            if (prefab == null || db.m_items.Any(x => x != null && x.name == def.Prefab)) continue;
            db.m_items.Add(prefab);
            added = true;
            CompanionTrainingPlugin.Log.LogInfo($"[CHARM] {def.Prefab} registered");
        }

        // The rebuild runs only when something was added, but the check below runs every time and
        // throws if any charm still cannot be found by name.
        if (added)
        {
            var update = AccessTools.Method(db.GetType(), "UpdateRegisters");
            if (update == null) throw new MissingMethodException(db.GetType().FullName, "UpdateRegisters");
            update.Invoke(db, null);
        }
        foreach (var def in Defs)
            if (db.GetItemPrefab(def.Prefab) == null)
                throw new InvalidOperationException($"ObjectDB hash register missing {def.Prefab}");
    }

    /// <summary>
    /// Returns the cached charm, or clones a template item: Amber first, then AmberPearl, Coins and
    /// CryptKey, and finally any item with an ItemDrop. Returns null when no template exists or the
    /// clone lacks an ItemDrop, and callers then skip that charm.
    /// </summary>
    private static GameObject Create(Def def, ObjectDB db)
    {
        if (Prefabs.TryGetValue(def.Prefab, out var cached) && cached != null) return cached;
        var template = FindItemPrefab(db, "Amber") ?? FindItemPrefab(db, "AmberPearl") ??
                       FindItemPrefab(db, "Coins") ?? FindItemPrefab(db, "CryptKey") ??
                       db.m_items.FirstOrDefault(x => x != null && x.GetComponent<ItemDrop>() != null);
        if (template == null) return null;
        // The clone hangs under an inactive root, so it stays an inert prefab rather than a live
        // world object while keeping the network components that spawned charms need; the root
        // must survive scene changes because ObjectDB and ZNetScene keep referencing the clone.
        var root = new GameObject(def.Prefab + "_PrefabRoot");
        UnityEngine.Object.DontDestroyOnLoad(root);
        root.SetActive(false);
        // Instantiating under the inactive root keeps the clone inactive too, because Unity treats
        // the children of an inactive object as inactive.
        var prefab = UnityEngine.Object.Instantiate(template, root.transform, false);
        prefab.name = def.Prefab;
        // Building components are stripped.
        foreach (var wear in prefab.GetComponentsInChildren<WearNTear>(true))
            UnityEngine.Object.DestroyImmediate(wear);
        var drop = prefab.GetComponent<ItemDrop>();
        // Destroying the root also removes the clone, and nothing is cached, so a later call tries
        // again.
        if (drop == null) { UnityEngine.Object.Destroy(root); return null; }

        // Replaces SharedData with a shallow copy so the charm's name, type, stack size and icon
        // are written to its own instance rather than to an object the template item may also
        // refer to.
        var memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)memberwiseClone.Invoke(drop.m_itemData.m_shared, null);
        drop.m_itemData.m_shared.m_name = def.Name;
        drop.m_itemData.m_shared.m_description = "Lie votre âme à celle de votre companion.";
        drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        drop.m_itemData.m_shared.m_maxStackSize = 20;
        drop.m_itemData.m_shared.m_weight = 0.1f;
        // Clearing the consume effect means using the charm applies no status effect inherited
        // from the template; the field is looked up by name and skipped if absent.
        AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_consumeStatusEffect")?.SetValue(drop.m_itemData.m_shared, null);
        var icon = LoadEmbeddedIcon(def.Icon);
        // Without the embedded PNG the clone keeps the template's icons.
        if (icon != null) drop.m_itemData.m_shared.m_icons = new[] { icon };
        // Points the drop prefab at the clone itself, so dropped or spawned charms recreate this
        // object rather than the template.
        drop.m_itemData.m_dropPrefab = prefab;
        Prefabs[def.Prefab] = prefab; return prefab;
    }
    /// <summary>
    /// Searches ObjectDB's item list first, then ZNetScene by name; returns null when neither has
    /// the item or ZNetScene is absent.
    /// </summary>
    private static GameObject FindItemPrefab(ObjectDB db, string name) =>
        db.m_items?.FirstOrDefault(x => x != null && x.name == name) ?? ZNetScene.instance?.GetPrefab(name);

    /// <summary>
    /// Registers each charm in ZNetScene's prefab list and in its hash map, both reached by
    /// reflection, so charms can be instantiated by name or by hash. Each table is touched only if
    /// the field exists with the expected collection type, and entries already present are left
    /// alone.
    /// </summary>
    private static void EnsureNetworkPrefabs(ZNetScene scene, ObjectDB db)
    {
        foreach (var def in Defs)
        {
            var prefab = Create(def, db);
            if (prefab == null) continue;
            if (AccessTools.Field(scene.GetType(), "m_prefabs")?.GetValue(scene) is IList list)
            {
                var present = false;
                foreach (var item in list) if (item is GameObject g && g.name == def.Prefab) { present = true; break; }
                if (present == false) list.Add(prefab);
            }
            if (AccessTools.Field(scene.GetType(), "m_namedPrefabs")?.GetValue(scene) is IDictionary map)
            {
                // The map is keyed by the stable string hash of the prefab name, not by the name
                // itself.
                var hash = def.Prefab.GetStableHashCode();
                if (map.Contains(hash) == false) map.Add(hash, prefab);
            }
        }
    }

    /// <summary>
    /// Creates one workbench recipe, named "Recipe_" plus the prefab name, for each charm that
    /// lacks one. For example, the wolf charm costs 1 TrophyWolf, 4 Silver, 4 WolfPelt and 1
    /// MeadBzerker at workbench level 3 and yields one charm. If the charm or any ingredient cannot
    /// be found, that recipe is skipped and attempted again on a later pass.
    /// </summary>
    private static void EnsureRecipes(ObjectDB db, ZNetScene scene)
    {
        if (db.m_recipes == null) return;
        var table = scene.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
        if (table == null) { CompanionTrainingPlugin.Log.LogDebug("[CHARM] recipes waiting for piece_workbench"); return; }
        foreach (var def in Defs)
        {
            var recipeName = "Recipe_" + def.Prefab;
            if (db.m_recipes.Any(r => r != null && r.name == recipeName)) continue;
            var prefab = Create(def, db);
            var parts = new[]
            {
                (def.Trophy, 1), (def.Metal, 4), (def.Hide, 4), (def.Mead, 1)
            };
            var reqs = new List<Piece.Requirement>();
            var ready = prefab != null;
            foreach (var part in parts)
            {
                var item = FindItemPrefab(db, part.Item1)?.GetComponent<ItemDrop>();
                if (item == null) { ready = false; break; }
                reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = part.Item2, m_amountPerLevel = 0, m_recover = true });
            }
            if (ready == false) continue;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = recipeName; recipe.m_item = prefab.GetComponent<ItemDrop>(); recipe.m_amount = 1;
            recipe.m_minStationLevel = def.StationLevel;
            recipe.m_resources = reqs.ToArray();
            recipe.m_craftingStation = table; db.m_recipes.Add(recipe);
            CompanionTrainingPlugin.Log.LogInfo($"[CHARM] {def.RecipeLabel} recipe registered");
        }
    }

    /// <summary>
    /// Identifies a charm by its drop prefab name or, failing that, by display name, so an item
    /// without a drop prefab reference can still match. Species is left as None whenever false is
    /// returned.
    /// </summary>
    internal static bool IsCharm(ItemDrop.ItemData item, out CompanionTrainingPlugin.Species species)
    {
        species = CompanionTrainingPlugin.Species.None;
        if (item == null) return false;
        var prefab = item.m_dropPrefab == null ? "" : item.m_dropPrefab.name;
        var def = Defs.FirstOrDefault(d => d.Prefab == prefab || item.m_shared?.m_name == d.Name);
        if (def == null) return false;
        species = def.Species; return true;
    }

    /// <summary>
    /// Resolution order is the cached sprite, the registered charm prefab's first icon, then the
    /// embedded PNG. For Asksvin, Moose and OdinBear, which have no charm definition, it then falls
    /// back to a vanilla trophy's icon.
    /// </summary>
    internal static Sprite GetIcon(CompanionTrainingPlugin.Species species)
    {
        if (UiIcons.TryGetValue(species, out var cached) && cached != null) return cached;
        var def = Defs.FirstOrDefault(d => d.Species == species);
        var prefab = def != null && Prefabs.TryGetValue(def.Prefab, out var p) ? p : null;
        var icon = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons is { Length: > 0 } icons
            ? icons[0] : def != null ? LoadEmbeddedIcon(def.Icon) : null;
        if (icon == null && species == CompanionTrainingPlugin.Species.Asksvin)
        {
            var body = ObjectDB.instance?.GetItemPrefab("TrophyAsksvin") ?? ObjectDB.instance?.GetItemPrefab("TrophyAsksvinQueen");
            var bodyIcons = body?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
            if (bodyIcons is { Length: > 0 }) icon = bodyIcons[0];
        }
        if (icon == null && species == CompanionTrainingPlugin.Species.Moose)
        {
            var body = ObjectDB.instance?.GetItemPrefab("TrophyMoose");
            var bodyIcons = body?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
            if (bodyIcons is { Length: > 0 }) icon = bodyIcons[0];
        }
        if (icon == null && species == CompanionTrainingPlugin.Species.OdinBear)
            icon = ObjectDB.instance?.GetItemPrefab("TrophyMidgardBear")?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
        if (icon != null) UiIcons[species] = icon;
        return icon;
    }

    /// <summary>
    /// Prefers the vanilla trophy item's icon, using the Trophy field for defined species and fixed
    /// trophy names for the three others. Falls back to GetIcon when no trophy item or icon is
    /// found, for example before ObjectDB exists.
    /// </summary>
    internal static Sprite GetTrophyIcon(CompanionTrainingPlugin.Species species)
    {
        var trophyPrefab = Defs.FirstOrDefault(d => d.Species == species)?.Trophy;
        if (species == CompanionTrainingPlugin.Species.Asksvin) trophyPrefab = "TrophyAsksvin";
        if (species == CompanionTrainingPlugin.Species.Moose) trophyPrefab = "TrophyMoose";
        if (species == CompanionTrainingPlugin.Species.OdinBear) trophyPrefab = "TrophyMidgardBear";
        var trophy = string.IsNullOrEmpty(trophyPrefab) ? null : ObjectDB.instance?.GetItemPrefab(trophyPrefab);
        var icons = trophy?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
        return icons is { Length: > 0 } ? icons[0] : GetIcon(species);
    }

    /// <summary>
    /// Decodes a PNG stored as a manifest resource whose name ends, case-insensitively, with a dot
    /// and the file name; for example, Icon "WolfCharm.png" matches a resource ending in
    /// ".WolfCharm.png". Returns null when nothing matches or decoding fails.
    /// </summary>
    private static Sprite LoadEmbeddedIcon(string file)
    {
        var resource = Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("." + file, StringComparison.OrdinalIgnoreCase));
        if (resource == null) return null;
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // The 2x2 size is only a starting point; a successful LoadImage replaces the texture's
        // size and contents with the decoded image.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        // ImageConversion is located at run time, first by assembly-qualified name and then by
        // scanning loaded assemblies, so no compile-time reference to that module is required.
        var imageType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule") ??
                        AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("UnityEngine.ImageConversion"))
                            .FirstOrDefault(t => t != null);
        var load = imageType?.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m =>
            m.Name == "LoadImage" && m.GetParameters().Length >= 2 &&
            m.GetParameters()[0].ParameterType == typeof(Texture2D) &&
            m.GetParameters()[1].ParameterType == typeof(byte[]));
        if (load == null)
        {
            CompanionTrainingPlugin.Log.LogError($"[CHARM] UnityEngine.ImageConversion.LoadImage unavailable for {file}");
            return null;
        }
        // Handles both LoadImage overloads; the optional third argument, markNonReadable, is
        // passed as false so the pixels stay readable.
        var parameters = load.GetParameters().Length == 2
            ? new object[] { texture, memory.ToArray() }
            : new object[] { texture, memory.ToArray(), false };
        if ((bool)load.Invoke(null, parameters) == false)
        {
            CompanionTrainingPlugin.Log.LogError($"[CHARM] PNG decoding failed for {file}");
            return null;
        }
        texture.name = file;
        CompanionTrainingPlugin.Log.LogInfo($"[CHARM] icon loaded: {file}");
        // The sprite covers the whole texture, with its pivot at the center and 100 pixels per
        // unit.
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
    }
}
