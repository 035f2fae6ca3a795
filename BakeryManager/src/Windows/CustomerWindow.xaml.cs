/*
 * Creates or edits one customer in a modal dialog. Edit builds the window on the copy that
 * Store.Copy returns, or on a new Customer, and fills the boxes from it. ShowHistory lists that
 * customer's orders and documents, newest first, under a summary line. Save checks the input,
 * writes the boxes back, and replaces the working customer with what Store.SaveCustomer returns.
 * Once the dialog closes with true, Edit may open a quotation for that customer and then returns
 * it; cancelling returns null.
 */
using System.Windows;
using System.Windows.Input;
using BakeryManager.Data;
using BakeryManager.Services;

namespace BakeryManager.Windows;

/// New customer, or one to change. Returns the customer you saved; a quotation for the same
/// customer is made straight away if she clicks that button.
public partial class CustomerWindow : Window
{
    /// <summary>
    /// The working customer, which Edit returns. After a save it is the instance Store.SaveCustomer
    /// returned.
    /// </summary>
    private Customer _customer;
    /// <summary>
    /// Set only by Quote_Click after a successful save, and read by Edit once the dialog has
    /// closed.
    /// </summary>
    private bool _startQuote;

    public static Customer? Edit(Customer? customer, Window owner)
    {
        var window = new CustomerWindow(customer) { Owner = owner };
        if (window.ShowDialog() != true) return null;
        // The quotation window opens under the original owner, after this dialog has already
        // closed.
        if (window._startQuote) NewQuoteWindow.Start(owner, window._customer);
        return window._customer;
    }

    private CustomerWindow(Customer? customer)
    {
        InitializeComponent();
        // The window edits the object from Store.Copy, not the caller's customer.
        _customer = customer == null ? new Customer() : Store.Copy(customer);
        Title = customer == null ? "New customer" : _customer.DisplayName;
        CompanyBox.Text = _customer.Company;
        NameBox.Text = _customer.Name;
        PhoneBox.Text = _customer.Phone;
        ContactBox.Text = _customer.Contact;
        EmailBox.Text = _customer.Email;
        TaxNumberBox.Text = _customer.TaxNumber;
        AddressBox.Text = _customer.Address;
        NotesBox.Text = _customer.Notes;
        // The label's wording depends on whether a company is typed, so it is refreshed on each
        // change and once now.
        CompanyBox.TextChanged += (_, _) => UpdateNameLabel();
        UpdateNameLabel();
        ShowHistory();
        // New customers start in the company box and existing ones in the name box; focus waits
        // until the window has loaded.
        Loaded += (_, _) => (customer == null ? CompanyBox : NameBox).Focus();
    }

    private void UpdateNameLabel()
    {
        NameLabel.Text = string.IsNullOrWhiteSpace(CompanyBox.Text) ? "Name or Instagram handle" : "Contact person";
    }

    private void ShowHistory()
    {
        // An Id of 0 marks a customer that has not been saved, so no history is looked up.
        var orders = _customer.Id == 0
            ? new List<Order>()
            : Store.Orders.Where(o => o.CustomerId == _customer.Id).ToList();
        var ids = orders.Select(o => o.Id).ToHashSet();
        // A document whose order has gone shows its state as if nothing had been paid.
        var documents = Store.Documents.Where(d => ids.Contains(d.OrderId)).ToList();

        // Orders are dated by DueAt and documents by IssuedOn. Each row carries either its Order
        // or its Doc, and History_DoubleClick uses that to choose which window to open.
        var rows = orders.Select(o => new HistoryRow(o.DueAt, o.DueAt.ToString("d MMM yyyy"), $"Order #{o.Id} · {o.Title}",
            o.Status.ToString(), Ui.Money(o.Total), o, null))
            .Concat(documents.Select(d => new HistoryRow(
                d.IssuedOn, d.IssuedOn.ToString("d MMM yyyy"), $"{d.KindName} {d.Number}",
                d.State(Store.Find(d.OrderId)?.Paid ?? 0), Ui.Money(d.Total), null, d)))
            .OrderByDescending(r => r.When).ToList();
        HistoryList.ItemsSource = rows;

        // Cancelled orders count toward none of the figures. For example, with three orders where
        // one is cancelled and the others have balances 20 and -5, the text reads "2 orders", and
        // 20 is owed because a negative balance counts as 0.
        var live = orders.Where(o => o.Status != OrderStatus.Cancelled).ToList();
        StatsText.Text = _customer.Id == 0 ? "A new customer. Save, then make a quotation for them."
            : live.Count == 0 ? "No orders yet."
            : $"{live.Count} order{(live.Count == 1 ? "" : "s")} since {live.Min(o => o.DueAt):MMMM yyyy}"
              + (Api.IsManager ? " · " + Ui.Money(live.Sum(o => o.Total)) + " in total" : "")
              + (live.Sum(o => Math.Max(o.Balance, 0)) is var owed && owed > 0 ? " · " + Ui.Money(owed) + " still owed" : "");
        // Delete is offered only to managers, for a saved customer with no orders at all,
        // cancelled ones included.
        DeleteButton.Visibility = Api.IsManager && _customer.Id > 0 && orders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private bool Save()
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text) && string.IsNullOrWhiteSpace(CompanyBox.Text))
        {
            Ui.Info("Type a name, or a company name.");
            NameBox.Focus();
            return false;
        }
        // If the name is blank, the trimmed company name is used as the name.
        var name = Ui.Blank(NameBox.Text) ?? CompanyBox.Text.Trim();
        // Another customer with the same name and company, ignoring case, only brings a warning. A
        // missing company compares as "".
        var sameName = Store.Customers.FirstOrDefault(c => c.Id != _customer.Id
            && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)
            && string.Equals(c.Company ?? "", CompanyBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        if (sameName != null && !Ui.Confirm($"There's already a customer called {sameName.DisplayName}. Save this one as well?"))
            return false;

        _customer.Company = Ui.Blank(CompanyBox.Text);
        _customer.Name = name;
        _customer.Phone = Ui.Blank(PhoneBox.Text);
        _customer.Contact = Ui.Blank(ContactBox.Text);
        _customer.Email = Ui.Blank(EmailBox.Text);
        _customer.TaxNumber = Ui.Blank(TaxNumberBox.Text);
        _customer.Address = Ui.Blank(AddressBox.Text);
        _customer.Notes = Ui.Blank(NotesBox.Text);
        // The returned instance carries the Id given on a first save, which the toast and Edit
        // then use.
        _customer = Store.SaveCustomer(_customer);
        return true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!Save()) return;
        Ui.Toast($"Saved {_customer.DisplayName}.");
        DialogResult = true;
    }

    private void Quote_Click(object sender, RoutedEventArgs e)
    {
        if (!Save()) return;
        // Because this is set after Save, a failed save leaves the dialog open with no quotation.
        _startQuote = true;
        DialogResult = true;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (!Ui.Confirm($"Remove {_customer.DisplayName} from your customers?")) return;
        Store.DeleteCustomer(_customer.Id);
        Ui.Toast($"Removed {_customer.DisplayName}.");
        DialogResult = true;
    }

    private void History_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (HistoryList.SelectedItem is not HistoryRow row) return;
        if (row.Doc != null) DocumentWindow.Open(row.Doc, this);
        else if (row.Order != null) OrderWindow.Edit(row.Order.Id, null, this);
        // The opened window may have changed orders or documents, so the history is rebuilt.
        ShowHistory();
    }

    public record HistoryRow(DateTime When, string Date, string Label, string State, string Amount, Order? Order, Document? Doc);
}
