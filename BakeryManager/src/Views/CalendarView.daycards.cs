/*
 * Builds the day view for the selected day: a summary sentence for the range header, then
 * full-size order cards. Orders are grouped by location, or kept as one time-ordered group when
 * "by time" is checked. Each group's cards go into a WrapPanel whose item width splits the
 * available width by the current column count. That count is stored in _builtDayColumns so the
 * size-changed handlers can rebuild only when it changes. Each card is wired through
 * MakeInteractive for click, right-click and drag, and its hover tooltip is then removed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using BakeryManager.Data;
using BakeryManager.Services;
using BakeryManager.Windows;

namespace BakeryManager.Views;

public partial class CalendarView
{
    // ---- Day view ------------------------------------------------------

    /// <summary>
    /// The number of card columns follows the space the day view has.
    /// </summary>
    private int DayCardColumns => DayViewOrders.ActualWidth > 1080 ? 3 : DayViewOrders.ActualWidth > 640 ? 2 : 1;

    /// <summary>The sentence under the day's heading.</summary>
    private string DaySummaryText(List<Order> orders)
    {
        // An empty day gets its own wording; otherwise the sentence is built from count, total,
        // deliveries and what is still owed.
        if (orders.Count == 0)
        {
            // _selected is always kept date-only, so a plain equality with DateTime.Today tells
            // whether the day shown is today.
            return _selected == DateTime.Today ? "Nothing booked today" : "Nothing booked on this day";
        }

        var deliveries = orders.Count(o => o.IsDelivery);
        // Only positive balances add up, so an overpaid order cannot cancel another's debt:
        // balances 20, -5 and 0 give 20 still to collect.
        var unpaid = orders.Sum(o => Math.Max(o.Balance, 0));
        // Pieces are appended only when they apply; for example 3 orders with 1 delivery and
        // nothing owed read "3 orders, <total>, 1 delivery, all paid".
        return $"{Plural(orders.Count, "order")}, {Ui.Money(orders.Sum(o => o.Total))}"
               + (deliveries > 0 ? $", {deliveries} deliver{(deliveries == 1 ? "y" : "ies")}" : "")
               + (unpaid > 0 ? $", {Ui.Money(unpaid)} still to collect" : ", all paid");
    }

    /// <summary>
    /// Rebuilds the whole day view from scratch, so every call clears what the last one added.
    /// </summary>
    private void BuildDay()
    {
        DayViewOrders.Children.Clear();
        // Recorded before building so the size handlers can compare it against DayCardColumns and
        // rebuild only when the column count would differ.
        _builtDayColumns = DayCardColumns;
        // OrdersOn already leaves out completed orders when Hide done is checked, so the empty
        // state also covers a day whose orders are all done.
        var orders = OrdersOn(_selected);
        if (orders.Count == 0)
        {
            // Empty state: an icon, a line of text and a button that starts a quick add for this
            // day.
            var empty = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 80, 0, 0) };
            empty.Children.Add(new TextBlock { Text = "\uE787", Style = (Style)FindResource("Icon"), FontSize = 34, Foreground = Brush("LineStrong") });
            empty.Children.Add(new TextBlock { Text = "No orders on this day yet.", Foreground = Brush("Muted"), Margin = new Thickness(0, 12, 0, 14), HorizontalAlignment = HorizontalAlignment.Center });
            var add = new Button
            {
                Content = "Add an order", Tag = "\uE710", Style = (Style)FindResource("PrimaryButton"),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0)
            };
            // The lambda reads _selected when clicked, not when built, so it always adds to the
            // day currently selected.
            add.Click += (_, _) => QuickAdd(_selected);
            empty.Children.Add(add);
            DayViewOrders.Children.Add(empty);
            return;
        }

        // By location: one group per place, in the places' own order. By time: one
        // group without a heading.
        List<(string Place, List<Order> Items)> groups;
        // An unset (null) IsChecked counts as "by location", the same as false.
        if (DayViewByTime.IsChecked != true)
        {
            // Places are sorted by their configured rank, and by name where ranks tie; within a
            // place the orders run by due time.
            groups = orders.GroupBy(o => o.Location)
                .OrderBy(g => CakeOptions.LocationRank(g.Key))
                .ThenBy(g => g.Key)
                .Select(g => (g.Key, g.OrderBy(o => o.DueAt).ToList()))
                .ToList();
        }
        else
        {
            // The empty place name tells the loop below to skip the heading.
            groups = new List<(string Place, List<Order> Items)> { ("", orders.OrderBy(o => o.DueAt).ToList()) };
        }

        // The heading gives the place, its count and the span of its times; a place
        // that still has to be decided is in Accent.
        var width = DayViewOrders.ActualWidth > 0 ? DayViewOrders.ActualWidth : 900;
        // Floor keeps columns times width within the row: 1001 px over 2 columns gives 500 each,
        // not 500.5. Before layout, ActualWidth is 0, so a single 900 px column is used.
        var cardWidth = Math.Floor(width / _builtDayColumns);
        foreach (var (place, items) in groups)
        {
            if (place.Length > 0)
            {
                // Items are sorted by DueAt, so First and Last are the earliest and latest times.
                // When they are equal, the heading shows a single time instead of a span.
                var first = items.First().DueAt;
                var last = items.Last().DueAt;
                // The first heading sits close to the top; later ones get 18 px of space above to
                // separate the groups.
                DayViewOrders.Children.Add(new TextBlock
                {
                    Inlines =
                    {
                        new Run(place) { FontFamily = (FontFamily)FindResource("Display"), FontSize = 19, FontWeight = FontWeights.SemiBold },
                        new Run($"   {items.Count}   {(first == last ? Prefs.Time(first) : Prefs.Time(first) + " – " + Prefs.Time(last))}") { Foreground = Brush("Muted") }
                    },
                    Foreground = place is CakeOptions.LocationNotSet or CakeOptions.NoZoneDelivery ? Brush("Accent") : Brush("Chocolate"),
                    Margin = new Thickness(6, DayViewOrders.Children.Count == 0 ? 6 : 18, 0, 8)
                });
            }
            // ItemWidth makes every card the same width, so the WrapPanel fills each row with
            // exactly the column count.
            var cards = new WrapPanel { ItemWidth = cardWidth };
            foreach (var order in items)
            {
                // Orders appear in the group's due-time order.
                cards.Children.Add(DayCard(order));
            }
            DayViewOrders.Children.Add(cards);
        }
    }

    /// <summary>A full-size order card for the day view: time and status, customer,
    /// cake, picture buttons, then place and payment.</summary>
    private FrameworkElement DayCard(Order order)
    {
        // The card is a vertical stack: header, customer, cake details, picture buttons, then
        // place and payment.
        var column = new StackPanel();

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // The badge background is a soft tint (0.14) of the status colour, with the text in the
        // full colour.
        var statusBadge = new Border
        {
            Background = OrderColors.SoftFor(Ui.StatusBrush(order.Status).Color.ToString(), 0.14),
            CornerRadius = new CornerRadius(9), Padding = new Thickness(9, 2, 9, 3), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = order.Status.ToString(), Foreground = Ui.StatusBrush(order.Status), FontSize = 12, FontWeight = FontWeights.SemiBold }
        };
        // A DockPanel lets its last child fill the rest, so the badge is docked right and added
        // before the time text.
        DockPanel.SetDock(statusBadge, Dock.Right);
        header.Children.Add(statusBadge);
        header.Children.Add(new TextBlock
        {
            Text = Prefs.Time(order.DueAt),
            FontFamily = (FontFamily)FindResource("Display"), FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = Brush("Chocolate")
        });
        column.Children.Add(header);

        var customerPart = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        customerPart.Children.Add(new TextBlock { Text = order.Customer.Name, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brush("Chocolate"), TextTrimming = TextTrimming.CharacterEllipsis });
        // Phone and contact person are joined with three spaces. The contact is dropped when it
        // just repeats the customer's name, and blank parts are filtered out.
        var contact = string.Join("   ", new[] { order.Customer.Phone, order.Customer.Contact != order.Customer.Name ? order.Customer.Contact : null }
            .Where(c => !string.IsNullOrWhiteSpace(c)));
        // Without a phone or separate contact, no empty second line is added.
        if (contact.Length > 0)
        {
            customerPart.Children.Add(new TextBlock { Text = contact, FontSize = 12.5, Foreground = Brush("Muted") });
        }
        // Puts the customer's 40 px picture to the left of the name block, with a 12 px gap.
        column.Children.Add(WithPicture(order.Customer, 40, customerPart, 12));

        var about = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Null when the order has no reference picture. A thumb that does appear swallows its own
        // left clicks, so clicking it does not open the order.
        var photo = CakeThumb(order, 72);
        if (photo != null)
        {
            photo.Margin = new Thickness(0, 0, 0, 8);
            about.Children.Add(photo);
        }
        about.Children.Add(new TextBlock { Text = order.Title, FontWeight = FontWeights.SemiBold, Foreground = Brush("Chocolate"), TextWrapping = TextWrapping.Wrap });
        // Either badge helper may return null when there is nothing to show, and only non-null
        // ones are added.
        var big = FlagChips.BigBadge(order, 13);
        if (big != null) about.Children.Add(big);
        var flag = FlagChips.Badge(order.Flags, 13);
        if (flag != null) about.Children.Add(flag);
        if (!string.IsNullOrWhiteSpace(order.Color))
        {
            about.Children.Add(new TextBlock { Text = "Colour: " + order.Color, Foreground = Brush("Muted"), TextWrapping = TextWrapping.Wrap });
        }
        if (!string.IsNullOrWhiteSpace(order.CakeText))
        {
            about.Children.Add(new TextBlock { Text = Ui.Quoted(order.CakeText), FontStyle = FontStyles.Italic, Foreground = Brush("Chocolate"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        }
        if (!string.IsNullOrWhiteSpace(order.Details))
        {
            // Long details are capped at 60 px high and trimmed with an ellipsis so one card
            // cannot grow without limit.
            about.Children.Add(new TextBlock { Text = order.Details, Foreground = Brush("Muted"), TextWrapping = TextWrapping.Wrap, MaxHeight = 60, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) });
        }
        column.Children.Add(about);

        // One button per kind of picture the order has.
        var pictures = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Reference pictures and print pictures each get a button, with their own label and icon
        // glyph.
        foreach (var (kind, label, icon) in new[] { (ImageKind.Reference, "Show reference", "\uEB9F"), (ImageKind.Print, "Show print", "\uE749") })
        {
            // A kind with no pictures gets no button; two or more show the count, for example
            // "Show print (2)".
            var count = order.Images.Count(i => i.Kind == kind);
            if (count == 0)
            {
                continue;
            }
            var show = new Button
            {
                Content = count > 1 ? $"{label} ({count})" : label, Tag = icon,
                Padding = new Thickness(10, 5, 12, 5), MinHeight = 32, Margin = new Thickness(0, 0, 8, 0)
            };
            // Marks the click handled before opening the viewer on that kind, so it goes no
            // further up the card.
            show.Click += (_, e) => { e.Handled = true; PictureViewerWindow.Show(Window.GetWindow(this), order, kind); };
            pictures.Children.Add(show);
        }
        // No picture of either kind → no empty row.
        if (pictures.Children.Count > 0)
        {
            column.Children.Add(pictures);
        }

        var payment = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The payment line is in Accent while money is owed, and otherwise in the Ready status
        // colour.
        var balanceLine = new TextBlock
        {
            Text = Ui.PaymentLine(order),
            FontWeight = FontWeights.SemiBold,
            Foreground = order.Balance > 0 ? Brush("Accent") : Ui.StatusBrush(OrderStatus.Ready),
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10, 0, 0, 0)
        };
        DockPanel.SetDock(balanceLine, Dock.Right);
        payment.Children.Add(balanceLine);
        // Deliveries with an address show "location, address"; everything else shows the location
        // alone.
        var location = order.IsDelivery && !string.IsNullOrWhiteSpace(order.DeliveryAddress) ? order.Location + ", " + order.DeliveryAddress : order.Location;
        payment.Children.Add(new TextBlock { Inlines = { new Run("\uE81D ") { FontFamily = (FontFamily)FindResource("Icons"), FontSize = 12 }, new Run(location) }, Foreground = Brush("Muted"), TextWrapping = TextWrapping.Wrap });
        column.Children.Add(payment);

        // The colour stripe shares a Grid cell with the content. Its -12 left margin pulls it into
        // the card's 18 px left padding, beside the text rather than under it.
        var stripe = new Border { Width = 4, CornerRadius = new CornerRadius(2), Background = OrderColors.Brush(order, ColorMode), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-12, 2, 0, 2) };
        var surface = new Grid();
        surface.Children.Add(stripe);
        surface.Children.Add(column);
        var card = new Border
        {
            Child = surface, Margin = new Thickness(6), Padding = new Thickness(18, 14, 16, 14), CornerRadius = new CornerRadius(14),
            BorderBrush = Brush("Line"), BorderThickness = new Thickness(1), Cursor = Cursors.Hand
        };
        // Hover swaps the Surface background for RowHover.
        Motion.HoverFill(card, Brush("Surface"), Brush("RowHover"));
        // MakeInteractive sets a placeholder tooltip to open the preview; the next line clears it,
        // so this order matters.
        MakeInteractive(card, order);
        // The full-size card already shows what the preview would.
        card.ToolTip = null;
        // Returned to BuildDay, which adds it to the group's WrapPanel.
        return card;
    }
}
