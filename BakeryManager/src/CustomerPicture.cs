/*
 * Shows one customer's avatar as its content, rebuilt through Avatars.View whenever Customer
 * changes and cleared when Customer is null.
 */
using System.Windows;
using System.Windows.Controls;
using BakeryManager.Data;
using BakeryManager.Services;

namespace BakeryManager;

// One customer's picture
public class CustomerPicture : ContentControl
{
    public static readonly DependencyProperty CustomerProperty =
        DependencyProperty.Register(nameof(Customer), typeof(Customer), typeof(CustomerPicture),
            new PropertyMetadata(null, (d, _) => ((CustomerPicture)d).Draw()));

    public Customer Customer
    {
        get => (Customer)GetValue(CustomerProperty);
        set => SetValue(CustomerProperty, value);
    }

    /// <summary>
    /// Only read when Customer changes, so set it before Customer for it to take effect.
    /// </summary>
    public double Size { get; set; } = 32;

    public CustomerPicture()
    {
        Focusable = false;
        IsTabStop = false;
    }

    private void Draw() => Content = Customer == null ? null : Avatars.View(Customer, Size);
}
