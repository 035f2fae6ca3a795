/*
 * Pins CakeOptions helpers and Order.LocationRank to fixed cases: spotting big cakes, reading
 * clock or am/pm times, offering often-used values, ranking places and taking a list's spelling.
 */
using System.Globalization;
using BakeryManager.Data;

namespace BakeryManager.Tests;

public class CakeOptionsTests
{
    [Theory]
    [InlineData("6 inch", "", "Two tier wedding cake", "Wedding cake")]   // the word may sit in an item
    [InlineData("1 kg", "", "", "1 kg cake")]
    [InlineData("", "3 Pounds chocolate", "", "3 pounds cake")]
    [InlineData("1.5 pound", "", "", null)]
    [InlineData("6 inch", "", "2 kg of fruit", null)]                      // a weight counts only in size or title
    public void BigCake_NamesACakeThatNeedsMore(string size, string title, string item, string? bigCake)
    {
        // One item carries the item text, so BigCake sees size, title and item description
        // together.
        var order = new Order { Size = size, Title = title, Items = [new() { Description = item }] };
        Assert.Equal(bigCake, CakeOptions.BigCake(order));
    }

    [Theory]
    [InlineData("14:30", "14:30")]
    [InlineData("2:30 PM", "14:30")]
    [InlineData("2pm", "14:00")]
    [InlineData("1.02:00", null)]   // more than a day
    [InlineData("soon", null)]
    public void TryParseTime_ReadsAClockOrAmPm(string text, string? time)
    {
        var ok = CakeOptions.TryParseTime(text, out var read);
        // A null expected time means the text must be rejected.
        Assert.Equal(time is not null, ok);
        if (ok) Assert.Equal(TimeSpan.Parse(time!, CultureInfo.InvariantCulture), read);
    }

    [Fact]
    public void WithUsed_OffersWhatWasUsedThreeTimes()
    {
        string[] used = ["Mango", "mango ", " Mango", "Lemon", "Lemon", "6 inch", "6 inch", "6 inch",
                         "Cash", "Cash", "Cash", "Pistachio", "Pistachio", "Pistachio", "Pistachio", "Vanilla"];

        // The three Mango entries differ only in case and spaces and still count as one value; the
        // expected list adds Pistachio before Mango and leaves out Lemon, Vanilla, 6 inch and
        // Cash.
        Assert.Equal([.. CakeOptions.Flavors, "Pistachio", "Mango"], CakeOptions.WithUsed(CakeOptions.Flavors, used));
    }

    /// <summary>
    /// With no zone, a delivery order ranks 7 and a pick-up 8, after every named place.
    /// </summary>
    [Theory]
    [InlineData(" pick up ", true, 0)]      // a pick-up zone wins over the delivery flag
    [InlineData("Male", true, 3)]
    [InlineData("Villingili", true, 6)]     // a place not on the list comes after the zones
    [InlineData(null, true, 7)]
    [InlineData(null, false, 8)]
    public void LocationRank_SortsAsTheBakeryListsPlaces(string? zone, bool delivery, int rank) =>
        Assert.Equal(rank, new Order { Zone = zone, IsDelivery = delivery }.LocationRank);

    /// <summary>
    /// A blank value gives null rather than an empty string.
    /// </summary>
    [Theory]
    [InlineData(" red velvet ", "Red Velvet")]
    [InlineData("Mango ", "Mango")]
    [InlineData("  ", null)]
    public void Tidy_TakesTheListsSpelling(string value, string? tidy) =>
        Assert.Equal(tidy, CakeOptions.Tidy(value, CakeOptions.Flavors));
}
