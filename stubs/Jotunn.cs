// Stand-in for the Jotunn mod library: prefab and item registration with the game.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "jotunn.library";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped; Jotunn keeps them to check that clients run compatible
        /// versions of the mod.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        internal readonly List<(string item, int amount, int amountPerLevel)> requirements = new List<(string, int, int)>();
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public void AddRequirement(string item, int amount, int amountPerLevel) => requirements.Add((item, amount, amountPerLevel));
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        internal readonly GameObject prefab;
        internal readonly Recipe recipe;
        /// <summary>Clones the base item under the new name and applies the config.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            prefab = UnityEngine.Object.Clone(Managers.PrefabManager.Instance.GetPrefab(basePrefabName), true);
            prefab.name = name;
            ItemDrop = prefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_dropPrefab = prefab;
            var shared = ItemDrop.m_itemData.m_shared;
            if (itemConfig.Name != null) shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) shared.m_description = itemConfig.Description;
            if (itemConfig.Icon != null) shared.m_icons = new[] { itemConfig.Icon };
            recipe = new Recipe { m_item = ItemDrop, m_craftingStation = itemConfig.CraftingStation, m_resources = itemConfig.requirements };
        }
        public ItemDrop ItemDrop { get; }
    }

    public class CustomStatusEffect
    {
        internal readonly StatusEffect effect;
        /// <summary>
        /// fixReference is ignored; Jotunn uses it to swap mock references in the effect for the
        /// game's real objects.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { effect = statusEffect; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager instance;
        public static PrefabManager Instance => instance ?? (instance = new PrefabManager());
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        /// <summary>Registers a networked prefab with the game.</summary>
        public void AddPrefab(GameObject prefab) { prefabs[prefab.name] = prefab; Game.Prefabs.Add(prefab); }
        public GameObject GetPrefab(string name) => prefabs.TryGetValue(name, out var prefab) && prefab != null ? prefab : Game.GetPrefab(name);
        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        internal static void Reset() { instance = null; OnVanillaPrefabsAvailable = null; }
    }

    public class ItemManager
    {
        private static ItemManager instance;
        public static ItemManager Instance => instance ?? (instance = new ItemManager());
        private readonly HashSet<string> added = new HashSet<string>();
        /// <summary>Puts the item and its recipe into the game's lists; false when an item of that name was added already.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (!added.Add(customItem.prefab.name)) return false;
            Game.Items.Add(customItem.prefab); Game.Recipes.Add(customItem.recipe);
            return true;
        }
        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (Game.StatusEffects.Contains(customStatusEffect.effect)) return false;
            Game.StatusEffects.Add(customStatusEffect.effect);
            return true;
        }
        internal static void Reset() => instance = null;
    }
}
