/*
 * A WPF tab view for three lists: cake prices, catalog items and the monthly expense log with a
 * per-category bar chart. Each grid row is checked and sent to Api once its edit commits; the view
 * then reloads the matching cache (PriceBook or Store) and rebuilds the grid from it. Deletes
 * follow the same reload path and offer an undo toast that sends the captured record again.
 * Expenses load asynchronously for the month in _month, and a version counter discards replies
 * that arrive after a newer request. Refresh reloads all three lists unless a grid has keyboard
 * focus.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BakeryManager.Data;
using BakeryManager.Services;

namespace BakeryManager.Views;

/// <summary>
/// Prices — what to charge and what the business spends: the price list, the item list and the
/// expense log. The price and item grids save a row as soon as you leave it.
/// </summary>
public partial class PricesView : UserControl, IRefreshable
{
    // The spending categories offered when recording an expense.
    private static readonly string[] Categories =
        { "Ingredients", "Packaging", "Delivery", "Decorations", "Equipment", "Utilities", "Marketing", "Other" };

    /// <summary>
    /// The price grid's source, replaced with a new collection on every LoadPrices rather than
    /// edited in place.
    /// </summary>
    private ObservableCollection<PriceEntry> _prices = new();
    /// <summary>
    /// The first day of the month shown in the expense panel; AddMonths on a first-of-month date
    /// keeps the day at 1.
    /// </summary>
    private DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// Raised by each LoadExpenses call; a reply paints only if this still equals the number that
    /// call took.
    /// </summary>
    private int _expenseLoadVersion;

    public PricesView()
    {
        InitializeComponent();
        Motion.Segmented(TabSwitch);
        ExpenseCategory.ItemsSource = Categories;
        ExpenseMethod.ItemsSource = new[] { "Transfer", "Cash", "Card" };
        // Runs after both ItemsSource assignments because it selects Categories[0] and index 0 of
        // the payment methods.
        ResetExpenseForm();
    }

    public void Refresh()
    {
        // Replacing ItemsSource while the user is typing in a grid would throw away the
        // half-edited row, so the whole refresh waits.
        if (PriceGrid.IsKeyboardFocusWithin || ItemGrid.IsKeyboardFocusWithin) return;
        LoadPrices();
        LoadItems();
        LoadExpenses();
    }

    private void Tab_Changed(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while InitializeComponent is still running, before the panels
        // are ready.
        if (!IsInitialized) return;
        PricesPanel.Visibility = PricesTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ItemsPanel.Visibility = ItemsTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ExpensesPanel.Visibility = ExpensesTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // If neither the Prices nor the Items tab is checked, the Expenses panel is the one
        // animated.
        Motion.Rise(PricesTab.IsChecked == true ? PricesPanel :
            ItemsTab.IsChecked == true ? ItemsPanel : ExpensesPanel, 10, 300);
    }

    // ---------- Price list ----------

    private void LoadPrices()
    {
        // Sizes sort by their position in CakeOptions.Sizes, ignoring case. Unknown sizes get 999,
        // so they come after every listed size and sort among themselves by text. For example, "6
        // inch" comes before "Jumbo" when only the first is listed.
        var list = Store.Copy(Store.Prices)
            .OrderBy(e => { var i = Array.FindIndex(CakeOptions.Sizes, s => string.Equals(s, e.Size, StringComparison.OrdinalIgnoreCase)); return i < 0 ? 999 : i; })
            .ThenBy(e => e.Size)
            .ThenBy(e => e.Flavor)
            .ThenBy(e => e.Packaging);
        _prices = new ObservableCollection<PriceEntry>(list);
        PriceGrid.ItemsSource = _prices;
        // Only entries with a positive Cost count as costed.
        int withCost = _prices.Count(e => e.Cost > 0);
        PricesSummary.Text = _prices.Count == 0
            ? "No prices yet. Click \"Suggest from my past orders\" to start, or type in the empty row."
            : $"{_prices.Count} prices · {withCost} with a cost · changes are saved as soon as you leave a row.";
    }

    private void PriceGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
    {
        // A cancelled edit, such as pressing Escape, saves nothing.
        if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not PriceEntry entry) return;
        // Deferring to Background priority lets the grid finish committing the row first. By then
        // the entry holds the edited values, and replacing ItemsSource no longer cuts into an
        // edit.
        Dispatcher.BeginInvoke(() =>
        {
            // A row without a size is not sent; it stays in the grid as typed until the next load.
            if (string.IsNullOrWhiteSpace(entry.Size)) { Ui.Toast("A price needs a size, e.g. 4 inch."); return; }
            entry.Size = entry.Size.Trim();
            entry.Flavor = Ui.Blank(entry.Flavor);
            entry.Packaging = Ui.Blank(entry.Packaging);
            Api.Put("api/prices", entry);
            PriceBook.Reload();
            LoadPrices();
        }, DispatcherPriority.Background);
    }

    private void Suggest_Click(object sender, RoutedEventArgs e)
    {
        // The suggestion can take a while, so show the wait cursor instead of freezing in silence.
        Mouse.OverrideCursor = Cursors.Wait;
        int added;
        // The finally restores the cursor even if the suggestion throws. The exception then skips
        // the reload and the toast.
        try { added = PriceBook.SuggestFromHistory(); }
        finally { Mouse.OverrideCursor = null; }
        LoadPrices();
        Ui.Toast(added == 0 ? "No new prices to suggest: everything you sell often is already on the list." :
            $"Added {added} prices from your past orders. Check them, and add your costs.");
    }

    private void DeletePrice_Click(object sender, RoutedEventArgs e)
    {
        // An entry without a positive Id has nothing on the server to delete, so it is treated
        // like no selection.
        if (PriceGrid.SelectedItem is not PriceEntry entry || entry.Id <= 0)
        {
            Ui.Info("Select a price in the list first.");
            return;
        }
        Api.Delete($"api/prices/{entry.Id}");
        PriceBook.Reload();
        LoadPrices();
        Ui.Toast("Deleted the price for " + entry.Size + ".", "Undo", () =>
        {
            // Undo builds a fresh entry from the captured fields and leaves out the old Id, so the
            // Put creates a new record.
            Api.Put("api/prices", new PriceEntry
            {
                Size = entry.Size, Flavor = entry.Flavor, Packaging = entry.Packaging,
                Price = entry.Price, Cost = entry.Cost
            });
            PriceBook.Reload();
            LoadPrices();
        });
    }

    // ---------- Item list ----------

    private void LoadItems()
    {
        // Items are grouped by Category, then alphabetical by Name.
        var list = Store.Copy(Store.Items).OrderBy(i => i.Category).ThenBy(i => i.Name);
        var items = new ObservableCollection<CatalogItem>(list);
        ItemGrid.ItemsSource = items;
        ItemsSummary.Text = items.Count == 0
            ? "Type in the empty row to add your first item. Changes are saved as soon as you leave a row."
            : $"{items.Count} items · changes are saved as soon as you leave a row. Untick \"In use\" to hide one without deleting it.";
    }

    private void ItemGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not CatalogItem item) return;
        Dispatcher.BeginInvoke(() =>
        {
            // A nameless row is not saved and stays in the grid as typed.
            if (string.IsNullOrWhiteSpace(item.Name)) { Ui.Toast("An item needs a name."); return; }
            item.Description = Ui.Blank(item.Description);
            item.Category = Ui.Blank(item.Category);
            Api.Put("api/items", item);
            Store.ReloadItems();
            LoadItems();
        }, DispatcherPriority.Background);
    }

    private void DeleteItem_Click(object sender, RoutedEventArgs e)
    {
        if (ItemGrid.SelectedItem is not CatalogItem item || item.Id <= 0)
        {
            Ui.Info("Select an item in the list first.");
            return;
        }
        Api.Delete($"api/items/{item.Id}");
        Store.ReloadItems();
        LoadItems();
        Ui.Toast("Deleted " + item.Name + ".", "Undo", () =>
        {
            // The captured item still carries the deleted Id. Zeroing it makes the Put a create,
            // as in the price undo.
            item.Id = 0;
            Api.Put("api/items", item);
            Store.ReloadItems();
            LoadItems();
        });
    }

    // ---------- Expenses ----------

    private void ResetExpenseForm()
    {
        ExpenseDate.SelectedDate = DateTime.Today;
        // The category box takes free text; it starts on the first listed category.
        ExpenseCategory.Text = Categories[0];
        ExpenseDescription.Text = "";
        ExpenseAmount.Text = "";
        ExpenseSupplier.Text = "";
        ExpenseMethod.SelectedIndex = 0;
    }

    private async void LoadExpenses()
    {
        // The query runs from the first of this month to the first of the next, for example from
        // March 1 to April 1.
        var from = _month;
        var next = _month.AddMonths(1);
        // The month changes almost every click, so an older request can come back after a newer one —
        // and only the newest should paint, or a slow reply rewrites a month the owner already moved off.
        int load = ++_expenseLoadVersion;
        var fetched = await Api.SendAsync<List<Expense>>(HttpMethod.Get,
            $"api/expenses?from={from:yyyy-MM-dd}&to={next:yyyy-MM-dd}");
        // A newer load has started since this one, so this reply is stale and is dropped.
        if (load != _expenseLoadVersion) return;
        // Newest expenses first.
        var list = fetched.OrderByDescending(e => e.Date).ToList();
        ExpenseGrid.ItemsSource = list;
        ExpenseMonthTitle.Text = _month.ToString("MMMM yyyy");
        ExpenseMonthTotal.Text = list.Count == 0 ? "No expenses recorded"
            : $"{list.Count} expenses · {Ui.Money(list.Sum(e => e.Amount))}";

        // Spending per category, in order of spend, for the month shown.
        var categories = list
            .GroupBy(e => e.Category)
            .Select(g => (Category: g.Key, Total: (double)g.Sum(x => x.Amount)))
            .OrderByDescending(g => g.Total)
            .ToList();
        // The floor of 1 avoids dividing by zero in the percentage labels. For totals of 300 and
        // 100, the bars read 75% and 25%.
        double total = Math.Max(1, categories.Sum(c => c.Total));
        CategoryChart.Content = categories.Count == 0
            ? new TextBlock { Text = "Nothing spent this month yet.", Foreground = (System.Windows.Media.Brush)FindResource("Muted") }
            : Charts.Bars(categories.Select(c => new Charts.Bar(c.Category, c.Total,
                  c.Category + ": " + Ui.Money((decimal)c.Total))).ToList(),
              b => $"{Charts.ShortMoney(b.Value)} · {b.Value / total:P0}");
    }

    private void AddExpense_Click(object sender, RoutedEventArgs e)
    {
        // The amount must parse as money and be above zero; otherwise focus returns to the amount
        // box.
        if (!Ui.TryParseMoney(ExpenseAmount.Text, out decimal amount) || amount <= 0)
        {
            Ui.Info("Please enter the amount spent.");
            ExpenseAmount.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(ExpenseCategory.Text))
        {
            Ui.Info("Please choose a category.");
            return;
        }
        var expense = new Expense
        {
            Date = ExpenseDate.SelectedDate ?? DateTime.Today,
            Category = ExpenseCategory.Text.Trim(),
            Description = Ui.Blank(ExpenseDescription.Text),
            Amount = amount,
            Method = ExpenseMethod.SelectedItem as string,
            Supplier = Ui.Blank(ExpenseSupplier.Text)
        };
        Api.Post("api/expenses", expense);
        // The view switches to the new expense's month so the added row is visible.
        _month = new DateTime(expense.Date.Year, expense.Date.Month, 1);
        ResetExpenseForm();
        LoadExpenses();
        Ui.Toast($"Added {Ui.Money(amount)} for {expense.Category.ToLowerInvariant()}.");
        // Focus returns to the amount box so another expense can be typed at once.
        ExpenseAmount.Focus();
    }

    private void DeleteExpense_Click(object sender, RoutedEventArgs e)
    {
        if (ExpenseGrid.SelectedItem is not Expense expense)
        {
            Ui.Info("Select an expense in the list first.");
            return;
        }
        Api.Delete($"api/expenses/{expense.Id}");
        LoadExpenses();
        Ui.Toast("Deleted the " + Ui.Money(expense.Amount) + " expense.", "Undo", () =>
        {
            // Undo posts the same captured expense object again, then reloads the shown month.
            Api.Post("api/expenses", expense);
            LoadExpenses();
        });
    }

    /// <summary>
    /// Each click starts a new load. If the user clicks quickly, only the newest reply paints,
    /// because of the version check in LoadExpenses.
    /// </summary>
    private void PrevMonth_Click(object sender, RoutedEventArgs e) { _month = _month.AddMonths(-1); LoadExpenses(); }
    private void NextMonth_Click(object sender, RoutedEventArgs e) { _month = _month.AddMonths(1); LoadExpenses(); }
}
