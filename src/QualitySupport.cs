/*
 * Decides whether an item counts as rented in an inventory, including quality variants of that
 * item supplied by another loaded plugin that exposes ItemQualities.QualityCatalog. The variant
 * lists are found by reflection once per base item and then cached.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using RoR2;

namespace WinnowingTrialPrep
{
    internal static class QualitySupport
    {
        static readonly Dictionary<ItemIndex, ItemIndex[]> families = new Dictionary<ItemIndex, ItemIndex[]>();

        public static bool HasEffectiveRental(Inventory inventory, ItemDef item)
        {
            // The item itself must have an effective count. After that, a rented count on the base
            // item is enough, or a rented count on any variant that also has its own effective
            // count.
            if (!inventory || !item || inventory.GetItemCountEffective(item) <= 0) return false;
            if (inventory.GetItemCountRented(item) > 0) return true;
            foreach (var quality in GetFamily(item.itemIndex))
                if (quality != item.itemIndex && inventory.GetItemCountRented(quality) > 0
                    && inventory.GetItemCountEffective(quality) > 0) return true;
            return false;
        }

        static ItemIndex[] GetFamily(ItemIndex baseIndex)
        {
            if (families.TryGetValue(baseIndex, out var cached)) return cached;
            var result = new List<ItemIndex> { baseIndex };
            // The scan stops at the first plugin whose assembly has both types and the lookup
            // method. If no plugin qualifies, the family holds only the base item.
            foreach (var plugin in Chainloader.PluginInfos.Values)
            {
                if (!plugin.Instance) continue;
                var assembly = plugin.Instance.GetType().Assembly;
                var catalog = assembly.GetType("ItemQualities.QualityCatalog", false);
                var tierType = assembly.GetType("ItemQualities.QualityTier", false);
                if (catalog == null || tierType == null) continue;
                var lookup = catalog.GetMethod("GetItemIndexOfQuality", new[] { typeof(ItemIndex), tierType });
                if (lookup == null) continue;
                foreach (var tierName in new[] { "Uncommon", "Rare", "Epic", "Legendary" })
                {
                    try
                    {
                        var tier = Enum.Parse(tierType, tierName);
                        var quality = (ItemIndex)lookup.Invoke(null, new object[] { baseIndex, tier });
                        // A tier that fails to parse or resolve is logged and skipped, and the
                        // remaining tiers are still tried.
                        if (quality != ItemIndex.None && !result.Contains(quality)) result.Add(quality);
                    }
                    catch (Exception exception)
                    { Plugin.Log.LogWarning($"Unable to resolve Quality item tier {tierName}: {exception.Message}"); }
                }
                break;
            }
            return families[baseIndex] = result.ToArray();
        }
    }
}
