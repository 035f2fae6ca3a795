using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BakeryManager.Data;
using BakeryManager.Services;

namespace BakeryManager.Views;

public partial class CalendarView
{
    // ---- Painting helpers ----------------------------------------------

    /// <summary>How many chips fit in a month day as it is laid out now.</summary>
    private int ChipsPerDay => ChipsFitting(false);

    /// <summary>Chips that fit in a sixth of the grid's height, less the day's header
    /// and, when asked, a "+N more" line.</summary>
    private int ChipsFitting(bool withMoreLine)
    {
        // This also catches NaN. Before layout, 3 is used as a fallback.
        if (!(Days.ActualHeight > 0))
        {
            return 3;
        }
        // A sixth of the grid height, less 39 for the header and padding (and 16 for a "+N more"
        // line), divided by 21 per chip, kept between 1 and 6. For example, a 720px grid fits (120
        // - 39) / 21 = 3 chips.
        return Math.Clamp((int)((Days.ActualHeight / 6 - 39 - (withMoreLine ? 16 : 0)) / 21), 1, 6);
    }

    private Brush Brush(string key) => (Brush)FindResource(key);

    /// <summary>
    /// The amount should lie between 0 and 1; values outside that range can overflow the byte cast.
    /// </summary>
    private static Color Blend(Color from, Color to, double amount) =>
        Color.FromRgb(
            (byte)(from.R + (to.R - from.R) * amount),
            (byte)(from.G + (to.G - from.G) * amount),
            (byte)(from.B + (to.B - from.B) * amount));

    /// <summary>The customer's picture to the left of some content.</summary>
    private static DockPanel WithPicture(Customer customer, double size, FrameworkElement content, double gap)
    {
        var picture = Avatars.View(customer, size);
        picture.VerticalAlignment = VerticalAlignment.Top;
        // Small avatars are nudged down 1px and larger ones 2px, to line up with the first line of
        // text.
        picture.Margin = new Thickness(0, size < 20 ? 1 : 2, gap, 0);
        DockPanel.SetDock(picture, Dock.Left);
        return new DockPanel { Children = { picture, content } };
    }

    /// <summary>The order's reference picture, or null when it has none.</summary>
    private static PictureThumb? CakeThumb(Order order, double size)
    {
        var file = order.ReferencePicture;
        if (file == null)
        {
            return null;
        }

        var thumb = new PictureThumb
        {
            Kind = ImageKind.Reference, DataContext = order, Width = size, Height = size,
            HorizontalAlignment = HorizontalAlignment.Left, FileName = file
        };
        // A click on the picture is the picture's, not the card's.
        thumb.MouseLeftButtonDown += (_, e) => e.Handled = true;
        return thumb;
    }

    private static string Plural(int count, string noun) => $"{count} {noun}{(count == 1 ? "" : "s")}";

    /// <summary>
    /// When the order has no zone, the text falls back to delivery or pick-up.
    /// </summary>
    private static string ZoneText(Order order) => order.Zone ?? (order.IsDelivery ? "Delivery" : CakeOptions.PickUp);
}
