// Small working replacement for the REPOLib registration library's API (items and player upgrades).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Items
    {
        private static readonly Dictionary<Item, GameObject> Prefabs = new();

        public static void RegisterItem(ItemAttributes itemAttributes)
        {
            StatsManager.instance.itemDictionary[itemAttributes.item.name] = itemAttributes.item;
            Prefabs[itemAttributes.item] = itemAttributes.gameObject;
        }

        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
        {
            var go = UnityEngine.Object.Instantiate(Prefabs[item], position, rotation);
            go.SetActive(true);
            return go;
        }
    }

    public static class Upgrades
    {
        /// <summary>
        /// Keeps only upgradeAction, so upgradeId, item and startAction are dropped and the start
        /// action is never called here, unlike in REPOLib.
        /// </summary>
        public static PlayerUpgrade RegisterUpgrade(string upgradeId, Item item,
            Action<PlayerAvatar, int> startAction, Action<PlayerAvatar, int> upgradeAction) =>
            new PlayerUpgrade(upgradeAction);
    }

    public class PlayerUpgrade
    {
        private readonly Dictionary<string, int> _levels = new();
        private readonly Action<PlayerAvatar, int> _upgradeAction;

        internal PlayerUpgrade(Action<PlayerAvatar, int> upgradeAction) => _upgradeAction = upgradeAction;

        public int GetLevel(PlayerAvatar player) => _levels.GetValueOrDefault(player.steamID);

        public void AddLevel(PlayerAvatar player, int amount = 1)
        {
            int level = _levels[player.steamID] = GetLevel(player) + amount;
            _upgradeAction?.Invoke(player, level);
        }
    }
}
