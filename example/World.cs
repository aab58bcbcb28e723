/*
 * Builds a fresh shared game state for the host and the tests. It installs new ObjectDB,
 * Localization and local-player singletons, registers item prefabs, stocks the player, fills the
 * enchanting mod's static cost, product, temper and feature tables, and creates the enchanting
 * panel. Every call replaces these statics, so calling Build again starts over from a clean world.
 * Prefabs are registered before the recipes and cost entries that look them up by name.
 */
using EpicLoot;
using EpicLoot.Compatibility;
using EpicLoot.Crafting;
using EpicLoot_UnityLib;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

/// <summary>
/// The small world that the host and the tests build: item prefabs with recipes and upgrade costs,
/// the enchanting mod's tables, the local player with a stock of materials, and the enchanting panel.
/// </summary>
public static class World
{
    /// <summary>
    /// The panel component that Commands drives. It is null until Build runs.
    /// </summary>
    public static SacrificeUI Ui;

    public static void Build()
    {
        ObjectDB.instance = new ObjectDB();
        Localization.instance = new Localization();
        Player.m_localPlayer = new Player();
        // The favorites set is static and outlives a rebuild, so it is emptied here.
        ItemFavorites.Favorites.Clear();
        // Each entry is "PrefabName:Display name". Every material stacks to 999 and the player
        // gets 100 of each.
        foreach (string material in new[] { "Coins:Coins", "RunestoneMagic:Magic runestone", "RunestoneRare:Rare runestone", "ShardMagic:Magic shard", "ShardRare:Rare shard", "ForestToken:Forest token", "Iron:Iron", "Wood:Wood", "Bronze:Bronze", "LeatherScraps:Leather scraps", "DustMagic:Magic dust", "DustRare:Rare dust" })
        {
            string[] parts = material.Split(':');
            Prefab(parts[0], parts[1], ItemType.Material, 999);
            Player.m_localPlayer.GetInventory().AddItem(parts[0], 100);
        }
        // Registered without any inventory stock.
        Prefab("GemRuby", "Ruby", ItemType.Material, 50);
        Prefab("Sausages", "Sausages", ItemType.Consumable, 20);
        // Each tuple gives the material, the amount to craft and the amount per upgrade level. For
        // example, the iron sword costs 20 Iron plus 10 per level. Only the banded shield is
        // marked upgrade-only.
        Recipe(Prefab("SwordIron", "Iron sword", ItemType.OneHandedWeapon, 1), false, ("Iron", 20, 10), ("Wood", 2, 1));
        Recipe(Prefab("HelmetBronze", "Bronze helmet", ItemType.Helmet, 1), false, ("Bronze", 5, 3), ("LeatherScraps", 2, 1));
        Recipe(Prefab("ShieldBanded", "Banded shield", ItemType.Shield, 1), true, ("Iron", 8, 4), ("Wood", 10, 5));

        // Installs a fresh table in the helper and keeps a local reference to fill it.
        var costs = EnchantCostsHelper.Config = new EnchantingCostsConfig();
        costs.SacrificeProducts[ItemRarity.Magic] = Costs("DustMagic", 3, "ShardMagic", 1);
        costs.SacrificeProducts[ItemRarity.Rare] = Costs("DustRare", 3, "ShardRare", 1);
        costs.DisenchantProducts[ItemRarity.Magic] = Costs("ShardMagic", 2);
        costs.DisenchantProducts[ItemRarity.Rare] = Costs("ShardRare", 2);
        costs.DisenchantCosts[ItemRarity.Magic] = Costs("Coins", 10);
        costs.DisenchantCosts[ItemRarity.Rare] = Costs("Coins", 20, "ForestToken", 1);
        costs.EnchantCosts[ItemRarity.Magic] = Costs("DustMagic", 5, "RunestoneMagic", 1, "Coins", 20);
        costs.EnchantCosts[ItemRarity.Rare] = Costs("DustRare", 5, "RunestoneRare", 1, "Coins", 50);
        costs.AugmentCosts.Add(new AugmentCostConfig { Rarity = ItemRarity.Magic, Cost = Costs("DustMagic", 2, "Coins", 10) });
        costs.AugmentCosts.Add(new AugmentCostConfig { Rarity = ItemRarity.Rare, Cost = Costs("DustRare", 2, "Coins", 25) });
        // Two separate single-item entries, 15 Coins and then 30 Coins, rather than one combined
        // cost.
        costs.ReAugmentCosts = Costs("Coins", 15, "Coins", 30);
        costs.IdentifyCosts[ItemRarity.Magic] = Costs("ForestToken", 1, "Coins", 5);
        costs.IdentifyCosts[ItemRarity.Rare] = Costs("ForestToken", 2, "Coins", 10);
        costs.RuneCosts[ItemRarity.Magic] = Costs("RunestoneMagic", 1, "ShardMagic", 1, "Iron", 4);
        costs.RuneCosts[ItemRarity.Rare] = Costs("RunestoneRare", 1, "ShardRare", 1, "Iron", 8);
        // Reuses the cost pairs and copies each item and amount into a temper requirement.
        TemperMan.Requirements = new Dictionary<ItemRarity, List<TemperRequirement>>
        {
            [ItemRarity.Magic] = Costs("ShardMagic", 2, "Coins", 10).Select(c => new TemperRequirement { prefab = c.Item, amount = c.Amount }).ToList(),
            [ItemRarity.Rare] = Costs("ShardRare", 2, "Coins", 20).Select(c => new TemperRequirement { prefab = c.Item, amount = c.Amount }).ToList(),
        };
        // Half of the temper attempts succeed.
        TemperMan.SuccessChance = 0.5f;
        EnchantingTable.FeatureValues = new Dictionary<EnchantingFeature, Tuple<float, float>> { [EnchantingFeature.Sacrifice] = Tuple.Create(100f, 0f), [EnchantingFeature.Disenchant] = Tuple.Create(100f, 0f) };

        var panel = new GameObject("EnchantingUI");
        // The panel starts inactive and opens only through a tab command.
        panel.SetActive(false);
        Ui = panel.AddComponent<SacrificeUI>();
    }

    static ItemDrop Prefab(string prefabName, string displayName, ItemType type, int maxStack)
    {
        var prefab = new GameObject(prefabName);
        var drop = prefab.AddComponent<ItemDrop>();
        // Costs are later read through this prefab's name.
        drop.m_itemData.m_dropPrefab = prefab;
        // The name is a token such as "$item_swordiron", and the word added on the next line lets
        // Localize turn it into "Iron sword".
        drop.m_itemData.m_shared = new ItemDrop.SharedData { m_name = "$item_" + prefabName.ToLowerInvariant(), m_itemType = type, m_maxStackSize = maxStack };
        Localization.instance.AddWord(drop.m_itemData.m_shared.m_name, displayName);
        ObjectDB.instance.m_items.Add(prefab);
        return drop;
    }

    static void Recipe(ItemDrop item, bool upgradeOnly, params (string Material, int Craft, int PerLevel)[] resources)
    {
        ObjectDB.instance.m_recipes.Add(new Recipe
        {
            m_item = item, m_noCraftOnlyUpgrade = upgradeOnly,
            m_resources = resources.Select(r => new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(r.Material).GetComponent<ItemDrop>(), m_amount = r.Craft, m_amountPerLevel = r.PerLevel }).ToArray(),
        });
    }

    /// <summary>
    /// The arguments alternate between a name and an amount: ("Coins", 20, "ForestToken", 1) gives
    /// two entries. An odd trailing argument is dropped, and a wrongly typed one throws
    /// InvalidCastException.
    /// </summary>
    static List<ItemAmountConfig> Costs(params object[] pairs) =>
        Enumerable.Range(0, pairs.Length / 2).Select(i => new ItemAmountConfig { Item = (string)pairs[2 * i], Amount = (int)pairs[2 * i + 1] }).ToList();
}
