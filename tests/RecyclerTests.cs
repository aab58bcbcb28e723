/*
 * Compares the recyclers with sacrifice: the trash and native recyclers must pay exactly what
 * sacrifice pays for the same item, leave protected items in place, and give other returns once
 * General/Enabled is off. RecyclerAPI.TryGetRefund is checked against stack quantities.
 */
using JalleRix.EpicLootSalvageRecycler;
using Xunit;

public class RecyclerTests
{
    const string MagicSword = "give SwordIron q=2 rarity=magic augmented=1";

    /// <summary>
    /// The given sword is item 13 and the sacrifice consumes it, so its +1 and -1 cancel and only
    /// the refund shows in the change.
    /// </summary>
    static string SacrificeRefund(Session session)
    {
        var before = Session.Stock();
        session.Run(MagicSword, "tab sacrifice", "select 13", "sacrifice", "tab close");
        return Session.Changes(before);
    }

    [Fact]
    public void TrashRecyclePaysTheSacrificeRefundAndKeepsProtectedItems()
    {
        using var session = new Session();
        string sacrificed = SacrificeRefund(session);
        var before = Session.Stock();
        session.Run(MagicSword, "recycle trash 13");
        Assert.Equal(sacrificed, Session.Changes(before));
        // The equipped, favorite and gem-socketed swords and the banded shield, which has no full
        // refund, all stay, so the message appears four times.
        Assert.Equal(4, session.Run("give SwordIron equipped", "give SwordIron favorite", "give SwordIron rarity=magic sockets=GemRuby", "give ShieldBanded",
            "recycle trash 13", "recycle trash 14", "recycle trash 15", "recycle trash 16").Split("the item stayed\nnothing changed").Length - 1);
        before = Session.Stock();
        // The four kept items hold 13 to 16, so the new sword is 17.
        session.Run("set General/Enabled=false", "give SwordIron q=2", "recycle trash 17");
        Assert.Equal("Iron+15 Wood+1", Session.Changes(before));
    }

    [Fact]
    public void NativeRecyclerPaysTheSacrificeRefundAndKeepsEquippedItems()
    {
        using var session = new Session();
        string sacrificed = SacrificeRefund(session);
        var before = Session.Stock();
        session.Run(MagicSword, "recycle native 13");
        Assert.Equal(sacrificed, Session.Changes(before));
        Assert.StartsWith("the item stayed\nnothing changed", session.Run("give SwordIron equipped", "recycle native 13").Split('\n', 2)[1]);
        before = Session.Stock();
        session.Run("set General/Enabled=false", "give SwordIron q=2", "recycle native 14");
        // The native recycler with the plug-in off returns 10 Iron, not the trash recycler's 15,
        // for the same q2 sword.
        Assert.Equal("Iron+10 Wood+1", Session.Changes(before));
    }

    [Fact]
    public void TryGetRefundMultipliesByAQuantityWithinTheStack()
    {
        using var session = new Session();
        session.Run("give Sausages rarity=magic");
        // Index 12 is the given stack, item 13.
        ItemDrop.ItemData food = Player.m_localPlayer.GetInventory().GetAllItems()[12];
        food.m_stack = 3;
        // A quantity of 3 in a stack of 3 gives three times one item's refund: 20 coins, 5 dust
        // and 1 runestone each.
        Assert.True(RecyclerAPI.TryGetRefund(food, 3, out var materials, out bool retained));
        Assert.True(retained);
        Assert.Equal("Coins=60 DustMagic=15 RunestoneMagic=3", string.Join(" ", materials.OrderBy(m => m.Key, StringComparer.Ordinal).Select(m => m.Key + "=" + m.Value)));
        // Zero, or more than the stack's 3, is refused.
        Assert.False(RecyclerAPI.TryGetRefund(food, 0, out _, out _));
        Assert.False(RecyclerAPI.TryGetRefund(food, 4, out _, out _));
    }
}
