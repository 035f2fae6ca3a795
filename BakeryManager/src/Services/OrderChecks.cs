using BakeryManager.Data;

namespace BakeryManager.Services;

/// <summary>What an order still lacks before the cake can be made and handed over: what to bake,
/// what to charge and where it goes.</summary>
public static class OrderChecks
{
    /// <summary>The details a booked order lacks, in words that read after "Missing: ". A new,
    /// quoted, cancelled or handed-over order lacks nothing here.</summary>
    public static List<string> Missing(Order order) =>
        order.NotBooked || order.Status == OrderStatus.Completed ? [] : Lacks(order);

    /// <summary>The sentence added to "Saved order #N." when details are missing, or null. An
    /// enquiry just taken is told too, since that is when the details are to hand.</summary>
    public static string? Sentence(Order order) =>
        order.Status is not (OrderStatus.Cancelled or OrderStatus.Completed) && Lacks(order) is { Count: > 0 } lacks
            ? $"Still missing: {string.Join(", ", lacks)}."
            : null;

    private static List<string> Lacks(Order order)
    {
        var lacks = new List<string>();
        if (string.IsNullOrWhiteSpace(order.Size)) lacks.Add("size");
        if (string.IsNullOrWhiteSpace(order.Flavor)) lacks.Add("flavour");
        if (order.Total <= 0) lacks.Add("price");
        // The same wording the calendar marks as unresolved: no zone at all, or a delivery with
        // none; a delivery also needs somewhere to take it.
        if (order.Location == CakeOptions.LocationNotSet) lacks.Add("pick up or delivery");
        else if (order.Location == CakeOptions.NoZoneDelivery) lacks.Add("delivery zone");
        if (order.IsDelivery && !CakeOptions.IsPickUp(order.Zone) && string.IsNullOrWhiteSpace(order.DeliveryAddress))
            lacks.Add("address");
        return lacks;
    }
}
