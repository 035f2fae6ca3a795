namespace BakeryManager.Data;

using System;

// A record of something that happened to an order — a status change, a note, a reminder,
// a correction — so nothing is lost and the back-and-forth is on paper.
// Written from any device; shared to the others over the usual sync.
public class OrderActivity
{
    /// <summary>
    /// Server-assigned key; OrderId ties the entry to its order.
    /// </summary>
    public int Id { get; set; }
    public int OrderId { get; set; }
    /// <summary>
    /// Defaults to local time when the entry is created, not UTC.
    /// </summary>
    public DateTime At { get; set; } = DateTime.Now;
    /// <summary>
    /// Empty when nobody is known, never null.
    /// </summary>
    public string By { get; set; } = "";          // who did it — the user's display name
    public string Text { get; set; } = "";        // "Status: Baking → Ready"
}
