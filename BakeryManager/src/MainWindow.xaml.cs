using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BakeryManager.Data;
using BakeryManager.Services;
using BakeryManager.Views;
using BakeryManager.Windows;

namespace BakeryManager;

/// <summary>A screen that reloads what it shows when the main window shows it again.</summary>
public interface IRefreshable { void Refresh(); }

/// <summary>
/// The frame around the screens: a menu down the side, and one screen shown at a time in the box on the right.
///
/// On a narrow window (under <see cref="CompactBelowWidth"/>) the menu collapses down to just its icons on its
/// own; its arrow switches that off for now. It will come back the next time the window is made narrow.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Where the menu gives up its labels on its own. Clear of the Surface Go 1's 1,280 (which keeps them)
    /// and still well clear of the smallest window this is meant to be used at (1,366 across).
    /// </summary>
    private const double CompactBelowWidth = 1180;

    /// <summary>
    /// What the toast's button does, if it has one.
    /// </summary>

    private Action? _toastAction;

    /// <summary>
    /// What the menu was last shown as (so it does not start or reverse part way through).
    /// </summary>

    private bool? _shownCollapsed;

    /// <summary>Whether the window is narrow enough to be <see cref="CompactBelowWidth"/>.</summary>

    private bool _narrow;

    /// <summary>
    /// Whether the menu has been opened again now the window is narrow. Only valid while narrow: resize the
    /// window across the line and this is put away.
    /// </summary>

    private bool _expandedWhileNarrow;

    /// <summary>
    /// FullWidth and IconWidth are the two widths the menu column moves between, open and folded.
    /// </summary>
    private const double FullWidth = 232;
    private const double IconWidth = 76;

    /// <summary>
    /// Which state the tab badges were last read at.
    /// </summary>

    private (int Version, DateTime Day)? _badgesFor;

    /// <summary>
    /// The line for when the internet is cut off, so everyone wording it the same way.
    /// </summary>
    private const string OfflineMessage =
        "Can't reach the bakery server. New orders are kept on this PC and sent as soon as it's back; other " +
        "changes have to wait. Trying again every few seconds…";

    /// <summary>
    /// Somebody else's change has happened. When it is shown; not the moment it crosses the wire.
    /// </summary>

    private bool _refreshPending;

    /// <summary>
    /// Which logo is on show. It is set only once the logo's file is on this PC, so the same logo is not
    /// put up twice.
    /// </summary>

    private string? _logoShown;

    /// <summary>
    /// Whether the highlight in the menu has been put in place once, so later moves can glide.
    /// </summary>

    private bool _navPlaced;

    /// <summary>
    /// The quick-add column is this wide while the panel is open and 0 while it is closed. The
    /// panel slides over the same distance.
    /// </summary>
    private const double QuickWidth = 460;

    private bool _quickOpen;

    private readonly Dictionary<string, FrameworkElement> _screens = [];

    /// <summary>
    /// The state each screen was last built or fetched in, so coming back to one is not a whole new download.
    /// Anything that changes a bakery's orders or customers changes <see cref="Store.Version"/>, so any screen
    /// showing them goes again; anything else stays valid for a couple of minutes.
    /// </summary>
    private readonly Dictionary<FrameworkElement, ((int Version, AppSettings Settings, DateTime Day) State, DateTime At)> _builtWith = [];

    /// <summary>
    /// The toast timer sets how long a toast stays up. The badge timer mainly catches a change of
    /// day. The update timer starts at 15 minutes and becomes two hours after "Later". The refresh
    /// timer is the wait after the last change from somebody else.
    /// </summary>
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(6) };
    private readonly DispatcherTimer _badgeTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer _updateCheck = new() { Interval = TimeSpan.FromMinutes(15) };
    private readonly DispatcherTimer _syncRefresh = new() { Interval = TimeSpan.FromMilliseconds(800) };

    public MainWindow()
    {
        // The named elements only exist after this call, and RefreshBusinessName writes to them.
        InitializeComponent();
        RefreshBusinessName();
        _toastTimer.Tick += (_, _) => HideToast();
        // The start screen is checked before the handlers below are hooked up. _navPlaced is still
        // false then, so it is shown without a glide.
        OpenStartScreen();

        // The unread count changed (read off the Messages page's title, even while another screen is
        // showing) - show it on the tab; 99+ past that.
        MessagesView.UnreadChanged += count =>
            NavBadge.SetText(NavMessages, count > 0 ? (count > 99 ? "99+" : count.ToString()) : null);

        // Build the other screens quietly, once the first one is up, so switching to them later is instant.
        Dispatcher.InvokeAsync(PrepareScreensAsync);

        var quickAdd = new RoutedCommand();
        CommandBindings.Add(new CommandBinding(quickAdd, (_, _) => QuickOrderPanel.Show(this)));
        InputBindings.Add(new KeyBinding(quickAdd, Key.N, ModifierKeys.Control));
        var search = new RoutedCommand();
        CommandBindings.Add(new CommandBinding(search, (_, _) => SearchWindow.Show(this)));
        InputBindings.Add(new KeyBinding(search, Key.K, ModifierKeys.Control));

        // A staff or driver login never sees sales, cafes or prices.
        if (!Api.IsManager) { NavSales.Visibility = NavCafes.Visibility = NavPrices.Visibility = Visibility.Collapsed; }

        ApplyMessagesTab();
        ShowDarkToggle();
        FooterText.Text = "Signed in as " + Api.Me?.DisplayName;

        Reminders.Start();
        Backups.StartAutomatic();
        Store.StartSync();

        // When somebody else changes something, wait for them to stop arranging it (a whole band of cafes can
        // go across at once), then fetch it again. And again when this window gets back to the front, in case
        // something happened while it was behind another.
        _syncRefresh.Tick += (_, _) => { _syncRefresh.Stop(); ApplySyncRefresh(); };
        Store.Changed += () =>
        {
            RefreshBusinessName();
            _refreshPending = true;
            // Stopping and starting again restarts the 800 ms wait, so a burst of changes leads to
            // one refresh after the last of them.
            _syncRefresh.Stop();
            _syncRefresh.Start();
        };
        Activated += (_, _) => { if (_refreshPending) ApplySyncRefresh(); };

        // Badges on the tabs: on Orders what is due today, on Dashboard how many orders need chasing up.
        // Read straight out of the Store, so it shows the moment somebody else's order comes in.
        _badgeTimer.Tick += (_, _) => ShowBadges();
        _badgeTimer.Start();
        ShowBadges();

        // A banner at the top when the computer cannot reach the server, saying which copy of the orders is
        // shown, so a stale list or a forgotten order is not taken for granted.
        Store.OnlineChanged += ShowOnlineState;
        ShowOnlineState();

        // Somebody else's changes, as they arrive: a message at the bottom right (with Open), and the taskbar
        // button flashing if the window is behind another one.
        Store.ActivityArrived += ShowActivity;

        _updateCheck.Tick += async (_, _) => await CheckForUpdateAsync();
        _updateCheck.Start();
        Dispatcher.InvokeAsync(async () =>
        {
            // The first check waits a minute after start-up. After that the 15-minute timer takes
            // over.
            await Task.Delay(TimeSpan.FromMinutes(1));
            await CheckForUpdateAsync();
        });

        Store.OutboxSent += count => ShowToast(count == 1
            ? "The server is back: the order saved on this PC has been sent."
            : $"The server is back: {count} orders saved on this PC have been sent.");
        Store.OutboxProblem += Ui.Info;

        if (Store.Pending.Count > 0)
        {
            // Queued on the dispatcher so the toast is shown once the constructor has finished and
            // the window is up.
            Dispatcher.BeginInvoke(() => ShowToast($"{Store.Pending.Count} order(s) saved on this PC are waiting to be sent to the server."));
        }
    }

    private void ShowBadges()
    {
        var state = (Store.Version, Day: DateTime.Today);
        // The badges are only counted again when the store's version or the date changes. The
        // two-second tick is what notices midnight.
        if (_badgesFor == state) { return; }
        _badgesFor = state;

        var live = Store.Orders.Where(o => o.Status != OrderStatus.Cancelled).ToList();
        // Cancelled orders are left out above; here orders already done and ones marked as not
        // booked are left out too.
        var dueToday = live.Count(o => o.DueAt.Date == DateTime.Today && !o.NotBooked && o.Status != OrderStatus.Completed);
        // One order can need chasing for more than one reason, so orders are counted once each by
        // Id.
        var needChasing = FollowUps.For(live).Select(f => f.Order.Id).Distinct().Count();

        NavBadge.SetText(NavOrders, dueToday > 0 ? dueToday.ToString() : null);
        NavBadge.SetText(NavDashboard, needChasing > 0 ? needChasing.ToString() : null);
    }

    public void ShowOrders(string? filter)
    {
        NavOrders.IsChecked = true;
        (_screens.GetValueOrDefault("NavOrders") as OrdersView)?.SetFilter(filter);
    }

    /// <summary>See <see cref="CalendarView.ShowDay"/>.</summary>
    public void ShowDay(DateTime day)
    {
        NavCalendar.IsChecked = true;
        (_screens.GetValueOrDefault("NavCalendar") as CalendarView)?.ShowDay(day);
    }

    /// <summary>
    /// The banner at the top while the server cannot be reached. Worth telling in words rather than just
    /// greying everything out: somebody needs to know their changes have not been saved yet, not that the site
    /// is down. Off again by itself: the Store keeps trying to fetch the orders every few seconds and this is
    /// set again then.
    /// </summary>
    private void ShowOnlineState()
    {
        OfflineBanner.Visibility = Store.Online ? Visibility.Collapsed : Visibility.Visible;
        OfflineText.Text = Store.OpenedFromCopyOf is { } opened
            ? $"Can't reach the bakery server, so this is this PC's copy from {opened:ddd d MMM}, {Prefs.Time(opened)}. " +
              "New orders are kept here and added to the Google Sheet, and sent to the server as soon as it's back. Trying every few seconds…"
            : OfflineMessage;
    }

    /// <summary>
    /// Ask the server whether there is a new version (a minute after starting, then on the timer, and from the
    /// Settings tab with <paramref name="askAgain"/>). True if there is one, also when the banner already says so.
    /// </summary>
    internal async Task<bool> CheckForUpdateAsync(bool askAgain = false)
    {
        // Once the banner is up, the timer does not ask again or bring the dialog back. Only
        // Settings, through askAgain, does.
        if (UpdateBanner.Visibility == Visibility.Visible && !askAgain) { return true; }

        if (await Updates.CheckWhileRunningAsync() is not { } found) { return false; }
        var (version, notes) = found;

        UpdateTitle.Text = "Bakery Manager " + version + " is ready";
        UpdateNotes.Text = string.IsNullOrWhiteSpace(notes) ? "Restart the app to start using it." : notes.Trim();
        UpdateNowButton.IsEnabled = true;
        UpdateBanner.Visibility = Visibility.Visible;
        Motion.Rise(UpdateBanner, 14);

        if (MessageBox.Show(
            $"Bakery Manager {version} is ready.\n\n{UpdateNotes.Text}\n\nUpdate now? The app restarts in a few seconds.",
            "Update ready", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            UpdateNow_Click(this, new RoutedEventArgs());
        }

        return true;
    }

    private void UpdateLater_Click(object sender, RoutedEventArgs e)
    {
        UpdateBanner.Visibility = Visibility.Collapsed;
        _updateCheck.Stop();
        // "Later" hides the banner and checks again every two hours instead of every fifteen
        // minutes.
        _updateCheck.Interval = TimeSpan.FromHours(2);
        _updateCheck.Start();
    }

    private async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        // Restarting closes every window, so open owned windows are confirmed with the user first.
        if (OwnedWindows.OfType<Window>().Any(w => w.IsVisible) && !Ui.Confirm(
            "Restart now? Anything not saved in the windows that are open will be lost."))
        {
            return;
        }

        UpdateNowButton.IsEnabled = false;
        try
        {
            // The progress text is set through the dispatcher, so it is changed on the window's
            // thread whichever thread reports the progress. Once the percentage reaches 100 the
            // text switches from downloading to installing.
            await Updates.RestartIntoNewVersionAsync(percent => Dispatcher.BeginInvoke(() => UpdateTitle.Text = percent >= 100
                ? "Installing… Bakery Manager reopens by itself in a few seconds."
                : $"Downloading… {percent}%"));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The button is enabled again so the update can be tried once more.
            UpdateTitle.Text = "The update couldn't be downloaded. It will install next time the app opens.";
            UpdateNowButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Show what somebody else has changed - but not behind a window still being used (refreshing under it
    /// could lose what is being typed), and not while the Settings tab is showing (refreshing would put
    /// the old values back).
    /// </summary>
    private void ApplySyncRefresh()
    {
        if (!_refreshPending) { return; }

        // A window open on top holds the refresh back until it is closed. Only Search and the kitchen list,
        // which really are of the moment, do not.
        if (OwnedWindows.OfType<Window>().Any(w =>
            w.IsVisible && w is not (SearchWindow or KitchenWindow))) { return; }
        // Cleared only after the check for open windows. While a window holds the refresh back, it
        // stays pending and is tried again when this window is activated.
        _refreshPending = false;

        // On the Settings tab the pending change is dropped rather than kept, so leaving Settings
        // does not refresh on its own. Other screens catch up through the version check in
        // Nav_Checked.
        if (_screens.Values.FirstOrDefault(s => s.Visibility == Visibility.Visible) is SettingsView) { return; }

        RefreshCurrentScreen();
    }

    /// <summary>
    /// Update the name shown wherever it appears once something on the Settings tab has been saved.
    /// </summary>
    public void RefreshBusinessName()
    {
        var business = Prefs.Current.BusinessName;
        var appName = Prefs.Current.AppName ?? "Bakery Manager";

        BusinessNameText.Text = business;
        // The initials are the first letter of each of up to two words, for example "sweet crumb
        // bakery" gives "SC". An empty or all-space name gives no letters.
        InitialsText.Text = string.Concat(business.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                                   .Take(2).Select(w => char.ToUpper(w[0])));
        Title = AppNameText.Text = appName;
        ShowLogo();
    }

    /// <summary>
    /// The logo, once it is known (in the menu and as the window's icon), and the letters again where there
    /// is no logo to show. Only a small copy of it is put on here, so as not to hold a full-size photograph
    /// in memory for the whole day.
    /// </summary>
    private void ShowLogo()
    {
        var logo = Prefs.Current.LogoPath;
        // The same path is not applied twice. With no logo set and none shown, this returns at
        // once and the letters from the layout stay.
        if (logo == _logoShown) { return; }

        if (logo is not null && Pictures.CachedPath(logo) is null)
        {
            // Not downloaded yet: put it on then, when it is.
            Pictures.FetchAsync([logo]).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
            {
                // Only tried again once the file is really on disk, so a failed download does not
                // lead to a loop of fetches.
                if (Pictures.CachedPath(logo) is not null) { ShowLogo(); }
            }), TaskScheduler.Default);
            return;
        }

        _logoShown = logo;
        // The 128 passed here is the size of the small copy kept for the tile and the window icon.
        var bitmap = Pictures.Thumbnail(Pictures.CachedPath(logo), 128);
        LogoImage.Source = bitmap;
        LogoImage.Visibility = bitmap is null ? Visibility.Collapsed : Visibility.Visible;
        InitialsText.Visibility = bitmap is null ? Visibility.Visible : Visibility.Collapsed;
        if (bitmap is null)
        {
            // A resource reference is used so the tile follows the accent colour when the theme
            // changes. A brush set directly would not follow it.
            LogoTile.SetResourceReference(Border.BackgroundProperty, "Accent");
        }
        else
        {
            LogoTile.Background = Brushes.White;
        }
        LogoTile.BorderBrush = bitmap is null ? null : (Brush)FindResource("Line");
        LogoTile.BorderThickness = new Thickness(bitmap != null ? 1 : 0);
        Icon = bitmap;
    }

    /// <summary>
    /// False while Windows has animations switched off (the same setting it uses elsewhere), so everything here
    /// just happens, with no waiting.
    /// </summary>
    private static bool AnimationsOn => SystemParameters.ClientAreaAnimation;

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // The button's name doubles as the key for its screen.
        var name = ((RadioButton)sender).Name;
        var screen = ScreenFor(name);
        foreach (var s in _screens.Values)
        {
            s.Visibility = ReferenceEquals(s, screen) ? Visibility.Visible : Visibility.Hidden;
        }

        // Both the store version and the settings object are compared with ==. Saved settings or a
        // new day therefore count as a change, the same as new orders.
        var state = (Store.Version, Prefs.Current, Day: DateTime.Today);
        // Cafes, Prices and Settings are fetched again every time they are opened. Any other
        // screen is reused only if it was built in the same state less than two minutes ago.
        var upToDate = screen is not (CafesView or PricesView or SettingsView)
                    && _builtWith.TryGetValue(screen, out var built) && built.State == state
                    && DateTime.Now - built.At < TimeSpan.FromMinutes(2);
        if (!upToDate)
        {
            (screen as IRefreshable)?.Refresh();
            _builtWith[screen] = (state, DateTime.Now);
        }

        if (screen is not MessagesView) { Motion.Arrive(screen); }
        // Before the highlight has been placed once, which is the start screen's first check, the
        // menu is set without a glide.
        ApplySidebar(_navPlaced);
        MoveNavHighlight((RadioButton)sender, _navPlaced);
    }

    private FrameworkElement ScreenFor(string key)
    {
        if (_screens.TryGetValue(key, out var screen))
        {
            return screen;
        }

        screen = key switch
        {
            nameof(NavDashboard) => new DashboardView(),
            nameof(NavMessages) => new MessagesView(),
            nameof(NavOrders) => new OrdersView(),
            nameof(NavDocuments) => new DocumentsView(),
            nameof(NavCustomers) => new CustomersView(),
            nameof(NavGiveaways) => new GiveawaysView(),
            nameof(NavGallery) => new GalleryView(),
            nameof(NavCalendar) => new CalendarView(),
            nameof(NavStats) => new DashboardView(stats: true),
            nameof(NavSales) => new SalesView(),
            nameof(NavCafes) => new CafesView(),
            nameof(NavPrices) => new PricesView(),
            _ => new SettingsView(),
        };
        // New screens start hidden; Nav_Checked decides which one is shown.
        screen.Visibility = Visibility.Hidden;
        _screens[key] = screen;
        Host.Children.Add(screen);
        return screen;
    }

    /// <summary>
    /// Build the most used screens one by one behind the one already on show, leaving a gap between each and
    /// only while nothing else is going on, so building a whole new screen's worth of widgets never catches
    /// anyone mid-click. Only for a tab that can actually be seen and has not been built yet. Messages fetches
    /// its own, so it is only built.
    /// </summary>
    private async Task PrepareScreensAsync()
    {
        // Nothing is built until five seconds after start-up, leaving the first screen to settle.
        await Task.Delay(TimeSpan.FromSeconds(5));
        string[] backgroundNames = ["NavMessages", "NavOrders", "NavCalendar", "NavStats", "NavCustomers", "NavDocuments"];
        foreach (var key in backgroundNames)
        {
            // Tabs hidden from this login or by the Messages setting are skipped, and so are
            // screens that already exist, which includes any the user has opened in the meantime.
            if (FindName(key) is not RadioButton { Visibility: Visibility.Visible } || _screens.ContainsKey(key))
            {
                continue;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                var screen = ScreenFor(key);
                // Messages is only built here, with no Refresh, since it fetches its own.
                if (screen is MessagesView)
                {
                    return;
                }

                (screen as IRefreshable)?.Refresh();
                _builtWith[screen] = ((Store.Version, Prefs.Current, Day: DateTime.Today), DateTime.Now);
            }, DispatcherPriority.ApplicationIdle);
            // The gap between screens gives input a chance to run between two builds.
            await Task.Delay(400);
        }
    }

    /// <summary>
    /// Move the highlight in the menu to the chosen tab. Where it lands is not final while the layout is
    /// still going at start-up, so fit again once it is.
    /// </summary>
    private void MoveNavHighlight(RadioButton item, bool animate)
    {
        // A button not yet laid out has no height, so the highlight is placed again at Loaded
        // priority, without a glide, once layout has run.
        if (item.ActualHeight == 0)
        {
            Dispatcher.BeginInvoke(() => MoveNavHighlight(item, false), DispatcherPriority.Loaded);
            return;
        }

        // From where the button starts down to where it ends, less a pixel at each end.
        var top = item.TranslatePoint(new Point(0, 0), Nav).Y + 1;
        Motion.GlideY(NavHighlight, top, item.ActualHeight - 2, animate);
        NavHighlight.Opacity = 1;
        _navPlaced = true;
    }

    private void QuickAdd_Click(object sender, RoutedEventArgs e) => QuickOrderPanel.Show(this);

    /// <summary>
    /// Whether the quick-add panel is showing, so other screens can tell this window to close it.
    /// </summary>
    public bool QuickAddOpen => _quickOpen;

    /// <summary>
    /// Open the quick-add panel.
    /// </summary>
    public void OpenQuickAdd() => SlideQuickAdd(true);

    /// <summary>
    /// Close it, wiping what was typed so it starts again the next time it is opened.
    /// </summary>
    public void CloseQuickAdd()
    {
        SlideQuickAdd(false);
        QuickAdd.Clear();
        Host.Focus();
    }

    private void SlideQuickAdd(bool open)
    {
        if (open == _quickOpen) { return; }
        _quickOpen = open;

        // The panel needs a transform of its own to slide; a shared, frozen one cannot be animated.
        if (QuickAdd.RenderTransform is not TranslateTransform tx || tx.IsFrozen)
        {
            QuickAdd.RenderTransform = tx = new TranslateTransform();
        }

        // Open: make the space first, with the panel pushed out past the window's right edge, then slide it
        // in. Close: slide it away, then let the space go once it has got there.
        if (open && QuickColumn.Width.Value == 0)
        {
            // A value held by an earlier animation would win over setting X directly, so that
            // animation is cleared first and the panel can be put past the right edge.
            tx.BeginAnimation(TranslateTransform.XProperty, null);
            tx.X = QuickWidth;
            QuickColumn.Width = new GridLength(QuickWidth);
        }

        if (!AnimationsOn)
        {
            // With animations off the held value is cleared too, otherwise X = 0 would have no
            // effect after an earlier slide.
            tx.BeginAnimation(TranslateTransform.XProperty, null);
            tx.X = 0;
            if (!open) { QuickColumn.Width = new GridLength(0); }
            return;
        }

        var slide = new DoubleAnimation(open ? 0 : QuickWidth, TimeSpan.FromMilliseconds(open ? 280 : 200))
        {
            EasingFunction = open ? Motion.Ease : new CubicEase { EasingMode = EasingMode.EaseIn },
        };
        // The panel may have been opened again before the close slide finished, so the space is
        // only given up if it is still closed.
        if (!open) { slide.Completed += (_, _) => { if (!_quickOpen) { QuickColumn.Width = new GridLength(0); } }; }
        tx.BeginAnimation(TranslateTransform.XProperty, slide);
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        SearchWindow.Show(this);
    }

    /// <summary>
    /// Switch between light and dark from any screen, not only on the Settings tab. Saved on its own (never
    /// waiting for Save), since that is all it changes.
    /// </summary>
    private void DarkToggle_Click(object sender, RoutedEventArgs e)
    {
        Prefs.SaveMine(s => s.DarkMode = !s.DarkMode);
        ThemeChanged();
    }

    /// <summary>
    /// Restyle everything from the theme now in force.
    /// </summary>
    public void ThemeChanged()
    {
        Theme.Apply();
        ShowDarkToggle();

        var current = Nav.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true);
        foreach (var (key, screen) in _screens.ToList())
        {
            if (screen is SettingsView settings)
            {
                settings.Recolor();
            }
            else if (screen is not MessagesView)
            {
                // After a theme change, screens are dropped so they are built again with the new
                // colours. Settings is recoloured in place and Messages is kept as it is.
                Host.Children.Remove(screen);
                _screens.Remove(key);
                _builtWith.Remove(screen);
            }
        }
        // The tab on show was dropped above, so it is built again and shown straight away.
        if (current is not null && !_screens.ContainsKey(current.Name))
        {
            Nav_Checked(current, new RoutedEventArgs());
        }
    }

    private void ShowDarkToggle()
    {
        DarkToggle.Content = Theme.Dark ? "\uE706" : "\uE708";     // Segoe MDL2: sun and moon
        DarkToggle.ToolTip = Theme.Dark ? "Light mode" : "Dark mode";
        System.Windows.Automation.AutomationProperties.SetName(DarkToggle, (string)DarkToggle.ToolTip);
    }

    /// <summary>
    /// For the other windows asking for the tabs the way the user can already get at them.
    /// </summary>
    public void Navigate(string key)
    {
        // "Kitchen" is a window of its own, not a tab. Any other key must be the name of a menu
        // button, and an unknown key does nothing.
        if (key == "Kitchen")
        {
            KitchenWindow.Show(this);
        }
        else if (FindName(key) is RadioButton button)
        {
            button.IsChecked = true;
        }
    }

    /// <summary>
    /// Bring Messages forward, if the tab is in use.
    /// </summary>
    public void ShowMessages()
    {
        if (Prefs.Current.ShowMessages)
        {
            NavMessages.IsChecked = true;
        }
    }

    /// <summary>
    /// Put the Messages tab where it belongs, out of the menu when it is not being used.
    /// </summary>
    public void ApplyMessagesTab()
    {
        NavMessages.Visibility = Prefs.Current.ShowMessages ? Visibility.Visible : Visibility.Collapsed;

        // Half-minute asks for new ones are pointless with the tab out of sight, so drop it and let the next
        // one in show the place as it is.
        if (!Prefs.Current.ShowMessages && NavMessages.IsChecked != true && _screens.Remove("NavMessages", out var gone))
        {
            Host.Children.Remove(gone);
            _builtWith.Remove(gone);
            NavBadge.SetText(NavMessages, null);
        }

        if (!Prefs.Current.ShowMessages && NavMessages.IsChecked == true)
        {
            // Moving the check to Dashboard runs Nav_Checked, which places the highlight itself,
            // so the refit below is not needed.
            NavDashboard.IsChecked = true;
            return;
        }

        if (_navPlaced)
        {
            // The line was put in the menu where the button stood when it last fitted; a button that has just
            // appeared or gone only gets its own place once it has been laid out, so fit again after that.
            var current = Nav.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true);
            if (current is not null)
            {
                // This waits until the menu has been laid out with the tab added or removed, so
                // the highlight does not sit on the old position.
                Dispatcher.BeginInvoke(() => MoveNavHighlight(current, false), DispatcherPriority.Loaded);
            }
        }
    }

    private void OpenStartScreen()
    {
        var choice = Prefs.Current.StartScreen switch
        {
            "Orders" => NavOrders,
            "Calendar" => NavCalendar,
            "Messages" when Prefs.Current.ShowMessages => NavMessages,
            _ => NavDashboard,
        };
        choice.IsChecked = true;
    }

    /// <summary>
    /// For when somebody else has changed something and this window should show it.
    /// </summary>
    public void RefreshCurrentScreen()
    {
        (_screens.Values.FirstOrDefault(s => s.Visibility == Visibility.Visible) as IRefreshable)?.Refresh();
    }

    /// <summary>
    /// One or more changes somebody else has made - the latest lot shown at the bottom right, along with
    /// the taskbar button flashing when this window is behind another. When more than one came at once
    /// (a whole band of cafes can change together), they are one message: who, and how many, with the last
    /// one's change spelled out, rather than a stack covering the screen.
    /// </summary>
    private void ShowActivity(List<OrderActivity> news)
    {
        // The last item in the batch is taken, so the batch must hold at least one change.
        var latest = news[^1];
        Action open = () =>
        {
            // The order is opened only if it still exists here, and the screen is refreshed only
            // when the edit window reports a change.
            if (Store.Find(latest.OrderId) is not null && OrderWindow.Edit(latest.OrderId, null, this))
            {
                RefreshCurrentScreen();
            }
        };

        if (news.Count == 1)
        {
            ShowToast($"{latest.By}: {Describe(latest)}", "Open", open);
        }
        else
        {
            // Each name appears once, joined with "and", for example "Ann and Ben made 3 changes".
            var who = string.Join(" and ", news.Select(a => a.By).Distinct());
            ShowToast($"{who} made {news.Count} changes. Latest: {Describe(latest)}", "Open", open);
        }

        Reminders.FlashTaskbar();
    }


    internal static string Describe(OrderActivity a)
    {
        var customer = Store.Find(a.OrderId)?.Customer.Name;
        // The text reads like "Marked done (#42, Jones)", and leaves out the customer when the
        // order is not in the store.
        return $"{a.Text} (#{a.OrderId}{(customer == null ? "" : ", " + customer)})";
    }

    /// <summary>On the Messages screen the menu's open or closed state is kept apart from the other screens'.</summary>
    private bool OnMessages => NavMessages.IsChecked == true;
    /// <summary>What the menu should be now: folded while the window is narrow unless opened again, otherwise as saved.</summary>
    private bool WantsCollapsed => _narrow ? !_expandedWhileNarrow : (OnMessages ? !Prefs.Current.MessagesSidebarOpen : Prefs.Current.SidebarCollapsed);

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var narrow = ActualWidth < CompactBelowWidth;
        // The first size change always gets through because _shownCollapsed starts out null, so
        // the menu is laid out once even when the window opens on the wide side of
        // CompactBelowWidth.
        if (narrow == _narrow && _shownCollapsed is not null) { return; }

        _narrow = narrow;
        // Crossing the narrow line in either direction forgets an earlier "open again while
        // narrow", so the menu folds once more the next time the window is made narrow.
        _expandedWhileNarrow = false;
        ApplySidebar(false);
    }

    private void SidebarToggle_Click(object sender, RoutedEventArgs e)
    {
        var collapse = _shownCollapsed != true;
        if (_narrow)
        {
            // Only for now: nothing is kept, so the next time the window is small the menu is small too.
            _expandedWhileNarrow = !collapse;
        }
        else if (OnMessages)
        {
            Prefs.SaveMine(s => s.MessagesSidebarOpen = !collapse);
        }
        else
        {
            Prefs.SaveMine(s => s.SidebarCollapsed = collapse);
        }
        ApplySidebar(true);
    }

    /// <summary>
    /// Shrink or grow the menu to match what it should now be, with the labels going and coming with it.
    /// </summary>
    private void ApplySidebar(bool animate)
    {
        var collapse = WantsCollapsed;
        // Nothing happens when the menu is already shown as wanted. This keeps repeated size
        // changes and tab switches from restarting the glide.
        if (collapse == _shownCollapsed) { return; }
        _shownCollapsed = collapse;

        SidebarToggle.ToolTip = collapse ? "Expand the menu" : "Collapse the menu";
        System.Windows.Automation.AutomationProperties.SetName(SidebarToggle, (string)SidebarToggle.ToolTip);
        // Centred over the icons when the menu is folded, and at the right when it is open.
        // The same button both times, so it is always where it was left.
        SidebarToggle.HorizontalAlignment = collapse ? HorizontalAlignment.Center : HorizontalAlignment.Right;
        SidebarToggle.Margin = collapse ? new Thickness(0, 4, 0, 0) : new Thickness(0, 4, 8, 0);

        // Out before anything animates: the width itself is held in code, not through DataBinding, so
        // leaving the text shown would cut it off the moment the column starts shrinking.
        // Coming back has to wait (see below), or the wider menu opens with the labels still hidden.
        if (collapse) { ShowLabels(false); }

        // This is the width the column ends at, the icon width when folding and the full width
        // when opening.
        var target = collapse ? IconWidth : FullWidth;
        if (!animate || !AnimationsOn)
        {
            SidebarColumn.Width = new GridLength(target);
            if (!collapse) { ShowLabels(true); }
            PlaceNavHighlight();
            return;
        }

        // The glide starts from the width the column has now rather than from a fixed width, so a
        // glide that turns round part way does not jump.
        var from = SidebarColumn.ActualWidth;
        var started = DateTime.Now;
        var duration = TimeSpan.FromMilliseconds(240);
        EventHandler? step = null;
        step = (_, _) =>
        {
            // This is the fraction of the glide done so far, held at 1. For example, 120 ms into
            // the 240 ms glide gives 0.5, so the width is halfway between the start and the
            // target.
            var t = Math.Min(1, (DateTime.Now - started) / duration);
            SidebarColumn.Width = new GridLength(from + (target - from) * Motion.Ease.Ease(t));
            if (t < 1) { return; }

            CompositionTarget.Rendering -= step;
            // The menu may have been folded again while this glide was running. Labels only come
            // back if it is still meant to be open when the glide ends.
            if (!collapse && _shownCollapsed == false) { ShowLabels(true); }
            PlaceNavHighlight();
        };
        CompositionTarget.Rendering += step;
    }

    /// <summary>Show or hide the words next to the icons, and put or take away the line over each section heading.</summary>
    private void ShowLabels(bool show)
    {
        BrandText.Visibility = FooterText.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The content, not the visibility of its own element.
        QuickAddButton.Content = show ? "Quick add order" : null;
        SearchButton.Content = show ? "Search   Ctrl+K" : null;
        foreach (var section in Nav.Children.OfType<Border>().Where(b => b.Child is not null))
        {
            section.Child.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            section.BorderThickness = new Thickness(0, show ? 0 : 1, 0, 0);
            section.Margin = show
                ? new Thickness(26, 12, 20, 3)
                : new Thickness(26, 10, 20, 6);
        }

        foreach (var button in Nav.Children.OfType<RadioButton>())
        {
            // Move the words between the content and the tooltip, never losing them: this can be called twice
            // in a row, and a second pass with nothing left to set back would leave the button without them.
            var text = (button.Content as string) ?? button.ToolTip as string ?? "";
            // The words stay the button's name for screen readers either way.
            System.Windows.Automation.AutomationProperties.SetName(button, text);
            button.Content = show ? text : null;
            button.ToolTip = show ? null : text;
        }
    }

    /// <summary>
    /// Point the line at the button that is on show, with no glide (it would go through the same place on
    /// its way round). Without this the folded menu opens with the line hanging where the arrow did.
    /// </summary>
    private void PlaceNavHighlight()
    {
        var current = Nav.Children.OfType<RadioButton>().FirstOrDefault(n => n.IsChecked == true);
        if (current is not null)
        {
            Dispatcher.BeginInvoke(() => MoveNavHighlight(current, false), DispatcherPriority.Loaded);
        }
    }

    private void Minimise_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void Maximise_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Make it clear when the window is full (the button's icon changes to 'Restore', like every other
    /// window's button), and pad the content in while it is, so none of it is lost past the screen's edge.
    /// </summary>
    private void Window_StateChanged(object sender, EventArgs e)
    {
        var max = WindowState == WindowState.Maximized;
        // While maximised the window reaches past the screen's edge by its frame, and this margin
        // keeps the content inside. The value 7 is the inset used.
        RootGrid.Margin = max ? new Thickness(7) : new Thickness(0);
        MaximiseButton.Content = max ? "\uE923" : "\uE922";     // Segoe MDL2: Restore and Maximise
        MaximiseButton.ToolTip = max ? "Restore" : "Maximise";
        System.Windows.Automation.AutomationProperties.SetName(MaximiseButton, max ? "Restore" : "Maximise");
    }

    /// <summary>
    /// A short message at the bottom right, with a button if there is something to do about it. Gone by
    /// itself after a few seconds, unless the mouse is over it.
    /// </summary>
    public void ShowToast(string message, string? actionLabel = null, Action? action = null)
    {
        ToastText.Text = message;
        _toastAction = action;
        ToastAction.Content = actionLabel;
        ToastAction.Visibility = actionLabel is null ? Visibility.Collapsed : Visibility.Visible;
        Toast.Visibility = Visibility.Visible;
        Motion.Rise(Toast, 14);
        // Stopping and starting gives every new toast the full six seconds.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void HideToast()
    {
        _toastTimer.Stop();
        _toastAction = null;
        if (!AnimationsOn)
        {
            Toast.Visibility = Visibility.Collapsed;
            return;
        }

        // Unlike rising it on (where Motion.Rise resets the Opacity so the slide can be seen), leave the
        // animation holding the fade at the very end once it completes, so there is no single frame where this
        // border has finished fading but the animation has nothing left to override and the border pops back
        // solid a moment later.
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220)) { EasingFunction = Motion.Ease };
        // A restarted timer means a new toast was shown while this one was fading, so it is left
        // visible.
        fade.Completed += (_, _) => { if (!_toastTimer.IsEnabled) { Toast.Visibility = Visibility.Collapsed; } };
        Toast.BeginAnimation(OpacityProperty, fade);
        ((TranslateTransform)Toast.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(10, TimeSpan.FromMilliseconds(220)) { EasingFunction = Motion.Ease });
    }

    private void ToastAction_Click(object sender, RoutedEventArgs e)
    {
        // Taken before HideToast, which sets _toastAction to null.
        var action = _toastAction;
        HideToast();
        action?.Invoke();
    }

    private void Toast_MouseEnter(object sender, MouseEventArgs e) => _toastTimer.Stop();
    /// <summary>
    /// Leaving the toast starts a fresh six seconds rather than resuming the old count.
    /// </summary>
    private void Toast_MouseLeave(object sender, MouseEventArgs e) => _toastTimer.Start();
}
