/*
 * Drives the enchanting services through a Session by text commands and checks the net stock
 * change each causes. Items given in a session are numbered from 13, and settings under Enchanting
 * and Resources scale what each service charges.
 */
using EpicLoot;
using Xunit;

public class EnchantingTests
{
    [Fact]
    public void ServicesChargeTheirPercentTimesTheResourcePercentButRefundsStayNative()
    {
        using var session = new Session();
        session.Run("give SwordIron", "give HelmetBronze rarity=rare unidentified", "set Enchanting/Enchant cost percent=50", "set Resources/Gold cost percent=50", "set Resources/Token cost percent=0", "set Enchanting/Identify cost percent=100");
        var before = Session.Stock();
        // The Enchant 50% and Gold 50% multiply for coins, and Token 0% leaves tokens out of the
        // charge.
        session.Run("enchant 13 rare");
        Assert.Equal("Coins-13 DustRare-3 RunestoneRare-1", Session.Changes(before));
        before = Session.Stock();
        session.Run("identify 14", "set Enchanting/Identify cost percent=40", "give HelmetBronze rarity=rare unidentified", "identify 15", "rune 13 0");
        Assert.Equal("Coins-7 HelmetBronze+1", Session.Changes(before));
        // Sacrifice still returns 50 coins for the enchanted sword though the enchant took 13,
        // since refunds stay unscaled.
        Assert.EndsWith("preview: 50 x Coins, 5 x Rare dust, 20 x Iron, 1 x Rare runestone, 2 x Wood", session.Run("tab sacrifice", "select 13"));
    }

    [Fact]
    public void ASecondAugmentPaysNoExtraFeeUntilTheFeeIsBack()
    {
        using var session = new Session();
        session.Run("give SwordIron rarity=magic");
        var before = Session.Stock();
        // The two augments together cost 10 coins and 2 dust, so 5 and 1 each, with no fee on the
        // second.
        session.Run("augment 13 0", "augment 13 1");
        Assert.Equal("Coins-10 DustMagic-2", Session.Changes(before));
        before = Session.Stock();
        // With the fee back the third augment costs 35 coins, 30 more than the bare 5, but still
        // one dust.
        session.Run("set Enchanting/Remove additional augment fee=false", "augment 13 2");
        Assert.Equal("Coins-35 DustMagic-1", Session.Changes(before));
    }

    [Fact]
    public void TemperAlwaysSucceedsWhileGuaranteedAndCanFailWhenNot()
    {
        using var session = new Session();
        // A zero roll chance makes every temper that is not guaranteed fail.
        TemperMan.SuccessChance = 0f;
        var before = Session.Stock();
        // Split drops the first output line; the guaranteed temper reports 100% and changes no
        // stock.
        Assert.StartsWith("tempered effect 1 at 100% chance\n13. 1 x Iron sword q1 Magic effects=3 tempered=1\nnothing changed", session.Run("give SwordIron rarity=magic", "temper 13 1").Split('\n', 2)[1]);
        Assert.StartsWith("temper failed", session.Run("set Enchanting/Guaranteed temper success=false", "set Enchanting/Temper cost percent=100", "temper 13 0").Split('\n', 3)[2]);
        // Only the failed temper at 100% costs anything; SwordIron+1 is the give.
        Assert.Equal("Coins-10 ShardMagic-2 SwordIron+1", Session.Changes(before));
    }

    [Fact]
    public void DisenchantAddsTheEnchantCostAndCreditsWithNoBonusAndKeepsThePlainItem()
    {
        using var session = new Session();
        var before = Session.Stock();
        Assert.Contains("disenchanted\n13. 1 x Iron sword q1\n", session.Run("give SwordIron rarity=rare augmented=0 tempered=1", "disenchant 13"));
        // SwordIron+1 shows because the disenchanted sword stays as a plain sword rather than
        // being consumed.
        Assert.Equal("Coins+95 DustRare+7 RunestoneRare+1 ShardRare+4 SwordIron+1", Session.Changes(before));
        before = Session.Stock();
        session.Run("set Enchanting/Disenchant cost percent=100", "give HelmetBronze rarity=rare", "disenchant 14");
        // At 100% the disenchant also costs a ForestToken.
        Assert.Equal("Coins+30 DustRare+5 ForestToken-1 HelmetBronze+1 RunestoneRare+1 ShardRare+2", Session.Changes(before));
    }
}
