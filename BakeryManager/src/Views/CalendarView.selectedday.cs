/*
 * Fills the month view's side panel with the selected day: its title, a summary line and full-size
 * order cards. Cards are listed either by due time or grouped under GroupHeader by location in
 * rank order. It runs as part of Build in month mode and again whenever the side panel's order
 * switch changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BakeryManager.Data;

namespace BakeryManager.Views;

public partial class CalendarView
{
    // ---- Selected day (side panel) -------------------------------------

    private void ShowSelectedDay()
    {
        // The long day format uses the current culture's names.
        DayTitle.Text = _selected.ToString("dddd d MMMM");
        DayOrders.Children.Clear();
        var orders = OrdersOn(_selected);
        if (orders.Count == 0)
        {
            // The empty state is reached also when Hide done filters out every order of the day.
            DaySummary.Text = "Nothing booked";
            DayOrders.Children.Add(new TextBlock
            {
                Text = "Double-click a day, or use the button below, to add an order.",
                Foreground = Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
            });
            return;
        }

        var deliveries = orders.Count(o => o.IsDelivery);
        // This counts unpaid orders, not amounts, so the side panel reads "2 unpaid" where the day
        // view sums the money still to collect.
        var unpaid = orders.Count(o => o.Balance > 0);
        DaySummary.Text = $"{Plural(orders.Count, "order")}, {Ui.Money(orders.Sum(o => o.Total))}"
                          + (deliveries > 0 ? $", {deliveries} deliver{(deliveries == 1 ? "y" : "ies")}" : "")
                          + (unpaid > 0 ? $", {unpaid} unpaid" : "");

        // By time: one flat list with no headings.
        if (ByTime.IsChecked == true)
        {
            foreach (var order in orders.OrderBy(o => o.DueAt))
            {
                DayOrders.Children.Add(OrderCard(order, false));
            }
            return;
        }

        // Same grouping as the day view: location rank first, then name.
        foreach (var group in orders.GroupBy(o => o.Location)
                     .OrderBy(g => CakeOptions.LocationRank(g.Key))
                     .ThenBy(g => g.Key))
        {
            DayOrders.Children.Add(GroupHeader(group.Key, group.ToList()));
            foreach (var order in group.OrderBy(o => o.DueAt))
            {
                DayOrders.Children.Add(OrderCard(order, false));
            }
        }
    }

    /// <summary>A place, its count and the span of its times; a place still to be decided is in Accent.</summary>
    private FrameworkElement GroupHeader(string location, List<Order> orders)
    {
        // Min and Max give the span whatever order the list is in; equal values show a single
        // time.
        var first = orders.Min(o => o.DueAt);
        var last = orders.Max(o => o.DueAt);
        // No top gap above the first header, and 10 px above later ones.
        var header = new DockPanel { Margin = new Thickness(2, DayOrders.Children.Count == 0 ? 0 : 10, 2, 6) };
        var span = new TextBlock
        {
            Text = first == last ? Prefs.Time(first) : Prefs.Time(first) + " – " + Prefs.Time(last),
            FontSize = 11.5, Foreground = Brush("Muted"), VerticalAlignment = VerticalAlignment.Bottom
        };
        DockPanel.SetDock(span, Dock.Right);
        header.Children.Add(span);
        header.Children.Add(new TextBlock
        {
            Text = $"{location}  {orders.Count}",
            FontSize = 11.5, FontWeight = FontWeights.Bold,
            Foreground = location is CakeOptions.LocationNotSet or CakeOptions.NoZoneDelivery ? Brush("Accent") : Brush("Chocolate")
        });
        return header;
    }
}
