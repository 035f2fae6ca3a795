/*
 * Gives order elements and day cells their mouse behaviour: open on click, menu on right-click, a
 * hover preview, and drag-and-drop between days. A press stores the order and point in
 * _pressedOrder and _pressPoint. A move past the system drag distance clears them and starts the
 * drag, and a release opens the order only if the press is still stored. The drag carries the
 * order's Id under DragFormat. Drop targets accept only that format and hand the Id and day to
 * OrderActions.Move with Refresh as the callback. Preview builds the tooltip body from the order's
 * fields.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BakeryManager.Data;
using BakeryManager.Services;
using BakeryManager.Windows;

namespace BakeryManager.Views;

public partial class CalendarView
{
    // ---- Interaction ---------------------------------------------------

    /// <summary>
    /// Click opens the order, right-click configures it, dragging moves it to a
    /// day, and hovering shows a preview of it.
    /// </summary>
    /// <remarks>
    /// The pressed order travels in the <c>DataObject</c> under <see cref="DragFormat"/>.
    /// </remarks>
    private void MakeInteractive(FrameworkElement element, Order order)
    {
        // A placeholder tooltip makes the element show one; the ToolTipOpening handler
        // then swaps in the order's preview.
        element.ToolTip = "";
        // A fresh preview is built each time it opens. It is kept in _openPreview so the view can
        // close it when it is hidden.
        element.ToolTipOpening += (_, _) => element.ToolTip = _openPreview = new ToolTip { Content = Preview(order) };
        // The preview waits 350 ms so a pointer passing over the chips does not flash tooltips.
        ToolTipService.SetInitialShowDelay(element, 350);
        element.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            // The menu gets Refresh so any action taken from it redraws the calendar.
            var menu = OrderActions.Menu(order, Window.GetWindow(this), Refresh);
            menu.PlacementTarget = element;
            menu.IsOpen = true;
        };

        // Marking the press handled stops it reaching the month cell underneath, whose own handler
        // would select or open the day.
        element.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            _pressedOrder = order;
            _pressPoint = e.GetPosition(this);
        };

        element.MouseMove += (_, e) =>
        {
            // Only the element that was pressed, with the button still down, can start a drag.
            if (_pressedOrder != order || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            // A flick clears the minimum distance; a click that twitches does not.
            var moved = e.GetPosition(this) - _pressPoint;
            // Under the system's minimum distance on both axes the press is still a click.
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            // Cleared before the drag so the release that ends it does not also open the order.
            _pressedOrder = null;
            element.Opacity = 0.45;
            // DoDragDrop returns only when the drag ends, so the element stays faded for exactly
            // the drag's duration.
            DragDrop.DoDragDrop(element, new DataObject(DragFormat, order.Id), DragDropEffects.Move);
            element.Opacity = 1;
        };

        // A press that did not turn into a drag opens the order.
        element.MouseLeftButtonUp += (_, e) =>
        {
            // A release with no matching press, or one after a drag cleared it, does nothing.
            if (_pressedOrder != order)
            {
                return;
            }

            _pressedOrder = null;
            e.Handled = true;
            // Edit returns true when something changed, and only then is the data reloaded.
            if (OrderWindow.Edit(order.Id, null, Window.GetWindow(this)))
            {
                Refresh();
            }
        };
    }

    /// <summary>
    /// Day cells accept dropped orders. resting and isSelected describe the cell's own look so it
    /// can be restored afterwards.
    /// </summary>
    private void MakeDropTarget(Border cell, DateTime day, Brush resting, bool isSelected)
    {
        cell.DragEnter += (_, e) =>
        {
            // Drags of anything other than an order Id leave the cell unchanged.
            if (!e.Data.GetDataPresent(DragFormat))
            {
                return;
            }
            cell.Background = Brush("AccentSoft");
            cell.BorderBrush = Brush("Accent");
            cell.BorderThickness = new Thickness(2);
        };

        cell.DragOver += (_, e) =>
        {
            // Sets the cursor effect on every move; without Handled, the default handling could
            // override it.
            e.Effects = e.Data.GetDataPresent(DragFormat) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        };

        // Returns the cell to the same background and border BuildMonth gave it: 2 px Accent when
        // selected, 0.5 px Line otherwise.
        void Restore()
        {
            cell.Background = resting;
            cell.BorderBrush = isSelected ? Brush("Accent") : Brush("Line");
            cell.BorderThickness = new Thickness(isSelected ? 2 : 0.5);
        }

        cell.DragLeave += (_, _) => Restore();

        cell.Drop += (_, e) =>
        {
            Restore();
            // The payload is the boxed int Id; anything else is ignored after restoring the cell.
            if (e.Data.GetData(DragFormat) is not int id)
            {
                return;
            }

            // In the week view the selected day stays where it was.
            if (!_weekMode)
            {
                // In the month and day views, the drop also selects the day the order landed on.
                _selected = day;
            }
            // Move redraws through Refresh once the order has its new day.
            OrderActions.Move(id, day, Refresh);
        };
    }

    /// <summary>What floats up beside the pointer; right-click still has the menu.</summary>
    private FrameworkElement Preview(Order order)
    {
        // MinWidth keeps short previews from collapsing to a sliver.
        var body = new StackPanel { MinWidth = 200 };

        var photo = CakeThumb(order, 96);
        body.Children.Add(new TextBlock { Text = order.Customer.Name, FontWeight = FontWeights.SemiBold, FontSize = 14 });
        // The date line uses the current culture's day and month names, followed by the time and
        // the zone text.
        body.Children.Add(new TextBlock { Text = $"{order.DueAt:dddd d MMM}, {Prefs.Time(order.DueAt)}  ·  {ZoneText(order)}", Foreground = Brush("Muted") });
        if (order.ColorLabel != null)
        {
            body.Children.Add(new TextBlock { Text = "Label: " + order.ColorLabel, Foreground = Brush("Muted") });
        }
        body.Children.Add(new TextBlock { Text = order.Title, Margin = new Thickness(0, 6, 0, 0) });
        if (!string.IsNullOrWhiteSpace(order.CakeText))
        {
            body.Children.Add(new TextBlock { Text = Ui.Quoted(order.CakeText), FontStyle = FontStyles.Italic, Foreground = Brush("Muted") });
        }
        if (order.IsDelivery && !string.IsNullOrWhiteSpace(order.DeliveryAddress))
        {
            body.Children.Add(new TextBlock { Text = order.DeliveryAddress, Foreground = Brush("Muted") });
        }
        // Shows the total, then either what is still owed in Accent or "paid in full" in the Ready
        // colour.
        body.Children.Add(new TextBlock { Text = Ui.Money(order.Total) + "  ·  " + (order.Balance > 0 ? Ui.Money(order.Balance) + " still to pay" : "paid in full"), Foreground = order.Balance > 0 ? Brush("Accent") : Ui.StatusBrush(OrderStatus.Ready), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
        body.Children.Add(new TextBlock { Text = $"{order.Status}  ·  click to open, right-click for actions, drag to move", FontSize = 11.5, Foreground = Brush("Muted"), Margin = new Thickness(0, 4, 0, 0) });

        // Every text line wraps, so long cake text or addresses stay inside the tooltip.
        foreach (var inner in body.Children.OfType<TextBlock>())
        {
            inner.TextWrapping = TextWrapping.Wrap;
        }
        if (photo != null)
        {
            photo.Margin = new Thickness(0, 0, 0, 8);
            // The photo is inserted last but at index 0, so it still sits on top of the preview.
            body.Children.Insert(0, photo);
        }

        return body;
    }
}
