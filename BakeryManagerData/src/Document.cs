using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace BakeryManager.Data;

/// <summary>
/// A quotation, an invoice or a receipt — the numbered record of what a cake cost.
/// </summary>
public class Document
{
    public int Id { get; set; }

    /// <summary>The order the document is kept against.</summary>
    public int OrderId { get; set; }

    /// <summary>A quote, an invoice or a receipt.</summary>
    public DocumentKind Kind { get; set; }

    /// <summary>The number within its kind.</summary>
    public int Sequence { get; set; }

    /// <summary>The number as it is printed.</summary>
    public string Number { get; set; } = "";

    /// <summary>Where a quote or an invoice has got to. A receipt is simply recorded.</summary>
    public DocumentStatus Status { get; set; }

    /// <summary>The day the document is dated.</summary>
    public DateTime IssuedOn { get; set; } = DateTime.Today;

    /// <summary>When a quote expires, or an invoice is due.</summary>
    public DateTime? DueOn { get; set; }

    /// <summary>The customer, kept on the document so it does not change under it.</summary>
    public string CustomerName { get; set; } = "";
    public string? CustomerPhone { get; set; }

    /// <summary>The person to contact — "Contact: ..." on a printed document.</summary>
    public string? CustomerContact { get; set; }
    public string? CustomerAddress { get; set; }
    public string? CustomerCompany { get; set; }
    public string? CustomerEmail { get; set; }
    public string? CustomerTaxNumber { get; set; }

    /// <summary>What the document is for, printed above the lines.</summary>
    public string? Subject { get; set; }

    /// <summary>The delivery charge, kept as it was quoted.</summary>
    public decimal DeliveryFee { get; set; }

    /// <summary>A charge off the whole document.</summary>
    public decimal Discount { get; set; }

    /// <summary>The deposit asked for, when one is — a percentage, shown when the document is printed.</summary>
    public decimal? DepositPercent { get; set; }

    /// <summary>The charges, in the order they are printed.</summary>
    public List<OrderItem> Lines { get; set; } = [];

    /// <summary>
    /// The sum of the line amounts, before the delivery fee and the document discount.
    /// </summary>
    [NotMapped] [JsonIgnore]
    public decimal Subtotal => Lines.Sum(l => l.Amount);

    /// <summary>What the document comes to — the lines, the delivery, less the discount. On a receipt, the money received.</summary>
    [NotMapped] [JsonIgnore]
    public decimal Total => Kind == DocumentKind.Receipt ? ReceiptAmount : Subtotal + DeliveryFee - Discount;

    /// <summary>
    /// The line discounts added up, for printing; this sum takes no part in Total.
    /// </summary>
    [NotMapped] [JsonIgnore]
    public decimal LineDiscounts => Lines.Sum(l => l.Discount);

    /// <summary>The deposit asked for, where one is — a percentage of the total, shown when the document is printed.</summary>
    [NotMapped] [JsonIgnore]
    public decimal? DepositAmount => DepositPercent is > 0 and < 100
        ? Math.Round(Total * DepositPercent.Value / 100, 2)
        : null;

    /// <summary>The payment a receipt was written for, and the method it was paid by, on a receipt.</summary>
    public int? PaymentId { get; set; }
    public decimal ReceiptAmount { get; set; }
    public string? ReceiptMethod { get; set; }

    /// <summary>The quote an invoice was made from.</summary>
    public int? FromDocumentId { get; set; }

    public string? Notes { get; set; }
    public string? Terms { get; set; }

    /// <summary>
    /// Any kind other than a quotation or an invoice is named a receipt.
    /// </summary>
    [NotMapped] [JsonIgnore]
    public string KindName => Kind switch
    {
        DocumentKind.Quotation => "Quotation",
        DocumentKind.Invoice => "Invoice",
        _ => "Receipt"
    };

    /// <summary>What the document is now — a quote past its date that was neither accepted nor declined is Expired, an invoice past its date with something still to pay is Overdue.</summary>
    public string State(decimal paid)
    {
        // Void comes before every other state, whatever the kind or the payments.
        if (Status == DocumentStatus.Void) return "Void";

        var today = DateTime.Today;
        switch (Kind)
        {
            // An accepted or declined quote keeps that status after its date; only a quote still
            // open past its date is shown as Expired.
            case DocumentKind.Quotation:
                if (Status is DocumentStatus.Accepted or DocumentStatus.Declined) return Status.ToString();
                // A quote due today is not yet expired; only a date before today counts.
                if (DueOn is { } due && due.Date < today) return "Expired";
                return Status.ToString();

            // A receipt records money already taken, so its state never depends on payments or
            // dates.
            case DocumentKind.Receipt:
                return "Issued";

            // An invoice is the remaining case. The checks run in order: Paid wins over Overdue,
            // and Overdue wins over any part payment.
            default:
                // A total of zero or less is never Paid, so an empty invoice falls through to the
                // date and draft checks.
                if (Total > 0 && paid >= Total) return "Paid";
                if (DueOn is { } d && d.Date < today) return "Overdue";
                if (paid > 0)
                {
                    var deposit = DepositAmount;
                    // With a 30% deposit on a 1000 total, a payment of 300 gives "Deposit paid"
                    // and 250 gives "Partly paid"; with no deposit asked, any part payment is
                    // "Partly paid".
                    return deposit is not null && paid >= deposit ? "Deposit paid" : "Partly paid";
                }
                // A status of Sent, Accepted or anything else besides Draft is shown as "Sent"
                // here.
                return Status == DocumentStatus.Draft ? "Draft" : "Sent";
        }
    }

    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>Who made it, and when and by whom it was last changed.</summary>
    public string? CreatedBy { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
    public DateTime? SentAt { get; set; }

    /// <summary>Which version of the document this is.</summary>
    public int Version { get; set; }
}

/// <summary>
/// The settings a quotation, an invoice and a receipt are printed with — which parts of an
/// order appear on them, the look of the page, and the numbering.
/// </summary>
public class DocumentOptions
{
    /// <summary>
    /// The choices offered for the look of a document; the defaults below are taken from these
    /// lists.
    /// </summary>
    public static readonly string[] Templates = ["Classic", "Modern", "Minimal", "Compact"];
    public static readonly string[] Fonts = ["Segoe UI", "Bahnschrift", "Georgia", "Arial", "Calibri", "Cambria"];
    public static readonly string[] Papers = ["A4", "A5", "Letter"];

    public string Template { get; set; } = "Classic";
    /// <summary>Null is "Same as the app": written out as null, so it isn't left off and read
    /// back as the default.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? Color { get; set; } = "#8B2F3D";
    public string Font { get; set; } = "Segoe UI";
    public string Paper { get; set; } = "A4";

    public bool ShowLogo { get; set; } = true;

    /// <summary>The shape, size, flavour and special features of the cake.</summary>
    public bool ShowCakeDetails { get; set; } = true;

    /// <summary>The photograph a pictured order was made from.</summary>
    public bool ShowPictures { get; set; } = true;
    public bool ShowCustomerPhone { get; set; } = true;
    public bool ShowDelivery { get; set; } = true;

    /// <summary>Whether the order a document came from is printed on it.</summary>
    public bool ShowOrderNumber { get; set; } = true;
    public bool ShowPaymentHistory { get; set; } = true;

    /// <summary>Where the deposit or the whole amount is to be paid.</summary>
    public bool ShowBankDetails { get; set; } = true;
    public bool ShowQr { get; set; } = true;

    /// <summary>The name and the picture of the signature.</summary>
    public bool ShowSignature { get; set; } = true;

    /// <summary>
    /// Prefixes are joined to the number exactly as written, with no separator added.
    /// </summary>
    public string QuotePrefix { get; set; } = "QT";
    public string InvoicePrefix { get; set; } = "INV";
    public string ReceiptPrefix { get; set; } = "RCPT";
    /// <summary>
    /// Clamped to between 1 and 8 when formatting, so 0 still gives a one-digit number.
    /// </summary>
    public int Digits { get; set; } = 5;

    /// <summary>Whether the year is part of the number.</summary>
    public bool YearlyNumbers { get; set; } = true;

    /// <summary>How many days an invoice may be paid within — used for its due date.</summary>
    public int InvoiceDueDays { get; set; } = 3;

    /// <summary>The deposit asked for, where one is — a percentage, printed on a quotation and an invoice that asks for it.</summary>
    public decimal? DepositPercent { get; set; }

    public string? QuoteNotes { get; set; }
    public string? InvoiceNotes { get; set; }
    public string? InvoiceTerms { get; set; }
    public string? ReceiptNotes { get; set; }

    /// <summary>The name where an invoice is to be signed, and the picture of it.</summary>
    public string? SignaturePicture { get; set; }
    public string? SignatureName { get; set; }

    public string? QrPicture { get; set; }
    public string? QrCaption { get; set; }

    /// <summary>The message sent with a shared document, with {name}, {number}, {total}, {due} and {business} filled in.</summary>
    public string ShareQuote { get; set; } = "Hi {name}! Here is your quotation {number}. Total: {total}. Just let us know and we'll book it in. Thank you! – {business}";
    public string ShareInvoice { get; set; } = "Hi {name}, here is your invoice {number}. Amount due: {due}. Thank you! – {business}";
    public string ShareReceipt { get; set; } = "Hi {name}, here is your receipt {number} for {total}. Thank you for your order! – {business}";

    /// <summary>The prefix for a kind of document.</summary>
    public string Prefix(DocumentKind kind) => kind switch
    {
        DocumentKind.Quotation => QuotePrefix,
        DocumentKind.Invoice => InvoicePrefix,
        _ => ReceiptPrefix
    };

    /// <summary>The number a document is printed as — the prefix, the year where the numbering begins with it, and the digits.</summary>
    public string Format(DocumentKind kind, int sequence, int year) =>
        Prefix(kind) + (YearlyNumbers ? $"{year}-" : "") + sequence.ToString(new string('0', Math.Clamp(Digits, 1, 8)));
}

/// <summary>A receipt to be written for one of a customer's payments.</summary>
public record ReceiptRequest(int OrderId, int PaymentId);

/// <summary>A quote or an invoice to be saved, and whether its order is to be moved on with it.</summary>
public record SaveDocumentRequest(Document Document, bool UpdateOrder);

/// <summary>A document as it has been saved, with the order it is kept against.</summary>
public record SavedDocument(Document Document, Order Order);

/// <summary>A change of where a quote or an invoice has got to.</summary>
public record DocumentStatusRequest(DocumentStatus Status);
