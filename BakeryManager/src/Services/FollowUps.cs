using BakeryManager.Data;

namespace BakeryManager.Services;

public enum FollowUpKind { BalanceOwed, DatePassed, NotConfirmed, MissingDetails }

/// <summary>One call that belongs in the follow-up list, with the reason shown for it.</summary>
public record FollowUp(Order Order, FollowUpKind Kind, string Reason);

/// <summary>Derived, never stored. Only the deliberate silence (see <see
/// cref="Order.FollowUpAfter"/>) lives on the record.</summary>
public static class FollowUps
{
    /// <summary>The "later" button's window, and its undo's.</summary>
    public const int QuietDays = 3;

    /// How long a quote waits for a yes/no before the slip reminds you.
    const int QuoteWaitDays = 2;

    /// A balance becomes a reminder this long before the date.
    const int BalanceWarnDays = 2;

    public static List<FollowUp> For(IEnumerable<Order> orders)
    {
        var now = DateTime.Now;
        var today = DateTime.Today;
        var open = new List<FollowUp>();
        foreach (var order in orders)
        {
            // The later button silences everything about an order until FollowUpAfter, including a
            // missing-details note.
            if (order.Status == OrderStatus.Cancelled || order.FollowUpAfter > now) continue;
            switch (order.Status)
            {
                // The date's gone by and none of it was ever a sale.
                case OrderStatus.Enquiry:
                case OrderStatus.Quoted:
                    if (order.DueAt.Date < today)
                        open.Add(new(order, FollowUpKind.DatePassed, $"{(order.Status == OrderStatus.Quoted ? "Quote" : "Enquiry")}, never confirmed"));
                    // ...and the quote that got no answer from a client either.
                    else if ((now - ((order.Status == OrderStatus.Quoted ? order.QuotedOn : null) ?? order.CreatedAt)).TotalDays >= QuoteWaitDays)
                        open.Add(new(order, FollowUpKind.NotConfirmed, $"{(order.Status == OrderStatus.Quoted ? "Quote sent" : "Asked")} {Ago(order.Status == OrderStatus.Quoted ? order.QuotedOn ?? order.CreatedAt : order.CreatedAt)}, no answer yet"));
                    break;
                default: // Confirmed, or Done and paid short
                    // A balance shows from two days before the due date onward, and stays as long
                    // as anything is owed.
                    if (order.Balance > 0 && order.DueAt.Date <= today.AddDays(BalanceWarnDays))
                        open.Add(new(order, FollowUpKind.BalanceOwed, Ui.Money(order.Balance) + (order.DueAt.Date < today || order.Status == OrderStatus.Completed ? " still unpaid, cake already handed over" : " to collect")));
                    break;
            }
        }
        foreach (var order in orders)
        {
            // This pass also runs for cancelled orders, but only those due from today to 30 days out.
            if (order.FollowUpAfter > now || order.DueAt.Date < today || order.DueAt.Date > today.AddDays(30)) continue;
            var missing = OrderChecks.Missing(order);
            if (missing is { Count: > 0 })
                open.Add(new(order, FollowUpKind.MissingDetails, string.Join(" · ", missing)));
        }
        // Kinds sort by their enum order, so owed balances come first, then the soonest due date
        // within each kind.
        return open.OrderBy(f => f.Kind).ThenBy(f => f.Order.DueAt).ToList();
    }

    private static string Ago(DateTime since)
    {
        // Whole days, rounded down: 47 hours is "yesterday", 23 hours is "today".
        var days = (int)(DateTime.Now - since).TotalDays;
        return days switch { < 1 => "today", 1 => "yesterday", _ => $"{days} days ago" };
    }

    /// Hides an order's follow-ups for <see cref="QuietDays"/> days, with a toast whose button
    /// puts the previous date back.
    public static void Later(int orderId, Action changed)
    {
        // The previous date is read before the change so the undo can restore it, including a
        // null.
        var previous = Store.Find(orderId)?.FollowUpAfter;
        Store.Change(orderId, "followup", new FollowUpRequest(DateTime.Now.AddDays(QuietDays)));
        changed();
        Ui.Toast($"Hidden for {QuietDays} days.", "Undo", () => { Store.Change(orderId, "followup", new FollowUpRequest(previous)); changed(); });
    }
}
