using BakeryManager.Data;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;

namespace BakeryManager.Services;

/// <summary>Reads what was paid off a bank-transfer slip picture, with the OCR Windows has built in.</summary>
public static class SlipReader
{
    /// <summary>The amount on the slip; null when the picture can't be read, nothing on it looks like an
    /// amount, or Windows has no OCR for the user's languages.</summary>
    public static async Task<SlipText.Amount?> ReadAsync(string path)
    {
        if (OcrEngine.TryCreateFromUserProfileLanguages() is not { } engine) return null;
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            using var stream = await file.OpenAsync(FileAccessMode.Read);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            using var bitmap = await decoder.GetSoftwareBitmapAsync();
            var result = await engine.RecognizeAsync(bitmap);
            return SlipText.AmountIn(result.Lines.Select(l => l.Text).ToList());
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }
}
