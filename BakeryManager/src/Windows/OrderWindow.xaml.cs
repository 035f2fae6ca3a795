using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BakeryManager.Data;
using BakeryManager.Services;
using BakeryManager.Views;

namespace BakeryManager.Windows;

/// <summary>The cake order screen: who, what and when, the cake itself in words,
/// what has been paid, and pictures of it (which stay on this PC).</summary>
public partial class OrderWindow : Window
{
    private const int ThumbSize = 104;

    private readonly Order _order;
    private readonly List<Customer> _customers;
    private readonly ObservableCollection<OrderItem> _items = new();
    private readonly ObservableCollection<Payment> _payments = new();
    private readonly List<OrderImage> _images = new();
    private HashSet<int> _loadedPaymentIds = new();
    private HashSet<int> _loadedImageIds = new();
    private string? _label;
    private OrderItem? _autoItem;
    private string _autoDescription = "";
    private decimal _autoPrice;
    private decimal _zoneFee;
    private bool _changed;

    public static bool Edit(int? orderId = null, DateTime? day = null, Window? owner = null)
    {
        // An order that was saved on this PC and hasn't reached the server yet can't be
        // opened here, and one that the server wouldn't accept can't be edited either.
        // Both are saved on THIS PC only, so they are explained rather than opened.
        if (orderId is < 0)
        {
            if (Store.WasRefused(orderId.Value))
            {
                if (Ui.Confirm("The server didn't accept this order, which is saved on this PC only.\n\nThrow it away? (You can then add it again.) Choose No to keep it and keep trying."))
                {
                    Store.DiscardPending(orderId.Value);
                    // True so the caller redraws its list without the discarded order.
                    return true; // the list will show that it has gone
                }

                return false;
            }

            Ui.Info("This order is saved on this PC and waiting for the server. You can open it once it's been sent; the app does that by itself as soon as the server is back.");
            return false;
        }

        // Checked before building the window, because the constructor dereferences the found order
        // without a null check.
        if (orderId is int existing && Store.Find(existing) is null)
        {
            // Another PC deleted it while this one was on screen; the list will be redrawn.
            Ui.Info("This order has been deleted on another PC.");
            return true;
        }

        var window = new OrderWindow(orderId, day) { Owner = owner };
        return window.ShowDialog() == true;
    }

    private OrderWindow(int? orderId, DateTime? day)
    {
        InitializeComponent();

        // An existing order is edited as a copy, so the stored one is left as it was if the window
        // is cancelled.
        _order = orderId is int id ? Store.Copy(Store.Find(id)!) : new Order { DueAt = (day ?? DateTime.Today.AddDays(1)).Date.AddHours(14) };

        Title = orderId is null ? "New order" : $"Order #{orderId}";
        // Who last changed this order, and when, shown where people look.
        if (orderId is not null && _order.UpdatedBy is { } by && _order.UpdatedAt is { } at)
            Title += $"  ·  last changed by {by}, {at:d MMM} {Prefs.Time(at)}";
        // Chatting is part of the order, so starting the chat is too: saved first, then the
        // chat with this customer opens. Not offered for a brand new order.
        ChatButton.Visibility = orderId is null ? Visibility.Collapsed : Visibility.Visible;

        // Anything typed, picked or clicked once the window is showing is something to save,
        // which is cheaper to say than to list.
        ContentRendered += (_, _) =>
        {
            // Hooked only after ContentRendered, so the text, selections and items filled in by
            // the constructor don't count as edits; hooking earlier would mark every freshly
            // opened order as changed.
            RoutedEventHandler changed = (_, e) =>
            {
                // The chat button is excluded because Chat_Click itself decides whether to save;
                // counting its own click as a change would force a save every time it was pressed.
                if (!ReferenceEquals(e.OriginalSource, ChatButton)) _changed = true;
            };
            AddHandler(TextBoxBase.TextChangedEvent, changed);
            AddHandler(Selector.SelectionChangedEvent, changed);
            AddHandler(ButtonBase.ClickEvent, changed);
        };

        LoadSuggestions();

        _customers = Store.Customers.OrderBy(c => c.Name).ToList();
        CustomerBox.ItemsSource = _customers;
        if (orderId is not null)
        {
            CustomerBox.SelectedItem = _customers.FirstOrDefault(c => c.Id == _order.CustomerId);
            PhoneBox.Text = _order.Customer.Phone;
            ContactBox.Text = _order.Customer.Contact;
        }

        TitleBox.Text = _order.Title;
        SizeBox.Text = _order.Size;
        ShapeBox.Text = orderId is null ? "Round" : _order.Shape; // round is what's ordered most
        FlavorBox.Text = _order.Flavor;
        PackagingBox.Text = _order.Packaging;
        ColorBox.Text = _order.Color;
        CakeTextBox.Text = _order.CakeText;
        FlagChips.Fill(FlagsPanel);
        FlagChips.Set(FlagsPanel, _order.Flags);

        DueDateBox.SelectedDate = _order.DueAt.Date;
        DueTimeBox.ItemsSource = CakeOptions.TimeSlots;
        DueTimeBox.Text = _order.DueAt.ToString("HH:mm");

        StatusBox.ItemsSource = Enum.GetValues<OrderStatus>();
        StatusBox.SelectedItem = _order.Status;
        // A stored zone wins; otherwise new orders and pick-up orders show "Pick up", and an old
        // delivery without a zone is left blank.
        ZoneBox.Text = _order.Zone ?? (orderId is null || !_order.IsDelivery ? CakeOptions.PickUp : "");
        AddressBox.Text = _order.DeliveryAddress;
        UpdateAddressEnabled();
        DetailsBox.Text = _order.Details;

        // Removing money is the manager's job, so a worker just doesn't see that button.
        if (!Api.IsManager) RemovePaymentButton.Visibility = Visibility.Collapsed;

        _items.CollectionChanged += Items_Changed;
        foreach (var item in _order.Items) _items.Add(item);
        // A new order starts with a blank line showing what's being made. The line (and
        // its price) follows the cake while what's on it is still the automatic guess; the
        // moment the worker edits either there's no stopping it.
        if (orderId is null)
        {
            _autoItem = new OrderItem();
            _items.Add(_autoItem);
            UpdateAutoItem();
        }
        ItemsGrid.ItemsSource = _items;

        // Zero is shown as an empty box; ParseMoneyOrZero reads empty back as 0.
        DeliveryFeeBox.Text = _order.DeliveryFee == 0 ? "" : _order.DeliveryFee.ToString("0.##");
        DiscountBox.Text = _order.Discount == 0 ? "" : _order.Discount.ToString("0.##");
        foreach (var payment in _order.Payments.OrderBy(p => p.PaidOn)) _payments.Add(payment);
        PaymentsList.ItemsSource = _payments;

        // A different PC may record a payment, add a picture or remove one while this window is
        // open. Saving afterwards puts the window's lists back exactly as they were, which
        // silently deletes whatever the other PC added in between. These sets are what the
        // lists looked like when they were loaded, so anything not in them was added elsewhere
        // and is carried over on the next save instead of being thrown away.
        _loadedPaymentIds = _order.Payments.Select(p => p.Id).ToHashSet();
        _loadedImageIds = _order.Images.Select(i => i.Id).ToHashSet();

        _label = _order.ColorLabel;
        BuildLabelPicker();

        _images.AddRange(_order.Images.OrderBy(i => i.AddedAt));
        RenderPictures();

        // Changing what the cake is keeps the starting line (and its price) in step.
        foreach (var box in new[] { SizeBox, ShapeBox, FlavorBox, PackagingBox })
            box.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => UpdateAutoItem()));

        ZoneBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => { UpdateAddressEnabled(); FeeFromZone(); }));

        // The fee for where it's being delivered fills itself in.
        _zoneFee = Prefs.Current.FeeFor(ZoneBox.Text);

        Recalc();
        Loaded += (_, _) => (orderId is not null ? (UIElement)TitleBox : CustomerBox).Focus();

        if (orderId is not null)
        {
            var existing = orderId.Value;
            Loaded += async (_, _) => await ShowHistoryAsync(existing);
        }
    }

    /// <summary>What's been changed, by whom, and when. Read while opening this order; a
    /// server that can't be reached just shows nothing rather than an error.</summary>
    private async Task ShowHistoryAsync(int orderId)
    {
        try
        {
            var entries = await Api.SendAsync<List<OrderActivity>>(HttpMethod.Get, $"api/orders/{orderId}/activity");
            // With no entries the history card stays collapsed.
            if (entries.Count == 0) return;

            HistoryList.ItemsSource = entries.Select(a => new
            {
                When = $"{a.At:d MMM} {Prefs.Time(a.At)}",
                By = a.By,
                Text = " " + LowerFirst(a.Text)
            });
            HistoryCard.Visibility = Visibility.Visible;
        }
        catch (ApiException) { /* this detail isn't worth an error over */ }
    }

    /// <summary>The text with its first letter made lower case, so it reads on from a name.</summary>
    internal static string LowerFirst(string text) =>
        text.Length <= 0 ? text : char.ToLowerInvariant(text[0]) + text.Substring(1);

    /// <summary>Lets a worker pick from words the shop has already used, but never
    /// insists: every one of these is still a box they can type their own into.</summary>
    private void LoadSuggestions()
    {
        var orders = Store.Orders;
        SizeBox.ItemsSource = CakeOptions.WithUsed(CakeOptions.Sizes, orders.Select(o => o.Size));
        ShapeBox.ItemsSource = CakeOptions.WithUsed(CakeOptions.Shapes, orders.Select(o => o.Shape));
        FlavorBox.ItemsSource = CakeOptions.WithUsed(CakeOptions.Flavors, orders.Select(o => o.Flavor));
        PackagingBox.ItemsSource = CakeOptions.WithUsed(CakeOptions.Packagings, orders.Select(o => o.Packaging));
        ColorBox.ItemsSource = CakeOptions.WithUsed(CakeOptions.Colors, orders.Select(o => o.Color));
        ZoneBox.ItemsSource = CakeOptions.WithUsed(CakeOptions.Zones, orders.Select(o => o.Zone));
    }

    /// <summary>What's typed above, read as the cake it says and written on the starting
    /// line of the table. This is the one link between the two halves of the form: without
    /// it a worker who totals their own order can leave it priced at nothing, and an order
    /// with no sale in it isn't counted in the day's takings.</summary>
    private string CurrentSummary => Order.Summarize(SizeBox.Text, ShapeBox.Text, FlavorBox.Text, PackagingBox.Text);

    private void UpdateAutoItem()
    {
        if (_autoItem is null) return;

        // What the line says, while it still says what it's been saying: the cake. Once the
        // worker rewords it, it's left alone.
        if (_autoItem.Description == _autoDescription)
        {
            // An empty summary still gives the line a description, so it isn't dropped at save
            // time for having none.
            _autoDescription = CurrentSummary.Length > 0 ? CurrentSummary : "Cake";
            _autoItem.Description = _autoDescription;
        }

        // And what it costs, while it's still the price it was given here; no price found is none.
        if (_autoItem.UnitPrice == _autoPrice)
        {
            _autoPrice = PriceBook.Find(SizeBox.Text, FlavorBox.Text, PackagingBox.Text)?.Price ?? 0;
            _autoItem.UnitPrice = _autoPrice;
        }
    }

    /// <summary>The fee for this place, when one hasn't been typed by hand. Three states worth
    /// telling apart: the fee is still the one this zone would charge, so it follows the zone;
    /// it differs from that, so someone typed it and nothing here may touch it; and the zone
    /// charges nothing again, which clears it.</summary>
    private void FeeFromZone()
    {
        var typed = Ui.ParseMoneyOrZero(DeliveryFeeBox.Text);
        var fee = IsDeliveryZone(ZoneBox.Text) ? Prefs.Current.FeeFor(ZoneBox.Text) : 0;

        // The fee only follows the zone while the box still holds exactly the previous zone's fee.
        // For example, zone A charges 5 and the box shows 5, so switching to zone B at 8 writes 8;
        // if the worker had typed 6, it stays 6.
        if (typed == _zoneFee)
            DeliveryFeeBox.Text = fee == 0 ? "" : fee.ToString("0.##");

        // Updated even when the box was left alone, so the next zone change compares against the
        // fee of the zone now selected.
        _zoneFee = fee;
    }

    /// <summary>Pick up isn't a place to take it to, so there's nothing to type it into.</summary>
    private void UpdateAddressEnabled() => AddressBox.IsEnabled = IsDeliveryZone(ZoneBox.Text);

    private static bool IsDeliveryZone(string zone) => !string.IsNullOrWhiteSpace(zone) && !CakeOptions.IsPickUp(zone);

    /// <summary>The cake, plus delivery, minus the discount.</summary>
    private decimal CurrentTotal => _items.Sum(i => i.Amount)
                                    + Ui.ParseMoneyOrZero(DeliveryFeeBox.Text)
                                    - Ui.ParseMoneyOrZero(DiscountBox.Text);

    private void Recalc()
    {
        var total = CurrentTotal;
        // Refunds are left out of Paid, so the balance is the total minus payments only; e.g.
        // total 50, paid 50, refunded 10 shows Balance 0 and Refunded 10.
        var paid = _payments.Where(p => !p.IsRefund).Sum(p => p.Amount);
        var refunded = _payments.Where(p => p.IsRefund).Sum(p => p.Amount);

        // A refund is shown on its own rather than taken off what's been paid.
        TotalsText.Text = $"Total {Ui.Money(total)}     Paid {Ui.Money(paid)}     Balance {Ui.Money(total - paid)}" +
                          (refunded > 0 ? $"     Refunded {Ui.Money(refunded)}" : "");
        ShowGiveaways();
    }

    /// <summary>What this order has entered the store into, as it stands on the screen right now.</summary>
    private void ShowGiveaways()
    {
        // The order as it stands on screen, rather than as it was saved, so what the
        // worker is about to save (the full payment, say) already decides it.
        var onScreen = new Order
        {
            CreatedAt = _order.CreatedAt,
            Items = _items.ToList(),
            Payments = _payments.ToList(),
            DeliveryFee = Ui.ParseMoneyOrZero(DeliveryFeeBox.Text),
            Discount = Ui.ParseMoneyOrZero(DiscountBox.Text)
        };

        var lines = new List<string>();
        foreach (var giveaway in Store.Giveaways)
        {
            // The id check keeps a new, unsaved order (id 0) from matching a giveaway that has no
            // winner.
            if (giveaway.WinnerOrderId == _order.Id && _order.Id != 0)
            {
                lines.Add("🎁 Won the " + giveaway.Name);
                continue;
            }

            var entries = giveaway.MatchingItems(onScreen);
            // Zero or fewer matching items means no entry, so that giveaway is left off the line.
            if (entries <= 0) continue;

            var unpaid = Giveaway.PaidInFull(onScreen) ? "" : " once paid in full";
            // Singular "entry" only for exactly one match.
            lines.Add($"🎁 {entries} {(entries == 1 ? "entry" : "entries")} in the {giveaway.Name}{unpaid}");
        }

        GiveawayText.Text = string.Join("     ", lines);
        GiveawayText.Visibility = lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Items_Changed(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only added items are hooked; without this, editing a price in the grid would not update
        // the totals.
        foreach (var item in e.NewItems?.OfType<OrderItem>() ?? [])
            item.PropertyChanged += Item_PropertyChanged;
        Recalc();
    }

    private void Item_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Recalc();

    private void Amounts_Changed(object? sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while InitializeComponent is still building the form, before
        // TotalsText exists.
        if (TotalsText is not null) Recalc();
    }

    private void Customer_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (CustomerBox.SelectedItem is Customer chosen)
        {
            PhoneBox.Text = chosen.Phone;
            ContactBox.Text = chosen.Contact;
            return;
        }

        // The name is no longer someone already on the list, so whatever details were
        // copied across from them no longer describe anyone. Clear them (but only any
        // that were theirs, in case the worker had started filling some in by hand),
        // and the person picked next starts from a blank slate rather than from the
        // previous one's number.
        if (e.RemovedItems.Count == 1 && e.RemovedItems[0] is Customer left)
        {
            // A field is cleared only while it still holds the departed customer's value; anything
            // the worker typed by hand stays.
            if (PhoneBox.Text == (left.Phone ?? "")) PhoneBox.Text = "";
            if (ContactBox.Text == (left.Contact ?? "")) ContactBox.Text = "";
        }
    }

    private void FromList_Click(object sender, RoutedEventArgs e)
    {
        // Commits a half-edited row first so the totals and the lists read below include it.
        ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);

        var picked = ItemPickerWindow.Pick(this);
        if (picked.Count == 0) return;

        // The blank starting line is still the cake the rest of the form is describing;
        // adding the cake's price to it would be a second helping of the same thing.
        var blank = _autoItem;
        // Only a still-unpriced starting line is removed; once it has a price it is treated as a
        // real sale and kept next to the picked items.
        if (blank is not null && blank.UnitPrice == 0)
        {
            _items.Remove(blank);
            _autoItem = null;
        }

        foreach (var item in picked) _items.Add(item);
    }

    private void AddPayment_Click(object sender, RoutedEventArgs e)
    {
        ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);

        // The suggested amount is the total less payments, ignoring refunds; e.g. total 60 with 20
        // paid and 5 refunded suggests 40.
        var window = new PaymentWindow(CurrentTotal - _payments.Where(p => !p.IsRefund).Sum(p => p.Amount)) { Owner = this };
        if (window.ShowDialog() != true) return;

        _payments.Add(window.Result);

        // Money recorded against a quote is money taken, so the quote is no
        // longer one: it's the order it has become.
        if (StatusBox.SelectedItem is OrderStatus shown && shown <= OrderStatus.Confirmed)
            StatusBox.SelectedItem = OrderStatus.Confirmed;

        Recalc();
    }

    /// <summary>"Paid in full" in one button rather than five boxes: records
    /// the balance as a single cash payment and moves a quote on to Confirmed.
    /// Only the rest, since a payment already made isn't taken twice.</summary>
    private void PaidInFull_Click(object sender, RoutedEventArgs e)
    {
        ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);

        var balance = CurrentTotal - _payments.Where(p => !p.IsRefund).Sum(p => p.Amount);
        // Zero or a negative balance (overpaid) adds nothing; a total of 0 is told apart so the
        // worker is asked to enter the price.
        if (balance <= 0)
        {
            Ui.Info(CurrentTotal == 0 ? "Enter the price first." : "This order is already fully paid.");
            return;
        }

        _payments.Add(new Payment { Amount = balance, Method = PaymentMethod.Cash, PaidOn = DateTime.Today });
        // Same rule as taking a payment above: money against a quote means it's an order now.
        if (StatusBox.SelectedItem is OrderStatus shown && shown <= OrderStatus.Confirmed)
            StatusBox.SelectedItem = OrderStatus.Confirmed;
        Recalc();
    }

    private void RemovePayment_Click(object sender, RoutedEventArgs e)
    {
        if (PaymentsList.SelectedItem is not Payment payment) return;
        if (!Ui.Confirm("Remove the " + Ui.Money(payment.Amount) + " payment?")) return;

        _payments.Remove(payment);
        Recalc();
    }

    /// <summary>Opens a conversation with this order's customer, saving what's typed first so
    /// the chat and the order can't disagree about who or what is being talked about.</summary>
    private void Chat_Click(object sender, RoutedEventArgs e)
    {
        // Read before saving, because setting DialogResult closes the window.
        var handle = ContactBox.Text;

        if (_changed)
        {
            Save_Click(sender, e);
            // Save_Click sets DialogResult to true only on success; any other result means it
            // stopped on a message, so the chat isn't opened.
            if (DialogResult != true) return; // the save didn't go through (Save shows its own message)
        }
        else
        {
            // Nothing to save: the window just closes.
            DialogResult = false;
        }

        // After the order window has closed, so the chat opens in front rather than behind it.
        Dispatcher.BeginInvoke(() => MessagesView.OpenChat(handle));
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Editing can leave a cell half-decided; finish the row in hand first so
        // what's looked at is what's saved.
        ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);

        var name = CustomerBox.Text.Trim();
        if (name.Length == 0) { Ui.Info("Please enter the customer's name."); return; }
        if (DueDateBox.SelectedDate is not DateTime date) { Ui.Info("Please pick the date the order is needed."); return; }
        if (!Ui.TryParseTime(DueTimeBox.Text, out var time)) { Ui.Info("The time should look like 14:30 or 2:30pm."); return; }
        if (!Ui.TryParseMoney(DeliveryFeeBox.Text, out var deliveryFee)) { Ui.Info("The delivery fee should be a number."); return; }
        if (!Ui.TryParseMoney(DiscountBox.Text, out var discount)) { Ui.Info("The discount should be a number."); return; }

        // An exact match on the whole name: a short name must never become a longer one
        // that starts with it, and an existing customer mustn't be duplicated under a
        // different capitalisation.
        bool SameName(Customer c) => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase);
        var existing = CustomerBox.SelectedItem as Customer;
        // A selected customer is only used when the typed name still matches theirs; next comes
        // the order's own customer, then anyone of that name, ignoring case.
        var matched = existing is not null && SameName(existing) ? existing : null;
        matched ??= _customers.FirstOrDefault(c => c.Id == _order.CustomerId && SameName(c))
                    ?? _customers.FirstOrDefault(SameName);

        // No match gives id 0, which is passed on with the typed name.
        _order.CustomerId = matched?.Id ?? 0;
        _order.Customer = new Customer
        {
            Id = _order.CustomerId,
            Name = matched?.Name ?? name,
            Phone = Ui.Blank(PhoneBox.Text),
            Contact = Ui.Blank(ContactBox.Text)
        };

        _order.Size = Ui.Blank(SizeBox.Text);
        _order.Shape = Ui.Blank(ShapeBox.Text);
        _order.Flavor = Ui.Blank(FlavorBox.Text);
        _order.Packaging = Ui.Blank(PackagingBox.Text);
        _order.Color = Ui.Blank(ColorBox.Text);
        _order.CakeText = Ui.Blank(CakeTextBox.Text);
        _order.Flags = FlagChips.Get(FlagsPanel);

        _order.Title = Ui.Blank(TitleBox.Text) ?? (CurrentSummary.Length > 0 ? CurrentSummary : "Cake order");
        _order.DueAt = date.Date + time;
        _order.Status = (OrderStatus)StatusBox.SelectedItem!;
        _order.ColorLabel = _label;
        _order.Zone = Ui.Blank(ZoneBox.Text);
        _order.IsDelivery = IsDeliveryZone(_order.Zone);
        _order.DeliveryAddress = _order.IsDelivery ? Ui.Blank(AddressBox.Text) : null;
        _order.Details = Ui.Blank(DetailsBox.Text);
        _order.DeliveryFee = deliveryFee;
        _order.Discount = discount;

        // A priced line left without a description carries the order's name, so the table
        // reads as the cake it's a bill for.
        foreach (var item in _items.Where(i => string.IsNullOrWhiteSpace(i.Description) && i.UnitPrice > 0))
            item.Description = _order.Title;

        // Lines with no description are dropped, and so is the automatic line while it has no
        // price, so a new order that was never priced doesn't save a zero line.
        _order.Items = _items.Where(i => !string.IsNullOrWhiteSpace(i.Description) &&
                                         (i != _autoItem || i.UnitPrice > 0)).ToList();

        // The picture files stay on this PC (see OrderImage), so this only
        // changes what the server knows about.
        _order.Payments = [.. _payments];
        _order.Images = [.. _images];

        Order saved;
        try
        {
            saved = Store.Save(_order);
        }
        catch (ConflictException conflict)
        {
            // Someone else saved between this PC opening the order and saving it. Losing
            // what they did by simply trying again is what this exists to prevent: show
            // what's theirs, and let the worker decide.
            if (!Ui.Confirm(
                    $"{conflict.Current.UpdatedBy ?? "Someone"} changed this order while you had it open.\n\nSave your version anyway? (Choose No to keep theirs; this window then closes without saving yours.)"))
            {
                // True rather than false so the caller redraws its list, even though nothing from
                // this window was saved.
                DialogResult = true; // open the list again, which now shows theirs
                return;
            }

            // Saving this list back as it stands would delete whatever was recorded or pasted
            // while this window was open: the list is replaced with what's on screen, which
            // only ever knew about what was there when the order was opened. Put back, first,
            // anything someone else recorded or added in the meantime, so what gets saved is
            // theirs plus this.
            var seenPayments = _loadedPaymentIds;
            var seenImages = _loadedImageIds;
            // Only ids missing from the loaded sets are appended, so a payment or picture this
            // window already had, or deliberately removed, is not brought back; anything another
            // PC added in the meantime is kept.
            _order.Payments.AddRange(conflict.Current.Payments.Where(p => !seenPayments.Contains(p.Id)));
            _order.Images.AddRange(conflict.Current.Images.Where(i => !seenImages.Contains(i.Id)));

            // Saved again on top of their version, which is what the question above asked for.
            _order.Version = conflict.Current.Version;
            // A second conflict here is not caught, so it leaves this handler as an exception
            // rather than asking again.
            saved = Store.Save(_order);
        }

        // An order saved on this PC only has a negative number; one the server has may still
        // have something worth saying about it.
        if (saved.Id >= 0)
        {
            var followOn = OrderChecks.Sentence(saved);
            if (followOn is not null)
                Ui.Toast($"Saved order #{saved.Id}. {followOn}", null, null);
        }
        else
            Ui.Toast("Saved on this PC: the server can't be reached. It's sent as soon as the server is back.", null, null);

        DialogResult = true;
    }

    private void BuildLabelPicker()
    {
        LabelPicker.Children.Clear();

        foreach (var (name, hex) in OrderColors.Labels)
            LabelPicker.Children.Add(OrderActions.Swatch(OrderColors.BrushFor(hex), name, _label == name,
                () => { _label = name; _changed = true; BuildLabelPicker(); }));

        LabelPicker.Children.Add(OrderActions.Swatch(null, "No label", _label is null,
            () => { _label = null; _changed = true; BuildLabelPicker(); }));
    }

    /// <summary>Which kind of picture a button or drop zone is for: a button says it in its
    /// command parameter, a drop zone in its tag.</summary>
    private static ImageKind KindOf(object sender) =>
        Enum.Parse<ImageKind>((string)(sender is Button button ? button.CommandParameter : ((FrameworkElement)sender).Tag));

    private void AddPictures(ImageKind kind, IEnumerable<string> fileNames)
    {
        foreach (var name in fileNames)
            _images.Add(new OrderImage { Kind = kind, FileName = name });
        // A drop comes with no click, so it is counted as a change here.
        _changed = true;
        RenderPictures();
    }

    /// <summary>Takes a picture from the clipboard. In the chat, right-clicking a picture
    /// offers "Copy image", which puts the picture there so it can be pasted here.</summary>
    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        // Another program can be holding the clipboard open for the instant we ask. The
        // caller shouldn't have to be ready for that, and losing the worker's place over
        // it is exactly what this app is careful not to do.
        List<string> pasted;
        try
        {
            var data = Clipboard.GetDataObject();
            pasted = data is not null ? Pictures.ImportFrom(data) : new List<string>();
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            Ui.Info("The clipboard is busy. Please try Paste again.");
            return;
        }

        if (pasted.Count == 0)
        {
            Ui.Info("There's no picture to paste. In the chat, right-click the picture and choose \"Copy image\" first.");
            return;
        }

        AddPictures(KindOf(sender), pasted);
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Pictures.FileFilter,
            Multiselect = true
        };

        if (dialog.ShowDialog(this) == true)
            AddPictures(KindOf(sender), dialog.FileNames.Select(Pictures.ImportFile));
    }

    private void Zone_DragOver(object sender, DragEventArgs e)
    {
        // PNG is what Chromium uses for its drags; a file dragged from Explorer arrives
        // as a file list.
        var accepted = e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent("PNG") || e.Data.GetDataPresent(DataFormats.Bitmap);
        e.Effects = accepted ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Zone_Drop(object sender, DragEventArgs e)
    {
        var imported = Pictures.ImportFrom(e.Data);
        if (imported.Count == 0)
        {
            Ui.Info("That doesn't look like a picture. Try saving it first, or copy it and use Paste.");
            return;
        }

        AddPictures(KindOf(sender), imported);
    }

    private void RemovePicture(OrderImage image)
    {
        if (!Ui.Confirm("Remove this picture from the order?")) return;
        _images.Remove(image);
        // The small button's click is marked handled, so it never reaches the window's change
        // handler.
        _changed = true;
        RenderPictures();
    }

    private void RenderPictures()
    {
        foreach (var (panel, kind) in new[] { (ReferencePanel, ImageKind.Reference), (PrintPanel, ImageKind.Print), (SlipPanel, ImageKind.Slip), (OtherPanel, ImageKind.Other), (FinishedPanel, ImageKind.Finished) })
        {
            panel.Children.Clear();
            var inKind = _images.Where(i => i.Kind == kind).ToList();

            if (inKind.Count == 0)
                panel.Children.Add(new TextBlock
                {
                    Text = "No pictures yet. Paste, add, or drop them here.",
                    Foreground = (Brush)FindResource("Muted"),
                    Margin = new Thickness(8),
                    TextWrapping = TextWrapping.Wrap
                });

            foreach (var image in inKind)
                panel.Children.Add(kind is ImageKind.Reference or ImageKind.Other ? WithNote(image) : Thumbnail(image));
        }
    }

    /// <summary>A picture plus a box for what it's saying: which font, what part of it, what
    /// size, anything that a picture of the cake can't show on its own.</summary>
    private FrameworkElement WithNote(OrderImage image)
    {
        var note = new TextBox
        {
            Text = image.Note ?? "",
            Tag = "Note, e.g. this font in gold",
            Width = ThumbSize + 8,
            FontSize = 12,
            Padding = new Thickness(6, 4, 6, 4),
            MinHeight = 0,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 64,
            Margin = new Thickness(0, 0, 0, 4)
        };
        // Written straight onto the image, so the note is saved along with it without a separate
        // step.
        note.TextChanged += (_, _) => image.Note = Ui.Blank(note.Text);

        return new StackPanel
        {
            Children = { Thumbnail(image), note }
        };
    }

    /// <summary>A small square preview; a single click opens it at full size in the
    /// picture viewer. The thumbnail is made off the screen's thread,
    /// so showing a pile of pictures can't hold the window still.</summary>
    private FrameworkElement Thumbnail(OrderImage image)
    {
        var frame = new Grid
        {
            Width = ThumbSize, Height = ThumbSize, Margin = new Thickness(4),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Click to view full size"
        };

        var picture = new Border { CornerRadius = new CornerRadius(8), Background = (Brush)FindResource("Blush") };
        frame.Children.Add(picture);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(4)
        };
        actions.Children.Add(SmallButton("\uE74D", "Remove picture", () => RemovePicture(image)));
        frame.Children.Add(actions);

        // The file is read and the thumbnail built on a worker thread; the continuation runs on
        // the UI thread so the controls can be touched.
        Task.Run(() =>
        {
            var path = Pictures.Path(image.FileName);
            return (path, thumbnail: Pictures.Thumbnail(path, 208));
        }).ContinueWith(t =>
        {
            var (path, thumbnail) = t.Result;
            if (thumbnail is null)
            {
                // Still there, but this PC can't show this format (.webp, say).
                picture.Child = new TextBlock { Text = "\uEB9F", Style = (Style)FindResource("Icon"), FontSize = 30, Foreground = (Brush)FindResource("Muted"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                return;
            }

            picture.Background = new ImageBrush(thumbnail) { Stretch = Stretch.UniformToFill };
            // The click to open full size is only wired once a thumbnail was made, so a picture
            // that can't be shown doesn't open.
            frame.MouseLeftButtonUp += (_, _) => Ui.OpenExternal(path);

            if (image.Kind == ImageKind.Print)
                actions.Children.Insert(0, SmallButton("\uE749", "Print this picture", () => Pictures.Print(path)));
        }, TaskScheduler.FromCurrentSynchronizationContext());

        return frame;
    }

    private static Button SmallButton(string glyph, string label, Action onClick)
    {
        var button = new Button { Tag = glyph, ToolTip = label, Padding = new Thickness(6), MinHeight = 0, Margin = new Thickness(3, 0, 0, 0) };
        System.Windows.Automation.AutomationProperties.SetName(button, label);
        // Marked handled so the click on the small button doesn't also reach the frame and open
        // the picture.
        button.Click += (_, e) => { e.Handled = true; onClick(); };
        return button;
    }
}
