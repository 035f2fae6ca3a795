using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BakeryManager.Data;
using BakeryManager.Services;

namespace BakeryManager.Windows;

/// <summary>"Coming up" -- the heads-up for approaching due times. Shows every soon-due order it is given, nearest at the top. Simple cards: the order and its relative time. Keeps one instance that updates with each new reminder, and a countdown that climbs to hours once out of the minute window.</summary>
public partial class ReminderWindow : Window
{
    //Thumbnail cache: loaded on a background thread instead of per card on the UI thread.
    static readonly Dictionary<string, ImageSource?> Thumbnails = new();
    static ReminderWindow? _open;
    readonly List<Order> _orders = new();
    readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(30) };

    ReminderWindow()
    {
        InitializeComponent();
        _clock.Tick += (_, _) => Render();
        _clock.Start();
        // Without this the timer would keep calling Render on a closed window every 30 s.
        Closed += (_, _) => _clock.Stop();
        // With SizeToContent="Height" the height is only known after layout, so re-anchor whenever
        // it changes. Otherwise the bottom edge would drift off the work area.
        SizeChanged += (_, _) => PlaceInCorner();
    }

    /// <summary>Anchors the pinned window to the bottom-right of the monitor, measuring its own rendered height.</summary>
    void PlaceInCorner()
    {
        var area = SystemParameters.WorkArea;//excludes the taskbar
        Left = area.Right - ActualWidth - 4;
        Top = area.Bottom - ActualHeight - 4;
    }

    public static void Show(IEnumerable<Order> orders)
    {
        if (_open == null)
        {
            _open = new ReminderWindow();
            // Clearing the static lets the next Show build a fresh window, because a closed WPF
            // window cannot be shown again.
            _open.Closed += (_, _) => _open = null;//registered once per instance lifetime
        }
        foreach (var order in orders)
        {
            // Replaces rather than appends by Id, so a repeat reminder for the same order
            // refreshes its card instead of showing it twice. Order is restored by the sort in
            // Render.
            _open._orders.RemoveAll(o => o.Id == order.Id);
            _open._orders.Add(order);
        }
        _open.Render();
        // Slides in only on first appearance, so adding orders to a visible window updates it in
        // place without animating again.
        if (!_open.IsVisible)
        {
            _open.Show();
            //Appear into the corner with a quiet gesture.
            Motion.SlideIn((UIElement)_open.Content, 60, 420);
        }
    }

    void Render()
    {
        // Re-sorted on every render because Show appends new orders at the end.
        _orders.Sort((a, b) => a.DueAt.CompareTo(b.DueAt));//nearest first
        Heading.Text = _orders.Count == 1 ? "Order coming up " + Countdown(_orders[0].DueAt) : $"{_orders.Count} orders coming up";//Countdown, not a bare time: "due 14:30" on first sight forces users to mentally convert every time. The pinned card already uses it
        OrdersPanel.Children.Clear();
        foreach (var order in _orders) OrdersPanel.Children.Add(Card(order));
        // Also called on each tick; cheap since position only moves when height did.
        PlaceInCorner();//card heights change as orders come and go, so re-anchor
    }

    /// <summary>Client-facing countdown: bare minutes stop being readable (and panic-inducing) past the hour. Ticks every 30 s, so a card can read "1 h 00 min" for a beat at the boundary -- expected.</summary>
    static string Countdown(DateTime due)
    {
        int mins = (int)Math.Round((due - DateTime.Now).TotalMinutes);
        // Rounds to whole minutes, so anything from -1 to 1 reads "now" and only -2 or less reads
        // "ago". For example, 125 minutes ahead shows "in 2 h 05 min", and 40 s late rounds to -1
        // and still shows "now".
        if (mins <= 1) return mins < -1 ? $"{-mins} min ago" : "now";
        return "in " + (mins >= 60 ? $"{mins / 60} h {mins % 60:00} min" : $"{mins} min");
    }

    /// <summary>The order's first reference photos as clickable thumbnails -- so the client shows the maker exactly what's wanted. Hidden (returns null) if none.</summary>
    FrameworkElement? References(Order order)
    {
        var refs = order.Images.Where(i => i.Kind == ImageKind.Reference).OrderBy(i => i.AddedAt).Take(3).ToList();
        if (refs.Count == 0) return null;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 2) };
        foreach (var image in refs)
        {
            var box = new Border { Width = 96, Height = 96, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 6, 0), Background = Brush("Blush"), Cursor = Cursors.Hand, ToolTip = "Reference: click to see it full size" };
            // Opens the viewer for the whole order's references, not just the clicked image.
            box.MouseLeftButtonUp += (_, _) => PictureViewerWindow.Show(null, order, ImageKind.Reference);
            // The cache is keyed by file name and also stores null results, so a missing or
            // unreadable picture is not retried on every 30 s render.
            if (Thumbnails.TryGetValue(image.FileName, out var cached)) ApplyThumbnail(box, cached);
            else _ = Task.Run(() => Pictures.Thumbnail(Pictures.Path(image.FileName), 192)).ContinueWith(t =>
            {
                // The continuation runs on the UI thread through the captured synchronization
                // context, so the static dictionary and the Border are only touched there. The box
                // may already belong to a card dropped by a later Render; setting its background
                // then has no visible effect.
                Thumbnails[image.FileName] = t.Result;
                ApplyThumbnail(box, t.Result);
            }, TaskScheduler.FromCurrentSynchronizationContext());
            row.Children.Add(box);
        }
        return row;
    }

    static void ApplyThumbnail(Border box, ImageSource? source)
    {
        if (source != null) box.Background = new ImageBrush(source) { Stretch = Stretch.UniformToFill };
    }

    /// <summary>Simple read-only card: no tabs, no photo tools. Leads with the order's customer avatar.</summary>
    FrameworkElement Card(Order order)
    {
        var panel = new StackPanel();
        Avatars.Request([order.Customer]);//lazy-generate if stored file missing
        //Identity row -- avatar · live countdown · due time. Top-right so the time-critical signal isn't on the bottom row next to Open/Mark-ready.
        var top = new DockPanel();
        var avatar = Avatars.View(order.Customer, 38);
        avatar.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(avatar, Dock.Left);
        top.Children.Add(avatar);
        // This is refreshed only by the 30 s full re-render, so it can lag by up to half a minute.
        var time = new TextBlock { Text = Countdown(order.DueAt), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        time.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        DockPanel.SetDock(time, Dock.Right);
        top.Children.Add(time);
        top.Children.Add(new TextBlock { Text = Prefs.Time(order.DueAt), FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Brush("Chocolate") });
        panel.Children.Add(top);
        panel.Children.Add(new TextBlock { Text = order.Customer.Name, FontWeight = FontWeights.SemiBold, Foreground = Brush("Chocolate"), Margin = new Thickness(0, 2, 0, 0) });
        panel.Children.Add(new TextBlock { Text = order.Title, Foreground = Brush("Chocolate"), TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(order.CakeText)) panel.Children.Add(new TextBlock { Text = Ui.Quoted(order.CakeText), FontStyle = FontStyles.Italic, Foreground = Brush("Muted"), TextWrapping = TextWrapping.Wrap });//the actual inscription
        //Big flags right under the title; the other flags go in the row below.
        if (FlagChips.BigBadge(order, 12) is { } bigFlags) panel.Children.Add(bigFlags);
        var flagBadges = FlagChips.Badge(order.Flags, 12);
        if (flagBadges != null) panel.Children.Add(flagBadges);
        if (References(order) is { } refs) panel.Children.Add(refs);//before location so the client sees the wanted design first
        var where = order.IsDelivery ? "Delivery · " + order.Location + (string.IsNullOrWhiteSpace(order.DeliveryAddress) ? "" : " · " + order.DeliveryAddress) : order.Location;
        panel.Children.Add(new TextBlock { Text = where, Foreground = Brush("Muted"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        // Any positive balance shows in the danger color; zero or credit uses the done-status
        // color.
        panel.Children.Add(new TextBlock { Text = Ui.PaymentLine(order), FontWeight = FontWeights.SemiBold, FontSize = 12.5, Foreground = order.Balance > 0 ? Brush("Danger") : Ui.StatusBrush(OrderStatus.Completed) });

        //Open jumps into the full editor for this order; Mark ready sets the status and takes the order off this reminder.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var open = new Button { Content = "Open", Tag = "\uE8A7", Padding = new Thickness(10, 5, 12, 5), MinHeight = 30 };
        open.Click += (_, _) =>
        {
            var front = Application.Current.MainWindow!;
            // Restores a minimized main window first, so the editor owned by it isn't hidden
            // behind a minimized owner.
            if (front.WindowState == WindowState.Minimized) front.WindowState = WindowState.Normal;
            front.Activate();
            // Refreshes the main screen only when Edit reports true.
            if (OrderWindow.Edit(order.Id, null, front)) (front as MainWindow)?.RefreshCurrentScreen();
        };
        actions.Children.Add(open);
        // Done or cancelled orders get no "Mark ready", only "Open".
        if (order.Status is not (OrderStatus.Completed or OrderStatus.Cancelled))
        {
            var ready = new Button { Content = "Mark ready", Tag = "\uE73E", Padding = new Thickness(10, 5, 12, 5), MinHeight = 30 };
            ready.Click += (_, _) =>
            {
                OrderActions.SetStatus(order.Id, OrderStatus.Ready, () => (Application.Current.MainWindow as MainWindow)?.RefreshCurrentScreen());
                // Removed locally right away, without waiting for the status change to finish.
                Remove(order.Id);
            };
            actions.Children.Add(ready);
        }
        panel.Children.Add(actions);

        //Left spine in the active order-color scheme.
        return new Border { Child = panel, Padding = new Thickness(12, 10, 12, 12), Margin = new Thickness(0, 0, 0, 10), CornerRadius = new CornerRadius(10), Background = Brush("Cream"), BorderBrush = OrderColors.Brush(order, Prefs.ColorBy), BorderThickness = new Thickness(4, 0, 0, 0) };
    }

    void Remove(int orderId)
    {
        _orders.RemoveAll(o => o.Id == orderId);
        // Closes instead of leaving an empty pop-up. The Closed handler then resets the single
        // instance.
        if (_orders.Count == 0) Close();
        else Render();
    }

    void Snooze_Click(object sender, RoutedEventArgs e)
    {
        // Snoozes every order currently listed, not just one, then closes. Later reminders arrive
        // through Show into a new window.
        Reminders.Snooze(_orders.Select(o => o.Id), TimeSpan.FromMinutes(10));
        Close();
    }

    void Dismiss_Click(object sender, RoutedEventArgs e) => Close();

    Brush Brush(string key) => (Brush)FindResource(key);
}
