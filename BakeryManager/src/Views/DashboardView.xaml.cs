/*
 * Builds the bakery's dashboard and, when constructed with stats set to true, the stats page, both
 * from one cached snapshot of orders, prices and expenses. Refresh copies non-cancelled orders and
 * prices from Store, refetches expenses and café payments for managers at most about every three
 * minutes, and then calls Build. Build works out the selected period's date range, filters booked
 * orders into it, and fills the KPI cards; after that it fills either the charts (stats page) or
 * the order board, today's deliveries and the week-ahead chart. The fields _orders, _expenses,
 * _cafePayments and _prices are shared by every builder, so until the first Refresh completes they
 * are empty and every figure reads zero. Period tabs, board tabs and the show-all button rebuild
 * from this cache without fetching anything.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BakeryManager.Data;
using BakeryManager.Services;
using BakeryManager.Windows;

namespace BakeryManager.Views;

public partial class DashboardView : UserControl, IRefreshable
{
    /// <summary>
    /// The four date ranges the period tabs switch between; Range turns each one into concrete from
    /// and to dates plus a previous window for comparison.
    /// </summary>
    private enum Period
    {
        ThisMonth,
        ThreeMonths,
        ThisYear,
        AllTime,
    }

    /// <summary>
    /// Starts at the enum's default, ThisMonth, which is why the "This month" tab is the one
    /// checked when the view is constructed.
    /// </summary>
    private Period _period;

    /// <summary>
    /// The order of this array is the left-to-right order of the period tabs, and each label is the
    /// text shown on its tab.
    /// </summary>
    private static readonly (Period Period, string Label)[] Periods =
    {
        (Period.ThisMonth, "This month"),
        (Period.ThreeMonths, "3 months"),
        (Period.ThisYear, "This year"),
        (Period.AllTime, "All time"),
    };

    /// <summary>
    /// Only the newest load gets to show its numbers; an older one that finishes late
    /// must not put stale numbers on the screen.
    /// </summary>
    private int _loadVersion;

    /// <summary>
    /// Only builds the static parts and the period tabs; no figures appear until Refresh loads data
    /// and calls Build.
    /// </summary>
    public DashboardView(bool stats = false)
    {
        InitializeComponent();
        _stats = stats;
        // The stats page has no "today" panel and no add-order button, so both are collapsed there
        // and left visible on the dashboard.
        NowPanel.Visibility = AddOrderButton.Visibility = stats ? Visibility.Collapsed : Visibility.Visible;
        foreach (var (period, label) in Periods)
        {
            // IsChecked is set here, before the Checked handler is attached below, so building the
            // tabs does not trigger a Build against still-empty data.
            var tab = new RadioButton
            {
                Content = label,
                GroupName = stats ? "statsPeriod" : "dashboardPeriod",
                IsChecked = period == _period,
                Style = (Style)FindResource("TabButton"),
            };
            // Switching period only recomputes from the cached lists; no server call happens, so
            // the figures change at once.
            tab.Checked += (_, _) =>
            {
                _period = period;
                Build();
            };
            PeriodTabs.Children.Add(tab);
        }
        // The cast expects PeriodTabs to sit directly inside a Border in the XAML; any other
        // parent would throw InvalidCastException here.
        Motion.Segmented((Border)PeriodTabs.Parent);
    }

    /// <summary>
    /// Async void, so it can be called fire-and-forget from event handlers and action callbacks; a
    /// failed fetch is swallowed below and does not reach the caller.
    /// </summary>
    public async void Refresh()
    {
        // Each call takes a new number; if another Refresh starts while this one is awaiting,
        // _loadVersion moves past this value and the check further down discards this call's
        // results, leaving the newer call to hide the spinner.
        var version = ++_loadVersion;
        // Take a fresh copy of the cached orders before reading them, so an order
        // that was just saved shows up in the numbers.
        Loading.Visibility = Visibility.Visible;
        // Cancelled orders are dropped here, once, so every later count, including Booked, the
        // board tabs and "still to collect", never sees them.
        var orders = Store.Orders.Where(o => o.Status != OrderStatus.Cancelled).ToList();
        var prices = Store.Prices;
        // Starts from the expenses already cached, so when the fetch is skipped or fails the
        // profit figures keep using the last good list.
        var expenses = _expenses;
        // The server does not push expenses or café payments to our cache on its
        // own. Fetch them no more than about once every three minutes, so the
        // profit numbers stay roughly up to date without hammering it.
        if (Api.IsManager && Store.Online && DateTime.Now - _expensesFetched > TimeSpan.FromMinutes(3))
        {
            // _expensesFetched starts at DateTime.MinValue, so the first manager refresh while
            // online always fetches. A failure leaves the timestamp unchanged, so the next refresh
            // tries again instead of waiting three minutes.
            try
            {
                expenses = await Api.SendAsync<List<Expense>>(HttpMethod.Get, "api/expenses", null);
                _cafePayments = await Api.SendAsync<List<CafePayment>>(HttpMethod.Get, "api/cafe-payments", null);
                _expensesFetched = DateTime.Now;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
        // Bail out if a newer Refresh has started; its results, not these, are the ones that
        // should reach the screen.
        if (version != _loadVersion) return;
        Loading.Visibility = Visibility.Collapsed;
        _orders = orders;
        _expenses = expenses;
        _prices = prices;
        Build();
    }

    /// <summary>
    /// Resizing only re-lays out what is already built (KPI columns, header placement, grid column
    /// counts); no cards are rebuilt.
    /// </summary>
    private void Dashboard_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        FitKpis();
        // On a narrow window the tools drop below the heading instead of sitting
        // beside it.
        var narrow = ActualWidth < 1100;
        DockPanel.SetDock(HeaderTools, narrow ? Dock.Bottom : Dock.Right);
        HeaderTools.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
        HeaderTools.Margin = new Thickness(0, narrow ? 12 : 0, 0, 0);
        DockPanel.SetDock(BoardTools, narrow ? Dock.Bottom : Dock.Right);
        BoardTools.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
        BoardTools.Margin = new Thickness(0, 8, 0, narrow ? 8 : 0);

        // Board and chart grids are updated in place with the new column counts, so their cards
        // are not recreated or re-animated.
        foreach (var grid in BoardDays.Children.OfType<UniformGrid>())
            grid.Columns = BoardColumns;

        foreach (var grid in ChartGroups.Children.OfType<UniformGrid>())
            grid.Columns = ChartColumns;
    }

    /// <summary>
    /// One chart per row below 1050 wide, otherwise two side by side.
    /// </summary>
    private int ChartColumns => ActualWidth < 1050 ? 1 : 2;

    // ---------------------------------------------------------------- data

    /// <summary>
    /// Placed orders, not the ones still waiting to be booked: an enquiry or a
    /// quote would badly distort every number here until it is sorted out.
    /// </summary>
    private IEnumerable<Order> Booked => _orders.Where(o => !o.NotBooked);

    /// <summary>
    /// The non-cancelled order snapshot taken by Refresh; the board, the deliveries list, the week
    /// ahead and "still to collect" read it directly, while sales figures go through Booked.
    /// </summary>
    private List<Order> _orders = new();
    private List<CafePayment> _cafePayments = new();
    private List<Expense> _expenses = new();
    /// <summary>
    /// DateTime.MinValue means "never fetched", which makes the three-minute check in Refresh pass
    /// on the first try.
    /// </summary>
    private DateTime _expensesFetched = DateTime.MinValue;
    /// <summary>
    /// The price list snapshot used by PriceFor to find each order's cost entry and passed to
    /// PriceBook.CostOf by ProfitFor.
    /// </summary>
    private List<PriceEntry> _prices = new();

    /// <summary>
    /// Whether the board's cards animate in: only when the list has changed, not
    /// on every rebuild of it.
    /// </summary>
    private bool _animateCards = true;

    /// <summary>
    /// Where the selected tab's underline currently sits, so asking to go to the same
    /// place twice does not start the same slide again.
    /// </summary>
    private (double X, double Width) _lineAt = (-1, -1);

    /// <summary>
    /// Whether the figures count up: only on the first build since the program
    /// started, so later refreshes do not keep replaying it.
    /// </summary>
    private static bool _countUp = true;

    /// <summary>
    /// Opens the quick order panel for today; this handler does not refresh the view afterwards.
    /// </summary>
    private void AddOrder_Click(object sender, RoutedEventArgs e) =>
        QuickOrderPanel.Show(Window.GetWindow(this), DateTime.Today);

    /// <summary>The stats page shows the same figures, with charts in place of the board.</summary>
    private readonly bool _stats;

    /// <summary>
    /// Cards are added in reading order. Non-managers get only Orders and Still to collect.
    /// Managers get Sales, USD sales when any, Refunds when any, Café sales when any, Orders,
    /// Estimated profit and Still to collect. before and prevFrom/prevTo are null only for All
    /// time.
    /// </summary>
    private void BuildKpis(List<Order> now, List<Order>? before, string compare,
        DateTime from, DateTime to, DateTime? prevFrom, DateTime? prevTo)
    {
        decimal Sales(List<Order> o) => o.Sum(x => x.Total);
        // The Sales card counts only what was taken in local currency, net of refunds. For example
        // Total 1000, PaidUsdInMvr 300 and Refunded 50 give 650.
        decimal Mvr(List<Order> o) => o.Sum(x => x.Total - x.PaidUsdInMvr - x.Refunded);
        decimal Usd(List<Order> o) => o.Sum(x => x.PaidUsd);

        // Must come before the first Kpi call, because Kpi treats the card it builds as the first
        // one, with larger type, only while Kpis is empty.
        Kpis.Children.Clear();

        // Average order value uses gross Total and is zero for an empty period, which avoids
        // dividing by zero.
        var average = now.Count == 0 ? 0 : Sales(now) / now.Count;

        if (!Api.IsManager)
        {
            Kpis.Children.Add(Kpi("Orders", now.Count.ToString("N0"),
                before is null ? null : Change(now.Count, before.Count),
                compare, countTo: now.Count, format: v => v.ToString("N0"),
                onClick: () => Main?.ShowOrders(OrdersView.All),
                goesTo: "Open the orders list"));
            AddStillToCollect();
            return;
        }

        Kpis.Children.Add(Kpi("Sales", Ui.Money(Mvr(now)),
            before is null ? null : Change((double)Mvr(now), (double)Mvr(before)),
            compare, countTo: Mvr(now), format: Ui.Money,
            onClick: () => Main?.Navigate("NavSales"),
            goesTo: "Open Sales: every payment, and who still owes"));

        // The USD card appears only when this period took any USD, and its change is measured
        // against USD taken in the previous period.
        if (Usd(now) > 0)
            Kpis.Children.Add(Kpi("Sales (USD)", $"USD {Usd(now):#,0.##}",
                before is null ? null : Change((double)Usd(now), (double)Usd(before)),
                $"{(compare.Length > 0 ? compare + ", " : "")}worth {Ui.Money(now.Sum(x => x.PaidUsdInMvr))}",
                countTo: Usd(now), format: v => $"USD {v:#,0.##}"));

        // Refunds come from every order's payments and are dated by when they were paid, not by
        // the order's due date, so a refund made this month on an older order counts this month.
        var allRefunds = _orders.SelectMany(o => o.Payments.Where(p => p.IsRefund)).ToList();
        decimal Refunded(DateTime start, DateTime end) => allRefunds
            .Where(p => p.PaidOn >= start && p.PaidOn < end).Sum(p => p.Amount);
        var refunded = Refunded(from, to);
        // Without a previous window (All time), the previous refund total is zero and the card
        // gets no change arrow.
        var prevRefunded = prevFrom is null ? 0 : Refunded(prevFrom.Value, prevTo!.Value);
        var refundCount = allRefunds.Count(p => p.PaidOn >= from && p.PaidOn < to);
        // The card also shows when the previous period had refunds but this one has none, so a
        // drop to zero is still visible.
        if (refundCount > 0 || prevRefunded > 0)
        {
            Kpis.Children.Add(Kpi("Refunds", Ui.Money(refunded),
                prevFrom is null ? null : Change((double)refunded, (double)prevRefunded),
                $"{(compare.Length > 0 ? compare + ", " : "")}{refundCount} refund{(refundCount == 1 ? "" : "s")}, already taken off sales",
                countTo: refunded, format: Ui.Money));
        }

        // Café payments get a card of their own, shown only once there has
        // actually been one.
        decimal Cafes(DateTime start, DateTime end) => _cafePayments
            .Where(p => p.PaidOn >= start && p.PaidOn < end).Sum(p => p.Amount);
        // Shown as soon as any café payment has been fetched at all, even when none falls inside
        // the selected period.
        if (_cafePayments.Count > 0)
        {
            Kpis.Children.Add(Kpi("Café sales", Ui.Money(Cafes(from, to)),
                prevFrom is null ? null : Change((double)Cafes(from, to), (double)Cafes(prevFrom.Value, prevTo!.Value)),
                $"{(compare.Length > 0 ? compare + ", " : "")}paid by cafés & restaurants",
                countTo: Cafes(from, to), format: Ui.Money,
                onClick: () => Main?.Navigate("NavCafes"),
                goesTo: "Open Cafés"));
        }

        Kpis.Children.Add(Kpi("Orders", now.Count.ToString("N0"),
            before is null ? null : Change(now.Count, before.Count),
            $"{(compare.Length > 0 ? compare + ", " : "")}average {Ui.Money(average)}",
            countTo: now.Count, format: v => v.ToString("N0"),
            onClick: () => Main?.ShowOrders(OrdersView.All),
            goesTo: "Open the orders list"));

        // Profit for orders due in the period, with expenses dated inside the same from–to window.
        var profit = ProfitFor(now, from, to);
        // With nothing costed and no expenses, a profit figure would just be sales, so a prompt is
        // shown instead, with no change arrow.
        if (profit.CostedOrders == 0 && profit.Expenses == 0)
        {
            Kpis.Children.Add(Kpi("Estimated profit", "—", null,
                "add costs in Prices & costs to see this"));
        }
        else
        {
            // The previous profit is computed only when both a previous window and its order list
            // exist, which excludes All time.
            var previous = prevFrom is null || before is null ? null : ProfitFor(before, prevFrom.Value, prevTo!.Value);
            Kpis.Children.Add(Kpi("Estimated profit", Ui.Money(profit.Amount),
                previous is null || (previous.CostedOrders <= 0 && previous.Expenses <= 0) ? null : Change((double)profit.Amount, (double)previous.Amount),
                profit.Sales > 0 ? $"{profit.Amount / profit.Sales:P0} margin{(compare.Length > 0 ? ", " + compare : "")}" : compare,
                countTo: profit.Amount, format: Ui.Money,
                onClick: _stats ? null : () => Main?.Navigate("NavStats"),
                goesTo: "Open Stats: where the profit comes from"));
        }

        // Still to collect is always the last card, for managers and non-managers alike.
        AddStillToCollect();
    }

    /// <summary>
    /// Money still owed, always all-time rather than whichever period is selected:
    /// a debt does not go away because the dashboard moved on. Nothing to chase is
    /// shown as nothing.
    /// </summary>
    private void AddStillToCollect()
    {
        // Reads all of _orders, not the period's list and not Booked, but leaves out enquiries and
        // quotes; cancelled orders are already gone from _orders.
        var owing = _orders
            .Where(o => o.Balance > 0 && o.Status is not (OrderStatus.Enquiry or OrderStatus.Quoted))
            .ToList();

        // The figure is highlighted only while something is owed, and it counts up from zero on
        // the first build like the other figures.
        Kpis.Children.Add(Kpi("Still to collect", Ui.Money(owing.Sum(o => o.Balance)), null,
            owing.Count == 0 ? "everything is paid" : $"{owing.Count} order{(owing.Count == 1 ? "" : "s")}, any date",
            highlight: owing.Count > 0, countTo: owing.Sum(o => o.Balance), format: Ui.Money,
            onClick: owing.Count == 0 ? null : () => Main?.ShowOrders(OrdersView.Owing),
            goesTo: "Show the orders that still owe money"));

        // Called after the last card is added so the column count sees the final number of cards.
        FitKpis();
    }

    /// <summary>
    /// Narrow windows (under 900) and non-managers get two columns; up to four cards get four; wide
    /// windows (1400 and up) fit every card in one row; otherwise three. A manager at 1200 wide
    /// with six cards gets three columns and two rows.
    /// </summary>
    private void FitKpis()
    {
        Kpis.Columns = ActualWidth < 900 || !Api.IsManager
            ? 2 : Kpis.Children.Count <= 4 ? 4
            : ActualWidth >= 1400 ? Kpis.Children.Count : 3;
    }

    /// <summary>
    /// How many cards the board shows before a "Show all" button is offered.
    /// </summary>
    private const int CardsShown = 9;

    /// <summary>
    /// The change as a fraction of the earlier value's size, or null when there was nothing before.
    /// 120 against 100 gives 0.2; a loss moving from −100 to −50 gives +0.5, an improvement shown
    /// as up.
    /// </summary>
    private static double? Change(double now, double before) =>
        before == 0 ? null : (now - before) / Math.Abs(before);

    /// <summary>
    /// Null when the view is not hosted in a MainWindow; the ?. calls in click handlers then do
    /// nothing.
    /// </summary>
    private MainWindow? Main => Window.GetWindow(this) as MainWindow;

    /// <summary>
    /// Builds one KPI card: an uppercase title with an icon, the big figure, and a foot with an
    /// optional change arrow and a note. When onClick is given the card also becomes clickable.
    /// </summary>
    private FrameworkElement Kpi(string title, string value, double? change, string note, bool highlight = false,
        decimal? countTo = null, Func<decimal, string>? format = null, Action? onClick = null, string? goesTo = null)
    {
        // The currency goes in smaller type beside the number, so the figure itself reads bigger.
        var money = value.StartsWith("MVR ");
        // Strips the currency prefix only on money cards, so the static figure and every count-up
        // frame show the bare number beside the separate small currency label; "MVR 1,250" becomes
        // "1,250".
        string Bare(string text) => !money || !text.StartsWith("MVR ") ? text : text["MVR ".Length..];
        // The first card in the row gets 34-point type instead of 30 and a larger bottom margin on
        // its currency label.
        var first = Kpis.Children.Count == 0;

        var panel = new StackPanel();
        var heading = new TextBlock
        {
            Text = title.ToUpperInvariant(), FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Foreground = Brush("Muted"), VerticalAlignment = VerticalAlignment.Center,
        };
        // The icon is picked by the exact title text; any title not listed, such as "Sales", gets
        // the default glyph.
        var icon = new TextBlock
        {
            Text = title switch
            {
                "Orders" => "\uE719",
                "Estimated profit" => "\uE8EF",
                "Still to collect" => "\uE8C7",
                "Refunds" => "\uE7A7",
                "Café sales" => "\uEC32",
                _ => "\uE9D2",
            },
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 15,
        };
        // A resource reference, unlike Brush(), follows the resource if it is replaced later, so
        // the accent colour updates without rebuilding the card.
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        DockPanel.SetDock(icon, Dock.Right);
        // The icon is docked right and added first, so the heading takes the remaining width on
        // the left.
        panel.Children.Add(new DockPanel { Children = { icon, heading } });

        var number = new TextBlock
        {
            Text = Bare(value), FontFamily = (FontFamily)FindResource("Display"),
            FontSize = first ? 34 : 30, FontWeight = FontWeights.SemiBold, Foreground = Brush("Chocolate"),
        };
        // Tabular figures give every digit the same width, so the number does not shift sideways
        // while it counts up.
        Typography.SetNumeralAlignment(number, FontNumeralAlignment.Tabular);
        if (highlight)
            number.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        // Counting up needs both a numeric target and a formatter, and happens only while the
        // static _countUp flag is still set.
        if (countTo is { } target && format is not null && _countUp)
            CountUp(number, target, v => Bare(format(v)));

        var figure = new StackPanel { Orientation = Orientation.Horizontal };
        if (money)
            figure.Children.Add(new TextBlock
            {
                Text = "MVR", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Brush("Muted"),
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 6, first ? 8 : 5),
            });
        figure.Children.Add(number);
        // The fixed-height box with a Viewbox that only shrinks keeps long figures on one line by
        // scaling them down, never up, and keeps all cards the same height.
        panel.Children.Add(new Border
        {
            Height = 52, Margin = new Thickness(0, 2, 0, 2),
            Child = new Viewbox
            {
                Child = figure, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
            },
        });

        var foot = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        if (change is { } delta)
        {
            // A change of exactly zero counts as up.
            var up = delta >= 0;
            // The percentage shows the size of the change and the arrow its direction; −0.35 shows
            // a down arrow and 35%.
            foot.Inlines.Add(new Run($"{(up ? "▲" : "▼")} {Math.Abs(delta):P0} ")
            {
                Foreground = up ? Ui.StatusBrush(OrderStatus.Ready) : Brush("Danger"),
                FontWeight = FontWeights.SemiBold,
            });
        }
        // Any note that begins with "vs" is replaced whole when there is no change to show,
        // including anything appended after the comparison phrase.
        foot.Inlines.Add(new Run(change is null && note.StartsWith("vs") ? "nothing to compare with" : note)
            { Foreground = Brush("Muted") });
        panel.Children.Add(foot);

        var card = new Border
        {
            Style = (Style)FindResource("Card"), Child = panel,
            Padding = new Thickness(20, 16, 18, 16), Margin = new Thickness(7),
        };
        // Cards without an action return here, so they get no hand cursor, tooltip, lift or hover
        // colour.
        if (onClick is null) return card;

        card.Cursor = Cursors.Hand;
        card.ToolTip = goesTo;
        Motion.Lift(card);
        // On hover the heading switches to the accent resource and goes back to muted when the
        // pointer leaves.
        card.MouseEnter += (_, _) => heading.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        card.MouseLeave += (_, _) => heading.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        card.MouseLeftButtonUp += (_, _) => onClick();
        return card;
    }

    /// <summary>
    /// Animates the text from zero to the target over 700 ms, once per rendered frame. The handler
    /// is held in a variable so it can unsubscribe itself. When Motion.On is false the text keeps
    /// whatever it was given.
    /// </summary>
    private static void CountUp(TextBlock text, decimal target, Func<decimal, string> format)
    {
        if (!Motion.On) return;

        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Shows zero right away so the first frame does not flash the final figure.
        text.Text = format(0);
        EventHandler? tick = null;
        tick = (_, _) =>
        {
            // Progress is clamped to 1. At 350 ms it is 0.5, which is then passed through the
            // easing curve before scaling the target.
            var progress = Math.Min(1, clock.Elapsed.TotalMilliseconds / 700);
            text.Text = format(target * (decimal)Motion.Ease.Ease(progress));
            // The last frame is written at progress 1 before the handler detaches, so the text
            // ends on the eased value at 1.
            if (progress >= 1) CompositionTarget.Rendering -= tick;
        };
        CompositionTarget.Rendering += tick;
    }

    /// <summary>
    /// Estimated profit for a set of orders; for example sales 10,000, cake costs 4,000 and
    /// expenses 1,500 give an Amount of 4,500. CostedOrders and Orders let the breakdown say how
    /// much of the list had a cost.
    /// </summary>
    private record Profit(decimal Sales, decimal CakeCosts, decimal Expenses, int CostedOrders, int Orders)
    {
        public decimal Amount => Sales - CakeCosts - Expenses;
    }

    /// <summary>
    /// Every window runs from From inclusive to To exclusive, and the previous window is the same
    /// length immediately before it. For 3 months in month M, From is the first of M−2 and To the
    /// first of M+1, and the previous window runs from M−5 to M−2.
    /// </summary>
    private (DateTime From, DateTime To, DateTime? PreviousFrom, DateTime? PreviousTo, string Compare) Range()
    {
        // The first day of the current month, the anchor for every window except All time.
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        return _period switch
        {
            Period.ThisMonth => new(month, month.AddMonths(1), month.AddMonths(-1), month, "vs last month"),
            Period.ThreeMonths => new(month.AddMonths(-2), month.AddMonths(1), month.AddMonths(-5), month.AddMonths(-2), "vs the 3 months before"),
            Period.ThisYear => new(new DateTime(month.Year, 1, 1), new DateTime(month.Year + 1, 1, 1),
                new DateTime(month.Year - 1, 1, 1), new DateTime(month.Year, 1, 1), "vs last year"),
            _ => new(DateTime.MinValue, DateTime.MaxValue, null, null, ""),
        };
    }

    /// <summary>
    /// Recomputes everything on screen from the cached lists without fetching; it is called at the
    /// end of Refresh and again whenever the period tab changes.
    /// </summary>
    private void Build()
    {
        // Before 12 is morning, 12 to 16 afternoon, and from 17 on evening.
        var hour = DateTime.Now.Hour;
        // Uses the first word of the signed-in user's display name, and falls back to the business
        // name when there is no user or the name is blank.
        var first = Api.Me?.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
            ?? Prefs.Current.BusinessName;
        // On the stats page the greeting and the today sentence would be out of place.
        Greeting.Text = _stats ? "Stats"
            : $"{(hour < 12 ? "Good morning" : hour < 17 ? "Good afternoon" : "Good evening")}, {first}!";

        // Every number below uses this same period, so the cards, the charts and
        // "vs last month" all agree.
        var (from, to, prevFrom, prevTo, compare) = Range();
        // Orders belong to a period by their due date, not by when they were placed or paid.
        var now = Booked.Where(o => o.DueAt >= from && o.DueAt < to).ToList();
        // Null only for All time, which has no previous window; BuildKpis then leaves out every
        // change arrow.
        var before = prevFrom is null ? null : Booked
            .Where(o => o.DueAt >= prevFrom && o.DueAt < prevTo).ToList();

        // All time names the month of the earliest due date in _orders, enquiries included, or
        // "the start" when there are none. Otherwise To is exclusive, so one day is taken off to
        // show the last day that is included.
        var period = _period == Period.AllTime
            ? $"everything since {(_orders.Count > 0 ? _orders.Min(o => o.DueAt).ToString("MMMM yyyy") : "the start")}"
            : $"orders due {from:d MMM} to {to.AddDays(-1):d MMM yyyy}";

        if (_stats)
        {
            DateText.Text = $"Numbers and charts for {period}.";
        }
        else
        {
            // Counts every order due today whose status is Confirmed or Baking; the period tabs
            // have no effect on this sentence.
            var todayCount = _orders.Count(o => o.DueAt.Date == DateTime.Today
                && o.Status is OrderStatus.Confirmed or OrderStatus.Baking);
            // The sentence is rebuilt from scratch on every build, so the old inlines are removed
            // first.
            DateText.Inlines.Clear();
            if (todayCount == 0)
            {
                DateText.Inlines.Add(new Run("Nothing left to bake today. "));
            }
            else
            {
                DateText.Inlines.Add(new Run("You have "));
                var count = new Run($"{todayCount} cake{(todayCount == 1 ? "" : "s")}")
                {
                    FontWeight = FontWeights.SemiBold,
                };
                count.SetResourceReference(Run.ForegroundProperty, "Accent");
                DateText.Inlines.Add(count);
                DateText.Inlines.Add(new Run(" to bake today. "));
            }
            DateText.Inlines.Add(new Run($"{DateTime.Today:dddd d MMMM} · numbers for {period}"));
        }

        BuildKpis(now, before, compare, from, to, prevFrom, prevTo);
        // Cleared after the first build of any instance, so later rebuilds, and the other view if
        // it builds later, show figures at once.
        _countUp = false;

        // The stats page stops after the charts; the board, deliveries and week ahead exist only
        // on the dashboard.
        if (_stats)
        {
            BuildCharts(now);
            return;
        }

        BuildBoard();
        BuildDeliveries();
        BuildWeekAhead();
    }

    // ------------------------------------------- to bake / ready / new / problems

    /// <summary>
    /// Which tabs the board has, with each one's label and what it says when it is empty.
    /// </summary>
    private static readonly (BoardTab Tab, string Label, string Empty)[] TabList =
    {
        (BoardTab.ToBake, "To bake", "Nothing to bake in the next 7 days."),
        (BoardTab.Ready, "Ready", "No cakes are waiting to be picked up or delivered."),
        (BoardTab.NewRequests, "New requests", "No enquiries or quotes waiting for an answer."),
        (BoardTab.NeedsAttention, "Needs attention",
            "Nothing needs following up: no money to collect, missing details or unanswered quotes."),
    };
    /// <summary>
    /// The order of the tabs comes from TabList, not from this enum; the default value, ToBake, is
    /// the tab that is selected first.
    /// </summary>
    private enum BoardTab { ToBake, Ready, NewRequests, NeedsAttention }

    private BoardTab _tab;
    /// <summary>
    /// Reset to false whenever the tab changes, so each tab opens showing at most CardsShown cards.
    /// </summary>
    private bool _showAllCards;
    /// <summary>
    /// Set on the first build that has orders, after which the board no longer jumps to a non-empty
    /// tab on its own.
    /// </summary>
    private bool _tabPicked;

    /// <summary>
    /// The orders a tab shows, in the order they should be read. Kept as one rule
    /// shared by the view and the empty-state decision, so the two cannot disagree.
    /// </summary>
    private List<Order> OnTab(BoardTab tab, Dictionary<int, List<FollowUp>> issues)
    {
        // The day is read once, so every filter below compares against the same date.
        var today = DateTime.Today;
        // To bake covers Confirmed or Baking orders not yet gone and due within the next seven
        // days. Ready covers Ready orders not yet gone. New requests covers enquiries and quotes
        // due today or later. Needs attention covers any order with at least one follow-up. Every
        // tab reads _orders, not Booked.
        IEnumerable<Order> found = tab switch
        {
            BoardTab.ToBake => _orders.Where(o => o.Status is OrderStatus.Confirmed or OrderStatus.Baking
                && !TimeDone(o) && o.DueAt.Date < today.AddDays(7)),
            BoardTab.Ready => _orders.Where(o => o.Status == OrderStatus.Ready && !TimeDone(o)),
            BoardTab.NewRequests => _orders.Where(o => o.Status is OrderStatus.Enquiry or OrderStatus.Quoted
                && o.DueAt.Date >= today),
            _ => _orders.Where(o => issues.ContainsKey(o.Id)),
        };
        // Needs attention sorts by the order's smallest follow-up kind first, so the enum's order
        // sets the urgency, and then by due date. Other tabs sort by due date only and never index
        // issues, which has keys only for orders with follow-ups.
        return found
            .OrderBy(o => tab == BoardTab.NeedsAttention
                ? (int)issues[o.Id].Min(f => f.Kind)
                : 0)
            .ThenBy(o => o.DueAt)
            .ToList();
    }

    /// <summary>A delivery counts as gone once its time has passed; a pick-up when the day has.</summary>
    private static bool TimeDone(Order o) =>
        o.IsDelivery ? o.DueAt < DateTime.Now
        : o.DueAt.Date < DateTime.Today
          || o.DueAt.Date == DateTime.Today && DateTime.Now.Hour >= 18;

    /// <summary>
    /// Rebuilds the tab strip, the cards and the footer for the selected tab. Build calls it, a tab
    /// click calls it deferred, and the show-all button calls it directly.
    /// </summary>
    private void BuildBoard()
    {
        // FollowUps.For's results are grouped into one list per order id, and OnTab and OrderCard
        // both use this dictionary.
        var issues = FollowUps.For(_orders).GroupBy(f => f.Order.Id).ToDictionary(g => g.Key, g => g.ToList());

        // Open on the first of these that actually has something, otherwise an empty
        // "to bake" list is what a morning meeting always walks into. Only until the
        // person has picked a tab: an empty one they chose is their business.
        if (!_tabPicked && _orders.Count > 0)
        {
            // Set before the check so the automatic choice happens only once, even when every tab
            // turns out empty.
            _tabPicked = true;
            if (OnTab(_tab, issues).Count == 0)
                _tab = TabList.Select(t => t.Tab).FirstOrDefault(t => OnTab(t, issues).Count > 0, _tab);
        }

        // The tab strip is rebuilt each time so the counts in the labels, such as "Ready (3)",
        // stay current.
        BoardTabs.Children.Clear();
        foreach (var (tab, label, _) in TabList)
        {
            var n = OnTab(tab, issues).Count;
            var tabRadio = new RadioButton
            {
                Content = n > 0 ? $"{label} ({n})" : label,
                GroupName = "board",
                IsChecked = tab == _tab,
                Style = (Style)FindResource("UnderlineTab"),
            };
            tabRadio.Checked += (_, _) =>
            {
                _tab = tab;
                _showAllCards = false;
                // A different set of cards, so animate them in again.
                _animateCards = true;
                // Slide straight away so the line follows the click; the rebuild
                // places it once more after the cards have been redrawn.
                PlaceTabLine(tabRadio, animate: true);
                // The rebuild is deferred until this Checked event has finished, because
                // BuildBoard clears BoardTabs and so removes the very button raising the event.
                Dispatcher.BeginInvoke(new Action(BuildBoard));
            };
            BoardTabs.Children.Add(tabRadio);
        }
        // Loaded priority runs after layout, when the selected tab has an ActualWidth;
        // PlaceTabLine does nothing while that width is zero.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (BoardTabs.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true) is { } selected)
                PlaceTabLine(selected, false);
        }), System.Windows.Threading.DispatcherPriority.Loaded);

        // Checking for existing children keeps these buttons from being added again on every
        // rebuild.
        if (BoardTools.Children.Count == 0)
        {
            // Added once: the prep lists and the kitchen board do not change with the tab.
            BoardTools.Children.Add(PrepButtons());
        }

        BoardDays.Children.Clear();
        var onTab = OnTab(_tab, issues);
        // Shows the first nine cards unless the user asked to see them all.
        var shown = _showAllCards ? onTab : onTab.Take(CardsShown).ToList();

        // Needs attention goes into one group with a null key, so it gets no day headings. Other
        // tabs are grouped by due day, and because the list is already sorted by due date, the
        // groups come out in date order.
        var byDay = _tab == BoardTab.NeedsAttention
            // Worst first, regardless of date: the point is what to sort out.
            ? shown.GroupBy(_ => (DateTime?)null)
            : shown.GroupBy(o => (DateTime?)o.DueAt.Date);

        var arrived = new List<UIElement>();
        foreach (var day in byDay)
        {
            if (day.Key is not null)
                BoardDays.Children.Add(DayHeading(day.Key.Value, onTab.Count(o => o.DueAt.Date == day.Key), BoardDays.Children.Count == 0));

            // The negative margin cancels the six-pixel margin on each card, so the card edges
            // line up with the day headings.
            var grid = new UniformGrid
            {
                Columns = BoardColumns,
                Margin = new Thickness(-6, -6, -6, 6),
            };
            foreach (var o in day)
            {
                // Orders with no follow-ups get an empty list, so OrderCard never receives null.
                var card = OrderCard(o, issues.GetValueOrDefault(o.Id) ?? new List<FollowUp>());
                grid.Children.Add(card);
                arrived.Add(card);
            }
            BoardDays.Children.Add(grid);
        }
        // Only when the list changed underfoot, not on every rebuild of it.
        if (_animateCards) Motion.Stagger(arrived, 35, 12, 320);
        // Cleared so that later rebuilds of the same tab, for example after a refresh or the
        // show-all toggle, do not animate again; a tab click sets it back to true.
        _animateCards = false;

        // An empty tab shows that tab's own message from TabList instead of cards.
        if (onTab.Count == 0)
        {
            var empty = TabList.First(t => t.Tab == _tab).Empty;
            var text = new TextBlock { Text = empty, Foreground = Brush("Muted") };
            var panel = new StackPanel { Margin = new Thickness(4, 6, 0, 4) };
            panel.Children.Add(text);
            // Only To bake and New requests offer to add an order, since a new order cannot yet be
            // ready or need attention.
            if (_tab is BoardTab.ToBake or BoardTab.NewRequests)
            {
                var add = new Button
                {
                    Content = "Add an order",
                    Tag = "\uE710",
                    Style = (Style)FindResource("PrimaryButton"),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 12, 0, 0),
                };
                add.Click += AddOrder_Click;
                panel.Children.Add(add);
            }
            BoardFooter.Content = panel;
        }
        else if (onTab.Count > CardsShown)
        {
            var more = new Button
            {
                Content = _showAllCards ? "Show fewer" : $"Show all {onTab.Count}",
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 0),
            };
            more.Click += (_, _) => { _showAllCards = !_showAllCards; BuildBoard(); };
            BoardFooter.Content = more;
        }
        else
        {
            // Nothing to add below the cards, so any earlier footer is removed.
            BoardFooter.Content = null;
        }
    }

    /// <summary>A day divider: the date, how far away it is, how many jobs.</summary>
    private FrameworkElement DayHeading(DateTime day, int count, bool first)
    {
        // The distance is counted in whole calendar days, so times of day do not affect it.
        var away = (day.Date - DateTime.Today).Days;
        var (head, rest) = away switch
        {
            0 => ("Today", day.ToString("dddd d MMMM")),
            1 => ("Tomorrow", day.ToString("dddd d MMMM")),
            -1 => ("Yesterday", day.ToString("dddd d MMMM")),
            _ => (day.ToString("dddd"), $"{day:d MMMM} · {HowSoon(day)}"),
        };
        var title = new TextBlock { FontSize = 15, TextWrapping = TextWrapping.Wrap };
        title.Inlines.Add(new Run(head) { FontWeight = FontWeights.Bold,
            Foreground = Brush(away == 0 ? "Accent" : "Chocolate") });
        title.Inlines.Add(new Run($"   {rest}  ·  {count} {(count == 1 ? "cake" : "cakes")}")
            { FontSize = 13, Foreground = Brush("Muted") });
        return new Border
        {
            Child = title,
            BorderBrush = Brush("Line"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(2, 0, 0, 7),
            Margin = new Thickness(0, first ? 2 : 14, 0, 14),
        };
    }

    /// <summary>
    /// A whole-day distance turned into words; 3 gives "in 3 days" and −4 gives "4 days ago".
    /// </summary>
    private static string HowSoon(DateTime due) => (due.Date - DateTime.Today).Days switch
    {
        0 => "today",
        1 => "tomorrow",
        -1 => "yesterday",
        var d and > 1 => $"in {d} days",
        var d => $"{-d} days ago",
    };

    /// <summary>
    /// Builds one board card: a header with the customer, the body with cake, due time, status and
    /// problem chips, and a footer with the action buttons and the price. Clicking the card opens
    /// the order, and a right-click or the more icon opens the actions menu.
    /// </summary>
    private FrameworkElement OrderCard(Order order, List<FollowUp> issues)
    {
        // A small caption helper; it is semibold and muted unless told otherwise.
        TextBlock Tiny(string text, string brush = "Muted", double size = 11.5, bool bold = true) => new()
        {
            Text = text, FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Foreground = Brush(brush),
        };

        var content = new DockPanel();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // This icon opens the same menu as a right-click on the card, through ShowMenu below.
        var more = new TextBlock
        {
            Text = "\uE712", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 14, Foreground = Brush("Muted"), Padding = new Thickness(6, 2, 2, 2),
            Cursor = Cursors.Hand, ToolTip = "More", VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(more, Dock.Right);
        head.Children.Add(more);
        var avatar = Avatars.View(order.Customer, 34);
        avatar.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(avatar, Dock.Left);
        head.Children.Add(avatar);
        var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        who.Children.Add(new TextBlock
        {
            Text = order.Customer.Name, FontWeight = FontWeights.SemiBold,
            FontSize = 14, Foreground = Brush("Chocolate"), TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The location chip uses the location's colour at full strength for its text and as a
        // faint background.
        var hex = OrderColors.Hex(order, ColorBy.Location);
        who.Children.Add(new Border
        {
            Background = OrderColors.SoftFor(hex, 0.14),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 0, 5, 1),
            Margin = new Thickness(0, 2, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
                { Text = order.Location.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeights.Bold,
                  Foreground = OrderColors.BrushFor(hex) },
        });
        head.Children.Add(who);
        DockPanel.SetDock(head, Dock.Top);
        content.Children.Add(head);

        // The actions sit in the footer row on the right, with the price.
        var foot = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // Each call appends a button to the right of the previous one. Primary buttons switch to
        // PrimaryButton style and then have their padding, height and margin set again so they
        // match the plain buttons.
        Button AddAction(string label, Action onClick, bool primary = false)
        {
            var button = new Button
            {
                Content = label,
                Padding = new Thickness(10, 4, 10, 4), MinHeight = 30,
                Margin = new Thickness(6, 0, 0, 0),
            };
            if (primary)
            {
                button.Style = (Style)FindResource("PrimaryButton");
                button.Padding = new Thickness(10, 4, 10, 4);
                button.MinHeight = 30;
                button.Margin = new Thickness(6, 0, 0, 0);
            }
            button.Click += (_, _) => onClick();
            actions.Children.Add(button);
            return button;
        }

        // The most urgent follow-up, the one with the lowest kind, decides the primary action on
        // the Needs attention tab and the card's tinted border.
        var why = issues.OrderBy(f => f.Kind).FirstOrDefault();
        // On Needs attention there is always a "Later" button plus one primary action matched to
        // the most urgent issue. On the other tabs the buttons follow the order's status instead.
        if (_tab == BoardTab.NeedsAttention && why is not null)
        {
            // Passing Refresh means the board reloads once the follow-up has been put off.
            AddAction("Later", () => FollowUps.Later(order.Id, Refresh));
            switch (why.Kind)
            {
                case FollowUpKind.BalanceOwed:
                    AddAction("Mark paid", () => OrderActions.MarkPaid(order.Id, Refresh), primary: true); break;
                case FollowUpKind.NotConfirmed:
                    AddAction("Confirm", () => OrderActions.SetStatus(order.Id, OrderStatus.Confirmed, Refresh), primary: true); break;
                case FollowUpKind.DatePassed:
                    AddAction("Cancel it", () => OrderActions.SetStatus(order.Id, OrderStatus.Cancelled, Refresh), primary: true); break;
                default:
                    AddAction("Add details", () =>
                    {
                        if (OrderWindow.Edit(order.Id, null, Window.GetWindow(this))) Refresh();
                    }, primary: true); break;
            }
        }
        else
        {
            // A quote or enquiry's one job is to find out whether the cake is
            // wanted: saving its details changes nothing about that.
            if (order.NotBooked)
                AddAction("Confirm", () => OrderActions.SetStatus(order.Id, OrderStatus.Confirmed, Refresh), primary: true);
            else
            {
                // "Mark paid" is primary only when the status has no next step, so a card never
                // shows two primary buttons.
                if (order.Owes)
                    AddAction("Mark paid", () => OrderActions.MarkPaid(order.Id, Refresh),
                        primary: OrderActions.NextStep(order.Status) is null);
                // The next step's own label and target status come from OrderActions, for example
                // moving the order one stage along.
                if (OrderActions.NextStep(order.Status) is { } step)
                    AddAction(step.Label, () => OrderActions.SetStatus(order.Id, step.Status, Refresh), primary: true);
            }
        }
        // Marks button clicks as handled so they do not bubble up to the card and also open the
        // order.
        actions.MouseLeftButtonUp += (_, e) => e.Handled = true;
        DockPanel.SetDock(actions, Dock.Right);

        // Orders without a total show a smaller muted "No price yet" instead of a zero amount.
        var price = new TextBlock
        {
            Text = order.Total > 0 ? Ui.Money(order.Total) : "No price yet",
            FontWeight = FontWeights.SemiBold,
            FontSize = order.Total > 0 ? 15 : 12.5,
            Foreground = Brush(order.Total > 0 ? "Chocolate" : "Muted"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Typography.SetNumeralAlignment(price, FontNumeralAlignment.Tabular);

        // The amount sits at the foot of the card with the actions; everything
        // else has a line of its own.
        foot.Children.Add(actions);
        foot.Children.Add(price);
        // The negative side margins cancel the card's 16-pixel padding, so the footer's top border
        // runs the full width of the card while the padding keeps its content in line.
        var footer = new Border
        {
            Child = foot,
            BorderBrush = Brush("Line"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(-16, 0, -16, 0),
            Padding = new Thickness(16, 0, 16, 0),
        };
        // The footer is docked before the body is added, so the body, added last, fills the space
        // between the header and the footer.
        DockPanel.SetDock(footer, Dock.Bottom);
        content.Children.Add(footer);

        var body = new StackPanel();

        var product = new DockPanel();
        // Thumb docks its picture to the left with a right margin; here both are overridden to put
        // it on the right.
        var picture = Thumb(order, 46);
        DockPanel.SetDock(picture, Dock.Right);
        picture.Margin = new Thickness(8, 0, 0, 0);
        product.Children.Add(picture);
        var details = new StackPanel();
        details.Children.Add(Tiny("ORDER", size: 10.5));
        details.Children.Add(new TextBlock
        {
            Text = "• " + order.Title, FontSize = 13, Foreground = Brush("Chocolate"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0),
        });
        if (!string.IsNullOrWhiteSpace(order.CakeText))
        {
            details.Children.Add(new TextBlock
            {
                Text = "• “" + order.CakeText + "”", FontSize = 12.5,
                FontStyle = FontStyles.Italic, Foreground = Brush("Muted"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }
        product.Children.Add(details);
        body.Children.Add(product);

        var detailRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        detailRow.ColumnDefinitions.Add(new ColumnDefinition());
        detailRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Three urgency colours: due today or already past, due tomorrow, and later.
        var away = (order.DueAt.Date - DateTime.Today).Days;
        var color = away <= 0 ? "#C62828" : away == 1 ? "#B45309" : "#6F665F";
        // Within a day either side, the capitalised relative word is used ("Today", "Tomorrow",
        // "Yesterday"); otherwise a short weekday and date.
        var when = away is < -1 or > 1 ? order.DueAt.ToString("ddd d MMM")
            : char.ToUpper(HowSoon(order.DueAt)[0]) + HowSoon(order.DueAt)[1..];
        var due = when + ", " + Prefs.Time(order.DueAt);
        var dueBox = new StackPanel();
        dueBox.Children.Add(Tiny("DUE", size: 10.5));
        var dueLine = Soft(due, color, "\uE787");
        dueLine.Margin = new Thickness(0, 3, 0, 0);
        dueBox.Children.Add(dueLine);
        detailRow.Children.Add(dueBox);
        var statusBox = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        statusBox.Children.Add(Tiny("STATUS", size: 10.5));
        // The status brush's colour is turned into a hex string because Soft works from hex text.
        var statusHex = Ui.StatusBrush(order.Status).Color.ToString();
        var statusLine = Soft(order.Status.ToString(), statusHex);
        statusLine.Margin = new Thickness(0, 3, 0, 0);
        statusBox.Children.Add(statusLine);
        Grid.SetColumn(statusBox, 1);
        detailRow.Children.Add(statusBox);
        body.Children.Add(detailRow);

        var problems = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var missing = OrderChecks.Missing(order);
        if (missing.Count > 0)
            problems.Children.Add(Soft("Missing: " + string.Join(", ", missing), "#6250D6", "\uE7BA"));
        if (order.Owes)
            problems.Children.Add(Soft(Ui.Money(order.Balance) + " to collect", "#B45309", "\uE8C7"));
        // Only not-confirmed and date-passed follow-ups get chips here; money owed already has its
        // own chip just above.
        foreach (var f in issues.Where(f => f.Kind is FollowUpKind.NotConfirmed or FollowUpKind.DatePassed))
            problems.Children.Add(Soft(f.Reason, f.Kind == FollowUpKind.DatePassed ? "#C62828" : "#6D6D6D", "\uE823"));
        if (problems.Children.Count > 0) body.Children.Add(problems);

        content.Children.Add(body);

        var card = new Border
        {
            Style = (Style)FindResource("Card"), Padding = new Thickness(16, 14, 16, 10),
            Child = content, Margin = new Thickness(6),
            Cursor = Cursors.Hand,
            ToolTip = "Click to open the order, right-click for more",
        };
        // A card with missing details, or whose top issue is not-confirmed or date-passed, gets a
        // tinted border; missing details decides the tint when both apply.
        if (missing.Count > 0 || why?.Kind is FollowUpKind.NotConfirmed or FollowUpKind.DatePassed)
            card.BorderBrush = OrderColors.SoftFor(missing.Count > 0 ? "#6250D6" : "#C62828", 0.45);
        // A longer delay stops the hint from popping up while the pointer is just passing across
        // the board.
        ToolTipService.SetInitialShowDelay(card, 1200);
        Motion.Lift(card);
        // Opens the order and reloads only when the editor reports a change.
        card.MouseLeftButtonUp += (_, _) =>
        {
            if (OrderWindow.Edit(order.Id, null, Window.GetWindow(this))) Refresh();
        };
        // Shared by right-click and the more icon. Marking the event handled stops a click on the
        // icon from also reaching the card's left-button handler and opening the order.
        void ShowMenu(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var menu = OrderActions.Menu(order, Window.GetWindow(this), Refresh);
            menu.PlacementTarget = card;
            menu.IsOpen = true;
        }
        card.MouseRightButtonUp += ShowMenu;
        more.MouseLeftButtonUp += ShowMenu;
        return card;
    }

    /// <summary>
    /// A square thumbnail of the order's reference picture, docked left by default.
    /// </summary>
    private static FrameworkElement Thumb(Order order, double size)
    {
        var picture = new PictureThumb
        {
            Kind = ImageKind.Reference, DataContext = order, Width = size, Height = size,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
            FileName = order.ReferencePicture,
        };
        DockPanel.SetDock(picture, Dock.Left);
        return picture;
    }

    private FrameworkElement PrepButtons()
    {
        var panel = new WrapPanel();
        // Each button captures its own day, so today's and tomorrow's prep lists stay separate.
        foreach (var (label, day) in new[] { ("Today's prep list", DateTime.Today), ("Tomorrow's prep list", DateTime.Today.AddDays(1)) })
        {
            var prep = new Button
            {
                Content = label, Tag = "\uE8FD",
                Padding = new Thickness(9, 5, 11, 5), MinHeight = 30, Margin = new Thickness(0, 0, 8, 8),
            };
            prep.Click += (_, _) => Documents.ShowPrepList(day, Window.GetWindow(this));
            panel.Children.Add(prep);
        }
        var kitchen = new Button
        {
            Content = "Kitchen board", Tag = "\uE7F4",
            Padding = new Thickness(9, 5, 11, 5), MinHeight = 30, Margin = new Thickness(0, 0, 8, 8),
            ToolTip = "Today's cakes in big type, To make → Baking → Ready → Done, for the kitchen screen",
        };
        kitchen.Click += (_, _) => KitchenWindow.Show(Window.GetWindow(this));
        panel.Children.Add(kitchen);
        return panel;
    }

    /// <summary>
    /// A small rounded chip: the hex colour is used for the text and glyph and, through SoftFor at
    /// 0.13, for the background.
    /// </summary>
    internal static Border Soft(string text, string hex, string? glyph = null)
    {
        var box = new StackPanel { Orientation = Orientation.Horizontal };
        if (glyph is not null)
            box.Children.Add(new TextBlock
            {
                Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 11,
                Foreground = OrderColors.BrushFor(hex), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0),
            });
        box.Children.Add(new TextBlock
        {
            Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Foreground = OrderColors.BrushFor(hex), TextWrapping = TextWrapping.Wrap,
        });
        return new Border
        {
            Background = OrderColors.SoftFor(hex, 0.13), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 5, 5),
            HorizontalAlignment = HorizontalAlignment.Left, Child = box,
        };
    }

    // ------------------------------------------------------- delivery list

    private void BuildDeliveries()
    {
        // Today's deliveries that have been booked, earliest first; cancelled orders are already
        // gone from _orders.
        var runs = _orders
            .Where(o => o.IsDelivery && o.DueAt.Date == DateTime.Today
                && !o.NotBooked)
            .OrderBy(o => o.DueAt)
            .ToList();

        // The whole card is hidden on days with no deliveries.
        DeliveryCard.Visibility = runs.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (runs.Count == 0) return;

        var panel = new StackPanel();
        // "Delivered" here means status Completed, while the per-line labels below use the
        // delivery timestamps.
        panel.Children.Add(Title("Deliveries today",
            $"{runs.Count(o => o.Status == OrderStatus.Completed)} of {runs.Count} delivered. The driver marks them on the phone page, {Api.ServerUrl}/m."));

        var list = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var o in runs)
        {
            string status; string hex;
            // A delivered time wins over an on-the-way time, and an order with neither is waiting.
            if (o.DeliveredAt is { } at) { status = "Delivered " + Prefs.Time(at); hex = "#2E7D32"; }
            else if (o.OnTheWayAt is { } leftAt) { status = "On the way since " + Prefs.Time(leftAt); hex = "#B45309"; }
            else { status = "Waiting"; hex = "#8A8A8A"; }

            // A transparent background, rather than none, makes the whole row clickable, including
            // the gaps between its texts.
            var line = new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 2),
                Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = "Open the order",
            };

            var mark = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            mark.Children.Add(new Ellipse
            {
                Width = 8, Height = 8,
                Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                Margin = new Thickness(0, 0, 7, 0),
            });
            mark.Children.Add(new TextBlock
            {
                Text = status + (o.Driver is null || (o.OnTheWayAt ?? o.DeliveredAt) is null ? "" : " · " + o.Driver),
                FontWeight = FontWeights.SemiBold, Foreground = Brush("Chocolate"),
            });
            DockPanel.SetDock(mark, Dock.Right);

            line.Children.Add(mark);

            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 12, 6) };
            text.Inlines.Add(new Run(Prefs.Time(o.DueAt) + "   ") { Foreground = Brush("Muted") });
            text.Inlines.Add(new Run(o.Customer.Name) { FontWeight = FontWeights.SemiBold });
            text.Inlines.Add(new Run("   " + o.Location + (o.DeliveryLine is null ? "" : " · " + o.DeliveryLine)) { Foreground = Brush("Muted") });
            line.Children.Add(text);

            line.MouseLeftButtonUp += (_, _) =>
            {
                if (OrderWindow.Edit(o.Id, null, Window.GetWindow(this))) Refresh();
            };
            list.Children.Add(line);
        }

        panel.Children.Add(list);
        DeliveryCard.Child = panel;
    }

    // ---------------------------------------------------------- week ahead

    private void PlaceTabLine(FrameworkElement tab, bool animate)
    {
        // Before layout the tab has no width, and placing the line then would put it at zero
        // width.
        if (tab.ActualWidth == 0) return;

        // The line is inset two pixels on each side and rounded to whole pixels; a tab at x 100
        // and 80 wide gives a line at 102, 76 wide.
        var at = tab.TranslatePoint(new Point(0, 0), TabLineHost).X + 2;
        var target = (Math.Round(at), Math.Round(tab.ActualWidth - 4));
        // A request without animation to the spot the line already occupies does nothing, so the
        // rebuild's placement after a click does not restart the slide.
        if (!animate && target == _lineAt) return;
        _lineAt = target;

        // The first placement, while the line still has no width, jumps straight there instead of
        // sliding in from nowhere.
        Motion.GlideX(TabLine, target.Item1, target.Item2, animate && TabLine.Width > 0);
    }

    /// <summary>
    /// One column of cards below 760 wide, two below 1250, otherwise three.
    /// </summary>
    private int BoardColumns => ActualWidth < 760 ? 1 : ActualWidth < 1250 ? 2 : 3;

    /// <summary>
    /// Orders due on each of the next seven days.
    /// </summary>
    private void BuildWeekAhead()
    {
        // Seven days starting today. Counts come from all of _orders, so enquiries and quotes due
        // that day are included.
        var days = Enumerable.Range(0, 7).Select(i => DateTime.Today.AddDays(i)).ToList();
        var bars = days.Select(d =>
        {
            var due = _orders.Where(o => o.DueAt.Date == d).ToList();
            // Each bar's tooltip gives the full date, the order count and the total value for that
            // day.
            return new Charts.Bar(d == DateTime.Today ? "Today" : d.ToString("ddd d"), due.Count,
                $"{d:dddd d MMMM}\n{due.Count} order{(due.Count == 1 ? "" : "s")} · {Ui.Money(due.Sum(o => o.Total))}");
        }).ToList();

        var panel = new StackPanel();
        WeekCard.Child = panel;

        // With nothing due all week, a message and a calendar button replace the chart.
        if (bars.All(d => d.Value == 0))
        {
            panel.Children.Add(Title("The week ahead", "Nothing is booked in the next 7 days."));
            var calendar = new Button
            {
                Content = "Open the calendar", Tag = "\uE787",
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0),
            };
            calendar.Click += (_, _) => Main?.Navigate("NavCalendar");
            panel.Children.Add(calendar);
            return;
        }

        panel.Children.Add(Title("The week ahead", $"{bars.Sum(d => d.Value):0} orders in the next 7 days. Click a day to open it."));
        // Clicking the bar at index i opens that same day in the main window.
        panel.Children.Add(Spaced(Charts.Columns(bars, v => v.ToString("0"), i => true, 170,
            i => Main?.ShowDay(days[i]))));
    }

    /// <summary>
    /// Gives "1 order" or "3 orders", rounded to a whole number.
    /// </summary>
    internal static string OrderCount(double n) => $"{n:0} order{(n == 1 ? "" : "s")}";

    /// <summary>
    /// A count with its share of the total; 3 of 12 gives "3 · 25%". The divisor is at least 1, so
    /// an empty total does not divide by zero.
    /// </summary>
    internal static string Share(Charts.Bar bar, double total) => $"{bar.Value:0}  ·  {bar.Value / Math.Max(1.0, total):P0}";

    /// <summary>
    /// Pairs an order with the price list entry that matches its size, flavour and packaging, or
    /// null when none matches.
    /// </summary>
    private (Order Order, PriceEntry? Match) PriceFor(Order o) =>
        (o, PriceBook.Find(_prices, o.Size, o.Flavor, o.Packaging));

    /// <summary>
    /// Builds the stats page's charts into three groups: money, orders and a mix of cakes and
    /// customers. Money charts are managers only; everyone else gets just the other two groups.
    /// </summary>
    private void BuildCharts(List<Order> inPeriod)
    {
        // Three groups rather than a run of similar cards. People read a chart faster
        // when the page already tells them what it is about to show.
        var money = new List<FrameworkElement>();
        var work = new List<FrameworkElement>();
        var mix = new List<FrameworkElement>();

        // The last 12 calendar months, oldest first.
        var thisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // i − 11 runs from eleven months back up to the current month, so the last bar is this
        // month.
        var monthStarts = Enumerable.Range(0, 12).Select(i => thisMonth.AddMonths(i - 11)).ToList();
        var monthly = monthStarts.Select(m =>
        {
            var inMonth = Booked.Where(o => o.DueAt >= m && o.DueAt < m.AddMonths(1)).ToList();
            var value = (double)inMonth.Sum(o => o.Total);
            return new Charts.Bar(m.ToString("MMM"), value, $"{m:MMMM yyyy}\n{Ui.Money((decimal)value)} · {inMonth.Count} orders");
        }).ToList();
        // MaxBy returns the first month on a tie and IndexOf finds its position; the best month
        // and the current month are both highlighted.
        var best = monthly.IndexOf(monthly.MaxBy(m => m.Value)!);
        // Only managers see sales amounts, so for anyone else this card is skipped and the money
        // group stays empty.
        if (Api.IsManager)
            money.Add(Card("Sales by month", "Last 12 months, by the date orders were due",
                Charts.Columns(monthly, Charts.ShortMoney,
                    i => i == best || i == monthly.Count - 1, 150)));

        // The week is rotated to start on the user's chosen first day; with Monday first, (1 + i)
        // % 7 runs Monday to Sunday.
        var days = Enumerable.Range(0, 7).Select(i => (DayOfWeek)(((int)Prefs.FirstDayOfWeek + i) % 7))
            .Select(d => new Charts.Bar(
            System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName(d),
            inPeriod.Count(o => o.DueAt.DayOfWeek == d),
            $"{System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(d)}s: {inPeriod.Count(o => o.DueAt.DayOfWeek == d)} orders")).ToList();
        var busiestDay = days.IndexOf(days.MaxBy(d => d.Value)!);
        work.Add(Card("Busiest days", "Orders due on each day of the week",
            Charts.Columns(days, v => v.ToString("0"), i => i == busiestDay, 150)));

        // Imported orders that named no time were given noon; counting all of
        // those as one busy hour would measure the import, not the shop. Orders
        // entered here or offline keep theirs.
        var timed = inPeriod.Where(o => o.ImportKey is null || o.ImportKey.StartsWith("offline:")
                || o.DueAt.TimeOfDay != TimeSpan.FromHours(12)).ToList();
        // Shows 15 hours starting at 8, so 8:00 up to 23:00; orders outside those hours are not
        // charted.
        var hours = Enumerable.Range(8, 15).Select(h =>
        {
            // An order lands in the bar for the hour it is due to start, so 14:30 counts under 14.
            var count = timed.Count(o => o.DueAt.Hour == h);
            // In the user's own clock, following the 12/24-hour preference used
            // everywhere else.
            var label = Prefs.Current.Use24Hour ? $"{h}" : $"{(h % 12 == 0 ? 12 : h % 12)}{(h < 12 ? "a" : "p")}";
            return new Charts.Bar(label, count,
                $"{Prefs.Time(DateTime.Today.AddHours(h))} – {Prefs.Time(DateTime.Today.AddHours(h + 1))}: {count} orders");
        }).ToList();
        var busiestHour = hours.IndexOf(hours.MaxBy(h => h.Value)!);
        // The number of orders the noon rule removed, so the subtitle can say how many were left
        // out.
        var undecided = inPeriod.Count - timed.Count;
        work.Add(Card("Busiest times",
            undecided > 0
                ? $"Pick-up and delivery times · {undecided} imported orders without a time left out"
                : "Pick-up and delivery times",
            Charts.Columns(hours, v => v.ToString("0"), i => i == busiestHour, 150)));

        // The same twelve months as the money card, counted instead: a month can
        // do well on very few orders or badly on many, which the sales bars alone
        // cannot show.
        var monthlyOrders = monthStarts.Select(m =>
        {
            var count = Booked.Count(o => o.DueAt >= m && o.DueAt < m.AddMonths(1));
            return new Charts.Bar(m.ToString("MMM"), count, $"{m:MMMM yyyy}\n{count} orders");
        }).ToList();
        var busiestMonth = monthlyOrders.IndexOf(monthlyOrders.MaxBy(m => m.Value)!);
        // Inserted at the front so "Orders by month" leads the orders group, ahead of the busiest
        // days and times.
        work.Insert(0, Card("Orders by month", "Last 12 months, by the date orders were due",
            Charts.Columns(monthlyOrders, v => v.ToString("0"), i => i == busiestMonth || i == monthlyOrders.Count - 1, 150)));

        var orderCount = inPeriod.Count;
        // Locations are grouped and the largest five go to Charts.TopParts; each tooltip shows the
        // count and the share of all orders in the period.
        work.Add(Card("Pick-up or delivery", "Where orders go",
            Charts.Donut(Charts.TopParts(inPeriod.GroupBy(o => o.Location)
                .Select(g => (g.Key, (double)g.Count())), (n, v) => $"{n}: {OrderCount(v)} ({v / Math.Max(1, orderCount):P0})", 5), orderCount.ToString("N0"), "orders",
                b => Share(b, orderCount))));

        // Orders with a blank flavour are left out of the flavour total, so the shares add up
        // among flavoured orders only.
        var flavoured = inPeriod.Count(o => !string.IsNullOrWhiteSpace(o.Flavor));
        mix.Add(Card("Top flavours", "Share of orders with a flavour",
            Charts.Donut(Charts.TopParts(Count(inPeriod, o => o.Flavor).Select(g => (g.Name, (double)g.Count)),
                                  (n, v) => $"{n}: {OrderCount(v)} ({v / Math.Max(1, flavoured):P0})", 5),
                         flavoured.ToString("N0"), "with a flavour", b => Share(b, flavoured))));
        mix.Add(Card("Top sizes", "By number of orders",
            Ranking(Count(inPeriod, o => o.Size), inPeriod.Count, 6)));

        var (periodFrom, _, _, _, _) = Range();
        // One pass over the whole list instead of one pass per customer in
        // the chart.
        var firstOrder = _orders.GroupBy(o => o.CustomerId)
            .ToDictionary(g => g.Key, g => g.Min(o => o.DueAt));
        var people = inPeriod.Select(o => o.CustomerId).Distinct().ToList();
        // Every customer in the period has an entry, because the period's orders are a subset of
        // _orders.
        var newCustomers = people.Count(id => firstOrder[id] >= periodFrom);
        mix.Add(Card("New or returning customers",
            _period == Period.AllTime ? "Customers who ordered more than once" : "Customers who ordered in this period",
            _period == Period.AllTime
                ? Charts.Donut(Parts(("Ordered once", Booked.GroupBy(o => o.CustomerId)
                        .Count(g => g.Count() == 1)),
                        ("Came back", Booked.GroupBy(o => o.CustomerId)
                        .Count(g => g.Count() > 1))),
                  people.Count.ToString("N0"), "customers", b => Share(b, people.Count))
                : Charts.Donut(Parts(("New", newCustomers), ("Returning", people.Count - newCustomers)),
                    people.Count.ToString("N0"), "customers", b => Share(b, people.Count))));

        // Non-managers stop here; their money list is empty, so ShowCharts skips that heading.
        if (!Api.IsManager) { ShowCharts(); return; }

        money.Add(Card("Top customers", "By amount spent in this period", TopCustomers(inPeriod)));

        // Paid is the total less any positive balance, and owed is the positive balance alone.
        // Total 500 with balance 200 gives paid 300 and owed 200; an overpaid order with balance
        // −50 counts as 500 paid and 0 owed.
        var paid = inPeriod.Sum(o => Math.Max(0m, o.Total - Math.Max(0, o.Balance)));
        var owed = inPeriod.Sum(o => Math.Max(0m, o.Balance));
        money.Add(Card("Paid or still owed", "Orders due in this period", Charts.Donut(Parts(("Paid", (double)paid), ("Still owed", (double)owed)),
            Charts.ShortMoney((double)(paid + owed)), "MVR in orders", b => $"{Ui.Money((decimal)b.Value)}  ·  {b.Value / Math.Max(1.0, (double)(paid + owed)):P0}")));

        // Refunds are left out, so the donut counts only incoming payments, grouped by method.
        var payments = inPeriod.SelectMany(o => o.Payments).Where(p => !p.IsRefund).ToList();
        money.Add(Card("How customers pay", "Number of payments, on orders due in this period",
            Charts.Donut(Charts.TopParts(payments.GroupBy(p => p.Method)
                .Select(g => (g.Key.ToString(), (double)g.Count())),
                (n, v) => $"{n}: {v:0} payments ({v / Math.Max(1, payments.Count):P0})", 5), payments.Count.ToString("N0"), "payments",
                b => Share(b, payments.Count))));

        // What is left of sales once what each cake cost to make, and then
        // what the shop spent on running itself, have gone.
        var (from, to, _, _, _) = Range();
        // Inserting at 1 and 2 gives the money group the order Sales by month, Profit, Most
        // profitable cakes, Top customers, Paid or still owed, How customers pay.
        money.Insert(1, Card("Profit", "Estimated: sales, minus cake costs from your price list, minus expenses",
            ProfitBreakdown(ProfitFor(inPeriod, from, to))));
        money.Insert(2, Card("Most profitable cakes", "Profit made in this period, using the costs on your price list",
            ProfitableCakes(inPeriod)));

        ShowCharts();

        // Each group gets a heading and its own grid; an empty group, heading included, is
        // skipped.
        void ShowCharts()
        {
            ChartGroups.Children.Clear();
            foreach (var (heading, cards) in new[] { ("Money", money), ("Orders", work), ("Cakes and customers", mix) })
            {
                if (cards.Count == 0) continue;
                ChartGroups.Children.Add(new TextBlock
                {
                    Text = heading, Style = (Style)FindResource("H2"), Margin = new Thickness(1, 14, 0, 10),
                });
                // The negative right margin cancels each card's right margin, so the last column
                // lines up with the page edge.
                var grid = new UniformGrid { Columns = ChartColumns, Margin = new Thickness(0, 0, -14, 0) };
                foreach (var card in cards)
                    grid.Children.Add(card);
                ChartGroups.Children.Add(grid);
            }
        }
    }

    /// <summary>
    /// Sales are net of refunds. Cake costs add up only the orders PriceBook could cost and the
    /// rest count as zero. Expenses are those dated inside the from–to window. With three orders
    /// and two costed, CostedOrders is 2 and Orders is 3.
    /// </summary>
    private Profit ProfitFor(List<Order> orders, DateTime from, DateTime to)
    {
        var costs = orders.Select(o => PriceBook.CostOf(o, _prices)).ToList();
        return new Profit(orders.Sum(o => o.Total - o.Refunded),
            costs.Sum(c => c ?? 0), _expenses.Where(x => x.Date >= from && x.Date < to).Sum(x => x.Amount),
            costs.Count(c => c.HasValue), orders.Count);
    }

    private FrameworkElement ProfitBreakdown(Profit p)
    {
        var panel = new StackPanel();
        panel.Children.Add(Line("Sales", Ui.Money(p.Sales)));
        panel.Children.Add(Line($"Cake costs ({p.CostedOrders} of {p.Orders} orders costed)", "− " + Ui.Money(p.CakeCosts)));
        panel.Children.Add(Line("Expenses", "− " + Ui.Money(p.Expenses)));

        // Line puts the figure in as its first child, so Children[0] is the amount being enlarged.
        var profit = Line("Estimated profit", Ui.Money(p.Amount));
        ((TextBlock)profit.Children[0]).FontSize = 18;
        profit.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(new Border { Height = 1, Background = Brush("LineStrong"), Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(profit);

        // The share of sales kept as profit, shown only when there were sales.
        if (p.Sales > 0)
            panel.Children.Add(new TextBlock
            {
                Text = $"{p.Amount / p.Sales:P0} of sales",
                Foreground = Brush("Muted"), HorizontalAlignment = HorizontalAlignment.Right,
            });
        // Uncosted orders add their sales but no cost, so the note warns how many there were.
        if (p.CostedOrders < p.Orders)
            panel.Children.Add(new TextBlock
            {
                Text = $"{p.Orders - p.CostedOrders} orders have no cost on the price list, so profit is overstated. Add costs in Prices & costs.",
                Foreground = Brush("Muted"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0),
            });
        return panel;
    }

    private FrameworkElement ProfitableCakes(List<Order> orders)
    {
        // Only orders whose matched price entry has a cost are used. They are grouped by cake
        // summary, profit is Total minus that cost per order, and the six most profitable are
        // kept.
        var rows = orders.Select(PriceFor).Where(x => x.Match is { Cost: not null })
            .GroupBy(x => x.Order.CakeSummary)
            .Select(g => (Cake: g.Key, Count: g.Count(),
                Profit: g.Sum(x => x.Order.Total - x.Match!.Cost!.Value), Sales: g.Sum(x => x.Order.Total)))
            .OrderByDescending(g => g.Profit).Take(6).ToList();
        if (rows.Count == 0)
            return new TextBlock
            {
                Text = "Add costs to your price list (Prices & costs) to see which cakes earn the most.",
                Foreground = Brush("Muted"), TextWrapping = TextWrapping.Wrap,
            };
        // Loss-making cakes draw as empty bars, but their tooltips still show the real profit and
        // margin.
        return Charts.Bars(rows.Select(r => new Charts.Bar(r.Cake, (double)Math.Max(0, r.Profit),
            $"{r.Cake}\n{r.Count} sold · {Ui.Money(r.Sales)} sales · {Ui.Money(r.Profit)} profit ({(r.Sales == 0 ? 0 : r.Profit / r.Sales):P0})"))
            .ToList(), b => Charts.ShortMoney(b.Value));
    }

    /// <summary>
    /// Each tooltip's percentage uses a total of at least 1, so an all-zero set shows 0% instead of
    /// dividing by zero.
    /// </summary>
    private static List<Charts.Bar> Parts(params (string Label, double Amount)[] parts)
    {
        var total = Math.Max(1.0, parts.Sum(p => p.Amount));
        return parts.Select(p => new Charts.Bar(p.Label, p.Amount, $"{p.Label}: {p.Amount / total:P0}")).ToList();
    }

    /// <summary>
    /// Blank values are dropped, and the rest are trimmed and grouped ignoring case, so "Vanilla"
    /// and "vanilla " count together; the biggest groups come first.
    /// </summary>
    private static List<(string Name, int Count)> Count(List<Order> orders, Func<Order, string?> key) =>
        orders.Select(key).Where(v => !string.IsNullOrWhiteSpace(v)).GroupBy(v => v!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, g.Count())).OrderByDescending(g => g.Item2).ToList();

    /// <summary>
    /// Shows the top entries and folds the rest into an "Other" row; shares are of the period's
    /// order count, with a divisor of at least 1.
    /// </summary>
    private static FrameworkElement Ranking(List<(string Name, int Count)> groups, int total, int top = 6)
    {
        if (groups.Count == 0)
            return new TextBlock { Text = "No data for this period yet." };
        var rows = groups.Take(top).ToList();
        var rest = groups.Skip(top).Sum(g => g.Count);
        if (rest > 0) rows.Add(("Other", rest));
        return Charts.Bars(rows.Select(g => new Charts.Bar(g.Name, g.Count,
            $"{g.Name}: {g.Count} orders ({(double)g.Count / Math.Max(1, total):P0})")).ToList(),
            b => $"{b.Value:0}  ·  {b.Value / Math.Max(1, total):P0}");
    }

    private FrameworkElement TopCustomers(List<Order> orders)
    {
        // Groups by the customer's name and keeps the seven biggest spenders, with each one's
        // order count and latest due date.
        var rows = orders.GroupBy(o => o.Customer.Name)
            .Select(g => (Name: g.Key, Count: g.Count(), Spent: g.Sum(o => o.Total), Last: g.Max(o => o.DueAt)))
            .OrderByDescending(r => r.Spent).Take(7).ToList();
        if (rows.Count == 0)
            return new TextBlock { Text = "No orders in this period yet.", Foreground = Brush("Muted") };

        var grid = new Grid();
        // How many orders a customer has only means something beside when
        // they last placed one.
        foreach (var width in new GridLength[] { new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        // Row 0 is the header row, 26 high; each customer row added below is 30.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });

        // Places one text cell; only the first column has no left gap, and right-aligned cells are
        // for the numbers.
        void Cell(string text, int row, int column, bool header = false, bool right = false)
        {
            var cell = new TextBlock
            {
                Text = text, Margin = new Thickness(column == 0 ? 0 : 18, 0, 0, 0),
                FontSize = header ? 12 : 13.5,
                FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = header ? Brush("Muted") : Brush("Chocolate"),
                HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetRow(cell, row); Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }

        Cell("Customer", 0, 0, header: true);
        Cell("Orders", 0, 1, header: true, right: true);
        Cell("Spent", 0, 2, header: true, right: true);
        Cell("Last order", 0, 3, header: true);

        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
            Cell(r.Name, i + 1, 0);
            Cell(r.Count.ToString(), i + 1, 1, right: true);
            Cell(Ui.Money(r.Spent), i + 1, 2, right: true);
            Cell(r.Last.ToString("d MMM yyyy"), i + 1, 3);
        }
        return grid;
    }

    // -------------------------------------------------------------- widgets

    private FrameworkElement Card(string title, string subtitle, FrameworkElement content)
    {
        // Every chart card is a title and subtitle above content pushed down by Spaced.
        var panel = new StackPanel();
        panel.Children.Add(Title(title, subtitle));
        panel.Children.Add(Spaced(content));
        return new Border
        {
            Style = (Style)FindResource("Card"),
            Margin = new Thickness(0, 0, 14, 14),
            Child = panel,
        };
    }

    private FrameworkElement Title(string title, string subtitle)
    {
        // The title uses the Display font; the muted subtitle wraps on narrow cards.
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = title, FontFamily = (FontFamily)FindResource("Display"),
            FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Brush("Chocolate"),
        });
        panel.Children.Add(new TextBlock
        {
            Text = subtitle, FontSize = 12.5, Foreground = Brush("Muted"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
        });
        return panel;
    }

    private static FrameworkElement Spaced(FrameworkElement content)
    {
        // Overwrites any margin the content already had with a 16-pixel top gap.
        content.Margin = new Thickness(0, 16, 0, 0);
        return content;
    }

    private DockPanel Line(string label, string value)
    {
        // A label on the left and a right-docked value, used by the profit breakdown.
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        var number = new TextBlock
        {
            Text = value, FontWeight = FontWeights.SemiBold, Foreground = Brush("Chocolate"),
        };
        DockPanel.SetDock(number, Dock.Right);
        row.Children.Add(number);
        row.Children.Add(new TextBlock { Text = label, Foreground = Brush("Muted") });
        return row;
    }

    /// <summary>
    /// Looks the brush up once when called; unlike SetResourceReference, the element keeps that
    /// brush if the resource later changes.
    /// </summary>
    private Brush Brush(string key) => (Brush)FindResource(key);
}
