using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using BakeryManager.Data;
using BakeryManager.Windows;

namespace BakeryManager.Services;

/// <summary>
/// Cake pictures (and the bakery logo), held on the server in pictures/.
///
/// A picture goes up from the cake form and comes down automatically when
/// a quote or an order opens, so "is there a picture for this cake?" is the
/// same question asked the same way in both places. The name it comes back
/// as is what quotes.cakePicture and orders.cakePicture store, which is
/// what the toolbar print button uses to find it again.
///
/// The two apps share that folder and the browser app shows its pictures
/// from the same URL. A file name looks easy to forge, so every name the
/// server returns -- or the browser app sends back -- is held to the shape
/// the server itself generates before anything is done with it.
/// </summary>
public static class Pictures
{
    /// <summary>
    /// Lowercase with a leading dot, the same form IsPicture compares Path.GetExtension against
    /// after ToLowerInvariant.
    /// </summary>
    public static readonly string[] Extensions =
        [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp"];

    /// <summary>
    /// The file dialog filter for the picture extensions above.
    /// </summary>
    public const string FileFilter = "Pictures|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp";

    /// <summary>
    /// True if the file's extension is one of the picture extensions above.
    /// </summary>
    public static bool IsPicture(string path)
    
        => Extensions.Contains(System.IO.Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// Anything bigger than this gets scaled down before it is uploaded.
    /// Most phone photos are 4-5 MB, and nobody needs the original
    /// twelve-megapixel file just to stick it onto a cake order.
    /// </summary>
    private const long ShrinkAbove = 3 * 1024 * 1024;
    /// <summary>
    /// Longest side in pixels after shrinking; a 4000x3000 photo comes out 2400x1800, with the
    /// shorter side scaled in proportion.
    /// </summary>
    private const int ShrinkTo = 2400;

    #region Getting a picture onto the server

    /// <summary>
    /// Upload a file this PC already has -- the Browse button, pasted
    /// clipboard data and dropped files all end up here. If it's a big photo
    /// it's scaled down first, and the name the server gives it is checked.
    /// </summary>
    public static string ImportFile(string source)
    {
        // The whole file is read first so a photo under ShrinkAbove goes up byte for byte without
        // being decoded at all.
        var bytes = File.ReadAllBytes(source);
        var type = ContentType(source);

        // Size alone triggers the attempt; Shrink itself still returns null for a large file whose
        // pixels are already within ShrinkTo, and then the original is sent.
        if (bytes.Length > ShrinkAbove)
        {
            var smaller = Shrink(source);
            if (smaller is not null)
            {
                // Shrink always re-encodes as JPEG, so the content type has to follow it, whatever
                // the source extension was.
                bytes = smaller;
                type = "image/jpeg";
            }
        }

        return Upload(bytes, type);
    }

    /// <summary>
    /// From png clipboard
    /// </summary>
    public static string ImportPng(Stream png)
    {
        using var buffer = new MemoryStream();
        png.CopyTo(buffer);
        return Upload(buffer.ToArray(), "image/png");
    }

    /// <summary>
    /// From a bitmap the photo is already decoded in (the clipboard comes
    /// as one)
    /// </summary>
    public static string ImportBitmap(BitmapSource bitmap)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var buffer = new MemoryStream();
        encoder.Save(buffer);
        return Upload(buffer.ToArray(), "image/png");
    }

    /// <summary>
    /// A logo is easier to let in than a cake photo: the whole point of one
    /// is to appear on every invoice, so a small one is exactly right and
    /// nothing needs shrinking. It does not come through Shrink for the same
    /// reason it is sent at its proper size rather than a thumbnail.
    /// </summary>
    public static string ImportLogo(string source)
        => Upload(File.ReadAllBytes(source), ContentType(source), logo: true);

    private static string Upload(byte[] bytes, string contentType, bool logo = false)
    {
        // The logo flag only changes the query string; the returned name goes through the same
        // IsValidName check as any cake photo.
        var name = Api.Upload(logo ? "api/pictures?logo=1" : "api/pictures", bytes, contentType);
        if (!IsValidName(name))
            throw new ApiException("The server gave the picture an unexpected name, so it wasn't kept.", null);

        // Keep what was just sent, so opening it is instant rather than a
        // second download of a file we already have in hand. The name is
        // whatever the server kept, not a guess, for the reason on Path.
        Directory.CreateDirectory(LocalFiles.PictureCache);
        // Written only after IsValidName passed, so the name cannot carry a directory part out of
        // the cache folder.
        File.WriteAllBytes(System.IO.Path.Combine(LocalFiles.PictureCache, name), bytes);
        return name;
    }

    /// <summary>
    /// The shape the server gives every name it stores, and the only shape
    /// this app will use to build a path out of one. A name controls
    /// where the file is written, so the server's own test is repeated rather
    /// than only the extension being checked.
    /// </summary>
    public static bool IsValidName(string? name)
        => name is not null && System.Text.RegularExpressions.Regex.IsMatch(name, @"^[A-Za-z0-9-]{1,80}\.(jpg|jpeg|png|gif|webp|bmp)$");

    /// <summary>
    /// Where an already-downloaded picture is, if it is one
    /// </summary>
    public static string? CachedPath(string name)
    {
        // Checked before Combine: a name that fails the pattern never becomes a path, and the
        // caller gets null as if it were simply not cached.
        if (!IsValidName(name)) return null;
        var path = System.IO.Path.Combine(LocalFiles.PictureCache, name);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// The local copy of a picture, downloading it on first use.
    /// A file never changes once it has a name (a new picture is a new name),
    /// so anything in the cache is good as-is. Returns null when there is
    /// nothing to show: no name, bad network, the server rejected it, or it was
    /// removed -- the caller shows an empty place instead of failing.
    /// </summary>
    public static string? Path(string? name)
    {
        if (!IsValidName(name)) return null;

        var local = System.IO.Path.Combine(LocalFiles.PictureCache, name!);
        if (File.Exists(local)) return local;

        try
        {
            Directory.CreateDirectory(LocalFiles.PictureCache);
            // A unique .part name per download, so two threads fetching the same picture never
            // write into the same file, and a half-finished download is never seen under the real
            // name.
            var temp = $"{local}.{Guid.NewGuid():N}.part";
            Api.Download($"api/pictures/{Uri.EscapeDataString(name!)}", temp);
            try
            {
                // The move happens only once the download is complete, so anything that finds the
                // real name finds a whole file.
                File.Move(temp, local, overwrite: true);
            }
            catch (IOException) when (File.Exists(local))
            {
                // Reached only when the move failed and the real file now exists; that copy is
                // kept and this one dropped, since a name's contents never change.
                File.Delete(temp); // someone else got there first
            }
            return local;
        }
        catch (Exception e) when (e is ApiException or IOException or UnauthorizedAccessException)
        {
            // Every expected failure becomes null so FetchAsync and the forms just show an empty
            // place; any other exception type still propagates.
            return null;
        }
    }

    /// <summary>
    /// Download pictures we don't have, in the background.
    /// Called with the pictures a window or document is about to show, so a picture is on disk by the time a form opens the way
    /// opening one for a cake already on screen is instant.
    /// </summary>
    public static Task FetchAsync(IEnumerable<string?> names)
    {
        // Invalid names and cached ones are dropped before Distinct, so an empty or all-cached
        // list starts no background task.
        var missing = names.Where(n => IsValidName(n) && CachedPath(n!) is null)
                           .Distinct()
                           .ToList();
        return missing.Count == 0 ? Task.CompletedTask : Task.Run(() =>
        {
            // Sequential on one pool thread; Path swallows the expected failures, so one bad
            // picture does not stop the rest.
            foreach (var name in missing) Path(name); // a failure just leaves it missing
        });
    }

    #endregion

    #region Preparing one

    /// <summary>
    /// Scale a large photo down before it is sent.
    ///
    /// It is decoded at its own size and then again with
    /// DecodePixelWidth/Height, which asks the JPEG decoder for a scaled
    /// image rather than decoding the full thing and resizing it. That
    /// matters: decoding a 12 MP photo the plain way is a noticeable pause,
    /// and for a PNG it has to inflate the whole image. The decode-size path
    /// works on JPEGs outright and gives back a much smaller result for
    /// everything else.
    ///
    /// Returns null when the original is already the right size or cannot be
    /// decoded at all, in which case the caller sends the original.
    /// </summary>
    private static byte[]? Shrink(string path)
    {
        try
        {
            // DelayCreation with OnDemand reads only enough to learn the pixel size, not the whole
            // image.
            var original = BitmapFrame.Create(
                new Uri(path),
                BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.OnDemand);

            // Both sides within ShrinkTo means re-encoding would only lose quality, so the caller
            // sends the original.
            if (original.PixelWidth <= ShrinkTo && original.PixelHeight <= ShrinkTo)
                return null;

            var decoded = new BitmapImage();
            decoded.BeginInit();
            decoded.UriSource = new Uri(path);

            // only one dimension is asked for: the decoder keeps the proportions,
            // so naming both risks squashing an already-small second value.
            if (original.PixelWidth >= original.PixelHeight)
                decoded.DecodePixelWidth = ShrinkTo;
            else
                decoded.DecodePixelHeight = ShrinkTo;

            // Without OnLoad the decoder may keep the source file open after EndInit.
            decoded.CacheOption = BitmapCacheOption.OnLoad; // let go of the source file
            decoded.EndInit();

            // JPEG, not the encoding the camera used: PNG would keep twelve
            // megapixels' worth of pixels and make this pointless.
            var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
            encoder.Frames.Add(BitmapFrame.Create(decoded));

            using var buffer = new MemoryStream();
            encoder.Save(buffer);
            return buffer.ToArray();
        }
        catch (Exception e) when (e is IOException or NotSupportedException or FileFormatException)
        {
            // Any decode failure falls back to sending the unshrunk original rather than refusing
            // the upload.
            return null;
        }
    }


    /// <summary>
    /// Anything unlisted, including .jpg and .jpeg, is reported as image/jpeg.
    /// </summary>
    private static string ContentType(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        _ => "image/jpeg",
    };

    #endregion

    #region For pasting and dragging

    /// <summary>
    /// The pictures on an IDataObject -- a dragged file, a copied photo, or
    /// both -- uploaded, with the name each one came back as.
    ///
    /// A file that isn't a picture is skipped rather than refused: dragging a
    /// folder across should pick up its pictures, not fail on a PDF.
    /// </summary>
    public static List<string> ImportFrom(System.Windows.IDataObject data)
    {
        if (data.GetDataPresent(System.Windows.DataFormats.FileDrop)
            && data.GetData(System.Windows.DataFormats.FileDrop) is string[] paths)
        {
            // Each picture is uploaded in turn; an exception from one upload ends the whole call,
            // and pictures already uploaded are not returned.
            // A file drop returns here even when no file was a picture, so clipboard formats on
            // the same data object are never tried then.
            return paths.Where(IsPicture)
                .Select(ImportFile)
                .ToList();
        }

        // The clipboard usually carries several versions of the same copied
        // data -- PNG, the windows bitmap, a couple of formats for other
        // apps -- and they are the same picture, so only one is used. PNG
        // first because it keeps what was copied; the windows bitmap loses
        // the transparency.
        if (data.GetDataPresent("PNG")
            && data.GetData("PNG") is MemoryStream png)
            return [ImportPng(png)];

        // Only reached when there is no PNG stream; this copy may lose the transparency.
        if (data.GetDataPresent(System.Windows.DataFormats.Bitmap)
            && data.GetData(System.Windows.DataFormats.Bitmap) is BitmapSource bitmap)
            return [ImportBitmap(bitmap)];

        // An empty list means nothing was importable; it is not an error.
        return [];
    }

    #endregion


    #region For showing and printing

    /// <summary>
    /// A small, frozen copy of a picture for showing on screen.
    /// DecodePixelWidth - decodes the image at a lower resolution, so only
    ///                    that many pixels are held in memory; it is a memory
    ///                    saving, not a display resize.
    ///
    /// CacheOption.OnLoad - reads the file completely while loading, so the
    ///                      file is not kept open or locked afterwards.
    ///
    /// Returns null when there is no path or the file can't be decoded.
    /// </summary>
    public static BitmapImage? Thumbnail(string path, int width)
    {
        BitmapImage img;
        // Callers may pass null despite the non-nullable parameter, so this is checked before new
        // Uri would throw.
        if (path is null) return null;
        try
        {
            img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(path);
            img.DecodePixelWidth = width;               // Controls the decoded image size in memory.
            img.CacheOption = BitmapCacheOption.OnLoad; // let go of the file
            img.EndInit();
            // Frozen so the image can be handed to the UI thread from a background thread.
            img.Freeze();
            return img;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or FileFormatException or UriFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Send a picture to the default printer, with no dialogs.
    ///
    /// "print" is what right-clicking a picture in Explorer offers, and it
    /// uses whatever viewer is registered for the file -- so JPEG, PNG, GIF
    /// and BMP all go through the same path, where doing it by hand would
    /// mean a different method for each of those. The app stays open and the
    /// printer shows up in the list a second or two later, which is as close
    /// to "immediate" as Windows gets.
    ///
    /// When the file can't be printed at all it is opened instead, so it can
    /// still be printed from the viewer.
    /// </summary>
    public static void Print(string path)
    {
        try
        {
            // UseShellExecute is required for a Verb; without it Process.Start ignores the verb
            // and tries to run the file.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true, Verb = "print" });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // no handler printed it: open it instead so it can still be printed
            Ui.OpenExternal(path);
            // Also reached when no viewer is registered for "print", so the file is opened and the
            // user is told to print it from there.
            Ui.Info("Windows couldn't print this picture directly, so it's been opened instead. Print it from there.");
        }
    }

    /// <summary>
    /// Shared by SmallDataUri (keys "path|width") and DataUri (keys are bare paths), so the two
    /// never collide. Entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, string> UriCache = [];

    /// <summary>
    /// A small inline copy of a picture for the point-of-sale print.
    ///
    /// A data: URI rather than a URL or a local file: the receipt printer's
    /// renderer follows neither a Chrome extension URL nor file://, and serving
    /// the picture from here would mean another exception to every extension's
    /// CSP. 600 px and a quality-85 JPEG is ~30 KB, which for one line on a
    /// receipt is nothing; the original is ~27 MP and would have made the page
    /// enormous. The cake's own form is a separate concern and still shows the
    /// picture at full size.
    /// </summary>
    public static string? SmallDataUri(string? path, int width = 600)
    {
        if (path is null)
            return null;

        // Width is part of the key because the same file at 600 and at 300 px gives two different
        // URIs.
        var key = $"{path}|{width}";

        // The lock is not held while encoding, so two callers may both build the same URI; the
        // second write just replaces an equal value.
        lock (UriCache)
            if (UriCache.TryGetValue(key, out var cached))
                return cached;

        var uri = MakeSmallDataUri(path, width);

        // A null result is cached too, so a picture that failed to decode is not retried for that
        // path and width.
        lock (UriCache)
            UriCache[key] = uri;

        return uri;
    }

    private static string? MakeSmallDataUri(string path, int width)
    {
        // Thumbnail already decodes at a reduced size and brings up the existing image bitmap pipeline.
        var img = Thumbnail(path, width);
        if (img is null)
            return null;

        // Re-encoded as JPEG whatever the source format, which matches the fixed image/jpeg prefix
        // below.
        var enc = new JpegBitmapEncoder { QualityLevel = 85 };
        enc.Frames.Add(BitmapFrame.Create(img));

        using var ms = new MemoryStream();
        enc.Save(ms);
        return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// The bakery logo, as a local file for the report emails.
    ///
    /// This used to read a picture that was embedded inside the database file
    /// itself. The name is all the order and quote now carry, so it comes from
    /// the same cache as every other picture in the app.
    /// </summary>
    public static string? LogoFile(string? logoName)
        => Path(logoName);


    public static string? DataUri(string path)
    {
        lock (UriCache)
            if (UriCache.TryGetValue(path, out var cached) && cached is not null)
                return cached;

        if (!File.Exists(path))
            return null;

        // The whole file at full size, with the type guessed from its extension, unlike
        // SmallDataUri which shrinks and re-encodes.
        var uri = "data:" + ContentType(path) + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path));

        lock (UriCache)
            UriCache[path] = uri;

        return uri;
    }

    #endregion
}
