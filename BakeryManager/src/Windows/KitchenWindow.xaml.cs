using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BakeryManager.Data;
using BakeryManager.Services;
using Microsoft.Win32;

namespace BakeryManager.Windows;

/// <summary>
/// A full-screen, whole-of-team production board for the kitchen: everything booked for a
/// day, grouped by stage, with a button to move each cake along the line. Updates live when
/// anyone in the shop changes an order, so nobody is ever working off an old list.
/// </summary>
public partial class KitchenWindow : Window
{
    private static KitchenWindow? _open;

    /// <summary>A production stage: the orders it holds and the one action it offers.</summary>
    private record Stage(string Title, string Hint,
        Func<Order, bool> Holds, OrderStatus? Next, string NextLabel, OrderStatus? Back);

    /// <summary>
    /// The stages run in order, and each Next and Back must name the status held by the stage
    /// beside it, so a move always lands the card in an adjacent column. The first stage has no
    /// Back and the last has no Next, so those buttons are never shown.
    /// </summary>
    private static readonly Stage[] Stages =
    {
        new("To make", "Confirmed orders", o => o.Status == OrderStatus.Confirmed,
            OrderStatus.Baking,   "Start baking", null),
        new("Baking",  "In the oven or being decorated", o => o.Status == OrderStatus.Baking,
            OrderStatus.Ready,    "Ready",   OrderStatus.Confirmed),
        new("Ready",   "Waiting for pick-up or delivery", o => o.Status == OrderStatus.Ready,
            OrderStatus.Completed, "Handed over", OrderStatus.Baking),
        new("Done",    "Picked up or delivered", o => o.Status == OrderStatus.Completed,
            null, null, OrderStatus.Ready),
    };

    /// <summary>
    /// Only 0 and 1 are ever assigned, from the two day tabs.
    /// </summary>
    private int _dayOffset;  // 0 = today, 1 = tomorrow
    private bool _fullScreen;

    /// <summary>Shows the kitchen board, or brings it to the front if it is already open.</summary>
    public static void Show(Window owner)
    {
        // Only one board is kept open: a second request restores it from minimized and brings it
        // forward instead of opening another copy.
        if (_open != null)
        {
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Activate();
            return;
        }

        _open = new KitchenWindow();
        // Clearing the single instance on close lets the next Show create a fresh board instead of
        // activating a closed window.
        _open.Closed += (_, _) => _open = null;
        _open.Show();
    }

    private KitchenWindow()
    {
        InitializeComponent();

        foreach (var (label, offset) in new[] { ("Today", 0), ("Tomorrow", 1) })
        {
            var tab = new RadioButton { Content = label, Style = (Style)FindResource("TabButton"),
                                       GroupName = "KitchenDay", IsChecked = offset == 0 };
            // Checked fires only for the tab being selected, so each click rebuilds once for the
            // new day. The first tab starts checked in the initializer, before the handler is
            // attached, so it does not trigger a Build here.
            tab.Checked += (_, _) => { _dayOffset = offset; Build(); };
            DayTabs.Children.Add(tab);
        }
        Motion.Segmented((Border)DayTabs.Parent);

        // Picks up orders saved anywhere in the shop, and the clock for anything overdue.
        Store.Changed += Build;
        // Rebuilds every five minutes even with no edits, so anything that depends on the clock
        // moves along; the board can be up to five minutes behind the clock.
        var clock = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        clock.Tick += (_, _) => Build();
        clock.Start();
        // The store event and the timer both call back into this window, so both are unhooked on
        // close; otherwise Store.Changed would keep a closed window alive and the timer would keep
        // rebuilding it.
        Closed += (_, _) => { Store.Changed -= Build; clock.Stop(); };

        Build();
    }

    /// <summary>
    /// Recomputed on every read, so a board left open past midnight moves on to the new day at the
    /// next rebuild.
    /// </summary>
    private DateTime Day => DateTime.Today.AddDays(_dayOffset);

    /// <summary>
    /// Staff add the photo of the cake as it turned out, so the team, the next cake for the
    /// same customer and the Gallery all have a picture of what was actually produced.
    /// </summary>
    private void AddFinishedPhoto(Order o)
    {
        var dialog = new OpenFileDialog
        {
            Title = $"Finished cake for {o.Customer.Name}",
            Filter = "Photos|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif",
        };
        // A cancelled or closed dialog returns false or null; either way nothing is imported.
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // Re-read the order first, so a photo attached a moment ago by someone else in
            // the shop is kept rather than overwritten.
            var latest = Store.Copy(Store.Find(o.Id) ?? o);
            latest.Images.Add(new OrderImage
            {
                Kind = ImageKind.Finished,
                FileName = Pictures.ImportFile(dialog.FileName),
            });
            Store.Save(latest);
            Build();
            Ui.Toast($"Finished photo added to {o.Customer.Name}'s order.");
        }
        catch (ApiException ex)
        {
            Ui.Info(ex.Message);
        }
    }

    private void Build()
    {
        // Only the four statuses that have a column are kept; anything else due that day is left
        // off, and these counts leave it out too. Cards are sorted by due time within every
        // column.
        var due = Store.Orders
            .Where(o => o.DueAt.Date == Day &&
                        o.Status is OrderStatus.Confirmed or OrderStatus.Baking or OrderStatus.Ready or OrderStatus.Completed)
            .OrderBy(o => o.DueAt)
            .ToList();

        Heading.Text = $"{(_dayOffset == 0 ? "Today" : "Tomorrow")} · {Day:dddd d MMMM}";
        // For example, 7 cakes due with 2 handed over reads "7 cakes · 5 still to hand over".
        int left = due.Count(o => o.Status != OrderStatus.Completed);
        SubHeading.Text = due.Count == 0
            ? "Nothing booked."
            : $"{due.Count} cakes · {left} still to hand over";

        // Every card is rebuilt from scratch, so no card holds state between refreshes, and scroll
        // position in a column is lost on each rebuild.
        Columns.Children.Clear();
        for (int s = 0; s < Stages.Length; s++)
        {
            var stage = Stages[s];
            var held = due.Where(stage.Holds).ToList();

            var column = new DockPanel { Margin = new Thickness(6, 0, 6, 0) };

            var summary = new StackPanel { Margin = new Thickness(4, 0, 0, 10) };
            summary.Children.Add(new TextBlock
            {
                Text = $"{stage.Title}  {held.Count}",
                FontFamily = (FontFamily)FindResource("Display"), FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("Chocolate"),
            });
            summary.Children.Add(new TextBlock
            {
                Text = stage.Hint, Foreground = (Brush)FindResource("Muted"), FontSize = 13,
            });
            DockPanel.SetDock(summary, Dock.Top);
            column.Children.Add(summary);

            var stack = new StackPanel();
            foreach (var o in held) stack.Children.Add(Card(o, stage));

            column.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack,
            });
            // Column s matches Stages[s], so the XAML must define as many columns as there are
            // stages.
            Grid.SetColumn(column, s);
            Columns.Children.Add(column);
        }
    }

    private FrameworkElement Card(Order o, Stage stage)
    {
        // Completed cards are dimmed, and their outstanding balance is no longer shown.
        bool done = o.Status == OrderStatus.Completed;
        var card = new StackPanel();

        // Time, colour family, and location. Picture counts, if there are any, are chips that
        // open the actual photo — staff working a cake need to see what it was meant to be,
        // and the reference photo when there is one (the idea it was built from, where the
        // customer inspiration picture is attached).
        var topRow = new DockPanel();
        var locationPill = new Border
        {
            Background = OrderColors.SoftFor(OrderColors.Hex(o, ColorBy.Location), 0.16),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 2, 10, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = o.Location, FontWeight = FontWeights.SemiBold, FontSize = 13,
                Foreground = (Brush)FindResource("Chocolate"),
            },
        };
        DockPanel.SetDock(locationPill, Dock.Right);
        topRow.Children.Add(locationPill);
        topRow.Children.Add(new TextBlock
        {
            Text = Prefs.Time(o.DueAt), FontFamily = (FontFamily)FindResource("Display"),
            FontSize = 26, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("Chocolate"),
        });
        card.Children.Add(topRow);

        card.Children.Add(new TextBlock
        {
            Text = o.Customer.Name, FontSize = 17, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The cake itself, in full: kitchen staff work from these words, and a line or two
        // of detail below is not where the inscription or the allergy goes.
        card.Children.Add(new TextBlock
        {
            Text = o.CakeSummary.Length > 0 ? o.CakeSummary : o.Title,
            FontSize = 16, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
        });

        // Anything major — allergy, risk, red flag — at the top, bold, where the person
        // working the cake will see it. Raw chips after, for the full detail.
        var flag = FlagChips.BigBadge(o, 16);
        if (flag != null) card.Children.Add(flag);
        var badges = FlagChips.Badge(o.Flags, 16);
        if (badges != null) card.Children.Add(badges);

        // The lettering on the cake, in full — the whole point of the order for many cakes.
        if (!string.IsNullOrWhiteSpace(o.CakeText))
            card.Children.Add(new TextBlock
            {
                Text = Ui.Quoted(o.CakeText), FontSize = 17, FontStyle = FontStyles.Italic,
                FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
                Foreground = (Brush)FindResource("Chocolate"),
            });

        if (!string.IsNullOrWhiteSpace(o.Color))
            card.Children.Add(new TextBlock
            {
                Text = "Colour: " + o.Color, FontSize = 14,
                Foreground = (Brush)FindResource("Muted"), Margin = new Thickness(0, 4, 0, 0),
            });

        if (!string.IsNullOrWhiteSpace(o.Details))
            card.Children.Add(new TextBlock
            {
                Text = o.Details, FontSize = 14, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("Muted"), Margin = new Thickness(0, 4, 0, 0),
                MaxHeight = 80, TextTrimming = TextTrimming.WordEllipsis,
            });

        // Pictures open the photo itself; the photograph of the finished cake is added from
        // here too, once the decorator can see that it is done — it is for the team, and
        // for the next cake for the same customer.
        var pictures = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var kind in new[] { ImageKind.Reference, ImageKind.Print, ImageKind.Other })
        {
            // Produced photos are not counted here; they have their own add button below, which
            // changes its wording once at least one exists.
            int photos = o.Images.Count(i => i.Kind == kind);
            if (photos == 0) continue;
            string label = kind switch
            {
                ImageKind.Reference => "Reference",
                ImageKind.Print => "Print picture",
                _ => "Other picture",
            };
            // The count appears only when there is more than one, e.g. "Reference (3)"; a single
            // picture shows just the label.
            string text = label + (photos > 1 ? $" ({photos})" : "");
            var view = new Button
            {
                Content = text,
                Tag = kind == ImageKind.Print ? "\uE749" : "\uEB9F",
                Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 4, 12, 4),
                MinHeight = 32,
            };
            view.Click += (_, _) => PictureViewerWindow.Show(this, o, kind);
            pictures.Children.Add(view);
        }

        var addPhoto = new Button
        {
            Content = o.Images.Any(i => i.Kind == ImageKind.Finished)
                ? "Add another finished photo"
                : "Add finished photo",
            Tag = "\uE722",
            Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 4, 12, 4), MinHeight = 32,
            ToolTip = "A photo of the cake as it turned out: kept on the order and shown in the Gallery",
        };
        addPhoto.Click += (_, _) => AddFinishedPhoto(o);
        pictures.Children.Add(addPhoto);
        card.Children.Add(pictures);

        if (o.Balance > 0 && !done)
            card.Children.Add(new TextBlock
            {
                Text = Ui.PaymentLine(o), FontSize = 16, FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("Danger"), Margin = new Thickness(0, 8, 0, 0),
            });

        if (o.IsDelivery && !string.IsNullOrWhiteSpace(o.DeliveryAddress))
            card.Children.Add(new TextBlock
            {
                Text = "Address: " + o.DeliveryAddress, FontSize = 14,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
            });

        // The button to move to the next stage is the one thing a bakery worker is here for.
        var move = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };

        // Pattern match unwraps the nullable status and skips the button when the stage has none.
        if (stage.Back is { } back)
        {
            var backBtn = new Button
            {
                Content = "Back", Tag = "\uE72B", Padding = new Thickness(10, 6, 12, 6),
                Margin = new Thickness(0), ToolTip = $"Move back to {back}",
            };
            backBtn.Click += (_, _) => Move(o, back);
            DockPanel.SetDock(backBtn, Dock.Left);
            move.Children.Add(backBtn);
        }

        if (stage.Next is { } next)
        {
            var go = new Button
            {
                Content = stage.NextLabel, Style = (Style)FindResource("PrimaryButton"),
                Padding = new Thickness(18, 10, 18, 10), FontSize = 16, Margin = new Thickness(0),
            };
            go.Click += (_, _) => Move(o, next);
            DockPanel.SetDock(go, Dock.Right);
            move.Children.Add(go);
        }

        card.Children.Add(move);

        return new Border
        {
            Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 12),
            Opacity = done ? 0.6 : 1,
            // The colour family runs along the whole card edge, so the chip is visible from
            // across the bench and matches the same colour on the calendar and in Cake List.
            BorderBrush = OrderColors.BrushFor(OrderColors.Hex(o, ColorBy.Location)),
            BorderThickness = new Thickness(5, 0, 0, 0),
            Child = card,
        };
    }

    private void Move(Order o, OrderStatus status)
    {
        // The idea behind this board: the kitchen never has to ask whether a cake has been paid.
        if (status == OrderStatus.Completed && o.Balance > 0 &&
            !Ui.Confirm($"{o.Customer.Name} still owes {Ui.Money(o.Balance)}. Mark it handed over anyway?")) return;

        // The board redraws itself straight away and also asks the main window to refresh, since
        // that window may be showing the same order.
        Store.Change(o.Id, "status", new StatusRequest(status));
        Build();
        (Application.Current.MainWindow as MainWindow)?.RefreshCurrentScreen();
    }

    private void FullScreen_Click(object sender, RoutedEventArgs e) => ToggleFullScreen();

    private void ToggleFullScreen()
    {
        _fullScreen = !_fullScreen;
        WindowStyle = _fullScreen ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        // Dropping to Normal first makes the switch to Maximized take effect with the new border
        // style, so the window fills the whole screen rather than keeping the bordered maximized
        // size.
        WindowState = WindowState.Normal;
        WindowState = _fullScreen ? WindowState.Maximized : WindowState.Normal;
        FullScreenButton.Content = _fullScreen ? "Exit full screen" : "Full screen (F11)";
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape only leaves full screen; in a normal window it does nothing, so a stray key press
        // cannot close the board.
        if (e.Key == Key.F11 || (e.Key == Key.Escape && _fullScreen))
            ToggleFullScreen();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
