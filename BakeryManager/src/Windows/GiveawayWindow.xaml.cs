/*
 * Creates or edits one giveaway rule. Edit shows the dialog modally and returns the giveaway sent
 * back by the API, or null when the dialog is cancelled. The constructor fills the item
 * suggestions and the fields. Current builds a fresh Giveaway from the fields each time it is
 * read, and both the live match preview in Rule_Changed and Save_Click use it.
 */
using System.Windows;
using BakeryManager.Data;
using BakeryManager.Services;

namespace BakeryManager.Windows;

/// <summary>Writing or editing one giveaway rule.</summary>
public partial class GiveawayWindow : Window
{
    readonly int _id;
    Giveaway? _saved;       // what came back from saving, which we give back

    public static Giveaway? Edit(Giveaway? giveaway, Window owner)
    {
        var dialog = new GiveawayWindow(giveaway) { Owner = owner };
        // Closing or cancelling the dialog gives null, so the caller keeps what it had.
        return dialog.ShowDialog() == true ? dialog._saved : null;
    }

    GiveawayWindow(Giveaway? giveaway)
    {
        InitializeComponent();

        // Suggestions combine active item names, price flavors and price sizes, with blanks
        // dropped, duplicates removed regardless of case, and the list sorted.
        ItemBox.ItemsSource = Store.Items.Where(i => i.IsActive).Select(i => i.Name)
                                   .Concat(Store.Prices.Select(p => p.Flavor).OfType<string>())
                                   .Concat(Store.Prices.Select(p => p.Size))
                                   .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase)
                                   .Order().ToList();

        Giveaway g = giveaway ?? new Giveaway();
        // The new or existing Id is kept so the PUT carries the same Id back.
        _id = g.Id;
        NameBox.Text = g.Name;
        PrizeBox.Text = g.Prize ?? "";
        ItemBox.Text = g.Item;
        StartsPicker.SelectedDate = g.StartsOn;
        EndsPicker.SelectedDate = g.EndsOn;
        if (giveaway is not null)
        {
            Title = "Edit " + giveaway.Name;
            SaveButton.Content = "Save";
        }
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>
    /// A missing start or end date counts as today, so clearing a picker never leaves a date unset.
    /// </summary>
    Giveaway Current => new()
    {
        Id = _id,
        Name = NameBox.Text.Trim(),
        Prize = Ui.Blank(PrizeBox.Text),
        Item = ItemBox.Text.Trim(),
        StartsOn = StartsPicker.SelectedDate ?? DateTime.Today,
        EndsOn = EndsPicker.SelectedDate ?? DateTime.Today,
    };

    /// <summary>Says how many orders the rule reaches so far, so the shop sees the rule doing
    /// what they meant before they save it.</summary>
    void Rule_Changed(object sender, RoutedEventArgs e)
    {
        Giveaway g = Current;
        // With no item entered, the preview is cleared instead of matching.
        if (g.Item.Length == 0) { MatchText.Text = ""; return; }
        List<Order> reached = Store.Orders.Where(o => g.MatchingItems(o) > 0).ToList();
        // Entries are summed only over paid-in-full orders, while the match count includes unpaid
        // ones.
        int paid = reached.Count(Giveaway.PaidInFull);
        MatchText.Text = reached.Count == 0
            ? "No orders placed in those days match yet."
            : $"So far {reached.Count} {(reached.Count == 1 ? "order matches" : "orders match")}, {paid} of them paid in full, " +
              $"for {reached.Where(Giveaway.PaidInFull).Sum(g.Entries)} entries.";
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        Giveaway g = Current;
        if (g.Name.Length == 0 || g.Item.Length == 0)
        {
            Ui.Info("Please give the giveaway a name and the item that counts.");
            return;
        }
        // Only whole days are compared, so a rule may start and end on the same day.
        if (g.EndsOn.Date < g.StartsOn.Date)
        {
            Ui.Info("The last day can't be before the first.");
            return;
        }
        // The API's reply, not the local copy, is what Edit returns.
        _saved = Api.Put<Giveaway>("api/giveaways", g);
        Ui.Toast("Saved " + g.Name + ".");
        DialogResult = true;
    }
}
