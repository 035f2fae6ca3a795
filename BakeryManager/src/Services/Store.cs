using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;
using BakeryManager.Data;

namespace BakeryManager.Services;

/// <summary>
/// Keeps a local copy of the orders, up to date, so the app is quick and works without Wi-Fi.
///
/// Every 10 seconds it asks the server for what changed since it last asked. Between those
/// checks the app uses its own copy, so nothing waits for the network.
///
/// When the server can't be reached, this PC plays server for itself: logging in picks the
/// account it remembers from last time and asks it nothing, orders made here wait in a small
/// "outbox" file and are sent once the server is back, and what was on screen is served from
/// the copy it kept. When the server comes back it is recognised again on its own and nothing
/// about this is left running.
/// </summary>
public static class Store
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(10);

    private static readonly Dictionary<int, Order> OrdersById = new();
    private static readonly Dictionary<int, Customer> CustomersById = new();
    private static readonly Dictionary<int, Document> DocumentsById = new();

    /// <summary>Asks the server again every 10 seconds.</summary>
    private static readonly DispatcherTimer Timer = new() { Interval = Every };

    /// <summary>The server's time at the last sync, where the next one starts from.</summary>
    private static DateTime? _since;

    /// <summary>When the shared settings last changed, as far as this PC knows.</summary>
    private static DateTime _sharedSeen;

    public static IReadOnlyCollection<Order> Orders => OrdersById.Values;
    public static IReadOnlyCollection<Customer> Customers => CustomersById.Values;
    public static AppSettings Shared { get; private set; } = new();
    public static List<PriceEntry> Prices { get; private set; } = [];
    public static List<CatalogItem> Items { get; private set; } = [];
    public static List<Giveaway> Giveaways { get; set; } = [];
    public static List<ReaderLesson> Lessons { get; private set; } = [];

    /// <summary>When the copy was last confirmed with the server.</summary>
    public static DateTime? LastSyncedAt { get; private set; }

    /// <summary>Raised after the order list changed. Always on the main thread.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Increased every time the copy changes and every time <see cref="Changed"/> is raised.
    /// A page that doesn't hear <see cref="Changed"/> checks this instead.
    /// </summary>
    public static int Version { get; private set; }

    private static void Notify()
    {
        Version++;
        Changed?.Invoke();
    }

    /// <summary>Whether the server answered the last check. Always on the main thread.</summary>
    public static bool Online { get; private set; } = true;

    /// <summary>Raised when <see cref="Online"/> changes. Always on the main thread.</summary>
    public static event Action? OnlineChanged;

    /// <summary>
    /// Activity by other people the last time the list was checked. Always on the main thread.
    /// </summary>
    public static event Action<List<OrderActivity>>? ActivityArrived;

    /// <summary>Things waiting for the server, kept on this PC until they've gone up.</summary>
    public static IReadOnlyList<Order> Pending => _outbox;

    /// <summary>
    /// How many of the waiting orders have just been sent. Always on the main thread.
    /// </summary>
    public static event Action<int>? OutboxSent;

    /// <summary>
    /// One waiting order the server refused - left waiting rather than dropped. The argument is
    /// the message to show. Always on the main thread.
    /// </summary>
    public static event Action<string>? OutboxProblem;

    /// <summary>When the offline copy that was opened was taken, so the screen can say so; null once the server answers.</summary>
    public static DateTime? OpenedFromCopyOf { get; private set; }

    private static readonly HashSet<int> SeenActivity = [];

    /// <summary>
    /// When the list was loaded, so activity from before then doesn't pop up as news.
    /// </summary>
    private static DateTime _loadedAt = DateTime.MaxValue;

    private static List<Order> _outbox = [];

    /// <summary>
    /// Orders the server has already refused, so being told about one isn't said twice. Starts
    /// empty when the app starts, and shrinks when the user gets rid of one.
    /// </summary>
    private static readonly HashSet<int> RefusedOnce = [];

    /// <summary>
    /// Finds an order by id. Negative ids are orders saved on this PC and waiting to be sent.
    /// </summary>
    public static Order? Find(int id) => OrdersById.GetValueOrDefault(id);

    public static IReadOnlyCollection<Document> Documents => DocumentsById.Values;

    public static Document? FindDocument(int id) => DocumentsById.GetValueOrDefault(id);

    public static List<Document> DocumentsFor(int orderId) =>
        [.. DocumentsById.Values.Where(d => d.OrderId == orderId).OrderByDescending(d => d.CreatedAt)];

    // ---------------------------------------------------------------------------------
    // Loading
    // ---------------------------------------------------------------------------------

    public static async Task LoadAsync()
    {
        var everything = Api.SendAsync<SyncResult>(HttpMethod.Get, "api/sync");
        var shared = LoadSharedAsync();
        // Both requests are started before either is awaited, so the full sync and the shared data
        // load at the same time. The sync result is applied first, then the shared data is
        // awaited.
        var result = await everything;
        Apply(result);
        await shared;
        _sharedSeen = result.SharedChangedAt;
        _loadedAt = result.Now;
        // The outbox is read after Apply has cleared the maps, then its orders are put back under
        // their negative ids.
        _outbox = LocalFiles.Read<List<Order>>(LocalFiles.Outbox) ?? [];
        foreach (var o in _outbox) OrdersById[o.Id] = o;

        SaveCopy();
    }

    /// <summary>
    /// What's kept on this PC so the app can open without the server.
    /// </summary>
    private record OfflineCopy(
        string ServerUrl,
        User Me,
        DateTime Now,
        DateTime SharedChangedAt,
        List<Order> Orders,
        List<Customer> Customers,
        List<Document> Documents,
        AppSettings Shared,
        List<PriceEntry> Prices,
        List<CatalogItem> Items,
        List<Giveaway> Giveaways,
        List<ReaderLesson>? Lessons = null);

    /// <summary>When the copy was last written, so it isn't rewritten on every sync.</summary>
    private static DateTime _copySavedAt;

    private static void SaveCopy()
    {
        // Nothing is written until a login and at least one Apply have happened. Only ids above
        // zero are saved, because waiting orders already live in the outbox file.
        if (Api.Me is not { } me || _since is not { } now) return;

        _copySavedAt = DateTime.Now;
        var copy = new OfflineCopy(
            Api.ServerUrl, me, now,
            _sharedSeen,
            [.. OrdersById.Values.Where(o => o.Id > 0)],
            [.. CustomersById.Values],
            [.. DocumentsById.Values],
            Shared, Prices, Items, Giveaways, Lessons);

        // Written protected for this PC's own account: the offline copy holds people's names,
        // phones and addresses, so it can only be read back by the same sign-in.
        var json = JsonSerializer.SerializeToUtf8Bytes(copy, ApiJson.Options);
        // The bytes are serialized on the calling thread first, so the background write never
        // touches the live maps while a sync changes them.
        _ = Task.Run(() =>
        {
            try { LocalFiles.WriteProtected(LocalFiles.OfflineCopy, json); }
            catch (IOException) { }  // still runs, it just won't work without this PC online
        });
    }

    /// <summary>
    /// Fills the screen from this PC's own copy because there's no internet: lets the saved
    /// account in without asking, loads what was on screen, and switches the app into offline
    /// so others' orders, activity and numbers all draw from it instead of the server.
    /// </summary>
    public static bool OpenFromCopy()
    {
        var bytes = LocalFiles.ReadProtected(LocalFiles.OfflineCopy);
        if (bytes is null) return false;

        OfflineCopy? copy;
        try { copy = JsonSerializer.Deserialize<OfflineCopy>(bytes, ApiJson.Options); }
        catch (JsonException) { return false; }

        // Not this server's: e.g. the app has since been pointed at another one.
        if (copy is null || !string.Equals(copy.ServerUrl, Api.ServerUrl, StringComparison.OrdinalIgnoreCase)) return false;

        Api.UseSavedUser(copy.Me);
        // A saved copy is applied as a full result, so it replaces whatever the maps held.
        // Activity and both deletion lists are empty because a copy only ever holds what survived.
        Apply(new SyncResult(copy.Now, true, copy.Orders, [], copy.SharedChangedAt, copy.Documents, copy.Customers, [], []));
        Shared = copy.Shared;
        Prices = copy.Prices;
        Items = copy.Items;
        Giveaways = copy.Giveaways;
        Lessons = copy.Lessons ?? [];
        _sharedSeen = copy.SharedChangedAt;
        _loadedAt = copy.Now;
        _outbox = LocalFiles.Read<List<Order>>(LocalFiles.Outbox) ?? [];
        foreach (var o in _outbox) OrdersById[o.Id] = o;

        OpenedFromCopyOf = copy.Now;
        SetOnline(false);
        return true;
    }

    /// <summary>
    /// Loads the settings, prices, products, giveaways and lessons everyone shares.
    /// </summary>
    private static async Task LoadSharedAsync()
    {
        var shared = Api.SendAsync<AppSettings>(HttpMethod.Get, "api/settings");
        var prices = Api.SendAsync<List<PriceEntry>>(HttpMethod.Get, "api/prices");
        var items = Api.SendAsync<List<CatalogItem>>(HttpMethod.Get, "api/items");
        var giveaways = Api.SendAsync<List<Giveaway>>(HttpMethod.Get, "api/giveaways");
        var lessons = Api.SendAsync<List<ReaderLesson>>(HttpMethod.Get, "api/lessons");
        await Task.WhenAll(shared, prices, items, giveaways, lessons);

        Shared = shared.Result;
        Prices = prices.Result;
        Items = items.Result;
        Giveaways = giveaways.Result;
        Lessons = lessons.Result;
        // Version is raised without raising Changed. Pages watching Version see new shared data
        // even when no order changed.
        Version++;
    }

    /// <summary>
    /// Sends lessons to the server and reloads the list from it. Nothing to send offline.
    /// </summary>
    public static async Task TeachAsync(List<ReaderLesson> lessons)
    {
        if (lessons.Count == 0 || !Online) return;
        try
        {
            await Api.SendAsync<object>(HttpMethod.Post, "api/lessons", lessons);
            Lessons = await Api.SendAsync<List<ReaderLesson>>(HttpMethod.Get, "api/lessons");
        }
        catch (ApiException) { }
    }

    // ---------------------------------------------------------------------------------
    // Syncing
    // ---------------------------------------------------------------------------------

    private static bool _syncing;

    public static void StartSync()
    {
        // Every call adds another handler, so calling this twice would run two syncs per tick. The
        // _syncing check would skip the second one.
        Timer.Tick += async (_, _) => await SyncAsync();
        Timer.Start();
    }

    /// <summary>Stops asking the server.</summary>
    public static void StopSync() => Timer.Stop();

    /// <summary>
    /// Asks the server for what changed since last time.
    ///
    /// If the server can't be reached this keeps showing what it already has instead of
    /// blocking.
    /// </summary>
    public static async Task SyncAsync()
    {
        // _syncing stops an overlapping run while an earlier tick is still awaiting the server.
        // DispatcherTimer ticks all run on the main thread, so a plain bool is enough.
        if (_syncing || Api.Me is null) return;
        _syncing = true;

        try
        {
            // The outbox goes first, so orders saved offline are on the server before the sync
            // that follows reads its changes.
            await SendOutboxAsync();
            // _since is always set by the time this runs, because LoadAsync or OpenFromCopy has
            // gone through Apply before StartSync. Api.Me must also be non-null, which the check
            // above ensures.
            var since = Uri.EscapeDataString(_since!.Value.ToString("o"));
            var result = await Api.SendAsync<SyncResult>(HttpMethod.Get, $"api/sync?since={since}");

            var changed = Apply(result);

            // Each activity id is reported at most once: SeenActivity.Add is false for an id
            // already seen, and the Where runs once per sync. Items older than the load time or by
            // this user are still recorded as seen, so they never come up later either.
            var news = result.Activity?
                .Where(a => SeenActivity.Add(a.Id) && a.At >= _loadedAt && a.By != Api.Me?.DisplayName)
                .OrderBy(a => a.At).ToList() ?? [];

            // Shared data is reloaded only when the server's change time moves past the last one
            // seen. _sharedSeen is updated only after the reload succeeds, so a failed reload is
            // tried again on the next tick.
            if (result.SharedChangedAt > _sharedSeen)
            {
                // The orders applied above are still shown when the reload fails.
                try { await LoadSharedAsync(); }
                catch when (changed) { Notify(); throw; }
                _sharedSeen = result.SharedChangedAt;
                Prefs.Load();
                changed = true;
            }

            SetOnline(true);
            LastSyncedAt = DateTime.Now;
            OpenedFromCopyOf = null;

            // A change only writes the offline copy if three minutes have passed since the last
            // write. A change in between is saved on a later sync, or by nothing if the app closes
            // first.
            if (changed && DateTime.Now - _copySavedAt > TimeSpan.FromMinutes(3)) SaveCopy();
            if (changed) Notify();

            if (news.Count > 0) ActivityArrived?.Invoke(news);
        }
        catch (ApiException e) when (e.Unreachable)
        {
            SetOnline(false);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Anything else is dropped too; the next tick tries again.
        }
        finally
        {
            _syncing = false;
        }
    }

    private static void SetOnline(bool online)
    {
        // Api is told every time, even when nothing changed here.
        Api.ServerAway = !online;
        // Api.ServerAway is set on every call. The event only fires when Online actually changes.
        if (Online == online) return;
        Online = online;
        OnlineChanged?.Invoke();
    }

    /// <summary>
    /// Merges what the server sent into the copy this app keeps.
    ///
    /// Returns whether it brought in anything new, so nothing is redrawn every 10 seconds
    /// unless something changed.
    /// </summary>
    private static bool Apply(SyncResult result)
    {
        // A full result clears all three maps and counts as a change even when it brings nothing
        // new, so the screen is always redrawn after a full reload.
        if (result.Full)
        {
            OrdersById.Clear();
            CustomersById.Clear();
            DocumentsById.Clear();

            // Not kept by the server yet (sent after it has the order), so this is what keeps
            // what was pending in the list while it waits.
            foreach (var o in _outbox) OrdersById[o.Id] = o;
        }

        bool changed = result.Full;

        // A changed person must show up in what you're looking at, and a brand-new one in the
        // booking picker.
        foreach (var customer in result.Customers ?? [])
        {
            // A customer is skipped only when its UpdatedAt is identical. Any other difference
            // goes through KeepCustomer, which edits the existing object in place.
            if (CustomersById.TryGetValue(customer.Id, out var existing) && existing.UpdatedAt == customer.UpdatedAt) continue;
            KeepCustomer(customer);
            changed = true;
        }

        foreach (var order in result.Orders)
        {
            if (OrdersById.TryGetValue(order.Id, out var current))
            {
                // An older version never overwrites a newer one. The same version is only replaced
                // when UpdatedAt differs.
                if (current.Version > order.Version) continue;
                if (current.Version == order.Version && current.UpdatedAt == order.UpdatedAt) continue;
            }

            Put(order);
            changed = true;
        }

        foreach (var id in result.Deleted)
            changed |= OrdersById.Remove(id);

        foreach (var id in result.DeletedCustomers ?? [])
            changed |= CustomersById.Remove(id);

        // Documents have no deletions: a receipt is never removed once it exists.
        foreach (var doc in result.Documents ?? [])
        {
            // A document is replaced only by a strictly higher version. An equal one is ignored.
            if (DocumentsById.TryGetValue(doc.Id, out var existing) && existing.Version >= doc.Version) continue;
            DocumentsById[doc.Id] = doc;
            changed = true;
        }

        // The next incremental sync asks for changes since the server's own time, not this PC's
        // clock.
        _since = result.Now;
        return changed;
    }

    /// <summary>Puts an order into the copy this app keeps.</summary>
    public static Order Put(Order order)
    {
        Version++;

        // One object per person: the order points at the one the copy holds, so a change to
        // that person shows on every order of theirs.
        var customer = KeepCustomer(order.Customer);
        // The person attached to the order is swapped for the shared object, so CustomerId always
        // matches the object the copy holds.
        order.Customer = customer;
        order.CustomerId = customer.Id;

        return OrdersById[order.Id] = order;
    }

    /// <summary>Takes an order out of the copy this app keeps.</summary>
    public static void Remove(int id)
    {
        Version++;
        OrdersById.Remove(id);
    }

    /// <summary>Keeps a person in the copy this app keeps.</summary>
    private static Customer KeepCustomer(Customer incoming)
    {
        Version++;

        // Edited in place, so everything already pointing at this person sees the change.
        if (!CustomersById.TryGetValue(incoming.Id, out var current))
            return CustomersById[incoming.Id] = incoming;

        current.Name = incoming.Name;
        current.Phone = incoming.Phone;
        current.Contact = incoming.Contact;
        current.Company = incoming.Company;
        current.Email = incoming.Email;
        current.Address = incoming.Address;
        current.TaxNumber = incoming.TaxNumber;
        current.Notes = incoming.Notes;
        current.UpdatedAt = incoming.UpdatedAt;

        return current;
    }

    /// <summary>Finds a person in the copy this app keeps.</summary>
    public static Customer? FindCustomer(int id) => CustomersById.GetValueOrDefault(id);

    /// <summary>
    /// Saves a person and keeps the copy this app has of them up to date.
    /// </summary>
    public static Customer SaveCustomer(Customer customer) => KeepCustomer(Api.Put<Customer>("api/customers", customer));

    public static void DeleteCustomer(int id)
    {
        Api.Delete($"api/customers/{id}");
        // The local entry is removed only after the server call returns. If Api.Delete throws, the
        // person stays.
        CustomersById.Remove(id);
    }

    public static void ReloadItems() => Items = Api.Get<List<CatalogItem>>("api/items");

    /// <summary>
    /// A copy through the same serialization the API uses, so it can't differ from the real
    /// thing.
    /// </summary>
    public static T Copy<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, ApiJson.Options), ApiJson.Options)!;

    public static Order Copy(Order order)
    {
        var copy = Copy<Order>(order);

        // The person carries only what the order itself needs.
        copy.Customer = new Customer { Id = order.Customer.Id, Name = order.Customer.Name, Phone = order.Customer.Phone, Contact = order.Customer.Contact };

        return copy;
    }

    // ---------------------------------------------------------------------------------
    // Changing orders
    // ---------------------------------------------------------------------------------

    /// <summary>
    /// An action on an order: its status, payments, move, label or follow-up.
    /// </summary>
    public static Order Change(int orderId, string action, object body)
    {
        // Negative ids are only known to this PC, so the server is never asked about them.
        if (orderId < 0) throw WaitingToSend();

        try
        {
            return Put(Api.Post<Order>($"api/orders/{orderId}/{action}", body));
        }
        catch (ApiException e) when (e.Status == HttpStatusCode.NotFound)
        {
            // Someone else deleted the order while you had it open - the normal next sync
            // does the same thing, but doing it here means the list catches up straight away.
            Remove(orderId);
            Notify();

            throw;
        }
    }

    /// <summary>
    /// Creates or updates an order.
    ///
    /// While the server can't be reached, a new order is kept on this PC until it can be sent.
    /// </summary>
    public static Order Save(Order order)
    {
        if (order.Id < 0) throw WaitingToSend();

        if (order.Id == 0)
        {
            // Gives every new order its own key, so one that got through before the
            // connection dropped isn't put in twice when it's sent again from the outbox.
            order.ImportKey ??= $"offline:{Guid.NewGuid():N}";
        }

        try
        {
            return Put(Api.Put<Order>("api/orders", order));
        }
        catch (ApiException e) when (e.Unreachable && order.Id == 0)
        {
            // Held here until the server can hear it, with a negative id that goes down by
            // one for each one waiting, so it can be told apart from saved ones.
            order.Id = -(_outbox.Count == 0 ? 1 : -_outbox.Min(o => o.Id) + 1);
            order.CreatedBy = Api.Me?.DisplayName;

            _outbox.Add(order);
            LocalFiles.Write(LocalFiles.Outbox, _outbox);

            OrdersById[order.Id] = order;
            SetOnline(false);
            // The order is written to the outbox file and the list before this is called. Its task
            // isn't awaited.
            SheetFallback.AppendAsync(order);

            return order;
        }
        catch (ConflictException e)
        {
            // Someone else changed it while you had it open - show what changed instead
            // of overwriting it.
            Put(e.Current);
            Notify();

            throw;
        }
    }

    /// <summary>Removes an order.</summary>
    public static void Delete(int orderId)
    {
        if (orderId < 0) throw WaitingToSend();

        Api.Delete($"api/orders/{orderId}");
        Remove(orderId);
    }

    private static ApiException WaitingToSend() => new(
        "This order is saved on this PC and waiting for the server. " +
        "You can change it once it's been sent (the app does that by itself).");

    /// <summary>
    /// Tries to send anything saved while the server couldn't be reached.
    ///
    /// Sent to the server one at a time, in the order they were saved, and stops at the first
    /// one the server can't be reached for.
    /// </summary>
    private static async Task SendOutboxAsync()
    {
        if (_outbox.Count == 0) return;

        var sent = 0;

        foreach (var waiting in _outbox.ToList())
        {
            var copy = Copy(waiting);
            var tempId = copy.Id;
            // The server takes id 0 as a new order. The negative id is kept in tempId so the
            // placeholder can be taken out of OrdersById and the refusal can be tracked under the id the
            // screen knows.
            copy.Id = 0;

            try
            {
                var saved = await Api.SendAsync<Order>(HttpMethod.Put, "api/orders", copy);

                // The placeholder is removed before Put, because the saved order comes back under
                // its real id and would otherwise sit in the list twice.
                OrdersById.Remove(tempId);
                Put(saved);
                _outbox.Remove(waiting);
                // A later order saved offline may take this id again, and is not refused yet.
                RefusedOnce.Remove(tempId);

                // Sent without a person the server knew: others still waiting for the same
                // person get the id it was given, so they aren't added as someone new.
                if (copy.CustomerId == 0)
                {
                    foreach (var rest in _outbox.Where(o => o.CustomerId == 0 &&
                        string.Equals(o.Customer.Name.Trim(), waiting.Customer.Name.Trim(), StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(o.Customer.Contact ?? "", waiting.Customer.Contact ?? "", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(o.Customer.Phone ?? "", waiting.Customer.Phone ?? "", StringComparison.Ordinal)))
                    {
                        rest.CustomerId = saved.CustomerId;
                        rest.Customer.Id = saved.CustomerId;
                    }
                }

                // The outbox file is rewritten after every order that is sent. If the app stops
                // partway through, the orders already sent aren't sent again, and ImportKey guards
                // against an order that reached the server before the reply was lost.
                LocalFiles.Write(LocalFiles.Outbox, _outbox);
                sent++;
            }
            catch (ApiException e) when (e.Unreachable)
            {
                // Stopping here keeps the saved order. The next tick starts again from the first
                // order that hasn't been sent.
                break;
            }
            catch (ApiException e)
            {
                // The server knows this one and won't accept it (it's gone, or you can't
                // change it) - left in the outbox rather than dropped: someone needs to
                // decide what to do with it, and silently losing a saved order is not it.
                // Said once, not on every pass.
                if (RefusedOnce.Add(tempId))
                    OutboxProblem?.Invoke($"The order for {waiting.Customer.Name} saved on this PC couldn't be sent: {e.Message}");
            }
        }

        if (sent > 0)
        {
            Notify();
            OutboxSent?.Invoke(sent);
        }
    }

    /// <summary>Whether the server refused this waiting order - so the screen can say so.</summary>
    public static bool WasRefused(int orderId) => RefusedOnce.Contains(orderId);

    /// <summary>Drops something that was waiting to be sent, and every trace it left.</summary>
    public static void DiscardPending(int orderId)
    {
        // The order is removed from the file, the list and RefusedOnce. An id that isn't there
        // leaves everything as it was, apart from the redraw.
        _outbox.RemoveAll(o => o.Id == orderId);
        LocalFiles.Write(LocalFiles.Outbox, _outbox);
        OrdersById.Remove(orderId);
        RefusedOnce.Remove(orderId);
        Notify();
    }

    // ---------------------------------------------------------------------------------
    // Documents
    // ---------------------------------------------------------------------------------

    /// <summary>Keeps a document, and the order it belongs to when the server sent that too.</summary>
    private static Document Keep(SavedDocument saved)
    {
        Version++;

        if (saved.Order is { } order) Put(order);

        return DocumentsById[saved.Document.Id] = saved.Document;
    }

    /// <summary>Saves a document, and the order it's about when asked to.</summary>
    public static Document SaveDocument(Document doc, bool updateOrder)
    {
        try
        {
            return Keep(Api.Put<SavedDocument>("api/documents",
                new SaveDocumentRequest(doc, updateOrder)));
        }
        catch (ApiException e) when (e.Status == HttpStatusCode.Conflict)
        {
            // Sent off and rewritten by someone else while you had it open. Saving
            // again would ask the same thing, so say what happened instead of the
            // server's own one-liner.
            throw new ApiException("Someone else changed this document while you had it open. " +
                "Close it, wait a few seconds and open it again to see their version.", HttpStatusCode.Conflict);
        }
    }

    /// <summary>
    /// Changes a document's status.
    /// </summary>
    public static Document SetDocumentStatus(int id, DocumentStatus status) =>
        Keep(Api.Post<SavedDocument>($"api/documents/{id}/status", new DocumentStatusRequest(status)));

    /// <summary>
    /// Makes an invoice from a quote. The quote is kept.
    /// </summary>
    public static Document InvoiceFromQuote(int quoteId)
    {
        var saved = Keep(Api.Post<SavedDocument>($"api/documents/{quoteId}/invoice", null));

        // Marks the quote here too, so whoever opens it next sees it's been invoiced.
        var quote = FindDocument(quoteId);
        if (quote is not null)
        {
            // The quote is replaced with a copy instead of being edited, so anyone still holding
            // the old object keeps its earlier status.
            var changed = Copy(quote);
            changed.Status = DocumentStatus.Accepted;
            DocumentsById[quoteId] = changed;
        }

        return saved;
    }

    public static Document ReceiptFor(int orderId, int paymentId) =>
        Keep(Api.Post<SavedDocument>("api/documents/receipt", new ReceiptRequest(orderId, paymentId)));

    /// <summary>
    /// Asks the server for the price list again, so edits made elsewhere come through without
    /// restarting. Called after the price list is changed.
    /// </summary>
    public static void ReloadPrices() => Prices = Api.Get<List<PriceEntry>>("api/prices");

    /// <summary>
    /// Swaps the settings this app holds for ones the server confirmed had been saved, and
    /// raises <see cref="Version"/> so pages that read them know.
    /// </summary>
    public static void SetShared(AppSettings settings)
    {
        Version++;
        Shared = settings;
    }
}
