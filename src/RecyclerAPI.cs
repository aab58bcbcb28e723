/*
 * Gives recycler adapters refund quotes and builds the row lists they need, reaching EpicLoot
 * types and methods by name through reflection. TryGetRefund turns a RefundEngine quote into a map
 * from material name to count, scaled by quantity. NewRows, AddItem and AddMaterial build a list
 * of InventoryItemListElement rows, which EnchantmentRows fills with enchantment-only credits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace JalleRix.EpicLootSalvageRecycler
{
    /// <summary>Refund quotes and row helpers for recycler adapters.</summary>
    public static class RecyclerAPI
    {
        public static bool TryGetRefund(ItemDrop.ItemData item, int quantity, out Dictionary<string,int> materials, out bool retainItem)
        {
            materials = null; retainItem = false;
            // Quantity must lie between 1 and the stack size. Any other value, an inactive plugin
            // or a null item yields false with materials still null.
            if (!Plugin.Active || item == null || quantity < 1 || quantity > item.m_stack) return false;
            // Each product's Amount is multiplied by quantity with overflow checking, so Amount 3
            // for quantity 2 gives 6. An exception from the quote, an overflow or a duplicate name
            // is reported and turned into false.
            try { RecyclingQuote q; if (!Plugin.Engine.TryQuote(item, out q)) return false; materials = new Dictionary<string,int>(StringComparer.Ordinal); foreach (object product in (IEnumerable)q.Products) materials.Add((string)Reflect.Get(product,"Item"), checked((int)Reflect.Get(product,"Amount")*quantity)); retainItem = q.RetainItem; return true; }
            catch (Exception ex) { Plugin.Report("Recycle quote blocked", ex); return false; }
        }
        internal static bool IsProtected(ItemDrop.ItemData item)
        {
            Type t = AccessTools.TypeByName("EpicLoot.Compatibility.ItemFavorites");
            // RequireMethod throws MissingMethodException when no method takes exactly one
            // ItemData argument.
            return (bool)RefundEngine.RequireMethod(t,"IsProtected",typeof(ItemDrop.ItemData)).Invoke(null,new object[]{item});
        }
        internal static bool CanDisenchant(ItemDrop.ItemData item)
        {
            Type t = AccessTools.TypeByName("EpicLoot.ItemDataExtensions");
            return (bool)RefundEngine.RequireMethod(t,"CanBeDisenchanted",typeof(ItemDrop.ItemData)).Invoke(null,new object[]{item});
        }
        internal static IList NewRows()
        { return (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(AccessTools.TypeByName("EpicLoot_UnityLib.InventoryItemListElement"))); }
        internal static void AddItem(IList rows, ItemDrop.ItemData item)
        { object row = Activator.CreateInstance(AccessTools.TypeByName("EpicLoot_UnityLib.InventoryItemListElement")); Reflect.Set(row,"Item",item); rows.Add(row); }
        internal static void AddMaterial(IList rows, string prefabName, int amount)
        {
            // Throws rather than skipping, so a row list is never built with a material silently
            // left out.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName); if (prefab == null || prefab.GetComponent<ItemDrop>()==null) throw new InvalidOperationException("Missing refund prefab "+prefabName);
            // Works on a clone of the prefab's item data, points it back at its prefab and sets
            // the stack to the refunded amount.
            ItemDrop.ItemData mat = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); mat.m_dropPrefab = prefab; mat.m_stack = amount; AddItem(rows,mat);
        }
        internal static object EnchantmentRows(ItemDrop.ItemData item, int quantity)
        { IList rows=NewRows(); foreach (object product in (IEnumerable)Plugin.Engine.CalculateEnchantments(item)) AddMaterial(rows,(string)Reflect.Get(product,"Item"),checked((int)Reflect.Get(product,"Amount")*quantity)); return rows; }
    }
}
