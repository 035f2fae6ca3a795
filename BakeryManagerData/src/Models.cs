using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace BakeryManager.Data;

public class Cafe
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>What the shop is paid for is not always what was delivered: when set, only what
    /// sold counts.</summary>
    public bool PaysForSold { get; set; }
    public List<CafeItem> Items { get; set; } = [];
}

public class CafeItem
{
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
}

public class CafeDay
{
    public int Id { get; set; }
    public int CafeId { get; set; }
    /// <summary>Which day the figures belong to.</summary>
    public DateTime Date { get; set; }

    /// <summary>Each flavour is delivered to the shop and sold on there, so there are two figures behind it.</summary>
    public List<CafeCount> Counts { get; set; } = [];

    /// <summary>What changed hands as far as we are concerned.</summary>
    [NotMapped, JsonIgnore]
    public decimal DeliveredAmount => Counts.Sum(c => (c.Delivered ?? 0) * c.Price);

    /// <summary>What actually sold, which is all we get paid on when the shop does it this way.</summary>
    [NotMapped, JsonIgnore]
    public decimal SoldAmount => Counts.Sum(c => (c.Sold ?? 0) * c.Price);

    /// <summary>What this day is currently worth, on whichever basis the shop uses.</summary>
    public decimal Due(Cafe cafe) => cafe.PaysForSold ? SoldAmount : DeliveredAmount;
}

/// <summary>One flavour for one shop on one day. Which figure counts as money depends on the
/// shop - either is kept either way, because the shop can change its mind about how it is
/// settled, and the figures should not be lost when it does.</summary>
public class CafeCount
{
    public string Item { get; set; } = "";
    public decimal Price { get; set; }
    public decimal? Delivered { get; set; }
    public decimal? Sold { get; set; }
}

public class CafePayment
{
    public int Id { get; set; }
    public int CafeId { get; set; }
    public decimal Amount { get; set; }
    public string? Method { get; set; }
    public string? Note { get; set; }
    /// <summary>When it was paid.</summary>
    public DateTime PaidOn { get; set; } = DateTime.Today;
}

/// <summary>The things that repeat themselves in every order. They grow as they are used, but
/// only once something has been entered at least three times, so somebody can't pick a new box
/// off the top of their head.</summary>
public static class CakeOptions
{
    public const string PickUp = "Pick up";
    public const string NoZoneDelivery = "Delivery (no zone)";
    public const string LocationNotSet = "Location not set";

    const int OfferAfterUses = 3;

    /// <summary>Names a cake that needs more than the usual - a wedding cake, or one of two
    /// pounds (one kilo) or more - or null when the order is an ordinary one.</summary>
    public static string? BigCake(Order o)
    {
        var text = string.Join(" ", new[] { o.Title, o.Size, o.Details }.Concat(o.Items.Select(i => i.Description)));
        if (text.Contains("wedding", StringComparison.OrdinalIgnoreCase)) return "Wedding cake";
        // Only size and title are searched for a weight, but the wedding check above also reads
        // details and item descriptions.
        foreach (Match m in Regex.Matches(o.Size + " " + o.Title, @"(\d+(?:\.\d+)?)\s*(pounds?|lbs?|kg)\b", RegexOptions.IgnoreCase))
        {
            // Parsed with the invariant culture because the pattern only admits a dot as the
            // decimal point, so "1.5 pound" reads as one and a half on any server.
            var amount = decimal.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            // A kilo counts from 1 and a pound from 2, so "1 kg" and "2 lb" are big while "1.5
            // pound" is not.
            var heavy = m.Groups[2].Value.StartsWith("kg", StringComparison.OrdinalIgnoreCase)
                ? amount >= 1 : amount >= 2;
            // The match is echoed back as written apart from the unit's case, for example "3
            // Pounds" becomes "3 pounds cake".
            if (heavy) return $"{m.Groups[1].Value} {m.Groups[2].Value.ToLowerInvariant()} cake";
        }
        return null;
    }

    public static List<string> WithUsed(string[] defaults, IEnumerable<string> used)
    {
        var known = new HashSet<string>(defaults, StringComparer.OrdinalIgnoreCase);
        // A value that is a default in another list or a payment method name is never offered
        // here, so a size typed into the flavour box does not become a flavour.
        var elsewhere = new HashSet<string>(Sizes.Concat(Shapes).Concat(Flavors).Concat(Packagings)
            .Concat(Colors).Concat(Zones).Concat(Enum.GetNames<PaymentMethod>()), StringComparer.OrdinalIgnoreCase);
        // Values are trimmed before counting, and case is ignored, so " Lemon" and "lemon" are two
        // uses of one option.
        var grown = used.OfType<string>().Select(v => v.Trim())
            .Where(v => v.Length > 0 && !known.Contains(v) && !elsewhere.Contains(v))
            .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() >= OfferAfterUses)
            .OrderByDescending(g => g.Count()).Select(g => g.Key);
        var options = new List<string>(defaults);
        // Defaults are kept even if nobody has used them.
        options.AddRange(grown);
        return options;
    }

    public static readonly string[] Sizes =
        ["4 inch", "4 inch 2L", "4 inch 3L", "5 inch", "5 inch 2L", "5 inch 3L", "5 inch 4L",
         "6 inch", "6 inch 2L", "6 inch 3L", "8 inch", "8 inch 2L", "0.5 pound", "1 pound",
         "1.5 pound", "2 pound", "3 pound", "A4", "Cupcakes"];
    public static readonly string[] Shapes = ["Round", "Heart", "Square", "Rectangle", "Irregular", "Star"];
    public static readonly string[] Flavors =
        ["Butter", "Chocolate", "Vanilla", "Brownie", "Cheesecake", "Red Velvet",
         "Eggless chocolate", "Gluten-free chocolate", "Gluten-free butter", "Chocochip cookie"];
    public static readonly string[] Packagings = ["Bento", "Board", "Box", "Stand", "Cake + cupcakes", "Pack of 6"];
    public static readonly string[] Colors =
        ["White", "Pink", "Baby pink", "Blue", "Baby blue", "Purple", "Black", "Cream", "Mint green"];

    public static IEnumerable<string> TimeSlots
        => Enumerable.Range(14, 31).Select(h => TimeSpan.FromMinutes(h * 30).ToString(@"hh\:mm"));

    /// <summary>Where something is collected from, in the order the bakery lists them, so a
    /// list of orders reads the same way as the schedule. Anything the list does not know of
    /// sorts after the zones, followed by deliveries without a zone and then orders whose
    /// location is not set.</summary>
    public static readonly string[] Zones = [PickUp, "Phase 1", "Phase 2", "Male", "Boat", "Airport"];
    public static int LocationRank(string? location)
    {
        var hit = Array.FindIndex(Zones, z => string.Equals(z, location, StringComparison.OrdinalIgnoreCase));
        // Known zones rank 0 to 5 by position; an unknown location ranks 6, "Delivery (no zone)" 7
        // and "Location not set" 8. Those two are matched with exact case, unlike the zones, and a
        // null location ranks as unknown.
        return hit >= 0 ? hit : location == NoZoneDelivery ? Zones.Length + 1
            : location == LocationNotSet ? Zones.Length + 2 : Zones.Length;
    }

    /// <summary>Whether the order is collected rather than delivered.</summary>
    public static bool IsPickUp(string? zone) => string.Equals(zone?.Trim(), PickUp, StringComparison.OrdinalIgnoreCase);

    public static readonly string[] Flags = ["Eggless", "Nut-free", "Less sugar", "Gluten-free", "Dairy-free"];

    /// <summary>Makes free text agree with whatever else was written the same way, without
    /// refusing an option that is not in the list - some things only happen once.</summary>
    public static string? Tidy(string? value, string[] options)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        // A value that matches an option ignoring case is replaced by the option's own spelling;
        // anything else is kept trimmed as typed.
        return options.FirstOrDefault(o => string.Equals(o, trimmed, StringComparison.OrdinalIgnoreCase)) ?? trimmed;
    }

    /// <summary>Reads a time of day, either as a clock time ("14:30") or with am/pm ("2:30 pm",
    /// "2pm"). Clock format is tried first; only a time within one day is accepted.</summary>
    public static bool TryParseTime(string? text, out TimeSpan time)
    {
        text = (text ?? "").Trim();
        // TimeSpan.TryParse also accepts day counts and negatives, so the range check rejects
        // anything outside one day.
        if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out time) &&
            time >= TimeSpan.Zero && time < TimeSpan.FromDays(1)) return true;
        // Spaces are removed and the text lowercased so "2:30 PM" and "2pm" fit the tt patterns
        // with the invariant culture.
        var compact = text.Replace(" ", "").ToLowerInvariant();
        foreach (var format in new[] { "h:mmtt", "htt", "hh:mmtt", "hhtt" })
            if (DateTime.TryParseExact(compact, format, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var dt)) { time = dt.TimeOfDay; return true; }
        return false;
    }
}

/// <summary>Settings the API sends and accepts, in one place so every client reads them the
/// same way: enums travel as their names and nulls are left out.</summary>
public static class ApiJson
{
    public static JsonSerializerOptions Configure(JsonSerializerOptions options)
    {
        options.Converters.Add(new JsonStringEnumConverter());
        // Null properties are left out when writing, so clients must treat a missing field as
        // null.
        options.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        return options;
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; every client using this
    /// shared instance serializes the same way.
    /// </summary>
    public static readonly JsonSerializerOptions Options = Configure(new JsonSerializerOptions(JsonSerializerDefaults.Web));
}

/// <summary>What is sent to log in.</summary>
public record LoginRequest(string Username, string Password);

/// <summary>Creating the first account on a server.</summary>
public record SetupRequest(string DisplayName, string Username, string Password, string? SetupCode);

public record SignedIn(string Token, User User);

/// <summary>What the API answers before anyone has logged in.</summary>
public record ServerStatus(bool NeedsSetup, string Version);
