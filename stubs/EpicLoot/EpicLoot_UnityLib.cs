// Stand-in for the enchanting mod's EpicLoot_UnityLib.* types: list rows, the enchanting table's
// feature values (filled by the world) and the sacrifice panel.
using System;
using System.Collections.Generic;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot.CraftingV2;
using UnityEngine;

namespace EpicLoot_UnityLib
{
    public interface IListElement { }

    public class InventoryItemListElement : IListElement
    {
        public ItemDrop.ItemData Item;
    }

    public enum EnchantingFeature { Sacrifice, Disenchant }

    public static class EnchantingTable
    {
        /// <summary>Per feature: Item1 is its bonus chance in percent.</summary>
        public static Dictionary<EnchantingFeature, Tuple<float, float>> FeatureValues = new Dictionary<EnchantingFeature, Tuple<float, float>>();

        public static Tuple<float, float> GetFeatureCurrentValue(EnchantingFeature feature) => FeatureValues.TryGetValue(feature, out Tuple<float, float> value) ? value : Tuple.Create(0f, 0f);
    }

    public class SacrificeUI : MonoBehaviour
    {
        public enum SacrificeMode { Sacrifice, Identify }

        public SacrificeMode _sacrificeMode;
        /// <summary>Selected items with their counts.</summary>
        public readonly List<Tuple<ItemDrop.ItemData, int>> SelectedItems = new List<Tuple<ItemDrop.ItemData, int>>();
        public List<InventoryItemListElement> Preview = new List<InventoryItemListElement>();

        public void OnEnable() { SelectedItems.Clear(); OnSelectedItemsChanged(); }

        public void OnSelectedItemsChanged() => Preview = EnchantingUIController.GetSacrificeProducts(SelectedItems);

        /// <summary>Items without products stay; the rest give their products, doubled when the sacrifice bonus hits, and their socketed gems.</summary>
        public void SacrificeItems()
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            foreach (Tuple<ItemDrop.ItemData, int> selected in SelectedItems)
            {
                List<ItemAmountConfig> products = EnchantCostsHelper.GetSacrificeProducts(selected.Item1);
                if (products == null) continue;
                int times = EnchantingUIController.BonusHits(EnchantingFeature.Sacrifice) ? 2 : 1;
                MagicItem magic = selected.Item1.GetMagicItem();
                inventory.RemoveItem(selected.Item1, selected.Item2);
                foreach (ItemAmountConfig product in products) inventory.AddItem(product.Item, product.Amount * selected.Item2 * times);
                if (magic != null) foreach (InventoryItemListElement gem in EnchantingUIController.ReclaimSockets(magic)) inventory.AddItem(gem.Item.m_dropPrefab.name, gem.Item.m_stack * selected.Item2);
            }
            SelectedItems.Clear(); OnSelectedItemsChanged();
        }
    }
}
