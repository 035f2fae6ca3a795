namespace BakeryManager.Data;

/// <summary>
/// A draw among paying customers — open for a span of days, and limited to orders whose
/// items carry given words (a mango chiffon, a strawberry one).
/// </summary>
public class Giveaway
{
    public int Id { get; set; }
    public string Name { get; set; } = "";

    /// <summary>
    /// The words an order's item must carry to be in the draw — "mango" takes a mango chiffon,
    /// "strawberry" a strawberry one.
    /// </summary>
    public string Item { get; set; } = "";

    /// <summary>The giveaway itself — what is being drawn for.</summary>
    public string? Prize { get; set; }
    public DateTime StartsOn { get; set; } = DateTime.Today;
    public DateTime EndsOn { get; set; } = DateTime.Today.AddDays(7);

    /// <summary>The winner, once drawn — an order, so their number and balance stay known.</summary>
    public int? WinnerOrderId { get; set; }
    public string? WinnerName { get; set; }
    public DateTime? DrawnAt { get; set; }
    public string? DrawnBy { get; set; }

    /// <summary>The customers left out of this draw.</summary>
    public List<int> SkippedCustomerIds { get; set; } = [];

    /// <summary>
    /// Only orders that are not cancelled and were created between the start and end days, with
    /// both days included, are in the window.
    /// </summary>
    public bool InWindow(Order order) =>
        order.Status != OrderStatus.Cancelled && order.CreatedAt.Date >= StartsOn.Date && order.CreatedAt.Date <= EndsOn.Date;

    /// <summary>The cakes in one order that this draw counts for — every line whose item carries the words, counted by its quantity.</summary>
    public int MatchingItems(Order order)
    {
        // Every word must appear, in any order and ignoring case, in the description and details
        // read together; an empty Item matches nothing.
        var words = Item.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A quantity below 1, or a fraction that truncates to 0, still counts as one cake, so 2.7
        // counts 2 and 0.5 counts 1.
        return InWindow(order)
            ? words.Length == 0 ? 0
              : order.Items
                    .Where(i => words.All(w => $"{i.Description} {i.Details}".Contains(w, StringComparison.OrdinalIgnoreCase)))
                    .Sum(i => Math.Max(1, (int)i.Quantity))
            : 0;
    }

    /// <summary>
    /// An order with a total of zero never qualifies, so free orders cannot enter the draw.
    /// </summary>
    public static bool PaidInFull(Order order) => order.Total > 0 && order.Balance <= 0;

    /// <summary>How many draws the order is entered for — its matching cakes where its balance is nil, nought where it is not.</summary>
    public int Entries(Order order) => PaidInFull(order) ? MatchingItems(order) : 0;
}
