// A small working replacement for the bakery server, which is not in this repository, written from the client's calls.
// This file is the work behind the calls: accounts, sync, orders, documents and giveaways. Callers hold the Db's lock.
using System.Globalization;
using System.Security.Cryptography;
using BakeryManager.Data;

namespace BakeryServer;

public partial class Bakery(Db db)
{
  private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
  private static string Money(decimal amount) => amount.ToString("#,0.##", Inv);

  // ------------------------------------------------------------------ accounts

  public bool NeedsSetup => (long)db.Scalar("SELECT count(*) FROM users")! == 0;

  /// <summary>The active user a bearer token belongs to; anything else is a 401.</summary>
  public User SignedInUser(string? authorization)
  {
    var token = authorization is { } h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : "";
    return db.Rows<User>("SELECT u.json FROM tokens t JOIN users u ON u.id = t.user_id WHERE t.token = @p0", token).FirstOrDefault()
      is { IsActive: true } user ? user : throw Fail.Detail(401, "Please sign in again.");
  }

  private static string Hash(string password)
  {
    var salt = RandomNumberGenerator.GetBytes(16);
    var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
    return $"pbkdf2-sha256$100000${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
  }

  private static bool Verify(string password, string stored)
  {
    var parts = stored.Split('$');
    if (parts.Length != 4) return false;
    var want = Convert.FromBase64String(parts[3]);
    var got = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[2]), int.Parse(parts[1], Inv), HashAlgorithmName.SHA256, want.Length);
    return CryptographicOperations.FixedTimeEquals(got, want);
  }

  private string NewToken(int userId)
  {
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    db.Exec("INSERT INTO tokens(token, user_id, created) VALUES(@p0, @p1, @p2)", token, userId, Clock.Text(Clock.Now));
    return token;
  }

  /// <summary>Signs the user out everywhere but the token kept (if any).</summary>
  private void Revoke(int userId, string? keep) => db.Exec("DELETE FROM tokens WHERE user_id = @p0 AND token <> @p1", userId, keep ?? "");

  private void SaveUser(User user, string hash) => db.Save("users", user, ("username", user.Username), ("hash", hash));
  private string StoredHash(int id) => (string)db.Scalar("SELECT hash FROM users WHERE id = @p0", id)!;

  public User AddUser(NewUserRequest r)
  {
    var username = (r.Username ?? "").Trim().ToLowerInvariant();
    if (username == "" || string.IsNullOrWhiteSpace(r.DisplayName)) throw Fail.Detail(400, "A name and a username are needed.");
    if (string.IsNullOrEmpty(r.Password)) throw Fail.Detail(400, "A password is needed.");
    if ((long)db.Scalar("SELECT count(*) FROM users WHERE username = @p0", username)! > 0)
      throw Fail.Detail(409, $"There is already someone with the username {username}.");
    var user = new User { Username = username, DisplayName = r.DisplayName.Trim(), Role = r.Role, IsActive = true, CreatedAt = Clock.Now };
    SaveUser(user, Hash(r.Password));
    return user;
  }

  public SignedIn Setup(SetupRequest r)
  {
    if (!NeedsSetup) throw Fail.Detail(409, "This server already has its owner. Sign in instead.");
    var code = Environment.GetEnvironmentVariable("BAKERY_SETUP_CODE");
    if (!string.IsNullOrEmpty(code) && r.SetupCode != code) throw Fail.Detail(403, "That setup code isn't right.");
    var owner = AddUser(new NewUserRequest(r.DisplayName, r.Username, r.Password, Role.Owner));
    return new SignedIn(NewToken(owner.Id), owner);
  }

  public SignedIn Login(LoginRequest r)
  {
    var found = db.Query("SELECT json, hash FROM users WHERE username = @p0", x => (User: Db.Read<User>(x.GetString(0)), Hash: x.GetString(1)),
      (r.Username ?? "").Trim().ToLowerInvariant()).FirstOrDefault();
    if (found.User is null || !Verify(r.Password ?? "", found.Hash)) throw Fail.Detail(401, "That username and password don't match.");
    if (!found.User.IsActive) throw Fail.Detail(403, "This account has been switched off. Ask the owner.");
    return new SignedIn(NewToken(found.User.Id), found.User);
  }

  public void SignOut(string? authorization) =>
    db.Exec("DELETE FROM tokens WHERE token = @p0", authorization is { Length: > 7 } h ? h[7..].Trim() : "");

  public void ChangePassword(User me, ChangePasswordRequest r, string? authorization)
  {
    if (!Verify(r.CurrentPassword ?? "", StoredHash(me.Id))) throw Fail.Detail(400, "That isn't your current password.");
    if (string.IsNullOrEmpty(r.NewPassword)) throw Fail.Detail(400, "A new password is needed.");
    SaveUser(me, Hash(r.NewPassword));
    Revoke(me.Id, authorization?[7..].Trim());
  }

  public User UpdateUser(int id, UpdateUserRequest r, string? authorization)
  {
    var user = db.Get<User>("users", id) ?? throw Fail.Detail(404, "That person isn't on the server.");
    if (!string.IsNullOrWhiteSpace(r.DisplayName)) user.DisplayName = r.DisplayName.Trim();
    user.Role = r.Role;
    user.IsActive = r.IsActive;
    SaveUser(user, string.IsNullOrEmpty(r.NewPassword) ? StoredHash(id) : Hash(r.NewPassword));
    if (!r.IsActive || !string.IsNullOrEmpty(r.NewPassword)) Revoke(id, authorization?[7..].Trim());
    return user;
  }

  // ------------------------------------------------------------------ sync

  public SyncResult Sync(string? since)
  {
    var now = Clock.Now;
    DateTime? from = null;
    if (since is not null)
      from = DateTime.TryParse(since, Inv, DateTimeStyles.RoundtripKind, out var s) ? Clock.Local(s) : throw Fail.Detail(400, "since isn't a time.");
    var full = from is null || db.MetaTime("restored_at") is { } restored && from < restored;
    var at = full ? "" : Clock.Text(from!.Value);
    List<int> Gone(string kind) => full ? [] : db.Query("SELECT id FROM tombstones WHERE kind = @p0 AND deleted_at >= @p1", r => r.GetInt32(0), kind, at);
    return new SyncResult(now, full,
      Orders("changed_at >= @p0", at),
      Gone("order"),
      db.SharedChangedAt,
      db.Rows<Document>("SELECT json FROM documents WHERE changed_at >= @p0 ORDER BY id", at),
      db.Rows<Customer>("SELECT json FROM customers WHERE changed_at >= @p0 ORDER BY id", at),
      full ? [] : db.Rows<OrderActivity>("SELECT json FROM activity WHERE at >= @p0 ORDER BY id", at),
      Gone("customer"));
  }

  // ------------------------------------------------------------------ customers

  public Customer? Customer(int id) => db.Get<Customer>("customers", id);

  public Customer SaveCustomer(Customer c)
  {
    c.UpdatedAt = Clock.Now;
    return db.Save("customers", c, ("changed_at", Clock.Text(c.UpdatedAt.Value)));
  }

  public void DeleteCustomer(int id)
  {
    if ((long)db.Scalar("SELECT count(*) FROM orders WHERE customer_id = @p0", id)! > 0)
      throw Fail.Detail(409, "This customer still has orders, so they can't be removed.");
    db.Delete("customers", id);
    db.Exec("INSERT INTO tombstones(kind, id, deleted_at) VALUES('customer', @p0, @p1)", id, Clock.Text(Clock.Now));
  }

  // ------------------------------------------------------------------ orders

  /// <summary>Orders as the client gets them: with the server-only fields filled in and the full customer.</summary>
  public List<Order> Orders(string where, params object?[] args)
  {
    var orders = db.Query($"SELECT json, quote_number, invoice_number, invoiced_on FROM orders WHERE {where} ORDER BY id", r =>
    {
      var o = Db.Read<Order>(r.GetString(0));
      o.QuoteNumber = r.IsDBNull(1) ? null : r.GetInt32(1);
      o.InvoiceNumber = r.IsDBNull(2) ? null : r.GetInt32(2);
      o.InvoicedOn = r.IsDBNull(3) ? null : DateTime.Parse(r.GetString(3), Inv);
      return o;
    }, args);
    var customers = new Dictionary<int, Customer>();
    foreach (var o in orders)
    {
      if (!customers.TryGetValue(o.CustomerId, out var c))
        customers[o.CustomerId] = c = Customer(o.CustomerId) ?? new Customer { Id = o.CustomerId, Name = "(removed)" };
      o.Customer = c;
    }
    return orders;
  }

  public Order? Order(int id) => Orders("id = @p0", id).FirstOrDefault();
  private Order MustOrder(int id) => Order(id) ?? throw Fail.Detail(404, "That order isn't on the server any more.");

  /// <summary>Stores the order as it is (the customer goes in its own table).</summary>
  private void WriteOrder(Order o)
  {
    var customer = o.Customer;
    o.Customer = null;
    try
    {
      db.Save("orders", o, ("changed_at", Clock.Text(o.UpdatedAt ?? Clock.Now)), ("customer_id", o.CustomerId), ("import_key", o.ImportKey),
        ("quote_number", o.QuoteNumber), ("invoice_number", o.InvoiceNumber), ("invoiced_on", o.InvoicedOn is { } d ? Clock.Text(d) : null));
    }
    finally { o.Customer = customer; }
  }

  /// <summary>Ids for the lines that came without one, and the order's id on every line.</summary>
  private void NumberLines(Order o)
  {
    foreach (var i in o.Items) { if (i.Id == 0) i.Id = db.Next("item"); i.OrderId = o.Id; }
    foreach (var p in o.Payments) { if (p.Id == 0) p.Id = db.Next("payment"); p.OrderId = o.Id; }
    foreach (var i in o.Images) { if (i.Id == 0) i.Id = db.Next("image"); i.OrderId = o.Id; }
  }

  private void Log(int orderId, User me, string text)
  {
    var now = Clock.Now;
    db.Save("activity", new OrderActivity { OrderId = orderId, At = now, By = me.DisplayName, Text = text },
      ("order_id", orderId), ("at", Clock.Text(now)));
  }

  /// <summary>A change made on the server: a new version, who and when, and a line in the order's history.</summary>
  private Order Bump(Order o, User me, string text)
  {
    o.Version++;
    o.UpdatedAt = Clock.Now;
    o.UpdatedBy = me.DisplayName;
    NumberLines(o);
    WriteOrder(o);
    Log(o.Id, me, text);
    return o;
  }

  private static string PaymentText(Payment p) =>
    p.IsRefund ? $"Refunded {Money(p.Amount)}" : $"Took a payment of {Money(p.Amount)} ({p.Method})";

  private static string When(DateTime d) => d.ToString("d MMM HH:mm", Inv);

  /// <summary>The order's customer: a new one when it has no id, otherwise the stored one with the name,
  /// phone and contact the order carries.</summary>
  private Customer CustomerFor(Order o)
  {
    var sent = o.Customer;
    if (o.CustomerId == 0)
    {
      if (sent is null || string.IsNullOrWhiteSpace(sent.Name)) throw Fail.Detail(400, "The order needs a customer's name.");
      return SaveCustomer(new Customer { Name = sent.Name.Trim(), Phone = sent.Phone, Contact = sent.Contact });
    }
    var c = Customer(o.CustomerId) ?? throw Fail.Detail(400, "That customer isn't on the server any more.");
    if (sent is null || (c.Name == sent.Name && c.Phone == sent.Phone && c.Contact == sent.Contact)) return c;
    c.Name = sent.Name;
    c.Phone = sent.Phone;
    c.Contact = sent.Contact;
    return SaveCustomer(c);
  }

  public Order SaveOrder(Order o, User me)
  {
    Order? old = null;
    if (o.Id == 0)
    {
      if (!string.IsNullOrEmpty(o.ImportKey) && Orders("import_key = @p0", o.ImportKey).FirstOrDefault() is { } known) return known;
    }
    else
    {
      old = MustOrder(o.Id);
      if (o.Version != old.Version) throw new Fail(409, old);
    }
    o.Customer = CustomerFor(o);
    o.CustomerId = o.Customer.Id;
    if (old is null)
    {
      o.Version = 1;
      o.CreatedBy ??= me.DisplayName;
      o.Id = db.Save("orders", new Order()).Id;
    }
    else
    {
      o.Version = old.Version + 1;
      o.CreatedAt = old.CreatedAt;
      o.CreatedBy = old.CreatedBy;
      o.ImportKey ??= old.ImportKey;
      o.QuoteNumber = old.QuoteNumber;
      o.InvoiceNumber = old.InvoiceNumber;
      o.InvoicedOn = old.InvoicedOn;
      Delivered(o, old.Status);
    }
    o.UpdatedAt = Clock.Now;
    o.UpdatedBy = me.DisplayName;
    NumberLines(o);
    WriteOrder(o);
    Log(o.Id, me, old is null ? "Took the order" : Changes(old, o));
    return o;
  }

  private static string Changes(Order was, Order now)
  {
    var changes = new List<string>();
    if (was.Status != now.Status) changes.Add($"Status: {was.Status} → {now.Status}");
    if (was.DueAt != now.DueAt) changes.Add("Moved to " + When(now.DueAt));
    changes.AddRange(now.Payments.Where(p => was.Payments.All(q => q.Id != p.Id)).Select(PaymentText));
    if (was.Payments.Any(p => now.Payments.All(q => q.Id != p.Id))) changes.Add("Removed a payment");
    return changes.Count > 0 ? string.Join("; ", changes) : "Changed the order";
  }

  public void DeleteOrder(int id)
  {
    db.Delete("orders", id);
    db.Exec("INSERT INTO tombstones(kind, id, deleted_at) VALUES('order', @p0, @p1)", id, Clock.Text(Clock.Now));
  }

  /// <summary>One of the order actions: the change says in words what it did.</summary>
  public Order Act(int id, User me, Func<Order, string> change)
  {
    var o = MustOrder(id);
    return Bump(o, me, change(o));
  }

  public static string SetStatus(Order o, OrderStatus status)
  {
    var was = o.Status;
    o.Status = status;
    Delivered(o, was);
    return $"Status: {was} → {status}";
  }

  /// <summary>A delivery that has just become Completed was handed over now: the day's deliveries say when.</summary>
  private static void Delivered(Order o, OrderStatus was)
  {
    if (o.IsDelivery && o.Status == OrderStatus.Completed && was != OrderStatus.Completed) o.DeliveredAt = Clock.Now;
  }

  public static string AddPayment(Order o, PaymentRequest r)
  {
    var p = r.Payment ?? throw Fail.Detail(400, "The payment is missing.");
    p.Id = 0;
    o.Payments.Add(p);
    var text = PaymentText(p);
    if (r.ConfirmIfEnquiry is { } confirm && o.Status < OrderStatus.Confirmed) text += "; " + SetStatus(o, confirm);
    return text;
  }

  public List<OrderActivity> Activity(int orderId) => db.Rows<OrderActivity>("SELECT json FROM activity WHERE order_id = @p0 ORDER BY id", orderId);

  // ------------------------------------------------------------------ settings

  public AppSettings Settings() => db.Meta("settings") is { } json ? Db.Read<AppSettings>(json) : new AppSettings { Id = 1, CountersYear = DateTime.Today.Year };

  public AppSettings SaveSettings(AppSettings s)
  {
    s.Id = 1;
    db.SetMeta("settings", Db.Write(s));
    db.TouchShared();
    return s;
  }

  // ------------------------------------------------------------------ documents

  public Document? Doc(int id) => db.Get<Document>("documents", id);

  private void WriteDoc(Document d) => db.Save("documents", d, ("changed_at", Clock.Text(d.UpdatedAt ?? Clock.Now)), ("number", d.Number), ("payment_id", d.PaymentId));

  /// <summary>The next number of the document's kind from the settings' counters (restarting each year),
  /// skipping any number already given, so none is handed out twice.</summary>
  private void GiveNumber(Document d)
  {
    var s = Settings();
    var year = DateTime.Today.Year;
    if (s.CountersYear != year) (s.NextQuoteNumber, s.NextInvoiceNumber, s.NextReceiptNumber, s.CountersYear) = (1, 1, 1, year);
    var seq = Math.Max(1, d.Kind switch { DocumentKind.Quotation => s.NextQuoteNumber, DocumentKind.Invoice => s.NextInvoiceNumber, _ => s.NextReceiptNumber });
    while ((long)db.Scalar("SELECT count(*) FROM documents WHERE number = @p0", s.Documents.Format(d.Kind, seq, year))! > 0) seq++;
    switch (d.Kind)
    {
      case DocumentKind.Quotation: s.NextQuoteNumber = seq + 1; break;
      case DocumentKind.Invoice: s.NextInvoiceNumber = seq + 1; break;
      default: s.NextReceiptNumber = seq + 1; break;
    }
    SaveSettings(s);
    d.Sequence = seq;
    d.Number = s.Documents.Format(d.Kind, seq, year);
  }

  /// <summary>A new document: numbered, versioned and signed by who made it.</summary>
  private Document Issue(Document d, User me)
  {
    GiveNumber(d);
    d.Version = 1;
    d.CreatedAt = Clock.Now;
    d.UpdatedAt = d.CreatedAt;
    d.CreatedBy = d.UpdatedBy = me.DisplayName;
    WriteDoc(d);
    return d;
  }

  private static void Snapshot(Document d, Customer c)
  {
    d.CustomerName = c.Name;
    d.CustomerPhone = c.Phone;
    d.CustomerContact = c.Contact;
    d.CustomerAddress = c.Address;
    d.CustomerCompany = c.Company;
    d.CustomerEmail = c.Email;
    d.CustomerTaxNumber = c.TaxNumber;
  }

  public SavedDocument SaveDocument(SaveDocumentRequest r, User me)
  {
    var d = r.Document ?? throw Fail.Detail(400, "The document is missing.");
    var order = MustOrder(d.OrderId);
    var isNew = d.Id == 0;
    if (isNew) Issue(d, me);
    else
    {
      var old = Doc(d.Id) ?? throw Fail.Detail(404, "That document isn't on the server any more.");
      if (d.Version != old.Version) throw Fail.Detail(409, "Someone else changed this document while you had it open.");
      if (old.Status == DocumentStatus.Void) throw Fail.Detail(400, "A void document can't be changed.");
      (d.Kind, d.Sequence, d.Number, d.CreatedAt, d.CreatedBy) = (old.Kind, old.Sequence, old.Number, old.CreatedAt, old.CreatedBy);
      d.Version = old.Version + 1;
      d.UpdatedAt = Clock.Now;
      d.UpdatedBy = me.DisplayName;
      WriteDoc(d);
    }

    var changes = new List<string>();
    if (isNew && d.Kind == DocumentKind.Quotation) order.QuoteNumber = d.Sequence;
    if (isNew && d.Kind == DocumentKind.Invoice) (order.InvoiceNumber, order.InvoicedOn) = (d.Sequence, d.IssuedOn);
    if (d.Kind == DocumentKind.Quotation && order.Status == OrderStatus.Enquiry)
    {
      changes.Add($"{SetStatus(order, OrderStatus.Quoted)} ({d.Number})");
      order.QuotedOn = Clock.Now;
    }
    if (r.UpdateOrder)
    {
      order.Items = [.. d.Lines.Select(l => new OrderItem { Description = l.Description, Details = l.Details, Quantity = l.Quantity, UnitPrice = l.UnitPrice, Discount = l.Discount })];
      order.DeliveryFee = d.DeliveryFee;
      order.Discount = d.Discount;
      changes.Add($"Took the items from {d.Number}");
    }
    if (changes.Count > 0) Bump(order, me, string.Join("; ", changes));
    else WriteOrder(order);
    return new SavedDocument(d, order);
  }

  public SavedDocument SetDocumentStatus(int id, DocumentStatus status, User me)
  {
    var d = Doc(id) ?? throw Fail.Detail(404, "That document isn't on the server any more.");
    d.Status = status;
    if (status == DocumentStatus.Sent) d.SentAt = Clock.Now;
    d.Version++;
    d.UpdatedAt = Clock.Now;
    d.UpdatedBy = me.DisplayName;
    WriteDoc(d);
    var order = Order(d.OrderId);
    if (order is not null && status == DocumentStatus.Accepted && d.Kind == DocumentKind.Quotation && order.Status < OrderStatus.Confirmed)
      Bump(order, me, $"{SetStatus(order, OrderStatus.Confirmed)} ({d.Number} accepted)");
    return new SavedDocument(d, order!);
  }

  public SavedDocument InvoiceFromQuote(int quoteId, User me)
  {
    var quote = Doc(quoteId) ?? throw Fail.Detail(404, "That quotation isn't on the server any more.");
    if (quote.Kind != DocumentKind.Quotation) throw Fail.Detail(400, "Only a quotation can be made into an invoice.");
    var options = Settings().Documents;
    var order = Order(quote.OrderId);
    var today = Clock.Now.Date;
    var invoice = new Document
    {
      OrderId = quote.OrderId, Kind = DocumentKind.Invoice, Status = DocumentStatus.Draft, IssuedOn = today,
      DueOn = options.InvoiceDueDays == -1 ? order?.DueAt.Date ?? today : today.AddDays(Math.Max(0, options.InvoiceDueDays)),
      CustomerName = quote.CustomerName, CustomerPhone = quote.CustomerPhone, CustomerContact = quote.CustomerContact,
      CustomerAddress = quote.CustomerAddress, CustomerCompany = quote.CustomerCompany, CustomerEmail = quote.CustomerEmail,
      CustomerTaxNumber = quote.CustomerTaxNumber, Subject = quote.Subject, DeliveryFee = quote.DeliveryFee, Discount = quote.Discount,
      DepositPercent = quote.DepositPercent, Lines = quote.Lines, FromDocumentId = quote.Id,
      Notes = options.InvoiceNotes, Terms = options.InvoiceTerms,
    };
    Issue(invoice, me);
    quote.Status = DocumentStatus.Accepted;
    quote.Version++;
    quote.UpdatedAt = Clock.Now;
    quote.UpdatedBy = me.DisplayName;
    WriteDoc(quote);
    if (order is not null)
    {
      (order.InvoiceNumber, order.InvoicedOn) = (invoice.Sequence, today);
      // The quote is accepted, so its order is confirmed as with "Accepted".
      if (order.Status < OrderStatus.Confirmed) Bump(order, me, $"{SetStatus(order, OrderStatus.Confirmed)} ({invoice.Number} from {quote.Number})");
      else WriteOrder(order);
    }
    return new SavedDocument(invoice, order!);
  }

  public SavedDocument ReceiptFor(ReceiptRequest r, User me)
  {
    if (db.Rows<Document>("SELECT json FROM documents WHERE payment_id = @p0", r.PaymentId).FirstOrDefault(d => d.OrderId == r.OrderId) is { } known)
      return new SavedDocument(known, Order(r.OrderId)!);
    var order = MustOrder(r.OrderId);
    var payment = order.Payments.FirstOrDefault(p => p.Id == r.PaymentId) ?? throw Fail.Detail(404, "That payment isn't on the order any more.");
    var receipt = new Document
    {
      OrderId = order.Id, Kind = DocumentKind.Receipt, IssuedOn = payment.PaidOn.Date, PaymentId = payment.Id,
      ReceiptAmount = payment.Amount, ReceiptMethod = payment.Method.ToString(), Notes = Settings().Documents.ReceiptNotes,
      Subject = string.IsNullOrWhiteSpace(order.Title) ? null : order.Title,
    };
    Snapshot(receipt, order.Customer!);
    return new SavedDocument(Issue(receipt, me), order);
  }

  // ------------------------------------------------------------------ giveaways

  public Giveaway SaveGiveaway(Giveaway g)
  {
    if (g.Id != 0 && db.Get<Giveaway>("giveaways", g.Id) is { } old)
      (g.WinnerOrderId, g.WinnerName, g.DrawnAt, g.DrawnBy, g.SkippedCustomerIds) = (old.WinnerOrderId, old.WinnerName, old.DrawnAt, old.DrawnBy, old.SkippedCustomerIds);
    else (g.WinnerOrderId, g.WinnerName, g.DrawnAt, g.DrawnBy, g.SkippedCustomerIds) = (null, null, null, null, []);
    db.Save("giveaways", g);
    db.TouchShared();
    return g;
  }

  /// <summary>Picks a winning order at random, each order weighted by its entries; a redraw passes over the last winner.</summary>
  public Giveaway Draw(int id, User me)
  {
    var g = db.Get<Giveaway>("giveaways", id) ?? throw Fail.Detail(404, "That giveaway isn't on the server any more.");
    if (g.WinnerOrderId is { } previous && Order(previous) is { } last && !g.SkippedCustomerIds.Contains(last.CustomerId))
      g.SkippedCustomerIds.Add(last.CustomerId);
    var entries = Orders("1 = 1").Where(o => !g.SkippedCustomerIds.Contains(o.CustomerId))
      .Select(o => (Order: o, Entries: g.Entries(o))).Where(e => e.Entries > 0).ToList();
    if (entries.Count == 0) throw Fail.Detail(400, "Nobody is in this draw: no fully paid order in its dates has the item.");
    var pick = RandomNumberGenerator.GetInt32(entries.Sum(e => e.Entries));
    var winner = entries.First(e => (pick -= e.Entries) < 0).Order;
    (g.WinnerOrderId, g.WinnerName, g.DrawnAt, g.DrawnBy) = (winner.Id, winner.Customer!.Name, Clock.Now, me.DisplayName);
    db.Save("giveaways", g);
    db.TouchShared();
    return g;
  }

  // ------------------------------------------------------------------ lessons

  /// <summary>A lesson learned again counts once more; a new one starts at once.</summary>
  public void Learn(List<ReaderLesson> lessons)
  {
    var known = db.All<ReaderLesson>("lessons");
    foreach (var l in lessons)
    {
      var lesson = known.FirstOrDefault(k => k.Kind == l.Kind && k.Said == l.Said && k.Means == l.Means);
      if (lesson is null) known.Add(lesson = new ReaderLesson { Kind = l.Kind, Said = l.Said, Means = l.Means, Times = 0 });
      lesson.Times++;
      lesson.UpdatedAt = Clock.Now;
      db.Save("lessons", lesson);
    }
    db.TouchShared();
  }

  // ------------------------------------------------------------------ server info

  public ServerInfo Info(DateTime startedAt, string version)
  {
    var backups = db.BackupFiles();
    return new ServerInfo(version, startedAt, "bakery.db", new FileInfo(db.DbFile).Length,
      (int)(long)db.Scalar("SELECT count(*) FROM orders")!, Directory.GetFiles(db.Pictures).Length,
      (int)(long)db.Scalar("SELECT count(*) FROM users")!, backups.Count,
      backups.Count == 0 ? null : backups.Max(f => f.LastWriteTime), db.FreeDiskBytes());
  }
}
