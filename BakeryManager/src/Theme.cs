using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shell;

namespace BakeryManager;

/// <summary>
/// How the app looks.
/// <para>
/// A look is a set of colours kept under the same names the pages already use, plus two
/// switches: whether the window is allowed to be glass, and how rounded the cards are.
/// Picking a look is swapping one brush dictionary for another and asking Windows to repaint
/// its own frame around the window. Every page keeps reading the same names it always did.
/// </para>
/// </summary>
public static class Theme
{
    /// <summary>
    /// One accent choice: its name and the shades the app paints with it.
    /// </summary>
    public record Accent(string Name, string Main, string Hover, string Soft, string RowHover);

    public static readonly Accent[] Accents =
    [
        new("Amber",     "#BA5700", "#A04B00", "#FDEFD9", "#FFF8EE"),
        new("Raspberry", "#C2185B", "#AD1457", "#FCE4EC", "#FFF5F8"),
        new("Chocolate", "#6D4C41", "#5D4037", "#EFE6E2", "#FAF6F4"),
        new("Teal",      "#00796B", "#00695C", "#DDF1EE", "#F3FAF9"),
        new("Lavender",  "#5E45B0", "#4E379A", "#ECE7F8", "#F8F6FD"),
        new("Coral",     "#C2410C", "#A8380A", "#FDEBE3", "#FFF7F3"),
    ];

    /// <summary>
    /// Swatches for the colour picker: eighteen colours, with neutrals at the end.
    /// </summary>
    public static readonly string[] Swatches =
    [
        "#E11D48", "#DB2777", "#C026D3", "#9333EA",
        "#4F46E5", "#2563EB", "#0284C7", "#0891B2",
        "#0D9488", "#059669", "#16A34A", "#65A30D",
        "#CA8A04", "#EA580C", "#DC2626", "#92400E",
        "#57534E", "#1F2937",
    ];

    /// <summary>
    /// What accent the app is wearing right now, read from the settings every time it's asked.
    /// </summary>
    public static Accent Current
    {
        get
        {
            // A valid colour code takes priority. Otherwise the setting is matched by accent name,
            // and an unknown or missing name falls back to the first accent.
            var custom = CustomCode(Prefs.Current.AccentTheme);
            return custom != null
                ? Custom(custom)
                : Accents.FirstOrDefault(a => a.Name == Prefs.Current.AccentTheme)
                  ?? Accents[0];
        }
    }

    /// <summary>
    /// The colour code as stored, only when it's a clean colour code we'd use. Anything
    /// else, older setting, hand edited file, garbage, is just an ordinary accent choice
    /// and nothing more than that is read off it.
    /// </summary>
    public static string? CustomCode(string? text) => text is { Length: 7 } code
        && code[0] == '#' && code.Skip(1).All(Uri.IsHexDigit)
            ? code.ToUpperInvariant()
            : null;

    /// <summary>
    /// A one colour accent, every shade the pinned accents carry worked out from the one
    /// that was asked for. The main colour is darkened step by step until white text on it
    /// reaches a contrast ratio of 4.5 to one; the hover shade is a darker step of that, and
    /// the soft fill and the row hover are the main colour mixed a little into white.
    /// </summary>
    public static Accent Custom(string code)
    {
        // Only red, green and blue are written, so any alpha is dropped.
        static string Hex(Color x) => $"#{x.R:X2}{x.G:X2}{x.B:X2}";
        Color a = (Color)ColorConverter.ConvertFromString(code);
        // white text needs the WCAG ratio of 4.5 to one; a colour that already reaches it
        // is kept as it is
        for (int step = 0; step < 40 && WhiteRatio(a) < 4.5; step++)
            a = Shade(a, 0.94);
        // The name is the code itself, so a custom accent's Name equals the stored setting. Hover
        // is 86% of the darkened main. Soft is main mixed 14% into white, so a channel of 0xBA
        // gives 255 - 69 * 0.14 = 245.34, truncated to 245.
        return new Accent(code, Hex(a), Hex(Shade(a, 0.86)), Hex(Tint(a, 0.14)), Hex(Tint(a, 0.05)));
    }

    // The colour mixed a little into white.
    private static Color Tint(Color x, double amount) => Color.FromRgb(
        (byte)(255 + (x.R - 255) * amount),
        (byte)(255 + (x.G - 255) * amount),
        (byte)(255 + (x.B - 255) * amount));

    /// <summary>
    /// Each channel is scaled and truncated. A factor below 1 can only darken, and 0 gives black.
    /// </summary>
    private static Color Shade(Color c, double f) =>
        Color.FromRgb((byte)(c.R * f), (byte)(c.G * f), (byte)(c.B * f));

    // The WCAG ratio of white text against this colour, which is all the accent ever sits
    // behind.
    private static double WhiteRatio(Color c)
    {
        static double Channel(byte v)
        {
            double x = v / 255.0;
            // This is the sRGB linearisation. Values at or below 0.03928 are on the straight
            // segment, and anything above goes through the 2.4 power curve.
            return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }
        double luminance = 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
        // White has a relative luminance of 1, so this is (1 + 0.05) / (L + 0.05). Pure black
        // gives 21, pure white gives 1, and the loop above stops once this reaches 4.5.
        return 1.05 / (luminance + 0.05);
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    public static bool Dark => Prefs.Current.DarkMode;

    /// <summary>
    /// An unknown or empty look name falls back to the first look.
    /// </summary>
    public static LookStyle CurrentLook =>
        Looks.FirstOrDefault(l => l.Name == Prefs.Current.Look) ?? Looks[0];

    /// <summary>
    /// Mica as a system backdrop needs Windows 11 build 22621 or later, so it is asked for
    /// only there and never assumed.
    /// </summary>
    private static bool MicaWorks => Environment.OSVersion.Version.Build >= 22621;

    /// <summary>Mica actually taking effect: the look wants it and Windows will give it.</summary>
    private static bool UseMica => CurrentLook.Mica && MicaWorks;

    /// <summary>
    /// The base palette every look starts from, light and dark; a look's own colours are
    /// laid over it.
    /// </summary>
    private static readonly (string Key, string Light, string Dark)[] Neutrals =
    [
        ("Cream",      "#FAF9F7", "#1C1A18"),
        ("Surface",    "#FFFFFF", "#25221F"),
        ("Blush",      "#F3F1EE", "#2E2A27"),
        ("FillHover",  "#EBE7E3", "#38342F"),
        ("Chocolate",  "#231F1C", "#EEE9E4"),
        ("Line",       "#ECE8E4", "#36312D"),
        ("LineStrong", "#DCD5CF", "#47413B"),
        ("Muted",      "#6F665F", "#A69D95"),
        ("Danger",     "#C62828", "#EF6F6C"),
        ("Thumb",      "#D9C6B8", "#4D4640"),
        ("ThumbHover", "#B89B87", "#5F5750"),
        ("ThumbPressed", "#9C7E6A", "#726960"),
        ("Backdrop",   "#FAF9F7", "#1C1A18"),
        ("Sidebar",    "#FFFFFF", "#25221F"),
    ];

    /// <summary>
    /// Puts the current look, mode and accent into the application's resources and
    /// repaints the frame of every open window.
    /// </summary>
    public static void Apply()
    {
        bool dark = Dark;
        ResourceDictionary r = Application.Current.Resources;
        foreach ((string key, string light, string onDark) in Neutrals)
            r[key] = Frozen(dark ? onDark : light);

        LookStyle look = CurrentLook;
        foreach ((string key, string light, string onDark) in look.Colours)
            r[key] = Frozen(dark ? onDark : light);
        // This runs after both colour loops, so transparency wins over any Backdrop or Sidebar a
        // look sets.
        if (UseMica)
        {
            // a look wearing glass has nothing underneath the window's body but the
            // backdrop, so these have to be see-through
            r["Backdrop"] = Brushes.Transparent;
            r["Sidebar"] = Brushes.Transparent;
        }
        r["CardRadius"] = new CornerRadius(look.CardRadius);
        // This reads "Cream" after the look's own colours were written, so it picks up the look's
        // cream rather than the base one. Keep it below the two loops.
        r["CaptionBack"] = UseMica ? r["Cream"] : Brushes.Transparent;

        Accent accent = Current;
        r["Accent"] = Frozen(accent.Main);
        r["AccentHover"] = Frozen(accent.Hover);
        // In dark mode the stored Soft and RowHover shades are not used. They are mixed from the
        // main colour towards Paper instead, so they sit on the dark card colour.
        r["AccentSoft"] = dark ? Mixed(accent.Main, 0.30) : Frozen(accent.Soft);
        r["RowHover"] = dark ? Mixed(accent.Main, 0.14) : Frozen(accent.RowHover);

        // Every window open at this moment is repainted. Windows opened later need TitleBar called
        // on them.
        foreach (Window window in Application.Current.Windows)
            TitleBar(window);
    }

    /// <summary>
    /// The card colour itself, named, for the one place that needs the number rather than a
    /// brush: Dark mode's accent variants blend a colour towards it, and <see cref="Mixed"/>
    /// writes that in by hand. Read from the Surface the palette and the look put behind those
    /// cards, so the blend lands on the right base.
    /// </summary>
    public static Color Paper => ((SolidColorBrush)Application.Current.Resources["Surface"]).Color;

    /// <summary>
    /// A colour mixed part way from the card colour towards the given one, as a frozen brush.
    /// </summary>
    public static SolidColorBrush Mixed(string hex, double amount)
    {
        Color a = (Color)ColorConverter.ConvertFromString(hex);
        Color p = Paper;
        // The result is truncated towards zero. With white paper, a channel of 0xBA and t = 0.3,
        // this gives 255 + (186 - 255) * 0.3 = 234.3, which becomes 234. With t = 0 it is the
        // paper, and with t = 1 it is the colour.
        static byte Mix(byte paper, byte v, double t) => (byte)(paper + (v - paper) * t);
        var brush = new SolidColorBrush(Color.FromRgb(Mix(p.R, a.R, amount),
            Mix(p.G, a.G, amount), Mix(p.B, a.B, amount)));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Asks Windows to paint the window frame dark or light to match the mode; the main
    /// window also gets its backdrop set.
    /// </summary>
    public static void TitleBar(Window window)
    {
        nint handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // A window that has not been shown yet has no handle. It is skipped here, and its frame
        // only follows the mode when this is called again once it has one.
        if (handle == nint.Zero) return;

        int dark = Dark ? 1 : 0;
        // 20 is DWMWA_USE_IMMERSIVE_DARK_MODE
        DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
        // Only the main window gets a backdrop. Other windows get just the dark or light frame.
        if (window is MainWindow)
            Backdrop(window, handle);
    }

    /// <summary>
    /// The window itself as glass or as one solid colour. Sets the system backdrop, extends
    /// the frame over the client area for Mica, and clears or restores the composition
    /// target's background so the backdrop can show through.
    /// </summary>
    private static void Backdrop(Window window, nint handle)
    {
        // On builds without Mica, the backdrop, glass frame and composition background are all
        // left exactly as the window had them.
        if (!MicaWorks) return;
        bool mica = UseMica;

        // 38 is DWMWA_SYSTEMBACKDROP_TYPE; 2 is MICA; NONE is 1 rather than 0, which DWM
        // reads as auto
        int backdrop = mica ? 2 : 1;
        DwmSetWindowAttribute(handle, 38, ref backdrop, sizeof(int));

        // minus one on every edge extends the frame over the whole client area; without
        // Mica only a one pixel strip at the bottom is kept
        if (WindowChrome.GetWindowChrome(window) is { } chrome)
        {
            // The chrome is cloned and set back as a new object rather than edited in place. This
            // means the object the window already holds is never mutated.
            var edited = (WindowChrome)chrome.Clone();
            edited.GlassFrameThickness = mica
                ? new Thickness(-1)
                : new Thickness(0, 0, 0, 1);
            WindowChrome.SetWindowChrome(window, edited);
        }

        // Transparent for Mica, which needs to see the backdrop; the window colour otherwise.
        if (System.Windows.Interop.HwndSource.FromHwnd(handle) is { } source &&
            source.CompositionTarget is { } target)
        {
            // The composition background must be transparent or the Mica behind the extended frame
            // stays hidden under a solid fill.
            target.BackgroundColor = mica ? Colors.Transparent : SystemColors.WindowColor;
        }
    }

    /// <summary>
    /// A frozen brush cannot be changed afterwards, and it can be shared by every element that
    /// reads the resource.
    /// </summary>
    public static SolidColorBrush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    // ---- Looks --------------------------------------------------------------

    /// <summary>
    /// How the app looks, named. A look's colours are laid over the base palette, so a look
    /// without colours of its own shows the base palette unchanged.
    /// </summary>
    public record LookStyle(
        string Name,
        string Description,
        (string Key, string Light, string Dark)[] Colours,
        bool Mica,
        double CardRadius);

    /// <summary>
    /// The looks on offer; the first is used when none has been chosen.
    /// </summary>
    public static readonly LookStyle[] Looks =
    [
        new("Golden", "Warm white page, crisp white cards: the app's own look",
            [
                ("Cream",      "#FAF7F2", "#1C1916"),
                ("Surface",    "#FFFFFF", "#26221D"),
                ("Blush",      "#F5EFE6", "#302A23"),
                ("FillHover",  "#EFE6D8", "#3A332B"),
                ("Chocolate",  "#1F1A14", "#F1EAE0"),
                ("Line",       "#EEE7DD", "#383129"),
                ("LineStrong", "#E0D4C3", "#4A4137"),
                ("Muted",      "#7A6E60", "#ABA090"),
                ("Thumb",        "#E2D3BD", "#4E453A"),
                ("ThumbHover",   "#C9B497", "#60564A"),
                ("ThumbPressed", "#B09A7C", "#74695B"),
                ("Backdrop",   "#FAF7F2", "#1C1916"),
                ("Sidebar",    "#FFFFFF", "#221E1A"),
            ],
            Mica: false, CardRadius: 14),

        new("Classic", "Warm cream, the earlier look",
            [], Mica: false, CardRadius: 16),

        // Cool neutrals and the Windows 11 glass backdrop.
        new("Windows 11", "Cool greys and the frosted Windows background",
            [
                ("Cream",      "#F3F3F3", "#202020"),
                ("Surface",    "#FFFFFF", "#2B2B2B"),
                ("Blush",      "#EDEDED", "#333333"),
                ("FillHover",  "#E4E4E4", "#3B3B3B"),
                ("Chocolate",  "#1B1B1B", "#F0F0F0"),
                ("Line",       "#E5E5E5", "#3A3A3A"),
                ("LineStrong", "#D1D1D1", "#4A4A4A"),
                ("Muted",      "#5E5E5E", "#A9A9A9"),
                ("Thumb",        "#C8C8C8", "#4E4E4E"),
                ("ThumbHover",   "#A8A8A8", "#606060"),
                ("ThumbPressed", "#8A8A8A", "#747474"),
                ("Backdrop",   "#F3F3F3", "#202020"),
                ("Sidebar",    "#F3F3F3", "#202020"),
            ],
            Mica: true, CardRadius: 8),

        // Warm blush instead of warm cream and near black instead of chocolate ink, so every
        // bit of it reads as a different set rather than the same one with a pink tint.
        new("Rose", "Soft pink, rounder cards",
            [
                ("Cream",      "#FBF5F6", "#1E1719"),
                ("Surface",    "#FFFFFF", "#2A2124"),
                ("Blush",      "#F6E9EC", "#352A2E"),
                ("FillHover",  "#F0DDE2", "#3F3237"),
                ("Chocolate",  "#2B1D22", "#F2E6EA"),
                ("Line",       "#F1E3E7", "#3C3035"),
                ("LineStrong", "#E4CDD4", "#4D3F45"),
                ("Muted",      "#7A6269", "#B19FA5"),
                ("Thumb",        "#E3C3CD", "#54434A"),
                ("ThumbHover",   "#CFA2B0", "#66525A"),
                ("ThumbPressed", "#B98596", "#79636C"),
                ("Backdrop",   "#FBF5F6", "#1E1719"),
                ("Sidebar",    "#F7EBEE", "#241B1E"),
            ],
            Mica: false, CardRadius: 22),
    ];
}
