using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using BakeryManager.Data;
using BakeryManager.Services;
using BakeryManager.Windows;

namespace BakeryManager;

/// <summary>Keeps a nav row's unread badge part of the row itself; hidden by default.</summary>
public static class NavBadge
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(NavBadge));

    public static string? GetText(DependencyObject item) => (string?)item.GetValue(TextProperty);
    public static void SetText(DependencyObject item, string? value) => item.SetValue(TextProperty, value);
}

/// <summary>
/// Movement with a point: every motion in the app is read by <see cref="Ease"/>, so it rises
/// steeply and settles rather than gliding. All of it respects
/// <see cref="SystemParameters.ClientAreaAnimation"/>, which users turn off for a reason.
/// </summary>
public static class Motion
{
    /// <summary>Ease-out quintic: the app's only curve, so everything feels the same.</summary>
    public static readonly IEasingFunction Ease = Frozen(new QuinticEase { EasingMode = EasingMode.EaseOut });
    public static bool On => SystemParameters.ClientAreaAnimation;

    static IEasingFunction Frozen(EasingFunctionBase ease) { ease.Freeze(); return ease; }

    /// <summary>One animated value, never anything else — gliding a border by hand was the
    /// old way and it could not be told to stop. Animating opacity and <see cref="TranslateTransform.Y"/>
    /// is smooth because WPF composites it: no layout runs, and layout is what sits at 3 fps.</summary>
    static DoubleAnimation To(double to, int ms) =>
        new(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = Ease };

    static DoubleAnimation FromTo(double from, double to, int ms) =>
        new(from, to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = Ease };

    static TranslateTransform TranslateOf(UIElement element)
    {
        // A frozen instance must not be assigned back, or every caller pays with a copy
        // of the visual. Replacing RenderTransform again later is the documented signal
        // that the transform was never meant to stay still.
        if (element.RenderTransform is not TranslateTransform t || t.IsFrozen)
            element.RenderTransform = t = new TranslateTransform();
        return t;
    }

    /// <summary>A new page: rises 10dp under the themed opacity curve (280ms, ease-out quintic).</summary>
    public static void Rise(UIElement element, double distance = 10, int ms = 280)
    {
        // When the system has client-area animation turned off, nothing is touched and the element
        // stays as laid out.
        if (!On) return;
        TranslateOf(element).BeginAnimation(TranslateTransform.YProperty, FromTo(distance, 0, ms));
        // The fade is 120ms shorter than the slide but never under 120ms. The default 280ms gives
        // a 160ms fade.
        element.BeginAnimation(UIElement.OpacityProperty, FromTo(0, 1, Math.Max(120, ms - 120)));
    }

    /// <summary>
    /// A refresh needs to say something happened. Opacity dipping from 1 straight back to 1
    /// (<see cref="Rise"/> on the same element you are already looking at) is invisible to a
    /// user who was not watching that instant — it only worked when the old data was gone.
    /// <para>
    /// Rendered as one cached bitmap while it fades: sliding live text across the cards behind
    /// it is what reads as a flicker, and caching a constantly-rebuilt panel each time would
    /// erase the saving again.
    /// </para>
    /// </summary>
    public static void Arrive(UIElement element)
    {
        if (!On) return;
        var dpi = VisualTreeHelper.GetDpi(element);
        // The cache is built at the element's own DPI, so the bitmap is not blurred on a scaled
        // display. It is removed when the fade finishes, so later updates render live again.
        element.CacheMode = new BitmapCache(dpi.PixelsPerDip) { SnapsToDevicePixels = true };
        var fade = FromTo(0.5, 1, 180);
        fade.Completed += (_, _) => element.CacheMode = null;
        TranslateOf(element).BeginAnimation(TranslateTransform.YProperty, FromTo(6, 0, 180));
        element.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// Tiles arriving in turn down the page. Each holds its final layout from the start and is
    /// only removed from sight and slid up: the earlier off-then-in version re-ran layout on
    /// every card every frame, for a motion that is over in a fifth of a second.
    /// </summary>
    public static void Stagger(IEnumerable<UIElement> elements, int stepMs = 35, double distance = 12, int ms = 320)
    {
        if (!On) return;
        var step = 0;
        foreach (var element in elements)
        {
            // Capped, because the fifteenth card arriving a quarter of a second late is
            // waiting, not entering.
            var delay = TimeSpan.FromMilliseconds(Math.Min(step++, 12) * stepMs);
            // Opacity is set to 0 up front so that a card waiting on its delay is not visible at
            // full strength. FillBehavior.Stop then hands control back to the local value, which
            // Completed sets to 1.
            element.Opacity = 0;
            var slide = FromTo(distance, 0, ms);
            var fade = FromTo(0, 1, Math.Max(140, ms - 100));
            // The slide and the fade share one delay, so a card moves and appears together.
            slide.BeginTime = fade.BeginTime = delay;
            fade.FillBehavior = FillBehavior.Stop;
            fade.Completed += (_, _) => element.Opacity = 1;
            TranslateOf(element).BeginAnimation(TranslateTransform.YProperty, slide);
            element.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }

    /// <summary>
    /// A picked card: one event lifts it 3dp and deepens its shadow. Imperceptible while the
    /// cursor is elsewhere — it only registers whether the pointer was where the user was
    /// aiming, which is the whole point of the affordance.
    /// </summary>
    public static void Lift(FrameworkElement card)
    {
        var shadow = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Direction = 270,
            Opacity = 0, Color = Color.FromRgb(90, 58, 16) };
        card.Effect = shadow;
        void AnimateTo(double y, double opacity, int ms)
        {
            // With animation off, only the lift is reset. The shadow's opacity stays wherever it
            // was last animated to.
            if (!On) { TranslateOf(card).Y = 0; return; }
            TranslateOf(card).BeginAnimation(TranslateTransform.YProperty, To(y, ms));
            shadow.BeginAnimation(DropShadowEffect.OpacityProperty, To(opacity, ms));
        }
        card.MouseEnter += (_, _) => AnimateTo(-3, 0.14, 180);
        card.MouseLeave += (_, _) => AnimateTo(0, 0, 260);
    }

    /// <summary>The one place an element is moved between precomputed marks: each indicator picks
    /// its own geometry, every one of them settles under <see cref="Ease"/>, and toggling the
    /// system setting ends a move at once instead of leaving it in progress. The explicit width is
    /// the marker's own, so the box it lands in keeps every word readable; a naturally sized panel
    /// left the control wider or narrower than the user jumped to.</summary>
    public static void GlideX(FrameworkElement element, double x, double width, bool animate)
    {
        var glide = TranslateOf(element);
        if (!animate || !On)
        {
            // Clearing a running animation comes first. While it holds the property, a local value
            // set below would be hidden.
            glide.BeginAnimation(TranslateTransform.XProperty, null);
            element.BeginAnimation(FrameworkElement.WidthProperty, null);
            glide.X = x;
            element.Width = width;
            return;
        }
        glide.BeginAnimation(TranslateTransform.XProperty, To(x, 260));
        element.BeginAnimation(FrameworkElement.WidthProperty, To(width, 260));
    }

    /// <summary>A level changing in place: slides in rather than jumping. Where
    /// <see cref="GlideX"/> moves one marker between two fixtures, this is for a value found
    /// afresh each time.</summary>
    public static void SlideIn(UIElement element, double fromX, int ms = 340)
    {
        if (!On) return;
        TranslateOf(element).BeginAnimation(TranslateTransform.XProperty, FromTo(fromX, 0, ms));
        element.BeginAnimation(UIElement.OpacityProperty, FromTo(0.15, 1, ms - 100));
    }

    /// <summary>
    /// The vertical cousin of <see cref="GlideX"/>, for a strip of cells that scrolls as well as
    /// travelling, where X alone at a fixed height would cut the lower half of every cell off.
    /// Height is animated along with the offset, so the row stays exactly the size the user knows.
    /// </summary>
    public static void GlideY(FrameworkElement element, double y, double height, bool animate)
    {
        var glide = TranslateOf(element);
        if (!animate || !On)
        {
            glide.BeginAnimation(TranslateTransform.YProperty, null);
            element.BeginAnimation(FrameworkElement.HeightProperty, null);
            glide.Y = y;
            element.Height = height;
            return;
        }
        glide.BeginAnimation(TranslateTransform.YProperty, To(y, 200));
        element.BeginAnimation(FrameworkElement.HeightProperty, To(height, 200));
    }

    /// <summary>Fades a border between two themed fills on hover and back. Kept separate from the
    /// segmented control's fade-in-place, which would snap between strengths as the row moves.</summary>
    public static void HoverFill(Border element, Brush resting, Brush hover)
    {
        var restColor = ((SolidColorBrush)resting).Color;
        var hoverColor = ((SolidColorBrush)hover).Color;
        var brush = new SolidColorBrush(restColor);
        element.Background = brush;
        element.MouseEnter += (_, _) => Fade(brush, hoverColor, 140);
        element.MouseLeave += (_, _) => Fade(brush, restColor, 260);
    }

    static void Fade(SolidColorBrush brush, Color to, int ms)
    {
        if (!On) { brush.Color = to; return; }
        brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = Ease });
    }

    /// <summary>
    /// Turns a plain row of radio buttons into a segmented control: one pill that moves between
    /// them. Wrap the row in a Border and this puts the pill behind it. Measured from the row
    /// itself, so it stays right when the window changes width and the arrangement wraps.
    /// </summary>
    public static void Segmented(Border container)
    {
        // Only a Panel child is converted. Any other content leaves the border exactly as it was.
        if (container.Child is not Panel options) return;
        container.Child = null;
        var pill = new Border
        {
            CornerRadius = new CornerRadius(15), Background = (Brush)Application.Current.FindResource("Surface"),
            BorderBrush = (Brush)Application.Current.FindResource("Line"), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false, Opacity = 0,
        };
        var layer = new Grid();
        layer.Children.Add(pill);
        layer.Children.Add(options);
        container.Child = layer;
        // Looked up once, not per option: FindResource off the pointer-move path is what let the
        // window stutter, and one per option is five searches for running one Style back through.
        var segmentStyle = (Style)Application.Current.FindResource("SegmentButton");
        var placed = false;
        void place(bool animate)
        {
            var selected = options.Children.OfType<System.Windows.Controls.Primitives.ToggleButton>().FirstOrDefault(b => b.IsChecked == true);
            // The selected button may not have been measured yet, and its width is then zero. The
            // pill stays hidden until a real width arrives through SizeChanged or Loaded.
            if (selected is null || selected.ActualWidth == 0) { pill.Opacity = 0; return; }
            var point = selected.TranslatePoint(new Point(0, 0), layer);
            // For example, a 120px button gives a 118px pill.
            var width = selected.ActualWidth - 2;   // one line of the divider showing at either end
            var glide = TranslateOf(pill);
            pill.Opacity = 1;
            // The first placement always snaps, because placed is still false. This stops the pill
            // sliding in from the left edge when the control first loads.
            if (animate && placed && On)
            {
                glide.BeginAnimation(TranslateTransform.XProperty, To(point.X, 260));
                pill.BeginAnimation(FrameworkElement.WidthProperty, To(width, 260));
            }
            else
            {
                // A width still animating would keep overriding the assignment below, so it goes first.
                glide.BeginAnimation(TranslateTransform.XProperty, null);
                pill.BeginAnimation(FrameworkElement.WidthProperty, null);
                glide.X = point.X; pill.Width = width;
            }
            // This is set even when nothing was animated. Every later Checked event can then glide
            // from the position already settled.
            placed = true;
        }
        foreach (var button in options.Children.OfType<RadioButton>())
        {
            button.Style = segmentStyle;
            button.Checked += (_, _) => place(true);
        }
        // When the window resizes or the row wraps, the buttons move. The pill snaps to the new
        // spot rather than gliding, since the move was not the user's choice.
        options.SizeChanged += (_, _) => place(false);
        layer.Loaded += (_, _) => place(false);
    }
}

public class PictureThumb : Border
{
    public PictureThumb()
    {
        Width = Height = 50; CornerRadius = new CornerRadius(7);
        Margin = new Thickness(0, 0, 6, 0);
        Cursor = Cursors.Hand;
        Visibility = Visibility.Collapsed;
        // Click anywhere in the cell, not just on the photo: mid-edit the photo is hidden
        // behind the button, and a thumbnail that only opens the viewer sometimes was the
        // worst possible behaviour.
        MouseLeftButtonUp += (_, e) =>
        {
            if (DataContext is not Order o) return;
            PictureViewerWindow.Show(Window.GetWindow(this), o, Kind);
            e.Handled = true;
        };
    }

    public static readonly DependencyProperty FileNameProperty =
        DependencyProperty.Register(nameof(FileName), typeof(string), typeof(PictureThumb), new PropertyMetadata(null, (d, _) => ((PictureThumb)d).Load()));

    public string? FileName
    {
        get => (string?)GetValue(FileNameProperty);
        set => SetValue(FileNameProperty, value);
    }

    public ImageKind Kind { get; set; }

    /// <remarks>
    /// Decodes on a thread-pool thread and freezes (see <see cref="Pictures.Thumbnail"/>),
    /// because a 60-row grid decoding full-size pictures inline would freeze
    /// the UI. Thumbnails are 100px and cached.
    /// <para>
    /// Tasks are cached per file rather than per cell, so a board refresh keeps reusing the
    /// decoded bitmap instead of reattaching and queueing fifty fresh decodes behind itself.
    /// A failed decode is handed to every cell that was waiting, then forgotten so the next
    /// load tries again.
    /// </para></remarks>
    private static readonly Dictionary<string, Task<ImageSource?>> Loads = new();

    private void Load()
    {
        var name = FileName;
        // The background is reset before the decode lands. Show sets the image only when one is
        // present, so a cell whose file fails to decode keeps the themed fill.
        Visibility = name is null ? Visibility.Collapsed : Visibility.Visible;
        // Themed, so "shown, just no file" flips with the dark palette.
        SetResourceReference(BackgroundProperty, "Blush");
        ToolTip = Kind == ImageKind.Print ? "Print picture: click to see it" : "Reference: click to see it";
        if (name is null) return;
        // The key is the file name alone, so any two cells showing one file share a single decode
        // task. The dictionary is only reached from the UI thread: Load runs from a property
        // callback, and the continuation is scheduled back onto that thread.
        if (!Loads.TryGetValue(name, out var load))
            Loads[name] = load = Task.Run<ImageSource?>(() => Pictures.Thumbnail(Pictures.Path(name), 100));
        // On this path the result is read at once, so a refresh after the first decode never waits
        // on a continuation.
        if (load.IsCompletedSuccessfully)
        {
            // The cached path: no await, so no second suspension per cell per refresh.
            Show(load.Result);
            return;
        }
        // Runs on the UI thread through the captured context, so the cell can be touched here.
        // Once the cached task has failed, every waiting cell still sees its result, and only then
        // is the entry dropped so the next load decodes again.
        load.ContinueWith(t =>
        {
            // A null result comes from a failed decode. Removing the entry here means the next
            // Load for this name starts a fresh task instead of reusing the failure.
            if (t.Result is null) Loads.Remove(name);   // a failure is allowed to be retried
            // A recycled cell may now show another order. Only the cell whose FileName still
            // matches takes the bitmap; the others keep whatever they have.
            if (FileName == name)                        // a recycled cell must not take someone else's
                Show(t.Result);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void Show(ImageSource? source)
    {
        if (source is not null)
            Background = new ImageBrush(source) { Stretch = Stretch.UniformToFill };
    }
}

/// <summary>A due date drawn as a tear-off ticket stub, so the card is readable at a glance.</summary>
public class TicketStub : Grid
{
    public static readonly DependencyProperty DueProperty =
        DependencyProperty.Register(nameof(Due), typeof(DateTime), typeof(TicketStub),
            new PropertyMetadata(default(DateTime), (d, _) => ((TicketStub)d).Show()));

    public DateTime Due
    {
        get => (DateTime)GetValue(DueProperty);
        set => SetValue(DueProperty, value);
    }

    /// <summary>
    /// The night board columns run under 90px, where a date cannot be told apart from the next
    /// day. There the stub shows the time instead, which is what someone glancing over the
    /// counter wants anyway: the Orders board still prints the full date.
    /// </summary>
    public bool TimeOnly { get; set; }

    private readonly TextBlock _top = new() { FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _big = new() { FontSize = 22, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -3, 0, -3) };
    private readonly TextBlock _under = new() { FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center };

    public TicketStub()
    {
        Width = 58;
        _big.FontFamily = (FontFamily)Application.Current.FindResource("Display");
        // A due date is a number being read against a clock. Tabular figures keep every
        // digit the same width.
        Typography.SetNumeralAlignment(_big, FontNumeralAlignment.Tabular);
        var face = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        face.Children.Add(_top);
        face.Children.Add(_big);
        face.Children.Add(_under);
        Children.Add(face);

        var tear = new Line { Y2 = 1, Stretch = Stretch.Fill, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 2, 3 }, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 6) };
        tear.SetResourceReference(Line.StrokeProperty, "LineStrong");
        Children.Add(tear);
    }

    private void Show()
    {
        // This compares against the local date at the moment Show runs. The stub is only redrawn
        // when Due changes, so it does not notice midnight passing.
        var today = Due.Date == DateTime.Today;
        if (TimeOnly)
        {
            // The stub has no room for the time and its marker on one line, so the marker
            // splits off below.
            var parts = Prefs.Time(Due).Split(' ', 2);
            _top.Visibility = Visibility.Collapsed;
            _big.FontSize = 19;
            _big.Text = parts[0];
            _under.Text = parts.Length > 1 ? parts[1] : "";
            _under.Visibility = parts.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            _top.Text = today ? "Today" : Due.ToString("ddd");
            _big.Text = Due.Day.ToString();
            // The year is added only when it differs from the current one. For example, a date in
            // March of next year reads "Mar 26"-style rather than plain "Mar".
            _under.Text = Due.Year == DateTime.Today.Year ? Due.ToString("MMM") : Due.ToString("MMM yy");
        }
        // Today gets the accent, as the table column used to show it; other days keep the day in chocolate.
        _big.SetResourceReference(TextBlock.ForegroundProperty, today && !TimeOnly ? "Accent" : "Chocolate");
        _top.SetResourceReference(TextBlock.ForegroundProperty, today ? "Accent" : "Muted");
        _under.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        _top.FontWeight = today ? FontWeights.SemiBold : FontWeights.Normal;
    }
}

/// <summary>
/// MVR amounts are typed, sometimes pasted with a "MVR " prefix or thousands separators;
/// parsing is lenient so a stray comma never loses a deposit.
/// </summary>
public static class Ui
{
    public static string Money(decimal value) => "MVR " + value.ToString("N2", CultureInfo.InvariantCulture);

    public static bool TryParseMoney(string? text, out decimal value)
    {
        // The "MVR" text is removed anywhere in the string, in any case, along with every comma.
        // Because of this, "1,2,3" reads as 123.
        var cleaned = (text ?? "").Replace("MVR", "", StringComparison.OrdinalIgnoreCase).Replace(",", "").Trim();
        if (cleaned.Length == 0) { value = 0; return true; }   // blank means no deposit yet, which is allowed
        // A negative amount is rejected even when it parses. For example, "MVR 1,250.50" becomes
        // 1250.50, while "-5" fails.
        return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out value) && value >= 0;
    }

    /// <summary>
    /// Text that cannot be read and text that is negative both come out as 0, the same as a blank
    /// box.
    /// </summary>
    public static decimal ParseMoneyOrZero(string? text) => TryParseMoney(text, out var v) ? v : 0;

    /// <summary>The same lenient reading as <see cref="CakeOptions.TryParseTime"/>, for the
    /// pick-up time box, where leaving it blank means "time not set" rather than an error.</summary>
    public static bool TryParseTime(string? text, out TimeSpan time) => CakeOptions.TryParseTime(text, out time);

    // ---- interaction --------------------------------------------------------

    /// <summary>Rises above every sheet and modal for its life: a siren has to survive the
    /// very save it interrupts, and that dialog is modal.</summary>
    public static void Toast(string message, string? actionLabel = null, Action? action = null)
        => (Application.Current.MainWindow as MainWindow)?.ShowToast(message, actionLabel, action);
    public static void Info(string message) => MessageBox.Show(message, "Bakery Manager", MessageBoxButton.OK, MessageBoxImage.Information);

    public static bool Confirm(string message) =>
        MessageBox.Show(message, "Bakery Manager", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>Opens a file or folder in the program Windows has for it.</summary>
    public static void OpenExternal(string target) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });

    /// <summary>
    /// Opens a pasted link only when it is genuinely web. A taped-on browser search URL can
    /// be over 2,000 characters with the quote buried in the query string, so the target
    /// is what matters, not what the text happens to start with.
    /// </summary>
    public static void OpenWebLink(string url)
    {
        // The link must be absolute and its scheme must be http or https. Anything else, such as a
        // file path, returns without any message.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return;
        // .AbsoluteUri is already percent-encoded, which is what keeps an ampersand or a
        // space inside a path on the right side of the Start command's field separators.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// Quotation marks in Dhivehi are per-language toggles, so a design that was jumbled on
    /// the way in is shown in “ ” to signal exactly that. A line the bakery already typed in
    /// quotes is left alone rather than getting a second pair.
    /// </summary>
    public static string Quoted(string text)
    {
        var trimmed = text.Trim();
        // The check looks only at the first character: a straight or curly double quote, or a
        // straight or left single quote. An empty or all-space text comes back as a bare pair of
        // quotes.
        return trimmed.Length > 0 && "\"“'‘".Contains(trimmed[0]) ? trimmed : "“" + trimmed + "”";
    }

    /// <summary>
    /// What the cake card shows about money, in one snapshot so two lines cannot disagree
    /// about whether there is a refund. Balance alone read "paid" while a customer had been
    /// handed cash back, which said the sale was complete and closed it off.
    /// </summary>
    public static string PaymentLine(Order o)
        => o.Refunded > 0 ? "Refunded " + Money(o.Refunded)
         : o.Balance <= 0 ? "Paid"
         : o.Paid <= 0 ? "Not paid yet · " + Money(o.Balance)
         : "Part paid · collect " + Money(o.Balance);

    public static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    // ---- status colours -----------------------------------------------------

    // The measured point of this app: the three stations read a status by hue before a word,
    // and the Workshop must come up the same RGB as the cake card. Themed brushes cannot keep
    // that promise, so this palette stays fixed in either theme, as a customer's fondant is.
    private static readonly Dictionary<OrderStatus, SolidColorBrush> StatusBrushes = new()
    {
        [OrderStatus.Enquiry] = Frozen("#6D6D6D"),
        [OrderStatus.Quoted] = Frozen("#7E57C2"),
        [OrderStatus.Confirmed] = Frozen("#1565C0"),
        [OrderStatus.Baking] = Frozen("#B45309"),
        [OrderStatus.Ready] = Frozen("#2E7D32"),
        [OrderStatus.Completed] = Frozen("#546E7A"),
        [OrderStatus.Cancelled] = Frozen("#C62828"),
    };

    /// <summary>
    /// Each brush is frozen once here. That makes it read-only, so the same instance can be shared
    /// across cards and threads.
    /// </summary>
    private static SolidColorBrush Frozen(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }

    /// <summary>A frozen shared brush: cards and the Workshop can share an instance.</summary>
    public static SolidColorBrush StatusBrush(OrderStatus status) => StatusBrushes[status];
}

public class MoneyConverter : IValueConverter
{
    /// <summary>
    /// Any value that is not a decimal, including null, is shown as an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is decimal d ? Ui.Money(d) : "";
    /// <summary>
    /// This converter reads one way only. Edits through the binding never write back to the source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// WebView2 on an app with no installation program: the evergreen Runtime is deployed
/// with Windows, so there is nothing to ship beside each other and no ActiveX to build
/// on. A shared environment owns its own locks; creating one per use held the same
/// folder and failed with 0x8007139F to anyone not the first to open it.
/// </summary>
public static class WebViewEnv
{
    private static Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment>? _env;

    /// <summary>
    /// Only the first call starts creation; every caller then awaits the same task. If that task
    /// faults, the fault is kept and handed out on every later call. The assignment is not locked,
    /// so calls are expected to come from the UI thread.
    /// </summary>
    public static Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> Get() =>
        _env ??= Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null,
            System.IO.Path.Combine(LocalFiles.DataFolder, "Browser"));
}
