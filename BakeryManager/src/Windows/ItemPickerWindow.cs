using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using BakeryManager.Data;
using BakeryManager.Services;

namespace BakeryManager.Windows;

/// <summary>
/// Searchable dropdown for filling in an order item. It lists the active items of the own item list and
/// every line of the cake price list, each with its suggested price; one or several can be picked at once.
/// </summary>
public partial class ItemPickerWindow : Window
{
    private readonly List<Choice> _all;

    /// <summary>Shows the picker; returns one order line per choice picked (empty on cancel).</summary>
    public static List<OrderItem> Pick(Window owner)
    {
        var w = new ItemPickerWindow { Owner = owner };
        // On cancel or close, Pick returns a fresh empty list, never null.
        return w.ShowDialog() == true ? w._picked : [];
    }

    private List<OrderItem> _picked = [];

    private ItemPickerWindow()
    {
        InitializeComponent();

        // Your own active items; their category, else "My items", is the group header.
        var manual = Store.Items
            .Where(i => i.IsActive)
            .Select(i => new Choice(string.IsNullOrWhiteSpace(i.Category) ? "My items" : i.Category,
                i.Name, i.Description, i.Price));
        var priced = Store.Prices
            .OrderBy(p => { int rank = Array.FindIndex(CakeOptions.Sizes, s => string.Equals(s, p.Size, StringComparison.OrdinalIgnoreCase)); return rank < 0 ? 999 : rank; })
            .Select(p => new Choice("Cake price list", Order.Summarize(p.Size, null, p.Flavor, p.Packaging), null, p.Price));
        _all = manual.Concat(priced).ToList();
        EmptyText.Text = Api.IsManager
            ? "Your item list is empty. Add items in Prices & costs → Item list."
            : "The item list is empty. The owner can add items in Prices & costs.";

        ShowChoices(_all);
        Loaded += (_, _) => SearchBox.Focus();
    }

    private void ShowChoices(List<Choice> choices)
    {
        // A new grouped view on every keystroke also clears the selection, which is why the Add
        // button is refreshed afterwards.
        var view = new ListCollectionView(choices);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Choice.Group)));
        List.ItemsSource = view;
        EmptyText.Visibility = choices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Only a search can empty a non-empty list, so the item-list hint is swapped for "Nothing
        // matches." It is never set back, so clearing the search later still shows "Nothing
        // matches." if the list stays empty.
        if (_all.Count > 0 && choices.Count == 0) EmptyText.Text = "Nothing matches.";
        UpdateAddButton();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        string q = SearchBox.Text.Trim();
        ShowChoices(q.Length == 0
            ? _all
            : _all.Where(c => c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                           || (c.Description?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                           || c.Group.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList());
    }

    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Down || List.Items.Count == 0) return;
        List.Focus();
        (List.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
        e.Handled = true;
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateAddButton();

    private void UpdateAddButton()
    {
        int picked = List.SelectedItems.Count;
        AddButton.IsEnabled = picked > 0;
        AddButton.Content = picked > 1 ? $"Add {picked}" : "Add";
    }

    private void List_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Works only when the clicked element carries a Choice as its DataContext, so a
        // double-click on a group header or on empty space adds nothing.
        if (e.OriginalSource is FrameworkElement { DataContext: Choice c }) Finish([c]);
    }

    private void Add_Click(object sender, RoutedEventArgs e) => Finish(List.SelectedItems.Cast<Choice>().ToList());

    private void Finish(List<Choice> choices)
    {
        // An empty pick keeps the dialog open; setting DialogResult to true closes it and makes
        // Pick return _picked.
        if (choices.Count == 0) return;
        _picked = choices.Select(c => new OrderItem
        {
            Description = c.Name,
            Details = c.Description,
            Quantity = 1,
            UnitPrice = c.Price
        }).ToList();
        DialogResult = true;
    }

    /// <summary>A dropdown entry — a manual item or one line of the cake price list — with its suggested price.</summary>
    public record Choice(string Group, string Name, string? Description, decimal Price)
    {
        public string PriceText => Ui.Money(Price);
    }
}
