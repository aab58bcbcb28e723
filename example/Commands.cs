/*
 * Turns one typed line into an action on the local player's inventory or the enchanting panel, and
 * returns text that says what came of it. Run splits the line into words and dispatches on the
 * first one. Helpers read later words as arguments, read numbers with the invariant culture, and
 * map 1-based slot numbers to inventory items. Changes snapshots stack counts per display name
 * before and after an action so that give-and-take commands can report their effect. Everything
 * goes through Player.m_localPlayer and World.Ui, so World.Build must have run first.
 */
using System.Globalization;
using EpicLoot;
using EpicLoot.Compatibility;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using UnityEngine;

/// <summary>The commands that a person types; each returns what happened.</summary>
public static class Commands
{
    /// <summary>
    /// Read again on every use, so it always follows the player that the latest World.Build
    /// installed.
    /// </summary>
    static Inventory Inventory => Player.m_localPlayer.GetInventory();

    public static string Run(string line)
    {
        // Dropping empty entries keeps runs of spaces from making empty words; a blank line gives
        // no words and an empty reply.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        try
        {
            // A missing argument reaches Word, which throws an ArgumentException, so it ends in
            // the catch below.
            switch (words[0])
            {
                case "give": return Give(words);
                // An empty inventory joins to an empty string.
                case "inv": return string.Join("\n", Inventory.GetAllItems().Select(Describe));
                // Passes the raw rest of the line after the command word instead of the split
                // words, so a value keeps its inner spaces: "set A/B=x y" gives "A/B=x y".
                case "set": return Set(line.Substring(line.IndexOf("set", StringComparison.Ordinal) + 3).Trim());
                case "tab": return Tab(Word(words, 1));
                case "list": return "sacrifice list:" + string.Concat(EnchantingUIController.GetSacrificeItems().Select(row => "\n" + Describe(row.Item)));
                case "select": return Select(words.Skip(1));
                // Acts on whatever the last select put into SelectedItems and reports the
                // inventory difference.
                case "sacrifice": return Changes(World.Ui.SacrificeItems);
                // The rarity word is matched ignoring case, so "rare" and "Rare" both work.
                case "enchant": return Service(words, item => EnchantingUIController.Enchant(item, Enum.Parse<ItemRarity>(Word(words, 2), true)));
                case "augment": return Service(words, item => EnchantingUIController.Augment(item, Effect(words)));
                case "identify": return Service(words, EnchantingUIController.Identify);
                case "rune": return Service(words, item => EnchantingUIController.Rune(item, Effect(words)));
                case "temper": return Service(words, item => EnchantingUIController.Temper(item, Effect(words)));
                case "disenchant": return Service(words, EnchantingUIController.Disenchant);
                case "recycle": return Recycle(Word(words, 1), Slot(Word(words, 2)));
                // Passes the item's own quality, so the tooltip is for the item as it stands.
                case "hover": { ItemDrop.ItemData item = Slot(Word(words, 1)); return ItemDrop.ItemData.GetTooltip(item, item.m_quality, false); }
                default: return "Unknown command: " + words[0];
            }
        }
        catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is OverflowException)
        {
            return "Bad command: " + ex.Message;
        }
    }

    /// <summary>
    /// For example, a bare "give" throws "missing argument 1".
    /// </summary>
    static string Word(string[] words, int index) => index < words.Length ? words[index] : throw new ArgumentException("missing argument " + index);

    /// <summary>An item by the 1-based slot number that inv shows.</summary>
    static ItemDrop.ItemData Slot(string text)
    {
        // With 5 items, "1" is the first and "5" is the last, while "0" or "6" throws. Numbers
        // shift whenever an earlier item leaves the inventory.
        int slot = int.Parse(text, CultureInfo.InvariantCulture);
        return slot >= 1 && slot <= Inventory.GetAllItems().Count ? Inventory.GetAllItems()[slot - 1] : throw new ArgumentException("no slot " + slot);
    }

    /// <summary>The share of a recipe that the recyclers give back natively.</summary>
    const float RecycleShare = 0.5f;

    static string Recycle(string recycler, ItemDrop.ItemData item)
    {
        // The recycler is chosen before anything runs, so an unknown name throws with the
        // inventory untouched. Both recyclers receive the same share.
        Action run = recycler == "trash" ? () => MidgardPlus.Content.TrashAndRecycle.Recycle(Player.m_localPlayer, item, RecycleShare)
            : recycler == "native" ? () => SeneaLUI.Recycle.NativeRecycler.Take(Player.m_localPlayer, item, RecycleShare)
            : throw new ArgumentException("no recycler " + recycler);
        string changes = Changes(run);
        // If the same item is still listed afterwards, the report says so ahead of the count
        // changes.
        return Inventory.GetAllItems().Contains(item) ? "the item stayed\n" + changes : changes;
    }

    /// <summary>
    /// The third word is the effect number, passed on as given.
    /// </summary>
    static int Effect(string[] words) => int.Parse(Word(words, 2), CultureInfo.InvariantCulture);

    /// <summary>Runs an enchanting service on the item in the slot: what came of it, the item, and what it charged and gave.</summary>
    static string Service(string[] words, Func<ItemDrop.ItemData, string> service)
    {
        // The slot is resolved before Changes starts, so a bad slot throws before any service
        // runs.
        ItemDrop.ItemData item = Slot(Word(words, 1));
        string outcome = "";
        // The outcome is captured inside the lambda so that Changes can bracket the call. Whatever
        // leaves the inventory is the fee, hence the "charged" label.
        string changes = Changes(() => outcome = service(item), "charged");
        // Describe runs after the service, so it shows the item's new state.
        return outcome + "\n" + Describe(item) + "\n" + changes;
    }

    static string Name(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name);

    static string Describe(ItemDrop.ItemData item)
    {
        // The position is found again in the current inventory, so it matches the slot numbers. An
        // item no longer listed gets 0, as in "0. 1 x Iron sword q1".
        var text = (Inventory.GetAllItems().IndexOf(item) + 1) + ". " + item.m_stack + " x " + Name(item) + " q" + item.m_quality;
        MagicItem magic = item.GetMagicItem();
        if (magic != null)
        {
            text += " " + magic.Rarity + " effects=" + magic.Effects.Count;
            // Each list is shown only when it has entries, for example " augmented=0,2".
            if (magic.AugmentedEffectIndices.Count > 0) text += " augmented=" + string.Join(",", magic.AugmentedEffectIndices);
            if (magic.TemperedEffectIndices.Count > 0) text += " tempered=" + string.Join(",", magic.TemperedEffectIndices);
            if (magic.Sockets.Count > 0) text += " sockets=" + string.Join(",", magic.Sockets);
            if (magic.Unidentified) text += " unidentified";
        }
        if (item.m_equipped) text += " equipped";
        if (ItemFavorites.IsProtected(item)) text += " favorite";
        return text;
    }

    static string Give(string[] words)
    {
        // words[1] exists at this point because Word has already checked it.
        GameObject prefab = ObjectDB.instance.GetItemPrefab(Word(words, 1)) ?? throw new ArgumentException("no prefab " + words[1]);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        // The drop prefab is set on the clone itself.
        item.m_dropPrefab = prefab;
        MagicItem magic = null;
        // The magic data is created only on the first magic option, with three default effects, so
        // an item given without such options goes to SetMagicItem as null. For example, "give
        // SwordIron rarity=rare tempered=1" gives a Rare item with effects 1 to 3 and tempered=1.
        MagicItem Magic() => magic ??= new MagicItem { Effects = { "effect 1", "effect 2", "effect 3" } };
        // A comma list such as "0,2" becomes [0, 2]. An empty value makes int.Parse throw
        // FormatException.
        List<int> Indices(string value) => value.Split(',').Select(i => int.Parse(i, CultureInfo.InvariantCulture)).ToList();
        bool favorite = false;
        foreach (string option in words.Skip(2))
        {
            // Splitting into at most two parts keeps any later '=' inside the value, and a bare
            // option like "equipped" gets an empty value.
            string[] pair = option.Split('=', 2);
            string value = pair.Length > 1 ? pair[1] : "";
            switch (pair[0])
            {
                case "q": item.m_quality = int.Parse(value, CultureInfo.InvariantCulture); break;
                case "rarity": Magic().Rarity = Enum.Parse<ItemRarity>(value, true); break;
                // "effects=2" replaces the defaults with "effect 1" and "effect 2", and
                // "effects=0" leaves the list empty. A negative count makes Enumerable.Range throw
                // an ArgumentOutOfRangeException, which Run catches.
                case "effects": Magic().Effects = Enumerable.Range(1, int.Parse(value, CultureInfo.InvariantCulture)).Select(i => "effect " + i).ToList(); break;
                case "augmented": Magic().AugmentedEffectIndices = Indices(value); break;
                case "tempered": Magic().TemperedEffectIndices = Indices(value); break;
                // Each gem name must be a registered prefab, or the whole give command fails
                // before anything is added.
                case "sockets": Magic().Sockets = value.Split(',').Select(gem => ObjectDB.instance.GetItemPrefab(gem) != null ? gem : throw new ArgumentException("no prefab " + gem)).ToList(); break;
                case "unidentified": Magic().Unidentified = true; break;
                case "equipped": item.m_equipped = true; break;
                case "favorite": favorite = true; break;
                default: throw new ArgumentException("unknown option " + option);
            }
        }
        // magic is still null here when no magic option was given.
        item.SetMagicItem(magic);
        // The favorites set holds this item object, so it is added before the item goes into the
        // inventory.
        if (favorite) ItemFavorites.Favorites.Add(item);
        Inventory.AddItem(item);
        // AddItem may not list this object itself, for example when it joins an existing stack.
        // The reply then describes the first item that shares its shared data.
        return Describe(Inventory.GetAllItems().Contains(item) ? item : Inventory.GetAllItems().First(i => i.m_shared == item.m_shared));
    }

    static string Set(string assignment)
    {
        // The format is SECTION/KEY=VALUE. In "Recycling/Share=0.5" the slash is at 9 and the '='
        // is at 15, so the key runs from 10 for 5 characters, giving "Share".
        int slash = assignment.IndexOf('/'), equals = assignment.IndexOf('=');
        // Rejects a missing slash, a missing '=' (index -1), and an '=' that comes before the
        // slash.
        if (slash < 0 || equals < slash) throw new ArgumentException("use set SECTION/KEY=VALUE");
        string section = assignment.Substring(0, slash), key = assignment.Substring(slash + 1, equals - slash - 1);
        var entry = Host.Plugin.Config.Find(section, key) ?? throw new ArgumentException("no setting " + section + "/" + key);
        // The text is converted to the entry's own type using the invariant culture, so "0.5"
        // becomes a float with a dot in any locale. Text that cannot convert throws a
        // FormatException.
        entry.BoxedValue = Convert.ChangeType(assignment.Substring(equals + 1), entry.SettingType, CultureInfo.InvariantCulture);
        // Reads the value back instead of echoing the input, so the reply shows what the entry
        // actually holds.
        return section + "/" + key + "=" + entry.BoxedValue;
    }

    static string Tab(string mode)
    {
        // Deactivating first means the mode is set before the panel is activated again, so
        // activation happens with the new tab in place.
        World.Ui.gameObject.SetActive(false);
        if (mode == "close") return "enchanting closed";
        // An unknown tab throws after the panel was already deactivated, so it stays closed.
        World.Ui._sacrificeMode = mode == "sacrifice" ? SacrificeUI.SacrificeMode.Sacrifice : mode == "identify" ? SacrificeUI.SacrificeMode.Identify : throw new ArgumentException("no tab " + mode);
        World.Ui.gameObject.SetActive(true);
        return "enchanting open: " + mode;
    }

    static string Select(IEnumerable<string> picks)
    {
        // Each select replaces the whole selection. A pick that throws partway leaves the earlier
        // picks in place, and the panel is not notified.
        World.Ui.SelectedItems.Clear();
        foreach (string pick in picks)
        {
            // "3*5" means five of slot 3, and "3" means one. The count must lie between 1 and that
            // item's stack.
            string[] parts = pick.Split('*');
            ItemDrop.ItemData item = Slot(parts[0]);
            int count = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 1;
            if (count < 1 || count > item.m_stack) throw new ArgumentException("count " + count + " outside 1.." + item.m_stack);
            World.Ui.SelectedItems.Add(Tuple.Create(item, count));
        }
        // The panel is told only once, after all picks are in, and then Preview is read for the
        // totals.
        World.Ui.OnSelectedItemsChanged();
        return "preview: " + Totals(World.Ui.Preview.Select(row => row.Item));
    }

    /// <summary>Amounts summed by name, in first-seen order.</summary>
    static string Totals(IEnumerable<ItemDrop.ItemData> items)
    {
        // GroupBy keeps keys in first-seen order. Rows of 3 Magic dust, 1 Magic shard and 3 Magic
        // dust give "6 x Magic dust, 1 x Magic shard". Prefabs sharing a display name merge.
        var totals = items.GroupBy(Name).Select(g => g.Sum(i => i.m_stack) + " x " + g.Key).ToList();
        return totals.Count == 0 ? "nothing" : string.Join(", ", totals);
    }

    /// <summary>Runs an action and says what left the inventory and what came in.</summary>
    static string Changes(Action action, string removedLabel = "removed")
    {
        Dictionary<string, int> before = Counts();
        action();
        Dictionary<string, int> after = Counts();
        // Works over the names present before or after the action and keeps only positive
        // differences for each direction. Going from Coins 100 to 80, with Magic shard absent then
        // 2, gives removed "20 x Coins" and given "2 x Magic shard".
        string Delta(Func<int, int, int> diff) => string.Join(", ", before.Keys.Union(after.Keys).Select(n => (n, d: diff(before.GetValueOrDefault(n), after.GetValueOrDefault(n)))).Where(x => x.d > 0).Select(x => x.d + " x " + x.n));
        string removed = Delta((b, a) => b - a), given = Delta((b, a) => a - b);
        // Only counts are compared, so a change that moves no stack, such as an item becoming
        // magic, reports "nothing changed".
        return removed.Length == 0 && given.Length == 0 ? "nothing changed" : removedLabel + ": " + (removed.Length > 0 ? removed : "nothing") + "\ngiven: " + (given.Length > 0 ? given : "nothing");
    }

    /// <summary>
    /// Stacks are summed across all slots under each item's localized name.
    /// </summary>
    static Dictionary<string, int> Counts() => Inventory.GetAllItems().GroupBy(Name).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));
}
