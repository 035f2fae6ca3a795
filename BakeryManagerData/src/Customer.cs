using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace BakeryManager.Data;

/// <summary>
/// A person or company who orders, kept apart from the orders so the details are entered once.
/// </summary>
public class Customer
{
    public int Id { get; set; }

    public string Name { get; set; } = "";

    public string? Phone { get; set; }

    /// <summary>The customer's chat username or other contact.</summary>
    public string? Contact { get; set; }

    public string? Company { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? TaxNumber { get; set; }
    public string? Notes { get; set; }

    /// <summary>When the customer was last changed.</summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Any non-blank company makes the customer a company, which changes how the name is displayed.
    /// </summary>
    [NotMapped, JsonIgnore]
    public bool IsCompany => !string.IsNullOrWhiteSpace(Company);

    /// <summary>How the customer is written — the company, with the person in brackets where there is one.</summary>
    [NotMapped, JsonIgnore]
    public string DisplayName => IsCompany ? $"{Company} ({Name})" : Name;

    /// <summary>
    /// Left out of JSON so that serialising a customer does not pull in every order, and each order
    /// back through its customer.
    /// </summary>
    [JsonIgnore]
    public List<Order> Orders { get; set; } = [];
}

/// <summary>
/// One line of the price list — what an item is called and what it costs.
/// </summary>
public class CatalogItem
{
    public int Id { get; set; }

    /// <summary>What the item is called on the price list.</summary>
    public string Name { get; set; } = "";

    /// <summary>A flavour, filling or other detail the rate is for.</summary>
    public string? Description { get; set; }
    public decimal Price { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>Where on the price list the item is to be seen — a section or a kind of item.</summary>
    public string? Category { get; set; }
}
