using System.Globalization;

namespace BakeryManager.Data;

/// <summary>The messages a customer is sent, and what is saved for each one.</summary>
public static class CustomerMessages
{
    /// <summary>What may be written, and what each of them becomes.</summary>
    public const string Placeholders = "{name} {date} {time} {cake} {text} {total} {paid} {balance} {where} {business}";

    /// <summary>The messages a customer may be sent.</summary>
    public enum Kind { Confirm, Reminder, Ready, Balance }

    /// <summary>The message that shipped with Bakery Manager, to reset a saved one.</summary>
    public static string Default(Kind kind) => kind switch
    {
        Kind.Confirm => "Hi {name}! Your order is confirmed 🎂\n"
                      + "{cake}\n"
                      + "{date}, {time}\n"
                      + "{where}\n"
                      + "Total: {total}. Paid: {paid}. Balance: {balance}.\n"
                      + "Thank you! – {business}",

        Kind.Reminder => "Hi {name}, a reminder about your cake tomorrow, {date} at {time}. {where}. "
                       + "Balance to pay: {balance}. See you soon! – {business}",

        Kind.Ready => "Hi {name}, your cake is ready! 🎉 {where}. Balance to pay: {balance}. – {business}",

        _ => "Hi {name}, a kind reminder that {balance} is still to be paid for your cake on {date}. "
             + "Thank you! – {business}"
    };

    /// <summary>What is saved for a kind, as it is saved.</summary>
    public static string Saved(AppSettings s, Kind kind) => kind switch
    {
        Kind.Confirm => s.MessageConfirm,
        Kind.Reminder => s.MessageReminder,
        Kind.Ready => s.MessageReady,
        _ => s.MessageBalance
    };

    /// <summary>The message for an order, filled in with that order and the shop.</summary>
    public static string For(Kind kind, Order o, AppSettings s, Func<DateTime, string> time)
    {
        // A saved message that is empty or only spaces falls back to the one that shipped, so
        // clearing a message resets it.
        var text = string.IsNullOrWhiteSpace(Saved(s, kind)) ? Default(kind) : Saved(s, kind);

        // Amounts print with invariant grouping and at most two decimals, so 1234.5 becomes "MVR
        // 1,234.5" and 1200 becomes "MVR 1,200".
        string Money(decimal v) => "MVR " + v.ToString("#,0.##", CultureInfo.InvariantCulture);

        // A delivery with no address falls back to its zone; a pick-up names the shop's address on
        // one line, with its line breaks turned into commas.
        var where = o.IsDelivery
            ? "Delivery to " + (string.IsNullOrWhiteSpace(o.DeliveryAddress) ? o.Zone : o.DeliveryAddress)
            : string.IsNullOrWhiteSpace(s.Address) ? "Pick up" : "Pick up from " + s.Address.Replace("\r", "").Replace("\n", ", ");

        // The summary is preferred, and the title is used only when the summary is empty.
        var cake = o.CakeSummary.Length > 0 ? o.CakeSummary : o.Title;
        if (!string.IsNullOrWhiteSpace(o.Flags)) cake += $" ({o.Flags})";

        // Each placeholder is replaced as literal text, so an unknown one such as {foo} is left in
        // the message as it was written.
        return text
            .Replace("{name}", o.Customer.Name)
            .Replace("{date}", o.DueAt.ToString("dddd d MMMM", CultureInfo.InvariantCulture))
            .Replace("{time}", time(o.DueAt))
            .Replace("{cake}", cake)
            .Replace("{text}", o.CakeText ?? "")
            .Replace("{total}", Money(o.Total))
            .Replace("{paid}", Money(o.Paid))
            .Replace("{balance}", Money(Math.Max(o.Balance, 0)))
            .Replace("{where}", where)
            .Replace("{business}", s.BusinessName);
    }

    /// <summary>The messages the customer is sent.</summary>
    public static readonly (Kind Kind, string Name)[] All =
    [
        (Kind.Confirm, "Order confirmation"),
        (Kind.Reminder, "Reminder (the day before)"),
        (Kind.Ready, "Your cake is ready"),
        (Kind.Balance, "Balance still to pay")
    ];
}
