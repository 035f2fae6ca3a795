using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BakeryManager.Data;

namespace BakeryManager;

// The food-requirement choices, as ticks in a box rather than the words being
// typed. A tick reaches the order as the ticked words joined with commas.
public static class FlagChips
{
    // The words in a message that mean each need, by the name its tick carries.
    private static readonly (string Canonical, string[] Words)[] Words =
    [
        ("Eggless",    ["eggless", "egg free", "egg-free", "no egg", "without egg"]),
        ("Nut-free",   ["nut free", "nut-free", "no nut", "nut allergy", "without nut"]),
        ("Less sugar", ["less sugar", "less sweet", "low sugar"]),
        ("Gluten-free", ["gluten free", "gluten-free", "no gluten"]),
        ("Dairy-free", ["dairy free", "dairy-free", "no dairy", "lactose"]),
    ];

    /// <summary>
    /// Clearing first lets Fill run again without doubling the boxes; each box's Content is the
    /// exact word that Get and Set compare against.
    /// </summary>
    public static void Fill(WrapPanel panel)
    {
        panel.Children.Clear();
        foreach (var f in CakeOptions.Flags)
            panel.Children.Add(new CheckBox
            {
                Content = f,
                Margin = new Thickness(0, 4, 16, 0),
            });
    }

    // The ticks as the words put in the order, or null when none is ticked
    public static string Get(WrapPanel panel)
    {
        var ticked = panel.Children.OfType<CheckBox>()
            .Where(c => c.IsChecked == true).Select(c => (string)c.Content!).ToList();
        // The words keep the panel's order, so ticking Eggless and Nut-free gives "Eggless,
        // Nut-free".
        return ticked.Count > 0 ? string.Join(", ", ticked) : null;
    }

    /// <summary>
    /// Boxes not named in the text are unticked, so Set replaces the whole choice rather than
    /// adding to it; null or empty text unticks everything.
    /// </summary>
    public static void Set(WrapPanel panel, string flags)
    {
        var have = Split(flags);
        foreach (var c in panel.Children.OfType<CheckBox>())
            c.IsChecked = have.Contains((string)c.Content!, StringComparer.OrdinalIgnoreCase);
    }

    // Ticks the box for a need, whatever its case
    public static void Tick(WrapPanel panel, string flag)
    {
        // A word with no matching box ticks nothing; it is not added as a new box.
        foreach (var c in panel.Children.OfType<CheckBox>()
                     .Where(c => string.Equals((string)c.Content!, flag, StringComparison.OrdinalIgnoreCase)))
            c.IsChecked = true;
    }

    /// <summary>
    /// Empty pieces and spaces are dropped, so "Eggless, ,Nut-free " gives two entries.
    /// </summary>
    private static string[] Split(string flags) =>
        (flags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    // The warning on the card: one badge, however many needs, and nothing at
    // all for an ordinary cake
    public static Border Badge(string flags, double fontSize = 13)
    {
        // The badge shows the words as stored, not limited to the panel's choices, so typed needs
        // still warn.
        var have = Split(flags);
        // Null, empty or comma-only text gives no badge at all, so callers must handle a null
        // result.
        if (have.Length == 0) return null;
        var pink = new SolidColorBrush(Color.FromRgb(0xFF, 0xEB, 0xEE));
        var edge = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35));
        return new Border
        {
            Background = pink, BorderBrush = edge, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = "⚠ " + string.Join(" · ", have),
                Foreground = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)),
                FontWeight = FontWeights.Bold, FontSize = fontSize, TextWrapping = TextWrapping.Wrap,
            },
        };
    }

    // The ★ mark for a big cake, or nothing when the order is not one
    public static Border BigBadge(Order o, double fontSize = 13)
    {
        var text = o.BigCake;
        // Only null hides the mark; an empty string would still show a bare star.
        if (text == null) return null;
        var gold = new SolidColorBrush(Color.FromRgb(0xFF, 0xF4, 0xD6));
        var edge = new SolidColorBrush(Color.FromRgb(0xE0, 0xA1, 0x00));
        return new Border
        {
            Background = gold, BorderBrush = edge, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = "★ " + text,
                Foreground = new SolidColorBrush(Color.FromRgb(0x8D, 0x5B, 0x00)),
                FontWeight = FontWeights.Bold, FontSize = fontSize,
            },
        };
    }

    // The needs a message mentions, by the names their ticks carry
    public static IEnumerable<string> In(string message) =>
        Words.Where(w => w.Words.Any(word => message.Contains(word, StringComparison.OrdinalIgnoreCase)))
             .Select(w => w.Canonical);
}
