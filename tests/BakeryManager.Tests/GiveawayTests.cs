/*
 * Covers how a Giveaway counts draw entries from an order. MatchingItems counts the cakes on lines
 * whose description holds both words of Item, whatever their case. Entries passes that count on
 * for an order that is paid in full, not free, not cancelled and created between the start and end
 * days. Each case in Entries_NoneFor changes one thing about the same paid order.
 */
using BakeryManager.Data;

namespace BakeryManager.Tests;

public class GiveawayTests
{
    /// <summary>
    /// The end day counts in full, so an order created on the evening of EndsOn still enters.
    /// </summary>
    static readonly Giveaway Mango = new() { Item = "mango chiffon", StartsOn = new(2026, 6, 1), EndsOn = new(2026, 6, 7) };

    // Two mango chiffons and a chocolate cake, paid in full, ordered on the last evening of the draw.
    static Order PaidOrder() => new()
    {
        Status = OrderStatus.Confirmed,
        CreatedAt = new DateTime(2026, 6, 7, 20, 30, 0),
        Items =
        [
            new() { Description = "Mango chiffon", Details = "6 inch", Quantity = 2, UnitPrice = 300 },
            new() { Description = "Chocolate cake", UnitPrice = 400 },
        ],
        Payments = [new() { Amount = 1000 }],
    };

    /// <summary>
    /// The mango line has quantity 2, which gives two entries; the chocolate cake adds none. The
    /// 1,000 paid covers 2 × 300 + 400.
    /// </summary>
    [Fact]
    public void Entries_OnePerMatchingCakeOfAPaidOrder() => Assert.Equal(2, Mango.Entries(PaidOrder()));

    [Theory]
    [InlineData(2.7, 2)]    // the whole cakes
    [InlineData(0.5, 1)]    // never less than one
    public void MatchingItems_CountsAQuantityByItsWholePart(double quantity, int cakes)
    {
        var order = PaidOrder();
        // A fractional quantity is cut down to its whole part, but any matching line counts at
        // least one cake.
        order.Items[0].Quantity = (decimal)quantity;
        Assert.Equal(cakes, Mango.MatchingItems(order));
    }

    /// <summary>
    /// A giveaway with no Item words matches nothing, rather than every line.
    /// </summary>
    [Fact]
    public void MatchingItems_NoneForAGiveawayWithoutWords() =>
        Assert.Equal(0, new Giveaway { StartsOn = Mango.StartsOn, EndsOn = Mango.EndsOn }.MatchingItems(PaidOrder()));

    [Theory]
    [InlineData("part paid")]
    [InlineData("free")]
    [InlineData("cancelled")]
    [InlineData("before the start")]
    [InlineData("after the end")]
    [InlineData("only one of the words")]
    public void Entries_NoneFor(string why)
    {
        var order = PaidOrder();
        switch (why)
        {
            case "part paid": order.Payments[0].Amount = 999; break;
            // With every price zero and no payments nothing is owed, yet a free order still earns
            // no entries.
            case "free": order.Items.ForEach(i => i.UnitPrice = 0); order.Payments.Clear(); break;
            case "cancelled": order.Status = OrderStatus.Cancelled; break;
            // An hour before the start day and the first moment after the end day both fall
            // outside the draw.
            case "before the start": order.CreatedAt = new DateTime(2026, 5, 31, 23, 0, 0); break;
            case "after the end": order.CreatedAt = new DateTime(2026, 6, 8); break;
            case "only one of the words": order.Items[0].Description = "Mango cake"; break;
        }
        Assert.Equal(0, Mango.Entries(order));
    }
}
