/*
 * Checks how quotations, invoices and receipts are numbered and labelled. DocumentOptions.Format
 * builds a number from a prefix for the kind, an optional year and a zero-padded counter.
 * Document.State derives a label from the status, the due date compared with today and the amount
 * paid passed in, and DepositAmount comes from DepositPercent of the total.
 */
using BakeryManager.Data;

namespace BakeryManager.Tests;

public class DocumentTests
{
    // State reads DateTime.Today itself, so due dates are set relative to it.
    // 950 and a 50 delivery fee: 1,000, with a 30% deposit asked.
    static Document Doc(DocumentKind kind, DocumentStatus status, int? dueInDays) => new()
    {
        Kind = kind,
        Status = status,
        DueOn = dueInDays is { } d ? DateTime.Today.AddDays(d) : null,
        DepositPercent = 30,
        Lines = [new() { Description = "6 inch Round · Chocolate", UnitPrice = 950 }],
        DeliveryFee = 50,
    };

    [Fact]
    public void Format_AndState_OfADocument()
    {
        // The default options include the year followed by a dash and pad the counter to five
        // digits, so 12 becomes 00012.
        Assert.Equal("QT2026-00012", new DocumentOptions().Format(DocumentKind.Quotation, 12, 2026));
        // Paying the full 1,000 gives Paid even though the stored status is only Sent.
        Assert.Equal("Paid", Doc(DocumentKind.Invoice, DocumentStatus.Sent, 3).State(1000));
    }

    [Theory]
    [InlineData(DocumentKind.Invoice, true, 3, "INV2026-007")]
    [InlineData(DocumentKind.Receipt, false, 5, "RCPT00007")]
    public void Format_NumbersByTheSettings(DocumentKind kind, bool yearly, int digits, string number) =>
        Assert.Equal(number, new DocumentOptions { YearlyNumbers = yearly, Digits = digits }.Format(kind, 7, 2026));

    [Theory]
    [InlineData(DocumentStatus.Sent, -1, "Expired")]
    [InlineData(DocumentStatus.Sent, 0, "Sent")]        // due today is not expired yet
    [InlineData(DocumentStatus.Accepted, -1, "Accepted")]
    [InlineData(DocumentStatus.Void, 5, "Void")]
    public void State_OfAQuote(DocumentStatus status, int dueInDays, string state) =>
        Assert.Equal(state, Doc(DocumentKind.Quotation, status, dueInDays).State(0));

    /// <summary>
    /// Thirty percent of 1,000 is 300, so exactly 300 paid reads as Deposit paid and 250 as Partly
    /// paid. An Accepted invoice reads as Sent.
    /// </summary>
    [Theory]
    [InlineData(DocumentStatus.Sent, -1, 300, "Overdue")]    // overdue wins over a deposit
    [InlineData(DocumentStatus.Sent, 3, 300, "Deposit paid")]
    [InlineData(DocumentStatus.Sent, 3, 250, "Partly paid")]
    [InlineData(DocumentStatus.Draft, null, 0, "Draft")]
    [InlineData(DocumentStatus.Accepted, 0, 0, "Sent")]
    public void State_OfAnInvoice(DocumentStatus status, int? dueInDays, int paid, string state) =>
        Assert.Equal(state, Doc(DocumentKind.Invoice, status, dueInDays).State(paid));

    [Theory]
    [InlineData(0)]
    [InlineData(100)]
    public void State_NoDepositIsAskedAtNoneOrAll_SoAPartPaymentIsPartlyPaid(int percent)
    {
        var invoice = Doc(DocumentKind.Invoice, DocumentStatus.Sent, 3);
        // At 0% or 100% there is no deposit amount, so 300 of 1,000 can only count as partly paid.
        invoice.DepositPercent = percent;

        Assert.Null(invoice.DepositAmount);     // nothing printed as a deposit
        Assert.Equal("Partly paid", invoice.State(300));
    }

    [Fact]
    public void State_AnEmptyInvoiceIsNeverPaid_AndAReceiptIsIssued()
    {
        var empty = Doc(DocumentKind.Invoice, DocumentStatus.Draft, 3);
        empty.Lines.Clear();
        // With no lines and no fee the total is zero, yet a Draft with nothing paid stays Draft
        // instead of turning Paid.
        empty.DeliveryFee = 0;
        Assert.Equal("Draft", empty.State(0));

        // A receipt reads Issued even with a due date nine days in the past.
        var receipt = new Document { Kind = DocumentKind.Receipt, DueOn = DateTime.Today.AddDays(-9), ReceiptAmount = 500 };
        Assert.Equal("Issued", receipt.State(0));
    }
}
