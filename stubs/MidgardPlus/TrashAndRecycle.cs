// Stand-in for a recycler mod with a trash-and-recycle action: it takes an unequipped item out of
// the player's inventory and gives back a share of the item's recipe, every quality level included.
using System;
using System.Collections.Generic;
using BepInEx;

namespace MidgardPlus
{
    [BepInPlugin("midgardplus", "MidgardPlus", "1.56.5")]
    public class MidgardPlusPlugin : BaseUnityPlugin { }
}

namespace MidgardPlus.Content
{
    public static class TrashAndRecycle
    {
        public static void Recycle(Player player, ItemDrop.ItemData item, float share)
        {
            if (item.m_equipped) return;
            player.GetInventory().RemoveItem(item, item.m_stack);
            foreach (Tuple<ItemDrop, int> row in Yield(player, item, share)) player.GetInventory().AddItem(row.Item1.name, row.Item2);
        }

        /// <summary>The share, rounded down, of each requirement summed over the item's quality levels.</summary>
        public static List<Tuple<ItemDrop, int>> Yield(Player player, ItemDrop.ItemData item, float share)
        {
            var rows = new List<Tuple<ItemDrop, int>>();
            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            if (recipe == null) return rows;
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                int total = 0;
                for (int quality = 1; quality <= item.m_quality; quality++) total += requirement.GetAmount(quality);
                int amount = (int)(total * share);
                if (amount > 0) rows.Add(Tuple.Create(requirement.m_resItem, amount));
            }
            return rows;
        }
    }
}
