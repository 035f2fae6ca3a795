/*
 * Checks the money rules of orders, zone fees and café settlements. Order.Total takes each line's
 * quantity times price less its line discount, adds the delivery fee and takes off the order
 * discount. Paid sums the payments that aren't refunds, Refunded sums the refunds on their own,
 * and Owes needs both a balance left and a booked status.
 */
using BakeryManager.Data;

namespace BakeryManager.Tests;

public class MoneyTests
{
    // 2 × 300 less 50 on the line, plus 100, plus a 50 delivery fee, less 20 off the order: 680.
    static Order Order(OrderStatus status = OrderStatus.Confirmed) => new()
    {
        Status = status,
        Items =
        [
            new() { Description = "Chocolate cupcakes", Quantity = 2, UnitPrice = 300, Discount = 50 },
            new() { Description = "Candles", UnitPrice = 100 },
        ],
        DeliveryFee = 50,
        Discount = 20,
        Payments =
        [
            new() { Amount = 300 },
            new() { Amount = 200, Usd = 13, UsdRate = 15.42m, Method = PaymentMethod.Cash },
        ],
    };

    [Fact]
    public void AnOrdersMoney()
    {
        var order = Order();

        Assert.Equal(680, order.Total);
        // The cash payment counts by its Amount of 200 MVR, not by its 13 dollars converted at the
        // rate.
        Assert.Equal(500, order.Paid);
        Assert.Equal(180, order.Balance);
        Assert.True(order.Owes);
    }

    [Fact]
    public void FeeFor_TheDeliveryFeeOfAZone()
    {
        // Zone names are trimmed and compared without regard to case.
        var settings = new AppSettings { ZoneFees = [new() { Zone = "Phase 2", Fee = 50 }, new() { Zone = "Male ", Fee = 100 }] };

        Assert.Equal(50, settings.FeeFor(" phase 2 "));
        // An order with no zone has no delivery fee.
        Assert.Equal(0, settings.FeeFor(null));
    }

    [Fact]
    public void ARefundIsKeptApartFromWhatWasPaid()
    {
        var order = Order();
        order.Payments.Add(new() { Amount = 180 });
        order.Payments.Add(new() { Amount = 100, IsRefund = true });

        // The balance stays at 0 after the refund, because the refund is not added back to what is
        // owed.
        Assert.Equal(680, order.Paid);
        Assert.Equal(100, order.Refunded);
        Assert.Equal(0, order.Balance);
        Assert.False(order.Owes);
    }

    [Theory]
    [InlineData(OrderStatus.Enquiry, false)]
    [InlineData(OrderStatus.Quoted, false)]
    [InlineData(OrderStatus.Cancelled, false)]
    [InlineData(OrderStatus.Confirmed, true)]
    public void Owes_OnlyABookedOrder(OrderStatus status, bool owes) => Assert.Equal(owes, Order(status).Owes);

    [Fact]
    public void UsdSplit_AddsUpTheOrders_AndIsNullWithoutDollars()
    {
        var inMvr = new Order { Items = [new() { Description = "Cake", UnitPrice = 1500 }], Payments = [new() { Amount = 1500 }] };

        // 1,980 equals the two totals, 680 and 1,500, less the 200 MVR that came in as USD 13.
        Assert.Equal("MVR 1,980 + USD 13 (= MVR 200)", BakeryManager.Data.Order.UsdSplit([Order(), inMvr]));
        // The result is null when no payment carries dollars.
        Assert.Null(BakeryManager.Data.Order.UsdSplit([inMvr]));
    }

    // Chocolate at 25: 10 delivered, 8 sold. Vanilla at 30: 5 delivered, no count of what sold.
    [Theory]
    [InlineData(true, 200)]
    [InlineData(false, 400)]
    public void Due_ACafeOwesForWhatSoldOrForWhatWasDelivered(bool paysForSold, int due)
    {
        var day = new CafeDay
        {
            Counts =
            [
                new() { Item = "Chocolate", Price = 25, Delivered = 10, Sold = 8 },
                new() { Item = "Vanilla", Price = 30, Delivered = 5 },
            ],
        };

        // Paying for what sold gives 8 × 25 = 200, and Vanilla adds nothing because it has no Sold
        // count. Paying for what was delivered gives 10 × 25 + 5 × 30 = 400.
        Assert.Equal(due, day.Due(new Cafe { PaysForSold = paysForSold }));
    }
}
