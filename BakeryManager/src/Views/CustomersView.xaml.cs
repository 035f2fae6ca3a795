using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BakeryManager.Data;
using BakeryManager.Services;
using BakeryManager.Windows;

namespace BakeryManager.Views;

/// <summary>The people and businesses who order — the ledger the books hang off.</summary>
public partial class CustomersView : UserControl, IRefreshable
{
    private string? _kind;
    private static readonly (string? Kind, string Label)[] Kinds = [(null, "All"), ("Company", "Companies"), ("Person", "People")];

    /// <summary>The most recent order, not money, leads the list — what you came back for.</summary>
    private static readonly string[] Sorts = ["Most recent order", "Most orders", "Most spent", "Name A–Z"];
    private List<Row> _rows = [];
    private readonly DispatcherTimer _searchDelay = new() { Interval = TimeSpan.FromMilliseconds(200) };

    public CustomersView()
    {
        InitializeComponent();
        foreach (var (kind, label) in Kinds)
        {
            var tab = new RadioButton { Content = label, Style = (Style)FindResource("TabButton"), GroupName = "CustomerKinds", IsChecked = kind == null };
            tab.Checked += (_, _) => { _kind = kind; Show(); };
            KindTabs.Children.Add(tab);
        }
        Motion.Segmented((Border)KindTabs.Parent);

        // Spend is the one column only the manager may see.
        var sorts = Api.IsManager ? Sorts : [.. Sorts.Where(s => s != "Most spent")];
        SortBox.ItemsSource = sorts;
        SortBox.SelectedIndex = 0;
        SpentColumn.Visibility = Api.IsManager ? Visibility.Visible : Visibility.Collapsed;

        // The find waits for the typing to stop — ordering doesn't.
        _searchDelay.Tick += (_, _) => { _searchDelay.Stop(); Show(); };
    }

    public void Refresh()
    {
        // Cancelled orders count toward neither the order total, the spend nor the last date; a
        // customer with only cancelled orders shows 0 orders and a blank last order.
        var byCustomer = Store.Orders.Where(o => o.Status != OrderStatus.Cancelled).GroupBy(o => o.CustomerId).ToDictionary(g => g.Key, g => g.ToList());
        _rows = [.. Store.Customers.Select(c =>
        {
            // Customers with no orders get an empty list, giving 0 orders, zero spend and no last
            // date.
            var orders = byCustomer.GetValueOrDefault(c.Id) ?? [];
            var spent = orders.Sum(o => o.Total);
            DateTime? last = orders.Count == 0 ? null : orders.Max(o => o.DueAt);
            // Email, then the person a company orders with — both are how you reach them off the ledger.
            return new Row(c, c.Name, c.Company, c.Phone,
                Reach: string.Join(" · ", new[] { c.Email, c.Contact != c.Name ? c.Contact : null }.Where(x => !string.IsNullOrWhiteSpace(x))),
                Orders: orders.Count, Spent: spent, SpentText: Ui.Money(spent), Last: last, LastText: last?.ToString("d MMM yyyy") ?? "");
        })];
        Show();
    }

    /// <summary>
    /// Restarting the timer on each keystroke means Show runs 200 ms after the last one.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e) { _searchDelay.Stop(); _searchDelay.Start(); }
    private void Sort_Changed(object sender, RoutedEventArgs e) => Show();

    private void Show()
    {
        // The constructor's IsChecked = true on the "All" tab raises Checked inside the
        // constructor, after InitializeComponent; Show reads Search and SortBox, so it relies on
        // this guard until the view is initialized.
        if (!IsInitialized) return;
        IEnumerable<Row> rows = _rows;
        if (_kind == "Company") rows = rows.Where(r => r.Customer.IsCompany);
        else if (_kind == "Person") rows = rows.Where(r => !r.Customer.IsCompany);
        var text = Search.Text.Trim();
        if (text.Length > 0)
            rows = rows.Where(r => r.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                || (r.Company?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false)
                || (r.Phone?.Contains(text) ?? false)
                || (r.Reach?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false));
        // Unknown or null selections fall to most recent order; customers with no orders sort as
        // DateTime.MinValue and so land last.
        rows = (SortBox.SelectedItem as string) switch
        {
            "Most orders" => rows.OrderByDescending(r => r.Orders),
            "Most spent" => rows.OrderByDescending(r => r.Spent),
            "Name A–Z" => rows.OrderBy(r => r.Company ?? r.Name, StringComparer.OrdinalIgnoreCase),
            _ => rows.OrderByDescending(r => r.Last ?? DateTime.MinValue),
        };
        var shown = rows.ToList();
        Grid.ItemsSource = shown;
        // The summary totals count every customer, not just the filtered ones, so "3 shown · 40
        // customers, 1 company" stays stable while searching.
        var companies = _rows.Count(r => r.Customer.IsCompany);
        Summary.Text = $"{shown.Count:N0} shown · {_rows.Count:N0} customers, {companies} compan{(companies == 1 ? "y" : "ies")}";
        // Which message appears depends on whether any customers exist at all, not on the filter.
        EmptyText.Text = _rows.Count == 0 ? "No customers yet." : "Nobody matches.";
        EmptyText.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private Customer? Selected()
    {
        if (Grid.SelectedItem is Row row) return row.Customer;
        Ui.Info("Select a customer in the list first.");
        return null;
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (CustomerWindow.Edit(null, Window.GetWindow(this)) != null) Refresh();
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is Customer c && CustomerWindow.Edit(c, Window.GetWindow(this)) != null) Refresh();
    }

    /// <summary>
    /// Double-clicking an empty area with nothing selected does nothing rather than showing the
    /// select-first message.
    /// </summary>
    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e) { if (Grid.SelectedItem is Row) Open_Click(sender, e); }

    /// <summary>Not a separate screen — starting an order <i>is</i> writing the quote for one,
    /// and this puts that one step where the customer already is.</summary>
    private void Quote_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not Customer c) return;
        NewQuoteWindow.Start(Window.GetWindow(this), c);
        // The list is rebuilt whatever the quote window returns, since Start gives no result to
        // check.
        Refresh();
    }

    public record Row(Customer Customer, string Name, string? Company, string? Phone, string? Reach, int Orders, decimal Spent, string SpentText, DateTime? Last, string LastText);
}
