/*
 * A modal dialog gathers the customer, subject, need-by date and time, and zone for a new quote,
 * and builds a Quoted order from them. Start shows the dialog and opens the document editor only
 * when it returns true with an order set. Make_Click checks the inputs in turn and stops with a
 * message at the first one that fails.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BakeryManager.Data;
using BakeryManager.Services;

namespace BakeryManager.Windows;

/// <summary>
/// The quick first step of a new quote: the customer, the event and when it's needed.
/// The quote is then refined in the document editor.
/// </summary>
public partial class NewQuoteWindow : Window
{
    /// <summary>
    /// Set only in Make_Click, just before DialogResult becomes true; Start reads it once the
    /// dialog has closed.
    /// </summary>
    private Order? _order;

    /// <summary>Asks for the basics of a new quote and, unless cancelled, opens it in the document editor.</summary>
    public static void Start(Window owner, Customer? customer = null)
    {
        var win = new NewQuoteWindow(customer) { Owner = owner };
        // A cancelled dialog leaves _order null, so no editor opens.
        if (win.ShowDialog() == true && win._order is { } o) DocumentWindow.OpenNew(o, owner);
    }

    private NewQuoteWindow(Customer? customer)
    {
        InitializeComponent();
        LoadCustomers(customer);
        DateBox.SelectedDate = DateTime.Today.AddDays(7);
        TimeBox.ItemsSource = CakeOptions.TimeSlots;
        TimeBox.Text = "12:00";
        ZoneBox.ItemsSource = CakeOptions.Zones;
        ZoneBox.Text = CakeOptions.PickUp;
        // Focus goes to the customer box when no customer was given, otherwise straight to the
        // subject.
        Loaded += (_, _) => (customer == null ? (UIElement)CustomerBox : SubjectBox).Focus();
    }

    private void LoadCustomers(Customer? select)
    {
        // Companies sort before individuals, and each group is sorted by display name.
        CustomerBox.ItemsSource = Store.Customers.OrderBy(c => c.IsCompany ? 0 : 1).ThenBy(c => c.DisplayName).ToList();
        if (select != null) CustomerBox.SelectedItem = Store.FindCustomer(select.Id);
    }

    private void NewCustomer_Click(object sender, RoutedEventArgs e)
    {
        // Once a customer is created, the list is rebuilt with that customer selected.
        if (CustomerWindow.Edit(null, this) is { } c) LoadCustomers(c);
    }

    private void Make_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, the typed text is matched case-insensitively against display name
        // or name.
        var customer = CustomerBox.SelectedItem as Customer ?? Store.Customers.FirstOrDefault(c =>
                string.Equals(c.DisplayName, CustomerBox.Text.Trim(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Name, CustomerBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        // Text that matches no customer becomes a new Customer carrying only that name.
        if (customer == null && CustomerBox.Text.Trim().Length > 0) customer = new Customer { Name = CustomerBox.Text.Trim() };
        if (customer == null) { Ui.Info("Choose the customer, or click \"New customer…\"."); return; }

        if (DateBox.SelectedDate is not { } date) { Ui.Info("Pick the date it's needed."); return; }
        if (!Ui.TryParseTime(TimeBox.Text, out var time)) { Ui.Info("The time should look like 14:30 or 2:30pm."); return; }

        // Need-by = the date at the chosen time.
        string? zone = Ui.Blank(ZoneBox.Text);
        // A blank zone or the pick-up zone means the order is not a delivery.
        bool isDelivery = !string.IsNullOrWhiteSpace(zone) && !CakeOptions.IsPickUp(zone);
        // The order holds a copy of the customer, and a delivery falls back to the customer's
        // address when the address box is blank.
        _order = new Order
        {
            CustomerId = customer.Id,
            Customer = Store.Copy(customer),
            Title = Ui.Blank(SubjectBox.Text) ?? "",
            DueAt = date.Date + time,
            Zone = zone,
            IsDelivery = isDelivery,
            DeliveryAddress = isDelivery ? Ui.Blank(AddressBox.Text) ?? customer.Address
                                         : null,
            Status = OrderStatus.Quoted,
        };
        // Setting DialogResult closes the dialog, so ShowDialog returns true.
        DialogResult = true;
    }
}
