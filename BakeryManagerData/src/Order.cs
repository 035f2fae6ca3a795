using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace BakeryManager.Data;

/// <summary>
/// One cake order — the core of the app. The amount fields are worked out from the items and payments.
/// </summary>
public class Order
{
	// ------------------------------------------------------------------ identity & customer
	public int Id { get; set; }
	public int CustomerId { get; set; }
	public Customer? Customer { get; set; }

	// ------------------------------------------------------------------ the cake
	public string Size { get; set; } = "";        // "6\" Round", "3 × 6\" Tier", "12 cupcakes"
	public string Shape { get; set; } = "";       // Round / Square / Heart / Number / Cupcake pack …
	public string Flavor { get; set; } = "";
	public string Packaging { get; set; } = ""; // "Bento box", "Dots vanilla", "4 Tower box"
	public string Color { get; set; } = "";
	public string CakeText { get; set; } = "";    // exact wording on the cake
	public string Details { get; set; } = "";     // dietary, produce, notes for the baker

	/// <summary>
	/// Extra points to double-check on the order, stored as text.
	/// </summary>
	public string? Flags { get; set; }

	// ------------------------------------------------------------------ when & where
	public DateTime DueAt { get; set; }

	/// <summary>Where it goes, or a pick up. See Location.</summary>
	public string? Zone { get; set; }
	public bool IsDelivery { get; set; }
	public string? DeliveryAddress { get; set; }
	public decimal DeliveryFee { get; set; }
	public decimal Discount { get; set; }

	// ------------------------------------------------------------------ status & documents
	public OrderStatus Status { get; set; } = OrderStatus.Enquiry;

	/// <summary>The document numbers and dates given to this order.</summary>
	[JsonIgnore] public int? QuoteNumber { get; set; }
	public DateTime? QuotedOn { get; set; }
	[JsonIgnore] public int? InvoiceNumber { get; set; }
	[JsonIgnore] public DateTime? InvoicedOn { get; set; }

	// ------------------------------------------------------------------ owner-only workflow
	/// <summary>When to follow up on a quote.</summary>
	public DateTime? FollowUpAfter { get; set; }
	/// <summary>The moment it went out for delivery.</summary>
	public DateTime? OnTheWayAt { get; set; }
	public DateTime? DeliveredAt { get; set; }
	public string? Driver { get; set; }
	/// <summary>The colour label on the order's card, one of OrderColors' labels; null for none.</summary>
	public string? ColorLabel { get; set; }

	// ------------------------------------------------------------------ bookkeeping
	public string? ImportKey { get; set; }
	public string? CreatedBy { get; set; }
	public string? UpdatedBy { get; set; }
	public DateTime? UpdatedAt { get; set; }
	public int Version { get; set; }

	/// <summary>
	/// A zone always wins over the IsDelivery flag: any zone that CakeOptions treats as pick up
	/// shows as "Pick up" even when IsDelivery is set.
	/// </summary>
	[NotMapped, JsonIgnore] public string Location =>
		!string.IsNullOrWhiteSpace(Zone) ? (CakeOptions.IsPickUp(Zone) ? CakeOptions.PickUp : Zone.Trim())
		: IsDelivery ? CakeOptions.NoZoneDelivery : CakeOptions.LocationNotSet;

	/// <summary>
	/// Follows Location, so changing its wording changes the rank CakeOptions gives it.
	/// </summary>
	[NotMapped, JsonIgnore] public int LocationRank => CakeOptions.LocationRank(Location);

	/// <summary>"Today · Sunday 14 June 2026" — the day's title in the card list.</summary>
	[NotMapped, JsonIgnore] public string DayLabel =>
		(DueAt.Date == DateTime.Today ? "Today · " : DueAt.Date == DateTime.Today.AddDays(1) ? "Tomorrow · " : "")
		+ DueAt.ToString("dddd d MMMM yyyy");

	/// <summary>Size, shape, flavour and packaging in one line.</summary>
	[NotMapped, JsonIgnore] public string CakeSummary => Summarize(Size, Shape, Flavor, Packaging);

	/// <summary>The one place the cake wording is put together: "size shape · flavour · packaging",
	/// leaving out the blank parts.</summary>
	public static string Summarize(string size, string shape, string flavor, string packaging) =>
		string.Join(" · ", new[] { string.Join(" ", new[] { size, shape }.Where(s => !string.IsNullOrWhiteSpace(s))), flavor, packaging }
			.Where(s => !string.IsNullOrWhiteSpace(s)));

	// The first reference picture and the first print picture on the order, if any.
	[NotMapped, JsonIgnore] public string? ReferencePicture => Images.FirstOrDefault(i => i.Kind == ImageKind.Reference)?.FileName;
	/// <summary>
	/// Only the first picture of each kind is taken, in list order; others of that kind are ignored
	/// here.
	/// </summary>
	[NotMapped, JsonIgnore] public string? PrintPicture => Images.FirstOrDefault(i => i.Kind == ImageKind.Print)?.FileName;

	/// <summary>A balance is left on a booked order. A new, quoted or cancelled order never owes.</summary>
	[NotMapped, JsonIgnore] public bool Owes => Balance > 0 && Status is not (OrderStatus.Enquiry or OrderStatus.Quoted or OrderStatus.Cancelled);

	/// <summary>"Tel 7xxxxxxx" and "@username" on separate lines, from the customer. The username is left out when it is just the customer's name. Null when there is neither.</summary>
	[NotMapped, JsonIgnore] public string? ContactLine => string.Join(Environment.NewLine, new[]
	{
		string.IsNullOrWhiteSpace(Customer?.Phone)   ? null : "Tel " + Customer.Phone.Trim(),
		string.IsNullOrWhiteSpace(Customer?.Contact)
			|| string.Equals(Customer.Contact.Trim().TrimStart('@'), Customer.Name.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase) ? null : "@" + Customer.Contact.Trim().TrimStart('@')
	}.OfType<string>()) is { Length: > 0 } contacts ? contacts : null;

	/// <summary>The delivery address on one line, or null for a pick up or when no address is set.</summary>
	[NotMapped, JsonIgnore] public string? DeliveryLine =>
		IsDelivery && !string.IsNullOrWhiteSpace(DeliveryAddress)
			? string.Join(' ', DeliveryAddress.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			: null;

	/// <summary>A refund was given back on this order.</summary>
	[NotMapped, JsonIgnore] public bool HasRefund => Payments.Any(p => p.IsRefund);

	/// <summary>Owes money and nothing has been paid yet.</summary>
	[NotMapped, JsonIgnore] public bool Unpaid => Owes && Paid <= 0;

	// New, quoted or cancelled — not a booked order.
	[NotMapped, JsonIgnore] public bool NotBooked => Status is OrderStatus.Quoted or OrderStatus.Enquiry or OrderStatus.Cancelled;

	/// <summary>The cake size wording, worked out by CakeOptions.</summary>
	[NotMapped, JsonIgnore] public string? BigCake => CakeOptions.BigCake(this);

	// ------------------------------------------------------------------ money
	[NotMapped, JsonIgnore] public decimal Subtotal => Items.Sum(i => i.Amount);
	/// <summary>
	/// Can go negative when the discount exceeds items plus delivery fee; nothing here clamps it.
	/// </summary>
	[NotMapped, JsonIgnore] public decimal Total => Subtotal + DeliveryFee - Discount;

	/// <summary>Cash taken for this order. Refunds are kept apart. Paid &gt; Total means credit on the account.</summary>
	[NotMapped, JsonIgnore] public decimal Paid => Payments.Where(p => !p.IsRefund).Sum(p => p.Amount);
	/// <summary>
	/// Refund amounts are summed as they are stored, so a refund is expected to be entered as a
	/// positive amount.
	/// </summary>
	[NotMapped, JsonIgnore] public decimal Refunded => Payments.Where(p => p.IsRefund).Sum(p => p.Amount);
	/// <summary>
	/// Refunds do not enter this; Paid already leaves them out, so a refund does not change the
	/// balance by itself. A negative result means the customer has credit.
	/// </summary>
	[NotMapped, JsonIgnore] public decimal Balance => Total - Paid;

	// The US-dollar part of the payments (refunds left out): the dollars handed over, and the
	// amount those payments were booked at.
	[NotMapped, JsonIgnore] public decimal PaidUsd => Payments.Where(p => !p.IsRefund).Sum(p => p.Usd ?? 0);
	/// <summary>
	/// Sums the booked amount of each non-refund payment that carries a USD figure, whatever the
	/// USD value is, so a Usd of zero still counts its Amount here.
	/// </summary>
	[NotMapped, JsonIgnore] public decimal PaidUsdInMvr => Payments.Where(p => p.Usd.HasValue && !p.IsRefund).Sum(p => p.Amount);

	/// <summary>The orders' totals split into MVR and the USD taken. Null when no USD was taken.</summary>
	public static string? UsdSplit(IEnumerable<Order> orders)
	{
		// The orders are listed once so the several sums below walk the same sequence rather than
		// enumerating the source again.
		var c = orders.ToList();
		var usd = c.Sum(o => o.PaidUsd);
		// No dollars handed over across all orders gives null, so the caller shows no split line.
		if (usd <= 0) return null;
		var usdInMvr = c.Sum(o => o.PaidUsdInMvr);
		var cu = CultureInfo.InvariantCulture;
		// MVR part is the total less what the USD payments were booked at. Example: total 2,000
		// with a USD payment of 50 booked at 771 gives "MVR 1,229 + USD 50 (= MVR 771)". Refunds
		// are not taken off here.
		return $"MVR {(c.Sum(o => o.Total) - usdInMvr).ToString("#,0", cu)} + USD {usd.ToString("#,0.##", cu)} (= MVR {usdInMvr.ToString("#,0", cu)})";
	}

	public string Title { get; set; } = "";

	public DateTime CreatedAt { get; set; } = DateTime.Now;

	public List<OrderItem> Items { get; set; } = new();
	public List<Payment> Payments { get; set; } = new();
	public List<OrderImage> Images { get; set; } = new();
}

/// <summary>
/// A separate line on the order: quantity times unit price, less a discount.
/// </summary>
public class OrderItem : INotifyPropertyChanged
{
	public int Id { get; set; }
	public int OrderId { get; set; }

	private string _description = "";
	public string Description { get => _description; set => Set(ref _description, value); }

	private string? _details;
	public string? Details { get => _details; set => Set(ref _details, value); }
	private decimal _quantity = 1;
	private decimal _unitPrice;
	private decimal _discount;

	/// <summary>
	/// Each setter also raises a change for Amount, since Amount is worked out and has no setter of
	/// its own to announce it.
	/// </summary>
	public decimal Quantity { get => _quantity; set { Set(ref _quantity, value); Notify(nameof(Amount)); } }
	public decimal UnitPrice { get => _unitPrice; set { Set(ref _unitPrice, value); Notify(nameof(Amount)); } }
	public decimal Discount { get => _discount; set { Set(ref _discount, value); Notify(nameof(Amount)); } }

	/// <summary>
	/// Example: 3 at 150 less 50 gives 400. The discount is per line, not per unit, and can take
	/// the amount below zero.
	/// </summary>
	[NotMapped, JsonIgnore] public decimal Amount => Quantity * UnitPrice - Discount;

	public event PropertyChangedEventHandler? PropertyChanged;
	/// <summary>
	/// Raises the event on every assignment, even when the value is unchanged.
	/// </summary>
	private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null) { field = value; Notify(name); }
	private void Notify(string? n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

public class Payment
{
	public int Id { get; set; }
	public int OrderId { get; set; }
	public DateTime PaidOn { get; set; } = DateTime.Today;
	public decimal Amount { get; set; }
	public string? Note { get; set; }

	/// <summary>Back to the customer — kept out of the paid total, so the balance does not change by itself.</summary>
	public bool IsRefund { get; set; }

	/// <summary>What was actually handed over in US dollars, if any of it was.</summary>
	public decimal? Usd { get; set; }

	/// <summary>The rate the conversion was made at.</summary>
	public decimal? UsdRate { get; set; }

	/// <summary>"USD 4,320.00" — null when none of it was US$.</summary>
	[NotMapped, JsonIgnore] public string? UsdText => Usd is { } u
		? "USD " + u.ToString("#,0.00", CultureInfo.InvariantCulture) : null;
	public PaymentMethod Method { get; set; } = PaymentMethod.Transfer;
}

/// <summary>
/// One Order has many OrderImage; each OrderImage belongs to exactly one Order.
/// A free picture on an order — the inspiration, or how it ended up.
/// </summary>
public class OrderImage
{
	public int Id { get; set; }
	public int OrderId { get; set; }
	public string FileName { get; set; } = "";  // Just the file name.
	public ImageKind Kind { get; set; }
	public string? Note { get; set; }
	public DateTime AddedAt { get; set; } = DateTime.Now;
}

public class PriceEntry
{
	public int Id { get; set; }
	public string Size { get; set; } = "";
	public string? Flavor { get; set; }
	public string? Packaging { get; set; }   // e.g. Box for (tiered)
	public decimal Price { get; set; }

	/// <summary>What making it costs, so the margin is seen. Null means not filled in yet.</summary>
	public decimal? Cost { get; set; }

	/// <summary>Null while there is no cost or no price to work from.</summary>
	[NotMapped, JsonIgnore] public decimal? Margin => Cost is { } c && Price > 0 ? (Price - c) / Price : null;
}

/// <summary>What was spent running the bakery — ingredients, packaging, petrol and the like.</summary>
public class Expense
{
	public int Id { get; set; }
	public DateTime Date { get; set; } = DateTime.Today;
	public string Category { get; set; } = "Ingredients";
	public string? Description { get; set; }
	public decimal Amount { get; set; }

	// Saved as free text, not as links to other records.
	public string? Method { get; set; }
	public string? Supplier { get; set; }
}

// ============================================================================
// Staff and settings
// ============================================================================
public class User
{
	public int Id { get; set; }
	public string Username { get; set; } = "";
	public string DisplayName { get; set; } = "";
	[JsonIgnore] public string PasswordHash { get; set; } = "";   // never hand the hash to a client
	public Role Role { get; set; } = Role.Staff;
	public bool IsActive { get; set; } = true;
	public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>
/// The business's own settings: name, phone numbers,
/// bank lines, delivery fees per zone, document footers and number counters.
/// </summary>
public class AppSettings
{
	public int Id { get; set; }

	public string BusinessName { get; set; } = "My Home Bakery";
	public string? Phone { get; set; }
	public string? Email { get; set; }
	public string? Address { get; set; }
	public string? TaxNumber { get; set; }
	public string? LogoPath { get; set; }

	public string? BankDetails { get; set; }
	public string QuoteTerms { get; set; } = "A 50% deposit confirms your booking.";
	public string Footer { get; set; } = "Thank you for your order!";
	public string? PaymentMessage { get; set; }
	public string? DeliveryMessage { get; set; }

	public int QuoteValidDays { get; set; } = 7;
	/// <summary>
	/// Default rate used when no other rate is set; payments keep their own UsdRate, so changing
	/// this does not alter past payments.
	/// </summary>
	public decimal UsdRate { get; set; } = 15.42m;
	public List<ZoneFee> ZoneFees { get; set; } = new();

	// Which documents the business uses and how they look.
	public DocumentOptions Documents { get; set; } = new();

	// The next number for each kind of document.
	public int NextQuoteNumber { get; set; } = 1;
	/// <summary>
	/// Handed out and advanced elsewhere; CountersYear records which year these numbers belong to.
	/// </summary>
	public int NextInvoiceNumber { get; set; } = 1;
	public int NextReceiptNumber { get; set; } = 1;
	/// <summary>The year the counters belong to.</summary>
	public int CountersYear { get; set; }

	public bool QuickAddPaid { get; set; } = true;

	// Reminders before an order is due.
	public int ReminderMinutes { get; set; } = 60;
	public bool ReminderSound { get; set; } = true;
	public bool InstagramPictures { get; set; } = true;

	/// <summary>Whether the messages sidebar and customer messages are shown.</summary>
	public bool ShowMessages { get; set; } = true;

	// The message templates — the wording is the business' own and is changed in settings.
	// Null keeps the general wording.
	public string? MessageConfirm { get; set; }
	public string? MessageReminder { get; set; }
	public string? MessageReady { get; set; }
	public string? MessageBalance { get; set; }

	/// <summary>
	/// Zone names match after trimming and ignoring case; the first match is taken if names repeat.
	/// An unknown or null zone gives a fee of 0, not an error.
	/// </summary>
	public decimal FeeFor(string? zone) => ZoneFees
		.FirstOrDefault(z => string.Equals(z.Zone.Trim(), zone?.Trim(), StringComparison.OrdinalIgnoreCase))?.Fee ?? 0;

	// Automatic backup: where it goes and when it last ran.
	public bool AutoBackup { get; set; } = true;
	public string? BackupFolder { get; set; }
	public DateTime? LastBackupAt { get; set; }

	/// <summary>
	/// Blank parts leave empty lines, since the three are always joined with newlines.
	/// </summary>
	[NotMapped, JsonIgnore] public string OwnWords => $"{PaymentMessage}\n{DeliveryMessage}\n{Phone}";

	public string? SheetUrl { get; set; }   // The URL of the Google Sheet to import.
	/// <summary>The Google Sheets key.</summary>
	public string? SheetKey { get; set; }
	/// <summary>How the window looks.</summary>
	public string? Look { get; set; }
	/// <summary>The accent colour theme.</summary>
	public string? AccentTheme { get; set; }
	public int StyleVersion { get; set; }

	/// <summary>What colour the cake cards take.</summary>
	public string? ColorBy { get; set; }

	/// <summary>What the main window opens to.</summary>
	public string? StartScreen { get; set; }

	/// <summary>Which day the Week view counts its seven from.</summary>
	public string? WeekStart { get; set; }

	/// <summary>24-hour clock throughout. Off keeps the 12-hour one.</summary>
	public bool Use24Hour { get; set; }

	/// <summary>What a new order's pick-up time starts as — e.g. "3:00 PM".</summary>
	public string? QuickAddTime { get; set; }

	/// <summary>What a new order's zone starts as.</summary>
	public string? QuickAddZone { get; set; }

	public bool DarkMode { get; set; }                // the window's dark chrome

	public string? AppName { get; set; }
	
	public bool SidebarCollapsed { get; set; }        // the main "Today" list panel

	public bool MessagesSidebarOpen { get; set; }     // the optional right-side panel only

	/// <summary>The message sites, stored as text.</summary>
	public string? MessagesSites { get; set; }
}

/// <summary>The delivery fee for one area.</summary>
public class ZoneFee
{
	public string Zone { get; set; } = "";
	public decimal Fee { get; set; }
}
