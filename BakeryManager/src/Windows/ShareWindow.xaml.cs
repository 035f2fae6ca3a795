using System.Collections.Specialized;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace BakeryManager.Windows;

/// <summary>
/// Hands a document over for a chat: the message to paste, and the document itself as a picture or a PDF.
/// </summary>
public partial class ShareWindow : Window
{
    private readonly Func<Task<string?>> _savePicture, _savePdf;
    private string? _saved;

    /// <param name="savePicture">Saves the picture of the document and gives its path, or null when it couldn't.</param>
    /// <param name="savePdf">The same for the PDF.</param>
    /// <remarks>Owned and modeless: it is opened from inside a WebView2 event, and a modal loop there
    /// would hold back the WebView2 callbacks that saving the picture and the PDF wait on.</remarks>
    public static void Show(Window owner, string number, string message, Func<Task<string?>> savePicture, Func<Task<string?>> savePdf) =>
        new ShareWindow(number, message, savePicture, savePdf) { Owner = owner }.Show();

    private ShareWindow(string number, string message, Func<Task<string?>> savePicture, Func<Task<string?>> savePdf)
    {
        InitializeComponent();
        Title = "Share " + number;
        Heading.Text = number;
        MessageText.Text = message;
        _savePicture = savePicture;
        _savePdf = savePdf;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(MessageText.Text);
        Ui.Toast("Message copied: paste it into the chat.");
    }

    private void Picture_Click(object sender, RoutedEventArgs e) => Save((Button)sender, _savePicture, "picture");

    private void Pdf_Click(object sender, RoutedEventArgs e) => Save((Button)sender, _savePdf, "PDF");

    /// <summary>Saves the file and puts it on the clipboard as a file, so it pastes into a chat as an attachment.</summary>
    private async void Save(Button button, Func<Task<string?>> save, string what)
    {
        button.IsEnabled = false;
        string? path = await save();
        button.IsEnabled = true;
        if (path == null)
        {
            Ui.Info($"The {what} couldn't be saved. Is the file open in another program?");
            return;
        }
        Clipboard.SetFileDropList(new StringCollection { path });
        _saved = path;
        SavedText.Text = $"The {what} is saved as {Path.GetFileName(path)} and copied: paste it into the chat.";
        SavedBar.Visibility = Visibility.Visible;
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (_saved != null) Ui.OpenExternal(_saved);
    }
}
