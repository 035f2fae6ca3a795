/*
 * Builds the order card used in week columns (compact) and in the month view's side panel (full).
 * Both forms show the status badge, time, customer with picture, title, badges and payment line.
 * The compact form shows only the time in its top row, adds the zone line just for deliveries and
 * uses smaller sizes. The full form adds the zone beside the time, the cake text and a reference
 * thumbnail docked on the right. Either way the card's thick left border takes the order's colour
 * for the current colour-by mode, and MakeInteractive adds the shared mouse behaviour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BakeryManager.Data;

namespace BakeryManager.Views;

public partial class CalendarView
{
    // ---- Order cards (week columns and side panel) ---------------------

    /// <summary>
    /// An order as a card: time and status, customer, cake and payment. The compact
    /// form is for week columns; the full one adds the place, the cake text and the photo.
    /// </summary>
    private Border OrderCard(Order order, bool compact)
    {
        var top = new DockPanel();
        // A smaller version of the day card's badge: a soft tint of the status colour behind the
        // status name.
        var status = new Border
        {
            Background = OrderColors.SoftFor(Ui.StatusBrush(order.Status).Color.ToString(), 0.14),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 0, 7, 1), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = order.Status.ToString(), Foreground = Ui.StatusBrush(order.Status), FontSize = 10.5, FontWeight = FontWeights.SemiBold }
        };
        // Docked right and added first, so the time text fills the rest of the row and trims with
        // an ellipsis.
        DockPanel.SetDock(status, Dock.Right);
        top.Children.Add(status);
        top.Children.Add(new TextBlock
        {
            Text = compact ? Prefs.Time(order.DueAt) : Prefs.Time(order.DueAt) + "  ·  " + ZoneText(order),
            Foreground = Brush("Muted"), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis
        });

        var text = new StackPanel();
        text.Children.Add(top);
        text.Children.Add(new TextBlock { Text = order.Customer.Name, FontWeight = FontWeights.SemiBold, Foreground = Brush("Chocolate"), TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = order.Title, TextWrapping = TextWrapping.Wrap, Foreground = Brush("Chocolate"), FontSize = compact ? 12.5 : 14 });
        var big = FlagChips.BigBadge(order, compact ? 11 : 12.5);
        if (big != null) text.Children.Add(big);
        var flag = FlagChips.Badge(order.Flags, compact ? 11 : 12.5);
        if (flag != null) text.Children.Add(flag);
        // Cake text appears only on the full card.
        if (!compact && !string.IsNullOrWhiteSpace(order.CakeText))
        {
            text.Children.Add(new TextBlock { Text = Ui.Quoted(order.CakeText), TextWrapping = TextWrapping.Wrap, FontStyle = FontStyles.Italic, Foreground = Brush("Muted") });
        }
        // Compact cards have no zone in the top row, so deliveries get it on a line of its own.
        if (compact && order.IsDelivery)
        {
            text.Children.Add(new TextBlock { Text = ZoneText(order), FontSize = 11.5, Foreground = Brush("Muted") });
        }
        text.Children.Add(new TextBlock
        {
            Text = Ui.PaymentLine(order),
            Foreground = order.Balance > 0 ? Brush("Accent") : Ui.StatusBrush(OrderStatus.Ready),
            FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 3, 0, 0)
        });

        // The avatar is 24 px with a 7 px gap on compact cards and 34 px with a 10 px gap on full
        // ones.
        FrameworkElement content = WithPicture(order.Customer, compact ? 24 : 34, text, compact ? 7 : 10);
        if (!compact)
        {
            var photo = CakeThumb(order, 46);
            if (photo != null)
            {
                photo.Margin = new Thickness(8, 2, 0, 0);
                photo.VerticalAlignment = VerticalAlignment.Top;
                DockPanel.SetDock(photo, Dock.Right);
                // The thumbnail is docked right and added first, so the avatar-and-text block
                // takes the remaining width.
                content = new DockPanel { Children = { photo, content } };
            }
        }

        // Only the left border is set, 4 px wide, which makes it a colour stripe.
        var card = new Border
        {
            Child = content,
            Padding = compact ? new Thickness(9, 6, 7, 6) : new Thickness(12, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, compact ? 6 : 8),
            CornerRadius = new CornerRadius(8),
            Background = Brush("Cream"),
            BorderBrush = OrderColors.Brush(order, ColorMode),
            BorderThickness = new Thickness(4, 0, 0, 0),
            Cursor = Cursors.Hand
        };
        // Hover swaps Cream for AccentSoft.
        Motion.HoverFill(card, Brush("Cream"), Brush("AccentSoft"));
        MakeInteractive(card, order);
        return card;
    }
}
