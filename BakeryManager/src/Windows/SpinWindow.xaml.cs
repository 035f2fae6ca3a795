using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Text.Json;
using BakeryManager.Data;
using BakeryManager.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace BakeryManager.Windows;

// The giveaway drawing. The wheel runs in the page; this asks the server for the draw and tells the page who won.
// The page records the spin and sends the recording back as a data URL to save.
public partial class SpinWindow : Window {
    // One segment of the wheel, weighted by the entrant's number of entries.
    public record Entrant(int CustomerId, string Name, int Entries);

    readonly Giveaway _giveaway;
    readonly List<Entrant> _entrants;
    bool _landed;

    public Giveaway? Drawn { get; private set; }

    // Run the drawing. Returns the drawn giveaway, or null if the window was closed with no winner drawn yet.
    public static Giveaway? Spin(Giveaway giveaway, IEnumerable<Entrant> entrants, Window? owner) {
        var window = new SpinWindow(giveaway, entrants) { Owner = owner };
        window.ShowDialog();
        return window.Drawn;
    }

    SpinWindow(Giveaway giveaway, IEnumerable<Entrant> entrants) {
        InitializeComponent();
        _giveaway = giveaway;
        // Shuffled once here; segment indexes sent to the page refer to this order, so the list is
        // never reordered later.
        _entrants = entrants.OrderBy(x => Random.Shared.Next()).ToList();
        Title = giveaway.Name + ": spin the wheel";
        Closing += (_, e) => {
            // Closing is allowed before any draw or after the page reports the wheel has landed;
            // only mid-spin after a draw asks first.
            if (Drawn != null && !_landed && !Ui.Confirm("The winner has been drawn and the wheel is still spinning. Close anyway?"))
                e.Cancel = true;
        };
        Loaded += async (_, _) => {
            // The shared environment is awaited before the page loads, so messages can only arrive
            // once the handler is attached.
            await Web.EnsureCoreWebView2Async(await WebViewEnv.Get());
            Web.CoreWebView2.WebMessageReceived += Message;
            Web.CoreWebView2.Navigate(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "spin.html")).AbsoluteUri);
        };
    }

    void Send(object message) => Web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message, ApiJson.Options));

    void Message(object? sender, CoreWebView2WebMessageReceivedEventArgs e) {
        using var doc = JsonDocument.Parse(e.WebMessageAsJson);
        var root = doc.RootElement;
        switch (root.GetProperty("type").GetString()) {
            case "ready": {
                var logo = Pictures.CachedPath(Prefs.Current.LogoPath);
                var logoUri = logo != null ? Pictures.DataUri(logo) : null;
                Send(new {
                    type = "start", name = _giveaway.Name, prize = _giveaway.Prize, business = Prefs.Current.BusinessName,
                    theme = Theme.Current.Main, logo = logoUri,
                    entrants = _entrants.Select(x => new { name = x.Name, entries = x.Entries })
                });
                break;
            }
            case "spin":
                // On a failed draw, Drawn keeps its earlier value and the page is told the error,
                // so it can offer another spin.
                try { Drawn = Api.Post<Giveaway>($"api/giveaways/{_giveaway.Id}/draw"); }
                catch (ApiException ex) { Send(new { type = "error", message = ex.Message }); return; }
                var winnerCustomerId = Drawn.WinnerOrderId is int orderId ? Store.Find(orderId)?.CustomerId : null;
                // A null winner matches no entrant, so it always falls into the add-a-segment
                // branch.
                var index = _entrants.FindIndex(x => x.CustomerId == winnerCustomerId);
                if (index < 0) {
                    // The winner has no segment on the wheel: add one and send the page the new list.
                    _entrants.Add(new Entrant(winnerCustomerId ?? 0, Drawn.WinnerName ?? "", 1));
                    Send(new { type = "winner", index = -1, name = Drawn.WinnerName, entrants = _entrants.Select(x => new { name = x.Name, entries = x.Entries }) });
                } else Send(new { type = "winner", index, name = _entrants[index].Name });
                break;
            case "landed":
                // Set only when the page says so; until then, closing after a draw needs
                // confirmation.
                _landed = true;
                break;
            case "video":
                SaveVideo(root.GetProperty("data").GetString()!, root.GetProperty("ext").GetString()!);
                break;
        }
    }

    // Offer to save what the page recorded.
    async void SaveVideo(string dataUrl, string extension) {
        var dialog = new SaveFileDialog {
            FileName = string.Concat((_giveaway.Name + " winner").Split(Path.GetInvalidFileNameChars())) + "." + extension,
            Filter = "Video|*." + extension,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
        };
        if (dialog.ShowDialog(this) != true) return;
        // The payload starts after the first comma of the data URL; with no comma, IndexOf gives
        // -1 and the whole string is decoded.
        var recording = Convert.FromBase64String(dataUrl[(dataUrl.IndexOf(',') + 1)..]);
        Send(new { type = "saved", message = "Saving…" });
        // Only an mp4 recording is transcoded; other formats, or a failed transcode, are written
        // as the page recorded them. A file that can't be written is told to the page.
        try {
            if (extension != "mp4" || !await StandardMp4Async(recording, dialog.FileName))
                File.WriteAllBytes(dialog.FileName, recording);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            Send(new { type = "saved", message = "Not saved: " + ex.Message });
            return;
        }
        Send(new { type = "saved", message = "Saved " + Path.GetFileName(dialog.FileName) + "." });
        Ui.OpenExternal(Path.GetDirectoryName(dialog.FileName)!);
    }

    // Transcode the recording to H.264 at 8 Mbit/s, so the file plays everywhere. The WinRT transcoder works on files,
    // so the recording goes through a temp file first; on failure the caller saves the recording as it is.
    static async Task<bool> StandardMp4Async(byte[] recording, string path) {
        // A unique name per call, so two saves never share a scratch file.
        var scratch = Path.Combine(Path.GetTempPath(), $"bakery-spin-{Guid.NewGuid():N}.mp4");
        try {
            await File.WriteAllBytesAsync(scratch, recording);
            var source = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(scratch);
            var folder = await global::Windows.Storage.StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(path)!);
            var target = await folder.CreateFileAsync(Path.GetFileName(path), global::Windows.Storage.CreationCollisionOption.ReplaceExisting);
            var profile = global::Windows.Media.MediaProperties.MediaEncodingProfile.CreateMp4(global::Windows.Media.MediaProperties.VideoEncodingQuality.HD1080p);
            // A square 1080×1080 frame; the HD1080p preset is only used as the starting profile,
            // so its width and height are overridden here.
            profile.Video.Width = profile.Video.Height = 1080;
            profile.Video.Bitrate = 8_000_000;
            // No audio stream is encoded, so the saved MP4 is always silent.
            profile.Audio = null;
            var prepared = await new global::Windows.Media.Transcoding.MediaTranscoder().PrepareFileTranscodeAsync(source, target, profile);
            if (!prepared.CanTranscode) return false;
            await prepared.TranscodeAsync();
            // A zero-length target counts as a failure, so the caller writes the raw recording
            // over it instead.
            return new FileInfo(path).Length > 0;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return false; }
        finally {
            try { File.Delete(scratch); }
            catch (IOException) { /* Still in use; it stays in the temp folder. */ }
        }
    }
}
