/*
 * Edits a quotation, invoice or receipt for an order and shows it live as HTML in a WebView2
 * preview. The static entry points build or copy a Document and open the window as a dialog. The
 * constructor fills the form, starts fetching pictures and renders the preview once the WebView is
 * ready. Every edit goes through Changed, which marks the window dirty, refreshes the totals and
 * restarts a short timer so the preview is drawn again only after typing pauses. Current reads the
 * form back into a copy of the document, and Save checks it, saves a pending local order first
 * when there is one, and refills the form. Status changes, conversion, payments and exports all
 * save first through EnsureSaved, and exports wait for a fresh preview through WaitForPreviewAsync
 * before copying from it.
 */
using System.ComponentModel;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using BakeryManager.Data;
using BakeryManager.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace BakeryManager.Windows;

/// <summary>Makes, shows and changes a quotation, an invoice or a receipt for an order.</summary>
public partial class DocumentWindow : Window
{
    /// <summary>
    /// The document as last loaded or saved. Edits stay in the form until Current builds a copy
    /// from it, and Save replaces it with what the store returns.
    /// </summary>
    Document _doc;
    /// <summary>An order still on this PC only, which gets its number and is sent to the server when this quotation is saved.</summary>
    Order? _newOrder;
    /// <summary>
    /// The rows bound to the grid. The collection handler in the constructor hooks every row added
    /// here, so edits inside a row count as changes too.
    /// </summary>
    readonly ObservableCollection<OrderItem> _lines = [];
    /// <summary>
    /// Debounce for the preview: Changed restarts it on every edit, and its tick stops it before
    /// rendering, so keystrokes 100 ms apart give one render 350 ms after the last one.
    /// </summary>
    readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// A per-window HTML file that the preview is written to and navigated to. It is deleted when
    /// the window closes.
    /// </summary>
    readonly string _tempFile;
    /// <summary>
    /// Set by Open with share: true, so the share window opens by itself after the first navigation
    /// completes.
    /// </summary>
    readonly bool _shareWhenReady;
    /// <summary>
    /// _loading keeps Changed quiet while code fills the form; _dirty drives the close prompt and
    /// EnsureSaved; _previewReady limits the automatic share to the first navigation.
    /// </summary>
    bool _loading = true, _dirty, _previewReady;
    /// <summary>
    /// Started in the constructor; WaitForPreviewAsync awaits it so exported files carry the
    /// pictures.
    /// </summary>
    Task _pictures = Task.CompletedTask;
    /// <summary>
    /// The preview's vertical scroll, read before each navigation and restored after it, so a
    /// render doesn't jump back to the top.
    /// </summary>
    double _scroll;

    /// <summary>
    /// The pending local order takes priority while there is one; once Save clears it, the order is
    /// looked up by the document's OrderId.
    /// </summary>
    Order? Order => _newOrder ?? Store.Find(_doc.OrderId);
    bool IsReceipt => _doc.Kind == DocumentKind.Receipt;

    /// <summary>Opens the quotation or invoice that already exists for this order, or starts a new one.</summary>
    public static void OpenFor(int orderId, DocumentKind kind, Window owner)
    {
        Order? order = Store.Find(orderId);
        // An unknown order opens nothing.
        if (order is null) return;
        // A negative id is an order kept only on this PC, and a document can't be tied to it yet.
        if (orderId < 0)
        {
            Ui.Info("This order is still waiting to be sent to the server. Make its quotation or invoice once it's been sent.");
            return;
        }
        // Reuses the first document of this kind that isn't void, so voiding one lets a fresh,
        // unsaved one be started next time.
        Document doc = Store.DocumentsFor(orderId).FirstOrDefault(d => d.Kind == kind && d.Status != DocumentStatus.Void)
            ?? NewFor(order, kind);
        Open(doc, owner);
    }

    /// <summary>Opens an existing document.</summary>
    public static void Open(Document doc, Window owner, bool share = false) =>
        new DocumentWindow(Store.Copy(doc), share) { Owner = owner }.ShowDialog();

    /// <summary>For an order that isn't saved to the server yet: fills it in from the tab and asks for the quotation, so the order is saved with its quotation once it's been sent.</summary>
    public static void OpenNew(Order newOrder, Window owner) =>
        new DocumentWindow(NewFor(newOrder, DocumentKind.Quotation), false, newOrder) { Owner = owner }.ShowDialog();

    /// <summary>A new document for the order, with its customer and job filled in from the settings and the order.</summary>
    public static Document NewFor(Order order, DocumentKind kind)
    {
        AppSettings settings = Prefs.Current;
        DocumentOptions options = settings.Documents;
        // Lines are copied item by item, so editing the document never changes the order's own
        // items. The address falls back to the delivery address only for delivery orders, and with
        // no title there is no subject.
        var doc = new Document
        {
            OrderId = order.Id,
            Kind = kind,
            CustomerName = order.Customer.Name,
            CustomerPhone = order.Customer.Phone,
            CustomerContact = order.Customer.Contact,
            CustomerAddress = order.Customer.Address ?? (order.IsDelivery ? order.DeliveryAddress : null),
            CustomerCompany = order.Customer.Company,
            CustomerEmail = order.Customer.Email,
            CustomerTaxNumber = order.Customer.TaxNumber,
            Subject = order.Title.Length > 0 ? $"{order.Title}, {order.DueAt:dddd d MMMM}" : null,
            Lines = [.. order.Items.Select(i => new OrderItem { Description = i.Description, Details = i.Details, Quantity = i.Quantity, UnitPrice = i.UnitPrice, Discount = i.Discount })],
            DeliveryFee = order.DeliveryFee,
            Discount = order.Discount,
            DepositPercent = options.DepositPercent,
        };
        if (kind == DocumentKind.Quotation)
        {
            // At least one day: a setting of 0 or -5 still gives tomorrow.
            doc.DueOn = DateTime.Today.AddDays(Math.Max(1, settings.QuoteValidDays));
            doc.Notes = options.QuoteNotes;
            doc.Terms = settings.QuoteTerms;
        }
        else
        {
            // A negative setting means the order's own day, 0 means today, and 14 gives today plus
            // 14 days.
            doc.DueOn = options.InvoiceDueDays switch
            {
                < 0 => order.DueAt.Date,
                0 => DateTime.Today,
                int d => DateTime.Today.AddDays(d),
            };
            doc.Notes = options.InvoiceNotes;
            doc.Terms = options.InvoiceTerms;
        }
        return doc;
    }

    private DocumentWindow(Document doc, bool share, Order? newOrder = null)
    {
        InitializeComponent();
        _doc = doc;
        _newOrder = newOrder;
        _shareWhenReady = share;
        string dir = Path.Combine(Path.GetTempPath(), "BakeryManager");
        Directory.CreateDirectory(dir);
        // A fresh GUID per window, so two open windows never write over each other's preview.
        _tempFile = Path.Combine(dir, $"{Guid.NewGuid():N}.html");
        // Stopping first makes each restart of the timer give exactly one render.
        _refresh.Tick += delegate { _refresh.Stop(); RenderPreview(); };
        Closing += Window_Closing;
        // A failed delete is ignored, so closing never throws over the temp file.
        Closed += delegate { try { File.Delete(_tempFile); } catch (IOException) { } };

        LinesGrid.ItemsSource = _lines;
        LinesGrid.SelectionChanged += delegate { ShowLineDetails(); };
        _lines.CollectionChanged += delegate(object? _, NotifyCollectionChangedEventArgs e)
        {
            // Clear raises a reset with no new items, so the fallback gives an empty list; each
            // added row is hooked for its own property changes.
            foreach (OrderItem l in e.NewItems ?? Array.Empty<OrderItem>()) l.PropertyChanged += Line_PropertyChanged;
            Changed();
        };
        // Runs while _loading is still true, so filling the boxes and rows neither marks the
        // document dirty nor queues renders.
        Fill();
        _loading = false;

        // The pictures are fetched while the document opens; the preview is drawn again once they are there.
        AppSettings settings = Prefs.Current;
        DocumentOptions options = settings.Documents;
        // The logo, signature and QR pictures plus the order's images; with no order, only the
        // first three.
        _pictures = Pictures.FetchAsync([settings.LogoPath, options.SignaturePicture, options.QrPicture, .. Order?.Images.Select(i => i.FileName) ?? Array.Empty<string>()]);
        // The continuation runs whether the fetch succeeded or failed and hands the render back to
        // the UI thread.
        _pictures.ContinueWith(_ => Dispatcher.BeginInvoke(RenderPreview), TaskScheduler.Default);

        Loaded += async delegate
        {
            // RenderPreview returns early until the core exists, so the first render happens here.
            await Web.EnsureCoreWebView2Async(await WebViewEnv.Get());
            Web.CoreWebView2.NavigationCompleted += async delegate
            {
                // Restores the scroll saved in KeepScrollAndNavigate; a position of 0 needs no
                // script.
                if (_scroll > 0) await Web.CoreWebView2.ExecuteScriptAsync(
                    "window.scrollTo(0, " + _scroll.ToString(CultureInfo.InvariantCulture) + ")");
                // The automatic share waits for the first completed navigation, so its picture or
                // PDF comes from a drawn page.
                if (!_previewReady)
                {
                    _previewReady = true;
                    if (_shareWhenReady) Share_Click(this, new());
                }
            };
            RenderPreview();
        };
    }

    void Fill()
    {
        CompanyBox.Text = _doc.CustomerCompany;
        CustomerBox.Text = _doc.CustomerName;
        EmailBox.Text = _doc.CustomerEmail;
        TaxNumberBox.Text = _doc.CustomerTaxNumber;
        PhoneBox.Text = _doc.CustomerPhone;
        ContactBox.Text = _doc.CustomerContact;
        AddressBox.Text = _doc.CustomerAddress;
        SubjectBox.Text = _doc.Subject;
        IssuedBox.SelectedDate = _doc.IssuedOn;
        DueBox.SelectedDate = _doc.DueOn;
        DueLabel.Text = _doc.Kind == DocumentKind.Quotation ? "Valid until" : "Payment due";
        _lines.Clear();
        foreach (OrderItem l in _doc.Lines) _lines.Add(l);
        // Zero shows as an empty box; otherwise 12.50 shows as "12.5" and 15.00 as "15".
        DeliveryFeeBox.Text = _doc.DeliveryFee == 0 ? "" : _doc.DeliveryFee.ToString("0.##");
        DiscountBox.Text = _doc.Discount == 0 ? "" : _doc.Discount.ToString("0.##");
        // Ticked only for a stored positive percentage. The box still shows the document's value,
        // else the setting, else 50, so ticking it gives a usable number.
        DepositCheck.IsChecked = _doc.DepositPercent is > 0;
        DepositBox.Text = (_doc.DepositPercent ?? Prefs.Current.Documents.DepositPercent ?? 50).ToString("0.##");
        NotesBox.Text = _doc.Notes;
        TermsBox.Text = _doc.Terms;

        // Receipts have no lines or terms; a sentence with the amount, method and day stands in
        // for them.
        LinesCard.Visibility = IsReceipt ? Visibility.Collapsed : Visibility.Visible;
        ReceiptCard.Visibility = IsReceipt ? Visibility.Visible : Visibility.Collapsed;
        DueBox.IsEnabled = !IsReceipt;
        TermsLabel.Visibility = TermsBox.Visibility = IsReceipt ? Visibility.Collapsed : Visibility.Visible;
        if (IsReceipt) ReceiptText.Text = $"{Ui.Money(_doc.ReceiptAmount)} received by {_doc.ReceiptMethod} on {_doc.IssuedOn:dddd d MMMM yyyy}.";
        BuildDuePresets();
        UpdateHeader();
    }

    /// <summary>Day shortcuts under the "payment due" date: a quotation expires, an invoice comes due.</summary>
    void BuildDuePresets()
    {
        DuePresets.Children.Clear();
        if (IsReceipt) return;
        // Null when there is no order; the presets built from it are skipped below.
        DateTime? orderDate = Order?.DueAt.Date;
        // Counted from the issue date: with an issue date picked, "7 days" gives that date plus
        // seven.
        List<(string Text, DateTime? Date)> presets = _doc.Kind == DocumentKind.Quotation
            ?
            [
                ("7 days", CurrentDueBase().AddDays(7)),
                ("14 days", CurrentDueBase().AddDays(14)),
                ("Until the order date", orderDate),
            ]
            :
            [
                ("On receipt", DateTime.Today),
                ("On the order date", orderDate),
                ("In 3 days", CurrentDueBase().AddDays(3)),
                ("In 7 days", CurrentDueBase().AddDays(7)),
            ];
        // Presets whose date is null, as with no order, get no button.
        foreach ((string text, DateTime? date) in presets.Where(p => p.Date is not null))
        {
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(10, 3, 10, 3),
                MinHeight = 28,
                Margin = new Thickness(0, 0, 6, 6),
                FontSize = 12.5,
            };
            // Each button captures its own date, and its click only sets the due box.
            button.Click += delegate { DueBox.SelectedDate = date; };
            DuePresets.Children.Add(button);
        }
    }

    /// <summary>The day the shortcuts count from: the issue date, or today when none is picked.</summary>
    DateTime CurrentDueBase() => IssuedBox.SelectedDate ?? DateTime.Today;

    /// <summary>Reads the screen into the document.</summary>
    Document Current()
    {
        // Works on a copy, so reading the form changes nothing and can run on every keystroke
        // through UpdateTotals.
        var doc = Store.Copy(_doc);
        doc.CustomerName = CustomerBox.Text.Trim();
        doc.CustomerCompany = Ui.Blank(CompanyBox.Text);
        doc.CustomerEmail = Ui.Blank(EmailBox.Text);
        doc.CustomerTaxNumber = Ui.Blank(TaxNumberBox.Text);
        doc.CustomerPhone = Ui.Blank(PhoneBox.Text);
        doc.CustomerContact = Ui.Blank(ContactBox.Text);
        doc.CustomerAddress = Ui.Blank(AddressBox.Text);
        doc.Subject = Ui.Blank(SubjectBox.Text);
        doc.IssuedOn = IssuedBox.SelectedDate ?? DateTime.Today;
        doc.DueOn = DueBox.SelectedDate;
        doc.Notes = Ui.Blank(NotesBox.Text);
        doc.Terms = Ui.Blank(TermsBox.Text);
        if (!IsReceipt)
        {
            // Rows with neither a description nor a price are dropped, so a blank row left by Add
            // line never reaches the document; a row with only a price stays.
            doc.Lines = [.. _lines.Where(l => !string.IsNullOrWhiteSpace(l.Description) || l.UnitPrice != 0)
                .Select(l => new OrderItem { Description = l.Description, Details = Ui.Blank(l.Details), Quantity = l.Quantity, UnitPrice = l.UnitPrice, Discount = l.Discount })];
            // Unparsable text counts as zero here; Save checks the raw text separately before
            // saving.
            doc.DeliveryFee = Ui.ParseMoneyOrZero(DeliveryFeeBox.Text);
            doc.Discount = Ui.ParseMoneyOrZero(DiscountBox.Text);
            // Kept only when ticked and strictly between 0 and 100, parsed in the current culture:
            // 30 stays, while 100, 0 or "abc" give no deposit.
            doc.DepositPercent = DepositCheck.IsChecked == true && decimal.TryParse(DepositBox.Text, out decimal d) && d is > 0 and < 100
                ? d : null;
        }
        return doc;
    }

    /// <summary>
    /// Its signature matches a routed event handler, so the form's controls can call it directly.
    /// </summary>
    void Changed(object? sender = null, RoutedEventArgs? e = null)
    {
        if (_loading) return;
        _dirty = true;
        UpdateTotals();
        // Stopping and starting again restarts the full interval.
        _refresh.Stop();
        _refresh.Start();
    }

    /// <summary>The issue date moved the day's shortcuts; a hand-picked due date stays.</summary>
    void DateChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A new issue date moves what the shortcuts point to; the due date already picked is left
        // alone.
        if (sender == IssuedBox && !_loading) BuildDuePresets();
        Changed(sender, e);
    }

    void Line_PropertyChanged(object? sender, PropertyChangedEventArgs e) => Changed();

    /// <summary>
    /// The grid raises this before the edited value is written to the row, so the change is queued
    /// at background priority to run after the commit.
    /// </summary>
    void Lines_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e) =>
        Dispatcher.BeginInvoke(() => Changed(), DispatcherPriority.Background);

    void AddLine_Click(object sender, RoutedEventArgs e)
    {
        // A new row starts at quantity 1 and goes straight into editing its first column.
        var line = new OrderItem { Description = "", Quantity = 1 };
        _lines.Add(line);
        LinesGrid.SelectedItem = line;
        LinesGrid.CurrentCell = new DataGridCellInfo(line, LinesGrid.Columns[0]);
        LinesGrid.Focus();
        LinesGrid.BeginEdit();
    }

    void FromList_Click(object sender, RoutedEventArgs e)
    {
        List<OrderItem> added = ItemPickerWindow.Pick(this);
        // Blank placeholder rows are removed before the picked items are appended; ToList is
        // needed because the collection can't change while it is being enumerated.
        foreach (OrderItem blank in _lines.Where(l => string.IsNullOrWhiteSpace(l.Description) && l.UnitPrice == 0).ToList()) _lines.Remove(blank);
        foreach (OrderItem l in added) _lines.Add(l);
        if (added.Count > 0) LinesGrid.SelectedItem = added[^1];
    }

    /// <summary>The details of the row picked, in the box under the grid where they can be edited.</summary>
    void ShowLineDetails()
    {
        var line = LinesGrid.SelectedItem as OrderItem;
        bool loading = _loading;
        // Setting the text raises LineDetails_Changed, which _loading makes ignore; the earlier
        // value is restored rather than false, as this may run during Fill.
        _loading = true;
        LineDetailsBox.IsEnabled = line is not null;
        LineDetailsBox.Text = line?.Details ?? "";
        _loading = loading;
    }

    void LineDetails_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loading || LinesGrid.SelectedItem is not OrderItem line) return;
        // Writes into the selected row itself, so Current picks it up on the next read.
        line.Details = LineDetailsBox.Text;
        Changed();
    }

    /// <summary>Replaces the lines by those of the order, rebuilding the quotation from the job.</summary>
    void FromOrder_Click(object sender, RoutedEventArgs e)
    {
        Order? order = Order;
        if (order is null) return;
        _lines.Clear();
        // Copies the order's items, so later grid edits don't change the order.
        foreach (OrderItem l in order.Items) _lines.Add(new OrderItem { Description = l.Description, Details = l.Details, Quantity = l.Quantity, UnitPrice = l.UnitPrice, Discount = l.Discount });
        DeliveryFeeBox.Text = order.DeliveryFee == 0 ? "" : order.DeliveryFee.ToString("0.##");
        DiscountBox.Text = order.Discount == 0 ? "" : order.Discount.ToString("0.##");
        Changed();
    }

    /// <summary>Whether this document's lines, fee or discount differ from the order and should be taken back into it.</summary>
    bool DiffersFromOrder(Document d)
    {
        Order? order = Order;
        // Never true for a pending new order or a receipt; otherwise any difference in lines, fee
        // or discount counts.
        return _newOrder is null && order is not null && !IsReceipt
            && (Signature(d.Lines) != Signature(order.Items) || d.DeliveryFee != order.DeliveryFee || d.Discount != order.Discount);
    }

    /// <summary>
    /// One row gives e.g. "Sponge cake~Vanilla~2~15.00~0". Trimming makes trailing spaces not
    /// count, but row order does: the same items in another order differ.
    /// </summary>
    static string Signature(IEnumerable<OrderItem> lines) => string.Join("|", lines.Select(l => $"{l.Description.Trim()}~{l.Details?.Trim()}~{l.Quantity}~{l.UnitPrice}~{l.Discount}"));

    void UpdateTotals()
    {
        if (IsReceipt) return;
        Document d = Current();
        // Nothing is paid when the order can't be found.
        decimal paid = Order?.Paid ?? 0;
        string text = "Total " + Ui.Money(d.Total);
        // Invoices add what came in: a total of 120 with 50 paid shows a balance of 70.
        if (d.Kind == DocumentKind.Invoice) text += "     Paid " + Ui.Money(paid) + "     Balance " + Ui.Money(d.Total - paid);
        if (d.DepositAmount is { } deposit) text += "     Deposit " + Ui.Money(deposit);
        TotalsText.Text = text;
        bool differs = DiffersFromOrder(d);
        UpdateOrderCheck.Visibility = differs ? Visibility.Visible : Visibility.Collapsed;
        // Taking the order's lines back is offered only for a document that has been saved.
        FromOrderButton.Visibility = differs && _doc.Id > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void UpdateHeader()
    {
        Visibility Show(bool yes) => yes ? Visibility.Visible : Visibility.Collapsed;
        // An id of 0 means the document has never been saved.
        string number = _doc.Id == 0 ? "(new — numbered when saved)" : _doc.Number;
        Title = $"{_doc.KindName} {number} · {_doc.CustomerName}";
        Heading.Text = _doc.KindName + " " + number;
        string state = _doc.Id == 0 ? "Not saved" : _doc.State(Order?.Paid ?? 0);
        StateText.Text = state;
        (Brush pill, Brush ink) = StateColors(state);
        StatePill.Background = pill;
        StateText.Foreground = ink;

        bool isQuote = _doc.Kind == DocumentKind.Quotation;
        bool live = _doc.Status != DocumentStatus.Void;
        // Only a live draft that isn't a receipt can be marked sent; accepting or declining is
        // offered until a quotation has been answered.
        MarkSentButton.Visibility = Show(live && _doc.Status == DocumentStatus.Draft && !IsReceipt);
        AcceptButton.Visibility = Show(live && isQuote && _doc.Status is not (DocumentStatus.Accepted or DocumentStatus.Declined));
        DeclineButton.Visibility = Show(live && isQuote && _doc.Status is not (DocumentStatus.Accepted or DocumentStatus.Declined));
        ConvertButton.Visibility = Show(live && isQuote && _doc.Id > 0);
        PaymentButton.Visibility = Show(live && _doc.Kind == DocumentKind.Invoice && _doc.Id > 0);
        VoidButton.Visibility = Show(live && _doc.Id > 0);
        // A void document can be read but no longer saved.
        SaveButton.IsEnabled = live;
        HistoryText.Text = _doc.Id == 0 ? "" :
            $"Made by {_doc.CreatedBy ?? "someone"} on {_doc.CreatedAt:d MMM yyyy}" +
            (_doc.UpdatedBy is { } editor && _doc.UpdatedAt is { } changedAt ? $" · last changed by {editor}, {changedAt:d MMM} {Prefs.Time(changedAt)}" : "") +
            (_doc.SentAt is { } sent ? $" · sent {sent:d MMM}" : "");
        UpdateTotals();
    }

    /// <summary>The badge colours for the state a document is in.</summary>
    public static (Brush Pill, Brush Ink) StateColors(string state) => state switch
    {
        "Paid" or "Accepted" or "Issued" => (Theme.Frozen("#E3F4E6"), Theme.Frozen("#1E6B2B")),
        "Partly paid" or "Deposit paid" => (Theme.Frozen("#FFF1DB"), Theme.Frozen("#8A4B00")),
        "Void" or "Declined" or "Overdue" or "Expired" => (Theme.Frozen("#FDE4E2"), Theme.Frozen("#A1251B")),
        "Sent" => (Theme.Frozen("#E3EEFB"), Theme.Frozen("#1D4F91")),
        _ => (Theme.Frozen("#EFEBE7"), Theme.Frozen("#5F554E")),
    };

    /// <summary>Writes the preview and shows it, keeping its scroll position.</summary>
    void RenderPreview()
    {
        CoreWebView2? core = Web.CoreWebView2;
        // Null until the WebView is ready; the Loaded handler renders once it is.
        if (core is null) return;
        string html = DocumentRenderer.Html(Current(), Order, Prefs.Current, download: false);
        // The page is written to the temp file and loaded from there rather than passed in as a
        // string.
        File.WriteAllText(_tempFile, html);
        _ = KeepScrollAndNavigate(core);
    }

    async Task KeepScrollAndNavigate(CoreWebView2 core)
    {
        try
        {
            // The script result is JSON number text; when it doesn't parse, TryParse leaves the
            // scroll at 0.
            _ = double.TryParse(await core.ExecuteScriptAsync("window.scrollY"), NumberStyles.Float, CultureInfo.InvariantCulture, out _scroll);
        }
        catch (InvalidOperationException) { } // the page went away between the two calls
        // The changing tick count makes each URL different, so the browser loads the new file
        // instead of reusing the last page.
        core.Navigate(new Uri(_tempFile).AbsoluteUri + "?" + Environment.TickCount64);
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        if (Save()) Ui.Toast($"Saved {_doc.KindName.ToLowerInvariant()} {_doc.Number}.");
    }

    /// <summary>Saves the document, checking it first; returns false when there is something to fix.</summary>
    bool Save()
    {
        // Commits a cell still being typed in, so Current sees its value.
        LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        Document d = Current();
        // With no name typed, the company name stands in for it.
        if (d.CustomerName.Length == 0) d.CustomerName = d.CustomerCompany ?? "";
        if (d.CustomerName.Length == 0) { Ui.Info("Type the customer's name."); CustomerBox.Focus(); return false; }
        if (!IsReceipt && d.Lines.Count == 0) { Ui.Info("Add at least one item."); return false; }
        // Checks the raw text, because Current has already turned unparsable amounts into zero.
        if (!IsReceipt && (!Ui.TryParseMoney(DeliveryFeeBox.Text, out _) || !Ui.TryParseMoney(DiscountBox.Text, out _)))
        { Ui.Info("The delivery fee and discount should be numbers."); return false; }

        // The order takes the document's lines only when they differ and the user ticked the box.
        bool updateOrder = DiffersFromOrder(d) && UpdateOrderCheck.IsChecked == true;
        if (_newOrder is not null)
        {
            // A quotation made before the order was sent to the server: this is the first time the order exists, so it is saved with it.
            _newOrder.Items = [.. d.Lines.Select(l => new OrderItem { Description = l.Description, Details = l.Details, Quantity = l.Quantity, UnitPrice = l.UnitPrice, Discount = l.Discount })];
            _newOrder.DeliveryFee = d.DeliveryFee;
            _newOrder.Discount = d.Discount;
            // The title falls back to the subject, then the first line; there is at least one
            // line, as checked above.
            if (string.IsNullOrWhiteSpace(_newOrder.Title)) _newOrder.Title = d.Subject ?? d.Lines[0].Description;
            Order saved = Store.Save(_newOrder);
            _newOrder = null;
            // A negative id means the order was only kept on this PC, so the quotation can't be
            // tied to it and the window closes unsaved. The close waits its turn, as Save may run
            // from Closing, where Close can't be called.
            if (saved.Id < 0)
            {
                _dirty = false; // the order waits to be sent; the quotation can be made again once it has
                Ui.Info("The server can't be reached, so the quotation can't be saved yet. The order itself is saved on this PC and is sent as soon as the server is back; make its quotation then.");
                Dispatcher.BeginInvoke(Close);
                return false;
            }
            // The new server id goes both to the copy being saved and to the loaded document.
            d.OrderId = _doc.OrderId = saved.Id;
            updateOrder = false; // the order was just saved from this same document
        }
        // The returned document carries the id and number the store gave it.
        _doc = Store.SaveDocument(d, updateOrder);
        _dirty = false;
        MainWindow? main = Owner as MainWindow ?? Application.Current.MainWindow as MainWindow;
        main?.RefreshCurrentScreen();
        // Refilling under _loading keeps the refill from marking the saved document dirty again.
        _loading = true;
        Fill(); // the "not saved" entry now has a number
        _loading = false;
        RenderPreview();
        return true;
    }

    /// <summary>Saves first if needed, so a new document isn't lost when it is sent.</summary>
    bool EnsureSaved() => (_doc.Id > 0 && !_dirty) || Save();

    bool SetStatus(DocumentStatus status)
    {
        if (!EnsureSaved()) return false;
        // The header and preview are rebuilt from the document the store returns.
        _doc = Store.SetDocumentStatus(_doc.Id, status);
        (Application.Current.MainWindow as MainWindow)?.RefreshCurrentScreen();
        UpdateHeader();
        RenderPreview();
        return true;
    }

    void MarkSent_Click(object sender, RoutedEventArgs e) => SetStatus(DocumentStatus.Sent);

    void Accept_Click(object sender, RoutedEventArgs e)
    {
        if (!SetStatus(DocumentStatus.Accepted)) return;
        // The toast offers making the invoice straight away through Convert_Click.
        Ui.Toast("Accepted. The order is confirmed.", "Make invoice", () => Convert_Click(this, new()));
    }
    void Decline_Click(object sender, RoutedEventArgs e) => SetStatus(DocumentStatus.Declined);

    void Void_Click(object sender, RoutedEventArgs e)
    {
        // Voiding needs a confirmation, and a void document no longer prompts to save on close.
        if (!Ui.Confirm($"Void {_doc.KindName.ToLowerInvariant()} {_doc.Number}? It stays in the list marked VOID, and its number isn't used again.")) return;
        SetStatus(DocumentStatus.Void);
    }

    void Convert_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureSaved()) return;
        // The invoice is built by the store from the saved quotation.
        Document invoice = Store.InvoiceFromQuote(_doc.Id);
        (Application.Current.MainWindow as MainWindow)?.RefreshCurrentScreen();
        // Cleared so the close below doesn't ask to save, then the invoice opens under the same
        // owner.
        _dirty = false;
        Close();
        Open(invoice, Owner);
    }

    /// <summary>Records what has come in for the invoice, and offers a receipt for it.</summary>
    void Payment_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureSaved() || Order is not Order order) return;
        // Clamped at 0, so an overpaid invoice suggests paying nothing.
        decimal balance = Math.Max(_doc.Total - order.Paid, 0);
        PaymentWindow entry = new(balance, false) { Owner = this };
        if (entry.ShowDialog() != true) return;
        // The payment ids before the change tell the new one apart: before 3 and 4, after 3, 4 and
        // 7, so 7 was added.
        var before = order.Payments.Select(p => p.Id).ToHashSet();
        Order after = Store.Change(order.Id, "payments", new PaymentRequest(entry.Result, OrderStatus.Confirmed));
        (Application.Current.MainWindow as MainWindow)?.RefreshCurrentScreen();
        UpdateHeader();
        RenderPreview();
        Payment? added = after.Payments.FirstOrDefault(p => !before.Contains(p.Id));
        if (added is not null && Ui.Confirm("Recorded " + Ui.Money(added.Amount) + ". Make a receipt for it?"))
            Open(Store.ReceiptFor(order.Id, added.Id), this);
    }

    void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Clean or void documents close without a prompt.
        if (!_dirty || _doc.Status == DocumentStatus.Void) return;
        MessageBoxResult answer = MessageBox.Show("Save your changes to this document?", "Bakery Manager",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Cancel, or Yes with a save that fails its checks, keeps the window open.
        if (answer == MessageBoxResult.Cancel || (answer == MessageBoxResult.Yes && !Save())) e.Cancel = true;
    }

    /// <summary>
    /// Prints the preview as drawn, through the browser's own print dialog.
    /// </summary>
    void Print_Click(object sender, RoutedEventArgs e) => Web.CoreWebView2?.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);

    /// <summary>The document's number and customer, with everything a file name shouldn't hold taken out.</summary>
    string FileName => string.Concat((_doc.Number + " " + _doc.CustomerName).Split(Path.GetInvalidFileNameChars())).Trim();

    /// <summary>The folder the quotations, invoices and receipts are written to, made on first use.</summary>
    public static string DocumentsFolder
    {
        get
        {
            // The folder is created on each read; CreateDirectory does nothing when it already
            // exists.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Bakery Documents");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    async void Pdf_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureSaved()) return;
        var dialog = new SaveFileDialog { FileName = FileName + ".pdf", Filter = "PDF file|*.pdf", InitialDirectory = DocumentsFolder };
        if (dialog.ShowDialog(this) != true) return;
        // The PDF opens in the default program once written; a false result gets the message
        // below.
        if (await SavePdfAsync(dialog.FileName)) Ui.OpenExternal(dialog.FileName);
        else Ui.Info("The PDF couldn't be saved. Is the file open in another program?");
    }

    /// <param name="path">Where to put the PDF.</param>
    async Task<bool> SavePdfAsync(string path)
    {
        CoreWebView2? core = Web.CoreWebView2;
        if (core is null) return false;
        // Waits for a fresh render with the pictures, so the PDF shows the latest edits.
        await WaitForPreviewAsync();
        CoreWebView2PrintSettings print = core.Environment.CreatePrintSettings();
        print.ShouldPrintBackgrounds = true;
        print.ShouldPrintHeaderAndFooter = false;
        (print.PageWidth, print.PageHeight) = Prefs.Current.Documents.Paper switch
        {
            "A5" => (5.83, 8.27),
            "Letter" => (8.5, 11),
            _ => (8.27, 11.69),
        };
        print.MarginTop = print.MarginBottom = print.MarginLeft = print.MarginRight = 0.4;
        return await core.PrintToPdfAsync(path, print);
    }

    /// <summary>A picture of the document itself, for pasting it into a message.</summary>
    async Task<string?> SavePictureAsync(string path)
    {
        CoreWebView2? core = Web.CoreWebView2;
        if (core is null) return null;
        await WaitForPreviewAsync();
        // The picture shows the page plain, without its shadow and rounded corners.
        await core.ExecuteScriptAsync("document.documentElement.style.background = '#fff'; document.body.style.boxShadow = 'none'; document.body.style.borderRadius = '0';");
        using JsonDocument box = JsonDocument.Parse(JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync(
            "(() => { const r = document.body.getBoundingClientRect(); return JSON.stringify({x: r.left + scrollX, y: r.top + scrollY, w: r.width, h: r.height}); })()")!));
        // Invariant culture keeps a dot as the decimal separator in the JSON sent below.
        string rect(string name) => box.RootElement.GetProperty(name).GetDouble().ToString(CultureInfo.InvariantCulture);
        using JsonDocument result = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Page.captureScreenshot",
            "{\"format\":\"png\",\"captureBeyondViewport\":true,\"clip\":{\"x\":" + rect("x") + ",\"y\":" + rect("y") +
            ",\"width\":" + rect("w") + ",\"height\":" + rect("h") + ",\"scale\":2}}"));
        // The DevTools reply carries the PNG as base64 in its data field.
        await File.WriteAllBytesAsync(path, Convert.FromBase64String(result.RootElement.GetProperty("data").GetString()!));
        return path;
    }

    /// <summary>Waits for the preview to be fully drawn before anything is copied out of it.</summary>
    async Task WaitForPreviewAsync()
    {
        CoreWebView2? core = Web.CoreWebView2;
        if (core is null) return;
        // The pictures must be fetched before the render that is copied from.
        await _pictures;
        var done = new TaskCompletionSource();
        void loaded(object? s, CoreWebView2NavigationCompletedEventArgs a) => done.TrySetResult();
        // Hooked before rendering, so a navigation that finishes quickly isn't missed.
        core.NavigationCompleted += loaded;
        // Any render still pending on the timer is replaced by this one.
        _refresh.Stop();
        RenderPreview();
        // At most five seconds, so an export never hangs on a navigation that doesn't complete.
        await Task.WhenAny(done.Task, Task.Delay(5000));
        core.NavigationCompleted -= loaded;
        await Task.Delay(150); // and one pause for the pictures to be laid out
    }

    void Share_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureSaved()) return;
        // Sharing a draft marks it sent first.
        if (_doc.Status == DocumentStatus.Draft) SetStatus(DocumentStatus.Sent);
        string text = DocumentRenderer.ShareMessage(_doc, Order, Prefs.Current);
        // The picture and PDF are made only when chosen in the share window, and each is written
        // into the documents folder under the document's file name.
        ShareWindow.Show(this, _doc.Number, text,
            () => SavePictureAsync(Path.Combine(DocumentsFolder, FileName + ".png")),
            async () => { string path = Path.Combine(DocumentsFolder, FileName + ".pdf"); return await SavePdfAsync(path) ? path : null; });
    }
}
