using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BakeryManager.Views;

// Small vector charts for the Dashboard and Prices pages, drawn entirely in WPF shapes so
// they follow the light/dark theme and need no chart library. Brushes come
// from the window's theme resources; rebuilding the chart after a theme swap
// is enough to recolour the donut slices when the user flips modes.
public static class Charts
{
    // Vertical bars for a run of labelled values (month bars, the weekly run).
    // `showValue` picks which bars carry a number above them, so long runs like
    // the monthly slicers can label every other column rather than all twelve.
    public static FrameworkElement Columns(IReadOnlyList<Bar> data, Func<double, string> format,
        Func<int, bool>? showValue = null, double height = 150, Action<int>? onClick = null)
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(height) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The floor of 1 keeps the division below from going by zero when there is no data or
        // every value is zero or negative.
        double maximum = Math.Max(1, data.Count == 0 ? 0 : data.Max(d => d.Value));

        for (int i = 0; i < data.Count; i++)
        {
            Bar bar = data[i];
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // A label is only shown for positive values. The null-conditional call treats a
            // missing selector as "show none".
            if (showValue?.Invoke(i) == true && bar.Value > 0)
                Add(grid, Muted(new TextBlock { Text = format(bar.Value), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 3) }), row: 0, column: i);

            var rect = new Border
            {
                Height = bar.Value <= 0 ? 0 : Math.Max(2, bar.Value / maximum * height),
                VerticalAlignment = VerticalAlignment.Bottom,
                CornerRadius = new CornerRadius(4, 4, 0, 0),
                Margin = new Thickness(2, 0, 2, 0),
                MaxWidth = 38,
            };
            rect.SetResourceReference(Border.BackgroundProperty, "Accent");

            // The transparent background makes the whole column respond to hover and clicks, not
            // just the bar itself.
            var hit = new Border { Background = Brushes.Transparent, Child = rect };   // full-height hot zone for the hover
            Tip(hit, bar.Tip);
            hit.MouseEnter += (_, _) => rect.SetResourceReference(Border.BackgroundProperty, "AccentHover");
            hit.MouseLeave += (_, _) => rect.SetResourceReference(Border.BackgroundProperty, "Accent");
            if (onClick != null)
            {
                // The loop variable is copied so each click handler reports its own column.
                int index = i;
                hit.Cursor = Cursors.Hand;
                hit.MouseLeftButtonUp += (_, _) => onClick(index);
            }
            Add(grid, hit, row: 1, column: i);
            Add(grid, Muted(new TextBlock { Text = bar.Label, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 5, 0, 0) }), row: 2, column: i);
        }

        // The baseline does not take hit tests, so it never steals hover from the bars beneath it.
        var baseline = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
        baseline.SetResourceReference(Border.BackgroundProperty, "LineStrong");
        // The baseline spans every column, but at least one, because a span of zero is not valid.
        Add(grid, baseline, row: 1, column: 0, columnSpan: Math.Max(1, data.Count));
        return grid;
    }

    // Horizontal bars for a ranked list (customers, products), the widest first,
    // each bar scaled against the leader.
    public static FrameworkElement Bars(IReadOnlyList<Bar> data, Func<Bar, string> valueText)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        double maximum = Math.Max(1, data.Count == 0 ? 0 : data.Max(d => d.Value));
        for (int i = 0; i < data.Count; i++)
        {
            Bar bar = data[i];
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });

            var label = new TextBlock { Text = bar.Label, MaxWidth = 150, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            Tip(label, bar.Tip);
            Add(grid, label, row: i, column: 0);

            // A transparent background lets the empty part of the track take the hover too.
            var track = new Grid { Background = Brushes.Transparent };   // full-height hot zone for the hover
            Tip(track, bar.Tip);
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(bar.Value, GridUnitType.Star) });
            // The two star columns split the track in the ratio of value to leader. For example,
            // with a leader of 200, a bar of 50 gets 50* against 150*, which is a quarter of the
            // width.
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(maximum - bar.Value, GridUnitType.Star) });
            var rect = new Border { Height = 14, CornerRadius = new CornerRadius(0, 4, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            rect.SetResourceReference(Border.BackgroundProperty, "Accent");
            track.Children.Add(rect);
            track.MouseEnter += (_, _) => rect.SetResourceReference(Border.BackgroundProperty, "AccentHover");
            track.MouseLeave += (_, _) => rect.SetResourceReference(Border.BackgroundProperty, "Accent");
            Add(grid, track, row: i, column: 1);

            Add(grid, Muted(new TextBlock { Text = valueText(bar), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0) }), row: i, column: 2);
        }
        return grid;
    }

    // Donut of the biggest parts of a whole, with a small legend beside it;
    // `centre` is the total, `centreLabel` what it is.
    public static FrameworkElement Donut(IReadOnlyList<Bar> parts, string centre, string centreLabel,
        Func<Bar, string> valueText)
    {
        double total = parts.Sum(p => p.Value);
        // A zero or negative total would divide by zero when computing the sweeps, so a message is
        // shown instead.
        if (total <= 0)
            return Muted(new TextBlock { Text = "No data for this period yet." });

        // The stroke is centred on the path, so the arcs sit on the mid radius. That keeps the
        // ring inside the outer radius of 78, with an inner edge at 52.
        const double outer = 78, thickness = 26, middle = outer - thickness / 2;
        var ringHost = new Grid { Width = outer * 2, Height = outer * 2, VerticalAlignment = VerticalAlignment.Top };
        var legend = new Grid { Margin = new Thickness(22, 4, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 380 };
        legend.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        legend.ColumnDefinitions.Add(new ColumnDefinition());
        legend.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The palette is read once at build time, so slices keep their colours until the chart is
        // rebuilt.
        string[] palette = Prefs.Current.DarkMode ? SliceDark : SliceLight;
        // Slices start at the top of the ring. Zero degrees points right, and angles grow
        // clockwise in screen coordinates.
        double angle = -90;
        int row = 0;
        for (int i = 0; i < parts.Count; i++)
        {
            Bar part = parts[i];
            // Non-positive parts get neither a slice nor a legend row, which is why the legend
            // uses its own row counter rather than i.
            if (part.Value <= 0) continue;
            var brush = (Brush)new BrushConverter().ConvertFromString(
                part.Label == "Other" ? (Prefs.Current.DarkMode ? "#76756f" : "#a3a19b") : palette[Math.Min(i, palette.Length - 1)])!;
            // The brush is frozen because it is shared by the slice and its legend key and is
            // never changed.
            brush.Freeze();
            double sweep = part.Value / total * 360;

            // A sweep this close to a full turn would make an arc whose start and end points
            // coincide, which draws nothing, so a single part is drawn as a whole ring instead. An
            // ellipse draws its stroke inside its bounds, so it is the ring's outer size.
            Shape mark = sweep >= 359.9
                ? new Ellipse { Width = outer * 2, Height = outer * 2, Stroke = brush, StrokeThickness = thickness }
                : new Path { Data = Arc(outer, middle, angle + 1, Math.Max(0.5, sweep - 2)), Stroke = brush, StrokeThickness = thickness };
            Tip(mark, part.Tip);
            // The stroke widens on hover. It grows by 3 on each side, which can reach just past
            // the host's bounds.
            mark.MouseEnter += (_, _) => mark.StrokeThickness = thickness + 6;
            mark.MouseLeave += (_, _) => mark.StrokeThickness = thickness;
            ringHost.Children.Add(mark);
            angle += sweep;

            legend.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });
            var key = new Ellipse { Width = 10, Height = 10, Fill = brush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 9, 0) };
            Add(legend, key, row, 0);
            var name = new TextBlock { Text = part.Label, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            Tip(name, part.Tip);
            Add(legend, name, row, 1);
            Add(legend, Muted(new TextBlock { Text = valueText(part), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0) }), row, 2);
            row++;
        }

        // The centre text does not take hit tests, so it cannot cover the slices underneath it.
        var centreText = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, IsHitTestVisible = false };
        var big = new TextBlock { Text = centre, FontSize = 20, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
        big.SetResourceReference(TextBlock.ForegroundProperty, "Chocolate");
        centreText.Children.Add(big);
        centreText.Children.Add(Muted(new TextBlock { Text = centreLabel, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center }));
        ringHost.Children.Add(centreText);

        var result = new DockPanel();
        DockPanel.SetDock(ringHost, Dock.Left);
        result.Children.Add(ringHost);
        result.Children.Add(legend);
        return result;
    }

    // SVG-style arc between two points on a circle; angles in degrees.
    private static Geometry Arc(double centre, double radius, double from, double sweep)
    {
        Point At(double degrees) => new(centre + radius * Math.Cos(degrees * Math.PI / 180), centre + radius * Math.Sin(degrees * Math.PI / 180));
        var figure = new PathFigure { StartPoint = At(from), IsClosed = false };
        // The large-arc flag must be set above 180 degrees, or the segment takes the short way
        // round between the same two points.
        figure.Segments.Add(new ArcSegment(At(from + sweep), new Size(radius, radius), 0, sweep > 180, SweepDirection.Clockwise, true));
        var geometry = new PathGeometry(new[] { figure });
        geometry.Freeze();
        return geometry;
    }

    // Ranks `groups` largest-first, keeps the `top` and folds the rest into one
    // "Other" slice, so a donut never wears a colour per item.
    public static List<Bar> TopParts(IEnumerable<(string Name, double Value)> groups, Func<string, double, string> tip, int top = 5)
    {
        // Non-positive groups are dropped before ranking, so they never appear as parts or in
        // "Other".
        var ranked = groups.Where(g => g.Value > 0).OrderByDescending(g => g.Value).ToList();
        // With exactly one item past the top, that item is kept on its own, since folding a single
        // item into "Other" saves no slice. For example, six groups with top 5 give six named
        // parts, while seven give five named parts and an "Other".
        var parts = ranked.Take(ranked.Count == top + 1 ? top + 1 : top)
            .Select(g => new Bar(g.Name, g.Value, tip(g.Name, g.Value))).ToList();
        double rest = ranked.Skip(parts.Count).Sum(g => g.Value);
        if (rest > 0) parts.Add(new Bar("Other", rest, tip("Other", rest)));
        return parts;
    }

    /// <summary>
    /// Amounts are rounded to at most one decimal place. For example, 1 250 gives "1.3k", 2 000 000
    /// gives "2M" and 999 gives "999". Negative values fall through to the plain form.
    /// </summary>
    public static string ShortMoney(double value) => value >= 1_000_000
        ? $"{value / 1_000_000:0.#}M" : value >= 1_000 ? $"{value / 1000:0.#}k" : $"{value:0}";

    // A point in the chart: the caption, the amount (used to scale bars), and
    // the full text shown when the point is hovered.
    public record Bar(string Label, double Value, string Tip);

    private static readonly string[] SliceLight = { "#2a78d6", "#eb6834", "#1baf7a", "#eda100", "#e87ba4", "#6250d6" };
    private static readonly string[] SliceDark = { "#3987e5", "#d95926", "#199e70", "#c98500", "#d55181", "#9085e9" };

    private static void Add(Grid grid, UIElement element, int row, int column, int columnSpan = 1)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        Grid.SetColumnSpan(element, columnSpan);
        grid.Children.Add(element);
    }

    private static TextBlock Muted(this TextBlock text)
    {
        text.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        return text;
    }

    // A standard thin tooltip, shown from the moment the pointer settles on the
    // point (no half-second wait, as the plain ToolTip would have).
    private static void Tip(FrameworkElement element, string text)
    {
        // With no text, no tooltip is attached.
        if (string.IsNullOrEmpty(text)) return;
        var tip = new ToolTip { Content = text };
        element.ToolTip = tip;
        ToolTipService.SetInitialShowDelay(element, 0);
        // Closes when the element is unloaded or hidden, so a tooltip is not
        // left open over a chart that is no longer shown.
        element.Unloaded += (_, _) => tip.IsOpen = false;
        element.IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is bool visible && !visible) tip.IsOpen = false;
        };
    }
}
