/*
 * Shows one order's pictures of a single kind, oldest first, in a modal window with previous and
 * next buttons and arrow keys that wrap around. Show filters and sorts the images and opens the
 * window only when at least one exists, which the constructor relies on when it reads pictures[0].
 * _index is the shared state: Move changes it, then ShowCurrent rebuilds the title, subheading and
 * image from it, and the print and open buttons act on the file at that index.
 */
using BakeryManager.Data;
using BakeryManager.Services;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace BakeryManager.Windows;

/// <summary>
/// The cake pictures and the slips saved with an order, one at a time and as large as the window
/// allows.
/// </summary>
public partial class PictureViewerWindow : Window
{
    private readonly List<OrderImage> _pictures;
    private readonly string _customer;
    private int _index;

    /// <summary>All of an order's pictures of this kind.</summary>
    public static void Show(Window owner, Order order, ImageKind kind)
    {
        var pictures = order.Images.Where(i => i.Kind == kind).OrderBy(i => i.AddedAt).ToList();
        if (pictures.Count == 0) return; // nothing to show, so nothing to open
        new PictureViewerWindow(pictures, order.Customer.Name) { Owner = owner }.ShowDialog();
    }

    private PictureViewerWindow(List<OrderImage> pictures, string customer)
    {
        InitializeComponent();
        _pictures = pictures;
        _customer = customer;
        bool many = pictures.Count > 1;
        PrevButton.Visibility = NextButton.Visibility = many ? Visibility.Visible : Visibility.Collapsed;
        // Every picture shares one kind because Show filtered them, so checking the first decides
        // the button for the whole set.
        PrintButton.Visibility = pictures[0].Kind == ImageKind.Print ? Visibility.Visible : Visibility.Collapsed;
        ShowCurrent();
    }

    private OrderImage Current => _pictures[_index];
    private string? CurrentPath => Pictures.Path(Current.FileName);

    private void ShowCurrent()
    {
        string kind = Current.Kind switch
        {
            ImageKind.Print => "Print picture",
            ImageKind.Slip => "Payment slip",
            ImageKind.Other => "Other picture",
            ImageKind.Finished => "Finished cake",
            _ => "Reference"
        };
        Title = kind + " for " + _customer;
        Heading.Text = kind + " for " + _customer;
        // Null and blank parts are dropped before joining, so a lone picture without a note gets
        // an empty subheading and one with only a note shows just the note.
        SubHeading.Text = string.Join("  ·  ", new[]
        {
            _pictures.Count > 1 ? $"Picture {_index + 1} of {_pictures.Count}" : null,
            Current.Note
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

        try
        {
            // A null path is turned into an IOException so it takes the same catch branch as an
            // unreadable file, showing the Missing placeholder instead of an image.
            string path = CurrentPath ?? throw new IOException("Picture not available");
            // Load with the file left open only while reading, so it can be replaced or removed
            // afterwards, and so switching pictures doesn't pile handles up.
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            Picture.Source = bitmap;
            Missing.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException)
        {
            Picture.Source = null;
            Missing.Visibility = Visibility.Visible;
        }
        Motion.Rise(Picture, 8, 260);
    }

    private void Move(int by)
    {
        // With one picture the buttons are hidden but the arrow keys still reach here, so this
        // return leaves the index and display unchanged.
        if (_pictures.Count < 2) return;
        // Adding Count before the modulo keeps the result non-negative when stepping back from the
        // first picture: with 3 pictures and _index 0, (0 - 1 + 3) % 3 gives 2, the last one.
        _index = (_index + by + _pictures.Count) % _pictures.Count;
        ShowCurrent();
    }

    private void Prev_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void Next_Click(object sender, RoutedEventArgs e) => Move(1);

    // Arrow keys move between pictures.
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Marking the key handled stops the arrow press from being routed on to other handlers
            // once it has moved the picture.
            case Key.Left: Move(-1); e.Handled = true; break;
            case Key.Right: Move(1); e.Handled = true; break;
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the current picture's file can't be found, the same case that shows
        // the Missing placeholder.
        if (CurrentPath is { } path) Pictures.Print(path);
    }

    private void OpenExternal_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentPath is { } path) Ui.OpenExternal(path);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
