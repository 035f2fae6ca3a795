/*
 * A calendar of orders with month, week and day views over shared state: _month, _selected and the
 * mode flags. Refresh loads the orders for the current Range from Store, leaves out cancelled
 * ones, sorts them by due time, then calls Build and plays a slide or rise animation if one is
 * pending. Build shows the right view, sets the title and summary, and builds the month grid, week
 * columns or day cards; in month mode it also fills the side panel. Every view reads a day's
 * orders through OrdersOn, which caches a lookup by date. Navigation handlers change the state and
 * call Refresh, or only Build when the data on hand still covers the change.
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

/// <summary>A month of jobs.</summary>
///
/// <remarks>
/// A booking is a <c>Border</c>, not a <c>Button</c>: a button swallows right-click, and
/// the order's own menu is one right-click from the calendar. One click opens, right-click
/// configures, a drag moves, hover shows the cake.
/// </remarks>
public partial class CalendarView : UserControl, IRefreshable
{
    /// <summary>
    /// The one key shared by DoDragDrop and every drop target.
    /// </summary>
    private const string DragFormat = "BakeryManager.OrderId";

    /// <summary>
    /// Always the first of a month; GridStart and the month title depend on that.
    /// </summary>
    private DateTime _month;
    /// <summary>
    /// Kept date-only, so comparisons with grid days and DateTime.Today are exact.
    /// </summary>
    private DateTime _selected;
    private bool _weekMode;
    private bool _dayMode;
    /// <summary>
    /// Set when switching into day mode and cleared by Refresh after the rise animation.
    /// </summary>
    private bool _enteringDay;
    /// <summary>
    /// Replaced with a new list on every Refresh; OrdersOn's cache detects a reload by reference.
    /// </summary>
    private List<Order> _orders = new();
    /// <summary>
    /// Each Refresh takes a new number, and results are used only if it is still the latest.
    /// </summary>
    private int _loadVersion;
    private const double SlideDistance = 48;
    /// <summary>
    /// The slide offset for the next Refresh: positive slides from the right, negative from the
    /// left, 0 means no slide.
    /// </summary>
    private double _slideFrom;
    /// <summary>
    /// The last preview opened, so it can be closed when the view is hidden.
    /// </summary>
    private ToolTip? _openPreview;
    /// <summary>
    /// Set on press and cleared by a drag or a release; it tells a click from a drag.
    /// </summary>
    private Order? _pressedOrder;
    private Point _pressPoint;
    /// <summary>
    /// The date lookup built from Shown, together with the list and Hide done value it was built
    /// from.
    /// </summary>
    private ILookup<DateTime, Order>? _byDay;
    private (List<Order>, bool) _byDayOf;
    /// <summary>
    /// Column and chip counts from the last build; size handlers compare them to decide whether to
    /// rebuild.
    /// </summary>
    private int _builtDayColumns;
    private int _builtChips;

    // What the orders could be coloured by, with the wording for the Colour by box.
    private static readonly (ColorBy Mode, string Name)[] ColorModes =
    {
        (ColorBy.Status, "Status"), (ColorBy.Location, "Location"),
        (ColorBy.Payment, "Payment"), (ColorBy.Label, "My labels"), (ColorBy.Flavor, "Flavour")
    };

    /// <summary>
    /// The view starts on today and its month before the XAML is loaded.
    /// </summary>
    public CalendarView()
    {
        _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _selected = DateTime.Today;

        InitializeComponent();

        // A preview still open when the view is hidden is closed.
        IsVisibleChanged += (_, _) => { if (!IsVisible && _openPreview != null) { _openPreview.IsOpen = false; } };

        // The box lists names in ColorModes order, so a selected index maps straight back to a
        // mode.
        ColorByBox.ItemsSource = ColorModes.Select(m => m.Name).ToList();
        Motion.Segmented(ModeSwitch);
        Motion.Segmented(DayOrderSwitch);
        Motion.Segmented(DayViewOrderSwitch);

        // Day cards are laid out in as many columns as fit: rebuild when that number changes.
        DayViewOrders.SizeChanged += (_, _) =>
        {
            // The rebuild is deferred to Background priority so it does not run inside the layout
            // pass that raised SizeChanged.
            if (_dayMode && DayCardColumns != _builtDayColumns)
            {
                Dispatcher.BeginInvoke(Build, System.Windows.Threading.DispatcherPriority.Background);
            }
        };

        // A customer picture that arrives redraws the page, at most every two seconds,
        // and waits until the page is shown if it is not.
        var redraw = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Remembers a redraw that was due while the view was hidden.
        var redrawWhenShown = false;
        redraw.Tick += (_, _) =>
        {
            // One tick per burst: the timer stops itself, and RedrawSoon starts it again on the
            // next update.
            redraw.Stop();
            if (IsVisible && _orders.Count > 0)
            {
                Build();
            }
            else
            {
                // Hidden or empty views defer the rebuild until they are shown.
                redrawWhenShown = true;
            }
        };
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && redrawWhenShown && _orders.Count > 0)
            {
                redrawWhenShown = false;
                Build();
            }
        };
        // The timer starts only if it is not already running, so any number of picture updates
        // within two seconds lead to one Build.
        void RedrawSoon() { if (!redraw.IsEnabled) { redraw.Start(); } }
        // Removing before adding keeps a second Loaded from attaching the handler twice.
        Loaded += (_, _) => { Avatars.Updated -= RedrawSoon; Avatars.Updated += RedrawSoon; };
        // Detaching on unload keeps the static Avatars event from calling into a view that is not
        // shown.
        Unloaded += (_, _) => { Avatars.Updated -= RedrawSoon; redraw.Stop(); };
    }

    private ColorBy ColorMode => Prefs.ColorBy;

    private static DayOfWeek FirstDay => Prefs.FirstDayOfWeek;

    /// <summary>The day-name row that tops the month view.</summary>
    private void BuildDayHeaders()
    {
        DayHeaders.Children.Clear();
        // Seven columns starting from the configured first day, using the current culture's short
        // day names.
        for (var column = 0; column < 7; column++)
        {
            DayHeaders.Children.Add(new TextBlock
            {
                Text = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName(DayAt(column)),
                Foreground = Brush("Muted"), FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(6, 0, 0, 0)
            });
        }
    }

    /// <summary>One swatch and label per colour the current mode uses.</summary>
    private void BuildLegend()
    {
        Legend.Children.Clear();
        // OrderColors.Legend gives label and colour pairs for the current mode.
        foreach (var (label, hex) in OrderColors.Legend(ColorMode))
        {
            var sample = new Border
            {
                Width = 10, Height = 10, CornerRadius = new CornerRadius(3),
                Background = OrderColors.BrushFor(hex), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 16, 4) };
            row.Children.Add(sample);
            row.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Brush("Muted") });
            Legend.Children.Add(row);
        }
    }

    private void ColorBy_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection has index -1 and is ignored.
        if (ColorByBox.SelectedIndex < 0)
        {
            return;
        }

        var mode = ColorModes[ColorByBox.SelectedIndex].Mode;
        // Build sets SelectedIndex itself, which raises this event again; stopping when nothing
        // changed prevents a save and rebuild loop.
        if (mode == ColorMode)
        {
            return;
        }

        // The choice is saved first, because Build reads the mode back through ColorMode.
        Prefs.SaveMine(s => s.ColorBy = mode.ToString());
        Build();
    }

    /// <summary>The day of the week shown in a column, counted from the configured first day.</summary>
    private static DayOfWeek DayAt(int column) => (DayOfWeek)(((int)FirstDay + column) % 7);

    private static DateTime StartOfWeek(DateTime day)
    {
        // Counts back to the configured first day: with Monday first, a Sunday gives (0 - 1 + 7) %
        // 7 = 6, so it goes back six days.
        var offset = ((int)day.DayOfWeek - (int)FirstDay + 7) % 7;
        return day.Date.AddDays(-offset);
    }

    /// <summary>
    /// The month grid starts on the week containing the first, so its 42 days (six weeks) always
    /// cover the whole month.
    /// </summary>
    private DateTime GridStart => StartOfWeek(_month);

    /// <summary>What the header says and what gets loaded depend on the zoom level.</summary>
    private (DateTime From, DateTime To) Range => _dayMode switch
    {
        true => (_selected.Date, _selected.Date.AddDays(1)),
        _ when _weekMode => (StartOfWeek(_selected), StartOfWeek(_selected).AddDays(7)),
        _ => (GridStart, GridStart.AddDays(42))
    };

    /// <summary>
    /// Loads the orders for the current range and redraws, playing a pending slide or rise
    /// animation.
    /// </summary>
    public async void Refresh()
    {
        var (from, to) = Range;
        var version = ++_loadVersion;
        Loading.Visibility = Visibility.Visible;
        // Cancelled orders never reach the calendar, and the sort by due time carries through to
        // every per-day list.
        var orders = Store.Orders.Where(o => o.DueAt >= from && o.DueAt < to && o.Status != OrderStatus.Cancelled)
            .OrderBy(o => o.DueAt).ToList();
        if (version != _loadVersion)
        {
            return;
        }

        Loading.Visibility = Visibility.Collapsed;
        // A new list reference invalidates the OrdersOn cache.
        _orders = orders;
        Build();
        // The rise takes precedence and also cancels any slide set in the same step.
        if (_enteringDay)
        {
            // Entering the day view rises into place; every other change slides.
            Motion.Rise(DayView, 14, 340);
            _enteringDay = false;
            // Both are reset so the next Refresh does not replay the animation.
            _slideFrom = 0;
        }
        else if (_slideFrom != 0)
        {
            // Slides whichever view is showing.
            Motion.SlideIn(_dayMode ? DayView : _weekMode ? WeekDays : Days, _slideFrom, 340);
            _slideFrom = 0;
        }
        // Focus comes back here so the arrow keys keep navigating after a reload, unless a child
        // already has it.
        if (IsVisible && !IsKeyboardFocusWithin)
        {
            Keyboard.Focus(this);
        }
    }

    private IEnumerable<Order> Shown =>
        HideDoneCheck.IsChecked == true ? _orders.Where(o => o.Status != OrderStatus.Completed) : _orders;

    private List<Order> OrdersOn(DateTime day)
    {
        // The cache key is the current list and the Hide done value; changing either rebuilds the
        // lookup.
        var key = (_orders, HideDoneCheck.IsChecked == true);
        if (_byDay == null || !ReferenceEquals(_byDayOf.Item1, key.Item1) || _byDayOf.Item2 != key.Item2)
        {
            // Grouped by date only, so every time on a day lands under the same key.
            _byDay = Shown.ToLookup(o => o.DueAt.Date);
            _byDayOf = key;
        }
        // A day with no orders gives an empty list, and callers get their own copy.
        return _byDay[day].ToList();
    }

    private void Build()
    {
        // Load the pictures in the order they are needed: the soonest due first.
        Avatars.Request(_orders.OrderBy(o => Math.Abs((o.DueAt - DateTime.Now).TotalHours)).Select(o => o.Customer));
        // Rebuilt each time so a changed first day of the week takes effect.
        BuildDayHeaders();
        BuildLegend();
        // Keeps the box in step with the saved mode; ColorBy_Changed ignores the resulting event
        // because the mode has not changed.
        ColorByBox.SelectedIndex = Array.FindIndex(ColorModes, m => m.Mode == ColorMode);

        var monthMode = !_weekMode && !_dayMode;
        // Only one of the three views is visible; the day-name row belongs to the month grid.
        Days.Visibility = DayHeaders.Visibility = monthMode ? Visibility.Visible : Visibility.Collapsed;
        WeekDays.Visibility = _weekMode ? Visibility.Visible : Visibility.Collapsed;
        DayView.Visibility = _dayMode ? Visibility.Visible : Visibility.Collapsed;
        // The side panel shows only in month mode, and only when the view is wide enough.
        SizeSidePanel(monthMode);
        List<Order> periodOrders;

        if (_dayMode)
        {
            MonthTitle.Text = _selected.ToString("dddd d MMMM yyyy");
            // Day and week ranges hold exactly the period, so every shown order counts.
            periodOrders = Shown.ToList();
            BuildDay();
        }
        else if (_weekMode)
        {
            var weekStart = StartOfWeek(_selected);
            MonthTitle.Text = weekStart.Month == weekStart.AddDays(6).Month
                ? $"{weekStart.Day} – {weekStart.AddDays(6):d MMMM yyyy}"
                : $"{weekStart:d MMM} – {weekStart.AddDays(6):d MMM yyyy}";
            periodOrders = Shown.ToList();
            BuildWeek(weekStart);
        }
        else
        {
            MonthTitle.Text = _month.ToString("MMMM yyyy");
            // The month grid loads spill-over days from neighbouring months, so the summary keeps
            // only orders in _month.
            periodOrders = Shown.Where(o => o.DueAt.Month == _month.Month && o.DueAt.Year == _month.Year).ToList();
            BuildMonth();
        }

        // The day view uses its own sentence; week and month use Summary.
        RangeSummary.Text = _dayMode ? DaySummaryText(periodOrders) : Summary(periodOrders, _weekMode ? "this week" : "this month");

        if (monthMode)
        {
            // The side panel exists only in month mode.
            ShowSelectedDay();
        }
    }

    /// <summary>
    /// For example 4 orders with 1 unpaid read "4 orders this week, &lt;total&gt;, 1 not fully
    /// paid".
    /// </summary>
    private static string Summary(List<Order> orders, string period)
    {
        if (orders.Count == 0)
        {
            return "No orders " + period;
        }

        // Counts orders with any balance owed.
        var owing = orders.Count(o => o.Balance > 0);
        return $"{Plural(orders.Count, "order")} {period}, {Ui.Money(orders.Sum(o => o.Total))}"
               + (owing > 0 ? $", {owing} not fully paid" : "");
    }

    private void BuildMonth()
    {
        // Recorded so the month size handler can rebuild only when the number of chips per day
        // changes.
        _builtChips = ChipsPerDay;
        Days.Children.Clear();

        // Each day is washed towards AccentSoft by how busy it is next to the busiest day shown.
        var counts = Enumerable.Range(0, 42).Select(i => OrdersOn(GridStart.AddDays(i)).Count).ToList();
        // At least 1, so a month with no orders does not divide by zero.
        var most = Math.Max(1, counts.Max());
        var wash = (SolidColorBrush)Brush("AccentSoft");

        for (var i = 0; i < 42; i++)
        {
            var day = GridStart.AddDays(i);
            var inMonth = day.Month == _month.Month;
            var orders = OrdersOn(day);
            // Both values are date-only, so this is a plain day comparison.
            var today = day == DateTime.Today;
            var isSelected = day == _selected;

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 3) };
            // The badge says how many orders the day has.
            if (orders.Count > 0)
            {
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(9), Padding = new Thickness(6, 0, 6, 1),
                    Background = Brush("Blush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = orders.Count.ToString(), FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brush("Muted") }
                };
                DockPanel.SetDock(badge, Dock.Right);
                header.Children.Add(badge);
            }
            header.Children.Add(new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13), HorizontalAlignment = HorizontalAlignment.Left,
                Background = today ? Brush("Accent") : Brushes.Transparent,
                Child = new TextBlock
                {
                    Text = day.Day.ToString(), FontWeight = today ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = today ? Brushes.White : inMonth ? Brush("Chocolate") : Brush("Muted"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            });

            var body = new StackPanel();
            body.Children.Add(header);
            // More orders than fit become "+N more", which takes one chip's room.
            var chipsShown = orders.Count > _builtChips ? ChipsFitting(true) : orders.Count;
            foreach (var order in orders.Take(chipsShown))
            {
                body.Children.Add(Chip(order));
            }
            if (orders.Count > chipsShown)
            {
                body.Children.Add(new TextBlock { Text = $"+{orders.Count - chipsShown} more", FontSize = 11, Foreground = Brush("Accent"), Margin = new Thickness(2, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            }

            // Busier days are tinted more: with the busiest day at 4 orders, a day with 2 blends
            // 0.45 × 2 / 4 = 0.225 towards AccentSoft. Days outside the month stay Cream.
            var background = inMonth
                ? new SolidColorBrush(Blend(Theme.Paper, wash.Color, 0.45 * orders.Count / most))
                : Brush("Cream");

            var cell = new Border
            {
                Padding = new Thickness(5),
                BorderBrush = isSelected ? Brush("Accent") : Brush("Line"),
                BorderThickness = new Thickness(isSelected ? 2 : 0.5),
                Background = background,
                Child = body,
                Cursor = Cursors.Hand,
                ClipToBounds = true,
                AllowDrop = true
            };
            // The selected cell keeps its own look and gets no hover fill.
            if (!isSelected)
            {
                Motion.HoverFill(cell, background, Brush("RowHover"));
            }
            // The first click of a double-click has already selected the day; the second opens it
            // in day view.
            cell.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ClickCount == 2)
                {
                    OpenDay(day);
                }
                else
                {
                    Select(day);
                }
            };

            // The cell's own background and selection state are passed so a drag that leaves can
            // restore them.
            MakeDropTarget(cell, day, background, isSelected);
            Days.Children.Add(cell);
        }
    }

    private Border Chip(Order order)
    {
        // A chip is a compact month entry: a soft fill with a 3 px left stripe in the order's
        // colour.
        var chip = new Border
        {
            Background = OrderColors.SoftBrush(order, ColorMode),
            BorderBrush = OrderColors.Brush(order, ColorMode),
            BorderThickness = new Thickness(3, 0, 0, 0), CornerRadius = new CornerRadius(3),
            Padding = new Thickness(3, 1, 5, 1), Margin = new Thickness(0, 1, 0, 1), Cursor = Cursors.Hand
        };
        // A 15 px customer picture, then the short time, a star for big cakes, and the name
        // trimmed to fit.
        chip.Child = WithPicture(order.Customer, 15, new TextBlock
        {
            Inlines = { new Run(Prefs.ShortTime(order.DueAt) + " ") { Foreground = Brush("Muted") },
                        new Run(order.BigCake == null ? "" : "★ ") { Foreground = new SolidColorBrush(Color.FromRgb(0xC7, 0x8A, 0x00)), FontWeight = FontWeights.Bold },
                        new Run(order.Customer.Name)
            },
            Foreground = Brush("Chocolate"), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        }, 5);
        // Chips get the same click, menu, drag and preview as cards; their handled press keeps the
        // cell from reacting.
        MakeInteractive(chip, order);
        return chip;
    }

    /// <summary>
    /// One column for each of the seven days from start, each with a head and a scrolling stack of
    /// compact cards.
    /// </summary>
    private void BuildWeek(DateTime start)
    {
        WeekDays.Children.Clear();
        for (var column = 0; column < 7; column++)
        {
            var day = start.AddDays(column);
            var orders = OrdersOn(day);
            var today = day == DateTime.Today;

            // Each day is a seventh of the width; a busy day's cards scroll in their own panel.
            var head = new StackPanel { Margin = new Thickness(8, 8, 8, 6), Cursor = Cursors.Hand };
            head.Children.Add(new TextBlock { Text = day.ToString("ddd"), FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = today ? Brush("Accent") : Brush("Muted") });
            head.Children.Add(new TextBlock { Text = day.Day.ToString(), FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = today ? Brush("Accent") : Brush("Chocolate") });
            // The head's third line shows "Free", or the count and total for the day.
            head.Children.Add(new TextBlock { Text = orders.Count == 0 ? "Free" : $"{orders.Count} · {Ui.Money(orders.Sum(o => o.Total))}", FontSize = 11.5, Foreground = Brush("Muted") });

            var body = new StackPanel { Margin = new Thickness(6, 0, 6, 6) };
            foreach (var order in orders)
            {
                body.Children.Add(OrderCard(order, compact: true));
            }

            // Today's column is tinted RowHover.
            var dayColumn = new DockPanel { Background = today ? Brush("RowHover") : Brush("Surface") };
            DockPanel.SetDock(head, Dock.Top);
            dayColumn.Children.Add(head);
            dayColumn.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            var cell = new Border
            {
                Child = dayColumn,
                BorderBrush = Brush("Line"), BorderThickness = new Thickness(0.5),
                AllowDrop = true, Background = Brush("Surface"),
                ToolTip = "Double-click to add an order on this day"
            };
            // A long delay keeps the hint from popping up over the cards.
            ToolTipService.SetInitialShowDelay(cell, 1500);
            // A single click only records the day and takes focus, without a rebuild; a
            // double-click opens it in day view.
            cell.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) OpenDay(day); else { _selected = day; Keyboard.Focus(this); } };
            // Week cells are never drawn as selected, so they always restore to Surface with a
            // thin border.
            MakeDropTarget(cell, day, Brush("Surface"), false);
            WeekDays.Children.Add(cell);
        }
    }

    /// <summary>Opens the given day in day view.</summary>
    public void ShowDay(DateTime day) => OpenDay(day);

    /// <summary>
    /// Runs only after initialization has finished, then refreshes the side panel alone.
    /// </summary>
    private void DayOrder_Changed(object sender, RoutedEventArgs e)
    {
        if (IsInitialized)
        {
            ShowSelectedDay();
        }
    }

    private void DaySheet_Click(object sender, RoutedEventArgs e)
    {
        // The same sheet call as Deliveries_Click, but with the first flag false.
        Documents.ShowDaySheet(_selected, Window.GetWindow(this), false, true);
    }

    private void PrepList_Click(object sender, RoutedEventArgs e)
    {
        Documents.ShowPrepList(_selected, Window.GetWindow(this));
    }

    private void Deliveries_Click(object sender, RoutedEventArgs e)
    {
        Documents.ShowDaySheet(_selected, Window.GetWindow(this), true, true);
    }
}
