/*
 * Lists quotations, invoices and receipts from the Store as Row snapshots, newest first, and
 * filters them by kind tab, status and search text. Refresh rebuilds every row, the summary tiles
 * and the grid. Show applies the filters to the cached _rows without going back to the Store. Kind
 * tabs, status choices and tiles all feed the same two pieces of state: _kind and StateFilter's
 * selection. The toolbar actions work on the selected document and refresh the view afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BakeryManager.Data;
using BakeryManager.Services;
using BakeryManager.Windows;

namespace BakeryManager.Views
{
    /// <summary>The documents register: quotations and invoices with their state.</summary>
    public partial class DocumentsView : UserControl, IRefreshable
    {
        /// <summary>
        /// Show matches these strings against Row.State. The first entry means no status filter,
        /// and "Needs attention" is a combined rule rather than a single state.
        /// </summary>
        private static readonly string[] States =
        [
            "Any status", "Needs attention", "Draft", "Sent", "Accepted", "Declined", "Expired",
            "Overdue", "Partly paid", "Deposit paid", "Paid", "Void",
        ];

        /// <summary>
        /// The tabs are added in this order, so an index into this array is also an index into
        /// KindTabs.Children. A null kind means every kind.
        /// </summary>
        private static readonly (DocumentKind? Kind, string Label)[] Kinds =
        [
            (null, "All"), (DocumentKind.Quotation, "Quotations"), (DocumentKind.Invoice, "Invoices"),
            (DocumentKind.Receipt, "Receipts"),
        ];

        private DocumentKind? _kind;
        /// <summary>
        /// The cached rows for the full register. Only Refresh replaces them.
        /// </summary>
        private List<Row> _rows = [];

        public DocumentsView()
        {
            InitializeComponent();
            StateFilter.ItemsSource = States;
            StateFilter.SelectedIndex = 0;

            foreach (var (kind, label) in Kinds)
            {
                // IsChecked is set before the Checked handler is attached, so the default "All"
                // tab doesn't call Show during construction.
                var button = new RadioButton
                {
                    Content = label,
                    Style = (Style)FindResource("TabButton"),
                    GroupName = "DocKinds",
                    IsChecked = kind is null,
                };
                // Each iteration captures its own kind, so each tab sets its own filter and then
                // re-applies all filters.
                button.Checked += (_, _) => { _kind = kind; Show(); };
                KindTabs.Children.Add(button);
            }

            // KindTabs must sit directly inside a Border in the XAML, or this cast fails.
            Motion.Segmented((Border)KindTabs.Parent);
        }

        public void Refresh()
        {
            // The selection is kept by document Id because every row object is rebuilt. If the
            // document is filtered out, FirstOrDefault returns null and the selection clears.
            var selected = (Grid.SelectedItem as Row)?.Doc.Id;
            // Documents issued on the same date keep a stable order, with the higher Id first.
            _rows = Store.Documents.Select(ToRow)
                .OrderByDescending(static r => r.Doc.IssuedOn)
                .ThenByDescending(static r => r.Doc.Id)
                .ToList();

            BuildTiles();
            Show();
            if (selected is not null)
                Grid.SelectedItem = Grid.Items.Cast<Row>().FirstOrDefault(r => r.Doc.Id == selected);
        }

        private static Row ToRow(Document d)
        {
            // A document whose order can't be found counts as unpaid.
            var paid = Store.Find(d.OrderId)?.Paid ?? 0;
            var state = d.State(paid);
            var (fill, ink) = DocumentWindow.StateColors(state);
            // Only invoices that aren't void carry a balance, and it never goes negative. For
            // example, a total of 120 with 45 paid owes 75, and with 150 paid it owes 0.
            var owed = d.Kind == DocumentKind.Invoice && state != "Void"
                ? Math.Max(d.Total - paid, 0)
                : 0;

            return new Row(
                Doc: d,
                Number: d.Number,
                Kind: d.KindName,
                Date: d.IssuedOn.ToString("d MMM yyyy"),
                Customer: d.CustomerName,
                Subject: d.Subject,
                State: state, StateFill: fill, StateInk: ink,
                Due: d.Kind == DocumentKind.Receipt ? "" : d.DueOn?.ToString("d MMM yyyy") ?? "",
                Amount: Ui.Money(d.Total),
                Balance: d.Kind == DocumentKind.Invoice ? Ui.Money(owed) : "",
                Owed: owed);
        }

        // The register's totals strip at the top: what's owed, what's overdue and which quotes await a reply.
        private void BuildTiles()
        {
            Tiles.Children.Clear();
            // Owed is zero for anything but non-void invoices, so this counts unpaid invoices
            // only.
            var owed = _rows.Where(static r => r.Owed > 0).ToList();
            var overdue = _rows.Where(static r => r.State == "Overdue").ToList();
            var waiting = _rows
                .Where(static r => r.Doc.Kind == DocumentKind.Quotation && r.State is "Draft" or "Sent")
                .ToList();

            // "Needs attention" combined with the Invoice tab gives exactly the invoices with a
            // balance. With the Quotation tab, the owed test never holds, so only draft or sent
            // quotes remain.
            Tiles.Children.Add(Tile("Unpaid invoices", Ui.Money(owed.Sum(static r => r.Owed)),
                $"{owed.Count} invoice{(owed.Count == 1 ? "" : "s")}", "Needs attention", DocumentKind.Invoice));
            // The overdue tile resets to the All tab. Its note shows the sum owed on the overdue
            // rows, or a message when there are none.
            Tiles.Children.Add(Tile("Overdue", overdue.Count.ToString(),
                overdue.Count == 0 ? "nothing overdue" : Ui.Money(overdue.Sum(static r => r.Owed)), "Overdue"));
            Tiles.Children.Add(Tile("Quotes awaiting a reply", waiting.Count.ToString(),
                "sent or still drafts", "Needs attention", DocumentKind.Quotation));
        }

        private FrameworkElement Tile(string label, string value, string note, string filter, DocumentKind? kind = null)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = label, Foreground = (Brush)FindResource("Muted") });
            panel.Children.Add(new TextBlock
            {
                Text = value,
                FontFamily = (FontFamily)FindResource("Display"),
                FontSize = 26,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("Chocolate"),
                Margin = new Thickness(0, 2, 0, 0),
            });
            panel.Children.Add(new TextBlock { Text = note, Foreground = (Brush)FindResource("Muted"), FontSize = 12.5 });

            var tile = new Border
            {
                Style = (Style)FindResource("Card"),
                Margin = new Thickness(0, 0, 12, 0),
                Child = panel,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Show these",
            };
            // The filter string must match an entry in States exactly. Otherwise the combo box
            // gets no selection and the status filter is dropped. The kind tab is set too, so the
            // list shows the rows the tile counts.
            tile.MouseLeftButtonUp += (_, _) =>
            {
                ((RadioButton)KindTabs.Children[Array.FindIndex(Kinds, k => k.Kind == kind)]).IsChecked = true;
                StateFilter.SelectedItem = filter;
            };
            return tile;
        }

        private void Filter_Changed(object sender, RoutedEventArgs e) => Show();

        private void Show()
        {
            if (!IsInitialized) return;

            IEnumerable<Row> rows = _rows;
            if (_kind is { } kind)
                rows = rows.Where(r => r.Doc.Kind == kind);

            // With no selection, SelectedItem isn't a string and no status filter applies.
            if (StateFilter.SelectedItem is string state)
            {
                // This mirrors the tile rules: any row with a balance, plus quotations still in
                // draft or sent.
                if (state == "Needs attention")
                    rows = rows.Where(static r => r.Owed > 0
                        || (r.Doc.Kind == DocumentKind.Quotation && r.State is "Draft" or "Sent"));
                else if (state != States[0])
                    rows = rows.Where(r => r.State == state);
            }

            var text = Search.Text.Trim();
            if (text.Length > 0)
            {
                rows = rows.Where(r =>
                    r.Number.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || r.Customer.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || (r.Subject?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false)
                    || r.Doc.OrderId.ToString() == text.TrimStart('#'));
            }

            // The results are materialised once so the grid and the count use the same list.
            var shown = rows.ToList();
            Grid.ItemsSource = shown;
            Summary.Text = $"{shown.Count} document{(shown.Count == 1 ? "" : "s")}";

            EmptyState.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The empty message tells a register with no documents at all apart from filters that
            // leave nothing.
            EmptyText.Text = _rows.Count == 0
                ? "No quotations or invoices yet.\nMake one from an order: Orders → Quotation or Invoice."
                : "Nothing matches. Try another search or filter.";

            UpdateButtons();
        }

        private Document? Selected()
        {
            if (Grid.SelectedItem is Row row)
                return Store.FindDocument(row.Doc.Id) ?? row.Doc;
            Ui.Info("Select a document in the list first.");
            return null;
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

        private void UpdateButtons()
        {
            // Conversion is offered only for quotations that aren't void. Convert_Click checks the
            // kind again itself.
            ConvertButton.IsEnabled = Grid.SelectedItem is Row row
                && row.Doc.Kind == DocumentKind.Quotation
                && row.State != "Void";
        }

        private void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-clicking empty space or a header with no selection does nothing, so the
            // "select first" message isn't shown.
            if (Grid.SelectedItem is Row) Open_Click(sender, e);
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            if (Selected() is not { } document) return;
            DocumentWindow.Open(document, Window.GetWindow(this));
            // Rows are rebuilt after the window returns, so state and balance are recomputed from
            // the Store.
            Refresh();
        }

        private void Share_Click(object sender, RoutedEventArgs e)
        {
            if (Selected() is not { } document) return;
            DocumentWindow.Open(document, Window.GetWindow(this), share: true);
            Refresh();
        }

        private void Convert_Click(object sender, RoutedEventArgs e)
        {
            if (Selected() is not { Kind: DocumentKind.Quotation } document) return;
            var invoice = Store.InvoiceFromQuote(document.Id);
            // The view refreshes before opening the new invoice so the list already contains it,
            // and again afterwards to pick up edits made in the window.
            Refresh();
            DocumentWindow.Open(invoice, Window.GetWindow(this));
            Refresh();
        }

        private void NewQuote_Click(object sender, RoutedEventArgs e)
        {
            NewQuoteWindow.Start(Window.GetWindow(this));
            Refresh();
        }

        private void OpenOrder_Click(object sender, RoutedEventArgs e)
        {
            if (Selected() is not { } document) return;
            // The list is rebuilt only when Edit reports true.
            if (OrderWindow.Edit(document.OrderId, owner: Window.GetWindow(this)))
                Refresh();
        }

        /// <summary>Rows the grid binds to.</summary>
        public record Row(Document Doc, string Number, string Kind, string Date, string Customer,
            string Subject, string State, Brush StateFill, Brush StateInk,
            string Due, string Amount, string Balance, decimal Owed);
    }
}
