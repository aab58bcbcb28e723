/*
 * Checks CostPolicy and ResourceCosts arithmetic without a game session: percent scaling with its
 * rounding and range checks, copying cost lists by field name, and mapping an item name to its
 * resource group's percent.
 */
using JalleRix.EpicLootSalvageRecycler;
using Xunit;

// Harmony patches and the plug-in's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CostRulesTests
{
    public class Cost { public string Item = ""; public int Amount; }

    [Fact]
    public void ScaleRoundsUpAndRejectsOutOfRangeInputs()
    {
        // 3 at 50% is 1.5, rounded up to 2; a second percent multiplies in, so 1 at 1% of 1% still
        // costs 1, and any zero percent gives 0.
        Assert.Equal(2, CostPolicy.Scale(3, 50));
        Assert.Equal(1, CostPolicy.Scale(1, 1, 1));
        Assert.Equal(0, CostPolicy.Scale(0, 100, 100));
        Assert.Equal(0, CostPolicy.Scale(5, 100, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => CostPolicy.Scale(-1, 50));
        Assert.Throws<ArgumentOutOfRangeException>(() => CostPolicy.Scale(1, 101));
        Assert.Throws<ArgumentOutOfRangeException>(() => CostPolicy.Scale(1, 50, 101));
    }

    [Fact]
    public void CopyCostsKeepsTheSourceShapeAndItemsAndDropsZeroRows()
    {
        var source = new List<Cost> { new Cost { Item = "Iron", Amount = 3 }, new Cost { Item = "Coins", Amount = 5 } };
        // Coins falls in the gold group, so Gold = 0 scales its row to zero and drops it, while
        // Iron at 50% becomes 2 in a new object and the source keeps its amounts.
        var copy = Assert.IsType<List<Cost>>(CostPolicy.CopyCosts(source, "Amount", 50, "Item", new ResourceCosts { Gold = 0 }));
        Assert.Equal(("Iron", 2), (Assert.Single(copy).Item, copy[0].Amount));
        Assert.NotSame(source[0], copy[0]);
        Assert.Equal(new[] { 3, 5 }, source.Select(c => c.Amount));
        // An array in gives an array out, and at 100% with no resource costs passed the amounts
        // stay as they were.
        var array = Assert.IsType<Cost[]>(CostPolicy.CopyCosts(source.ToArray(), "Amount", 100));
        Assert.Equal(new[] { 3, 5 }, array.Select(c => c.Amount));
    }

    [Fact]
    public void ResourcePercentTakesTheFirstGroupByTrimmedCaseInsensitiveName()
    {
        var resources = new ResourceCosts { Materials = 10, Gold = 20, Runes = 30, Shards = 40, Tokens = 50, RunePrefabs = "Coins, RunestoneMagic " };
        // Coins is also listed in RunePrefabs but gets the Gold percent, because the gold group is
        // matched first; a name in no group, like Iron, falls back to Materials.
        Assert.Equal(20, resources.Percent("Coins"));
        Assert.Equal(30, resources.Percent("runestonemagic"));
        Assert.Equal(40, resources.Percent("ShardRare"));
        Assert.Equal(50, resources.Percent("ForestToken"));
        Assert.Equal(10, resources.Percent("Iron"));
        Assert.Throws<ArgumentException>(() => resources.Percent(" "));
    }
}
