namespace BakeryManager.Data;

/// <summary>
/// What the customer has written so far, held on their phone so leaving the page does not lose
/// it. Only the strings and scalars go in, and the photographs stay behind
/// </summary>
public record SavedOrder(
    string? Name,
    string? Phone,
    string? Address,
    string? Zone,
    bool Delivery,
    DateTime? Date,
    TimeSpan? Time,
    string? CakeText);
