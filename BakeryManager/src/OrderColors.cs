using System.Windows.Media;
using BakeryManager.Data;

namespace BakeryManager;

/// <summary>How cake cards are coloured. Saved by name in AppSettings.ColorBy.</summary>
public enum ColorBy { Status, Location, Payment, Label, Flavor }

/// <summary>
/// Every list here is read by position, so reordering Labels changes which zone and which label
/// gets which colour, and Labels must keep at least seven entries for the "Other zone" slot.
/// </summary>
public static class OrderColors
{
    // The preset colours a label can have.
    public static readonly (string Name, string Hex)[] Labels =
    [
        ("Blue",   "#2A78D6"),
        ("Orange", "#EB6834"),
        ("Aqua",   "#1BAF7A"),
        ("Yellow", "#EDA100"),
        ("Pink",   "#E87BA4"),
        ("Green",  "#008300"),
        ("Violet", "#6250D6"),
        ("Red",    "#E34948"),
    ];

    // The colour of each flavour, in the order of the flavour list.
    private static readonly string[] FlavorColors =
        ["#EDA100", "#6D4C41", "#2A78D6", "#EB6834", "#E87BA4",
         "#E34948", "#008300", "#6250D6", "#1BAF7A", "#546E7A"];

    private const string Neutral    = "#A1887F"; // a card with nothing recorded
    private const string OtherFlavor = "#8A8A8A"; // a flavour that is not in the list

    private static readonly Dictionary<string, SolidColorBrush> Solid = [];
    private static readonly Dictionary<string, SolidColorBrush> Soft = [];

    // The colour of an order as plain text, for anything that is not a
    // WPF element and so cannot own a brush.
    public static string Hex(Order order, ColorBy mode) => mode switch
    {
        ColorBy.Location => LocationHex(order.Location),
        ColorBy.Payment  => order.Paid <= 0 && order.Total > 0 ? "#C62828"
                          : order.Balance > 0 ? "#B45309"
                          : "#2E7D32",
        ColorBy.Label    => LabelHex(order.ColorLabel) ?? Neutral,
        ColorBy.Flavor   => FlavorHex(order.Flavor),
        _                => Ui.StatusBrush(order.Status).Color.ToString(),
    };

    // The colour a flavour is drawn in, or the neutral tone for one that
    // is not in the list, or has not been chosen.
    public static string FlavorHex(string flavor)
    {
        // Blank or whitespace-only flavours count as not chosen, so they get the neutral tone
        // rather than the unmatched grey.
        if (string.IsNullOrWhiteSpace(flavor)) return Neutral;
        var rank = Array.FindIndex(CakeOptions.Flavors,
            f => string.Equals(f, flavor.Trim(), StringComparison.OrdinalIgnoreCase));
        // A flavour past the end of FlavorColors also falls back to the unmatched grey, so adding
        // a flavour without a colour never throws.
        return rank < 0 || rank >= FlavorColors.Length ? OtherFlavor : FlavorColors[rank];
    }

    // The colour a label is drawn in, or null when it holds none of ours.
    public static string LabelHex(string label) =>
        Labels.Where(l => l.Name == label).Select(l => l.Hex).FirstOrDefault();

    private static string LocationHex(string location)
    {
        // The rank is taken to count the zones first, then one for any other zone, then one for
        // nothing recorded; a rank of Zones.Length maps to Labels[6] ("Red" is Labels[7], so index
        // 6 is "Violet").
        var rank = CakeOptions.LocationRank(location);

        // The app's own zones come first, in order. Past the last of them comes
        // the "Other zone" colour, and past that is somewhere nobody filled in.
        if (rank < CakeOptions.Zones.Length) return Labels[rank].Hex;
        // With more than six zones, zone 6 and "Other zone" would share the same colour.
        return rank == CakeOptions.Zones.Length ? Labels[6].Hex : Neutral;
    }

    public static SolidColorBrush Brush(Order order, ColorBy mode) => BrushFor(Hex(order, mode));
    public static SolidColorBrush SoftBrush(Order order, ColorBy mode) => SoftFor(Hex(order, mode));
    /// <summary>
    /// Brushes are cached per hex string, so two spellings of one colour (case, with or without
    /// alpha) each get their own entry.
    /// </summary>
    public static SolidColorBrush BrushFor(string hex) =>
        Solid.TryGetValue(hex, out var b) ? b : Solid[hex] = Theme.Frozen(hex);

    public static SolidColorBrush SoftFor(string hex, double amount = 0.16)
    {
        // The key holds the amount and the theme flag because the soft tint depends on both; for
        // example "#2A78D6" at 0.16 in dark mode is stored apart from the same colour in light
        // mode.
        var key = hex + amount + Theme.Dark;
        return Soft.TryGetValue(key, out var b) ? b : Soft[key] = Theme.Mixed(hex, amount);
    }

    // The colours in use for a mode, for the legend under the board.
    public static List<(string Name, string Hex)> Legend(ColorBy mode) => mode switch
    {
        ColorBy.Location =>
        [
            .. CakeOptions.Zones.Select((z, i) => (z, Labels[i].Hex)),
            ("Other zone", Labels[6].Hex),
            ("Not recorded", Neutral),
        ],
        ColorBy.Payment =>
        [
            ("Paid", "#2E7D32"), ("Part paid", "#B45309"), ("Not paid", "#C62828"),
        ],
        ColorBy.Label => [.. Labels, ("No label", Neutral)],

        // One colour per flavour, the unmatched ones shown the way the board
        // shows them.
        ColorBy.Flavor =>
        [
            .. CakeOptions.Flavors.Select(f => (f, FlavorHex(f))),
            ("Other flavour", OtherFlavor),
            ("No flavour", Neutral),
        ],

        // The status colours a card is actually painted in, never cancelled.
        _ => Enum.GetValues<OrderStatus>()
            .Where(s => s != OrderStatus.Cancelled)
            .Select(s => (s.ToString(), Ui.StatusBrush(s).Color.ToString())).ToList(),
    };
}
