using BakeryManager.Data;
using ClosedXML.Excel;

namespace BakeryManager.Services;

/// <summary>One tidy .xlsx of the order book, split a month to a sheet (latest first), with
/// dropdowns fed from a hidden Lists tab and <see cref="SheetLayout"/> giving the order columns.</summary>
public static class ExcelExport
{
    /// <summary>Write one workbook, Lists tab last and hidden – plus the Customers and Expenses
    /// tabs when they are passed in.</summary>
    public static void Save(string path, IReadOnlyCollection<Order> orders, IReadOnlyCollection<Customer>? customers = null, IReadOnlyCollection<Expense>? expenses = null)
    {
        using var book = new XLWorkbook();
        book.Style.Font.FontName = "Arial"; book.Style.Font.FontSize = 10;

        // Cancelled orders never reach any sheet, and their values are not offered in the dropdowns
        // either.
        var live = orders.Where(order => order.Status != OrderStatus.Cancelled).ToList();
        var lists = DropdownLists(book, live);
        // Months are grouped by the first of the month, so a sheet holds a calendar month whatever
        // the day, and the newest month becomes the first tab.
        foreach (var month in from order in live group order by new DateTime(order.DueAt.Year, order.DueAt.Month, 1) into m orderby m.Key descending select m)
            OrdersSheet(book.AddWorksheet(SheetLayout.MonthName(month.Key)), month, lists);
        // The two tabs after the months: people, then what was spent.
        if (customers is not null) CustomersSheet(book.AddWorksheet("Customers"), customers, live);
        if (expenses is not null) ExpensesSheet(book.AddWorksheet("Expenses"), expenses);

        // Only the Lists tab exists when nothing was live and no extra tabs were asked for, so an
        // empty Orders sheet with just the header keeps the workbook from being a single hidden
        // tab.
        if (book.Worksheets.Count == 1) Header(book.AddWorksheet("Orders"), SheetLayout.Columns);
        // Lists was added first so the ranges exist before any sheet validates against them; it is
        // moved to the end only now, after every other tab exists.
        var listSheet = book.Worksheet("Lists"); listSheet.Position = book.Worksheets.Count; listSheet.Hide();
        book.SaveAs(path);
    }

    /// Every answer you can give each dropdown, on a hidden tab dropdowns read from – what has
    /// been used before plus the lists the app offers, deduplicated case-insensitively. The ranges
    /// come back keyed by order-sheet column.
    private static Dictionary<int, IXLRange> DropdownLists(XLWorkbook book, List<Order> orders)
    {
        var sheet = book.AddWorksheet("Lists");
        (int Column, IEnumerable<string> Values)[] columns =
        [
            (SheetLayout.Method, Enum.GetNames<PaymentMethod>()),
            (SheetLayout.Shape, CakeOptions.Shapes.Concat(orders.Select(o => o.Shape))),
            (SheetLayout.Size, CakeOptions.Sizes.Concat(orders.Select(o => o.Size))),
            (SheetLayout.Packaging, CakeOptions.Packagings.Concat(orders.Select(o => o.Packaging))),
            (SheetLayout.Flavor, CakeOptions.Flavors.Concat(orders.Select(o => o.Flavor))),
            (SheetLayout.Zone, CakeOptions.Zones.Concat(orders.Select(o => string.IsNullOrWhiteSpace(o.Zone) ? null : o.Location))),
            (SheetLayout.Color, CakeOptions.Colors.Concat(orders.Select(o => o.Color))),
        ];

        var ranges = new Dictionary<int, IXLRange>();
        for (var c = 0; c < columns.Length; c++)
        {
            // The first spelling seen wins under case-insensitive dedupe, so the app's own lists
            // come before anything typed into past orders.
            var values = columns[c].Values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            for (var r = 0; r < values.Count; r++) sheet.Cell(r + 1, c + 1).Value = values[r];
            // Lists column c+1 holds order column Column's values. An empty list still gets a
            // one-cell range so the validation always has a source.
            ranges[columns[c].Column] = sheet.Range(1, c + 1, Math.Max(1, values.Count), c + 1);
        }
        return ranges;
    }

    /// The bakery's header look over one set of columns, sheet by sheet.
    private static void Header(IXLWorksheet sheet, (string Name, double Width)[] columns)
    {
        for (var i = 0; i < columns.Length; i++)
        { sheet.Cell(1, i + 1).Value = columns[i].Name; sheet.Column(i + 1).Width = columns[i].Width; }
        var head = sheet.Range(1, 1, 1, columns.Length).Style;
        head.Fill.BackgroundColor = XLColor.Black; head.Font.FontColor = XLColor.White; head.Font.Bold = true; head.Font.FontSize = 11;
        head.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; head.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        sheet.Row(1).Height = 30; sheet.SheetView.FreezeRows(1);
    }

    /// Writes the trimmed text; empty cells are left empty.
    private static void Set(IXLCell cell, string? value) { if (!string.IsNullOrWhiteSpace(value)) cell.Value = value.Trim(); }

    /// The orders of one month on one sheet, the bakery's layout intact, formulas and custom
    /// colours included.
    private static void OrdersSheet(IXLWorksheet sheet, IEnumerable<Order> orders, Dictionary<int, IXLRange> lists)
    {
        Header(sheet, SheetLayout.Columns);
        var row = 2;
        foreach (var order in orders.OrderBy(o => o.DueAt))
        {
            var r = sheet.Row(row);
            // Typed cells go in one at a time so a number or a date keeps its type; the rest
            // stays text.
            var cells = SheetLayout.Row(order, Store.FindCustomer(order.CustomerId) ?? order.Customer);
            for (var c = 0; c < cells.Length; c++)
            {
                var cell = r.Cell(c + 1);
                cell.Value = cells[c] switch
                {
                    DateTime v => v, TimeSpan v => v, decimal v => v, double v => v, int v => v,
                    // A leading apostrophe marks text that must stay text, such as a phone number
                    // with its leading zero: it is dropped from the value and set as quote prefix.
                    string s when s.StartsWith('\'') => s[1..],
                    string s => s,
                    _ => Blank.Value,
                };
                // Only the quote prefix setting goes here; the apostrophe itself was already
                // stripped from the value above.
                if (cells[c] is string text && text.StartsWith('\'')) cell.Style.IncludeQuotePrefix = true;
            }
            // Column 1 is the running number within this month, counted from 1 even if SheetLayout
            // put something else there.
            r.Cell(SheetLayout.Number).Value = row - 1;
            // Column 2 shows the weekday of the date in column C of the same row, e.g. "Monday"
            // for row 2 when C2 is a Monday.
            r.Cell(SheetLayout.Day).FormulaA1 = $"TEXT(C{row},\"dddd\")";            // the bakery's formula
            var tint = SheetLayout.PayeeColor(order);
            if (tint is not null) r.Cell(SheetLayout.Payee).Style.Fill.BackgroundColor = XLColor.FromHtml(tint);
            row++;
        }
        sheet.Column(SheetLayout.Date).Style.NumberFormat.Format = "d-mmm-yyyy";
        sheet.Column(SheetLayout.Time).Style.NumberFormat.Format = "h:mm AM/PM";
        sheet.Column(SheetLayout.Mvr).Style.NumberFormat.Format = "#,##0.##";
        sheet.Column(SheetLayout.Usd).Style.NumberFormat.Format = "#,##0.##";
        sheet.Column(SheetLayout.Paid).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        // Wrapping the whole of column 13 would also wrap its header, so row 1 is set back to no
        // wrap.
        sheet.Column(SheetLayout.Description).Style.Alignment.WrapText = true; sheet.Row(1).Style.Alignment.WrapText = false;

        // Dropdowns where somebody fills the cell in, down past the end of the month.
        var limit = Math.Max(row + 200, 500);
        foreach (var (column, values) in lists)
        {
            var validation = sheet.Range(2, column, limit, column).CreateDataValidation();
            validation.List(values, inCellDropdown: true);
            // Values outside the list are accepted without an error, so new shapes or flavours can
            // still be typed in.
            validation.ShowErrorMessage = false;
        }
    }

    /// The Customers tab: the details as they are entered, then the order count, the spend and
    /// the last order date, counted off the orders.
    private static void CustomersSheet(IXLWorksheet sheet, IEnumerable<Customer> customers, List<Order> orders)
    {
        Header(sheet, [
            ("Name", 22), ("Phone", 13), ("Instagram / contact", 20), ("Company", 20), ("Email", 24),
            ("Address", 30), ("TIN", 12), ("Notes", 30), ("Orders", 8), ("Spent (MVR)", 12), ("Last order", 13),
        ]);
        var byCustomer = orders.GroupBy(o => o.CustomerId).ToDictionary(g => g.Key, g => g.ToList());
        var row = 2;
        foreach (var customer in customers.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            // A customer with no live orders gets 0 orders and 0 spent, and the last-order cell is
            // left blank.
            var customerOrders = byCustomer.GetValueOrDefault(customer.Id) ?? [];
            var r = sheet.Row(row++);
            Set(r.Cell(1), customer.Name); Set(r.Cell(2), customer.Phone); Set(r.Cell(3), customer.Contact);
            Set(r.Cell(4), customer.Company); Set(r.Cell(5), customer.Email); Set(r.Cell(6), customer.Address);
            Set(r.Cell(7), customer.TaxNumber); Set(r.Cell(8), customer.Notes);
            r.Cell(9).Value = customerOrders.Count;
            r.Cell(10).Value = customerOrders.Sum(o => o.Total);
            if (customerOrders.Count > 0) r.Cell(11).Value = customerOrders.Max(o => o.DueAt).Date;
        }
        sheet.Column(10).Style.NumberFormat.Format = "#,##0.00";
        sheet.Column(11).Style.NumberFormat.Format = "d-mmm-yyyy";
    }

    /// The Expenses tab under its own six columns, latest first.
    private static void ExpensesSheet(IXLWorksheet sheet, IEnumerable<Expense> expenses)
    {
        Header(sheet, [("Date", 13), ("Category", 16), ("Description", 36), ("MVR", 10), ("Method", 11), ("Supplier", 20)]);
        var row = 2;
        foreach (var expense in expenses.OrderByDescending(e => e.Date))
        {
            var r = sheet.Row(row++);
            r.Cell(1).Value = expense.Date.Date;
            Set(r.Cell(2), expense.Category); Set(r.Cell(3), expense.Description);
            r.Cell(4).Value = expense.Amount;
            Set(r.Cell(5), expense.Method); Set(r.Cell(6), expense.Supplier);
        }
        sheet.Column(1).Style.NumberFormat.Format = "d-mmm-yyyy";
        sheet.Column(4).Style.NumberFormat.Format = "#,##0.00";
    }
}
