using System.ComponentModel.DataAnnotations;

namespace BakeryManager.Data;

/// <summary>
/// The phone's copy of a lesson another device learned, downloaded on sync. The pair is matched
/// only in the direction it was learned (Kind + Said)
/// </summary>
public class ReaderLesson
{
    /// <summary>The two kinds of pair a lesson can be</summary>
    public const string Label = "label", Place = "place";

    public int Id { get; set; }

    /// <summary>
    /// Holds Label or Place, both well under sixteen characters.
    /// </summary>
    [MaxLength(16)]
    public string Kind { get; set; } = "";

    /// <summary>
    /// Matching goes from Said to Means only, never the other way.
    /// </summary>
    [MaxLength(600)]
    public string Said { get; set; } = "";

    [MaxLength(600)]
    public string Means { get; set; } = "";

    /// <summary>
    /// A lesson starts as learned once, so the count begins at 1, not 0.
    /// </summary>
    public int Times { get; set; } = 1;
    /// <summary>
    /// Local time, not UTC.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    /// <summary>The fields of an order a lesson can point a word to</summary>
    public static readonly string[] Fields = ["Time", "Date", "Contact", "Name", "Location", "Landmark", "Text"];
}
