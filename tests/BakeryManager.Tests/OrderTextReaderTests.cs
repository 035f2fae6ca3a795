/*
 * Exercises OrderTextReader, which pulls order fields out of a pasted chat message. Read takes the
 * message, a fixed today, the choice lists, the shop's own text to ignore and any lessons learned
 * so far. Learn compares what Read found with the order that was finally saved and returns lessons
 * for a later Read, so the two are called in that order. Dates and times are resolved against the
 * fixed Wednesday, so words like tomorrow or a weekday have fixed answers.
 */
using System.Globalization;
using BakeryManager.Data;

namespace BakeryManager.Tests;

public class OrderTextReaderTests
{
    // A Wednesday.
    static readonly DateTime Today = new(2026, 6, 10);

    // The lists the quick-add form hands the reader (QuickOrderPanel.FillFromMessage).
    static readonly OrderTextReader.Choices Choices = new(CakeOptions.Sizes, CakeOptions.Shapes,
        CakeOptions.Flavors, CakeOptions.Packagings, CakeOptions.Zones);

    /// <summary>
    /// Wraps Read with the fixed today and choices, so each test states only what it varies.
    /// </summary>
    static OrderTextReader.Found Read(string message, string? own = null, IReadOnlyCollection<ReaderLesson>? lessons = null) =>
        OrderTextReader.Read(message, Today, Choices, own, lessons);

    [Fact]
    public void Read_FillsANewOrderFromAPastedMessage()
    {
        var found = Read("""
            Hi, I'd like a 6 inch chocolate cake please
            Name: Aishath
            Contact: 777 1234
            Address: H. Blue Villa, Phase 2
            Date: 14/6
            Time: 4pm
            Write "Happy Birthday Ali"
            """);

        Assert.Equal("6 inch", found.Size);
        Assert.Equal("Chocolate", found.Flavor);
        // 14/6 is read day first and stays in the current year because that day is still ahead.
        Assert.Equal(new DateTime(2026, 6, 14), found.Date);
        Assert.Equal(new TimeSpan(16, 0, 0), found.Time);
        // Spaces are dropped, leaving only the digits of the phone.
        Assert.Equal("7771234", found.Phone);
        Assert.Equal("Aishath", found.Name);
        Assert.Equal("H. Blue Villa, Phase 2", found.Address);
        Assert.Equal("Phase 2", found.Zone);
        Assert.True(found.Delivery);
        // The quoted text after Write becomes the cake text without its quotes.
        Assert.Equal("Happy Birthday Ali", found.CakeText);
    }

    [Fact]
    public void Read_FindsWhatALooseChatSaysWithoutLabels()
    {
        var found = Read("hi can i get a 8 inch 2 layer red velvet cake for tomorrow at 5, self pick up\nmy number is +960 912-3456");

        // The words 2 layer are folded into the list's 2L form of the size.
        Assert.Equal("8 inch 2L", found.Size);
        Assert.Equal("Red Velvet", found.Flavor);
        Assert.Equal(Today.AddDays(1), found.Date);
        // A bare 5 is taken as the afternoon.
        Assert.Equal(new TimeSpan(17, 0, 0), found.Time);
        // The +960 prefix, the space and the dash are stripped, leaving seven digits.
        Assert.Equal("9123456", found.Phone);
        // Saying self pick up sets the Pick up zone and turns delivery off.
        Assert.Equal("Pick up", found.Zone);
        Assert.False(found.Delivery);
    }

    [Fact]
    public void Learn_ALabelFromTheSavedOrderIsReadTheNextTime()
    {
        const string message = "Cust: Aishath\n6 inch chocolate";
        // The saved order supplies the name, which lets Learn tie the Cust label to it.
        var saved = new SavedOrder("Aishath", null, null, "Pick up", false, null, null, null);
        var lessons = OrderTextReader.Learn(message, null, Read(message), saved);

        // Without the lesson, the unknown label yields no name.
        Assert.Null(Read("Cust: Mariyam").Name);
        Assert.Equal("Mariyam", Read("Cust: Mariyam", lessons: lessons).Name);
    }

    [Fact]
    public void Learn_APlaceWhoseZoneWasMissedGivesThatZoneNextTime()
    {
        const string message = "Address: Blue Villa, Hulhumale\n6 inch chocolate";
        var read = Read(message);
        // The address's place alone maps to no zone, so the Phase 2 that was chosen on saving is
        // what Learn records for this address.
        Assert.Null(read.Zone);
        var saved = new SavedOrder("Aishath", null, "Blue Villa, Hulhumale", "Phase 2", true, null, null, null);
        var lessons = OrderTextReader.Learn(message, null, read, saved);

        // A later address that shares its opening part with the saved one gets the learned zone.
        Assert.Equal("Phase 2", Read("Address: Blue Villa", lessons: lessons).Zone);
    }

    [Fact]
    public void Read_LeavesOutTheShopsOwnWordsAndNumber()
    {
        // AppSettings.OwnWords: payment message, delivery message, phone.
        const string own = "You can pick up from our shop\nPlease transfer to BML 7730000012345\n7990000";
        const string chat = "You can pick up from our shop\nok 6 inch vanilla. 7990000 is busy, my number is 7654321";
        // The shop's own lines and number are left out, so 7990000 is not taken as the phone even
        // though it appears in the chat.
        var found = Read(chat, own);

        Assert.Equal("7654321", found.Phone);
        Assert.Equal("Pick up", found.Zone);
        // CustomerPart drops the lines that match the shop's own text, but keeps the shop number
        // where it sits inside a customer line.
        Assert.Equal("ok 6 inch vanilla. 7990000 is busy, my number is 7654321", OrderTextReader.CustomerPart(chat, own));
    }

    /// <summary>
    /// Numbers not read as dates, such as an ordinal before birthday or a count before a cake name,
    /// leave Date null.
    /// </summary>
    [Theory]
    [InlineData("cake for 3/4", "2027-04-03")]      // day first; a date already past is next year's
    [InlineData("cake for 31/2", null)]             // no such day
    [InlineData("cake on 20 june", "2026-06-20")]
    [InlineData("cake for tomorrow", "2026-06-11")]
    [InlineData("day after tomorrow at 5pm", "2026-06-12")]  // "day" with no separator is no label
    [InlineData("cake for friday", "2026-06-12")]
    [InlineData("cake on wednesday", "2026-06-10")] // today's weekday is today
    [InlineData("cake on the 25th", "2026-06-25")]
    [InlineData("cake on the 5th", "2026-07-05")]   // a day already past this month is next month's
    [InlineData("cake for my 5th birthday", null)]
    [InlineData("1 marble cake", null)]             // "marble" is no month
    public void Read_DateSaidInWords(string message, string? date) =>
        Assert.Equal(date is null ? null : DateTime.Parse(date, CultureInfo.InvariantCulture), Read(message).Date);

    [Fact]
    public void Read_AnOrdinalDayPastInDecemberIsInJanuaryOfNextYear() =>
        Assert.Equal(new DateTime(2027, 1, 5), OrderTextReader.Read("cake on the 5th", new DateTime(2026, 12, 20), Choices).Date);

    /// <summary>
    /// 12am is midnight, 13:45 is read on the 24-hour clock, and a 6 followed by an inch mark is a
    /// size rather than a time.
    /// </summary>
    [Theory]
    [InlineData("cake at 12am", "00:00")]
    [InlineData("cake at 10.30am", "10:30")]
    [InlineData("cake at 13:45", "13:45")]
    [InlineData("cake at noon", "12:00")]
    [InlineData("cake at 9", "09:00")]              // 9 to 11 as said, 1 to 8 in the afternoon
    [InlineData("Time: 10.30", "10:30")]
    [InlineData("8 inch at 6\"", null)]
    public void Read_TimeSaidInWords(string message, string? time) =>
        Assert.Equal(time is null ? null : TimeSpan.Parse(time, CultureInfo.InvariantCulture), Read(message).Time);

    [Theory]
    [InlineData("6\" double layer", "6 inch 2L")]
    [InlineData("2 pounds please", "2 pound")]
    [InlineData("a4 cake", "A4")]
    [InlineData("10 inch", "10 inch")]              // not on the list, kept as said
    public void Read_SizeSaidInWords(string message, string size) =>
        Assert.Equal(size, Read(message).Size);

    [Theory]
    [InlineData("Address: Lot 123, Male", "Male")]
    [InlineData("Address: Lot 123, Hulhumale", null)]   // not Male: a delivery whose zone is left to choose
    public void Read_ZoneOfALabelledAddress(string message, string? zone)
    {
        // Any labelled address marks the order as a delivery, even when its zone can't be told.
        var found = Read(message);
        Assert.True(found.Delivery);
        Assert.Equal(zone, found.Zone);
    }
}
