using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BakeryManager.Data;
using BakeryManager.Services;

namespace BakeryManager.Views;

/// <summary>
/// The cafés the bakery supplies, and how much it owes each one. Pick a café and month and an
/// editable grid appears: a row for every day, with a column for every kind of item. Type the
/// counts and it adds up what is owed, and any payments mean only what is still left is shown as owing.
/// </summary>
public partial class CafesView : UserControl, IRefreshable
{
    private Cafe? _editing;
    private List<Cafe> _cafes = [];
    private List<CafeDay> _days = [];
    private List<CafePayment> _payments = [];
    private DateTime _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// Generation counter for loads. Each load takes the next number and drops its own result if
    /// another load has started since, so a slow earlier response never overwrites a newer one.
    /// </summary>
    private int _loadVersion;

    private Cafe? Current => CafeBox.SelectedItem as Cafe;

    // The kinds of item shown as columns in the daily grid.
    private List<string> _columns = [];

    public CafesView()
    {
        InitializeComponent();
        MethodBox.ItemsSource = new[] { "Transfer", "Cash", "Card" };
        MethodBox.SelectedIndex = 0;
        PaidOnBox.SelectedDate = DateTime.Today;
        Refresh();
    }

    public async void Refresh()
    {
        // Don't reload while counts are being typed into the daily grid.
        if (DayGrid.IsKeyboardFocusWithin) return;

        var selected = Current?.Id;
        // Any load begun after this point, here or in LoadCafe, makes this result stale.
        var load = ++_loadVersion;
        var cafes = await Api.SendAsync<List<Cafe>>(HttpMethod.Get, "api/cafes");
        if (load != _loadVersion) return;
        _cafes = cafes;
        CafeBox.ItemsSource = _cafes;
        // The reloaded list holds new objects, so the earlier choice is found again by Id. If it
        // is gone, the first café is chosen; with no cafés, nothing is.
        CafeBox.SelectedItem = _cafes.FirstOrDefault(c => c.Id == selected) ?? _cafes.FirstOrDefault();

        var any = _cafes.Count > 0;
        CafePanel.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        // The empty-list hint stays hidden while the edit card is open, so adding the first café
        // doesn't show both.
        EmptyText.Visibility = any || EditCard.IsVisible ? Visibility.Collapsed : Visibility.Visible;
        if (any) LoadCafe();
    }

    private void CafeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Until the control is loaded, Refresh calls LoadCafe itself after setting the selection.
        if (Current is not null && IsLoaded) LoadCafe();
    }

    private async void LoadCafe()
    {
        var cafe = Current;
        if (cafe is null) return;
        var load = ++_loadVersion;
        var days = Api.SendAsync<List<CafeDay>>(HttpMethod.Get, $"api/cafes/{cafe.Id}/days");
        var payments = Api.SendAsync<List<CafePayment>>(HttpMethod.Get, "api/cafe-payments");
        await Task.WhenAll(days, payments);
        // Also dropped when the user has picked another café while the requests were in flight.
        if (load != _loadVersion || Current?.Id != cafe.Id) return;
        _days = days.Result;
        // The payments request returns every café's payments, so only this café's are kept.
        _payments = payments.Result.Where(p => p.CafeId == cafe.Id).ToList();
        PaymentsGrid.ItemsSource = _payments;
        BuildMonth();
    }

    // ---- The daily grid ----

    private void BuildMonth()
    {
        var cafe = Current;
        if (cafe is null) return;
        var end = _month.AddMonths(1);
        // Keyed by calendar date, so a time part on a saved date doesn't stop it matching the
        // grid's midnight dates. Two saved entries for one date would throw here.
        var saved = _days.Where(d => d.Date >= _month && d.Date < end).ToDictionary(d => d.Date.Date);

        // One column per kind of item — this café's menu, and any item a past count recorded that
        // is not on the menu now.
        _columns = cafe.Items.Select(i => i.Name).Concat(saved.Values.SelectMany(d => d.Counts).Select(c => c.Item))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        DayGrid.Columns.Clear();
        DayGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Day",
            Binding = new Binding(nameof(DayRow.Day)),
            IsReadOnly = true,
            Width = 70,
            ElementStyle = (Style)FindResource("CellText"),
        });
        for (var c = 0; c < _columns.Count; c++)
        {
            var price = PriceOf(cafe, _columns[c]);
            // An item missing from the menu is headed "(old)". Otherwise the price is shown with
            // at most two decimals, so 12.50 shows as "Bun (12.5)".
            var header = price is null ? _columns[c] + " (old)" : $"{_columns[c]} ({price:0.##})";
            if (cafe.PaysForSold)
            {
                // What was delivered, with what was sold next to it.
                AddCount(c, nameof(DayRow.Delivered), header + "\ndelivered");
                AddCount(c, nameof(DayRow.Sold), header + "\nsold");
            }
            else // Otherwise only what was delivered is counted.
            {
                AddCount(c, nameof(DayRow.Delivered), header);
            }
        }

        // The format's third section is empty, so a zero total shows as a blank cell rather than
        // "0".
        DayGrid.Columns.Add(new DataGridTextColumn
        {
            Header = cafe.PaysForSold ? "Sold (MVR)" : "Total (MVR)",
            Binding = new Binding(nameof(DayRow.Total)) { StringFormat = "#,0.##;-#,0.##;''" },
            IsReadOnly = true,
            Width = 100,
            ElementStyle = (Style)FindResource("CellMoney"),
            HeaderStyle = (Style)FindResource("MoneyHeader"),
        });

        // Every day of the month, whether or not any counts are recorded for it yet.
        var rows = new List<DayRow>();
        for (var day = _month; day < end; day = day.AddDays(1))
        {
            // When nothing is saved for the day, savedDay is null and every count below is null.
            saved.TryGetValue(day, out var savedDay);
            CafeCount? For(string item) => savedDay?.Counts.FirstOrDefault(c => string.Equals(c.Item, item, StringComparison.OrdinalIgnoreCase));
            rows.Add(new DayRow
            {
                Date = day,
                PaysForSold = cafe.PaysForSold,
                Delivered = [.. _columns.Select(c => For(c)?.Delivered)],
                Sold = [.. _columns.Select(c => For(c)?.Sold)],
                Prices = [.. _columns.Select(c => For(c)?.Price ?? PriceOf(cafe, c) ?? 0m)],
            });
        }
        DayGrid.ItemsSource = rows;

        // A month opens at its first day — scroll so that today is visible, if the month is this one.
        var today = rows.FirstOrDefault(r => r.Date == DateTime.Today);
        if (today is not null)
        {
            // Rows must exist before scrolling. Scrolling to the last row first and then back up
            // leaves today near the top of the view rather than at the bottom.
            DayGrid.UpdateLayout();
            DayGrid.ScrollIntoView(rows[^1]);
            DayGrid.ScrollIntoView(today);
        }

        ShowSummary();
    }

    /// <summary>One countable column — delivered or sold — for an item in the daily grid.</summary>
    private void AddCount(int index, string property, string header) => DayGrid.Columns.Add(new DataGridTextColumn
    {
        Header = new TextBlock { Text = header, TextWrapping = TextWrapping.Wrap },
        Binding = new Binding($"{property}[{index}]") { TargetNullValue = "", StringFormat = "0.##" },
        Width = new DataGridLength(1, DataGridLengthUnitType.Auto),
        MinWidth = 70,
        ElementStyle = (Style)FindResource("CellMoney"),
        HeaderStyle = (Style)FindResource("MoneyHeader"),
    });

    /// <summary>The price of an item on a café's menu — null when it is not on it.</summary>
    private static decimal? PriceOf(Cafe cafe, string item) =>
        cafe.Items.FirstOrDefault(i => string.Equals(i.Name, item, StringComparison.OrdinalIgnoreCase))?.Price;

    private void DayGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit) return;
        // The new value is not in the row until after this event — so save once it is there, when
        // the edit has been committed.
        Dispatcher.BeginInvoke(new Action(SaveChangedDays), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>Saves every day whose counts have changed since they were loaded.</summary>
    private void SaveChangedDays()
    {
        if (DayGrid.ItemsSource is not List<DayRow> rows) return;
        foreach (var row in rows)
        {
            // A day with nothing saved compares as an empty list.
            var counts = _days.FirstOrDefault(d => d.Date.Date == row.Date)?.Counts ?? [];
            // Only days whose signature differs are sent, so moving between cells doesn't resave
            // the whole month.
            if (Sig(CountsOf(row)) == Sig(counts)) continue;
            SaveDay(row);
        }
    }

    /// <summary>
    /// Saves any changed days when the current cell moves or the grid loses keyboard focus.
    /// </summary>
    private void DayGrid_Moved(object? sender, EventArgs e) => SaveChangedDays();

    /// <summary>
    /// Order-independent signature of the non-zero counts, e.g. "Bun:3:2|Cake:1:". Zero or empty
    /// entries are left out, so they compare equal to nothing at all.
    /// </summary>
    private static string Sig(IEnumerable<CafeCount> counts) =>
        string.Join("|", counts.Where(c => c is { Delivered: > 0 } or { Sold: > 0 })
            .OrderBy(c => c.Item).Select(c => $"{c.Item}:{c.Delivered}:{c.Sold}"));

    /// <summary>
    /// Only positive counts are kept, matching what Sig compares.
    /// </summary>
    private List<CafeCount> CountsOf(DayRow row) => _columns
        .Select((item, i) => new CafeCount { Item = item, Price = row.Prices[i], Delivered = row.Delivered[i], Sold = row.Sold[i] })
        .Where(c => c is { Delivered: > 0 } or { Sold: > 0 }).ToList();

    private void SaveDay(DayRow row)
    {
        var cafe = Current;
        if (cafe is null) return;
        var day = new CafeDay { CafeId = cafe.Id, Date = row.Date, Counts = CountsOf(row) };
        // On failure the cache is left as it was, so the day still differs and is sent again on
        // the next move.
        try { Api.Put($"api/cafes/{cafe.Id}/days", day); }
        catch (ApiException ex) { Ui.Info(ex.Message); return; }
        // The cache is replaced with what was sent. A day with no counts is removed, so it
        // compares equal to an empty row.
        _days.RemoveAll(d => d.Date.Date == row.Date);
        if (day.Counts.Count > 0) _days.Add(day);
        row.TotalChanged();
        ShowSummary();
    }

    private void ShowSummary()
    {
        var cafe = Current;
        if (cafe is null) return;
        var end = _month.AddMonths(1);
        var monthDays = _days.Where(d => d.Date >= _month && d.Date < end).ToList();
        var paid = _payments.Where(p => p.PaidOn >= _month && p.PaidOn < end).Sum(p => p.Amount);
        // What is owed covers every loaded day and payment, not just this month.
        var owed = _days.Sum(d => d.Due(cafe)) - _payments.Sum(p => p.Amount);

        MonthTitle.Text = _month.ToString("MMMM yyyy");
        Summary.Text = "Delivered " + Ui.Money(monthDays.Sum(d => d.DeliveredAmount)) +
            (cafe.PaysForSold ? ", sold " + Ui.Money(monthDays.Sum(d => d.SoldAmount)) : "") +
            ", paid " + Ui.Money(paid) + " this month.   " +
            (owed > 0 ? $"{cafe.Name} owes {Ui.Money(owed)} in all." :
             owed < 0 ? $"{cafe.Name} has paid {Ui.Money(-owed)} ahead." :
             $"{cafe.Name} is all paid up.");
    }

    private void PrevMonth_Click(object sender, RoutedEventArgs e) { _month = _month.AddMonths(-1); BuildMonth(); }
    private void NextMonth_Click(object sender, RoutedEventArgs e) { _month = _month.AddMonths(1); BuildMonth(); }

    // ---- Recording payments ----

    private void AddPayment_Click(object sender, RoutedEventArgs e)
    {
        var cafe = Current;
        if (cafe is null) return;
        // A zero, negative or unreadable amount is refused.
        if (!Ui.TryParseMoney(AmountBox.Text, out var amount) || amount <= 0)
        {
            Ui.Info("Please enter the amount paid.");
            AmountBox.Focus();
            return;
        }
        var payment = new CafePayment
        {
            CafeId = cafe.Id,
            Amount = amount,
            PaidOn = PaidOnBox.SelectedDate ?? DateTime.Today,
            Method = MethodBox.SelectedItem as string,
            Note = Ui.Blank(NoteBox.Text),
        };
        Api.Post("api/cafe-payments", payment);
        AmountBox.Text = NoteBox.Text = "";
        LoadCafe();
        Ui.Toast($"Added {Ui.Money(amount)} from {cafe.Name}.");
    }

    private void DeletePayment_Click(object sender, RoutedEventArgs e)
    {
        if (PaymentsGrid.SelectedItem is not CafePayment payment)
        {
            Ui.Info("Select a payment in the list first.");
            return;
        }
        Api.Delete($"api/cafe-payments/{payment.Id}");
        LoadCafe();
        // Undo puts the payment straight back.
        Ui.Toast($"Deleted the {Ui.Money(payment.Amount)} payment.", "Undo", () =>
        {
            Api.Post("api/cafe-payments", payment);
            LoadCafe();
        });
    }

    // ---- The cafés themselves and their menus ----

    private void AddCafe_Click(object sender, RoutedEventArgs e) => StartEdit(new Cafe(), "Add a café or restaurant");
    private void EditCafe_Click(object sender, RoutedEventArgs e) { if (Current is { } c) StartEdit(c, c.Name + ": items & prices"); }

    private void StartEdit(Cafe cafe, string title)
    {
        _editing = cafe;
        EditTitle.Text = title;
        NameBox.Text = cafe.Name;
        PaysForSoldCheck.IsChecked = cafe.PaysForSold;
        // Copies of the items are edited, so Cancel leaves the café's own menu untouched.
        ItemsGrid.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<CafeItem>(
            cafe.Items.Select(i => new CafeItem { Name = i.Name, Price = i.Price }));
        EditCard.Visibility = Visibility.Visible;
        // Only a café that has already been saved (Id above 0) can be deleted.
        DeleteCafeButton.Visibility = cafe.Id > 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Visibility = Visibility.Collapsed;
        NameBox.Focus();
    }

    private void CancelEdit_Click(object sender, RoutedEventArgs e) { EditCard.Visibility = Visibility.Collapsed; Refresh(); }

    private void SaveCafe_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is null) return;
        // Commits a row still being typed in, so its name and price are included.
        ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            Ui.Info("Please enter the café's name.");
            NameBox.Focus();
            return;
        }
        var cafe = new Cafe
        {
            Id = _editing.Id,
            Name = NameBox.Text.Trim(),
            PaysForSold = PaysForSoldCheck.IsChecked == true,
            // Only the named items — a row left without a name is not an item.
            Items = ((IEnumerable<CafeItem>)ItemsGrid.ItemsSource)
                .Where(i => !string.IsNullOrWhiteSpace(i.Name)).ToList(),
        };
        Cafe saved;
        try { saved = Api.Put<Cafe>("api/cafes", cafe); }
        catch (ApiException ex) { Ui.Info(ex.Message); return; }
        EditCard.Visibility = Visibility.Collapsed;
        // The list is reloaded so the saved café, possibly new, can be selected by its Id.
        _cafes = Api.Get<List<Cafe>>("api/cafes");
        CafeBox.ItemsSource = _cafes;
        CafeBox.SelectedItem = _cafes.FirstOrDefault(c => c.Id == saved.Id);
        Refresh();
    }

    private void DeleteCafe_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } cafe) return;
        if (!Ui.Confirm($"Delete {cafe.Name}, with all its daily counts and payments? This can't be undone.")) return;
        Api.Delete($"api/cafes/{cafe.Id}");
        EditCard.Visibility = Visibility.Collapsed;
        CafeBox.SelectedItem = null;
        Refresh();
    }

    /// <summary>One row of the daily grid — a day of the month and what was counted for each kind of item.</summary>
    public class DayRow : INotifyPropertyChanged
    {
        public DateTime Date { get; init; }
        public string Day => Date.ToString("ddd d");

        // What was typed into a day, one entry per item column — nulls where nothing was counted.
        // The total prices what was sold for a café that pays for what it sells, and what was
        // delivered otherwise.
        public decimal?[] Delivered { get; init; } = [];
        public decimal?[] Sold { get; init; } = [];
        public decimal[] Prices { get; init; } = [];

        public bool PaysForSold { get; init; }

        /// <summary>
        /// Priced from sold counts or delivered counts depending on the café. For example, 4 sold
        /// at 12.5 plus nothing counted elsewhere gives 50.
        /// </summary>
        public decimal Total => Prices.Select((price, i) => ((PaysForSold ? Sold[i] : Delivered[i]) ?? 0m) * price).Sum();
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Tells the grid the Total cell has changed.</summary>
        public void TotalChanged() => PropertyChanged?.Invoke(this, new(nameof(Total)));
    }
}
