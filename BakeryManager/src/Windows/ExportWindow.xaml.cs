/*
 * Lets the user choose which orders go into an Excel workbook: a date range, the orders passed in
 * as shown, the orders passed in as selected, or all stored orders. It also lets them add
 * customers and expenses. Show opens the window modally. The constructor sets the options and a
 * default month range, then runs Choice_Changed once so the preview count is filled in. Chosen is
 * read by both the preview and Export_Click, which asks for a path, gathers expenses if wanted and
 * hands everything to ExcelExport.Save.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using BakeryManager.Data;
using BakeryManager.Services;
using Microsoft.Win32;

namespace BakeryManager.Windows;

/// <summary>Sends orders to a workbook the shop keeps on their own computer.</summary>
public partial class ExportWindow : Window
{
    readonly List<Order> _shown;
    readonly List<Order> _selected;

    public static void Show(Window owner, IEnumerable<Order>? shown = null,
                            IEnumerable<Order>? selected = null)
    {
        // Null sequences become empty lists, which hides the matching option in the constructor.
        new ExportWindow(shown?.ToList() ?? [], selected?.ToList() ?? []) { Owner = owner }.ShowDialog();
    }

    ExportWindow(List<Order> shown, List<Order> selected)
    {
        InitializeComponent();
        _shown = shown;
        _selected = selected;

        ShownOption.Content = $"The {shown.Count} orders shown in the Orders list";
        ShownOption.Visibility = shown.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SelectedOption.Content = $"The {selected.Count} selected {(selected.Count == 1 ? "order" : "orders")}";
        SelectedOption.Visibility = selected.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // With two or more selected orders, the selected option starts checked; with one or none,
        // the window's own default option stays checked.
        if (selected.Count > 1)
            SelectedOption.IsChecked = true;

        DateTime today = DateTime.Today;     // Range opens on the month being worked on
        FromPicker.SelectedDate = new DateTime(today.Year, today.Month, 1);
        // The range defaults to the current calendar month: a day mid-month gives the 1st to the
        // last day of that month.
        ToPicker.SelectedDate = FromPicker.SelectedDate!.Value.AddMonths(1).AddDays(-1);

        CustomersCheck.IsChecked = true;
        ExpensesCheck.IsChecked = true;
        Choice_Changed(this, new RoutedEventArgs());
    }

    /// <summary>
    /// An unset picker leaves that end of the range open.
    /// </summary>
    DateTime From => FromPicker.SelectedDate ?? DateTime.MinValue;
    DateTime To => ToPicker.SelectedDate ?? DateTime.MaxValue.AddDays(-1);

    /// <summary>The set of orders the chosen option describes. The preview count reads this too.</summary>
    List<Order> Chosen
    {
        get
        {
            // Only the dates are compared, so an order due late in the evening of the To day still
            // counts.
            if (RangeOption.IsChecked == true)
                return Store.Orders.Where(o => o.DueAt.Date >= From.Date && o.DueAt.Date <= To.Date).ToList();
            if (ShownOption.IsChecked == true)
                return _shown;
            if (SelectedOption.IsChecked == true)
                return _selected;
            // Reached when no other option is checked, so the result is the same as exporting all
            // orders.
            return Store.Orders.ToList();    // All orders
        }
    }

    /// <summary>Says what the chosen range exports, so no one writes a file to find out.</summary>
    void Choice_Changed(object sender, RoutedEventArgs e)
    {
        // The handler can fire while InitializeComponent is still building controls, before
        // CountText exists.
        if (CountText is null) return;      // still building
        List<Order> orders = Chosen.Where(o => o.Status != OrderStatus.Cancelled).ToList();
        // Sheets are counted by distinct year and month pairs, so orders in January and February
        // of one year plus January of the next give 3.
        int months = orders.Select(o => (o.DueAt.Year, o.DueAt.Month)).Distinct().Count();
        CountText.Text = orders.Count == 0
            ? "No orders to export (cancelled orders are left out)."
            : $"{orders.Count:N0} orders on {months} monthly {(months == 1 ? "sheet" : "sheets")}. Cancelled orders are left out.";
    }

    void Export_Click(object sender, RoutedEventArgs e)
    {
        List<Order> orders = Chosen;
        bool range = RangeOption.IsChecked == true;
        string suggestedName = range ? $"Bakery orders {From:d MMM yyyy} to {To:d MMM yyyy}" : $"Bakery orders {DateTime.Today:yyyy-MM-dd}";
        var dialog = new SaveFileDialog
        {
            FileName = suggestedName + ".xlsx",
            Filter = "Excel workbook|*.xlsx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // Cancelling the save dialog leaves the export window open with nothing written.
        if (dialog.ShowDialog(this) != true) return;

        // Expenses: the chosen days for a range, else just the orders' own range.
        List<Expense>? expenses = null;
        if (ExpensesCheck.IsChecked == true)
        {
            // All expenses are fetched, then filtered here by day.
            List<Expense> all = Api.Get<List<Expense>>("api/expenses");
            (DateTime expFrom, DateTime expTo) = range
                ? (From.Date, To.Date)
                : (orders.Count == 0 || AllOption.IsChecked == true)
                    ? (DateTime.MinValue, DateTime.MaxValue)
                    : (orders.Min(o => o.DueAt).Date, orders.Max(o => o.DueAt).Date);
            // For shown or selected orders, the days run from the earliest to the latest due date
            // among them; with no orders, or with all orders, every expense is kept.
            expenses = all.Where(x => x.Date.Date >= expFrom && x.Date.Date <= expTo).ToList();
        }

        // The finally block restores the cursor even when Save throws something other than
        // IOException.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            ExcelExport.Save(dialog.FileName, orders,
                CustomersCheck.IsChecked == true ? Store.Customers : null,
                expenses);
        }
        catch (IOException)
        {
            // Most often the file is open, so Excel has it locked.
            Ui.Info("The file couldn't be saved. Is it open in Excel? Close it and try again.");
            // Returning here keeps the window open so the user can close the file and export
            // again.
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        Ui.Toast("Exported " + Path.GetFileName(dialog.FileName) + ".", "Open",
                 () => Ui.OpenExternal(dialog.FileName));
        // Setting DialogResult closes the window.
        DialogResult = true;
    }
}
