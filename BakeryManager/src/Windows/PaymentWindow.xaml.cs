using BakeryManager.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BakeryManager.Windows;

/// <summary>Record a payment, either in Maldivian rufiyaa or in US dollars.</summary>
public partial class PaymentWindow : Window
{
    private readonly bool _refund;
    private readonly decimal _balance;
    private IList<OrderItem>? _items;
    private bool _wasUsd;

    private bool InUsd => CurrencyBox.SelectedIndex == 1;

    /// <summary>What the cashier entered, in MVR whatever the currency chosen.</summary>
    public Payment Result { get; private set; } = new();

    public PaymentWindow(decimal balance, bool refund = false, IList<OrderItem>? items = null)
    {
        InitializeComponent();
        _refund = refund;
        _balance = balance;
        // The item picker only appears for refunds of orders with more than one item; otherwise
        // _items stays null and Item_Changed does nothing.
        if (refund && items is { Count: > 1 })
        {
            ItemBox.ItemsSource = new[] { "The whole order" }
                .Concat(items.Select(i => i.Description + " (" + Ui.Money(i.Amount) + ")")).ToList();
            _items = items;
            ItemBox.SelectedIndex = 0;
            ItemRow.Visibility = Visibility.Visible;
        }

        BalanceText.Text = refund
            ? "Paid so far: " + Ui.Money(balance) + ". How much is going back to the customer?"
            : "Balance still owed: " + Ui.Money(balance);
        if (refund)
        {
            Title = "Refund";
            NoteLabel.Text = "Reason (optional, e.g. arrived damaged)";
            SaveButton.Content = "Save refund";
        }
        AmountBox.Text = balance > 0 ? balance.ToString("0.##") : "";
        RateBox.Text = Prefs.Current.UsdRate.ToString("0.####");
        CurrencyBox.ItemsSource = new[] { "MVR", "USD" };
        CurrencyBox.SelectedIndex = 0;
        DateBox.SelectedDate = DateTime.Today;
        MethodBox.ItemsSource = Enum.GetValues<PaymentMethod>();
        MethodBox.SelectedItem = PaymentMethod.Transfer;
        Loaded += delegate { AmountBox.Focus(); AmountBox.SelectAll(); };
    }

    /// <summary>"Which item is being refunded" is just a way in to the amount.</summary>
    private void Item_Changed(object sender, RoutedEventArgs e)
    {
        if (_items is null || AmountBox is null) return;
        // Index 0 is "The whole order", so item i sits at SelectedIndex i + 1. A single item is capped
        // at what has been paid so far: a 500 item on an order with 300 paid offers 300.
        decimal max = ItemBox.SelectedIndex <= 0
            ? _balance
            : Math.Min(_items[ItemBox.SelectedIndex - 1].Amount, _balance);
        // The suggested amount is in rufiyaa, so the currency is reset to MVR before it is written
        // in.
        CurrencyBox.SelectedIndex = 0;
        AmountBox.Text = max.ToString("0.##");
    }

    private decimal? Rate => Ui.TryParseMoney(RateBox.Text, out var r) && r > 0 ? r : null;

    private void Currency_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized || RateBox is null) return; // the fields are still building
        AmountLabel.Text = InUsd ? "Amount (USD)" : "Amount (MVR)";
        RatePanel.Visibility = InUsd ? Visibility.Visible : Visibility.Collapsed;

        // Converting whatever they'd typed, so switching back and forth keeps the number in step.
        if (InUsd != _wasUsd)
        {
            // Dollars at the counter are cash.
            if (InUsd) MethodBox.SelectedItem = PaymentMethod.Cash;

            // The typed amount is only converted when it parses, is positive and there is a valid
            // rate. With a rate of 15.42, 1000 MVR becomes 64.85 USD, and 64.85 USD becomes 999.99
            // MVR.
            if (Ui.TryParseMoney(AmountBox.Text, out var typed) && typed > 0 && Rate is { } rate)
                AmountBox.Text = (InUsd ? Math.Round(typed / rate, 2) : Math.Round(typed * rate, 2))
                    .ToString("0.##");
        }
        // Remembering the last currency means a repeat event for the same choice converts nothing.
        _wasUsd = InUsd;
        Amount_Changed(sender, e);
    }

    /// <summary>Shows what a dollar payment is worth in rufiyaa.</summary>
    private void Amount_Changed(object sender, RoutedEventArgs e)
    {
        if (MvrText is null) return;
        MvrText.Text = InUsd && Ui.TryParseMoney(AmountBox.Text, out var typed) && typed > 0
                && Rate is { } rate
            ? "= " + Ui.Money(Math.Round(typed * rate, 2))
            : "";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!Ui.TryParseMoney(AmountBox.Text, out decimal amount) || amount <= 0)
        {
            Ui.Info(_refund ? "Please enter the amount refunded." : "Please enter the amount paid.");
            return;
        }

        // The rufiyaa amount is what's recorded; keep the dollars and rate so the balance can be
        // worked out in dollars afterwards.
        if (InUsd && Rate is null) { Ui.Info("Please enter the rate: how many MVR one US dollar is worth."); return; }
        // The rate is known to be set here, because a USD payment with no rate returned above.
        decimal rufiyaa = InUsd ? Math.Round(amount * Rate!.Value, 2) : amount;

        // Paying the rest in full should clear the customer entirely, and not leave a cent
        // behind because the converted figure rounds differently to the balance.
        if (InUsd && !_refund && _balance > 0 && Rate is { } rate
                && Math.Round(_balance / rate, 2) == amount)
            rufiyaa = _balance;

        // Amount is always in rufiyaa. Usd and UsdRate are filled only for dollar payments.
        Result = new Payment
        {
            Amount = rufiyaa,
            Usd = InUsd ? amount : null,
            UsdRate = InUsd ? Rate : null,
            PaidOn = DateBox.SelectedDate ?? DateTime.Today,
            Method = (PaymentMethod)MethodBox.SelectedItem!,
            Note = _items is { } all && ItemBox.SelectedIndex > 0
                ? "For " + all[ItemBox.SelectedIndex - 1].Description
                    + (Ui.Blank(NoteBox.Text) is { } n ? ": " + n : "")
                : Ui.Blank(NoteBox.Text),
            IsRefund = _refund
        };
        DialogResult = true;
    }
}
