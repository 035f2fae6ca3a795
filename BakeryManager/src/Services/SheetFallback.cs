using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using BakeryManager.Data;

namespace BakeryManager.Services;

/// <summary>
/// A copy of a saved order sent straight to the bakery's spreadsheet.
///
/// It goes alongside the server's own attempt, so the spreadsheet still gets
/// the order when the server is down. The order is sent as one row for its
/// month, with the column headers and the payee colour.
///
/// Delivered by the Google Apps Script behind the sheet's URL, not a second
/// Sheets connection.
/// </summary>
public static class SheetFallback
{
    /// <summary>
    /// One client for the app's life, rather than a new one for each order.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Best-effort and silent: this runs alongside the server's own attempt, and
    /// the most common reason for reaching this path is that the server is gone.
    /// </summary>
    public static async Task AppendAsync(Order order)
    {
        var settings = Store.Shared;
        // Without both a URL and a key nothing is sent, and saving the order carries on
        // unaffected.
        if (string.IsNullOrWhiteSpace(settings.SheetUrl) || string.IsNullOrWhiteSpace(settings.SheetKey))
            return;
        try
        {
            // The response is disposed without being read; a non-success status is not checked and
            // is not reported.
            using var _ = await Http.PostAsJsonAsync(settings.SheetUrl, new
            {
                key = settings.SheetKey,
                action = "append",
                month = SheetLayout.MonthName(order.DueAt),
                header = SheetLayout.Columns.Select(c => c.Title),
                values = SheetLayout.Row(order, order.Customer).Select(SheetLayout.ForGoogle),
                color = SheetLayout.PayeeColor(order),
            }, ApiJson.Options);
        }
        catch (HttpRequestException) { }    // server not responding/reachable
        catch (TaskCanceledException) { }   // timed out
    }
}
