/*
 * Shows giveaways as a clickable card list and, for the selected one, a grid of matching orders
 * with their entries and status. Refresh sets the manager-only buttons, keeps or picks a
 * selection, rebuilds the cards, then fills the details. ShowSelected stores its rows in _rows,
 * and the draw, announcement and copy handlers read that list, so they act on the rows last shown.
 * Saves from the edit and spin windows go through Keep, which puts the saved giveaway back into
 * Store.Giveaways, re-sorts and refreshes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using BakeryManager.Data;
using BakeryManager.Services;
using BakeryManager.Windows;

namespace BakeryManager.Views;

public partial class GiveawaysView : UserControl, IRefreshable
{
    /// <summary>
    /// One grid row per matching order: Items is the number of matching items, Entries is what
    /// counts toward the draw (zero when skipped or unpaid), Status is the text shown.
    /// </summary>
    private record Entry(Order Order, string Customer, string OrderText, string Placed, int Items, int Entries, string Status);

    /// <summary>
    /// Id of the shown giveaway; null or an id no longer in the store makes Selected null.
    /// </summary>
    private int? _selectedId;
    /// <summary>
    /// Built by ShowSelected for the selected giveaway and reused by the draw, announce and copy
    /// handlers without recomputing.
    /// </summary>
    private List<Entry> _rows = [];

    public GiveawaysView() => InitializeComponent();

    /// <summary>
    /// Looked up in Store.Giveaways on every read, so a giveaway replaced by Keep or removed by
    /// Delete is never held here.
    /// </summary>
    private Giveaway? Selected => Store.Giveaways.FirstOrDefault(g => g.Id == _selectedId);

    public void Refresh()
    {
        NewButton.Visibility = ManageButtons.Visibility = DrawButton.Visibility =
            Api.IsManager ? Visibility.Visible : Visibility.Collapsed;
        // A missing or stale selection falls back to the first giveaway, which after Keep's sort
        // is the one with the latest start; an empty store leaves it null.
        if (Selected is null)
            _selectedId = Store.Giveaways.FirstOrDefault()?.Id;
        BuildList();
        ShowSelected();
    }

    /// <summary>
    /// A one-day giveaway shows a single full date; otherwise the year appears only on the end
    /// date.
    /// </summary>
    private static string Dates(Giveaway g) => g.StartsOn.Date == g.EndsOn.Date
        ? $"{g.StartsOn:d MMM yyyy}"
        : $"{g.StartsOn:d MMM} to {g.EndsOn:d MMM yyyy}";

    /// <summary>
    /// Checks run in order: a drawn winner wins over dates, the end date counts as still running,
    /// and only after it does the text say ready to draw.
    /// </summary>
    private static string State(Giveaway g)
    {
        if (g.WinnerName is not null) return "Winner: " + g.WinnerName;
        if (DateTime.Today < g.StartsOn.Date) return $"Starts {g.StartsOn:dddd d MMM}";
        return DateTime.Today <= g.EndsOn.Date ? "Running now" : "Ended: ready to draw";
    }

    /// <summary>
    /// Prefers the customer's current record in the store, then the copy on the order, else an
    /// empty name.
    /// </summary>
    private static string CustomerName(Order o) => Store.FindCustomer(o.CustomerId)?.Name ?? o.Customer?.Name ?? "";

    private void BuildList()
    {
        GiveawayList.Children.Clear();
        EmptyText.Visibility = Store.Giveaways.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Details.Visibility = Store.Giveaways.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var g in Store.Giveaways)
        {
            var selected = g.Id == _selectedId;
            var state = new TextBlock { Text = State(g), FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0) };
            // Same condition as the "Ended: ready to draw" state, so that text gets the accent
            // colour.
            if (g.WinnerName is null && DateTime.Today > g.EndsOn.Date)
                state.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            else
                state.Foreground = (System.Windows.Media.Brush)FindResource("Muted");
            var border = new Border
            {
                Background = (System.Windows.Media.Brush)FindResource("Surface"),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8),
                BorderThickness = new Thickness(selected ? 2 : 1),
                Cursor = Cursors.Hand,
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = g.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                        new TextBlock { Text = Dates(g), Foreground = (System.Windows.Media.Brush)FindResource("Muted"), FontSize = 12.5 },
                        state,
                    },
                },
            };
            border.SetResourceReference(Border.BorderBrushProperty, selected ? "Accent" : "Line");
            AutomationProperties.SetName(border, g.Name);
            // Rebuilding the whole list moves the thicker accent border to the clicked card.
            border.MouseLeftButtonUp += (_, _) => { _selectedId = g.Id; BuildList(); ShowSelected(); };
            GiveawayList.Children.Add(border);
        }
    }

    private void ShowSelected()
    {
        var giveaway = Selected;
        // With no selection the details keep their old content; BuildList already hides them when
        // the list is empty.
        if (giveaway is null) return;
        NameText.Text = giveaway.Name;
        RuleText.Text = $"Prize: {giveaway.Prize ?? "not set yet"}.\n" +
            $"Orders placed {Dates(giveaway)} with an item matching \"{giveaway.Item}\" get one entry for each " +
            "such item, once the order is paid in full.";
        // Only orders with at least one matching item appear; a skipped customer's orders still
        // show, with zero entries.
        _rows = Store.Orders
            .Select(o => new { Order = o, Matches = giveaway.MatchingItems(o) })
            .Where(m => m.Matches > 0)
            .Select(m =>
            {
                var skipped = giveaway.SkippedCustomerIds.Contains(m.Order.CustomerId);
                var entries = skipped ? 0 : giveaway.Entries(m.Order);
                // Winner status is checked first, then skipped, then counting; anything left is an
                // unpaid order.
                var status = m.Order.Id == giveaway.WinnerOrderId ? "🎁 Winner"
                    : skipped ? "Passed over by a redraw"
                    : entries > 0 ? "Counts"
                    : "Not paid in full yet (" + Ui.Money(m.Order.Balance) + " to pay)";
                return new Entry(m.Order, CustomerName(m.Order), $"#{m.Order.Id}",
                    $"{m.Order.CreatedAt:d MMM, HH:mm}", m.Matches, entries, status);
            })
            .OrderByDescending(r => r.Entries > 0)
            .ThenBy(r => r.Order.CreatedAt)
            .ToList();
        Grid.ItemsSource = _rows;

        var counting = _rows.Where(r => r.Entries > 0).ToList();
        // Unpaid rows are found by the "Not paid" prefix of the status text above, so that wording
        // must stay in step.
        var waiting = _rows.Count(r => r.Entries == 0 && r.Status.StartsWith("Not paid"));
        EntriesSummary.Text = _rows.Count == 0 ? "No orders match yet."
            : $"{counting.Sum(r => r.Entries)} entries from {counting.Select(r => r.Order.CustomerId).Distinct().Count()} customers." +
              (waiting > 0 ? $" {waiting} more {(waiting == 1 ? "order matches" : "orders match")} but {(waiting == 1 ? "isn't" : "aren't")} paid in full yet." : "");

        var drawn = giveaway.WinnerName is not null;
        AnnounceButton.Visibility = OpenWinnerButton.Visibility = drawn ? Visibility.Visible : Visibility.Collapsed;
        WinnerBox.Visibility = drawn ? Visibility.Visible : Visibility.Collapsed;
        // DrawnAt is assumed set whenever WinnerName is set; .Value throws if a winner has no draw
        // time.
        WinnerText.Text = drawn ? $"🎁 Winner: {giveaway.WinnerName} (order #{giveaway.WinnerOrderId}), drawn {giveaway.DrawnAt:d MMM yyyy}, {Prefs.Time(giveaway.DrawnAt!.Value)} by {giveaway.DrawnBy}." : "";
        DrawButton.Content = drawn ? "Draw again" : "Draw a winner";
    }

    /// <summary>Keep the list current: edit one, or add one sorted by start date.</summary>
    private void Keep(Giveaway saved)
    {
        // Removing by id and then appending covers both a new and an edited giveaway; the list
        // ends up newest start first.
        Store.Giveaways = Store.Giveaways
            .Where(g => g.Id != saved.Id).Append(saved).OrderByDescending(g => g.StartsOn).ToList();
        _selectedId = saved.Id;
        Refresh();
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (GiveawayWindow.Edit(null, Window.GetWindow(this)) is { } saved) Keep(saved);
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } g && GiveawayWindow.Edit(g, Window.GetWindow(this)) is { } saved) Keep(saved);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } g || !Ui.Confirm("Delete the giveaway \"" + g.Name + "\"? The orders aren't changed.")) return;
        // The server call comes before the local removal, so a failing Delete leaves the store
        // unchanged.
        Api.Delete($"api/giveaways/{g.Id}");
        Store.Giveaways = Store.Giveaways.Where(x => x.Id != g.Id).ToList();
        _selectedId = null;
        Refresh();
    }

    private void Draw_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } g) return;
        // Drawing before the end date needs one confirmation; redrawing needs a separate one.
        if (g.WinnerName is null && DateTime.Today <= g.EndsOn.Date &&
            !Ui.Confirm($"The giveaway runs until {g.EndsOn:dddd d MMMM}. Draw a winner now anyway?")) return;
        if (g.WinnerName is not null &&
            !Ui.Confirm($"Draw again? {g.WinnerName} is passed over and won't be drawn again (for example, if they couldn't be reached)."))
            return;

        // The current winner's customer is left out of this draw, and each remaining customer
        // becomes one entrant weighted by the sum of their entries, e.g. orders with 2 and 3
        // entries give weight 5.
        var passedOver = g.WinnerOrderId is { } winnerOrderId ? Store.Find(winnerOrderId)?.CustomerId : null;
        var entrants = _rows.Where(r => r.Entries > 0 && r.Order.CustomerId != passedOver)
            .GroupBy(r => r.Order.CustomerId)
            .Select(c => new SpinWindow.Entrant(c.Key, c.First().Customer, c.Sum(r => r.Entries)))
            .ToList();
        // Uses _rows, so customers the selected giveaway skips are already at zero entries and
        // drop out here.
        if (entrants.Count == 0) { Ui.Info("No paid orders count yet, so there's nobody to draw."); return; }

        // A null result means the spin was cancelled and nothing is saved.
        if (SpinWindow.Spin(g, entrants, Window.GetWindow(this)) is not { } saved) return;
        Keep(saved);
        // The toast action copies the announcement; by then Keep has refreshed _rows and the
        // selection.
        Ui.Toast($"🎉 The winner is {saved.WinnerName}!", "Copy announcement", () => Announce_Click(this, new RoutedEventArgs()));
    }

    private void Announce_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { WinnerName: { } winner } g) return;
        // Totals come from the rows on screen and match the summary line's counting.
        var counting = _rows.Where(r => r.Entries > 0).ToList();
        Clipboard.SetText(
            $"🎉 We have a winner! 🎉\n\n" +
            $"Congratulations {winner}, you've won {g.Prize ?? "our giveaway"}!\n\n" +
            $"Thank you to everyone who took part in our {g.Name}: {counting.Select(r => r.Order.CustomerId).Distinct().Count()} customers " +
            $"and {counting.Sum(r => r.Entries)} entries. We'll message the winner directly. 💕");
        Ui.Toast("Announcement copied. Paste it into Instagram.");
    }

    private void CopyEntries_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } g) return;
        // Entries are summed per customer, listed most entries first and then by name.
        var lines = _rows.Where(r => r.Entries > 0)
            .GroupBy(r => r.Order.CustomerId).Select(c => (Customer: c.First().Customer, Entries: c.Sum(r => r.Entries)))
            .OrderByDescending(c => c.Entries).ThenBy(c => c.Customer)
            .Select(c => $"{c.Customer}: {c.Entries} {(c.Entries == 1 ? "entry" : "entries")}");
        Clipboard.SetText(g.Name + ", entries\n\n" + string.Join("\n", lines));
        Ui.Toast("Entries list copied.");
    }

    private void OpenWinner_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when there is no winner order or the order is no longer in the store.
        if (Selected?.WinnerOrderId is not { } id || Store.Find(id) is null) return;
        // Refreshes only when the order window reports a save, since a payment can change entries.
        if (OrderWindow.Edit(id, null, Window.GetWindow(this))) Refresh();
    }

    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking a row opens its order; a save triggers the same refresh.
        if (Grid.SelectedItem is Entry row && OrderWindow.Edit(row.Order.Id, null, Window.GetWindow(this))) Refresh();
    }
}
