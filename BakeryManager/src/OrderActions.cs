using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BakeryManager.Data;
using BakeryManager.Services;
using BakeryManager.Windows;

namespace BakeryManager;

/// <summary>What can be done to an order from a card, a list or a menu. Each change goes to the
/// server through the Store and then calls back, so the screen that asked redraws.</summary>
public static class OrderActions
{
    // The production line, one step per status: where an order goes next and what the button
    // says. The kitchen board's columns move along the same steps.
    private static readonly (OrderStatus From, OrderStatus To, string Label)[] Steps =
    [
        (OrderStatus.Confirmed, OrderStatus.Baking, "Start baking"),
        (OrderStatus.Baking, OrderStatus.Ready, "Ready"),
        (OrderStatus.Ready, OrderStatus.Completed, "Handed over"),
    ];

    /// <summary>The step after a status, or null where the line has none (not booked yet, or
    /// already handed over).</summary>
    public static (OrderStatus Status, string Label)? NextStep(OrderStatus status) =>
        Steps.Where(s => s.From == status).Select(s => ((OrderStatus Status, string Label)?)(s.To, s.Label)).FirstOrDefault();

    public static void SetStatus(int orderId, OrderStatus status, Action changed)
    {
        Store.Change(orderId, "status", new StatusRequest(status));
        changed();
    }

    /// <summary>The balance as one cash payment today, as "Paid in full" on the order form
    /// records it, with the receipt offered in the toast.</summary>
    public static void MarkPaid(int orderId, Action changed)
    {
        if (Store.Find(orderId) is not { } order) return;
        var before = order.Payments.Select(p => p.Id).ToHashSet();
        var payment = new Payment { Amount = order.Balance, Method = PaymentMethod.Cash, PaidOn = DateTime.Today };
        var updated = Store.Change(orderId, "payments", new PaymentRequest(payment, OrderStatus.Confirmed));
        changed();
        if (updated.Payments.FirstOrDefault(p => !before.Contains(p.Id)) is { } received)
            Ui.Toast($"Recorded {Ui.Money(received.Amount)} from {updated.Customer.Name}.", "Receipt",
                () => DocumentWindow.Open(Store.ReceiptFor(updated.Id, received.Id), Application.Current.MainWindow!));
    }

    /// <summary>Money back to the customer, at most what they have paid and not had back.</summary>
    public static void Refund(int orderId, Window? owner, Action changed)
    {
        if (Store.Find(orderId) is not { } order) return;
        var refundable = order.Paid - order.Refunded;
        if (refundable <= 0) { Ui.Info("Nothing paid on this order is left to refund."); return; }

        var dialog = new PaymentWindow(refundable, refund: true, order.Items) { Owner = owner };
        if (dialog.ShowDialog() != true) return;
        // A refund leaves the status as it is.
        var updated = Store.Change(orderId, "payments", new PaymentRequest(dialog.Result, null));
        changed();
        Ui.Toast($"Refunded {Ui.Money(dialog.Result.Amount)} to {updated.Customer.Name}.");
    }

    /// <summary>The order to another day, at the same time of day.</summary>
    public static void Move(int orderId, DateTime day, Action changed)
    {
        if (Store.Find(orderId) is not { } order) return;
        var dueAt = day.Date + order.DueAt.TimeOfDay;
        // Dropped back on its own day: nothing to send.
        if (dueAt == order.DueAt) return;

        Store.Change(orderId, "move", new MoveRequest(dueAt));
        changed();
    }

    /// <summary>A message for the customer, filled in from the order, ready to paste.</summary>
    public static void CopyMessage(Order order, CustomerMessages.Kind kind, string name)
    {
        Clipboard.SetText(CustomerMessages.For(kind, order, Prefs.Current, Prefs.Time));
        Ui.Toast($"\"{name}\" copied: paste it into the chat with {order.Customer.Name}.");
    }

    /// <summary>Everything that can be done to one order, for a right-click or a "More" button.
    /// The caller places and opens it.</summary>
    public static ContextMenu Menu(Order order, Window? owner, Action changed)
    {
        var menu = new ContextMenu();

        Add(menu, "Open order", () => { if (OrderWindow.Edit(order.Id, owner: owner)) changed(); });
        menu.Items.Add(new Separator());

        if (NextStep(order.Status) is (var next, var wording))
            Add(menu, wording, () => SetStatus(order.Id, next, changed));
        var status = Add(menu, "Status");
        foreach (var other in Enum.GetValues<OrderStatus>().Where(s => s != order.Status))
            Add(status, other.ToString(), () => SetStatus(order.Id, other, changed));

        if (order.Owes) Add(menu, "Mark paid", () => MarkPaid(order.Id, changed));
        // Refunds are a manager's decision, as the Refund button on the Orders screen is.
        if (Api.IsManager && order.Paid - order.Refunded > 0)
            Add(menu, "Refund…", () => Refund(order.Id, owner, changed));

        var labels = Add(menu, "Colour label");
        foreach (var (name, hex) in OrderColors.Labels)
        {
            var labelItem = Add(labels, name, () =>
            {
                Store.Change(order.Id, "label", new LabelRequest(name));
                changed();
            });
            labelItem.Icon = new Ellipse { Width = 12, Height = 12, Fill = OrderColors.BrushFor(hex) };
            labelItem.IsChecked = order.ColorLabel == name;
        }

        var messages = Add(menu, "Copy a message");
        foreach (var (kind, name) in CustomerMessages.All)
            Add(messages, name, () => CopyMessage(order, kind, name));

        menu.Items.Add(new Separator());
        Add(menu, "Delete order…", () =>
        {
            if (!Ui.Confirm($"Delete order #{order.Id} for {order.Customer.Name}? This can't be undone.")) return;
            Store.Delete(order.Id);
            changed();
        });

        return menu;

        static MenuItem Add(ItemsControl parent, string header, Action? click = null)
        {
            var item = new MenuItem { Header = header };
            if (click is not null) item.Click += (_, _) => click();
            parent.Items.Add(item);
            return item;
        }
    }

    /// <summary>A round colour to pick, named in its tooltip and ringed when it is the one chosen.
    /// No fill is the "no colour" choice, drawn as an empty ring.</summary>
    public static FrameworkElement Swatch(Brush? fill, string name, bool selected, Action click)
    {
        var dot = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Margin = new Thickness(0, 0, 6, 8),
            Background = fill ?? Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = name,
            BorderThickness = new Thickness(selected ? 3 : fill is null ? 1.5 : 0),
            BorderBrush = (Brush)Application.Current.FindResource(selected ? "Chocolate" : "Line"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(dot, name);
        dot.MouseLeftButtonUp += (_, _) => click();
        return dot;
    }
}
