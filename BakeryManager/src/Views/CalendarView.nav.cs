using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using BakeryManager.Windows;

namespace BakeryManager.Views;

public partial class CalendarView
{
    /// <summary>
    /// Selects a day and moves the page with it - one call for every way of picking a day:
    /// the grid, an arrow key, the previous/next buttons. The switch to another month happens
    /// here, so the page matches the highlight.
    /// </summary>
    private void Select(DateTime day)
    {
        var (from, to) = Range;
        // The page slides when the new day is outside the loaded range or, in month view, outside
        // the current month. It slides forward or back depending on the direction.
        if (day.Date < from || day.Date >= to || (!_weekMode && !_dayMode && (day.Year, day.Month) != (_month.Year, _month.Month)))
        {
            _slideFrom = day.Date > _selected ? SlideDistance : -SlideDistance;
        }
        _selected = day.Date;
        // A click leaves focus on whatever was clicked; the arrow keys need it here.
        Keyboard.Focus(this);
        // Outside week view, moving to another month also moves the page to that month.
        if (!_weekMode && (_selected.Year, _selected.Month) != (_month.Year, _month.Month))
        {
            _month = new DateTime(_selected.Year, _selected.Month, 1);
            Refresh();
        }
        else if (_selected < from || _selected >= to)
        {
            Refresh();
        }
        else
        {
            Build();
        }
    }

    private void Calendar_KeyDown(object sender, KeyEventArgs e)
    {
        // Typing must not move the page, and Left/Right there are caret moves.
        if (e.OriginalSource is TextBoxBase or ComboBox)
        {
            return;
        }

        var next = e.Key switch
        {
            // Arrows move by a day or a week; PageUp/PageDown by what the view shows.
            Key.Left => _selected.AddDays(-1),
            Key.Right => _selected.AddDays(1),
            Key.Up => _selected.AddDays(-7),
            Key.Down => _selected.AddDays(7),
            Key.PageUp => _dayMode ? _selected.AddDays(-1) : _weekMode ? _selected.AddDays(-7) : _selected.AddMonths(-1),
            Key.PageDown => _dayMode ? _selected.AddDays(1) : _weekMode ? _selected.AddDays(7) : _selected.AddMonths(1),
            Key.Home => DateTime.Today,
            _ => (DateTime?)null
        };

        if (next is { } day)
        {
            Select(day);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            QuickAdd(_selected);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _dayMode)
        {
            MonthMode.IsChecked = true;
            e.Handled = true;
        }
    }

    private DateTime _lastWheel;

    private void Days_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // A single gesture sends many wheel ticks; ticks less than 300 ms apart are ignored, so a
        // gesture moves only one month.
        if ((DateTime.Now - _lastWheel).TotalMilliseconds < 300)
        {
            return;
        }

        _lastWheel = DateTime.Now;
        ChangeMonth(e.Delta > 0 ? -1 : 1);
        e.Handled = true;
    }

    private void ChangeMonth(int by)
    {
        _month = _month.AddMonths(by);
        // Without this the page jumps to the next month instantly while the arrows
        // and the number move - the eye has to find the change.
        _slideFrom = by > 0 ? SlideDistance : -SlideDistance;
        // The day is clamped to the new month's length. For example, 31 March becomes 30 April.
        _selected = new DateTime(_month.Year, _month.Month, Math.Min(_selected.Day, DateTime.DaysInMonth(_month.Year, _month.Month)));
        Refresh();
    }

    private void Prev_Click(object sender, RoutedEventArgs e)
    {
        // Back by a day, a week or a month, as the view shows.
        if (_dayMode)
        {
            Select(_selected.AddDays(-1));
        }
        else if (_weekMode)
        {
            Select(_selected.AddDays(-7));
        }
        else
        {
            ChangeMonth(-1);
        }
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_dayMode)
        {
            Select(_selected.AddDays(1));
        }
        else if (_weekMode)
        {
            Select(_selected.AddDays(7));
        }
        else
        {
            ChangeMonth(1);
        }
    }

    private void Today_Click(object sender, RoutedEventArgs e)
    {
        _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _selected = DateTime.Today;
        Refresh();
    }

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        // Checked fires for the default IsChecked while InitializeComponent is running.
        if (!IsInitialized)
        {
            return;
        }
        var wasDay = _dayMode;
        _weekMode = WeekMode.IsChecked == true;
        _dayMode = DayMode.IsChecked == true;
        // Entering the day view rises into place; the flag covers every way day is
        // reached - this button and <see cref="OpenDay"/>.
        _enteringDay = _dayMode && !wasDay;
        // The month follows the selected day so that leaving week or day view shows the month that
        // contains it.
        _month = new DateTime(_selected.Year, _selected.Month, 1);
        Refresh();
    }

    /// <summary>Opens a day in day view.</summary>
    private void OpenDay(DateTime day)
    {
        _selected = day.Date;
        // Already in day view, IsChecked would not change and no event would fire, so the view is
        // refreshed directly.
        if (_dayMode)
        {
            Refresh();
        }
        else
        {
            // IsChecked → Checked on the button group → Mode_Changed: the same
            // wiring as the button's own tap, not a special case of it.
            DayMode.IsChecked = true;
        }
    }

    private void DayViewOrder_Changed(object sender, RoutedEventArgs e)
    {
        if (IsInitialized && _dayMode)
        {
            Build();
        }
    }

    private void HideDone_Changed(object sender, RoutedEventArgs e)
    {
        Build();
    }

    private void QuickAdd(DateTime day)
    {
        QuickOrderPanel.Show(Window.GetWindow(this), day);
    }

    private void QuickAddOnDay_Click(object sender, RoutedEventArgs e)
    {
        QuickAdd(_selected);
    }

    private void NewOnDay_Click(object sender, RoutedEventArgs e)
    {
        if (OrderWindow.Edit(null, _selected, Window.GetWindow(this)))
        {
            Refresh();
        }
    }

    private void Calendar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_dayMode)
        {
            // The number of card columns follows the width, so a resize may need a rebuild.
            if (DayCardColumns != _builtDayColumns)
            {
                // Deferring the rebuild keeps it out of the current layout pass.
                Dispatcher.BeginInvoke(Build, DispatcherPriority.Background);
            }
            return;
        }
        // Week columns are a uniform grid and need no rebuild when the size changes.
        if (_weekMode)
        {
            return;
        }
        SizeSidePanel(monthMode: true);
        // SizeChanged fires during layout - defer past it instead of rebuilding the
        // whole calendar mid-measure.
        Dispatcher.BeginInvoke(() =>
        {
            // With no orders there are no chips to refit, so a rebuild would change nothing.
            if (ChipsPerDay != _builtChips && _orders.Count > 0)
            {
                Build();
            }
        }, DispatcherPriority.Background);
    }
}
