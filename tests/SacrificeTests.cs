/*
 * Checks the sacrifice tab end to end through a Session: which items are offered, the preview and
 * payout with the refund multiplier and returned sockets, and the tooltip text. It also checks
 * that the plug-in stays off beside the older plug-in and that its Harmony hooks go away on
 * disposal.
 */
using EpicLoot.Crafting;
using HarmonyLib;
using JalleRix.EpicLootSalvageRecycler;
using Xunit;

public class SacrificeTests
{
    // Crafting 40 Iron + 4 Wood at quality 3, the Rare enchant cost, two augment credits with one
    // re-augment fee and one temper credit, all doubled; the socketed Ruby comes back once.
    const string RareSword = "give SwordIron q=3 rarity=rare augmented=0,2 tempered=1 sockets=GemRuby";
    const string RareSwordReturns = "270 x Coins, 18 x Rare dust, 80 x Iron, 2 x Rare runestone, 4 x Rare shard, 8 x Wood, 1 x Ruby";

    [Fact]
    public void LoadingStaysInactiveBesideTheOldPluginAndDestroyRemovesTheHooks()
    {
        // A session opened under the older plug-in's id leaves this one inactive, so no refund is
        // offered.
        using (var old = new Session("jallerix.epicloot.sacrificerefund"))
        {
            old.Run("give SwordIron");
            Assert.False(RecyclerAPI.TryGetRefund(Player.m_localPlayer.GetInventory().GetAllItems()[12], 1, out _, out _));
        }
        var products = typeof(EnchantCostsHelper).GetMethod("GetSacrificeProducts")!;
        var session = new Session();
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(products).Owners);
        session.Dispose();
        // GetPatchInfo gives null once nothing patches the method, hence the empty fallback.
        Assert.DoesNotContain(Plugin.Guid, Harmony.GetPatchInfo(products)?.Owners ?? (IEnumerable<string>)Array.Empty<string>());
    }

    [Fact]
    public void SacrificeListLeavesOutWhatHasNoFullRefund()
    {
        using var session = new Session();
        session.Run("give SwordIron", "give ShieldBanded", "give Sausages", "give HelmetBronze rarity=magic unidentified", "give HelmetBronze equipped", "give HelmetBronze q=2");
        // Only 13 and 18 qualify: the shield, sausages, unidentified helmet and equipped helmet
        // have no full refund.
        Assert.Equal("sacrifice list:\n13. 1 x Iron sword q1\n18. 1 x Bronze helmet q2", session.Run("list"));
    }

    [Fact]
    public void PreviewShowsTheFullRefundTimesTheMultiplierPlusSockets()
    {
        using var session = new Session();
        // The select's last output line is the preview.
        Assert.Equal("preview: " + RareSwordReturns, session.Run(RareSword, "tab sacrifice", "set Refunds/Refund multiplier=2", "select 13").Split('\n').Last());
    }

    [Fact]
    public void SacrificeGivesThePreviewWithoutDoublingUntilTheModIsOff()
    {
        using var session = new Session();
        var before = Session.Stock();
        session.Run(RareSword, "tab sacrifice", "set Refunds/Refund multiplier=2", "select 13", "sacrifice");
        // The doubled preview is paid once, not doubled again, and the given sword's +1 and -1
        // cancel.
        Assert.Equal("Coins+270 DustRare+18 GemRuby+1 Iron+80 RunestoneRare+2 ShardRare+4 Wood+8", Session.Changes(before));
        before = Session.Stock();
        session.Run("set General/Enabled=false", "give SwordIron rarity=magic sockets=GemRuby", "select 14", "sacrifice");
        // With the plug-in off no crafting materials come back, only dust, shards and the gem.
        Assert.Equal("DustMagic+6 GemRuby+1 ShardMagic+2", Session.Changes(before));
    }

    [Fact]
    public void TooltipAddsTheReturnsOnlyInTheOpenSacrificeTab()
    {
        using var session = new Session();
        session.Run("give SwordIron q=2", "give ShieldBanded");
        string plain = session.Run("hover 13");
        // Split drops the tab command's line; outside the sacrifice tab the tooltip is unchanged.
        Assert.Equal(plain, session.Run("tab identify", "hover 13").Split('\n', 2)[1]);
        string open = session.Run("tab sacrifice", "hover 13", "hover 14");
        // The q2 sword returns 30 Iron and 3 Wood, while the shield gets the unavailable line
        // instead.
        Assert.Contains(plain + "\n\n<color=#ffcc66>Sacrifice returns (destroys this item)</color>\n30 × Iron\n3 × Wood\n", open);
        Assert.Contains("Full-refund sacrifice unavailable for this item.", open);
        Assert.Equal(plain, session.Run("tab close", "hover 13").Split('\n', 2)[1]);
    }
}
