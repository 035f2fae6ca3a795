/*
 * Checks SheetLayout, which turns an order and its customer into one row of cells for the cake
 * sheet and picks a colour for the payee cell. The column constants count from 1, hence the Cell
 * helper. ForGoogle then converts each cell to the value the sheet stores. The description cell
 * collects notes on the delivery fee, refunds, part payment or an unconfirmed order.
 */
using BakeryManager.Data;

namespace BakeryManager.Tests;

public class SheetLayoutTests
{
    /// <summary>
    /// Column numbers start at 1, while the array starts at 0.
    /// </summary>
    static object? Cell(object?[] row, int column) => row[column - 1];

    /// <summary>
    /// The 700 total is paid in full: 400 by transfer and 300 in cash that came as 19.5 dollars.
    /// </summary>
    static Order Order() => new()
    {
        Id = 12,
        Status = OrderStatus.Confirmed,
        Title = "6 inch Round · Chocolate", Size = "6 inch", Shape = "Round", Flavor = "Chocolate",
        DueAt = new DateTime(2026, 6, 14, 18, 0, 0),
        IsDelivery = true, Zone = "Phase 2", DeliveryAddress = "H. Blue Villa",
        Items = [new() { Description = "6 inch Round · Chocolate", UnitPrice = 700 }],
        Payments =
        [
            new() { Amount = 400, Method = PaymentMethod.Transfer },
            new() { Amount = 300, Usd = 19.5m, UsdRate = 15.42m, Method = PaymentMethod.Cash },
        ],
    };

    static readonly Customer Aishath = new() { Name = "Aishath", Phone = "7771234" };

    [Fact]
    public void Row_IsTheOrdersLineOnTheCakeSheet()
    {
        var row = SheetLayout.Row(Order(), Aishath);

        Assert.Equal(new DateTime(2026, 6, 14), Cell(row, SheetLayout.Date));
        Assert.Equal("Aishath", Cell(row, SheetLayout.Payee));
        // A tick marks an order that is paid in full.
        Assert.Equal("✔", Cell(row, SheetLayout.Paid));
        Assert.Equal(700m, Cell(row, SheetLayout.Mvr));
        // The dollar figure of the cash payment has its own column.
        Assert.Equal(19.5m, Cell(row, SheetLayout.Usd));
        Assert.Equal("Transfer", Cell(row, SheetLayout.Method));
        Assert.Equal("Chocolate", Cell(row, SheetLayout.Flavor));
        // A fully paid order with no delivery fee has nothing to note, so Description is empty.
        Assert.Null(Cell(row, SheetLayout.Description));
        Assert.Equal("Phase 2", Cell(row, SheetLayout.Zone));
        Assert.Equal(new TimeSpan(18, 0, 0), Cell(row, SheetLayout.Time));
        Assert.Equal("H. Blue Villa", Cell(row, SheetLayout.Address));
        // A phone made only of digits is stored as a number.
        Assert.Equal(7771234d, Cell(row, SheetLayout.Phone));
        Assert.Equal(12, Cell(row, SheetLayout.OrderNo));
        Assert.Equal(SheetLayout.PaidGreen, SheetLayout.PayeeColor(Order()));
    }

    [Fact]
    public void ForGoogle_GivesTheValuesTheSheetStores()
    {
        var cells = SheetLayout.Row(Order(), Aishath).Select(SheetLayout.ForGoogle).ToArray();

        Assert.Equal(46187d, Cell(cells, SheetLayout.Date));     // 14 June 2026 as the sheet counts days
        // 6 PM is three quarters of a day, which is how the sheet stores a time.
        Assert.Equal(0.75d, Cell(cells, SheetLayout.Time));
        // Money becomes a double.
        Assert.Equal(700d, Cell(cells, SheetLayout.Mvr));
        Assert.Equal("Aishath", Cell(cells, SheetLayout.Payee));
    }

    [Fact]
    public void Row_AnOrderSavedWhileOfflineCarriesItsAppKeyAndNoNumber()
    {
        // As Store.Save holds it in the outbox and sends it to the sheet.
        var order = Order();
        // A negative id counts as having no order number yet, so the row is keyed by ImportKey
        // instead.
        order.Id = -1;
        order.ImportKey = "offline:5f0c2a9e8b7d4c3a9e1f0b2d6c8a4e71";
        var row = SheetLayout.Row(order, Aishath);

        Assert.Null(Cell(row, SheetLayout.OrderNo));
        Assert.Equal("offline:5f0c2a9e8b7d4c3a9e1f0b2d6c8a4e71", Cell(row, SheetLayout.AppKey));
    }

    [Fact]
    public void Row_APartPaidOrderSaysWhatIsLeftToCollect()
    {
        var order = Order();
        order.Payments.RemoveAt(1);
        // The 50 fee brings the total to 750, and with the cash payment removed 400 is paid. The
        // 200 refund is listed without changing that, which leaves 350 to collect.
        order.DeliveryFee = 50;
        order.Payments.Add(new() { Amount = 200, IsRefund = true });
        var row = SheetLayout.Row(order, Aishath);

        // Not fully paid, so there is no tick, and the dollar column is empty because the USD
        // payment was removed.
        Assert.Null(Cell(row, SheetLayout.Paid));
        Assert.Null(Cell(row, SheetLayout.Usd));
        Assert.Equal("Delivery MVR 50.00\nRefunded MVR 200.00\nPart paid: MVR 400.00 of MVR 750.00, MVR 350.00 to collect",
            Cell(row, SheetLayout.Description));
        // PayeeColor gives orange for a part-paid order and green for one paid in full.
        Assert.Equal(SheetLayout.PartPaidOrange, SheetLayout.PayeeColor(order));
    }

    [Fact]
    public void Row_AnUnpaidEnquiryToPickUp()
    {
        var order = Order();
        order.Status = OrderStatus.Enquiry;
        // The zone is trimmed and matched to the list's Pick up spelling.
        order.Zone = " pick up";
        order.IsDelivery = false;
        order.DeliveryAddress = null;
        order.Payments.Clear();
        // With no customer, the payee cell is empty.
        var row = SheetLayout.Row(order, null);

        Assert.Equal("Not confirmed yet", Cell(row, SheetLayout.Description));
        Assert.Equal("Pick up", Cell(row, SheetLayout.Zone));
        Assert.Null(Cell(row, SheetLayout.Payee));
        Assert.Null(Cell(row, SheetLayout.Method));
        // An order with no payments gets no colour.
        Assert.Null(SheetLayout.PayeeColor(order));
    }

    [Fact]
    public void Row_KeepsTextThatLooksLikeAFormulaAsText()
    {
        var order = Order();
        // A leading = or + would be read by the sheet as a formula, so an apostrophe is put in
        // front to keep the cell as text.
        order.CakeText = "=) Happy birthday";
        var row = SheetLayout.Row(order, new() { Name = "Aishath", Phone = "+960 7771234" });

        Assert.Equal("'=) Happy birthday", Cell(row, SheetLayout.Text));
        Assert.Equal("'+960 7771234", Cell(row, SheetLayout.Phone));
    }

    [Fact]
    public void Row_APhoneWithALeadingZeroStaysText() =>
        Assert.Equal("0771234", Cell(SheetLayout.Row(Order(), new() { Name = "Aishath", Phone = "0771234" }), SheetLayout.Phone));
}
