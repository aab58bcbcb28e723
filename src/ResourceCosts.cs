/*
 * Maps a prefab name to a cost percentage by checking comma-separated name lists in order: gold,
 * runes, shards, then tokens. Unlisted names get Materials.
 */
using System;
namespace JalleRix.EpicLootSalvageRecycler {
public sealed class ResourceCosts {
    /// <summary>
    /// Each value reaches Scale as resourcePercent, which throws outside 0 to 100.
    /// </summary>
    public int Materials = 100, Gold = 100, Runes = 100, Shards = 100, Tokens = 100;
    public string GoldPrefabs = "Coins,Gold", RunePrefabs = "RunestoneMagic,RunestoneRare,RunestoneEpic,RunestoneLegendary,RunestoneMythic,RunestoneAncient", ShardPrefabs = "ShardMagic,ShardRare,ShardEpic,ShardLegendary,ShardMythic,ShardAncient", TokenPrefabs = "ForestToken,IronBountyToken,GoldBountyToken";
    public int Percent(string prefab) { if (Contains(GoldPrefabs, prefab)) return Gold; if (Contains(RunePrefabs, prefab)) return Runes; if (Contains(ShardPrefabs, prefab)) return Shards; if (Contains(TokenPrefabs, prefab)) return Tokens; return Materials; }
    /// <summary>
    /// Names are trimmed and compared case-insensitively. A null list matches nothing, and a blank
    /// prefab throws.
    /// </summary>
    static bool Contains(string names, string prefab) { if (string.IsNullOrWhiteSpace(prefab)) throw new ArgumentException("Missing cost prefab"); foreach (var x in (names ?? "").Split(',')) if (string.Equals(x.Trim(), prefab, StringComparison.OrdinalIgnoreCase)) return true; return false; }
}
}
