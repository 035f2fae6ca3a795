using System.Globalization;

namespace BakeryManager.Data;

/// <summary>
/// The cake sheet drawn as a list. Each row is one order, and each column holds what that order
/// already carries. The description is what the order says for itself.
/// </summary>
public static class SheetLayout
{
    public const int Number = 1, Day = 2, Date = 3, Payee = 4, Paid = 5, Mvr = 6, Usd = 7, Method = 8, Shape = 9, Size = 10,
        Packaging = 11, Flavor = 12, Description = 13, Text = 14, Reference = 15, Slip = 16, Zone = 17, Time = 18,
        Address = 19, Color = 20, Phone = 22, OrderNo = 23, AppKey = 24;

    /// <summary>Green when an order is entirely paid, orange when part is paid</summary>
    public const string PaidGreen = "#93C47D", PartPaidOrange = "#F6B26B";

    /// <summary>The heading the sheet puts over each month</summary>
    public static string MonthName(DateTime day) => day.ToString("MMM yy", CultureInfo.InvariantCulture).ToUpperInvariant();

    /// <summary>
    /// Null leaves the cell uncoloured, so an order with nothing paid gets no colour at all.
    /// </summary>
    public static string? PayeeColor(Order o) => !Giveaway.PaidInFull(o) ? o.Paid > 0 ? PartPaidOrange : null : PaidGreen;

    /// <summary>One cell per column, in column order, for this order alone</summary>
    public static object?[] Row(Order o, Customer? customer)
    {
        // The row is as long as Columns, and Set writes to column - 1, so the column constants
        // count from 1 and each must stay within Columns.Length.
        var row = new object?[Columns.Length];
        var paidInFull = Giveaway.PaidInFull(o);

        /* Blank text leaves the cell empty, and other text is trimmed and kept from reading as a
         * formula */
        void Set(int column, object? value) => row[column - 1] = value is string s && string.IsNullOrWhiteSpace(s) ? null : value is string t ? AsText(t.Trim()) : value;

        // Only the date part is kept here, and the time of day goes to the Time column.
        Set(Date, o.DueAt.Date);
        Set(Payee, customer?.Name);
        Set(Paid, paidInFull ? "✔" : null);
        Set(Mvr, o.Total != 0 ? o.Total : null);
        // Only a positive USD amount is written, so zero or a negative amount leaves the cell
        // blank.
        Set(Usd, o.PaidUsd is > 0 and var usd ? usd : null);
        // Shows the method of the largest payment, and an order with no payments leaves the cell
        // empty.
        Set(Method, o.Payments.OrderByDescending(p => p.Amount).FirstOrDefault()?.Method.ToString());
        Set(Shape, o.Shape);
        Set(Size, o.Size);
        Set(Packaging, o.Packaging);
        Set(Flavor, o.Flavor);
        Set(Description, DescriptionOf(o, paidInFull));
        Set(Text, o.CakeText);
        /* Each word once, the kinds held in the order they are drawn, whatever order the
         * photographs were saved in */
        Set(Reference, string.Join(' ', new[] { ImageKind.Reference, ImageKind.Print, ImageKind.Other }.Where(k => o.Images.Any(i => i.Kind == k))));
        Set(Slip, o.Images.Any(i => i.Kind == ImageKind.Slip) ? "Slip" : null);
        Set(Zone, string.IsNullOrWhiteSpace(o.Zone) ? null : o.Location);
        // A TimeSpan is turned into a fraction of a day by ForGoogle, so 18:00 becomes 0.75.
        Set(Time, o.DueAt.TimeOfDay);
        Set(Address, o.DeliveryAddress);
        Set(Color, o.Color);

        /* A number of at most fifteen plain digits goes in as a number, anything else as the text
         * it was written as */
        var phone = customer?.Phone?.Trim();
        // Only a non-empty, all-digit phone becomes a double, so "7771234" goes in as 7771234. A
        // leading zero or a '+' sign keeps it as text.
        Set(Phone, phone is [not '0', ..] and { Length: <= 15 } && phone.All(char.IsAsciiDigit)
            ? double.Parse(phone, CultureInfo.InvariantCulture) : phone);

        // An order not yet saved has no positive id and leaves the cell empty.
        Set(OrderNo, o.Id > 0 ? o.Id : null);

        /* Marks a line taken while the reader had no connection, and holds the key the phone gave
         * it */
        Set(AppKey, o.ImportKey?.StartsWith("offline:") == true ? o.ImportKey : null);

        return row;
    }

    /// <summary>
    /// Starting a cell's text with '=', '+', '-' or '@' tells the sheet it is a formula, so such
    /// text is led by an apostrophe to keep it as text
    /// </summary>
    public static string AsText(string text) => text.Length > 0 && "=+-@".Contains(text[0]) ? "'" + text : text;

    /// <summary>Days since the sheet's own Jan 0 1900, because that is the value a cell holds for a date</summary>
    private static readonly DateTime SheetsEpoch = new(1899, 12, 30);

    /// <summary>
    /// What the sheet actually stores for a value: a date and a time of day become the number of
    /// days the sheet counts them as, and an amount of money becomes a double
    /// </summary>
    public static object? ForGoogle(object? value) => value switch
    {
        DateTime d => (d - SheetsEpoch).TotalDays,
        TimeSpan t => t.TotalDays,
        decimal m => (double)m,
        _ => value,
    };

    /// <summary>
    /// 1013.5 gives "MVR 1,013.50". The invariant culture keeps the comma grouping the same on any
    /// device.
    /// </summary>
    private static string Money(decimal amount) => "MVR " + amount.ToString("#,0.00", CultureInfo.InvariantCulture);

    private static string? DescriptionOf(Order o, bool paidInFull)
    {
        var lines = new List<string>();

        /* Put forward first */
        if (!string.IsNullOrWhiteSpace(o.Flags))
            lines.Add("⚠ " + o.Flags.Trim());
        if (!string.IsNullOrWhiteSpace(o.Details))
            lines.Add(o.Details.Trim());

        /* An order with nothing to itemize carries its whole price in one part priced under its
         * own title, and repeating that title under its own price says nothing, so nothing is
         * drawn there. Only a part of a different kind says anything the table does not already */
        if (o.Items.Count > 1 || o.Items.Any(i => i.Description != o.Title && i.Description != o.CakeSummary))
            lines.AddRange(o.Items.Select(i => $"{i.Quantity:0.##} × {i.Description} ({Money(i.Amount)})"));
        if (o.DeliveryFee > 0)
            lines.Add("Delivery " + Money(o.DeliveryFee));
        if (o.Discount > 0)
            lines.Add("Discount " + Money(o.Discount));
        if (o.Refunded > 0)
            lines.Add("Refunded " + Money(o.Refunded));

        /* The paid mark already says an order is paid, so the figures are not repeated under
         * that mark - they say what is owed once it is not */
        if (!paidInFull && o.Paid > 0)
            lines.Add($"Part paid: {Money(o.Paid)} of {Money(o.Total)}, {Money(o.Balance)} to collect");
        if (o.Status == OrderStatus.Enquiry)
            lines.Add("Not confirmed yet");
        // No lines at all leaves the description cell empty rather than blank text.
        return lines.Count > 0 ? string.Join("\n", lines) : null;
    }

    /// <summary>Width in characters</summary>
    public static readonly (string Title, double Width)[] Columns =
    [
        ("  ", 3),
        ("Day", 12.6),
        ("Delivery Date", 13),
        ("Payee", 18),
        ("Paid", 5),
        ("MVR", 8),
        ("USD", 5),
        ("Method", 11),
        ("Shape", 12),
        ("Size", 13),
        ("Packaging", 13),
        ("Flavor", 15),
        ("Description", 45),
        ("Text", 40),
        ("Reference", 16),
        ("Slip", 6.5),
        ("Zone", 12),
        ("Time", 11),
        ("Address", 35),
        ("Color", 12),
        ("", 4),
        ("Contact no.", 14),
        ("Order no.", 10),
        ("App key", 12),
    ];
}
