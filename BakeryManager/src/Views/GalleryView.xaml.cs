using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BakeryManager.Data;
using BakeryManager.Services;
using BakeryManager.Windows;

namespace BakeryManager.Views;

/// <summary>
/// Every finished cake that has a photo, as a browsable card grid.
///
/// Not a screen that is rebuilt each time it is shown: BakeryManager's
/// screens keep their place between visits. The grid is rebuilt when the
/// search box changes and when the screen is shown again, which is enough.
/// </summary>
public partial class GalleryView : UserControl, IRefreshable
{
    /// <summary>Grid card size in device-independent pixels.</summary>
    private const int Size = 220;

    /// <summary>
    /// Set when the screen is hidden and its cards and thumbnails are dropped. Cleared when it is
    /// shown again. Decodes that finish while it is set are thrown away.
    /// </summary>
    private bool _letGo;

    private readonly Dictionary<string, ImageSource> _thumbnails = new Dictionary<string, ImageSource>();

    public GalleryView()
    {
        InitializeComponent();
        // The cards are rebuilt when the screen comes back after it let its
        // pictures go.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                if (_letGo)
                {
                    // Cleared before Build so that the decodes Build starts can store and show
                    // their results.
                    _letGo = false;
                    Build();
                }
            }
            else
            {
                // Gone off the screen, so its pictures are not kept in
                // memory. They load again when it is shown.
                Cards.Children.Clear();
                _thumbnails.Clear();
                _letGo = true;
            }
        };
    }

    /// <summary>
    /// Rebuilds with the current search, keeping any thumbnails already decoded.
    /// </summary>
    public void Refresh() => Build();

    private void Search_Changed(object sender, TextChangedEventArgs e) => Build();

    private void Build()
    {
        // Every word has to match somewhere on the order. Words rather than
        // the whole string, so "18 choc" finds an 18cm chocolate cake even
        // though nothing contains just those characters.
        var words = Search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only orders with at least one cake photo count. This also guarantees that Card always
        // finds a photo to show.
        var cakes = Store.Orders.Where(o => o.Images.Any(i => i.Kind == ImageKind.Finished)).ToList();
        // An empty search has no words, and All over no words is true, so every cake matches.
        var orders = cakes.Where(o => words.All(w => SearchText(o).Contains(w, StringComparison.OrdinalIgnoreCase)))
                          .OrderByDescending(o => o.DueAt)
                          .ToList();

        Cards.Children.Clear();
        // At most 300 cards are built, newest due date first. The count text still reports every
        // match.
        foreach (var order in orders.Take(300))
        {
            Cards.Children.Add(Card(order));
        }

        // The text is empty when there are no photographed cakes at all. It reads "N of M cakes"
        // only while a search is typed, for example "3 of 40 cakes", and is otherwise "1 cake" or
        // "40 cakes".
        CountText.Text = cakes.Count == 0 ? "" :
            words.Length > 0 ? $"{orders.Count} of {cakes.Count} cakes" : $"{cakes.Count} cake{(cakes.Count == 1 ? "" : "s")}";
        EmptyText.Text = cakes.Count == 0
            ? "No finished cakes yet. Open an order and add a photo under Finished cake: it shows here, so you can find past cakes by size, flavour or text."
            : "No cakes match that search.";
        EmptyText.Visibility = orders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string SearchText(Order o) =>
        string.Join(" ", o.Title, o.Size, o.Shape, o.Flavor, o.Packaging, o.Color, o.CakeText, o.Details, o.Flags, o.Customer.Name);

    /// <summary>
    /// Builds one clickable card. The picture area shows the theme background until its thumbnail
    /// arrives, and stays that way if the decode returns null.
    /// </summary>
    private FrameworkElement Card(Order order)
    {
        // The most recently added photo of the finished cake.
        var photo = order.Images.Where(i => i.Kind == ImageKind.Finished).OrderBy(i => i.AddedAt).Last();

        var picture = new Border { Width = Size, Height = Size, CornerRadius = new CornerRadius(12), Background = (Brush)FindResource("Blush") };
        var card = new StackPanel
        {
            Width = Size, Margin = new Thickness(0, 0, 18, 20), Cursor = Cursors.Hand,
            ToolTip = "Click to see it full size",
        };
        card.Children.Add(picture);
        card.Children.Add(new TextBlock
        {
            Text = order.CakeSummary.Length > 0 ? order.CakeSummary : order.Title,
            FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Chocolate"),
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(2, 8, 0, 0),
        });
        if (!string.IsNullOrWhiteSpace(order.CakeText))
        {
            card.Children.Add(new TextBlock
            {
                Text = Ui.Quoted(order.CakeText), FontStyle = FontStyles.Italic,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(2, 2, 0, 0),
            });
        }
        card.Children.Add(new TextBlock
        {
            Text = $"{order.DueAt:d MMM yyyy} · {order.Customer.Name}", FontSize = 12,
            Foreground = (Brush)FindResource("Muted"), TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(2, 2, 0, 0),
        });

        card.MouseLeftButtonUp += (_, _) =>
            PictureViewerWindow.Show(Window.GetWindow(this), order, ImageKind.Finished);

        // Decoding is the slow part, so each thumbnail is decoded on a
        // background thread at the card's size and kept while the screen is
        // shown. The full picture is decoded when it is opened, not these.
        if (_thumbnails.TryGetValue(photo.FileName, out var kept))
        {
            Show(kept);
        }
        else
        {
            // Decoding at device pixels keeps the thumbnail sharp on scaled displays: at 150%
            // scaling DpiScaleX is 1.5, so 220 × 1.5 = 330 pixels. Ceiling rounds a fractional
            // size up, never down.
            var pixels = (int)Math.Ceiling(Size * VisualTreeHelper.GetDpi(this).DpiScaleX);
            Task.Run(() => Pictures.Thumbnail(Pictures.Path(photo.FileName), pixels))
                .ContinueWith(t =>
                {
                    // The screen left while this was decoding.
                    if (_letGo) return;
                    // This runs on the UI thread via the captured synchronization context, so the
                    // dictionary and the card are only touched from that thread. The key is the
                    // file name, so a later Build reuses the decoded thumbnail instead of decoding
                    // it again.
                    _thumbnails[photo.FileName] = t.Result;
                    Show(t.Result);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        void Show(ImageSource? source)
        {
            if (source is not null)
            {
                picture.Background = new ImageBrush(source) { Stretch = Stretch.UniformToFill };
            }
        }

        return card;
    }
}
