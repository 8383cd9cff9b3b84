// Stand-in for the ItemQualities plugin: a plugin class, its quality tiers and a catalog that gives
// each of the game stand-in's items one variant item per tier. Not the plugin.
using System;
using System.Collections.Generic;
using BepInEx;
using RoR2;

namespace ItemQualities
{
    public enum QualityTier { Uncommon, Rare, Epic, Legendary }

    public static class QualityCatalog
    {
        static readonly Dictionary<(ItemIndex, QualityTier), ItemIndex> variants = new Dictionary<(ItemIndex, QualityTier), ItemIndex>();

        static QualityCatalog()
        {
            // Variant items are numbered after the game's own.
            int next = 100;
            foreach (var item in new[] { DLC3Content.Items.JumpDamageStrike, DLC4Content.Items.SprintDamage })
                foreach (QualityTier tier in Enum.GetValues(typeof(QualityTier)))
                    variants[(item.itemIndex, tier)] = (ItemIndex)next++;
        }

        /// <summary>ItemIndex.None where the item has no such tier.</summary>
        public static ItemIndex GetItemIndexOfQuality(ItemIndex itemIndex, QualityTier qualityTier) =>
            variants.TryGetValue((itemIndex, qualityTier), out var variant) ? variant : ItemIndex.None;
    }

    [BepInPlugin("com.itemqualities", "ItemQualities", "1.0.0")]
    public sealed class ItemQualitiesPlugin : BaseUnityPlugin { }
}
