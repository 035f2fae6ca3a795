using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using BakeryManager.Data;
using Microsoft.Web.WebView2.Core;
using Path = System.IO.Path;

namespace BakeryManager.Services;

/// Pictures of customers for the panels. Instagram pictures load only on request and are
/// cached on this computer.
/// A customer without an Instagram username gets an initial, on a colour chosen from
/// their name.
public static partial class Avatars
{
    /// The app id sent with the profile request.
    private const string AppId = "YOUR_INSTAGRAM_APP_ID";
    /// <summary>
    /// Four seconds between lookups, so the daily limit of 300 takes at least twenty minutes to
    /// reach.
    /// </summary>
    private static readonly TimeSpan Gap = TimeSpan.FromSeconds(4);
    /// <summary>
    /// A username whose picture was found is not looked up again for thirty days.
    /// </summary>
    private static readonly TimeSpan KeepFound = TimeSpan.FromDays(30);
    /// <summary>
    /// A username with no picture is asked again after a week, sooner than a found one.
    /// </summary>
    private static readonly TimeSpan KeepMissing = TimeSpan.FromDays(7);
    private const int DailyLimit = 300;
    private static readonly string Folder = Path.Combine(LocalFiles.DataFolder, "avatars");
    private static readonly string IndexPath = Path.Combine(Folder, "index.json");
    private static readonly HttpClient Http = new();
    /// Decoded pictures by username; null where there is none on disk.
    private static readonly Dictionary<string, ImageSource?> Images = new(StringComparer.OrdinalIgnoreCase);
    /// When a username was last looked up, and whether a picture was found.
    private record Entry(DateTime CheckedAt, bool Found);
    private static Dictionary<string, Entry>? _index;
    /// <summary>
    /// Usernames waiting for a lookup, in order. Queued holds the same names so a username is never
    /// queued twice.
    /// </summary>
    private static readonly LinkedList<string> Queue = new();
    private static readonly HashSet<string> Queued = new(StringComparer.OrdinalIgnoreCase);
    private static bool _pumping;
    private static DateTime _pausedUntil;
    private static DateTime _countDay = DateTime.Today;
    private static int _lookupsToday;
    /// <summary>
    /// Usernames whose Keep download is running, so a second call for the same one returns at once.
    /// </summary>
    private static readonly HashSet<string> Keeping = new();
    /// <summary>
    /// When a Keep download last failed, by username; it holds back retries for ten minutes.
    /// </summary>
    private static readonly Dictionary<string, DateTime> KeepFailed = new();
    private static CoreWebView2Controller? _browser;

    /// A new picture arrived.
    public static event Action? Updated;

    /// An Instagram username is 1 to 30 characters,
    /// letters, digits, full stops and underscores, and nothing else. Nothing that
    /// is not one of these values may be looked up.
    [GeneratedRegex("^[A-Za-z0-9._]{1,30}$")]
    private static partial Regex HandlePattern();

    /// The contact is where the username is stored; the name rarely is.
    public static string? HandleOf(Customer customer)
    {
        // The contact is tried before the name, so a username in the contact wins.
        foreach (var value in new[] { customer.Contact, customer.Name })
        {
            // A leading @ is allowed in either field, and surrounding spaces are ignored.
            var candidate = value?.Trim().TrimStart('@');
            if (!string.IsNullOrEmpty(candidate) && HandlePattern().IsMatch(candidate))
                return candidate.ToLowerInvariant();
        }
        return null;
    }

    /// A disc at the given size: the customer's picture when there is one, otherwise
    /// an initial on a light background in their colour.
    public static FrameworkElement View(Customer customer, double size)
    {
        var handle = HandleOf(customer);
        // With pictures switched off, a cached picture is not shown either, and the initial is
        // drawn instead.
        if (handle != null && Prefs.Current.InstagramPictures && ImageFor(handle) is { } source)
            return new Ellipse
            {
                Width = size, Height = size,
                Fill = new ImageBrush(source) { Stretch = Stretch.UniformToFill },
                Stroke = (Brush)Application.Current.FindResource("Line"),
                StrokeThickness = size < 24 ? .5 : 1,
            };

        // StableHash is never negative, so the remainder is always a valid index into the labels.
        var colour = OrderColors.Labels[StableHash(customer.Name) % OrderColors.Labels.Length].Hex;
        return new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
            Background = OrderColors.SoftFor(colour),
            Child = new TextBlock
            {
                Text = Initial(customer.Name), FontSize = Math.Max(7, size * .46),
                FontWeight = FontWeights.SemiBold, Foreground = OrderColors.BrushFor(colour),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    private static string Initial(string name)
    {
        // The first letter or digit, skipping spaces and signs; a name without any shows "?".
        var letter = name.FirstOrDefault(char.IsLetterOrDigit);
        return letter == 0 ? "?" : char.ToUpperInvariant(letter).ToString();
    }

    /// A stable hash, so a customer keeps the colour of their initial.
    private static int StableHash(string text)
    {
        var hash = 17;
        // Lower case, so a change in capitals alone does not change the colour.
        foreach (var letter in text.ToLowerInvariant())
            hash = hash * 31 + letter;
        // The remainder lies between -999 and 999, and Math.Abs of it is never negative.
        return Math.Abs(hash % 1000);
    }

    private static ImageSource? ImageFor(string handle)
    {
        // A cached null is also an answer, so a missing file is not checked again until the entry
        // is removed.
        if (Images.TryGetValue(handle, out var cached)) return cached;

        var file = FileFor(handle);
        ImageSource? source = null;
        if (File.Exists(file))
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(file);
                // Decoded at the size it is drawn, or scrolling decodes full-size images ninety times a screen.
                bitmap.DecodePixelWidth = 96;
                // OnLoad reads the whole file now and closes it, so the file can later be
                // overwritten by a new download.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                // Frozen so the image can be shared between panels and threads.
                bitmap.Freeze();
                source = bitmap;
            }
            catch (Exception exception) when (exception is IOException or NotSupportedException or FileFormatException) { }
        // Stored even when null; a new download removes the entry so the picture is read again.
        Images[handle] = source;
        return source;
    }

    private static string FileFor(string handle) => Path.Combine(Folder, handle + ".jpg");

    /// Queues the usernames that were never looked up, or whose last answer is too old.
    public static void Request(IEnumerable<Customer> customers)
    {
        if (!Prefs.Current.InstagramPictures) return;
        LoadIndex();
        foreach (var handle in customers.Select(HandleOf).OfType<string>().Distinct())
        {
            if (Queued.Contains(handle)) continue;
            // A username stays out of the queue while its last answer is still fresh.
            if (_index!.TryGetValue(handle, out var known)
                && DateTime.Now - known.CheckedAt < (known.Found ? KeepFound : KeepMissing)) continue;
            Queued.Add(handle);
            Queue.AddLast(handle);
        }
        // Only one pump runs at a time; a running pump picks up the names added here.
        if (!_pumping && Queue.Count > 0) _ = PumpAsync();
    }

    /// A picture whose address came from elsewhere. It never asks Instagram.
    public static async void Keep(string? handle, string? url)
    {
        handle = handle?.Trim().TrimStart('@').ToLowerInvariant();
        // Only https addresses on Instagram's picture servers.
        if (!Prefs.Current.InstagramPictures || string.IsNullOrEmpty(handle) || !HandlePattern().IsMatch(handle)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
            || !uri.Host.EndsWith(".fbcdn.net", StringComparison.OrdinalIgnoreCase)
            && !uri.Host.EndsWith(".cdninstagram.com", StringComparison.OrdinalIgnoreCase)) return;

        LoadIndex();
        // A picture found within thirty days is already on disk, so there is nothing to fetch.
        if (_index!.TryGetValue(handle, out var known) && known.Found && DateTime.Now - known.CheckedAt < KeepFound) return;
        // A picture that would not save is not retried on every screen drawn.
        if (KeepFailed.TryGetValue(handle, out var failedAt) && DateTime.Now - failedAt < TimeSpan.FromMinutes(10)) return;
        // Add returns false when a download for this username is already running.
        if (!Keeping.Add(handle)) return;

        try
        {
            var bytes = await Http.GetByteArrayAsync(uri);
            Directory.CreateDirectory(Folder);
            await File.WriteAllBytesAsync(FileFor(handle), bytes);
            // Marked as found, so Request does not queue this username for thirty days.
            _index![handle] = new Entry(DateTime.Now, true);
            SaveIndex();
            // Drops the cached image so the next drawing reads the new file.
            Images.Remove(handle);
            KeepFailed.Remove(handle);
            Updated?.Invoke();
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or TaskCanceledException or UnauthorizedAccessException)
        {
            KeepFailed[handle] = DateTime.Now;
        }
        finally { Keeping.Remove(handle); }
    }

    private static async Task PumpAsync()
    {
        _pumping = true;
        try
        {
            while (Queue.Count > 0 && Prefs.Current.InstagramPictures)
            {
                // While paused, the pump stops; a later Request starts it again once the pause is
                // over.
                if (DateTime.Now < _pausedUntil) return;
                // The count resets on the first lookup of a new day.
                if (_countDay != DateTime.Today) { _countDay = DateTime.Today; _lookupsToday = 0; }
                // At the limit the pump stops, and the queue waits for a later Request.
                if (_lookupsToday >= DailyLimit) return;

                var handle = Queue.First!.Value;
                Queue.RemoveFirst();
                // Counted before the lookup, so a lookup that fails still counts toward the day's
                // limit.
                _lookupsToday++;

                var found = await LookUpAsync(handle);
                Queued.Remove(handle);
                if (found == null)
                {
                    // No usable answer. Pause for an hour, and try this username first again.
                    _pausedUntil = DateTime.Now.AddHours(1);
                    // Put back at the front, so it is the first name tried when lookups resume.
                    Queue.AddFirst(handle);
                    Queued.Add(handle);
                    return;
                }
                _index![handle] = new Entry(DateTime.Now, found.Value);
                SaveIndex();
                // Only a found picture changes what is drawn; a missing one keeps the initial.
                if (found.Value) { Images.Remove(handle); Updated?.Invoke(); }

                await Task.Delay(Gap);
            }
        }
        finally { _pumping = false; }
    }

    /// null means stop until later; a result means this username is settled.
    private static async Task<bool?> LookUpAsync(string handle)
    {
        try
        {
            var browser = await BrowserAsync();
            if (browser == null) return null;

            // Asked from inside Instagram's own page, and read back as status|body text.
        var script = "(() => { const x = new XMLHttpRequest();"
            + " x.open('GET', '/api/v1/users/web_profile_info/?username=" + Uri.EscapeDataString(handle) + "', false);"
            + " x.setRequestHeader('X-IG-App-ID', '" + AppId + "');"
            + " x.send(); return x.status + '|' + x.responseText; })()";
        // ExecuteScriptAsync always answers with json encoding of the script's result.
        var answer = JsonSerializer.Deserialize<string>(await browser.ExecuteScriptAsync(script)) ?? "";
        // The status is the text before the first bar; with no bar, or nothing before it, the
        // status is 0.
        var split = answer.IndexOf('|');
        // A status of 0 is not 200 or 404, so the lookups pause.
        var status = split > 0 && int.TryParse(answer[..split], out var code) ? code : 0;

        // Instagram says plainly that the account does not exist.
        if (status == 404) return false;
        // At most 200 characters of the body go into the problem file.
        if (status != 200)
            return Problem($"Instagram answered {status} for {handle}: {answer[(split + 1)..][..Math.Min(200, answer.Length - split - 1)]}");
        // Only the part after the bar is json.
        using var json = JsonDocument.Parse(answer[(split + 1)..]);
        if (!json.RootElement.TryGetProperty("data", out var data)
            || !data.TryGetProperty("user", out var user)
            || user.ValueKind != JsonValueKind.Object)
            return false;
        // The larger picture is preferred; the standard one is used only when the larger one is
        // absent.
        var picture = user.TryGetProperty("profile_pic_url_hd", out var hd) ? hd.GetString()
            : user.TryGetProperty("profile_pic_url", out var standard) ? standard.GetString() : null;
        // No picture address: the account has no picture to keep.
        if (string.IsNullOrEmpty(picture)) return false;

        var bytes = await Http.GetByteArrayAsync(picture);
        Directory.CreateDirectory(Folder);
        await File.WriteAllBytesAsync(FileFor(handle), bytes);
        return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The next lookup starts with a fresh browser.
            _browser?.Close();
            // Cleared so that BrowserAsync makes a new browser for the next lookup.
            _browser = null;
            return Problem($"{handle}: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// The latest problem goes into a file beside the pictures, and the answer is null
    /// so that the lookups pause.
    private static bool? Problem(string what)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "last-problem.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm} {what}");
        }
        catch (IOException) { }
        return null;
    }

    /// One hidden browser for all lookups, opened on Instagram's own address so that
    /// the requests come from Instagram's own page.
    private static async Task<CoreWebView2?> BrowserAsync()
    {
        // Once a browser exists, every lookup reuses it.
        if (_browser != null) return _browser.CoreWebView2;

        IntPtr windowHandle;
        // The window can be activated before the shell has put a handle on it.
        while ((windowHandle = Application.Current.MainWindow is MainWindow window
            ? new System.Windows.Interop.WindowInteropHelper(window).Handle : IntPtr.Zero) == IntPtr.Zero)
            await Task.Delay(1000);
        // Another lookup may have made the browser during the wait above.
        if (_browser != null) return _browser.CoreWebView2;

        _browser = await (await WebViewEnv.Get()).CreateCoreWebView2ControllerAsync(windowHandle);
        // Hidden; it only runs the requests.
        _browser.IsVisible = false;

        // Ready once the first page has loaded.
        var loaded = new TaskCompletionSource<bool>();
        _browser.CoreWebView2.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);

        _browser.CoreWebView2.Navigate("https://www.instagram.com/robots.txt");
        if (await loaded.Task) return _browser.CoreWebView2;
        // A failed first page gives null, and the lookups pause; the next lookup starts with a
        // fresh browser.
        _browser.Close();
        _browser = null;
        return null;
    }

    /// The index itself never refuses to start. It is a file this program writes; if it cannot be read the
    /// answer is to ask again, and the pictures on disk are the thing that is cached.
    private static void LoadIndex()
    {
        // Read from disk once; after that the dictionary in memory is the one used.
        if (_index != null) return;
        try { _index = File.Exists(IndexPath) ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(IndexPath)) ?? [] : []; }
        catch (JsonException) { _index = []; }
        // Copied with a comparer that ignores case, because the deserialized dictionary compares
        // case as it stands.
        _index = new(_index, StringComparer.OrdinalIgnoreCase);
        ForgetSharedPictures();
    }

    /// Pictures with identical contents are placeholders, not photographs. ForgetSharedPictures
    /// deletes them and returns their usernames to "not looked up".
    private static void ForgetSharedPictures()
    {
        if (!Directory.Exists(Folder)) return;
        // Files are grouped by the SHA-256 of their contents. A file that cannot be read is
        // grouped by its own path, so it stays alone and is kept.
        var forgotten = Directory.GetFiles(Folder, "*.jpg")
            .GroupBy(file => { try { return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(file))); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return file; } })
            // One picture among many is a real photograph; only the identical ones are the placeholder.
            .Where(group => group.Count() > 1).SelectMany(group => group).ToList();
        if (forgotten.Count == 0) return;
        foreach (var file in forgotten)
        {
            // A file that cannot be deleted keeps its index entry, so it is not looked up again
            // while the file remains.
            try { File.Delete(file); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            // Without an entry the username counts as never looked up, and the next Request queues
            // it.
            _index!.Remove(Path.GetFileNameWithoutExtension(file));
        }
        SaveIndex();
        Logs.Note($"Forgot {forgotten.Count} customer pictures that were all the same picture.");
    }

    private static void SaveIndex()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(IndexPath, JsonSerializer.Serialize(_index));
    }
}
