using System;
using System.Collections.Generic;
using System.Linq;
using BakeryManager.Data;

namespace BakeryManager.Services;

/// <summary>
/// Cost price per size, memorised once and used everywhere after that.
///
/// This supersedes the per-order Recipe Cost line item: instead of typing what
/// flour, tubs and fuel cost every time, the bakery keeps a small list here --
/// "6 inch, chocolate, cardboard -> R 340" -- and the app looks the rule up when
/// it needs a cost.
///
/// A row always names a size; flavour and packaging may be left blank.
/// A row that leaves a part blank matches whatever the order has there.
/// That is what lets ONE rule stand for "any chocolate 6 inch", covering every
/// packaging colour, so the bakery types a size once rather than once per tin.
/// When several rows match, the most specific one wins: an exact row beats the
/// same size with a blank packaging, which beats one with everything blank.
/// </summary>
public static class PriceBook
{
    /// <summary>
    /// A live view of Store.Prices; Reload replaces what it returns.
    /// </summary>
    public static List<PriceEntry> Entries => Store.Prices;
    public static void Reload() => Store.ReloadPrices();

    /// <summary>
    /// The rule that applies to a specification, or null if nothing covers it.
    /// </summary>
    public static PriceEntry? Find(string? size, string? flavor, string? packaging)
        => Find(Entries, size, flavor, packaging);

    /// <summary>
    /// The most specific matching row: the size must be the same, and a blank
    /// flavour or packaging matches anything. A named flavour counts for more
    /// than a named packaging, so an exact row wins, then flavour only, then
    /// packaging only, then size only. Null when there is no size.
    /// </summary>
    public static PriceEntry? Find(IEnumerable<PriceEntry> entries, string? size, string? flavor, string? packaging)
    {
        if (string.IsNullOrWhiteSpace(size)) return null;

        // Case- and space-insensitive, so "6 Inch " matches "6 inch".
        static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
        static bool Wildcard(string? s) => string.IsNullOrWhiteSpace(s);

        return entries
            .Where(e => Same(e.Size, size)
                        && (Wildcard(e.Flavor) || Same(e.Flavor, flavor))
                        && (Wildcard(e.Packaging) || Same(e.Packaging, packaging)))
            .OrderByDescending(e => (Wildcard(e.Flavor) ? 0 : 2) + (Wildcard(e.Packaging) ? 0 : 1))
            .FirstOrDefault();
    }

    /// <summary>
    /// What this order's recipe costs according to the book, or null if the book
    /// has nothing for it.
    /// </summary>
    public static decimal? CostOf(Order order, List<PriceEntry> entries)
        => Find(entries, order.Size, order.Flavor, order.Packaging)?.Cost;

    /// <summary>
    /// Start the book from what was already sold -- done once, after upgrading --
    /// so nobody has to sit down and type every size.
    ///
    /// Only orders due in the last six months that weren't cancelled, have a size
    /// and carry a single item of quantity one with a price above zero. A combination
    /// seen fewer than three times is not trusted, one already in the book is left
    /// alone, and otherwise the most common price wins (the higher one on a tie).
    /// Returns how many rows were added.
    /// </summary>
    public static int SuggestFromHistory()
    {
        var since = DateTime.Today.AddMonths(-6);
        var raw = Store.Orders
            .Where(o => o.DueAt >= since && o.Status != OrderStatus.Cancelled && o.Size is not null)
            .Where(o => o.Items.Count == 1 && o.Items[0].Quantity == 1 && o.Items[0].UnitPrice > 0)
            .ToList();

        var have = Entries;
        var added = new List<PriceEntry>();
        foreach (var group in raw.GroupBy(o => (Norm(o.Size), Norm(o.Flavor), Norm(o.Packaging))))
        {
            // Fewer than three orders are skipped; a null size cannot happen here since such
            // orders were filtered out, but the check keeps Size non-null.
            if (group.Count() < 3 || group.Key.Item1 is null) continue;   // too few to trust
            // This Same treats null and blank as equal, so a blank-flavour row in the book counts
            // as the same combination as a null key.
            if (have.Any(e => Same(e.Size, group.Key.Item1) && Same(e.Flavor, group.Key.Item2) && Same(e.Packaging, group.Key.Item3)))
                continue;   // already in the book

            // Most frequent unit price wins; on a tie the higher price wins, e.g. prices 300, 300,
            // 340, 340 give 340.
            var price = group.GroupBy(o => o.Items[0].UnitPrice)
                             .OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key)
                             .First().Key;
            added.Add(new PriceEntry { Size = group.Key.Item1, Flavor = group.Key.Item2, Packaging = group.Key.Item3, Price = price });
        }

        if (added.Count > 0)
            Api.Post<object>("api/prices/many", added);
        // Reloaded even when nothing was added, so the book always reflects the server afterwards.
        Reload();
        return added.Count;
    }

    private static string? Norm(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    private static bool Same(string? a, string? b) => string.Equals(a?.Trim() ?? "", b?.Trim() ?? "", StringComparison.OrdinalIgnoreCase);

}
