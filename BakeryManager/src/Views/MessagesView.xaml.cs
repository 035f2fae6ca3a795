using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using BakeryManager.Data;
using BakeryManager.Services;
using BakeryManager.Windows;

namespace BakeryManager.Views;

/// <summary>
/// The chat sites inside the app (Instagram's inbox unless this PC lists others), with the unread count for the
/// menu and one click from the chat on show to a new order. Not refreshed by the main window: the page keeps
/// itself up to date.
/// </summary>
public partial class MessagesView : UserControl
{
    private const string Inbox = "https://www.instagram.com/direct/inbox/";

    /// <summary>
    /// The username, name and picture of the chat on show, from the profile link in its header: the first link
    /// in the page's main part that goes to a profile ("/username/").
    /// </summary>
    private const string ChatHeaderScript = """
        (() => {
          const main = document.querySelector('main, [role="main"]');
          if (!main) return null;
          const links = [...main.querySelectorAll('a[href]')].filter(a =>
            /^\/[A-Za-z0-9._]+\/?$/.test(a.getAttribute('href')) && !/^\/(explore|reels)\/?$/.test(a.getAttribute('href')));
          if (links.length === 0) return null;
          const href = links[0].getAttribute('href');
          const same = links.filter(a => a.getAttribute('href') === href);
          const name = same.map(a => a.innerText.trim().split('\n')[0].trim()).find(t => t) || '';
          const img = same.map(a => a.querySelector('img')).find(i => i);
          return { handle: href.split('/').join(''), name: name, picture: img ? img.src : null };
        })()
        """;

    /// <summary>The number the site shows in its page title, "(3) Instagram", or 0; whenever the title changes.</summary>
    public static event Action<int>? UnreadChanged;

    /// <summary>
    /// The main window builds this screen once; OpenChat reaches it here. A chat asked for before the page is
    /// ready waits in _pending.
    /// </summary>
    private static MessagesView? _view;
    private static string? _pending;

    private readonly List<Uri> _sites;

    /// <summary>The chat on show, written as quick add reads it: "@handle · Display Name".</summary>
    private string? _chat;

    /// <summary>Counts the page's changes of address, so a read still waiting for an older one gives up.</summary>
    private int _reading;

    public MessagesView()
    {
        InitializeComponent();
        _view = this;

        // One address a line; Instagram's inbox when none is listed.
        _sites = (Prefs.Current.MessagesSites ?? "").Split('\n')
            .Select(line => Uri.TryCreate(line.Trim(), UriKind.Absolute, out var uri) ? uri : null)
            .OfType<Uri>().ToList();
        if (_sites.Count == 0) _sites.Add(new Uri(Inbox));
        if (_sites.Count > 1)
        {
            foreach (var site in _sites)
            {
                var button = new Button
                {
                    Content = site.Host.StartsWith("www.") ? site.Host[4..] : site.Host,
                    ToolTip = site.AbsoluteUri,
                    Margin = new Thickness(0, 0, 8, 0),
                };
                button.Click += (_, _) => Web.CoreWebView2?.Navigate(site.AbsoluteUri);
                SiteButtons.Children.Add(button);
            }
        }

        Loaded += async (_, _) =>
        {
            await Web.EnsureCoreWebView2Async(await WebViewEnv.Get());
            var core = Web.CoreWebView2;
            core.DocumentTitleChanged += (_, _) => UnreadChanged?.Invoke(Unread(core.DocumentTitle));
            // Instagram moves between chats without loading a new page, which changes the address all the same.
            core.SourceChanged += (_, _) => ReadChat();
            // A link that would open a window of its own goes to the browser instead.
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                Ui.OpenWebLink(e.Uri);
            };
            core.Navigate(_pending ?? _sites[0].AbsoluteUri);
            _pending = null;
        };

        // The main window drops this screen when the Messages tab is switched off; the page is closed then, so
        // it stops asking the site for news. Closing the main window unloads it too, but leaves it in place.
        Unloaded += (_, _) =>
        {
            if (Parent != null) return;
            _reading++;
            if (_view == this) _view = null;
            Web.Dispose();
        };
    }

    /// <summary>
    /// Shows the Messages screen with the chat with this Instagram username, or the inbox when there is none.
    /// With the Messages tab switched off the chat opens in the browser.
    /// </summary>
    public static void OpenChat(string? handle)
    {
        var username = handle?.Trim().TrimStart('@');
        var address = string.IsNullOrEmpty(username) ? Inbox : "https://ig.me/m/" + Uri.EscapeDataString(username);
        if (!Prefs.Current.ShowMessages)
        {
            Ui.OpenWebLink(address);
            return;
        }

        // ShowMessages builds the screen if it doesn't exist yet; its page opens the pending chat once it is ready.
        (Application.Current.MainWindow as MainWindow)?.ShowMessages();
        if (_view?.Web.CoreWebView2 is { } core) core.Navigate(address);
        else _pending = address;
    }

    private static int Unread(string title)
    {
        var match = Regex.Match(title, @"^\((\d{1,6})\)");
        return match.Success ? int.Parse(match.Groups[1].Value) : 0;
    }

    /// <summary>
    /// Another chat was opened: tell quick add who it is with. The header is drawn a moment after the address
    /// changes, and at first still shows the last chat, so it is read again until it shows another one.
    /// </summary>
    private async void ReadChat()
    {
        var core = Web.CoreWebView2;
        var reading = ++_reading;
        if (!core.Source.Contains("/direct/t/"))
        {
            if (_chat == null) return;
            _chat = null;
            QuickOrderPanel.ShowChat("", "");
            return;
        }

        for (var tries = 0; tries < 10; tries++)
        {
            await Task.Delay(500);
            if (reading != _reading) return;
            var header = JsonSerializer.Deserialize<ChatHeader>(await core.ExecuteScriptAsync(ChatHeaderScript), ApiJson.Options);
            if (reading != _reading) return;
            if (header is null || string.IsNullOrEmpty(header.Handle)) continue;

            var chat = header.Name.Length > 0 ? $"@{header.Handle} · {header.Name}" : "@" + header.Handle;
            if (chat == _chat) continue;
            _chat = chat;
            QuickOrderPanel.ChatChanged(chat);
            QuickOrderPanel.ShowChat(header.Handle, header.Name);
            Avatars.Keep(header.Handle, header.Picture);
            return;
        }
    }

    /// <summary>Quick add for the customer in this chat, filled in from the text selected in the page.</summary>
    private async void NewOrder_Click(object sender, RoutedEventArgs e)
    {
        var selected = Web.CoreWebView2 is { } core
            ? JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync("window.getSelection().toString()"))
            : null;
        QuickOrderPanel.FromChat(_chat ?? "", message: selected ?? "");
    }

    private record ChatHeader(string Handle, string Name, string? Picture);
}
