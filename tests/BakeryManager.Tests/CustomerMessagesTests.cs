/*
 * Pins down how CustomerMessages.For fills a message from an order and the shop's settings: the
 * built-in wording for each kind, a saved wording that replaces it, a blank saved wording that
 * falls back to the built-in one, and how the delivery or pickup phrase is chosen. Each test
 * builds a fresh order from Order(), so edits made in one test don't reach another. The time
 * formatter is passed in as an argument rather than read from settings.
 */
using System.Globalization;
using BakeryManager.Data;

namespace BakeryManager.Tests;

public class CustomerMessagesTests
{
    static readonly AppSettings Shop = new() { BusinessName = "Sweet Bakes" };

    // Prefs.Time with the 12-hour clock.
    static string Time(DateTime t) => t.ToString("h:mm tt", CultureInfo.InvariantCulture);

    /// <summary>
    /// A 1,200 cake plus the 50 delivery fee makes the 1,250 total the confirmation prints, and the
    /// single 300 payment leaves the 950 balance.
    /// </summary>
    static Order Order() => new()
    {
        Customer = new() { Name = "Aishath" },
        Size = "6 inch", Shape = "Round", Flavor = "Chocolate", Flags = "Eggless",
        DueAt = new DateTime(2026, 6, 14, 16, 0, 0),
        IsDelivery = true, Zone = "Phase 2", DeliveryAddress = "H. Blue Villa", DeliveryFee = 50,
        Items = [new() { Description = "6 inch Round · Chocolate", UnitPrice = 1200 }],
        Payments = [new() { Amount = 300 }],
    };

    [Fact]
    public void For_FillsTheConfirmationFromTheOrder() =>
        Assert.Equal("""
            Hi Aishath! Your order is confirmed 🎂
            6 inch Round · Chocolate (Eggless)
            Sunday 14 June, 4:00 PM
            Delivery to H. Blue Villa
            Total: MVR 1,250. Paid: MVR 300. Balance: MVR 950.
            Thank you! – Sweet Bakes
            """.ReplaceLineEndings("\n"),
            CustomerMessages.For(CustomerMessages.Kind.Confirm, Order(), Shop, Time));

    [Fact]
    public void For_TakesTheSavedWordingAndNeverAsksBelowNothing()
    {
        // Only known placeholders such as {name} and {balance} are replaced; an unknown one like
        // {foo} is left in the text as written.
        var shop = new AppSettings { BusinessName = "Sweet Bakes", MessageBalance = "{name}, {balance} left {foo}" };
        var order = Order();
        // Paying 1,300 against the 1,250 total would give a balance of minus 50, but the message
        // shows MVR 0 instead.
        order.Payments[0].Amount = 1300;

        Assert.Equal("Aishath, MVR 0 left {foo}", CustomerMessages.For(CustomerMessages.Kind.Balance, order, shop, Time));
    }

    [Fact]
    public void For_AClearedMessageGoesBackToTheOneThatShipped()
    {
        // Wording that is only whitespace counts as cleared, so the built-in ready message is
        // used.
        var shop = new AppSettings { BusinessName = "Sweet Bakes", MessageReady = "  " };

        Assert.StartsWith("Hi Aishath, your cake is ready!", CustomerMessages.For(CustomerMessages.Kind.Ready, Order(), shop, Time));
    }

    [Fact]
    public void For_TheReminderTakesTheSavedReminder()
    {
        // BusinessName is left unset here because this reminder wording uses only the name and the
        // time.
        var shop = new AppSettings { MessageReminder = "{name}, see you tomorrow at {time}" };

        Assert.Equal("Aishath, see you tomorrow at 4:00 PM", CustomerMessages.For(CustomerMessages.Kind.Reminder, Order(), shop, Time));
    }

    [Theory]
    [InlineData(true, null, "Phase 2", "Delivery to Phase 2")]  // no address: the zone
    [InlineData(false, "Lot 5\r\nHulhumale", "Pick up", "Pick up from Lot 5, Hulhumale")]
    [InlineData(false, null, "Pick up", "Pick up")]           // the shop has no address
    public void For_WhereTheCakeGoes(bool delivery, string? shopAddress, string zone, string where)
    {
        var order = Order();
        order.IsDelivery = delivery;
        order.DeliveryAddress = null;
        order.Zone = zone;
        // With the wording reduced to {where}, the output is the location phrase alone. The
        // delivery address is nulled above, so the zone or the shop's address is what shows, and a
        // shop address on two lines is joined with a comma.
        var shop = new AppSettings { Address = shopAddress, MessageConfirm = "{where}" };

        Assert.Equal(where, CustomerMessages.For(CustomerMessages.Kind.Confirm, order, shop, Time));
    }
}
