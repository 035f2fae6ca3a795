/*
 * Builds two printable HTML sheets for one day from Store.Orders and shows each in a modal preview
 * window owned by the caller's window. The day sheet lists pick-ups and deliveries with payment
 * state, and the prep list tallies cakes, batter and packaging for the kitchen. Both keep orders
 * due within the calendar day of the given DateTime. If none match, they show a message and
 * return. Otherwise they build the page in a StringBuilder with inline CSS and, just before
 * display, swap the placeholder accent colour for the current theme colour. When only deliveries
 * are asked for, the day sheet also puts a plain-text delivery run on the clipboard.
 */
using System.IO;
using System.Windows;
using BakeryManager.Data;
using BakeryManager.Windows;

namespace BakeryManager.Services;

/// <summary>The printable sheets the bakery actually uses.</summary>
public static class Documents
{
    /// <summary>Everything that must go out on a day: pick-ups and deliveries.</summary>
    public static void ShowDaySheet(DateTime day, Window owner, bool deliveriesOnly = false, bool withCake = true)
    {
        // The window runs from midnight of the day up to, but not including, the next midnight, so
        // the time part of the argument is ignored. For example, 14:30 on the 3rd covers anything
        // due on the 3rd. Cancelled orders are dropped, and deliveriesOnly keeps only IsDelivery
        // orders.
        var orders = Store.Orders
            .Where(o => o.DueAt >= day.Date && o.DueAt < day.Date.AddDays(1) && o.Status != OrderStatus.Cancelled)
            .Where(o => !deliveriesOnly || o.IsDelivery)
            .ToList();

        var business = Prefs.Current.BusinessName;

        // An empty day stops here, so neither the clipboard copy nor the preview window happens.
        if (orders.Count == 0)
        {
            Ui.Info(deliveriesOnly ? $"No deliveries on {day:dddd d MMMM}." : $"Nothing is booked for {day:dddd d MMMM}.");
            return;
        }

        // The delivery run also goes to the clipboard as plain text.
        if (deliveriesOnly) CopyDeliveryRun(day, orders);

        var html = new System.Text.StringBuilder();
        html.Append(@"<!doctype html><html><head><meta charset=""utf-8""><title>Day sheet</title><style>
body { font-family: 'Segoe UI', Arial, sans-serif; color: #3E2723; font-size: 12px; margin: 0; }
@media screen { html { background: #EFE7E1; } body { max-width: 980px; margin: 24px auto; padding: 32px; background: #fff; box-shadow: 0 2px 12px rgba(0,0,0,.12); } }
h1 { font-size: 22px; margin: 0; } .sub { color: #795548; margin: 2px 0 18px; }
h2 { font-size: 14px; margin: 22px 0 6px; padding: 6px 10px; background: #FBEFE6; border-left: 4px solid #C2185B; border-radius: 4px; }
h2 span { font-weight: normal; color: #795548; }
table { width: 100%; border-collapse: collapse; page-break-inside: auto; table-layout: fixed; }
.c-tick { width: 24px; } .c-time { width: 66px; } .c-cust { width: 190px; } .c-text { width: 150px; } .c-pay { width: 165px; }
.addr { display: block; margin-top: 2px; }
tr { page-break-inside: avoid; }
th { text-align: left; font-size: 11px; color: #795548; padding: 4px 6px; border-bottom: 1px solid #CDB4A3; }
td { padding: 6px; border-bottom: 1px solid #EADBCF; vertical-align: top; }
.time { white-space: nowrap; font-weight: 600; width: 64px; }
.tick { width: 18px; } .box { width: 14px; height: 14px; border: 1.5px solid #795548; border-radius: 3px; }
.text { font-style: italic; } .owe { color: #C62828; font-weight: 600; } .paid { color: #2E7D32; white-space: nowrap; }
.muted { color: #795548; } .flag { color: #C62828; font-weight: 700; } .big { color: #8D5B00; background: #FFF4D6; font-weight: 700; padding: 0 4px; border-radius: 3px; }
</style></head><body>");

        // Unsorted counts the orders left after subtracting pick-ups and deliveries. For example,
        // 10 orders with 4 pick-ups and 5 deliveries give 1 shown as "location not set".
        var pickups = orders.Count(o => o.Location == CakeOptions.PickUp);
        var deliveries = orders.Count(o => o.IsDelivery);
        var unsorted = orders.Count - pickups - deliveries;
        // Say plainly what is still owed.
        var outstanding = orders.Sum(o => Math.Max(o.Balance, 0));

        // The delivery heading gains "(addresses)" when cake columns are hidden. The normal
        // heading uses the encoded business name.
        html.Append(deliveriesOnly ? $"<h1>Deliveries{(withCake ? "" : " (addresses)")} — {day:dddd d MMMM yyyy}</h1>" : $"<h1>{Enc(business)} — {day:dddd d MMMM yyyy}</h1>");
        // The pick-up/delivery breakdown is left out for a deliveries-only sheet. Outstanding
        // clamps each balance at zero, so an overpayment never offsets someone else's debt:
        // balances 20 and -5 give 20 still to collect, and a zero total prints "all paid".
        html.Append($"<div class=\"sub\">{orders.Count} orders{(deliveriesOnly ? "" : $" · {pickups} pick-up · {deliveries} delivery")}{(unsorted > 0 ? $" · {unsorted} location not set" : "")}{(outstanding > 0 ? " · " + Ui.Money(outstanding) + " still to collect" : " · all paid")}</div>");

        // Groups follow LocationRank, then name as a tie-break. CopyDeliveryRun uses the same
        // ordering, so the printed sheet and the clipboard list match.
        foreach (var group in orders.GroupBy(o => o.Location).OrderBy(g => CakeOptions.LocationRank(g.Key)).ThenBy(g => g.Key))
        {
            html.Append($"<h2>{Enc(group.Key)} <span>· {group.Count()} order{(group.Count() == 1 ? "" : "s")}</span></h2>");
            // The two header layouts have different column counts (six with cake, five without).
            // The row code below must emit the same number of cells for each layout.
            html.Append(withCake ? "<table><tr><th class=\"c-tick\"></th><th class=\"c-time\">Time</th><th class=\"c-cust\">Customer</th><th>Cake</th><th class=\"c-text\">Text on cake</th><th class=\"c-pay\">Payment</th></tr>"
                                 : "<table><tr><th class=\"c-tick\"></th><th class=\"c-time\">Time</th><th class=\"c-cust\">Customer</th><th>Address</th><th class=\"c-pay\">Payment</th></tr>");
            foreach (var o in group.OrderBy(o => o.DueAt))
            {
                // The empty box is a tick-off square for use on paper.
                html.Append("<tr><td class=\"tick\"><div class=\"box\"></div></td>");
                html.Append($"<td class=\"time\">{Prefs.Time(o.DueAt)}</td>");
                html.Append($"<td><b>{Enc(o.Customer.Name)}</b>");
                if (!string.IsNullOrWhiteSpace(o.Customer.Phone)) html.Append($"<br><span class=\"muted\">{Enc(o.Customer.Phone)}</span>");
                // Without cake details the address gets its own cell. The continue skips the cake,
                // text and payment cells written for the other layout.
                if (!withCake)
                {
                    // The address is encoded first and newlines become br tags afterwards, so the
                    // tags survive while any markup in the address is escaped.
                    html.Append($"</td><td>{Enc(o.DeliveryAddress ?? "").Replace("\n", "<br>")}</td>");
                    // Only a positive balance shows the payment line in the warning style. Zero or
                    // negative shows Paid.
                    html.Append(o.Balance > 0 ? "<td class=\"owe\">" + Ui.PaymentLine(o) + "</td>" : "<td class=\"paid\">Paid</td>");
                    html.Append("</tr>");
                    continue;
                }
                // In the cake layout the address sits under the customer's name, and only for
                // delivery orders that have one.
                if (o.IsDelivery && !string.IsNullOrWhiteSpace(o.DeliveryAddress)) html.Append($"<span class=\"addr\">📍 {Enc(o.DeliveryAddress)}</span>");
                html.Append("</td>");
                html.Append($"<td>{Enc(o.Title)}");
                if (o.BigCake is { } big) html.Append($"<br><span class=\"big\">★ {Enc(big)}</span>");
                if (!string.IsNullOrWhiteSpace(o.Flags)) html.Append($"<br><span class=\"flag\">⚠ {Enc(o.Flags)}</span>");
                if (!string.IsNullOrWhiteSpace(o.Color)) html.Append($"<br><span class=\"muted\">Colour: {Enc(o.Color)}</span>");
                if (!string.IsNullOrWhiteSpace(o.Details)) html.Append($"<br><span class=\"muted\">{Enc(o.Details).Replace("\n", "<br>")}</span>");
                html.Append("</td>");
                // An empty cell is still written when there is no cake text, which keeps the row
                // aligned with the header.
                html.Append($"<td class=\"text\">{(string.IsNullOrWhiteSpace(o.CakeText) ? "" : Enc(Ui.Quoted(o.CakeText)))}</td>");
                html.Append(o.Balance > 0 ? "<td class=\"owe\">" + Ui.PaymentLine(o) + "</td>" : "<td class=\"paid\">Paid</td>");
                html.Append("</tr>");
            }
            html.Append("</table>");
        }
        html.Append("</body></html>");

        // The accent colour in the CSS is replaced with the theme's main colour. ShowDialog blocks
        // until the preview is closed. The window title carries the date in year-month-day form.
        new DocumentPreviewWindow(html.ToString().Replace("#C2185B", Theme.Current.Main), $"{(deliveriesOnly ? "Deliveries" : "Day sheet")} {day:yyyy-MM-dd}") { Owner = owner }.ShowDialog();
    }

    /// <summary>The delivery list as plain text, for the clipboard.</summary>
    private static void CopyDeliveryRun(DateTime day, List<Order> orders)
    {
        // Plain text with a header line, then one block per location in the same order as the
        // printed sheet.
        var run = new System.Text.StringBuilder($"Deliveries {day:ddd d MMM}\n");
        foreach (var place in orders.GroupBy(o => o.Location).OrderBy(g => CakeOptions.LocationRank(g.Key)).ThenBy(g => g.Key))
        {
            run.Append($"\n{place.Key}\n");
            foreach (var o in place.OrderBy(o => o.DueAt))
            {
                run.Append($"• {Prefs.Time(o.DueAt)}  {o.Customer.Name}");
                if (!string.IsNullOrWhiteSpace(o.Customer.Phone)) run.Append($"  {o.Customer.Phone}");
                // Carriage returns are removed and line feeds become commas, so each address fits
                // on one line. For example, "1 High St\r\nTown" becomes "1 High St, Town".
                if (!string.IsNullOrWhiteSpace(o.DeliveryAddress)) run.Append($"\n   {o.DeliveryAddress.Replace("\r", "").Replace("\n", ", ")}");
                run.Append($"\n   {Ui.PaymentLine(o)}\n");
            }
        }
        // If setting the clipboard throws a COMException, the toast is skipped and the day sheet
        // is still shown.
        try { Clipboard.SetText(run.ToString()); Ui.Toast("The delivery list is copied too: paste it to whoever does the run."); }
        catch (System.Runtime.InteropServices.COMException) { }
    }

    /// <summary>What the kitchen needs to see.</summary>
    public static void ShowPrepList(DateTime day, Window owner)
    {
        // Unlike the day sheet, completed orders are also excluded. The sort by due time is reused
        // as-is for the decorating table.
        var orders = Store.Orders
            .Where(o => o.DueAt >= day.Date && o.DueAt < day.Date.AddDays(1) && o.Status != OrderStatus.Cancelled && o.Status != OrderStatus.Completed)
            .OrderBy(o => o.DueAt)
            .ToList();

        if (orders.Count == 0)
        {
            Ui.Info($"Nothing to prepare for {day:dddd d MMMM}.");
            return;
        }

        var html = new System.Text.StringBuilder();
        html.Append(@"<!doctype html><html><head><meta charset=""utf-8""><title>Prep list</title><style>
body { font-family: 'Segoe UI', Arial, sans-serif; color: #3E2723; font-size: 13px; margin: 0; }
@media screen { html { background: #EFE7E1; } body { max-width: 900px; margin: 24px auto; padding: 32px; background: #fff; box-shadow: 0 2px 12px rgba(0,0,0,.12); } }
h1 { font-size: 22px; margin: 0; } .sub { color: #795548; margin: 2px 0 18px; }
h2 { font-size: 14px; margin: 22px 0 8px; padding: 6px 10px; background: #FBEFE6; border-left: 4px solid #C2185B; border-radius: 4px; }
.grid { display: flex; gap: 24px; } .grid > div { flex: 1; }
table { width: 100%; border-collapse: collapse; }
td, th { padding: 6px; border-bottom: 1px solid #EADBCF; text-align: left; vertical-align: top; }
th { font-size: 11px; color: #795548; border-bottom-color: #CDB4A3; }
.n { font-size: 16px; font-weight: 700; width: 64px; white-space: nowrap; }
.box { width: 14px; height: 14px; border: 1.5px solid #795548; border-radius: 3px; }
.tick { width: 22px; } .time { width: 74px; white-space: nowrap; font-weight: 600; }
.muted { color: #795548; } .text { font-style: italic; }
.ref { height: 70px; max-width: 110px; object-fit: cover; border-radius: 5px; border: 1px solid #EADBCF; margin: 0 4px 0 0; }
.print { display: inline-block; font-size: 11px; padding: 1px 6px; border-radius: 8px; background: #FCE4EC; color: #C2185B; font-weight: 600; }
</style></head><body>");
        html.Append($"<h1>Prep list — {day:dddd d MMMM yyyy}</h1>");
        html.Append($"<div class=\"sub\">{orders.Count} order{(orders.Count == 1 ? "" : "s")} to make</div>");

        html.Append("<h2>Cakes to bake</h2><table><tr><th class=\"tick\"></th><th>How many</th><th>Size &amp; shape</th><th>Flavour</th></tr>");
        // Missing size and flavour become visible placeholders so such cakes are still counted. A
        // missing shape is empty, and the Trim below drops the leftover space. The most common
        // cakes come first, then by size.
        foreach (var g in orders.GroupBy(o => (Size: o.Size ?? "Size not set", Shape: o.Shape ?? "", Flavour: o.Flavor ?? "Flavour not set")).OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Size))
        {
            // The count column shows how many orders share the same size, shape and flavour.
            html.Append($"<tr><td class=\"tick\"><div class=\"box\"></div></td><td class=\"n\">{g.Count()} ×</td><td>{Enc((g.Key.Size + " " + g.Key.Shape).Trim())}</td><td>{Enc(g.Key.Flavour)}</td></tr>");
        }
        html.Append("</table>");

        // Batter by flavour, packaging by type.
        html.Append("<div class=\"grid\"><div><h2>Batter by flavour</h2><table>" + TallyRows(orders.Select(o => o.Flavor)) + "</table></div>");
        // Both tally tables sit side by side in the flex grid. The final two closing divs end the
        // right column and the grid.
        html.Append("<div><h2>Packaging to get ready</h2><table>" + TallyRows(orders.Select(o => o.Packaging)) + "</table></div></div>");

        html.Append("<h2>Decorating</h2><table><tr><th class=\"tick\"></th><th>Due</th><th>Cake</th><th>Text, colour &amp; notes</th><th>Reference</th></tr>");
        foreach (var o in orders)
        {
            html.Append($"<tr><td class=\"tick\"><div class=\"box\"></div></td><td class=\"time\">{Prefs.Time(o.DueAt)}</td>");
            html.Append($"<td><b>{Enc(o.Customer.Name)}</b><br>{Enc(o.Title)}");
            if (o.BigCake is { } big) html.Append($"<br><b style=\"color:#8D5B00\">★ {Enc(big)}</b>");
            if (!string.IsNullOrWhiteSpace(o.Flags)) html.Append($"<br><b style=\"color:#C62828\">⚠ {Enc(o.Flags)}</b>");
            // The print badge appears when any attached image is of the Print kind.
            if (o.Images.Any(i => i.Kind == ImageKind.Print)) html.Append("<br><span class=\"print\">🖨 Print topper</span>");
            html.Append("</td><td>");
            if (!string.IsNullOrWhiteSpace(o.CakeText)) html.Append($"<span class=\"text\">{Enc(Ui.Quoted(o.CakeText))}</span><br>");
            if (!string.IsNullOrWhiteSpace(o.Color)) html.Append($"<span class=\"muted\">Colour: {Enc(o.Color)}</span><br>");
            if (!string.IsNullOrWhiteSpace(o.Details)) html.Append($"<span class=\"muted\">{Enc(o.Details).Replace("\n", "<br>")}</span>");
            html.Append("</td><td>");
            // At most the first two reference images are shown, as small data URIs embedded in the
            // page. A null result adds no image.
            foreach (var image in o.Images.Where(i => i.Kind == ImageKind.Reference).Take(2))
            {
                var picture = Pictures.SmallDataUri(Pictures.Path(image.FileName), 220);
                if (picture is not null) html.Append($"<img class=\"ref\" src=\"{picture}\">");
            }
            html.Append("</td></tr>");
        }
        html.Append("</table></body></html>");

        new DocumentPreviewWindow(html.ToString().Replace("#C2185B", Theme.Current.Main), $"Prep list {day:yyyy-MM-dd}") { Owner = owner }.ShowDialog();
    }

    /// <summary>Tally a kind of batter or packaging from the day's orders, busiest first.</summary>
    internal static string TallyRows(IEnumerable<string?> values)
    {
        // Null, empty or whitespace values become "Not set", and the rest are trimmed and grouped
        // ignoring case. For example, "Vanilla", "vanilla " and null give 2 × Vanilla and 1 × Not
        // set. The shown spelling is the first one met, and groups with equal counts keep
        // first-seen order. No header row is written, so callers supply the table tags.
        return string.Concat(values
            .Select(v => string.IsNullOrWhiteSpace(v) ? "Not set" : v.Trim())
            .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .Select(g => $"<tr><td class=\"tick\"><div class=\"box\"></div></td><td class=\"n\">{g.Count()} ×</td><td>{Enc(g.Key)}</td></tr>"));
    }

    /// <summary>
    /// Null becomes an empty string, so callers can pass optional fields straight in.
    /// </summary>
    internal static string Enc(string? text) => System.Net.WebUtility.HtmlEncode(text ?? "");

}
