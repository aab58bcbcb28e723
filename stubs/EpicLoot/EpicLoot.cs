// Stand-in for the enchanting mod's EpicLoot.* types: magic item data kept per item, the cost,
// product and temper tables (filled by the world), and the enchanting services on the local
// player's inventory.
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot.Crafting;
using EpicLoot_UnityLib;

namespace EpicLoot
{
    /// <summary>
    /// Only two rarities exist in this stub, while EpicLoot's own ItemRarity also has Epic and
    /// Legendary.
    /// </summary>
    public enum ItemRarity { Magic, Rare }

    public class MagicItem
    {
        public ItemRarity Rarity;
        public bool Unidentified;
        public List<string> Effects = new List<string>();
        public List<int> AugmentedEffectIndices = new List<int>();
        public int AugmentedEffectIndex = -1;
        public List<int> TemperedEffectIndices = new List<int>();
        /// <summary>Prefab names of the socketed gems.</summary>
        public List<string> Sockets = new List<string>();
    }

    public static class API
    {
        /// <summary>Equipped items cannot be sacrificed.</summary>
        public static bool SacrificeAllowed(ItemDrop.ItemData item) => !item.m_equipped;
    }

    public static class ItemDataExtensions
    {
        /// <summary>
        /// This stub keys magic data by the item object, so a cloned item starts with none.
        /// EpicLoot keeps the data in the item's own saved data instead.
        /// </summary>
        static readonly Dictionary<ItemDrop.ItemData, MagicItem> Magic = new Dictionary<ItemDrop.ItemData, MagicItem>();

        public static void SetMagicItem(this ItemDrop.ItemData item, MagicItem magic) { if (magic == null) Magic.Remove(item); else Magic[item] = magic; }
        public static MagicItem GetMagicItem(this ItemDrop.ItemData item) => Magic.TryGetValue(item, out MagicItem magic) ? magic : null;
        public static bool IsMagic(this ItemDrop.ItemData item) => item.GetMagicItem() != null;
        public static bool IsUnidentified(this ItemDrop.ItemData item) => item.GetMagicItem()?.Unidentified == true;
        public static ItemRarity GetRarity(this ItemDrop.ItemData item) => item.GetMagicItem().Rarity;
        public static bool CanBeDisenchanted(this ItemDrop.ItemData item) => item.IsMagic() && !item.IsUnidentified();
    }

    public class TemperRequirement
    {
        public string prefab;
        public int amount;
    }

    public static class TemperMan
    {
        public static Dictionary<ItemRarity, List<TemperRequirement>> Requirements = new Dictionary<ItemRarity, List<TemperRequirement>>();
        /// <summary>The native chance, 0..1, that a temper attempt succeeds.</summary>
        public static float SuccessChance;

        public static List<TemperRequirement> GetRequirements(ItemRarity rarity) => Requirements.TryGetValue(rarity, out List<TemperRequirement> r) ? r : null;
    }

    public class TemperData
    {
        static readonly Random Roll = new Random();
        internal List<int> selectedValues;
        internal ItemDrop.ItemData _tempItem;
        public bool success { get; set; }

        public float CalculateProbability() => TemperMan.SuccessChance;

        public void RollOutcome() => success = Roll.NextDouble() < CalculateProbability();
    }
}

namespace EpicLoot.Compatibility
{
    public static class ItemFavorites
    {
        public static readonly HashSet<ItemDrop.ItemData> Favorites = new HashSet<ItemDrop.ItemData>();

        public static bool IsProtected(ItemDrop.ItemData item) => Favorites.Contains(item);
    }
}

namespace EpicLoot.Crafting
{
    public class ItemAmountConfig
    {
        public string Item;
        public int Amount;
    }

    public class AugmentCostConfig
    {
        public ItemRarity Rarity;
        /// <summary>Item type names; empty matches every type.</summary>
        public List<string> ItemTypes = new List<string>();
        public List<ItemAmountConfig> Cost = new List<ItemAmountConfig>();
    }

    public class EnchantingCostsConfig
    {
        public Dictionary<ItemRarity, List<ItemAmountConfig>> SacrificeProducts = new Dictionary<ItemRarity, List<ItemAmountConfig>>(), DisenchantProducts = new Dictionary<ItemRarity, List<ItemAmountConfig>>(), DisenchantCosts = new Dictionary<ItemRarity, List<ItemAmountConfig>>(), EnchantCosts = new Dictionary<ItemRarity, List<ItemAmountConfig>>(), IdentifyCosts = new Dictionary<ItemRarity, List<ItemAmountConfig>>(), RuneCosts = new Dictionary<ItemRarity, List<ItemAmountConfig>>();
        public List<AugmentCostConfig> AugmentCosts = new List<AugmentCostConfig>();
        /// <summary>The fee for augmenting one more effect, by the count already augmented.</summary>
        public List<ItemAmountConfig> ReAugmentCosts = new List<ItemAmountConfig>();
    }

    public static class EnchantCostsHelper
    {
        public static EnchantingCostsConfig Config = new EnchantingCostsConfig();

        /// <summary>A magic item that may be sacrificed yields its rarity's products; anything else null.</summary>
        public static List<ItemAmountConfig> GetSacrificeProducts(ItemDrop.ItemData item) => item.IsMagic() && API.SacrificeAllowed(item) ? Find(Config.SacrificeProducts, item.GetRarity()) : null;

        public static List<ItemAmountConfig> GetEnchantCost(ItemDrop.ItemData item, ItemRarity rarity) => Find(Config.EnchantCosts, rarity);

        public static List<ItemAmountConfig> GetAugmentCost(ItemDrop.ItemData item) =>
            Config.AugmentCosts.FirstOrDefault(c => c.Rarity == item.GetRarity() && (c.ItemTypes == null || c.ItemTypes.Count == 0 || c.ItemTypes.Contains(item.m_shared.m_itemType.ToString())))?.Cost;

        /// <summary>Null while no effect is augmented; else the entry for the count already augmented, clamped to the last.</summary>
        public static ItemAmountConfig GetReAugmentCost(ItemDrop.ItemData item)
        {
            int augmented = item.GetMagicItem().AugmentedEffectIndices.Distinct().Count();
            return augmented == 0 || Config.ReAugmentCosts.Count == 0 ? null : Config.ReAugmentCosts[Math.Min(augmented - 1, Config.ReAugmentCosts.Count - 1)];
        }

        public static List<ItemAmountConfig> GetIdentifyCosts(ItemDrop.ItemData item) => Find(Config.IdentifyCosts, item.GetRarity());

        public static List<ItemAmountConfig> GetRuneCost(ItemDrop.ItemData item) => Find(Config.RuneCosts, item.GetRarity());

        internal static List<ItemAmountConfig> Find(Dictionary<ItemRarity, List<ItemAmountConfig>> table, ItemRarity rarity) => table.TryGetValue(rarity, out List<ItemAmountConfig> list) ? list : null;
    }
}

namespace EpicLoot.CraftingV2
{
    public static class EnchantingUIController
    {
        static readonly Random Roll = new Random();

        /// <summary>A fresh item for each socketed gem.</summary>
        public static List<InventoryItemListElement> ReclaimSockets(MagicItem magic) => magic.Sockets.Select(gem => Row(gem, 1)).ToList();

        /// <summary>The selection preview: each item's sacrifice products times its selected count.</summary>
        public static List<InventoryItemListElement> GetSacrificeProducts(List<Tuple<ItemDrop.ItemData, int>> items)
        {
            var rows = new List<InventoryItemListElement>();
            foreach (Tuple<ItemDrop.ItemData, int> selected in items)
                foreach (ItemAmountConfig product in EnchantCostsHelper.GetSacrificeProducts(selected.Item1) ?? new List<ItemAmountConfig>()) rows.Add(Row(product.Item, product.Amount * selected.Item2));
            return rows;
        }

        public static List<InventoryItemListElement> GetSacrificeItems() =>
            Player.m_localPlayer.GetInventory().GetAllItems().Where(item => EnchantCostsHelper.GetSacrificeProducts(item) != null).Select(item => new InventoryItemListElement { Item = item }).ToList();

        public static List<InventoryItemListElement> GetDisenchantCost(ItemDrop.ItemData item) =>
            (EnchantCostsHelper.Find(EnchantCostsHelper.Config.DisenchantCosts, item.GetRarity()) ?? new List<ItemAmountConfig>()).Select(cost => Row(cost.Item, cost.Amount)).ToList();

        /// <summary>
        /// Charges the fee, removes the item's magic and returns its rarity's products, doubled when
        /// the disenchant bonus hits; null, with the item untouched, when the player lacks the fee.
        /// </summary>
        public static List<InventoryItemListElement> DisenchantItem(ItemDrop.ItemData item, out bool bonus)
        {
            bonus = false;
            if (Pay(GetDisenchantCost(item).Select(row => (row.Item.m_dropPrefab.name, row.Item.m_stack))) != null) return null;
            List<ItemAmountConfig> products = EnchantCostsHelper.Find(EnchantCostsHelper.Config.DisenchantProducts, item.GetRarity()) ?? new List<ItemAmountConfig>();
            item.SetMagicItem(null);
            bonus = BonusHits(EnchantingFeature.Disenchant);
            int times = bonus ? 2 : 1;
            return products.Select(product => Row(product.Item, product.Amount * times)).ToList();
        }

        public static string Enchant(ItemDrop.ItemData item, ItemRarity rarity)
        {
            if (item.IsMagic()) return "already magic";
            List<ItemAmountConfig> cost = EnchantCostsHelper.GetEnchantCost(item, rarity);
            if (cost == null) return "no enchant recipe for " + rarity;
            string missing = Pay(Costs(cost));
            if (missing != null) return missing;
            // In this stub the effects are fixed names, with the rarity's index plus two of them,
            // whereas EpicLoot rolls effects from its magic effect tables.
            item.SetMagicItem(new MagicItem { Rarity = rarity, Effects = Enumerable.Range(1, (int)rarity + 2).Select(i => "effect " + i).ToList() });
            return "enchanted " + rarity;
        }

        /// <summary>Rerolls one effect; augmenting one more effect than before adds the re-augment fee.</summary>
        public static string Augment(ItemDrop.ItemData item, int effect)
        {
            MagicItem magic = Identified(item, effect);
            if (magic == null) return "no such effect";
            var costs = Costs(EnchantCostsHelper.GetAugmentCost(item));
            ItemAmountConfig fee = magic.AugmentedEffectIndices.Contains(effect) ? null : EnchantCostsHelper.GetReAugmentCost(item);
            if (fee != null) costs.Add((fee.Item, fee.Amount));
            string missing = Pay(costs);
            if (missing != null) return missing;
            magic.Effects[effect] = "rerolled effect " + Roll.Next(1, 100);
            if (!magic.AugmentedEffectIndices.Contains(effect)) magic.AugmentedEffectIndices.Add(effect);
            return "augmented effect " + effect;
        }

        public static string Identify(ItemDrop.ItemData item)
        {
            if (!item.IsUnidentified()) return "nothing to identify";
            string missing = Pay(Costs(EnchantCostsHelper.GetIdentifyCosts(item)));
            if (missing != null) return missing;
            item.GetMagicItem().Unidentified = false;
            return "identified";
        }

        /// <summary>Takes one effect off the item; the marks of later effects move down with them.</summary>
        public static string Rune(ItemDrop.ItemData item, int effect)
        {
            MagicItem magic = Identified(item, effect);
            if (magic == null) return "no such effect";
            string missing = Pay(Costs(EnchantCostsHelper.GetRuneCost(item)));
            if (missing != null) return missing;
            magic.Effects.RemoveAt(effect);
            List<int> Without(List<int> marks) => marks.Where(i => i != effect).Select(i => i > effect ? i - 1 : i).ToList();
            magic.AugmentedEffectIndices = Without(magic.AugmentedEffectIndices);
            magic.TemperedEffectIndices = Without(magic.TemperedEffectIndices);
            return "extracted effect " + effect;
        }

        public static string Temper(ItemDrop.ItemData item, int effect)
        {
            MagicItem magic = Identified(item, effect);
            if (magic == null) return "no such effect";
            string missing = Pay((TemperMan.GetRequirements(magic.Rarity) ?? new List<TemperRequirement>()).Select(r => (r.prefab, r.amount)));
            if (missing != null) return missing;
            var temper = new TemperData { _tempItem = item, selectedValues = new List<int> { effect } };
            float chance = temper.CalculateProbability();
            temper.RollOutcome();
            if (!temper.success) return "temper failed at " + chance * 100 + "% chance";
            if (!magic.TemperedEffectIndices.Contains(effect)) magic.TemperedEffectIndices.Add(effect);
            return "tempered effect " + effect + " at " + chance * 100 + "% chance";
        }

        /// <summary>Gives the rows that DisenchantItem returns.</summary>
        public static string Disenchant(ItemDrop.ItemData item)
        {
            if (!item.CanBeDisenchanted()) return "cannot be disenchanted";
            List<InventoryItemListElement> rows = DisenchantItem(item, out bool bonus);
            if (rows == null) return "missing the disenchant fee";
            foreach (InventoryItemListElement row in rows) Player.m_localPlayer.GetInventory().AddItem(row.Item);
            return bonus ? "disenchanted with bonus" : "disenchanted";
        }

        static MagicItem Identified(ItemDrop.ItemData item, int effect)
        {
            MagicItem magic = item.GetMagicItem();
            return magic != null && !magic.Unidentified && effect >= 0 && effect < magic.Effects.Count ? magic : null;
        }

        static List<(string Prefab, int Amount)> Costs(List<ItemAmountConfig> costs) => (costs ?? new List<ItemAmountConfig>()).Select(c => (c.Item, c.Amount)).ToList();

        /// <summary>Takes every cost from the player's inventory, or nothing and says what is missing.</summary>
        internal static string Pay(IEnumerable<(string Prefab, int Amount)> costs)
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            var all = costs.ToList();
            foreach (var need in all.GroupBy(c => c.Prefab)) if (inventory.CountItems(need.Key) < need.Sum(c => c.Amount)) return "missing " + need.Sum(c => c.Amount) + " x " + need.Key;
            foreach (var cost in all) inventory.RemoveItem(cost.Prefab, cost.Amount);
            return null;
        }

        internal static InventoryItemListElement Row(string prefabName, int amount)
        {
            UnityEngine.GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = amount;
            return new InventoryItemListElement { Item = item };
        }

        /// <summary>Rolls the feature's bonus chance, in percent.</summary>
        internal static bool BonusHits(EnchantingFeature feature) => Roll.NextDouble() * 100 < EnchantingTable.GetFeatureCurrentValue(feature).Item1;
    }
}
