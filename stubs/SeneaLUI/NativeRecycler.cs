// Stand-in for a UI mod's recycler: it takes an unequipped item out of the player's inventory and
// gives back a share of the item's crafting requirements.
using System;
using System.Collections.Generic;
using BepInEx;

namespace SeneaLUI
{
    [BepInPlugin("senealui", "SeneaLUI", "1.0.0")]
    public class SeneaLUIPlugin : BaseUnityPlugin { }
}

namespace SeneaLUI.Recycle
{
    public static class NativeRecycler
    {
        public static bool Take(Player player, ItemDrop.ItemData item, float share)
        {
            if (item.m_equipped) return false;
            player.GetInventory().RemoveItem(item, item.m_stack);
            var output = new List<Tuple<ItemDrop, int>>();
            Gains(item, share, output);
            foreach (Tuple<ItemDrop, int> row in output) player.GetInventory().AddItem(row.Item1.name, row.Item2);
            return true;
        }

        /// <summary>Adds the share, rounded down, of each crafting requirement to the output.</summary>
        public static void Gains(ItemDrop.ItemData item, float share, List<Tuple<ItemDrop, int>> output)
        {
            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            if (recipe == null) return;
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                int amount = (int)(requirement.GetAmount(1) * share);
                if (amount > 0) output.Add(Tuple.Create(requirement.m_resItem, amount));
            }
        }
    }
}
