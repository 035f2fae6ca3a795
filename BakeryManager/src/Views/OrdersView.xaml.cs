using System.Collections;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using BakeryManager.Data;
using BakeryManager.Services;
using BakeryManager.Windows;

namespace BakeryManager.Views;

/// <summary>The orders list: every order, today's first, searchable by customer name, title,
/// cake text, phone, contact or number, and filterable by status.</summary>
public partial class OrdersView : UserControl, IRefreshable
{
    // The value of the filter box that is not a specific status.
    private const string Active = "Active";
    public const string All = "All";
    public const string Owing = "Owing money";
    // How the list is organised: flat, or with a header row per day and/or per location.
    private const string NoGrouping = "No grouping";
    private const string ByDay = "Group by day";
    private const string ByLocation = "Group by location";
    private const string ByDayAndLocation = "Group by day, then location";

    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    private List<Order> _all = [];

    // Typing filters after a short pause, so the list does not jump about with every keystroke
    // while somebody types into it.
    private readonly System.Windows.Threading.DispatcherTimer _searchDelay = new() { Interval = TimeSpan.FromMilliseconds(220) };

    public OrdersView()
    {
        InitializeComponent();
        // Refunds are a manager's decision: money given back. Receptionists do not see the button.
        if (!Api.IsManager) RefundButton.Visibility = Visibility.Collapsed;
        ExportButton.Visibility = Api.IsManager ? Visibility.Visible : Visibility.Collapsed;
        // The three special choices come first, then one entry per status name, which ApplyFilter
        // parses back into a status.
        StatusFilter.ItemsSource = new[] { Active, All, Owing }.Concat(Enum.GetNames<OrderStatus>()).ToList();
        StatusFilter.SelectedIndex = 0;
        GroupBy.ItemsSource = new[] { ByDayAndLocation, ByDay, ByLocation, NoGrouping };
        GroupBy.SelectedIndex = 0;
        _searchDelay.Tick += (_, _) => { _searchDelay.Stop(); ApplyFilter(); };
        // The details open on a click, not on a selection change, because the grid selects on
        // every touch and flicking through it left details boxes open behind it.
        OrdersGrid.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // ContainerFromElement gives no row for clicks on headers or empty space, so those do
            // not open the panel.
            if (ItemsControl.ContainerFromElement(OrdersGrid, (DependencyObject)e.OriginalSource) is DataGridRow)
                // After the click has been dealt with, so opening the details does not fight
                // the grid for its edit mode.
                Dispatcher.BeginInvoke(() => ShowPeek(open: true));
        };
        OrdersGrid.KeyUp += (_, e) =>
        {
            if (e.Key is Key.PageUp or Key.PageDown or Key.Up or Key.Down)
                ShowPeek(open: true);
        };
        // Double-clicking a column divider fits that column to the orders in it, leaving the
        // others at whatever they amounted to: the collapsed ones were 0 wide and still
        // did, so reopening them started from nothing. Whenever the grid comes back into view
        // they are given their proportion again; a width a person dragged to is put back at
        // their size instead, which is how resizing still works.
        IsVisibleChanged += (_, _) => { if (IsVisible) RestoreColumnWidths(); };

        // Customer pictures arrive in the background; the list is redrawn once they have stopped
        // coming for a moment, and only while it is on the screen.
        var redraw = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        bool redrawWhenShown = false;
        redraw.Tick += (_, _) =>
        {
            redraw.Stop();
            // A redraw that falls due while the view is hidden is remembered and done when the
            // view next becomes visible.
            if (IsVisible) Refresh();
            else redrawWhenShown = true;
        };
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && redrawWhenShown)
            {
                redrawWhenShown = false;
                Refresh();
            }
        };
        void AvatarsUpdated()
        {
            // The timer is only started if it is not already running. An update that arrives while
            // it runs does not push the redraw back, so the list is redrawn 3 seconds after the
            // first update of a burst.
            if (!redraw.IsEnabled) redraw.Start();
        }
        Loaded += (_, _) =>
        {
            // Unsubscribing before subscribing keeps exactly one handler when Loaded fires more
            // than once, for example when the view is shown again.
            Avatars.Updated -= AvatarsUpdated;
            Avatars.Updated += AvatarsUpdated;
        };
        Unloaded += (_, _) =>
        {
            // Unsubscribing on Unloaded keeps the static Avatars event from holding a view that is
            // no longer shown.
            Avatars.Updated -= AvatarsUpdated;
            redraw.Stop();
        };
    }

    public void Refresh()
    {
        // The grey bar is for the first load only; by now there is something to show.
        Loading.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Collapsed;

        // Refreshing reloads the list and clears the selection, which was taking the details
        // panel away with every save made on it, including the small ones made from inside the
        // panel. Remembering what was selected and what the list was scrolled to puts both back:
        // the person is editing, and then they are still on that order, saying something
        // different. The scroll matters because losing it was the other half of the jump: on a
        // long list the rebuild snapped back to the top with every keystroke made in the panel.
        var selectedIds = OrdersGrid.SelectedItems.OfType<Order>().Select(o => o.Id).ToHashSet();
        var scroller = FindScroller(OrdersGrid);
        var offset = scroller?.VerticalOffset ?? 0;

        // A snapshot of the store. Filtering and searching work on this copy until the next
        // refresh.
        _all = Store.Orders.ToList();
        // Orders from yesterday on need their customer's picture for the details panel, soonest first.
        Avatars.Request(_all.Where(o => o.DueAt >= DateTime.Today.AddDays(-1)).OrderBy(o => o.DueAt).Select(o => o.Customer));
        // Holding the panel closed while the list is rebuilt, then restoring the selection.
        _holdPeek = true;
        ApplyFilter();
        // The grid is cleared only when there is a selection to restore. The rows matched by Id
        // are then added back, because ApplyFilter builds new row objects.
        if (selectedIds.Count > 0) OrdersGrid.UnselectAll();
        foreach (var item in OrdersGrid.Items.OfType<Order>().Where(o => selectedIds.Contains(o.Id)))
            OrdersGrid.SelectedItems.Add(item);
        _holdPeek = false;
        ShowPeek(open: false);

        // Queued at Loaded priority so the offset is applied after the new rows have been laid
        // out. Applied straight away, it would hit a grid with no rows yet.
        if (offset > 0 && scroller != null)
            Dispatcher.BeginInvoke(() => scroller.ScrollToVerticalOffset(offset),
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static ScrollViewer? FindScroller(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer scroller) return scroller;
            var found = FindScroller(child);
            if (found != null) return found;
        }
        return null;
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) => ApplyFilter();

    /// <summary>
    /// The columns do not fit in a narrow window. The customer's name, the order title and whatever
    /// they are owed stay, and the rest goes, so nothing is left on top of anything else.
    /// </summary>
    private void Orders_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var width = OrdersGrid.ActualWidth;
        // Before the first layout the grid's width is 0, and hiding columns on that would hide
        // them all.
        if (width <= 0) return;
        // Below 1150 wide the print picture and total columns go; below 900 the reference picture
        // goes as well.
        PrintColumn.Visibility = TotalColumn.Visibility = width < 1150 ? Visibility.Collapsed : Visibility.Visible;
        ReferenceColumn.Visibility = width < 900 ? Visibility.Collapsed : Visibility.Visible;
        FooterTip.Visibility = width < 1100 ? Visibility.Collapsed : Visibility.Visible;
        // Widths are only restored when the width changed. A height-only change leaves them as
        // they are.
        if (e.WidthChanged) RestoreColumnWidths();
    }

    private void RestoreColumnWidths()
    {
        // A star column keeps making itself its proportion as the grid grows and shrinks, even if
        // somebody dragged it wider before. A plain pixel width is a choice and is kept, because a
        // double-click on a column divider fits that column to its orders, leaving the rest at
        // whatever they proportionally amount to: collapsed ones were 0 wide and stayed so.
        foreach (var column in OrdersGrid.Columns)
        {
            // Assigning a star width its own value again makes the grid share out the space
            // afresh, so a star column dragged wider earlier goes back to its proportion of the
            // current width.
            if (column.Width.IsStar) { column.Width = new DataGridLength(column.Width.Value, column.Width.UnitType); continue; }
            // Collapsed columns are skipped, so they keep whatever width they had until they are
            // shown again.
            if (!column.Width.IsAbsolute || column.Visibility != Visibility.Visible) continue;
            // A pixel-width column only gets its width reapplied when it is showing more than a
            // pixel narrower than that width, as after being collapsed to 0. A column at its
            // width, or wider, is left alone, so a size a person dragged to survives.
            if (column.ActualWidth < column.Width.Value - 1)
                column.Width = new DataGridLength(column.Width.Value, column.Width.UnitType);
        }
    }

    /// <summary>The Orders button on the dashboard: the list, already narrowed to the selected group.</summary>
    public void SetFilter(string filter)
    {
        // The search is cleared first so the status chosen here is not narrowed further by earlier
        // text.
        Search.Text = "";
        StatusFilter.SelectedItem = filter;
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowPeek();

    // Set while the list is being rebuilt, so the selection changes that come with a refresh do
    // not close the order you are editing.
    private bool _holdPeek;

    private void ShowPeek(bool open = false)
    {
        // While a refresh rebuilds the list, every selection change it causes is ignored here.
        // Refresh calls ShowPeek once the old selection has been put back.
        if (_holdPeek) return;
        // The panel shows only when exactly one order is selected. Several selected rows count as
        // none.
        var order = OrdersGrid.SelectedItems.Count == 1 ? OrdersGrid.SelectedItem as Order : null;
        // A change of selection with nothing chosen leaves the reader where they are: the arrow
        // key between two of the selected does that, and the panel went blank behind them.
        // Dragging across the list and then clicking once has an empty selection too, but the
        // click counts, so that still closes it.
        bool wasOpen = Peek.Visibility == Visibility.Visible;
        // A selection change alone never opens the panel. It only refreshes a panel that is
        // already open. Opening needs open: true, which the row click and the paging and arrow
        // keys pass.
        if (!wasOpen && !open) order = null;
        Peek.Visibility = order == null ? Visibility.Collapsed : Visibility.Visible;
        Peek.Child = order == null ? null : PeekContent(order);
        if (order != null && !wasOpen)
            Motion.SlideIn(Peek, 40, 260);
        // Opening it here rather than on selection means the first click in the grid lands on its
        // row even when the details are already showing, which it did not whenever the selection
        // did not change: the click that put the panel there was the one that was ignored.
        if (order != null && open) IgnorePeekClicksBriefly();
    }

    private readonly System.Windows.Threading.DispatcherTimer _peekShield = new();

    /// <summary>
    /// The details panel opens between the first click of a potential double-click and its
    /// second one, and the second click then went to the rows slid behind it and changed the
    /// selection to one the person did not choose. A click in that gap does nothing; once it has
    /// passed, the panel takes them again. The pause has to be the system's own double-click
    /// time: a timer shorter than the gap between the two clicks of a deliberate double-click
    /// expired in between, so the second one found the panel live and the order opened twice
    /// over itself. Opening it inside the first click's own handling, instead of after that
    /// click, is no better: it then lands between the two clicks by definition, which is exactly
    /// what happened.
    /// </summary>
    private void IgnorePeekClicksBriefly()
    {
        Peek.IsHitTestVisible = false;
        // Stopping first restarts the pause from now if the panel is opened again while it is
        // still running.
        _peekShield.Stop();
        // Longer than the double-click time, so the two clicks of one stay one gesture in the
        // shield's eyes whatever the system's gap is.
        _peekShield.Interval = TimeSpan.FromMilliseconds(GetDoubleClickTime() + 50);
        // Removing the handler before adding it keeps exactly one subscription, however many times
        // the panel opens.
        _peekShield.Tick -= PeekShield_Tick;
        _peekShield.Tick += PeekShield_Tick;
        _peekShield.Start();
    }

    private void PeekShield_Tick(object? sender, EventArgs e)
    {
        _peekShield.Stop();
        Peek.IsHitTestVisible = true;
    }

    /// <summary>The order it is showing, in a panel of its own so it can be scrolled on a short screen.</summary>
    private FrameworkElement PeekContent(Order order)
    {
        var panel = new StackPanel { Margin = new Thickness(20, 14, 20, 20) };
        var header = new DockPanel();
        var close = new Button
        {
            Tag = "\uE711", ToolTip = "Close the details", Padding = new Thickness(8, 4, 8, 4),
            MinHeight = 28, Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Top,
            Background = Brushes.Transparent
        };
        AutomationProperties.SetName(close, "Close the details");
        // Closing works by clearing the selection. The resulting selection change finds no single
        // order and collapses the panel.
        close.Click += (_, _) => OrdersGrid.UnselectAll();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        var due = new TicketStub { Due = order.DueAt, Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(due, Dock.Left);
        header.Children.Add(due);
        var timeAndPlace = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        timeAndPlace.Children.Add(Line(Prefs.Time(order.DueAt), size: 20, bold: true));
        timeAndPlace.Children.Add(Line($"{order.Location}, order #{order.Id}", "Muted", 12.5));
        header.Children.Add(timeAndPlace);
        panel.Children.Add(header);

        // The photos first: they are what the person makes the cake from, above the wording.
        var pictures = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        // Reference before print, and a picture that is not set is skipped. If neither is set, the
        // pictures row is not added.
        foreach (var (kind, file) in new (ImageKind Kind, string? File)[] { (ImageKind.Reference, order.ReferencePicture), (ImageKind.Print, order.PrintPicture) })
        {
            if (file == null) continue;
            var thumb = new PictureThumb
            {
                Kind = kind,
                DataContext = order,
                Width = 96,
                Height = 96,
                Margin = new Thickness(0, 0, 10, 0)
            };
            thumb.FileName = file;
            pictures.Children.Add(thumb);
        }
        if (pictures.Children.Count > 0) panel.Children.Add(pictures);

        var name = Line(order.Customer.Name, size: 20, bold: true);
        name.FontFamily = (FontFamily)FindResource("Display");
        name.VerticalAlignment = VerticalAlignment.Center;
        var avatar = Avatars.View(order.Customer, 40);
        avatar.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(avatar, Dock.Left);
        // A panel rather than a grid, so a person's name that is much longer than most still
        // ends where the card does instead of underneath the edit button.
        panel.Children.Add(new DockPanel { Margin = new Thickness(0, 14, 0, 0), Children = { avatar, name } });
        if (order.ContactLine is { } contact)
            panel.Children.Add(Line(contact, "Muted", 12.5, top: 2));
        panel.Children.Add(Line(order.Title, size: 14, bold: true, top: 14));
        if (FlagChips.BigBadge(order, 13) is { } bigBadge) panel.Children.Add(bigBadge);
        if (FlagChips.Badge(order.Flags, 13) is { } chips) panel.Children.Add(chips);
        if (!string.IsNullOrWhiteSpace(order.Color)) panel.Children.Add(Line($"Colour: {order.Color}", "Muted", 13, top: 2));
        if (!string.IsNullOrWhiteSpace(order.CakeText))
        {
            var cakeText = Line(Ui.Quoted(order.CakeText), "Chocolate", 14, top: 4);
            cakeText.FontStyle = FontStyles.Italic;
            panel.Children.Add(cakeText);
        }
        if (!string.IsNullOrWhiteSpace(order.Details)) panel.Children.Add(Line(order.Details, "Muted", 13, top: 4));
        if (order.DeliveryLine is { } delivery) panel.Children.Add(Line($"Deliver to: {delivery}", "Muted", 13, top: 8));

        panel.Children.Add(new Border { Height = 1, Background = Res("Line"), Margin = new Thickness(0, 14, 0, 8) });
        Stat("Status", order.Status.ToString());
        Stat("Total", Ui.Money(order.Total));
        // An order not booked holds nothing, so its money is not in the panel either, whatever it says.
        if (!order.NotBooked)
        {
            if (order.Paid > 0) Stat("Paid", Ui.Money(order.Paid));
            if (order.Refunded > 0) Stat("Refunded", Ui.Money(order.Refunded));
            if (order.Owes) Stat("Still to collect", Ui.Money(order.Balance), "Accent");
        }

        // The everyday actions, where the eye has already gone, instead of making a trip to
        // the end of the row.
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, -8) };
        if (order.Owes)
            Action("Mark paid", "\uE8C7", () => OrderActions.MarkPaid(order.Id, Refresh), primary: true);
        // Enquiries and quotes are confirmed with one press; a booked order does that by
        // moving through its stages instead.
        if (order.NotBooked && order.Status != OrderStatus.Completed)
            Action("Confirm", "\uE73E", () => OrderActions.SetStatus(order.Id, OrderStatus.Confirmed, Refresh), primary: true);
        if (OrderActions.NextStep(order.Status) is (var status, var wording))
            Action(wording, "\uE73E", () => OrderActions.SetStatus(order.Id, status, Refresh));
        Action("Full form", "\uE70F", () => { if (OrderWindow.Edit(order.Id, owner: Owner)) Refresh(); });
        if (!string.IsNullOrWhiteSpace(order.Customer.Contact))
            Action("Jump to chat", "\uE8BD", () => MessagesView.OpenChat(order.Customer.Contact));
        // Declared before it is assigned so the click lambda can place its menu against this same
        // button.
        Button message = null!;
        message = Action("Copy a message", "\uE8BD", () =>
        {
            var menu = new ContextMenu { PlacementTarget = message, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (var (kind, name) in CustomerMessages.All)
            {
                var one = new MenuItem { Header = name };
                one.Click += (_, _) => OrderActions.CopyMessage(order, kind, name);
                menu.Items.Add(one);
            }
            menu.IsOpen = true;
        });
        message.ToolTip = "A message for the customer, filled in from this order, to paste into the chat";
        if (Prefs.Current.ShowMessages)
            Action("Chats", "\uE8F2", () => (Owner as MainWindow)?.ShowMessages());
        Button more = null!;
        more = Action("More", "\uE712", () =>
        {
            var menu = OrderActions.Menu(order, Owner, Refresh);
            menu.PlacementTarget = more;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        });
        panel.Children.Add(actions);

        // Scrolls on its own when a long order leaves no room: the close button stays up top.
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // A totals line rather than a two-column grid, so a long value cannot fight its label for
        // the width.
        void Stat(string label, string value, string color = "Chocolate")
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var valueText = Line(value, color, 14, bold: true);
            DockPanel.SetDock(valueText, Dock.Right);
            row.Children.Add(valueText);
            row.Children.Add(Line(label, "Muted", 14));
            panel.Children.Add(row);
        }

        Button Action(string label, string glyph, System.Action onClick, bool primary = false)
        {
            var button = new Button { Content = label, Tag = glyph };
            if (primary) button.Style = (Style)FindResource("PrimaryButton");
            button.Padding = new Thickness(10, 5, 12, 5);
            button.MinHeight = 32;
            button.Margin = new Thickness(0, 0, 8, 8);
            button.Click += (_, _) => onClick();
            actions.Children.Add(button);
            return button;
        }

        Brush Res(string key) => (Brush)FindResource(key);

        TextBlock Line(string text, string color = "Chocolate", double size = 14, bool bold = false, double top = 0)
            => new()
            {
                Text = text, Foreground = Res(color), FontSize = size,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0)
            };
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // Each keystroke restarts the 220 ms wait, so filtering happens once typing pauses.
        _searchDelay.Stop();
        _searchDelay.Start();
    }

    private void QuickAdd_Click(object sender, RoutedEventArgs e) => QuickOrderPanel.Show(Window.GetWindow(this));

    /// <summary>
    /// The click goes to the row under the pointer, not to whatever the grid had selected.
    /// </summary>
    private void Grid_RightClick(object sender, MouseButtonEventArgs e)
    {
        // Right-clicks outside a row do nothing and are left unhandled.
        if (ItemsControl.ContainerFromElement(OrdersGrid, (DependencyObject)e.OriginalSource) is not DataGridRow row) return;
        // The row under the pointer replaces any selection of several rows, so the menu acts on
        // the order that was clicked.
        OrdersGrid.SelectedItem = row.Item;
        var menu = OrderActions.Menu((Order)row.Item, Window.GetWindow(this), Refresh);
        menu.PlacementTarget = row;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void ApplyFilter()
    {
        // Guards against selection events raised before the control has finished initialising,
        // when the boxes and grid may not be ready.
        if (!IsInitialized) return;
        string filter = StatusFilter.SelectedItem as string ?? All;
        IEnumerable<Order> rows = _all;
        // Active leaves out collected orders and ready orders except today's. A ready order due
        // yesterday is hidden, but one due today shows.
        if (filter == Active) rows = rows.Where(o => o.Status != OrderStatus.Completed && (o.Status != OrderStatus.Ready || o.DueAt.Date == DateTime.Today));
        else if (filter == Owing) rows = rows.Where(o => o.Owes);
        else if (Enum.TryParse<OrderStatus>(filter, out var status)) rows = rows.Where(o => o.Status == status);

        string query = Search.Text.Trim();
        if (query.Length > 0)
            rows = rows.Where(o => o.Id.ToString() == query.TrimStart('#')
                || o.Customer.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || o.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                || (o.CakeText?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                || (o.Customer.Phone?.Contains(query) ?? false)
                || (o.Customer.Contact?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false));

        string grouping = GroupBy.SelectedItem as string ?? NoGrouping;
        // Today's orders first, then by date: soonest first for work still to do or money still
        // owed, latest first otherwise.
        bool ascending = filter == Active || filter == Owing || grouping == ByLocation;
        // Key 0 for today and 1 for the rest, so today's orders lead whatever the direction.
        var dayFirst = rows.OrderBy(o => o.DueAt.Date == DateTime.Today ? 0 : 1);
        var dayOrdered = ascending ? dayFirst.ThenBy(o => o.DueAt.Date) : dayFirst.ThenByDescending(o => o.DueAt.Date);
        IOrderedEnumerable<Order> ordered = grouping switch
        {
            ByLocation => rows.OrderBy(o => o.LocationRank).ThenBy(o => o.Location).ThenBy(o => o.DueAt),
            ByDayAndLocation => dayOrdered.ThenBy(o => o.LocationRank).ThenBy(o => o.Location).ThenBy(o => o.DueAt),
            _ => ascending ? dayFirst.ThenBy(o => o.DueAt) : dayFirst.ThenByDescending(o => o.DueAt),
        };
        var list = ordered.ToList();
        var view = new ListCollectionView(list);
        // The group descriptions are added day first, then location, so "day, then location" nests
        // location headers inside each day.
        if (grouping is ByDay or ByDayAndLocation) view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Order.DayLabel)));
        if (grouping is ByLocation or ByDayAndLocation) view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Order.Location)));
        OrdersGrid.ItemsSource = view;
        // Not while the data is still arriving: "nothing" at launch is the gap before the first
        // answer, not an answer.
        EmptyState.Visibility = list.Count == 0 && Loading.Visibility != Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text = query.Length > 0
            ? "No orders match \"" + query + "\""
            : filter == Active
                ? "Nothing coming up. Quick add an order with Ctrl+N."
                : "No orders here";

        // The count includes collected orders, but both money figures come only from orders not
        // yet collected.
        var open = list.Where(o => o.Status != OrderStatus.Completed).ToList();
        // What is already paid does not count as still to come in; overpayments are not a debt,
        // and enquiries and quotes are not owed yet.
        var owed = open.Where(o => o.Status is not (OrderStatus.Enquiry or OrderStatus.Quoted)).Sum(o => Math.Max(o.Balance, 0));
        Summary.Text = $"{list.Count} orders, {Ui.Money(open.Sum(o => o.Total))} in total, {Ui.Money(owed)} still to collect";
    }

    private void Deliveries_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var days = new List<(string Label, DateTime Day)> { ("Today", DateTime.Today), ("Tomorrow", DateTime.Today.AddDays(1)) };
        // The day of the selected order, if it is some other day, so the list can be printed
        // for a day that is not adjacent to the one it is on.
        if (OrdersGrid.SelectedItem is Order o && o.DueAt.Date != DateTime.Today && o.DueAt.Date != DateTime.Today.AddDays(1))
            days.Add(("The selected order's day", o.DueAt.Date));
        // Each day is offered twice, first with the cake and then addresses only, with a separator
        // between the two sets.
        foreach (bool withCake in new[] { true, false })
        {
            if (!withCake) menu.Items.Add(new Separator());
            foreach (var (label, day) in days)
            {
                var item = new MenuItem { Header = $"{label}  ({day:ddd d MMM}){(withCake ? "" : ", addresses only")}" };
                item.Click += (_, _) => Documents.ShowDaySheet(day, Window.GetWindow(this), true, withCake);
                menu.Items.Add(item);
            }
        }
        menu.IsOpen = true;
    }

    private Order? Selected()
    {
        if (OrdersGrid.SelectedItem is Order order) return order;
        Ui.Info("Select an order in the list first.");
        return null;
    }

    private Window? Owner => Window.GetWindow(this);

    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (OrderWindow.Edit(owner: Owner)) Refresh();
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is { } order && OrderWindow.Edit(order.Id, owner: Owner)) Refresh();
    }

    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ItemsControl.ContainerFromElement(OrdersGrid, (DependencyObject)e.OriginalSource) is DataGridRow row
            && row.Item is Order order && OrderWindow.Edit(order.Id, owner: Owner))
            Refresh();
    }

    private void Refund_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is { } order) OrderActions.Refund(order.Id, Window.GetWindow(this), Refresh);
    }

    private void Payment_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } order) return;
        var dialog = new PaymentWindow(order.Balance) { Owner = Owner };
        if (dialog.ShowDialog() != true) return;
        // The payment Ids from before the change identify which payment the save added. The first
        // Id not in this set is the new one.
        var before = order.Payments.Select(p => p.Id).ToHashSet();
        // The payment is recorded with Confirmed as the status passed along with it.
        var updated = Store.Change(order.Id, "payments", new PaymentRequest(dialog.Result, OrderStatus.Confirmed));
        Refresh();
        // The receipt for the payment just recorded is offered while the amount is still on the screen.
        if (updated.Payments.FirstOrDefault(p => !before.Contains(p.Id)) is { } received)
            Ui.Toast($"Recorded {Ui.Money(received.Amount)} from {updated.Customer.Name}.", "Receipt",
                () => DocumentWindow.Open(Store.ReceiptFor(updated.Id, received.Id), Owner));
    }

    private void Quote_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is { } order)
        {
            DocumentWindow.OpenFor(order.Id, DocumentKind.Quotation, Owner);
            Refresh();
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
        => ExportWindow.Show(Window.GetWindow(this), OrdersGrid.Items.OfType<Order>(), OrdersGrid.SelectedItems.OfType<Order>());

    private void Invoice_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is { } order)
        {
            DocumentWindow.OpenFor(order.Id, DocumentKind.Invoice, Owner);
            Refresh();
        }
    }
}
