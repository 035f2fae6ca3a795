// A small working replacement for the bakery server, which is not in this repository, written from the client's calls.
// This file reads the bakery's order spreadsheet (.xlsx, laid out as SheetLayout: a sheet per month) into orders.
using System.Globalization;
using BakeryManager.Data;
using ClosedXML.Excel;

namespace BakeryServer;

public partial class Bakery
{
  public ImportResult Import(Stream file, User me)
  {
    var head = new byte[4];
    file.ReadAtLeast(head, 4, throwOnEndOfStream: false);
    file.Position = 0;
    if (head is [0xD0, 0xCF, 0x11, 0xE0])
      throw Fail.Detail(400, "This server reads .xlsx files only. Open the spreadsheet in Excel, save it as .xlsx and import that.");
    XLWorkbook book;
    try { book = new XLWorkbook(file); }
    catch (Exception) { throw Fail.Detail(400, "That file can't be read as an .xlsx spreadsheet."); }

    using (book)
    {
      var customers = db.All<Customer>("customers");
      int imported = 0, alreadyThere = 0, newCustomers = 0, missingDate = 0;
      var sheets = new List<string>();
      var today = DateTime.Today;
      foreach (var sheet in book.Worksheets)
      {
        if (!DateTime.TryParseExact(sheet.Name.Trim(), "MMM yy", Inv, DateTimeStyles.None, out var month)) continue;
        sheets.Add(sheet.Name);
        var lastDate = month;
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;
        // Row 1 holds the titles.
        for (var row = 2; row <= lastRow; row++)
        {
          string Text(int column) => Cell(sheet, row, column);
          var name = Text(SheetLayout.Payee);
          var total = Amount(sheet.Cell(row, SheetLayout.Mvr).Value);
          if (name == "" && total == 0 && new[] { SheetLayout.Size, SheetLayout.Flavor, SheetLayout.Description, SheetLayout.Text }.All(c => Text(c) == ""))
            continue;

          var key = $"sheet:{sheet.Name}:{row}";
          if ((long)db.Scalar("SELECT count(*) FROM orders WHERE import_key = @p0", key)! > 0) { alreadyThere++; continue; }

          var details = Text(SheetLayout.Description);
          var dated = Day(sheet.Cell(row, SheetLayout.Date).Value);
          if (dated is null)
          {
            missingDate++;
            details = (details + "\nNo date in the spreadsheet: put on the date of the order above.").Trim();
          }
          var day = dated ?? lastDate;
          lastDate = day;
          var dueAt = day.Date + (Time(sheet.Cell(row, SheetLayout.Time).Value) ?? TimeSpan.FromHours(12));

          var phone = Text(SheetLayout.Phone);
          if (name == "") name = phone != "" ? phone : "No name";
          var customer = customers.FirstOrDefault(c => phone != "" && c.Phone?.Replace(" ", "") == phone.Replace(" ", ""))
            ?? customers.FirstOrDefault(c => string.Equals(c.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
          if (customer is null)
          {
            customers.Add(customer = SaveCustomer(new Customer { Name = name, Phone = phone == "" ? null : phone }));
            newCustomers++;
          }

          var zone = Text(SheetLayout.Zone);
          var address = Text(SheetLayout.Address);
          var order = new Order
          {
            CustomerId = customer.Id, Customer = customer,
            Shape = Text(SheetLayout.Shape), Size = Text(SheetLayout.Size), Packaging = Text(SheetLayout.Packaging),
            Flavor = Text(SheetLayout.Flavor), CakeText = Text(SheetLayout.Text), Color = Text(SheetLayout.Color), Details = details,
            DueAt = dueAt, Zone = zone == "" ? null : zone, DeliveryAddress = address == "" ? null : address,
            IsDelivery = address != "" || (zone != "" && !CakeOptions.IsPickUp(zone)),
            Status = day.Date < today ? OrderStatus.Completed : OrderStatus.Confirmed,
            ImportKey = key, CreatedAt = day.Date, CreatedBy = me.DisplayName,
          };
          order.Title = BakeryManager.Data.Order.Summarize(order.Size, order.Shape, order.Flavor, order.Packaging) is { Length: > 0 } title ? title : "Cake";
          if (total != 0) order.Items.Add(new OrderItem { Description = order.Title, Quantity = 1, UnitPrice = total });
          // A ✔ means paid; a past order without one is counted as paid too.
          if (total > 0 && (Text(SheetLayout.Paid) != "" || day.Date < today))
            order.Payments.Add(new Payment
            {
              PaidOn = day.Date, Amount = total, Note = "From the spreadsheet",
              Method = Enum.TryParse<PaymentMethod>(Text(SheetLayout.Method), true, out var method) ? method : PaymentMethod.Transfer,
              Usd = Amount(sheet.Cell(row, SheetLayout.Usd).Value) is > 0 and var usd ? usd : null,
            });
          order.Version = 1;
          order.UpdatedAt = Clock.Now;
          order.UpdatedBy = me.DisplayName;
          order.Id = db.Save("orders", new Order()).Id;
          NumberLines(order);
          WriteOrder(order);
          Log(order.Id, me, $"Imported it from the spreadsheet ({sheet.Name}, row {row})");
          imported++;
        }
      }
      return new ImportResult(imported, alreadyThere, newCustomers, missingDate, sheets);
    }
  }

  private static string Cell(IXLWorksheet sheet, int row, int column)
  {
    var v = sheet.Cell(row, column).Value;
    return v.IsBlank || v.IsError ? "" : v.IsText ? v.GetText().Trim() : v.ToString(Inv).Trim();
  }

  private static decimal Amount(XLCellValue v) =>
    v.IsNumber ? (decimal)v.GetNumber()
    : v.IsText && decimal.TryParse(v.GetText().Replace(",", ""), NumberStyles.Number, Inv, out var d) ? d : 0;

  private static DateTime? Day(XLCellValue v) =>
    v.IsDateTime ? v.GetDateTime().Date
    : v.IsNumber && v.GetNumber() is >= 1 and < 2958466 ? DateTime.FromOADate(v.GetNumber()).Date
    : v.IsText && DateTime.TryParse(v.GetText(), Inv, DateTimeStyles.None, out var d) ? d.Date : null;

  private static TimeSpan? Time(XLCellValue v) =>
    v.IsTimeSpan ? v.GetTimeSpan()
    : v.IsDateTime ? v.GetDateTime().TimeOfDay
    : v.IsNumber ? TimeSpan.FromDays(v.GetNumber() % 1)
    : v.IsText && CakeOptions.TryParseTime(v.GetText(), out var t) ? t : null;
}
