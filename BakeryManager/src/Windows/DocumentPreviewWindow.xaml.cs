/*
 * Previews HTML in a WebView2 control. The constructor writes the HTML to a uniquely named temp
 * file that is deleted when the window closes. On Loaded it starts WebView2 with the environment
 * from WebViewEnv.Get and then navigates to the file. Print and PDF do nothing until CoreWebView2
 * exists.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BakeryManager.Windows;

/// Shows a document as it will be printed, and lets it be printed or saved as a PDF.
public partial class DocumentPreviewWindow : Window
{
    private readonly string _fileName;
    private readonly string _tempFile;

    public DocumentPreviewWindow(string html, string fileName)
    {
        InitializeComponent();
        // Characters that are invalid in file names are removed for the default PDF name, so
        // "Invoice 12/3" becomes "Invoice 123". The title keeps the name as given.
        _fileName = string.Concat(fileName.Split(Path.GetInvalidFileNameChars()));
        Title = Heading.Text = fileName;

        var folder = Path.Combine(Path.GetTempPath(), "BakeryManager");
        Directory.CreateDirectory(folder);
        // A GUID name keeps previews that are open at once from sharing a file.
        _tempFile = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".html");
        File.WriteAllText(_tempFile, html);
        // An IOException from deleting the file is ignored, so closing the window never fails on
        // it.
        Closed += (_, _) => { try { File.Delete(_tempFile); } catch (IOException) { } };
        Loaded += async (_, _) => { await Web.EnsureCoreWebView2Async(await WebViewEnv.Get()); Web.CoreWebView2.Navigate(new Uri(_tempFile).AbsoluteUri); };
    }

    private void Print_Click(object sender, RoutedEventArgs e) => Web.CoreWebView2?.ShowPrintUI();

    private async void Pdf_Click(object sender, RoutedEventArgs e)
    {
        var core = Web.CoreWebView2;
        if (core == null) return;
        var dialog = new SaveFileDialog { FileName = _fileName + ".pdf", Filter = "PDF file|*.pdf", InitialDirectory = DocumentWindow.DocumentsFolder };
        if (dialog.ShowDialog(this) != true) return;
        var settings = core.Environment.CreatePrintSettings();
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        // PrintToPdfAsync returns false when the file can't be written. Backgrounds are printed,
        // and the header and footer are left out.
        if (await core.PrintToPdfAsync(dialog.FileName, settings)) Ui.OpenExternal(dialog.FileName);
        else Ui.Info("The PDF couldn't be saved. Is the file open in another program?");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
