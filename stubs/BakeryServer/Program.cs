// A small working replacement for the bakery server, which is not in this repository, written from the client's calls
// (BakeryManager/src/Services/Api.cs and Store.cs).
// It answers every call the program makes, keeps its data in bakery.db in the folder named by DataFolder (./data by
// default) and listens where ASPNETCORE_URLS or --urls says, http://localhost:5080 otherwise.
using System.Globalization;
using BakeryManager.Data;
using BakeryServer;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://localhost:5080");
// Backups and spreadsheets can be big; pictures too (logos come at full size).
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
builder.Services.Configure<JsonOptions>(o => Db.Configure(o.SerializerOptions));
// A body that doesn't read (an unknown enum name, say) becomes a 400 with a detail below.
builder.Services.Configure<RouteHandlerOptions>(o => o.ThrowOnBadRequest = true);

var db = new Db(Path.GetFullPath(builder.Configuration["DataFolder"] is { Length: > 0 } folder ? folder : "data"));
var bakery = new Bakery(db);
var startedAt = Clock.Now;
var version = typeof(Db).Assembly.GetName().Version!.ToString(3);

var app = builder.Build();

app.Use(async (context, next) =>
{
  try { await next(context); }
  catch (Exception e) when (!context.Response.HasStarted)
  {
    var (status, body) = e switch
    {
      Fail f => (f.Status, f.Body),
      BadHttpRequestException b => (400, new Problem("The request couldn't be read: " + (b.InnerException?.Message ?? b.Message))),
      _ => (500, (object?)new Problem("The server ran into a problem: " + e.Message)),
    };
    if (status == 500) app.Logger.LogError(e, "{Path}", context.Request.Path);
    context.Response.Clear();
    context.Response.StatusCode = status;
    if (body is not null) await context.Response.WriteAsJsonAsync(body, body.GetType(), Db.Json);
  }
});

app.UseStaticFiles(new StaticFileOptions
{
  FileProvider = new PhysicalFileProvider(db.Updates),
  RequestPath = "/updates",
  ServeUnknownFileTypes = true,
});

// Every call runs alone, in one transaction: numbers, versions and the draw can't interleave, and a call that
// fails leaves nothing half done.
T Run<T>(Func<T> work)
{
  lock (db)
  {
    db.Exec("BEGIN");
    try { var result = work(); db.Exec("COMMIT"); return result; }
    catch { db.Exec("ROLLBACK"); throw; }
  }
}
IResult Done(Action work) => Run(() => { work(); return Results.NoContent(); });

string? Bearer(HttpContext c) => c.Request.Headers.Authorization.FirstOrDefault();
User Any(HttpContext c) => bakery.SignedInUser(Bearer(c));
User Manager(HttpContext c) => Any(c) is { Role: Role.Owner or Role.Admin } me ? me : throw Fail.Detail(403, "Only the owner or an admin can do that.");
// No detail: the program then says "Only the owner can do that."
User Owner(HttpContext c) => Any(c) is { Role: Role.Owner } me ? me : throw new Fail(403);

// ------------------------------------------------------------------ accounts
app.MapGet("api/status", () => Run(() => new ServerStatus(bakery.NeedsSetup, version)));
app.MapPost("api/setup", (SetupRequest r) => Run(() => bakery.Setup(r)));
app.MapPost("api/login", (LoginRequest r) => Run(() => bakery.Login(r)));
app.MapGet("api/me", (HttpContext c) => Run(() => Any(c)));
app.MapPost("api/me/signout", (HttpContext c) => Done(() => bakery.SignOut(Bearer(c))));
app.MapPost("api/me/password", (HttpContext c, ChangePasswordRequest r) => Done(() => bakery.ChangePassword(Any(c), r, Bearer(c))));
app.MapGet("api/users", (HttpContext c) => Run(() => { Owner(c); return db.All<User>("users"); }));
app.MapPost("api/users", (HttpContext c, NewUserRequest r) => Run(() => { Owner(c); return bakery.AddUser(r); }));
app.MapPut("api/users/{id:int}", (HttpContext c, int id, UpdateUserRequest r) => Run(() => { Owner(c); return bakery.UpdateUser(id, r, Bearer(c)); }));

// ------------------------------------------------------------------ sync, orders, customers
app.MapGet("api/sync", (HttpContext c, string? since) => Run(() => { Any(c); return bakery.Sync(since); }));
app.MapPut("api/orders", (HttpContext c, Order o) => Run(() => bakery.SaveOrder(o, Any(c))));
app.MapDelete("api/orders/{id:int}", (HttpContext c, int id) => Done(() => { Any(c); bakery.DeleteOrder(id); }));
app.MapGet("api/orders/{id:int}/activity", (HttpContext c, int id) => Run(() => { Any(c); return bakery.Activity(id); }));
app.MapPost("api/orders/{id:int}/status", (HttpContext c, int id, StatusRequest r) =>
  Run(() => bakery.Act(id, Any(c), o => Bakery.SetStatus(o, r.Status))));
app.MapPost("api/orders/{id:int}/payments", (HttpContext c, int id, PaymentRequest r) =>
  Run(() => bakery.Act(id, Any(c), o => Bakery.AddPayment(o, r))));
app.MapPost("api/orders/{id:int}/followup", (HttpContext c, int id, FollowUpRequest r) => Run(() => bakery.Act(id, Any(c), o =>
{
  o.FollowUpAfter = r.After;
  return r.After is { } after ? "Follow up after " + after.ToString("d MMM", CultureInfo.InvariantCulture) : "Cleared the follow-up";
})));
app.MapPost("api/orders/{id:int}/move", (HttpContext c, int id, MoveRequest r) => Run(() => bakery.Act(id, Any(c), o =>
{
  o.DueAt = r.DueAt;
  return "Moved to " + r.DueAt.ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
})));
app.MapPost("api/orders/{id:int}/label", (HttpContext c, int id, LabelRequest r) => Run(() => bakery.Act(id, Any(c), o =>
{
  o.ColorLabel = string.IsNullOrWhiteSpace(r.Label) ? null : r.Label.Trim();
  return o.ColorLabel is null ? "Took the label off" : "Labelled it " + o.ColorLabel;
})));
app.MapPut("api/customers", (HttpContext c, Customer customer) => Run(() => { Any(c); return bakery.SaveCustomer(customer); }));
app.MapDelete("api/customers/{id:int}", (HttpContext c, int id) => Done(() => { Manager(c); bakery.DeleteCustomer(id); }));

// ------------------------------------------------------------------ documents
app.MapPut("api/documents", (HttpContext c, SaveDocumentRequest r) => Run(() => bakery.SaveDocument(r, Any(c))));
app.MapPost("api/documents/{id:int}/status", (HttpContext c, int id, DocumentStatusRequest r) => Run(() => bakery.SetDocumentStatus(id, r.Status, Any(c))));
app.MapPost("api/documents/{id:int}/invoice", (HttpContext c, int id) => Run(() => bakery.InvoiceFromQuote(id, Any(c))));
app.MapPost("api/documents/receipt", (HttpContext c, ReceiptRequest r) => Run(() => bakery.ReceiptFor(r, Any(c))));

// ------------------------------------------------------------------ shared lists: settings, prices, items, giveaways, lessons
app.MapGet("api/settings", (HttpContext c) => Run(() => { Any(c); return bakery.Settings(); }));
app.MapPut("api/settings", (HttpContext c, AppSettings s) => Run(() => { Manager(c); return bakery.SaveSettings(s); }));
app.MapGet("api/prices", (HttpContext c) => Run(() => { Any(c); return db.All<PriceEntry>("prices"); }));
app.MapPut("api/prices", (HttpContext c, PriceEntry p) => Run(() => { Manager(c); db.TouchShared(); return db.Save("prices", p); }));
app.MapPost("api/prices/many", (HttpContext c, List<PriceEntry> prices) => Done(() =>
{
  Manager(c);
  foreach (var p in prices) { p.Id = 0; db.Save("prices", p); }
  db.TouchShared();
}));
app.MapDelete("api/prices/{id:int}", (HttpContext c, int id) => Done(() => { Manager(c); db.Delete("prices", id); db.TouchShared(); }));
app.MapGet("api/items", (HttpContext c) => Run(() => { Any(c); return db.All<CatalogItem>("items"); }));
app.MapPut("api/items", (HttpContext c, CatalogItem i) => Run(() => { Manager(c); db.TouchShared(); return db.Save("items", i); }));
app.MapDelete("api/items/{id:int}", (HttpContext c, int id) => Done(() => { Manager(c); db.Delete("items", id); db.TouchShared(); }));
app.MapGet("api/giveaways", (HttpContext c) => Run(() => { Any(c); return db.All<Giveaway>("giveaways").OrderByDescending(g => g.StartsOn).ToList(); }));
app.MapPut("api/giveaways", (HttpContext c, Giveaway g) => Run(() => { Manager(c); return bakery.SaveGiveaway(g); }));
app.MapDelete("api/giveaways/{id:int}", (HttpContext c, int id) => Done(() => { Manager(c); db.Delete("giveaways", id); db.TouchShared(); }));
app.MapPost("api/giveaways/{id:int}/draw", (HttpContext c, int id) => Run(() => bakery.Draw(id, Manager(c))));
app.MapGet("api/lessons", (HttpContext c) => Run(() => { Any(c); return db.All<ReaderLesson>("lessons"); }));
app.MapPost("api/lessons", (HttpContext c, List<ReaderLesson> lessons) => Done(() => { Any(c); bakery.Learn(lessons); }));

// ------------------------------------------------------------------ money: expenses and cafés
// Undo sends a deleted row back with its old id: it goes back under that id unless the id is taken.
T Again<T>(string table, T item, Func<T, int> id, Action<T> clearId) where T : class
{
  if (id(item) != 0 && db.Get<T>(table, id(item)) is not null) clearId(item);
  return item;
}
app.MapGet("api/expenses", (HttpContext c, DateTime? from, DateTime? to) => Run(() =>
{
  Manager(c);
  return db.Rows<Expense>("SELECT json FROM expenses WHERE date >= @p0 AND date < @p1 ORDER BY date, id",
    from?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "", to?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "9999");
}));
app.MapPost("api/expenses", (HttpContext c, Expense e) => Run(() =>
{
  Manager(c);
  return db.Save("expenses", Again("expenses", e, x => x.Id, x => x.Id = 0), ("date", Clock.Local(e.Date).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
}));
app.MapDelete("api/expenses/{id:int}", (HttpContext c, int id) => Done(() => { Manager(c); db.Delete("expenses", id); }));
app.MapGet("api/cafes", (HttpContext c) => Run(() => { Manager(c); return db.All<Cafe>("cafes"); }));
app.MapPut("api/cafes", (HttpContext c, Cafe cafe) => Run(() => { Manager(c); return db.Save("cafes", cafe); }));
app.MapDelete("api/cafes/{id:int}", (HttpContext c, int id) => Done(() =>
{
  Manager(c);
  db.Delete("cafes", id);
  db.Exec("DELETE FROM cafe_days WHERE cafe_id = @p0", id);
  db.Exec("DELETE FROM cafe_payments WHERE cafe_id = @p0", id);
}));
app.MapGet("api/cafes/{id:int}/days", (HttpContext c, int id) => Run(() =>
{
  Manager(c);
  return db.Rows<CafeDay>("SELECT json FROM cafe_days WHERE cafe_id = @p0 ORDER BY day", id);
}));
// One day per café and date: a day sent again replaces the one stored, and an empty one removes it.
app.MapPut("api/cafes/{id:int}/days", (HttpContext c, int id, CafeDay day) => Done(() =>
{
  Manager(c);
  var date = Clock.Local(day.Date).Date;
  var key = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
  db.Exec("DELETE FROM cafe_days WHERE cafe_id = @p0 AND day = @p1", id, key);
  if (day.Counts.Count == 0) return;
  (day.Id, day.CafeId, day.Date) = (0, id, date);
  db.Save("cafe_days", day, ("cafe_id", id), ("day", key));
}));
app.MapGet("api/cafe-payments", (HttpContext c) => Run(() => { Manager(c); return db.All<CafePayment>("cafe_payments"); }));
app.MapPost("api/cafe-payments", (HttpContext c, CafePayment p) => Run(() =>
{
  Manager(c);
  return db.Save("cafe_payments", Again("cafe_payments", p, x => x.Id, x => x.Id = 0), ("cafe_id", p.CafeId));
}));
app.MapDelete("api/cafe-payments/{id:int}", (HttpContext c, int id) => Done(() => { Manager(c); db.Delete("cafe_payments", id); }));

// ------------------------------------------------------------------ pictures
var pictureTypes = new Dictionary<string, string>
{
  ["image/jpeg"] = ".jpg", ["image/png"] = ".png", ["image/gif"] = ".gif", ["image/webp"] = ".webp", ["image/bmp"] = ".bmp",
};
app.MapPost("api/pictures", async (HttpContext c, string? logo) =>
{
  Run(() => Any(c));
  var type = c.Request.ContentType?.Split(';')[0].Trim().ToLowerInvariant() ?? "";
  if (!pictureTypes.TryGetValue(type, out var extension)) throw Fail.Detail(400, "That isn't a picture (JPEG, PNG, GIF, WebP or BMP).");
  var name = Guid.NewGuid().ToString("N") + extension;
  await using (var file = File.Create(Path.Combine(db.Pictures, name))) await c.Request.Body.CopyToAsync(file);
  if (logo == "1") Run(() => { db.TouchShared(); return 0; });
  return new UploadedPicture(name);
});
app.MapGet("api/pictures/{name}", (HttpContext c, string name) =>
{
  Run(() => Any(c));
  var path = Path.Combine(db.Pictures, name);
  if (!Db.PictureName.IsMatch(name) || !File.Exists(path)) throw Fail.Detail(404, "There is no such picture.");
  var type = pictureTypes.FirstOrDefault(t => t.Value == Path.GetExtension(name).ToLowerInvariant()).Key ?? "image/jpeg";
  return Results.File(path, type);
});

// ------------------------------------------------------------------ logs and server info
app.MapPost("api/logs", (HttpContext c, PcLog log) => Done(() =>
{
  Any(c);
  db.Exec("INSERT INTO pc_logs(pc, json) VALUES(@p0, @p1) ON CONFLICT(pc) DO UPDATE SET json = excluded.json", log.Pc ?? "", Db.Write(log));
}));
app.MapGet("api/logs", (HttpContext c) => Run(() => { Owner(c); return db.Rows<PcLog>("SELECT json FROM pc_logs ORDER BY pc"); }));
app.MapGet("api/server-info", (HttpContext c) => Run(() => { Owner(c); return bakery.Info(startedAt, version); }));

// ------------------------------------------------------------------ backup, restore, import
app.MapGet("api/backup", (HttpContext c) =>
{
  Run(() => Owner(c));
  var zip = db.Backup();
  return Results.File(zip, "application/zip", Path.GetFileName(zip));
});
app.MapPost("api/restore", async (HttpContext c) =>
{
  Run(() => Owner(c));
  var upload = Path.Combine(db.Backups, $"restore-{Guid.NewGuid():N}.upload");
  try
  {
    await using (var file = File.Create(upload)) await c.Request.Body.CopyToAsync(file);
    db.Restore(upload);
  }
  finally { File.Delete(upload); }
  return Results.NoContent();
});
app.MapPost("api/import", async (HttpContext c) =>
{
  var me = Run(() => Owner(c));
  using var upload = new MemoryStream();
  await c.Request.Body.CopyToAsync(upload);
  upload.Position = 0;
  return Run(() => bakery.Import(upload, me));
});

app.Run();
