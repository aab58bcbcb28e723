// Stand-in for the game: item prefabs and their data, the object database with recipes,
// recipe requirements, the local player's inventory and the localization table.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { Material, Consumable, OneHandedWeapon, Shield, Helmet }

        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        /// <summary>A copy that keeps the same shared data object.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        /// <summary>
        /// Builds only the localized name, type, quality and a stack count above one, and ignores
        /// crafting; the game's own tooltip shows much more.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting)
        {
            string text = Localization.instance.Localize(item.m_shared.m_name) + "\n" + item.m_shared.m_itemType + ", quality " + qualityLevel;
            return item.m_stack > 1 ? text + "\nStack: " + item.m_stack : text;
        }
    }

    public class SharedData
    {
        public string m_name = "";
        public ItemData.ItemType m_itemType;
        public int m_maxStackSize = 1;
        public bool m_questItem;
    }
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public GameObject GetItemPrefab(string name) => m_items.Find(p => p.name == name);

    /// <summary>The recipe that makes this item, matched by the item's shared name.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.Find(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_requireOnlyOneIngredient;
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        /// <summary>Crafting (quality 1) takes m_amount; each upgrade to a higher quality takes m_amountPerLevel.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : m_amountPerLevel;
    }
}

public class Player
{
    public static Player m_localPlayer;
    readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>A stackable item joins a stack of the same kind and quality.</summary>
    public void AddItem(ItemDrop.ItemData item)
    {
        // Stacks merge here with no cap at m_maxStackSize and the inventory has no slot limit,
        // unlike the game's inventory, which caps stacks and refuses items when full.
        ItemDrop.ItemData stack = item.m_shared.m_maxStackSize > 1 ? m_inventory.Find(i => i.m_shared == item.m_shared && i.m_quality == item.m_quality) : null;
        if (stack != null) stack.m_stack += item.m_stack; else m_inventory.Add(item);
    }

    public void AddItem(string prefabName, int stack)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = stack;
        AddItem(item);
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
    }

    public void RemoveItem(string prefabName, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.FindAll(i => i.m_dropPrefab?.name == prefabName))
        { int take = System.Math.Min(amount, item.m_stack); RemoveItem(item, take); amount -= take; }
    }

    public int CountItems(string prefabName)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_dropPrefab?.name == prefabName) count += item.m_stack;
        return count;
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    readonly Dictionary<string, string> words = new Dictionary<string, string>();

    public void AddWord(string token, string text) => words[token] = text;

    /// <summary>
    /// Only a whole-string token match is replaced here, while the game's Localization replaces
    /// each $ token found inside the text.
    /// </summary>
    public string Localize(string text) => words.TryGetValue(text, out string word) ? word : text;
}
