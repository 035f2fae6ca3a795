/*
 * Builds one complete HTML page for a quotation, invoice or receipt as a single string, with its
 * CSS and pictures embedded. Html reads the print options and checks the colour, font and
 * template, then works out the document's state from what the order has paid. It writes the
 * header, the parties and the delivery block, and hands the body to AppendReceipt for receipts or
 * to AppendQuoteOrInvoice for the other kinds. It finishes with the shared notes, terms, signature
 * and footer. E and Lines HTML-encode the text fields placed in the markup. ShareMessage fills the
 * placeholders of the share text for each kind, using the same deposit-or-balance rule as the
 * invoice totals.
 */
using System.Text;
using System.Text.RegularExpressions;
using BakeryManager.Data;

namespace BakeryManager.Services;

/// <summary>
/// Turns a saved document into an HTML page, using the print options chosen in Settings.
/// The same HTML is shown in the viewer, printed and saved as PDF, so what the customer
/// sees is exactly what comes out of the printer.
///
/// The <paramref name="name"/> arguments passed in are the ones stored on the order record
/// (e.g. "img_20250101_abc123_logo_1.png"), not full paths. <see cref="Pictures.Path"/> and
/// <see cref="Pictures.CachedPath"/> resolve those to a local file (downloading on demand
/// in the former case), and the result is embedded as a base64 data URI
/// (see <see cref="Pictures.DataUri"/>).
/// </summary>
public static class DocumentRenderer
{
    /// <param name="download">
    /// True to embed a full-quality copy, downloading the file if needed. False to use only
    /// what is already on this machine and to fetch nothing. This is what keeps the Documents
    /// page fast: a logo or a picture printed on a cake can be large, and none of that
    /// has any business being in the HTML of a preview.
    /// </param>
    public static string Html(Document doc, Order? order, AppSettings settings, bool download = true)
    {
        DocumentOptions o = settings.Documents;
        // The colour is accepted only as '#' plus exactly six hex digits. For example, "#C2185B"
        // is kept, while "#abc", "red" or null fall back to the theme's main colour, so nothing
        // else can reach the CSS variable.
        string color    = o.Color is { } c && Regex.IsMatch(c, "^#[0-9A-Fa-f]{6}$") ? c : Theme.Current.Main;
        // A font not in the allowed list, including null, is replaced by the first entry of that
        // list.
        string font     = DocumentOptions.Fonts.Contains(o.Font) ? o.Font : DocumentOptions.Fonts[0];
        // A known template is lowercased because it becomes the body class that the body.modern,
        // .classic, .minimal and .compact rules match. Anything unknown becomes "classic".
        string template = DocumentOptions.Templates.Contains(o.Template) ? o.Template.ToLowerInvariant() : "classic";

        // Every stored picture comes back as a local file path to embed in the page. A full
        // copy is fetched on demand; a preview asks for an already-cached copy only.
        string? Picture(string? name)
            => download ? Pictures.Path(name) : Pictures.CachedPath(name);

        (int width, string pageSize) = o.Paper switch    // page + box width in CSS px (96/inch)
        {
            "A5"     => (559, "A5"),
            "Letter" => (816, "letter"),
            _        => (794, "A4"),
        };

        // Without an order, nothing counts as paid, so the state, the invoice balance and the
        // payment history are all worked out as if no money had come in.
        decimal paid = order?.Paid ?? 0;
        string state = doc.State(paid);

        var h = new StringBuilder();
        // Literal CSS braces are doubled because the string is interpolated. The body class
        // written at the end picks which template block of rules applies on top of the shared
        // ones.
        h.Append($@"<!doctype html><html><head><meta charset=""utf-8""><title>{E(doc.Number)}</title><style>
@page {{ size: {pageSize}; margin: 12mm; }}
:root {{ --c: {color}; --ink: #2B2522; --muted: #7A6E66; --line: #E9E2DC; --soft: color-mix(in srgb, var(--c) 9%, white); }}
* {{ box-sizing: border-box; }}
body {{ font-family: '{font}', 'Segoe UI', Arial, sans-serif; color: var(--ink); font-size: 13px; line-height: 1.45; margin: 0; }}
@media screen {{ html {{ background: #ECE8E4; }} body {{ width: {width}px; margin: 24px auto; padding: 44px; background: #fff; box-shadow: 0 2px 16px rgba(0,0,0,.10); border-radius: 4px; }} }}
.head {{ display: flex; justify-content: space-between; gap: 24px; align-items: flex-start; }}
.biz .name {{ font-size: 20px; font-weight: 700; margin: 0 0 2px; }}
.biz .lines {{ color: var(--muted); }}
.logo {{ max-height: 72px; max-width: 170px; display: block; margin-bottom: 8px; }}
.doc {{ text-align: right; }}
.doc .title {{ font-size: 26px; font-weight: 700; letter-spacing: 2px; color: var(--c); margin: 0 0 6px; }}
.doc table {{ margin-left: auto; border-collapse: collapse; }}
.doc td {{ padding: 1px 0 1px 14px; }} .doc td:first-child {{ color: var(--muted); }}
.stamp {{ display: inline-block; margin-top: 8px; padding: 3px 10px; border-radius: 6px; font-weight: 700; font-size: 12px; letter-spacing: 1px; border: 2px solid currentColor; }}
.stamp.good {{ color: #2E7D32; }} .stamp.warn {{ color: #B45309; }} .stamp.bad {{ color: #B42318; }} .stamp.plain {{ color: var(--muted); }}
.parties {{ display: flex; gap: 32px; margin: 26px 0 10px; }} .parties > div {{ flex: 1; }}
.label {{ font-size: 11px; letter-spacing: .8px; text-transform: uppercase; color: var(--muted); margin-bottom: 4px; font-weight: 600; }}
.subject {{ font-size: 15px; font-weight: 600; margin: 16px 0 6px; }}
.box {{ margin-top: 14px; padding: 12px 14px; background: var(--soft); border-radius: 8px; }}
.specs span {{ display: inline-block; margin-right: 14px; }} .specs b {{ font-weight: 600; }}
table.items {{ width: 100%; border-collapse: collapse; margin-top: 16px; }}
.items th {{ text-align: left; font-size: 11px; letter-spacing: .6px; text-transform: uppercase; color: var(--muted); padding: 8px; border-bottom: 2px solid var(--line); }}
.items td {{ padding: 9px 8px; border-bottom: 1px solid var(--line); vertical-align: top; }}
.items .sub {{ color: var(--muted); font-size: 12px; margin-top: 2px; }}
.num, .items th.num {{ text-align: right; white-space: nowrap; }}
.bottom {{ display: flex; gap: 28px; margin-top: 14px; align-items: flex-start; }}
.bottom .left {{ flex: 1; }}
.totals {{ width: 340px; border-collapse: collapse; margin-left: auto; }}
.totals td {{ padding: 5px 8px; }} .totals .grand td {{ font-size: 16px; font-weight: 700; border-top: 2px solid var(--ink); padding-top: 8px; }}
.totals .due td {{ font-weight: 700; color: var(--c); }} .totals .paid td {{ color: #2E7D32; }}
.pics {{ display: flex; flex-wrap: wrap; gap: 8px; }} .pics img {{ height: 140px; max-width: 220px; object-fit: cover; border-radius: 6px; border: 1px solid var(--line); }}
.pay {{ display: flex; gap: 18px; align-items: center; }}
.qr {{ width: 120px; height: 120px; object-fit: contain; }} .qrcap {{ font-size: 11px; color: var(--muted); text-align: center; }}
.history {{ width: 100%; border-collapse: collapse; }} .history td {{ padding: 3px 0; border-bottom: 1px dashed var(--line); }}
.sign {{ margin-top: 34px; width: 230px; }} .sign img {{ max-height: 60px; max-width: 200px; display: block; }}
.sign .line {{ border-top: 1px solid var(--ink); margin-top: 4px; padding-top: 4px; color: var(--muted); font-size: 12px; }}
.footer {{ margin-top: 30px; text-align: center; color: var(--muted); }}
.received {{ text-align: center; margin: 26px 0 8px; }} .received .amount {{ font-size: 34px; font-weight: 700; color: var(--c); }}
.watermark {{ position: fixed; top: 38%; left: 0; right: 0; text-align: center; font-size: 110px; font-weight: 800; color: rgba(0,0,0,.05); transform: rotate(-24deg); pointer-events: none; }}

/* Modern: a coloured band across the top, rounded cards. */
body.modern {{ padding-top: 0; }}
.modern .head {{ background: var(--c); color: #fff; margin: 0 -44px; padding: 30px 44px; border-radius: 4px 4px 0 0; }}
.modern .biz .lines, .modern .doc td:first-child {{ color: rgba(255,255,255,.82); }}
.modern .doc .title {{ color: #fff; }}
.modern .stamp {{ background: #fff; }}
.modern .items th {{ background: var(--soft); border-bottom: 0; }} .modern .items th:first-child {{ border-radius: 6px 0 0 6px; }} .modern .items th:last-child {{ border-radius: 0 6px 6px 0; }}
.modern .totals {{ background: var(--soft); border-radius: 8px; }} .modern .totals .grand td {{ border-top-color: var(--c); }}
@media print {{ .modern .head {{ margin: 0; border-radius: 8px; }} }}

/* Classic: a coloured rule under the header. */
.classic .head {{ border-bottom: 3px solid var(--c); padding-bottom: 16px; }}
.classic .items th {{ background: var(--soft); border-bottom: 0; }}

/* Minimal: no fills, fine lines, colour only where it matters. */
.minimal .doc .title {{ color: var(--ink); font-weight: 300; letter-spacing: 4px; font-size: 30px; }}
.minimal .box {{ background: none; border: 1px solid var(--line); }}
.minimal .items th {{ border-bottom: 1px solid var(--ink); }}
.minimal .totals .grand td {{ color: var(--c); border-top-width: 1px; }}

/* Compact: small and tight, good for A5 and receipts. */
body.compact {{ font-size: 11.5px; }} @media screen {{ body.compact {{ padding: 28px; }} }}
.compact .logo {{ max-height: 48px; }} .compact .doc .title {{ font-size: 20px; }}
.compact .parties {{ margin: 14px 0 6px; }} .compact .items td {{ padding: 5px 6px; }} .compact .box {{ padding: 8px 10px; margin-top: 8px; }}
.compact .pics img {{ height: 90px; }}
</style></head><body class=""{template}"">");
        // The watermark is fixed-position, so in print it repeats on each page behind the content.
        if (state == "Void") h.Append(@"<div class=""watermark"">VOID</div>");

        // ---- Business header + the big title on the right.
        h.Append(@"<div class=""head""><div class=""biz"">");
        // The logo appears only when the option is on, the name resolves to a file and that file
        // yields a data URI. If any step gives null, the image is skipped without an error.
        if (o.ShowLogo && Picture(settings.LogoPath) is { } logo && Pictures.DataUri(logo) is { } logoSrc)
            h.Append($@"<img class=""logo"" src=""{logoSrc}"">");
        // The address goes through Lines, so each newline in it becomes a line break after
        // encoding.
        h.Append($@"<div class=""name"">{E(settings.BusinessName)}</div><div class=""lines"">{Lines(settings.Address)}");
        if (!string.IsNullOrWhiteSpace(settings.Phone))     h.Append($"<br>{E(settings.Phone)}");
        if (!string.IsNullOrWhiteSpace(settings.Email))     h.Append($"<br>{E(settings.Email)}");
        if (!string.IsNullOrWhiteSpace(settings.TaxNumber)) h.Append($"<br>TIN: {E(settings.TaxNumber)}");
        h.Append(@"</div></div><div class=""doc"">");
        // The title uses the kind's display name in capitals, for example INVOICE, and the CSS
        // colours it with the chosen colour.
        h.Append($@"<div class=""title"">{doc.KindName.ToUpperInvariant()}</div><table>");
        h.Append($"<tr><td>Number</td><td><b>{E(doc.Number)}</b></td></tr>");
        h.Append($"<tr><td>Date</td><td>{doc.IssuedOn:d MMM yyyy}</td></tr>");
        // Receipts never show a due date. A quotation labels the date "Valid until", and any other
        // kind labels it "Due".
        if (doc.DueOn is { } due && doc.Kind != DocumentKind.Receipt)
            h.Append($"<tr><td>{(doc.Kind == DocumentKind.Quotation ? "Valid until" : "Due")}</td><td>{due:d MMM yyyy}</td></tr>");
        if (doc.Kind == DocumentKind.Receipt && doc.ReceiptMethod is { } how)
            h.Append($"<tr><td>Paid by</td><td>{E(how)}</td></tr>");
        // The order id is an identifier rather than free text, so it is written without encoding.
        if (o.ShowOrderNumber) h.Append($"<tr><td>Order</td><td>#{doc.OrderId}</td></tr>");
        h.Append("</table>");
        // A receipt has no status worth stamping on — paying is the point of it.
        string? stampClass = state switch
        {
            "Paid" or "Accepted"        => "good",
            "Partly paid" or "Deposit paid" => "warn",
            "Void" or "Declined" or "Overdue" or "Expired" => "bad",
            _                           => null,
        };
        // States that map to no class, such as a draft, get no stamp at all.
        if (stampClass is not null && doc.Kind != DocumentKind.Receipt)
            h.Append($@"<div class=""stamp {stampClass}"">{state.ToUpperInvariant()}</div>");
        h.Append("</div></div>");

        // ---- Who it's from / to, and for orders the delivery.
        h.Append(@"<div class=""parties""><div><div class=""label"">");
        // The label div opened just above is left open here and closed by the first append of
        // whichever branch follows, so both branches must keep that leading "</div>".
        h.Append(doc.Kind == DocumentKind.Receipt ? "Received from"
               : doc.Kind == DocumentKind.Quotation ? "Prepared for" : "Bill to");
        if (!string.IsNullOrWhiteSpace(doc.CustomerCompany))
        {
            h.Append($"</div><b>{E(doc.CustomerCompany)}</b>");
            // When a company is billed, the person's name is added as "Attn:" only if it is set
            // and differs from the company name.
            if (!string.IsNullOrWhiteSpace(doc.CustomerName) && doc.CustomerName != doc.CustomerCompany)
                h.Append($"<br>Attn: {E(doc.CustomerName)}");
        }
        else h.Append($"</div><b>{E(doc.CustomerName)}</b>");
        if (!string.IsNullOrWhiteSpace(doc.CustomerAddress)) h.Append($"<br>{Lines(doc.CustomerAddress)}");
        if (o.ShowCustomerPhone && !string.IsNullOrWhiteSpace(doc.CustomerPhone)) h.Append($"<br>{E(doc.CustomerPhone)}");
        if (!string.IsNullOrWhiteSpace(doc.CustomerEmail))   h.Append($"<br>{E(doc.CustomerEmail)}");
        // The contact line is shown only when no company is set and the contact differs from the
        // customer name, so the same text is not printed twice.
        if (!string.IsNullOrWhiteSpace(doc.CustomerContact) && doc.CustomerContact != doc.CustomerName
            && string.IsNullOrWhiteSpace(doc.CustomerCompany))
            h.Append($"<br>{E(doc.CustomerContact)}");
        if (!string.IsNullOrWhiteSpace(doc.CustomerTaxNumber)) h.Append($"<br>TIN: {E(doc.CustomerTaxNumber)}");
        h.Append("</div>");
        // The second column appears only when delivery is enabled in the options, an order is
        // known and the document is not a receipt.
        if (o.ShowDelivery && order is not null && doc.Kind != DocumentKind.Receipt)
        {
            // The label follows the order's delivery flag, and the date and time come from the
            // order's due time.
            h.Append($"<div><div class=\"label\">{(order.IsDelivery ? "Delivery" : "Pick up")}</div>{order.DueAt:dddd d MMMM yyyy}, {Prefs.Time(order.DueAt)}");
            if (order.IsDelivery && !string.IsNullOrWhiteSpace(order.Zone)) h.Append($"<br>{E(order.Zone)}");
            // The delivery address is left out when it is exactly the same text as the billing
            // address already printed on the left.
            if (order.IsDelivery && !string.IsNullOrWhiteSpace(order.DeliveryAddress)
                && order.DeliveryAddress != doc.CustomerAddress)
                h.Append($"<br>{Lines(order.DeliveryAddress)}");
            h.Append("</div>");
        }
        h.Append("</div>");

        // ---- A receipt is short: what was paid, when, and how it was received.
        if (doc.Kind == DocumentKind.Receipt)
        {
            AppendReceipt(h, doc, order);
        }
        else // ---- Quote / invoice body.
        {
            // The local Picture function is passed on, so the body's pictures follow the same
            // full-copy or cached-only choice as the logo and the signature.
            AppendQuoteOrInvoice(h, doc, order, settings, paid, Picture);
        }

        // ---- Footer bits every document shares.
        if (!string.IsNullOrWhiteSpace(doc.Notes))
            h.Append($@"<div class=""box""><div class=""label"">Notes</div>{Lines(doc.Notes)}</div>");
        if (!string.IsNullOrWhiteSpace(doc.Terms))
            h.Append($@"<div class=""box""><div class=""label"">Terms</div>{Lines(doc.Terms)}</div>");
        if (o.ShowSignature)
        {
            h.Append(@"<div class=""sign"">");
            // Without a usable signature picture, a blank 44px block keeps room above the signing
            // line.
            if (Picture(o.SignaturePicture) is { } sig && Pictures.DataUri(sig) is { } sigSrc)
                h.Append($"<img src=\"{sigSrc}\">");
            else h.Append("<div style=\"height:44px\"></div>");
            // The line under the signature defaults to "Authorised signature" when no signer name
            // is set.
            h.Append($"<div class=\"line\">{E(o.SignatureName ?? "Authorised signature")}</div></div>");
        }
        if (!string.IsNullOrWhiteSpace(settings.Footer))
            h.Append($@"<div class=""footer"">{Lines(settings.Footer)}</div>");

        h.Append("</body></html>");
        return h.ToString();
    }

    /// <summary>
    /// Writes the subject, cake details, pictures, priced lines, payment instructions and totals
    /// for any document that is not a receipt. The paid amount comes from the caller so that it
    /// matches the stamp.
    /// </summary>
    private static void AppendQuoteOrInvoice(StringBuilder h, Document doc, Order? order, AppSettings settings,
        decimal paid, Func<string?, string?> Picture)
    {
        DocumentOptions o = settings.Documents;
        bool isInvoice = doc.Kind == DocumentKind.Invoice;
        if (!string.IsNullOrWhiteSpace(doc.Subject)) h.Append($@"<div class=""subject"">{E(doc.Subject)}</div>");

        if (o.ShowCakeDetails && order is not null)
        {
            // Only the cake attributes that have a value become spans. If just Size and Flavour
            // are set, the box shows those two.
            var specs = new[] { ("Size", order.Size), ("Shape", order.Shape), ("Flavour", order.Flavor),
                ("Packaging", order.Packaging), ("Colour", order.Color) }.Where(p => !string.IsNullOrWhiteSpace(p.Item2)).ToList();
            // The Cake box is skipped entirely when there are no attributes and no cake text.
            if (specs.Count > 0 || !string.IsNullOrWhiteSpace(order.CakeText))
            {
                h.Append(@"<div class=""box specs""><div class=""label"">Cake</div>");
                foreach (var (k, v) in specs) h.Append($"<span>{k}: <b>{E(v)}</b></span>");
                if (!string.IsNullOrWhiteSpace(order.CakeText)) h.Append($"<div style=\"margin-top:4px\">Text on cake: <b>{E(Ui.Quoted(order.CakeText))}</b></div>");
                h.Append("</div>");
            }
        }
        // Design and print pictures are left off invoices. Receipts never reach this method.
        if (o.ShowPictures && !isInvoice && order is not null)
        {
            foreach (var (kind, title) in new[] { (ImageKind.Reference, "Design reference"), (ImageKind.Print, "Picture to print on the cake") })
            {
                // The pictures are sorted by when they were added. OfType<string> drops the ones
                // whose file could not be resolved or converted, so a missing picture leaves no
                // broken image.
                var uris = order.Images.Where(i => i.Kind == kind).OrderBy(i => i.AddedAt)
                                 .Select(i => Pictures.SmallDataUri(Picture(i.FileName), 600)).OfType<string>().ToList();
                // A group with no usable picture gets no heading either.
                if (uris.Count == 0) continue;
                h.Append($@"<div class=""label"" style=""margin-top:14px"">{title}</div><div class=""pics"">");
                foreach (string uri in uris) h.Append($"<img src=\"{uri}\">");
                h.Append("</div>");
            }
        }

        // ---- The priced lines and the totals.
        bool anyDiscount = doc.Lines.Any(l => l.Discount != 0);
        // The Discount column exists only if at least one line has a non-zero discount. In that
        // case every row below adds a cell, which stays empty for undiscounted lines, so the
        // columns stay aligned.
        h.Append(@"<table class=""items""><tr><th>Item</th><th class=""num"">Qty</th><th class=""num"">Price</th>");
        if (anyDiscount) h.Append(@"<th class=""num"">Discount</th>");
        h.Append(@"<th class=""num"">Amount</th></tr>");
        foreach (OrderItem line in doc.Lines)
        {
            h.Append($"<tr><td>{E(line.Description)}");
            if (!string.IsNullOrWhiteSpace(line.Details)) h.Append($@"<div class=""sub"">{Lines(line.Details)}</div>");
            // Quantity prints with up to two decimals and no trailing zeros, so 2 shows as "2" and
            // 1.5 as "1.5".
            h.Append($"</td><td class=\"num\">{line.Quantity:0.##}</td><td class=\"num\">{Ui.Money(line.UnitPrice)}</td>");
            if (anyDiscount) h.Append($"<td class=\"num\">{(line.Discount == 0 ? "" : "−" + Ui.Money(line.Discount))}</td>");
            h.Append($"<td class=\"num\">{Ui.Money(line.Amount)}</td></tr>");
        }
        h.Append("</table>");

        h.Append(@"<div class=""bottom""><div class=""left"">");
        // For an invoice, the amount owed is the total minus what has been paid. A quotation is
        // owed in full. For example, with a total of 100 and 100 paid, the owed amount is 0 and no
        // payment instructions appear.
        decimal owing = isInvoice ? doc.Total - paid : doc.Total;
        if (owing > 0 && doc.Status != DocumentStatus.Void)
        {
            // The QR code needs the option on, a resolvable file and a data URI. If it fails, only
            // the bank details may show.
            string? qr = o.ShowQr && Picture(o.QrPicture) is { } qrFile ? Pictures.DataUri(qrFile) : null;
            string? bank = o.ShowBankDetails && !string.IsNullOrWhiteSpace(settings.BankDetails) ? settings.BankDetails : null;
            // If neither the QR code nor the bank details is available, the "How to pay" heading
            // is not written.
            if (qr is not null || bank is not null)
            {
                h.Append(@"<div class=""label"">How to pay</div><div class=""pay"">");
                if (qr is not null) h.Append($"<div><img class=\"qr\" src=\"{qr}\"><div class=\"qrcap\">{E(o.QrCaption)}</div></div>");
                if (bank is not null) h.Append($"<div>{Lines(bank)}</div>");
                h.Append("</div>");
            }
        }
        // Payments already received on an invoice are listed, so the customer can see
        // how the remaining balance was worked out.
        if (isInvoice && o.ShowPaymentHistory && order is not null && order.Payments.Count > 0)
        {
            h.Append(@"<div class=""label"" style=""margin-top:14px"">Payments received</div><table class=""history"">");
            // Payments are listed by date, oldest first, with their converted-currency text in
            // brackets when present.
            foreach (Payment p in order.Payments.OrderBy(p => p.PaidOn))
                h.Append($"<tr><td>{p.PaidOn:d MMM yyyy}</td><td>{p.Method}</td><td class=\"num\">{Ui.Money(p.Amount)}{(p.UsdText is null ? "" : " (" + p.UsdText + ")")}</td></tr>");
            h.Append("</table>");
        }
        // This closes the left column opened at the start of the bottom block, and the totals
        // table sits to its right.
        h.Append(@"</div><table class=""totals"">");
        h.Append($"<tr><td>Subtotal</td><td class=\"num\">{Ui.Money(doc.Subtotal)}</td></tr>");
        if (doc.DeliveryFee != 0) h.Append($"<tr><td>Delivery</td><td class=\"num\">{Ui.Money(doc.DeliveryFee)}</td></tr>");
        if (doc.Discount != 0) h.Append($"<tr><td>Discount</td><td class=\"num\">−{Ui.Money(doc.Discount)}</td></tr>");
        h.Append($"<tr class=\"grand\"><td>Total</td><td class=\"num\">{Ui.Money(doc.Total)}</td></tr>");
        if (isInvoice)
        {
            // Worked example: total 200, deposit 50 and paid 20 give "Deposit due now" 30 and a
            // balance on delivery or pick-up of 150. With 60 paid, the deposit is met and the row
            // reads "Balance due 140". With 200 or more paid, the row reads "PAID IN FULL".
            if (paid > 0) h.Append($"<tr class=\"paid\"><td>Paid</td><td class=\"num\">−{Ui.Money(paid)}</td></tr>");
            decimal balance = doc.Total - paid;
            if (balance <= 0) h.Append(@"<tr class=""paid""><td colspan=""2"" class=""num""><b>PAID IN FULL — thank you!</b></td></tr>");
            else if (doc.DepositAmount is { } dep && paid < dep)
            {
                h.Append($"<tr class=\"due\"><td>Deposit due now ({doc.DepositPercent:0.##}%)</td><td class=\"num\">{Ui.Money(dep - paid)}</td></tr>");
                h.Append($"<tr><td>Balance on {(order?.IsDelivery == true ? "delivery" : "pick-up")}</td><td class=\"num\">{Ui.Money(doc.Total - dep)}</td></tr>");
            }
            else h.Append($"<tr class=\"due\"><td>Balance due</td><td class=\"num\">{Ui.Money(balance)}</td></tr>");
        }
        else if (doc.DepositAmount is { } dep)
        {
            // A quotation shows the whole deposit needed to confirm, because nothing has been paid
            // against a quote.
            h.Append($"<tr class=\"due\"><td>Deposit to confirm ({doc.DepositPercent:0.##}%)</td><td class=\"num\">{Ui.Money(dep)}</td></tr>");
        }
        // This closes both the totals table and the bottom block opened before the payment
        // instructions.
        h.Append("</table></div>");
    }

    /// <summary>A receipt: one payment, the order it was against, what's left.</summary>
    private static void AppendReceipt(StringBuilder h, Document doc, Order? order)
    {
        // The large figure is the amount stored on the receipt itself, not one read from the
        // order's payments.
        h.Append($@"<div class=""received""><div class=""label"">Amount received</div><div class=""amount"">{Ui.Money(doc.ReceiptAmount)}</div>");
        // The converted-currency line shows only when the order has a payment with this receipt's
        // payment id that carries that text.
        if (order?.Payments.FirstOrDefault(p => p.Id == doc.PaymentId)?.UsdText is { } usd)
            h.Append($"<div>Paid as {usd}</div>");
        h.Append($"<div>{doc.IssuedOn:dddd d MMMM yyyy}{(doc.ReceiptMethod is null ? "" : " · " + E(doc.ReceiptMethod))}</div></div>");
        if (!string.IsNullOrWhiteSpace(doc.Subject)) h.Append($@"<div class=""box""><div class=""label"">For</div>{E(doc.Subject)}</div>");
        // Without an order, the receipt ends after the amount, the date and the subject, with no
        // running totals.
        if (order is null) return;
        // What was paid up to and including this one — computed rather than counted
        // from the payment id, so it still reads right if payments are edited later.
        decimal already = order.Payments.Where(p => p.PaidOn < doc.IssuedOn
                || (p.PaidOn == doc.IssuedOn && p.Id <= (doc.PaymentId ?? int.MaxValue)))
            .Sum(p => p.IsRefund ? -p.Amount : p.Amount);
        // Payments dated before the receipt count, and so do those on the same date whose id is at
        // most the receipt's payment id. A receipt with no payment id counts every payment on that
        // date. Refunds subtract: 80 and 40 paid with a 20 refund gives 100 paid so far.
        h.Append(@"<table class=""totals"" style=""margin-top:16px"">");
        h.Append($"<tr><td>Order total</td><td class=\"num\">{Ui.Money(order.Total)}</td></tr>");
        h.Append($"<tr class=\"paid\"><td>Paid so far</td><td class=\"num\">{Ui.Money(already)}</td></tr>");
        // When what has been paid reaches or passes the order total, a single PAID IN FULL row
        // replaces the remaining balance.
        h.Append(order.Total - already <= 0 ? @"<tr class=""grand""><td colspan=""2"" class=""num"">PAID IN FULL</td></tr>"
            : $@"<tr class=""grand""><td>Balance remaining</td><td class=""num"">{Ui.Money(order.Total - already)}</td></tr>");
        h.Append("</table>");
    }

    // WebUtility.HtmlEncode rather than HttpUtility — the
    // WPF project never references System.Web, so the bare name doesn't resolve.
    static string E(string? text) => System.Net.WebUtility.HtmlEncode(text ?? "");
    /// <summary>
    /// The text is encoded before each newline becomes "&lt;br&gt;". Doing it the other way round
    /// would escape the break tags themselves.
    /// </summary>
    static string Lines(string? text) => E(text).Replace("\n", "<br>");

    // --------------------------------------------------------------------- message text

    /// <summary>The message to send with a shared document, with the placeholders filled in.</summary>
    public static string ShareMessage(Document doc, Order? order, AppSettings settings)
    {
        DocumentOptions o = settings.Documents;
        // Any kind other than a quotation or an invoice uses the receipt template.
        string tpl = doc.Kind switch
        {
            DocumentKind.Quotation   => o.ShareQuote,
            DocumentKind.Invoice => o.ShareInvoice,
            _                    => o.ShareReceipt,
        };
        decimal paid = order?.Paid ?? 0;
        // What is still owed to us: the deposit if any is outstanding, else the balance.
        decimal due = doc.Kind == DocumentKind.Invoice
            ? (doc.DepositAmount is { } dep && paid < dep ? dep - paid : Math.Max(doc.Total - paid, 0))
            : doc.Total;
        // Only the first space-separated word of the customer name is used. A name with no words
        // falls back to itself, and an empty name falls back to the company name, or to an empty
        // string.
        string firstName = doc.CustomerName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? doc.CustomerName;
        if (firstName.Length == 0) firstName = doc.CustomerCompany ?? "";
        // Each placeholder is replaced everywhere it appears. Placeholders missing from the
        // template are simply not used.
        return tpl.Replace("{name}", firstName)
                  .Replace("{number}", doc.Number)
                  .Replace("{total}", Ui.Money(doc.Total))
                  .Replace("{due}", Ui.Money(due))
                  .Replace("{business}", settings.BusinessName);
    }
}
