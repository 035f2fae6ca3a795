/*
 * Shows one month of sales: cash received, value booked, orders completed, and the current
 * balances still owed, all rebuilt by Refresh from one snapshot of Store.Orders. _month holds the
 * first day of the shown month; the Prev, Next and This Month buttons move it and call Refresh
 * again. Refresh keeps the month's payment rows in _payments, and Export_Click writes those same
 * rows out as CSV, so an export matches the last refresh.
 */
using BakeryManager.Data;
using BakeryManager.Services;
using BakeryManager.Windows;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;

namespace BakeryManager.Views;

public partial class SalesView : IRefreshable
{
    /// <summary>
    /// Kept on day 1, so the range from _month up to _month.AddMonths(1) covers exactly one month:
    /// 1 March up to, but not including, 1 April.
    /// </summary>
    private DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// Bumped by each Refresh; a call whose captured version no longer matches returns before
    /// filling any figures.
    /// </summary>
    private int _loadVersion;
    private List<PaymentRow> _payments = [];

    public SalesView() => InitializeComponent();

    /// <summary>
    /// Below 980 wide, the summary cards wrap into two columns instead of four.
    /// </summary>
    private void Sales_SizeChanged(object sender, SizeChangedEventArgs e)
        => Cards.Columns = ActualWidth < 980 ? 2 : 4;

    public async void Refresh()
    {
        var version = ++_loadVersion;
        Loading.Visibility = Visibility.Visible;
        // Taken as a list once, so every figure below comes from the same set of orders.
        var orders = Store.Orders.ToList();
        if (version != _loadVersion) return;      // a newer refresh won

        Loading.Visibility = Visibility.Collapsed;
        var end = _month.AddMonths(1);
        MonthTitle.Text = "Sales — " + _month.ToString("MMMM yyyy");

        // Cash actually received this month: every payment dated in it, from every
        // order, refunds netted off (refund rows are negated, so Sum nets them).
        _payments = orders.SelectMany(o => o.Payments.Select(p => p.IsRefund
                ? new PaymentRow(p.PaidOn, o.Id, o.Customer.Name, p.Method,
                    -p.Amount, "Refund" + (p.Note == null ? "" : ": " + p.Note),
                    p.Usd is { } u ? -u : null)
                : new PaymentRow(p.PaidOn, o.Id, o.Customer.Name, p.Method, p.Amount, p.Note, p.Usd)))
            .Where(p => p.PaidOn >= _month && p.PaidOn < end)
            .OrderBy(p => p.PaidOn)
            .ToList();
        PaymentsGrid.ItemsSource = _payments;
        ReceivedValue.Text = Ui.Money(_payments.Sum(p => p.Amount));
        // Refund rows carry a negated Usd, so a refunded USD payment cancels out, and the USD note
        // is shown only when the net is positive.
        var usd = _payments.Sum(p => p.Usd ?? 0m);
        ReceivedSub.Text = $"{_payments.Count} payments"
            + (usd > 0
                ? $", incl. USD {usd:#,0.##} (= {Ui.Money(_payments.Where(p => p.Usd != null).Sum(p => p.Amount))})"
                : "");

        // Booked this month: orders due in the month that still count (confirmed on).
        var booked = orders.Where(o => o.DueAt >= _month && o.DueAt < end
                                       && o.Status is not (OrderStatus.Enquiry or OrderStatus.Quoted or OrderStatus.Cancelled)).ToList();
        BookedValue.Text = Ui.Money(booked.Sum(o => o.Total));
        BookedSub.Text = $"{booked.Count} confirmed orders"
                         + (Order.UsdSplit(booked) is { } s ? "\n" + s : "");

        // Taken from booked, so this counts orders due this month that are completed, not orders
        // completed during this month.
        var completed = booked.Where(o => o.Status == OrderStatus.Completed).ToList();
        CompletedValue.Text = completed.Count.ToString();
        // Guarded because Average throws on an empty sequence.
        CompletedSub.Text = completed.Count > 0 ? "average " + Ui.Money(completed.Average(o => o.Total)) : "none yet";

        // Everything still owed, oldest first — the chase list. Payments are credited
        // to their orders, so this is the current ledger, not a per-month one.
        var owed = orders.Where(o => o.Balance > 0
                                     && o.Status is not (OrderStatus.Enquiry or OrderStatus.Quoted or OrderStatus.Cancelled))
                         .OrderBy(o => o.DueAt).ToList();
        // owed ignores _month, so this list and total stay the same while paging between months.
        OwedGrid.ItemsSource = owed;
        NothingOwed.Visibility = owed.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        OwedValue.Text = Ui.Money(owed.Sum(o => o.Balance));
        OwedSub.Text = $"{owed.Count} orders";
    }

    private void Prev_Click(object sender, RoutedEventArgs e) { _month = _month.AddMonths(-1); Refresh(); }
    private void Next_Click(object sender, RoutedEventArgs e) { _month = _month.AddMonths(1); Refresh(); }
    private void ThisMonth_Click(object sender, RoutedEventArgs e)
    {
        _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        Refresh();
    }

    private void Owed_DoubleClick(object sender, RoutedEventArgs e)
    {
        // Refreshes only when the edit window returns true.
        if (OwedGrid.SelectedItem is Order o && OrderWindow.Edit(o.Id, owner: Window.GetWindow(this)))
            Refresh();
    }

    /// <summary>Every payment this month, for the "what came in this month" check.</summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"Payments {_month:yyyy-MM}.csv",
            Filter = "CSV file (opens in Excel)|*.csv",
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

        // Amounts use the invariant culture, so the decimal mark is always "." and never clashes
        // with the comma separator; a null Usd leaves an empty field.
        var lines = new StringBuilder("Date,Order,Customer,Method,Amount (MVR),Paid in USD,Note\r\n");
        foreach (var p in _payments)
            lines.Append($"{p.PaidOn:yyyy-MM-dd},{p.OrderId},{Csv(p.Customer)}," +
                         $"{p.Method},{p.Amount.ToString("0.00", CultureInfo.InvariantCulture)}," +
                         $"{p.Usd?.ToString("0.00", CultureInfo.InvariantCulture)},{Csv(p.Note)}\r\n");
        // UTF8Encoding(true) writes a byte-order mark, which lets Excel read non-ASCII names as
        // UTF-8.
        File.WriteAllText(dlg.FileName, lines.ToString(), new UTF8Encoding(true));
        Ui.OpenExternal(dlg.FileName);
    }

    /// <summary>Quotes a CSV field, passing the text through the sheet layout's AsText first.</summary>
    internal static string Csv(string? s) => "\"" + SheetLayout.AsText(s ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// For refunds, Amount and Usd are already negated and Note is prefixed with "Refund".
    /// </summary>
    private record PaymentRow(DateTime PaidOn, int OrderId, string Customer,
        PaymentMethod Method, decimal Amount, string? Note, decimal? Usd);
}
