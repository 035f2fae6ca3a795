using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BakeryManager.Data;
using BakeryManager.Services;

namespace BakeryManager.Windows
{
    /// <summary>
    /// The quick add panel beside the dashboard: adds a cake order, or updates one, from a chat.
    /// </summary>
    public partial class QuickOrderPanel : UserControl
    {
        static MainWindow Main => Application.Current.MainWindow as MainWindow;
        static QuickOrderPanel Instance => Main?.QuickAdd;

        // Set while the form writes the chat's name into CustomerBox itself, so
        // Customer_Selected leaves the phone, the username and the existing orders alone.
        bool _keepMatch;

        // The customer name this form was filled in with from a chat, so switching chats can
        // tell a form the chat filled (replace it) from one typed by hand.
        string _fromChat;

        // The username part of that chat.
        string _chatHandle;

        // The pasted message and what the reader found in it, to teach the next read.
        (string Text, OrderTextReader.Found Found)? _pasted;

        // The zone and address of the first cake, when this one goes with it.
        string _bookingZone, _bookingAddress;

        // The price SuggestPrice last wrote, so a later suggestion may replace it but a typed
        // price stays.
        string _autoPrice;

        // Set while a saved order is being updated.
        Order _updating;

        // The customer whose upcoming orders are shown, so Save doesn't ask about them again.
        int? _existingShownFor;

        // The slips' total and currency. The form number tells a slip read that finishes after
        // the form was reset.
        decimal _slipTotal;
        bool _slipUsd;
        int _formNumber;

        // The price ApplySlip wrote from the slip, so taking the slip off can take it back.
        string _priceFromSlip;

        // True while the form writes PriceBox itself.
        bool _settingPrice;

        const int PaidInFull = 0;
        const int PartPaid = 1;
        const int NotPaid = 2;

        // Starts another cake with the customer, day, delivery and slip of the order just saved.
        Action _anotherCake;

        // How much of the slips the cakes already saved used up.
        decimal _slipUsed;

        // True when this cake goes with another one: same customer, day and delivery.
        bool _sameBooking;

        List<Customer> _customers = new();
        readonly List<string> _slipFiles = new(), _referenceFiles = new(), _otherFiles = new(), _printFiles = new();

        // A hash of each attached picture's bytes: the same picture saved under another name
        // isn't attached again.
        readonly Dictionary<string, string> _pictureHashes = new();

        // What each slip was read as, so taking it off takes its amount off the total.
        readonly Dictionary<string, decimal> _slipAmounts = new();

        public static void Show(Window owner, DateTime? day = null)
        {
            var main = Main;
            if (main == null) return;
            // The lists are loaded again only when the form is closed and empty, so nothing
            // already typed loses its options.
            if (!main.QuickAddOpen && !main.QuickAdd.HasAnythingTyped) main.QuickAdd.LoadLists();
            main.OpenQuickAdd();
            if (day.HasValue) main.QuickAdd.DateBox.SelectedDate = day.Value.Date;
            // Focus is set at Input priority, once the panel has been laid out after opening.
            main.QuickAdd.Dispatcher.BeginInvoke(new Func<bool>(() => main.QuickAdd.CustomerBox.Focus()), DispatcherPriority.Input);
        }

        // Opens quick add for the customer in the Instagram chat, with the chat's pictures and
        // the words of its message, if any.
        public static void FromChat(string chatCustomer, ImageKind? kind = null, List<string> pictures = null,
                                    string message = null)
        {
            var main = Main;
            if (main == null) return;
            Show(main, null);
            var panel = main.QuickAdd;
            // The user turned down adding this chat's content to another customer's order, so
            // nothing is added.
            if (!panel.ForChatCustomer(chatCustomer)) return;
            if (kind is { } k && pictures is { Count: > 0 })
            {
                panel.AddPictures(k, pictures);
            }
            if (!string.IsNullOrWhiteSpace(message)) panel.FillFromMessage(message);
        }

        // True when what comes from this chat belongs with the customer on the form (or the
        // form is still empty), or the user says to add it anyway.
        bool ForChatCustomer(string chat)
        {
            if (string.IsNullOrWhiteSpace(chat)) return true;
            var (handle, name) = SplitChat(chat);
            var typedName = CustomerBox.Text.Trim();
            var typedHandle = Username;
            if (typedName.Length == 0 && typedHandle.Length == 0)
            {
                // An empty form: fill it in for this chat.
                Prefill(chat, null, offerUpdate: true);
                return true;
            }
            var saved = CustomerBox.SelectedItem as Customer;
            // When no username has been typed, the picked customer's saved username is compared
            // instead.
            var formHandle = typedHandle.Length > 0
                ? typedHandle
                : SavedUsername(saved)?.TrimStart('@') ?? "";
            // When both sides have a username, only the usernames are compared. Otherwise the
            // names, the handle, or the customer the chat matches are compared.
            bool same =
                formHandle.Length > 0 && handle.Length > 0
                    ? Sameish(formHandle, handle)
                    : Sameish(typedName, name) || Sameish(typedName, handle)
                      || (saved != null && Match(handle, name)?.Id == saved.Id);
            if (same)
            {
                // Same customer, typed under another name: keep the handle beside it.
                if (typedHandle.Length == 0 && handle.Length > 0) UsernameBox.Text = handle;
                return true;
            }
            var chatPeople = string.Join(" · ", new[] { handle.Length > 0 ? "@" + handle : null, name.Length > 0 ? name : null }.OfType<string>());
            return Ui.Confirm($"Quick add is being filled in for {typedName}, but this chat is with {chatPeople}.\n\nAdd this to {typedName}'s order anyway?");
        }

        // Instagram's "Manage" label can end up in the username box: it isn't a username.
        static bool IsWrongUsername(string s) =>
            (s ?? "").Trim().TrimStart('@').Equals("Manage", StringComparison.OrdinalIgnoreCase);

        static string SavedUsername(Customer c)
        {
            var contact = Ui.Blank(c?.Contact);
            return contact == null || IsWrongUsername(contact) ? null : contact;
        }

        string Username => UsernameBox.Text.Trim().TrimStart('@').Trim();

        // A chat as the Instagram view names it: "handle · Display name", "@handle", or a
        // display name alone.
        static (string Handle, string Name) SplitChat(string chat)
        {
            const string Sep = " · ";
            var parts = (chat ?? "").Trim().Split(Sep, 2);
            var handle = parts[0].Trim();
            var name = parts.Length > 1 ? parts[1].Trim() : "";
            if (IsWrongUsername(handle)) return ("", name);
            if (handle.StartsWith('@')) return (handle.TrimStart('@'), name);
            // A text with no separator that doesn't start with @ is read as a display name only.
            return parts.Length > 1 ? (handle, name) : ("", handle);
        }

        // The customer a chat means: by its handle first, then by its name.
        static Customer Match(string handle, string name)
        {
            if (handle.Length > 0)
                if (ByUsername(handle) is { } byHandle) return byHandle;
            if (name.Length == 0) return null;
            // The name's customer only when its username is the same (or not known yet);
            // otherwise a different customer sharing the name.
            if (FindCustomer(name) is { } byName &&
                (handle.Length == 0 || SameOrNoUsername(byName, handle))) return byName;
            return Store.Customers.FirstOrDefault(c =>
            {
                var parts = c.Name.Split(" · ", 2);
                return parts.Length == 2 && NameKey(parts[1]) == NameKey(name) &&
                       (handle.Length == 0 || SameOrNoUsername(c, handle));
            });
        }

        // The customer saved with this username, or whose name starts with it, or is it.
        static Customer ByUsername(string handle)
        {
            if (IsWrongUsername(handle)) return null;
            var key = NameKey(handle.TrimStart('@'));
            return Store.Customers.FirstOrDefault(c => NameKey(c.Contact?.Trim().TrimStart('@')) == key)
                   ?? Store.Customers.FirstOrDefault(c =>
                   {
                       var parts = c.Name.Split(" · ", 2);
                       return parts.Length == 2 && NameKey(parts[0].Trim().TrimStart('@')) == key;
                   })
                   ?? Store.Customers.FirstOrDefault(c =>
                       NameKey(c.Name.Trim().TrimStart('@')) == key && SameOrNoUsername(c, handle));
        }

        // True when the customer's saved name is just their username.
        static bool NameIsUsername(Customer c, string handle)
        {
            var key = NameKey(c.Name.Trim().TrimStart('@'));
            return key == NameKey(handle.TrimStart('@')) ||
                   (SavedUsername(c) is { } contact && key == NameKey(contact.TrimStart('@')));
        }

        // A customer picked for an order from the chat keeps the chat's names on the form: one
        // saved under their username shows the chat's display name instead.
        void KeepChatNames(Customer known, string chatName, string chatHandle)
        {
            _fromChat = chatName;
            _chatHandle = chatHandle;
            // A customer whose saved username differs from the chat's isn't the chat's person, so
            // the chat's names aren't put onto the form.
            if (string.IsNullOrEmpty(chatHandle) || !SameOrNoUsername(known, chatHandle)) return;
            if (Username.Length == 0) UsernameBox.Text = chatHandle;
            if (!string.IsNullOrWhiteSpace(chatName) && NameIsUsername(known, chatHandle)
                && !NameIsUsername(new Customer { Name = chatName }, chatHandle))
            {
                // _keepMatch stops Customer_Selected from clearing the phone and the existing
                // orders when the text changes.
                _keepMatch = true;
                CustomerBox.Text = chatName;
                _keepMatch = false;
            }
        }

        // Pictures off the chat: a slip goes where the slips go and is read, the rest attach.
        void AddPictures(ImageKind kind, List<string> names)
        {
            var files = kind switch
            {
                ImageKind.Slip => _slipFiles,
                ImageKind.Reference => _referenceFiles,
                ImageKind.Print => _printFiles,
                _ => _otherFiles,
            };
            names = WithoutRepeats(files, names);   // a chat import can find the same picture twice
            if (names.Count == 0) return;           // all of them were this order's already
            files.AddRange(names);
            UpdatePicturesText();
            if (kind == ImageKind.Slip) _ = ReadSlipsAsync(names);
        }

        // Fills an empty form with the chat's customer, and the notes with the message.
        public static void Prefill(string chat, string notes, bool offerUpdate = true)
        {
            var panel = Instance;
            if (panel == null) return;
            if (chat != null && string.IsNullOrWhiteSpace(panel.CustomerBox.Text) && panel.Username.Length == 0)
            {
                var (handle, name) = SplitChat(chat);
                var known = Match(handle, name);
                if (known != null) panel.CustomerBox.SelectedItem = known;
                else panel.CustomerBox.Text = name.Length > 0 ? name : handle;
                // A customer saved under their username: show the chat's display name instead.
                if (known != null && name.Length > 0 && NameIsUsername(known, handle))
                {
                    panel._keepMatch = true;
                    panel.CustomerBox.Text = name;
                    panel._keepMatch = false;
                }
                if (handle.Length > 0) panel.UsernameBox.Text = handle;
                panel._fromChat = panel.CustomerBox.Text.Trim();
                panel._chatHandle = handle;
                if (known != null) panel.OfferUpdate(known);
                if (!offerUpdate) return;
                panel.DateBox.Focus();
            }
            if (notes != null) panel.FillFromMessage(notes);
        }

        static bool SameOrNoUsername(Customer customer, string handle)
        {
            var saved = SavedUsername(customer);
            return saved == null || string.Equals(saved.Trim().TrimStart('@'), handle.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase);
        }

        // Another chat was opened: a form that holds only what the last chat put in it is
        // filled in for the new one. True when it was.
        public static bool ChatChanged(string chat)
        {
            var panel = Instance;
            // A form for an order being updated never follows a change of chat.
            if (panel == null || Main?.QuickAddOpen != true || chat == null || panel._updating != null) return false;
            var typed = panel.CustomerBox.Text.Trim();
            bool edited = panel.PriceBox.Text.Trim().Length > 0 || panel.SizeBox.Text.Trim().Length > 0
                          || panel.FlavorBox.Text.Trim().Length > 0 || panel.CakeTextBox.Text.Trim().Length > 0
                          || panel.AddressBox.Text.Trim().Length > 0
                          || panel.DateBox.SelectedDate.HasValue
                          || panel._slipFiles.Count + panel._referenceFiles.Count + panel._otherFiles.Count + panel._printFiles.Count > 0
                          || panel.NotesBox.Text.Trim().Length > 0
                          || (panel.Username.Length > 0 && panel.Username != (panel._chatHandle ?? ""));
            // The form is left alone once it has been typed in, or when it was filled by hand
            // rather than from the chat.
            if ((typed.Length > 0 || panel.Username.Length > 0) && (typed != (panel._fromChat ?? "") || edited)) return false;
            var (handle, name) = SplitChat(chat);
            // A chat with only a display name that already matches the form is kept as it is.
            if (handle.Length == 0 && typed.Length > 0 && string.Equals(typed, name, StringComparison.OrdinalIgnoreCase)) return false;
            panel.CustomerBox.SelectedItem = null;
            panel.CustomerBox.Text = "";
            panel.UsernameBox.Text = "";
            Prefill(chat, null, offerUpdate: false);
            return true;
        }

        // Fills what the customer's message says into the fields still empty, and keeps the
        // message in the notes.
        void FillFromMessage(string message)
        {
            var found = OrderTextReader.Read(message, DateTime.Today,
                new OrderTextReader.Choices(Options(SizeBox), Options(ShapeBox), Options(FlavorBox), Options(PackagingBox), Options(ZoneBox)),
                Prefs.Current.OwnWords, Store.Lessons);
            _pasted = (message, found);
            var filled = new List<string>();
            var number = found.Phone;
            if (number != null && string.IsNullOrWhiteSpace(CustomerBox.Text))
            {
                // The number is compared by its last digits, so a saved number with a country code
                // still matches.
                var byPhone = _customers.FirstOrDefault(c => c.Phone != null && Regex.Replace(c.Phone, @"\D", "").EndsWith(number));
                if (byPhone != null)
                {
                    CustomerBox.SelectedItem = byPhone;
                    filled.Add("customer (" + byPhone.Name + ", by phone)");
                    OfferUpdate(byPhone);
                }
            }
            if (found.Name is { } name && string.IsNullOrWhiteSpace(CustomerBox.Text))
            {
                var known = FindCustomer(name);
                if (known != null) CustomerBox.SelectedItem = known;
                else CustomerBox.Text = name;
                filled.Add("customer");
                if (known != null) OfferUpdate(known);
            }

            // A field is filled only while empty or still at its starting value, unless an
            // order is being updated.
            void Fill(Control box, string value, string label, string startingValue = null)
            {
                if (value == null) return;
                var current = box switch
                {
                    ComboBox combo => combo.Text,
                    TextBox text => text.Text,
                    _ => "",
                };
                // Values the user typed are kept, except when an order is being updated, where the
                // message replaces them.
                if (current.Trim().Length > 0 && current != startingValue && _updating == null) return;
                if (current == value) return;
                if (box is ComboBox c) c.Text = value;
                else ((TextBox)box).Text = value;
                filled.Add(label);
            }

            Fill(SizeBox, found.Size, "size");
            Fill(FlavorBox, found.Flavor, "flavour");
            Fill(ShapeBox, found.Shape, "shape", "Round");
            Fill(PackagingBox, found.Packaging, "packaging");
            Fill(ZoneBox, found.Zone, "pick-up or zone", Prefs.Current.QuickAddZone ?? CakeOptions.PickUp);
            // The message asks for delivery but names no zone, so the pick-up default is cleared
            // and a zone has to be chosen.
            if (found.Delivery && found.Zone == null && CakeOptions.IsPickUp(ZoneBox.Text))
            {
                ZoneBox.Text = "";
                filled.Add("delivery (choose the zone)");
            }
            Fill(AddressBox, found.Address, "delivery address");
            Fill(TimeBox, found.Time is { } time ? Prefs.Time(DateTime.Today + time) : null, "time", Prefs.Current.QuickAddTime);
            Fill(CakeTextBox, found.CakeText, "text on cake");
            Fill(PhoneBox, found.Phone, "phone");
            foreach (var flag in FlagChips.In(message))
            {
                FlagChips.Tick(FlagsPanel, flag);
                filled.Add(flag.ToLowerInvariant());
            }
            if (found.Date is { } date && (!DateBox.SelectedDate.HasValue || _updating != null) && DateBox.SelectedDate != date)
            {
                DateBox.SelectedDate = date;
                filled.Add($"date ({date:ddd d MMM})");
            }
            // Only the customer's part of the message goes into the notes. The shop's own words
            // are left out, so they aren't repeated.
            var said = OrderTextReader.CustomerPart(message, Prefs.Current.OwnWords.Replace("\r\n", "\n"));
            if (said.Length > 0 && !NotesBox.Text.Contains(said))
                NotesBox.Text = string.IsNullOrWhiteSpace(NotesBox.Text) ? said : NotesBox.Text + "\n" + said;
            MessageHint.Text = filled.Count > 0
                ? "Filled in from the message: " + string.Join(", ", filled) + ". Please check them; the message is in the notes."
                : "Nothing in the message was recognised; it's in the notes.";
            MessageHint.Visibility = Visibility.Visible;
        }

        void PasteMessage_Click(object sender, RoutedEventArgs e)
        {
            string text;
            try
            {
                // The clipboard can be held by another program. When it is, a COMException is
                // thrown and the user is asked to try again.
                text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
            }
            catch (COMException)
            {
                Ui.Info("The clipboard is busy. Please try Paste again.");
                return;
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                Ui.Info("Copy the customer's message first: select it in the chat, then press Ctrl+C.");
                return;
            }
            FillFromMessage(text);
        }

        public QuickOrderPanel()
        {
            InitializeComponent();
            TimeBox.ItemsSource = CakeOptions.TimeSlots;
            MethodBox.ItemsSource = Enum.GetValues<PaymentMethod>();
            MethodBox.SelectedItem = PaymentMethod.Transfer;
            PaidBox.ItemsSource = PaidChoices;
            CurrencyBox.ItemsSource = new[] { "MVR", "USD" };
            PaidBox.SelectionChanged += (_, _) =>
            {
                PartPaidRow.Visibility = PaidBox.SelectedIndex == PartPaid ? Visibility.Visible : Visibility.Collapsed;
                // Not paid yet has no method or currency, so both boxes are turned off.
                MethodBox.IsEnabled = CurrencyBox.IsEnabled = PaidBox.SelectedIndex != NotPaid;
                UpdateBalance();
            };
            CurrencyBox.SelectionChanged += (_, _) =>
            {
                // US dollars are paid in cash.
                if (CurrencyBox.SelectedIndex == 1) MethodBox.SelectedItem = PaymentMethod.Cash;
                PaidNowLabel.Text = CurrencyBox.SelectedIndex == 1 ? "Paid now (USD)" : "Paid now (MVR)";
                UpdateBalance();
            };
            FlagChips.Fill(FlagsPanel);
            FullAmountBox.TextChanged += (_, _) =>
            {
                // The full amount on a deposit contains the delivery fee. Back into the price.
                if (Ui.TryParseMoney(FullAmountBox.Text, out var full) && FullAmountBox.Text.Trim().Length > 0)
                {
                    // The full amount includes the fee. For example, a full amount of 650 with a
                    // fee of 50 gives a price of 600.
                    var price = (full - Fee()).ToString("0.##");
                    if (price != PriceBox.Text.Trim()) PriceBox.Text = price;
                }
                UpdateBalance();
            };
            PriceBox.TextChanged += (_, _) => ShowFullAmount();
            PaidAmountBox.TextChanged += (_, _) => UpdateBalance();
            ZoneBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) =>
            {
                AddressRow.Visibility = IsDelivery(ZoneBox.Text) ? Visibility.Visible : Visibility.Collapsed;
                FeeChanged();
            }));
            // The address only changes the fee on another cake, where a different address means a
            // separate delivery.
            AddressBox.TextChanged += (_, _) => { if (_sameBooking) FeeChanged(); };
            // The suggested price follows what's being typed.
            foreach (var box in new[] { SizeBox, FlavorBox, PackagingBox })
            {
                box.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => SuggestPrice()));
            }
            PriceBox.TextChanged += (_, _) => UpdateSummary();
            PaidAmountBox.TextChanged += (_, _) => UpdateSummary();
            PaidBox.SelectionChanged += (_, _) => UpdateSummary();
            CurrencyBox.SelectionChanged += (_, _) => UpdateSummary();
            // Any typing hides the last error, so it doesn't stay on screen after the field has
            // been fixed.
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => ProblemText.Visibility = Visibility.Collapsed));
            // A price typed over the suggestion loses the suggestion's hint.
            PriceBox.TextChanged += (_, _) => { if (PriceBox.Text.Trim() != _priceFromSlip) PriceHint.Text = ""; };
            // This runs after the price handlers above, so the slip's hint and payment follow the
            // price as it now stands.
            PriceBox.TextChanged += (_, _) => ApplySlip();   // a slip already read keeps up with a suggested or typed price
            LoadLists();
            ResetForm();
        }

        static readonly string[] PaidChoices = { "Paid in full", "Part paid (deposit)", "Not paid yet" };

        decimal Fee()
        {
            // On the same delivery as the first cake, no second fee is charged.
            if (!IsDelivery(ZoneBox.Text) || SameDelivery) return 0;
            // Update what the order already carries, unless the zone was changed.
            if (_updating is { } o && string.Equals(o.Zone?.Trim(), ZoneBox.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                return o.DeliveryFee;
            return Prefs.Current.FeeFor(ZoneBox.Text);
        }

        bool SameDelivery => _sameBooking
                             && string.Equals(ZoneBox.Text.Trim(), _bookingZone?.Trim(), StringComparison.OrdinalIgnoreCase)
                             && string.Equals(AddressBox.Text.Trim(), _bookingAddress?.Trim(), StringComparison.OrdinalIgnoreCase);

        // The fee follows the zone and the address: a different address may be a different run.
        void FeeChanged()
        {
            var fee = Fee();
            ZoneFeeHint.Text = fee > 0 ? $"+ {Ui.Money(fee)} delivery"
                               + (_sameBooking ? " (a different address from the first cake)" : "")
                               : (SameDelivery && IsDelivery(ZoneBox.Text) ? "Same delivery as the first cake: no extra fee" : "");
            ShowFullAmount();   // "paid in full" needs the full amount, which now includes the fee
            UpdateSummary();
            ApplySlip();        // a different run means a different fee added to the total
        }

        // Suggest a price only while the box is empty or still holding an earlier suggestion:
        // once a price is typed, it stays.
        void SuggestPrice()
        {
            if (_settingPrice || _updating != null) return;
            var current = PriceBox.Text.Trim();
            // A price that differs from the last suggestion was typed by hand, so it is left
            // alone.
            if (current.Length > 0 && current != _autoPrice) return;
            var (price, hint) = UsualPrice(SizeBox.Text, FlavorBox.Text, PackagingBox.Text);
            if (price == null)
            {
                // When no price can be suggested, a suggestion left over from before is cleared,
                // so the box doesn't keep a price for a different cake.
                if (current.Length > 0 && current == _autoPrice) SetPrice("", "");
                return;
            }
            SetPrice(price.Value.ToString("0.##"), hint);
        }

        void SetPrice(string text, string hint)
        {
            _settingPrice = true;
            PriceBox.Text = text;
            _settingPrice = false;
            _autoPrice = text.Length > 0 ? text : null;
            _priceFromSlip = null;
            PriceHint.Text = hint;
            ApplySlip();
        }

        // The price list's price for the cake, else the price most often charged for it over
        // the last year.
        static (decimal? Price, string Hint) UsualPrice(string size, string flavor, string packaging)
        {
            if (string.IsNullOrWhiteSpace(size)) return (null, "");
            var listed = PriceBook.Find(size, flavor, packaging);
            if (listed != null && listed.Price > 0) return (listed.Price, "From your price list");
            var since = DateTime.Today.AddYears(-1);
            var prices = Store.Orders
                .Where(o => o.DueAt >= since && !o.NotBooked && SameText(o.Size, size) && SameText(o.Flavor, flavor) && SameText(o.Packaging, packaging))
                .Where(o => o.Items is { Count: 1 } items && items[0] is { } item && item.Quantity == 1 && item.UnitPrice > 0)
                .Select(o => o.Items[0].UnitPrice)
                .ToList();
            // A usual price needs at least two past orders. With equal counts, the higher price
            // wins.
            if (prices.Count < 2) return (null, "");
            var usual = prices.GroupBy(p => p).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First();
            return (usual.Key, $"Your usual price for this cake ({usual.Count()} of the last {prices.Count})");
        }

        void ShowFullAmount()
        {
            if (!Ui.TryParseMoney(PriceBox.Text, out var price) || PriceBox.Text.Trim().Length == 0) return;
            var full = (price + Fee()).ToString("0.##");
            if (FullAmountBox.Text.Trim() != full) FullAmountBox.Text = full;
        }

        // What the form amounts to right now, for the line beside Add: the price, the
        // delivery, and the state of the payment.
        void UpdateSummary()
        {
            if (!Ui.TryParseMoney(PriceBox.Text, out var total) || PriceBox.Text.Trim().Length == 0)
            {
                SummaryText.Text = "Enter to add";
                return;
            }
            var fee = Fee();
            total += fee;
            string paid;
            switch (PaidBox.SelectedIndex)
            {
                case PaidInFull:
                    paid = "paid in full";
                    break;
                case PartPaid:
                    paid = Ui.TryParseMoney(PaidAmountBox.Text, out var now) && now > 0
                        ? (CurrencyBox.SelectedIndex == 1 ? $"USD {now:#,0.##}" : Ui.Money(now)) + " paid now"
                        : "deposit";
                    break;
                default:
                    paid = "not paid yet";
                    break;
            }
            SummaryText.Text = Ui.Money(total) + (fee > 0 ? " with delivery" : "") + " · " + paid;
        }

        void Missing(string message, Control box)
        {
            ProblemText.Text = message;
            ProblemText.Visibility = Visibility.Visible;
            box.Focus();
            box.BringIntoView();
        }

        void Today_Click(object sender, RoutedEventArgs e) => DateBox.SelectedDate = DateTime.Today;

        void Tomorrow_Click(object sender, RoutedEventArgs e) => DateBox.SelectedDate = DateTime.Today.AddDays(1);

        static bool IsDelivery(string zone) => !string.IsNullOrWhiteSpace(zone) && !CakeOptions.IsPickUp(zone);

        void LoadLists()
        {
            _customers = Store.Customers.OrderBy(c => c.Name).ToList();
            CustomerBox.ItemsSource = _customers;
            var orders = Store.Orders;
            SizeBox.ItemsSource = CakeOptions.WithUsed(CakeOptions.Sizes, orders.Select(o => o.Size));
            ShapeBox.ItemsSource = CakeOptions.WithUsed(CakeOptions.Shapes, orders.Select(o => o.Shape));
            FlavorBox.ItemsSource = CakeOptions.WithUsed(CakeOptions.Flavors, orders.Select(o => o.Flavor));
            PackagingBox.ItemsSource = CakeOptions.WithUsed(CakeOptions.Packagings, orders.Select(o => o.Packaging));
            ZoneBox.ItemsSource = CakeOptions.WithUsed(CakeOptions.Zones, orders.Select(o => o.Zone));
        }

        void ResetForm()
        {
            CustomerBox.SelectedItem = null;
            CustomerBox.Text = "";
            UsernameBox.Text = "";
            _fromChat = _chatHandle = null;
            foreach (var box in new[] { PhoneBox, PriceBox, CakeTextBox, NotesBox, AddressBox }) box.Text = "";
            foreach (var box in new[] { SizeBox, FlavorBox, PackagingBox }) box.Text = "";
            DateBox.SelectedDate = null;
            TimeBox.Text = Prefs.Current.QuickAddTime ?? "";
            ShapeBox.Text = "Round";
            ZoneBox.Text = Prefs.Current.QuickAddZone ?? CakeOptions.PickUp;
            PaidBox.SelectedIndex = Prefs.Current.QuickAddPaid ? PaidInFull : NotPaid;
            CurrencyBox.SelectedIndex = 0;
            PaidAmountBox.Text = "";
            MethodBox.SelectedItem = PaymentMethod.Transfer;
            _slipTotal = 0;
            _formNumber++;
            _priceFromSlip = null;
            _autoPrice = null;
            _bookingZone = _bookingAddress = null;
            _pasted = null;
            _slipUsed = 0;
            _sameBooking = false;
            AnotherCakeButton.Visibility = ExistingBar.Visibility = Visibility.Collapsed;
            _existingShownFor = null;
            SlipHint.Visibility = MessageHint.Visibility = Visibility.Collapsed;
            _slipFiles.Clear();
            _referenceFiles.Clear();
            _otherFiles.Clear();
            _printFiles.Clear();
            UpdatePicturesText();
            PriceHint.Text = "";
            ProblemText.Visibility = Visibility.Collapsed;
            FlagChips.Set(FlagsPanel, null);
            StopUpdating();
            UpdateSummary();
        }

        static string NameKey(string s) => Regex.Replace((s ?? "").Trim(), @"\s+", " ").ToLowerInvariant();

        static Customer FindCustomer(string text)
        {
            var key = LookupKey(text);
            if (key.Length == 0) return null;
            return Store.Customers.FirstOrDefault(c => LookupKey(c.Name) == key || LookupKey(c.Contact) == key);
        }

        // Shows the customer's upcoming orders, each to update or to add a cake to.
        void OfferUpdate(Customer customer)
        {
            ExistingBar.Visibility = Visibility.Collapsed;
            ExistingList.Children.Clear();
            _existingShownFor = null;
            // No list is shown while an order is being updated, or while another cake is added to
            // the same booking. A customer with no saved Id has no orders to list.
            if (_updating != null || _sameBooking || customer.Id <= 0) return;
            var handle = (SavedUsername(customer) ?? "").Trim().TrimStart('@');
            var phone = DigitsOf(customer.Phone);

            // The same person saved under another row: their username or their phone.
            bool SamePerson(Customer c) =>
                c != null &&
                (c.Id == customer.Id ||
                 (handle.Length > 0 && string.Equals((c.Contact ?? "").Trim().TrimStart('@'), handle, StringComparison.OrdinalIgnoreCase)) ||
                 (phone.Length >= 7 && DigitsOf(c.Phone) == phone));

            var upcoming = Store.Orders
                .Where(o => (o.CustomerId == customer.Id || SamePerson(o.Customer)) && o.Id > 0 && o.DueAt >= DateTime.Today
                            && o.Status is not (OrderStatus.Completed or OrderStatus.Cancelled))
                .OrderBy(o => o.DueAt)
                .ToList();
            if (upcoming.Count == 0) return;
            ExistingText.Text = customer.Name + " already has " + (upcoming.Count == 1 ? "an order" : $"{upcoming.Count} orders")
                                + " coming up. Update one, or carry on to add a new order.";
            // At most four orders are listed. The count in the text still covers all of them.
            foreach (var order in upcoming.Take(4))
            {
                var update = new Button
                {
                    Content = "Update", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(10, 2, 10, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                AutomationProperties.SetName(update, $"Update order #{order.Id}");
                // Store.Find loads the order as it is when the button is clicked, and falls back
                // to the copy shown here.
                update.Click += (_, _) => LoadForUpdate(Store.Find(order.Id) ?? order);
                DockPanel.SetDock(update, Dock.Right);
                var addWith = new Button
                {
                    Content = "Add a cake with it", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(10, 2, 10, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "Same day, time and delivery as this order: just add the cake",
                };
                AutomationProperties.SetName(addWith, $"Add another cake with order #{order.Id}");
                addWith.Click += (_, _) => AddWith(Store.Find(order.Id) ?? order);
                DockPanel.SetDock(addWith, Dock.Right);
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
                row.Children.Add(update);
                row.Children.Add(addWith);
                row.Children.Add(new TextBlock
                {
                    Text = $"#{order.Id}  {order.DueAt:ddd d MMM}, {Prefs.Time(order.DueAt)} · {order.Title} · {Ui.Money(order.Total)}",
                    TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)FindResource("Muted"),
                });
                ExistingList.Children.Add(row);
            }
            ExistingBar.Visibility = Visibility.Visible;
            _existingShownFor = customer.Id;
        }

        // Another cake on an existing order's day and delivery; the pictures, the message and
        // the notes on the form stay.
        void AddWith(Order order)
        {
            var references = _referenceFiles.ToList();
            var others = _otherFiles.ToList();
            var prints = _printFiles.ToList();
            var pasted = _pasted;
            var slips = _slipFiles.ToList();
            var slipTotal = _slipTotal;
            var slipUsd = _slipUsd;
            var fromChat = _fromChat;
            var chatHandle = _chatHandle;
            var notes = NotesBox.Text;
            var form = _formNumber;
            // ResetForm clears the pictures, the message and the slip state. They are copied out
            // first and put back afterwards, so they stay with the new cake; the form number too,
            // so a slip still being read lands on this form.
            ResetForm();
            _formNumber = form;
            _slipFiles.AddRange(slips);
            _slipTotal = slipTotal;
            _slipUsd = slipUsd;
            _referenceFiles.AddRange(references);
            _otherFiles.AddRange(others);
            _printFiles.AddRange(prints);
            UpdatePicturesText();
            _pasted = pasted;
            _fromChat = fromChat;
            _chatHandle = chatHandle;
            NotesBox.Text = notes;
            // _sameBooking is set before the zone and address are filled in, so that SameDelivery
            // sees the first cake's delivery and charges no second fee.
            _sameBooking = true;
            _bookingZone = order.Zone ?? "";
            _bookingAddress = order.DeliveryAddress ?? "";
            var known = _customers.FirstOrDefault(c => c.Id == order.CustomerId);
            if (known != null)
            {
                CustomerBox.SelectedItem = known;
                KeepChatNames(known, fromChat, chatHandle);
            }
            else
            {
                CustomerBox.Text = order.Customer.Name;
                UsernameBox.Text = order.Customer.Contact?.TrimStart('@') ?? "";
            }
            PhoneBox.Text = order.Customer.Phone ?? "";
            DateBox.SelectedDate = order.DueAt.Date;
            TimeBox.Text = Prefs.Time(order.DueAt);
            ZoneBox.Text = order.Zone ?? "";
            AddressBox.Text = order.DeliveryAddress ?? "";
            // The other cake's payment isn't carried over. Only a slip read on this form can fill
            // in the payment.
            PaidBox.SelectedIndex = NotPaid;
            if (_slipTotal > 0) ApplySlip();
            AddedText.Text = $"Another cake with order #{order.Id}: {order.DueAt:ddd d MMM}, {Prefs.Time(order.DueAt)}, {order.Location}. Add the cake; change the address if it goes somewhere else.";
            AddedBanner.Visibility = Visibility.Visible;
            SizeBox.Focus();
        }

        // Loads a saved order to update; the pictures and the message on the form stay.
        void LoadForUpdate(Order order)
        {
            var slips = _slipFiles.ToList();
            var references = _referenceFiles.ToList();
            var others = _otherFiles.ToList();
            var prints = _printFiles.ToList();
            var pasted = _pasted;
            var slipTotal = _slipTotal;
            var slipUsd = _slipUsd;
            var fromChat = _fromChat;
            var chatHandle = _chatHandle;
            var form = _formNumber;
            ResetForm();
            // A slip still being read lands on this form, as its slips stay.
            _formNumber = form;
            _slipFiles.AddRange(slips);
            _referenceFiles.AddRange(references);
            _otherFiles.AddRange(others);
            _printFiles.AddRange(prints);
            UpdatePicturesText();
            _pasted = pasted;
            _slipTotal = slipTotal;
            _slipUsd = slipUsd;
            // A copy is kept, so changes on the form don't reach the stored order before it is
            // saved.
            _updating = Store.Copy(order);
            var known = _customers.FirstOrDefault(c => c.Id == order.CustomerId);
            if (known != null)
            {
                CustomerBox.SelectedItem = known;
                KeepChatNames(known, fromChat, chatHandle);
            }
            else
            {
                CustomerBox.Text = order.Customer.Name;
                UsernameBox.Text = order.Customer.Contact?.TrimStart('@') ?? "";
            }
            PhoneBox.Text = order.Customer.Phone ?? "";
            DateBox.SelectedDate = order.DueAt.Date;
            TimeBox.Text = Prefs.Time(order.DueAt);
            SizeBox.Text = order.Size ?? "";
            ShapeBox.Text = order.Shape ?? "";
            FlavorBox.Text = order.Flavor ?? "";
            PackagingBox.Text = order.Packaging ?? "";
            CakeTextBox.Text = order.CakeText ?? "";
            ZoneBox.Text = order.Zone ?? "";
            AddressBox.Text = order.DeliveryAddress ?? "";
            NotesBox.Text = order.Details ?? "";
            FlagChips.Set(FlagsPanel, order.Flags);
            // _settingPrice keeps SuggestPrice from replacing the saved price while it is being
            // loaded.
            _settingPrice = true;
            // The price box holds the cake's price without the delivery fee, which Fee adds back.
            var price = order.Total - order.DeliveryFee;
            PriceBox.Text = price != 0 ? price.ToString("0.##") : "";
            _settingPrice = false;
            // The payment box holds only what is paid now. The earlier payments are already on the
            // order.
            PaidBox.SelectedIndex = NotPaid;
            UpdatingText.Text = $"Updating order #{order.Id} for {order.Customer.Name}, {order.DueAt:ddd d MMM}. "
                                + (order.Paid <= 0 ? "Nothing paid yet."
                                   : order.Balance > 0 ? Ui.Money(order.Paid) + " paid so far, " + Ui.Money(order.Balance) + " to collect."
                                   : "Paid in full.")
                                + " Payment below is only what's paid now.";
            UpdatingBar.Visibility = Visibility.Visible;
            Heading.Text = $"Update order #{order.Id}";
            AddButton.Content = "Save changes";
            ApplySlip();
        }

        void StopUpdating()
        {
            _updating = null;
            UpdatingBar.Visibility = Visibility.Collapsed;
            Heading.Text = "Quick add order";
            AddButton.Content = "Add order";
        }

        void NewInstead_Click(object sender, RoutedEventArgs e) => StopUpdating();

        // The chat open beside the panel, shown under its heading.
        public static void ShowChat(string handle, string name)
        {
            var panel = Main?.QuickAdd;
            if (panel == null) return;
            var parts = new[] { string.IsNullOrWhiteSpace(handle) ? null : "@" + handle.TrimStart('@'), Ui.Blank(name) }
                .OfType<string>().Distinct().ToList();
            panel.ChatText.Text = "Chat: " + string.Join("  ·  ", parts);
            panel.ChatText.Visibility = parts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public void Clear()
        {
            ResetForm();
            AddedBanner.Visibility = ChatText.Visibility = Visibility.Collapsed;
        }

        // The order being updated with what's on the form; null when its price can't be
        // changed here.
        Order UpdatedOrder(Customer customer, DateTime dueAt, decimal price, decimal fee, Payment payment)
        {
            var order = Store.Copy(_updating);
            var oldPrice = order.Total - order.DeliveryFee;
            order.DeliveryFee = fee;
            order.Customer = customer;
            order.CustomerId = customer.Id;
            order.DueAt = dueAt;
            if (order.Status < OrderStatus.Enquiry) order.Status = OrderStatus.Enquiry;
            order.Size = Ui.Blank(SizeBox.Text);
            order.Shape = Ui.Blank(ShapeBox.Text);
            order.Flavor = Ui.Blank(FlavorBox.Text);
            order.Packaging = Ui.Blank(PackagingBox.Text);
            order.CakeText = Ui.Blank(CakeTextBox.Text);
            order.Flags = FlagChips.Get(FlagsPanel);
            order.Details = Ui.Blank(NotesBox.Text);
            order.Zone = Ui.Blank(ZoneBox.Text);
            order.IsDelivery = IsDelivery(order.Zone);
            order.DeliveryAddress = order.IsDelivery ? Ui.Blank(AddressBox.Text) : null;
            if (order.Items.Count == 0) order.Items.Add(new OrderItem { Description = order.Title, Quantity = 1 });
            if (order.Items.Count == 1)
            {
                var item = order.Items[0];
                // The description follows the title only when the two still match, so a
                // description written by hand is kept.
                if (item.Description == order.Title)
                    item.Description = order.Title = order.CakeSummary.Length > 0 ? order.CakeSummary : "Cake order";
                // A price change is spread across the quantity of the single item. For example,
                // with a quantity of 2 and a price that goes from 400 to 500, the unit price rises
                // by 50.
                if (price != oldPrice && item.Quantity != 0)
                    item.UnitPrice = Math.Round(item.UnitPrice + (price - oldPrice) / item.Quantity, 2);
            }
            else if (price != oldPrice)
            {
                Ui.Info($"Order #{order.Id} has several items, so its price can't be changed here. Open the order to change the items.");
                PriceBox.Focus();
                return null;
            }
            if (payment != null) order.Payments.Add(payment);
            return order;
        }

        // Whether anything was typed or attached: an empty form gets fresh lists when opened.
        bool HasAnythingTyped =>
            CustomerBox.Text.Trim().Length > 0 || Username.Length > 0 || PriceBox.Text.Trim().Length > 0
            || SizeBox.Text.Trim().Length > 0 || DateBox.SelectedDate.HasValue
            || _slipFiles.Count + _referenceFiles.Count + _otherFiles.Count + _printFiles.Count > 0;

        void Customer_Selected(object sender, SelectionChangedEventArgs e)
        {
            if (_keepMatch) return;
            if (CustomerBox.SelectedItem is Customer picked)
            {
                PhoneBox.Text = picked.Phone;
                if (SavedUsername(picked) is { } handle) UsernameBox.Text = handle.TrimStart('@');
            }
            else if (e.RemovedItems.Count == 1 && e.RemovedItems[0] is Customer previous && PhoneBox.Text == (previous.Phone ?? ""))
            {
                PhoneBox.Text = "";
            }
            if (CustomerBox.SelectedItem is Customer selected)
            {
                OfferUpdate(selected);
                return;
            }
            ExistingBar.Visibility = Visibility.Collapsed;
            _existingShownFor = null;
        }

        void PasteSlip_Click(object sender, RoutedEventArgs e) => Paste(_slipFiles);

        void PasteReference_Click(object sender, RoutedEventArgs e) => Paste(_referenceFiles);

        void PasteOther_Click(object sender, RoutedEventArgs e) => Paste(_otherFiles);

        void Paste(List<string> into)
        {
            List<string> names;
            try
            {
                var data = Clipboard.GetDataObject();
                names = data != null ? Pictures.ImportFrom(data) : new List<string>();
            }
            catch (COMException)
            {
                Ui.Info("The clipboard is busy. Please try Paste again.");
                return;
            }
            if (names.Count == 0)
            {
                Ui.Info("There's no picture to paste. In the chat, right-click the picture and choose \"Copy image\" first.");
                return;
            }
            names = WithoutRepeats(into, names);
            if (names.Count == 0) return;
            into.AddRange(names);
            UpdatePicturesText();
            if (ReferenceEquals(into, _slipFiles)) _ = ReadSlipsAsync(names);
        }

        // Pictures already added to the list, by content rather than by name:
        // the same picture copied on two visits is saved under two different names.
        string HashOf(string name)
        {
            // Hashes are kept by file name, so each picture is read only once.
            if (_pictureHashes.TryGetValue(name, out var h)) return h;
            try
            {
                var path = Pictures.CachedPath(name);
                h = path != null
                    ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))
                    : name;   // a picture that can't be read is never called a repeat
                _pictureHashes[name] = h;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                h = name;     // a transient lock on one picture keeps the rest of the batch running
            }
            return h;
        }

        List<string> WithoutRepeats(List<string> into, List<string> names)
        {
            var have = into.Select(HashOf).ToHashSet();
            // have.Add also catches repeats within the same batch.
            var fresh = names.Where(n => have.Add(HashOf(n))).ToList();
            if (fresh.Count < names.Count)
                Ui.Toast(names.Count - fresh.Count == 1 ? "That picture is already added." : $"{names.Count - fresh.Count} of those pictures are already added.", null, null);
            return fresh;
        }

        // Taking a slip off takes what it was read as off the total.
        void RemovePicture(List<string> from, string name)
        {
            from.Remove(name);
            if (ReferenceEquals(from, _slipFiles) && _slipAmounts.TryGetValue(name, out var read))
            {
                // The total never goes below zero. When it reaches zero, the price from the slip
                // and the payment are cleared as well.
                _slipTotal = Math.Max(0, _slipTotal - read);
                if (_slipTotal == 0)
                {
                    if (_priceFromSlip != null && PriceBox.Text.Trim() == _priceFromSlip) SetPrice("", "");
                    _priceFromSlip = null;
                    PaidBox.SelectedIndex = NotPaid;
                    SlipHint.Visibility = Visibility.Collapsed;
                }
                else ApplySlip();
            }
            UpdatePicturesText();
        }

        async Task ReadSlipsAsync(List<string> names)
        {
            SlipHint.Text = "Reading the slip…";
            SlipHint.Visibility = Visibility.Visible;
            bool read = false;
            int form = _formNumber;
            foreach (var name in names)
            {
                if (Pictures.CachedPath(name) is not { } path) continue;
                if (await SlipReader.ReadAsync(path) is not { } amount) continue;
                // _formNumber goes up on every reset. A read that finishes after a reset stops
                // here so that it doesn't write into a different order.
                if (form != _formNumber) return;   // the form was reset while reading
                // A slip in the other currency isn't added to the total.
                if (_slipTotal > 0 && amount.Usd != _slipUsd) continue;
                _slipTotal += amount.Value;
                _slipAmounts[name] = amount.Value;
                _slipUsd = amount.Usd;
                read = true;
            }
            if (read) ApplySlip();
            else if (_slipTotal == 0) SlipHint.Text = "Couldn't read an amount on the slip. Please fill in the payment.";
        }

        void UpdateBalance()
        {
            bool show =
                PaidBox.SelectedIndex == PartPaid &&
                Ui.TryParseMoney(FullAmountBox.Text, out var full) && full > 0 &&
                Ui.TryParseMoney(PaidAmountBox.Text, out var paid) && paid > 0;
            if (show)
            {
                Ui.TryParseMoney(FullAmountBox.Text, out var f);
                Ui.TryParseMoney(PaidAmountBox.Text, out var p);
                // A dollar amount paid now is turned into MVR before the balance is worked out.
                // For example, USD 20 at 15.42 is 308.40 against the full amount.
                var rate = Prefs.Current.UsdRate > 0 ? Prefs.Current.UsdRate : 15.42m;
                var paidNow = CurrencyBox.SelectedIndex == 1 ? Math.Round(p * rate, 2) : p;
                BalanceHint.Text = f - paidNow > 0 ? Ui.Money(f - paidNow) + " to collect on the day" : "That covers the full amount: choose Paid in full instead";
            }
            BalanceHint.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        // Fills the payment from the slips read, and the price too while none is typed.
        void ApplySlip()
        {
            // _settingPrice stops this from running again when the PriceBox text change it causes
            // fires its own handler.
            if (_slipTotal <= 0 || _settingPrice) return;
            var rate = Prefs.Current.UsdRate > 0 ? Prefs.Current.UsdRate : 15.42m;
            var symbol = _slipUsd ? "USD" : "MVR";
            // What's left after the cakes already saved against these slips.
            var left = _slipTotal - _slipUsed;
            if (left <= 0)
            {
                // Nothing new on the slips for this order: don't carry the other cake's
                // payment over, or Save would charge it to this one.
                PaidBox.SelectedIndex = NotPaid;
                SlipHint.Text = $"The slip ({symbol} {_slipTotal:#,0.00}) was used up by the other cake. Choose how this one is paid.";
                SlipHint.Visibility = Visibility.Visible;
                return;
            }
            // A slip in dollars is turned into MVR at the saved rate, or at 15.42 when no rate is
            // set. For example, USD 50 at 15.42 is 771.00.
            var paid = _slipUsd ? Math.Round(left * rate, 2) : left;
            CurrencyBox.SelectedIndex = _slipUsd ? 1 : 0;
            MethodBox.SelectedItem = PaymentMethod.Transfer;

            // Update the suggested price (or one filled in from this same slip) with what it's
            // left for; a typed price is what was asked.
            var untouched = _priceFromSlip != null && PriceBox.Text.Trim() == _priceFromSlip ||
                            _autoPrice != null && PriceBox.Text.Trim() == _autoPrice;
            if (untouched || !Ui.TryParseMoney(PriceBox.Text, out var price) || PriceBox.Text.Trim().Length == 0)
            {
                // What is left for the cake once the delivery is set aside
                var cake = Math.Max(0, paid - Fee());
                _priceFromSlip = cake.ToString("0.##");
                _settingPrice = true;
                PriceBox.Text = _priceFromSlip;
                _settingPrice = false;
                PriceHint.Text = "From the slip";
                _autoPrice = null;
                // The price was only just set, so the hint below should say it came from the slip;
                // a price typed after this replaces it.
                untouched = true;   // just set, so one typed next still wins
            }
            var priced = Ui.TryParseMoney(PriceBox.Text, out price) && price > 0;
            price += Fee();
            // When an order is being updated, its earlier payments are taken off first, so the
            // slip is compared only with what is still owed.
            if (_updating != null) price -= _updating.Paid;       // adding to a part-paid order
            // Within one unit of the price counts as paid in full, so a slip rounded down by less
            // than one still marks the order paid; for example, a price of 500 and a slip of
            // 499.50 is in full.
            bool inFull = priced && paid >= price - 1m;
            PaidBox.SelectedIndex = inFull ? PaidInFull : PartPaid;
            // A deposit records what is left on the slips in the slip's own currency, not the MVR
            // amount, because the Paid now box takes the currency that CurrencyBox shows.
            if (!inFull) PaidAmountBox.Text = left.ToString("0.##");
            var read = (_slipUsed > 0 ? $"Left on the slip after the other cake: {symbol} {left:#,0.00}" : $"Slip: {symbol} {left:#,0.00}")
                       + (_slipUsd ? " (= " + Ui.Money(paid) + ")" : "");
            SlipHint.Text = read + (!priced ? ". Enter the price to check it."
                                : untouched ? ", paid in full. The price was set from the slip; change it if this was only a deposit."
                                : paid > price + 1m ? $", {Ui.Money(paid - price)} more than the price ({Ui.Money(price)}). If it pays for another cake too, add this one, then click \"Another cake\"."
                                : inFull ? ", paid in full."
                                : $", {Ui.Money(price - paid)} less than the price, so it's a deposit.");
            SlipHint.Visibility = Visibility.Visible;
        }

        void UpdatePicturesText()
        {
            var parts = new List<string>();
            if (_slipFiles.Count > 0) parts.Add(_slipFiles.Count == 1 ? "✓ slip" : $"✓ {_slipFiles.Count} slips");
            if (_referenceFiles.Count > 0) parts.Add(_referenceFiles.Count == 1 ? "✓ reference" : $"✓ {_referenceFiles.Count} references");
            if (_printFiles.Count > 0) parts.Add(_printFiles.Count == 1 ? "✓ print" : $"✓ {_printFiles.Count} prints");
            if (_otherFiles.Count > 0) parts.Add(_otherFiles.Count == 1 ? "✓ other" : $"✓ {_otherFiles.Count} others");
            PicturesText.Text = string.Join("   ", parts);

            // A chip for each attached picture, with what it is and a cross to take it off.
            PictureChips.Children.Clear();
            foreach (var (list, label) in new[]
                     {
                         (_slipFiles, "Slip"), (_referenceFiles, "Reference"),
                         (_printFiles, "Print"), (_otherFiles, "Other"),
                     })
            foreach (var name in list.ToList())
                PictureChips.Children.Add(PictureChip(list, name, label));
            PictureChips.Visibility = PictureChips.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        FrameworkElement PictureChip(List<string> list, string name, string label)
        {
            var thumb = new Border
            {
                Width = 56, Height = 56, CornerRadius = new CornerRadius(8),
                Background = (Brush)FindResource("Blush"),
            };
            if (Pictures.Thumbnail(Pictures.CachedPath(name), 112) is { } image)
            {
                // Covering the square, so a tall screenshot doesn't look squashed in it.
                thumb.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            }
            var removeButton = new Button
            {
                Content = "\uE711", FontFamily = (FontFamily)FindResource("Icons"), FontSize = 9,
                Width = 22, Height = 22, MinHeight = 0, Padding = new Thickness(0),
                Margin = new Thickness(0, -6, -6, 0),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                ToolTip = "Take this " + label.ToLowerInvariant() + " off",
            };
            AutomationProperties.SetName(removeButton, "Remove " + label.ToLowerInvariant());
            removeButton.Click += (_, _) => RemovePicture(list, name);
            var corner = new Grid { Children = { thumb, removeButton } };
            return new StackPanel
            {
                Margin = new Thickness(0, 0, 10, 6),
                Children =
                {
                    corner,
                    new TextBlock
                    {
                        Text = label, FontSize = 11, Foreground = (Brush)FindResource("Muted"),
                        HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0),
                    },
                },
            };
        }

        // The payment entered on the form, if any; Ok is false when the amount paid now is
        // missing.
        (Payment Payment, bool Ok) PaymentNow(decimal price)
        {
            var usd = CurrencyBox.SelectedIndex == 1;
            var rate = Prefs.Current.UsdRate > 0 ? Prefs.Current.UsdRate : 15.42m;
            switch (PaidBox.SelectedIndex)
            {
                case PaidInFull:
                    if (price <= 0) return (null, true);   // nothing to pay against: no payment entered
                    return (new Payment { Amount = price, Usd = usd ? Math.Round(price / rate, 2) : null, UsdRate = usd ? rate : null, PaidOn = DateTime.Today, Method = (PaymentMethod)MethodBox.SelectedItem }, true);
                case PartPaid:
                    if (!Ui.TryParseMoney(PaidAmountBox.Text, out var part) || part <= 0)
                    {
                        Missing("Enter how much was paid now" + (usd ? " in US dollars" : "") + ".", PaidAmountBox);
                        return (null, false);
                    }
                    return (new Payment { Amount = usd ? Math.Round(part * rate, 2) : part, Usd = usd ? part : null, UsdRate = usd ? rate : null, PaidOn = DateTime.Today, Method = (PaymentMethod)MethodBox.SelectedItem }, true);
                default:
                    return (null, true);
            }
        }

        void Add_Click(object sender, RoutedEventArgs e) => Save();

        bool Save()
        {
            var name = CustomerBox.Text.Trim();
            var username = Username;
            if (name.Length == 0) name = username;
            if (name.Length == 0) { Missing("Enter the customer's name or Instagram username.", CustomerBox); return false; }
            if (!DateBox.SelectedDate.HasValue) { Missing("Pick the date the order is for.", DateBox); return false; }
            var day = DateBox.SelectedDate.Value;
            // An empty time means noon.
            var time = TimeSpan.FromHours(12);
            if (TimeBox.Text.Trim().Length > 0 && !Ui.TryParseTime(TimeBox.Text, out time)) { Missing("Enter the time like 15:00 or 3pm, or leave it empty.", TimeBox); return false; }
            decimal price = 0;
            if (PriceBox.Text.Trim().Length > 0 && !Ui.TryParseMoney(PriceBox.Text, out price)) { Missing("Enter the price in MVR, or leave it empty.", PriceBox); return false; }
            var fee = Fee();

            // An order being updated owes what's left after what was already paid on it.
            var (payment, ok) = PaymentNow(_updating == null ? price + fee : price + fee - _updating.Paid);
            if (!ok) return false;

            // The picked customer is used only while the box still shows their name exactly. Text
            // that has been edited is matched again by username and name.
            var matched = CustomerBox.SelectedItem is Customer picked && string.Equals(picked.Name, name, StringComparison.OrdinalIgnoreCase)
                ? picked : Match(username, name);
            Customer customer;
            if (matched != null)
            {
                var newHandle = username.Length > 0 ? username
                    : SavedUsername(matched)?.TrimStart('@');
                // A customer matched but not picked keeps their saved name, unless that name
                // is just their username.
                var savedName = (CustomerBox.SelectedItem is not Customer k || k.Id != matched.Id)
                                && !NameIsUsername(matched, newHandle ?? "")
                    ? matched.Name : name;
                customer = new Customer
                {
                    Id = matched.Id, Phone = matched.Phone,
                    Name = SplitName(savedName, newHandle), Contact = newHandle,
                };
                var sameDay = Store.Orders.Where(o => o.CustomerId == customer.Id &&
                                                    o.DueAt >= day.Date && o.DueAt < day.Date.AddDays(1) &&
                                                    o.Status != OrderStatus.Cancelled).ToList();
                // The question isn't asked again when the upcoming orders for this customer are
                // already shown, when this is another cake on the same booking, or when an order
                // is being updated.
                if (sameDay.Count > 0 && _updating == null && !_sameBooking && _existingShownFor != customer.Id)
                {
                    var list = string.Join("\n", sameDay.Select(o => $"  • #{o.Id}  {Prefs.Time(o.DueAt)}  {o.Title}"));
                    if (!Ui.Confirm($"{customer.Name} already has an order on {day:dddd d MMMM}:\n{list}\n\nAdd this one as well?"))
                        return false;
                }
            }
            else customer = new Customer { Name = SplitName(name, username), Contact = username.Length > 0 ? username : null };
            if (Ui.Blank(PhoneBox.Text) is { } phone) customer.Phone = phone;

            Order order;
            if (_updating != null)
            {
                order = UpdatedOrder(customer, day.Date + time, price, fee, payment);
                if (order == null) return false;
            }
            else
            {
                order = new Order
                {
                    Customer = customer, CustomerId = customer.Id,
                    DueAt = day.Date + time,
                    Size = Ui.Blank(SizeBox.Text), Shape = Ui.Blank(ShapeBox.Text),
                    Flavor = Ui.Blank(FlavorBox.Text), Packaging = Ui.Blank(PackagingBox.Text),
                    CakeText = Ui.Blank(CakeTextBox.Text), Flags = FlagChips.Get(FlagsPanel),
                    Details = Ui.Blank(NotesBox.Text), Zone = Ui.Blank(ZoneBox.Text),
                    Status = OrderStatus.Enquiry,
                };
            }
            // UpdatedOrder has already set the fee, items and payment on an order being updated,
            // so this block is only for new orders.
            var updating = order.Id > 0;
            if (!updating)
            {
                order.IsDelivery = IsDelivery(order.Zone);
                order.DeliveryAddress = order.IsDelivery ? Ui.Blank(AddressBox.Text) : null;
                order.DeliveryFee = fee;
                order.Title = order.CakeSummary.Length > 0 ? order.CakeSummary : "Cake order";
                order.Items.Add(new OrderItem { Description = order.Title, Quantity = 1, UnitPrice = price });
                if (payment != null) order.Payments.Add(payment);
            }
            // The pictures on the form are attached to the order when it's saved.
            foreach (var f in _slipFiles) order.Images.Add(new OrderImage { Kind = ImageKind.Slip, FileName = f });
            foreach (var f in _referenceFiles) order.Images.Add(new OrderImage { Kind = ImageKind.Reference, FileName = f });
            foreach (var f in _otherFiles) order.Images.Add(new OrderImage { Kind = ImageKind.Other, FileName = f });
            foreach (var f in _printFiles) order.Images.Add(new OrderImage { Kind = ImageKind.Print, FileName = f });

            // Only a failure while updating is caught here. A failure on a new order goes up to
            // the caller.
            try { order = Store.Save(order); }
            catch (ApiException ex) when (updating)
            {
                Ui.Info(ex is ConflictException ? "Someone changed this order meanwhile. Close quick add and start again to update the latest version." : ex.Message);
                return false;
            }
            // Teach the reader what the pasted message turned out to mean.
            if (_pasted is { } pasted)
            {
                Store.TeachAsync(OrderTextReader.Learn(pasted.Text, Prefs.Current.OwnWords, pasted.Found,
                    new SavedOrder(order.Customer.Name, Ui.Blank(PhoneBox.Text), order.DeliveryAddress, order.Zone,
                                   order.IsDelivery, order.DueAt.Date, order.DueAt.TimeOfDay, order.CakeText)));
                _pasted = null;
            }
            // What another cake on the same day, delivery and slip starts from.
            var booking = (
                Customer: order.Customer, Phone: PhoneBox.Text, Day: DateBox.SelectedDate, Time: TimeBox.Text,
                Zone: ZoneBox.Text, Address: AddressBox.Text,
                Slips: _slipFiles.ToList(), Total: _slipTotal, Usd: _slipUsd,
                Method: MethodBox.SelectedItem, PaidIndex: PaidBox.SelectedIndex, CurrencyIndex: CurrencyBox.SelectedIndex,
                Used: _slipUsed + (payment != null && _slipTotal > 0 ? _slipUsd ? payment.Usd ?? 0 : payment.Amount : 0));
            // The lists are cleared before ResetForm so that the pictures just saved aren't
            // carried into the next order. The booking tuple keeps the slips for another cake.
            _slipFiles.Clear();
            _referenceFiles.Clear();
            _otherFiles.Clear();
            _printFiles.Clear();

            AddedText.Text = $"{(order.Id > 0 ? $"Order #{order.Id}" : "Order")} {(updating ? "updated" : "added")} for {order.Customer.Name} — {order.DueAt:ddd d MMM}, {Prefs.Time(order.DueAt)}, {Ui.Money(order.Total)}"
                             + (order.Payments.Count == 0 ? " not paid yet." : (order.Balance > 0 ? $", {Ui.Money(order.Paid)} paid, {Ui.Money(order.Balance)} to collect." : " paid."))
                             + (order.Id < 0 ? " Saved on this PC: the server can't be reached, so it's sent as soon as it's back." : "")
                             + (OrderChecks.Sentence(order) is { } issue ? " " + issue : "");
            AddedBanner.Visibility = Visibility.Visible;
            Main?.RefreshCurrentScreen();
            LoadLists(); ResetForm();
            CustomerBox.Focus();

            // This closure holds a copy of the saved order's booking, so Another cake still works
            // after the form has been reset.
            _anotherCake = () =>
            {
                ResetForm();
                _sameBooking = true;
                _bookingZone = booking.Zone;
                _bookingAddress = booking.Address;
                var known = _customers.FirstOrDefault(c => c.Id == booking.Customer.Id && c.Id > 0);
                if (known != null) CustomerBox.SelectedItem = known;
                else
                {
                    CustomerBox.Text = booking.Customer.Name;
                    UsernameBox.Text = booking.Customer.Contact ?? "";
                }
                PhoneBox.Text = booking.Phone;
                DateBox.SelectedDate = booking.Day;
                TimeBox.Text = booking.Time;
                ZoneBox.Text = booking.Zone;
                AddressBox.Text = booking.Address;
                MethodBox.SelectedItem = booking.Method;
                _slipFiles.AddRange(booking.Slips);
                UpdatePicturesText();
                _slipTotal = booking.Total;
                _slipUsd = booking.Usd;
                _slipUsed = booking.Used;
                _sameBooking = true;
                if (_slipTotal > 0) ApplySlip();
                else
                {
                    // With no slip, only Paid in full is carried over. Anything else becomes Not
                    // paid yet, because a deposit amount belongs to the earlier cake alone.
                    PaidBox.SelectedIndex = booking.PaidIndex == PaidInFull ? PaidInFull : NotPaid;
                    CurrencyBox.SelectedIndex = booking.CurrencyIndex;
                    MethodBox.SelectedItem = booking.Method;
                }
                SizeBox.Focus();
            };

            // The button says what's left on the slip for the next cake.
            var left = booking.Total - booking.Used;
            var another = booking.Total <= 0 || left <= 0
                ? "Another cake for " + order.Customer.Name + ", same day"
                : $"Another cake for {order.Customer.Name}, same slip ({(booking.Usd ? "USD" : "MVR")} {left:#,0.##} left)";
            AnotherCakeButton.Content = new TextBlock { Text = another };
            AutomationProperties.SetName(AnotherCakeButton, another);
            AnotherCakeButton.Visibility = Visibility.Visible;
            return true;
        }

        void AnotherCake_Click(object sender, RoutedEventArgs e) => _anotherCake?.Invoke();

        // Save, then start another cake for the same customer, day, delivery and slip.
        void AddAnother_Click(object sender, RoutedEventArgs e) { if (Save()) _anotherCake?.Invoke(); }

        void Close_Click(object sender, RoutedEventArgs e) => Main?.CloseQuickAdd();

        // While a dropdown is open, its keys are its own. Escape closes the panel; Enter adds
        // the order, except on a button and in the notes and cake text, where it's a new line.
        void Panel_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While a dropdown is open, Enter and Escape belong to the dropdown.
            if (Keyboard.FocusedElement is DependencyObject focused
                && FindParent<ComboBox>(focused) is { IsDropDownOpen: true })
            {
                return;
            }
            if (e.Key == Key.Escape)
            {
                Main?.CloseQuickAdd();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Enter
                && Keyboard.FocusedElement is not Button
                && !NotesBox.IsKeyboardFocusWithin
                && !CakeTextBox.IsKeyboardFocusWithin)
            {
                Add_Click(AddButton, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Elements in a popup have no visual parent, so the search falls back to the logical
            // tree.
            for (var parent = child; parent != null; parent = VisualTreeHelper.GetParent(parent) ?? LogicalTreeHelper.GetParent(parent))
                if (parent is T match) return match;
            return null;
        }

        // Two names for the same person, ignoring case and a leading @.
        internal static bool Sameish(string a, string b)
        {
            var left = a?.Trim().TrimStart('@');
            return !string.IsNullOrEmpty(left) && string.Equals(left, b?.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase);
        }

        // The texts a box offers, for the message reader.
        internal static IEnumerable<string> Options(ComboBox box) => box.ItemsSource?.OfType<string>() ?? Array.Empty<string>();

        internal static bool SameText(string a, string b) =>
            string.Equals(a?.Trim() ?? "", b?.Trim() ?? "", StringComparison.OrdinalIgnoreCase);

        // A customer name or username to look up by: its handle part only, without the @.
        internal static string LookupKey(string s)
        {
            s = (s ?? "").Trim().TrimStart('@');
            // Only the handle part before " ·" is compared.
            var cut = s.IndexOf(" ·", StringComparison.Ordinal);
            if (cut > 0) s = s.Substring(0, cut);
            return NameKey(s);
        }

        // The digits of a phone number.
        internal static string DigitsOf(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());

        // "handle · Display name" saved under that handle keeps only the display name.
        internal static string SplitName(string name, string username)
        {
            var parts = name.Split(" · ", 2);
            // The display name is kept only when the handle part matches the username.
            if (parts.Length == 2 && !string.IsNullOrEmpty(username)
                && string.Equals(parts[0].Trim().TrimStart('@'), username, StringComparison.OrdinalIgnoreCase))
                return parts[1].Trim();
            return name;
        }
    }
}
