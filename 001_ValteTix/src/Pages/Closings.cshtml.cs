/*
 * Turns a closing snapshot and the underlying store data into report content for a period. The
 * summary, invoice, payment and month-row builders produce figures with sign and status already
 * settled, and the CSV, HTML and PDF builders only read those snapshot values. Cancelled invoices
 * are kept in separate rows with negated amounts, so sales figures count only uncancelled
 * invoices. The PDF path renders the HTML first, writes it to a uniquely named temporary file,
 * reads the bytes back and then deletes the file.
 */
using System.Globalization;
using System.Text;
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

public sealed partial class ClosingsModel : PageModel
{
    /// <summary>
    /// Totals are those of the uncancelled invoices: a cancelled invoice is already left out of
    /// them, so its cancellation row is not subtracted a second time. StornoNet, StornoVat and
    /// StornoGross hold the cancellation sums as positive magnitudes.
    /// </summary>
    private static ClosingSummary BuildSummary(ClosingSnapshot snapshot)
    {
        return new ClosingSummary
        {
            InvoiceCount = snapshot.Invoices.Count,
            PaidInvoiceCount = snapshot.Invoices.Count(x => x.Open <= 0M),
            OpenInvoiceCount = snapshot.Invoices.Count(x => x.Open > 0M),
            PaymentCount = snapshot.Payments.Count,
            StornoCount = snapshot.Cancellations.Count,
            InvoiceNet = snapshot.Invoices.Sum(x => x.Net),
            InvoiceVat = snapshot.Invoices.Sum(x => x.Vat),
            InvoiceGross = snapshot.Invoices.Sum(x => x.Gross),
            StornoNet = Math.Abs(snapshot.Cancellations.Sum(x => x.Net)),
            StornoVat = Math.Abs(snapshot.Cancellations.Sum(x => x.Vat)),
            StornoGross = Math.Abs(snapshot.Cancellations.Sum(x => x.Gross)),
            NetTotal = snapshot.Invoices.Sum(x => x.Net),
            VatTotal = snapshot.Invoices.Sum(x => x.Vat),
            GrossTotal = snapshot.Invoices.Sum(x => x.Gross),
            PaymentTotal = snapshot.Payments.Sum(x => x.Amount),
            OpenTotal = snapshot.OpenItems.Sum(x => x.Open)
        };
    }

    /// <summary>
    /// Builds one report row for an invoice document, signed and labelled as either a normal
    /// invoice or a cancellation, with paid and open amounts taken from the store.
    /// </summary>
    private static ClosingInvoiceRow BuildInvoiceRow(EvtetecData data, Document document, bool cancellation)
    {
        var tenant = EvtetecStore.FindTenant(data, document.TenantId);
        // The company-wide small-business setting applies when no tenant is found for the
        // document; this flag decides how CalculateTotals splits net and VAT.
        var smallBusinessMode = tenant?.SmallBusinessMode ?? data.Company.SmallBusinessMode;
        var totals = EvtetecStore.CalculateTotals(document, smallBusinessMode);
        // Cancellation rows get every amount negated and have paid and open forced to zero.
        // Example: a cancelled invoice of 119.00 gross becomes -119.00.
        var sign = cancellation ? -1M : 1M;
        var customer = data.Customers.FirstOrDefault(x => x.Id == document.CustomerId);
        // Paid and open are computed for both kinds of row, but cancellation rows discard them
        // below.
        var paid = EvtetecStore.PaidTotal(data, document.Id);
        var open = EvtetecStore.OpenAmount(data, document);
        return new ClosingInvoiceRow
        {
            DocumentId = document.Id,
            Date = document.Date,
            DueDate = document.DueDate,
            Number = document.Number,
            CustomerName = customer?.Name ?? "Ohne Kunde",
            Status = cancellation ? "Storniert" : InvoiceStatus(document, paid, open),
            Net = totals.Item1 * sign,
            Vat = totals.Item2 * sign,
            Gross = totals.Gross * sign,
            Paid = cancellation ? 0M : paid,
            Open = cancellation ? 0M : open,
            Type = cancellation ? "Stornorechnung" : "Rechnung"
        };
    }

    /// <summary>
    /// The document is dereferenced without a null check, so the caller must pass the invoice the
    /// payment belongs to.
    /// </summary>
    private static ClosingPaymentRow BuildPaymentRow(EvtetecData data, Payment payment, Document document)
    {
        var customer = data.Customers.FirstOrDefault(x => x.Id == document.CustomerId);
        return new ClosingPaymentRow
        {
            PaymentId = payment.Id,
            DocumentId = document.Id,
            PaymentDate = payment.Date,
            InvoiceDate = document.Date,
            InvoiceNumber = document.Number,
            CustomerName = customer?.Name ?? "Ohne Kunde",
            Method = payment.Method,
            Account = payment.Account,
            Amount = payment.Amount,
            Note = payment.Note
        };
    }

    /// <summary>
    /// Produces exactly twelve rows for the given calendar year, each aggregating invoices by
    /// invoice date and payments by payment date; a null tenantId includes every tenant.
    /// </summary>
    private static List<ClosingMonthRow> BuildMonthRows(EvtetecData data, Guid? tenantId, int year)
    {
        var result = new List<ClosingMonthRow>();
        // German culture supplies the month labels, so month 3 becomes "März".
        var culture = CultureInfo.GetCultureInfo("de-DE");
        for (var month = 1; month <= 12; month++)
        {
            var from = new DateOnly(year, month, 1);
            // The month's last day comes from stepping to the first of the next month and back one
            // day, so a February in a leap year ends on day 29 and the upper bound stays
            // inclusive.
            var to = from.AddMonths(1).AddDays(-1);
            var documents = data.Documents
                .Where(x => x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase))
                .Where(x => tenantId == null || x.TenantId == tenantId)
                .Where(x => x.Date >= from && x.Date <= to)
                .ToList();
            var invoices = documents
                .Where(x => !EvtetecStore.IsCanceledDocument(x))
                .Select(x => BuildInvoiceRow(data, x, false))
                .ToList();
            // Cancellation rows are built with the cancellation flag, so their gross is negative
            // and is turned back into a positive StornoGross below.
            var cancellations = documents
                .Where(EvtetecStore.IsCanceledDocument)
                .Select(x => BuildInvoiceRow(data, x, true))
                .ToList();
            // Payments are matched to their document by a linear search per payment. Payments
            // without a document, for another tenant, or for a non-invoice document are dropped,
            // so a payment in this month for an invoice dated in an earlier month still counts
            // here.
            var payments = data.Payments
                .Select(x => new { Payment = x, Document = data.Documents.FirstOrDefault(d => d.Id == x.DocumentId) })
                .Where(x => x.Document != null && (tenantId == null || x.Document.TenantId == tenantId))
                .Where(x => x.Document!.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase))
                .Where(x => x.Payment.Date >= from && x.Payment.Date <= to)
                .Sum(x => x.Payment.Amount);

            // Net, VAT, gross, open and InvoiceCount count only non-cancelled invoices; the
            // cancellations show in StornoGross.
            result.Add(new ClosingMonthRow
            {
                Month = month,
                Label = culture.DateTimeFormat.GetMonthName(month),
                InvoiceCount = invoices.Count,
                Net = invoices.Sum(x => x.Net),
                Vat = invoices.Sum(x => x.Vat),
                Gross = invoices.Sum(x => x.Gross),
                Payments = payments,
                Open = invoices.Sum(x => x.Open),
                StornoGross = Math.Abs(cancellations.Sum(x => x.Gross))
            });
        }

        // The result is ordered January to December, including months with no activity, whose sums
        // are zero.
        return result;
    }
    /// <summary>
    /// Writes a semicolon-separated export in which every line has the fourteen header columns,
    /// with blanks or zeros filling the columns a section does not use.
    /// </summary>
    private static string BuildClosingCsv(ClosingSnapshot snapshot)
    {
        var csv = new StringBuilder();
        csv.AppendLine("Bereich;Datum;Belegnummer;Kunde/Quelle;Status;Netto;MwSt;Brutto;Bezahlt;Offen;Zahlungsdatum;Zahlart;Zahlbetrag;Hinweis");
        // The summary line reuses columns: Datum holds the period start, Belegnummer holds the
        // title, Kunde/Quelle holds the tenant name, and the note column holds the small-business
        // text only when that mode is on.
        csv.AppendLine(CsvLine("Zusammenfassung", snapshot.From.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE")), snapshot.Title, snapshot.TenantName, snapshot.Status, snapshot.Summary.NetTotal, snapshot.Summary.VatTotal, snapshot.Summary.GrossTotal, snapshot.Summary.PaymentTotal, snapshot.Summary.OpenTotal, "", "", 0M, snapshot.SmallBusinessMode ? snapshot.SmallBusinessNote : ""));
        foreach (var row in snapshot.Invoices)
        {
            csv.AppendLine(CsvLine("Rechnung", FormatDate(row.Date), row.Number, row.CustomerName, row.Status, row.Net, row.Vat, row.Gross, row.Paid, row.Open, "", "", 0M, ""));
        }
        foreach (var row in snapshot.Cancellations)
        {
            // Amounts here are already negative from BuildInvoiceRow; paid and open are written as
            // zero again to match those rows.
            csv.AppendLine(CsvLine("Storno", FormatDate(row.Date), row.Number, row.CustomerName, row.Status, row.Net, row.Vat, row.Gross, 0M, 0M, "", "", 0M, "mindert Umsatz"));
        }
        foreach (var payment in snapshot.Payments)
        {
            // Payment lines leave the invoice amount columns at zero and put the payment date,
            // method and amount in the trailing columns, so summing Netto or Brutto over the file
            // does not double-count payments.
            csv.AppendLine(CsvLine("Zahlungseingang", FormatDate(payment.InvoiceDate), payment.InvoiceNumber, payment.CustomerName, "", 0M, 0M, 0M, 0M, 0M, FormatDate(payment.PaymentDate), payment.Method, payment.Amount, payment.Note));
        }
        foreach (var row in snapshot.OpenItems)
        {
            // Open-item lines carry their due date in the note column, prefixed with "Fällig".
            csv.AppendLine(CsvLine("Offener Posten", FormatDate(row.Date), row.Number, row.CustomerName, row.Status, row.Net, row.Vat, row.Gross, row.Paid, row.Open, "", "", 0M, "Fällig " + FormatDate(row.DueDate)));
        }
        return csv.ToString();
    }

    /// <summary>
    /// Builds a self-contained, printable A4 document with inline styles. Text values from the
    /// snapshot go through EscapeHtml, while counts and formatted money values are concatenated
    /// directly.
    /// </summary>
    private static string BuildClosingHtml(ClosingSnapshot snapshot)
    {
        var html = new StringBuilder();
        html.AppendLine("<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>" + EscapeHtml(snapshot.Title) + "</title>");
        html.AppendLine("<style>");
        html.AppendLine("@page { size: A4; margin: 14mm 12mm 16mm; }");
        html.AppendLine("body { font-family: Arial, Helvetica, sans-serif; color:#17212b; font-size: 10.5pt; line-height:1.35; }");
        html.AppendLine("h1 { font-size: 22pt; margin: 0 0 6mm; }");
        html.AppendLine("h2 { font-size: 13pt; margin: 8mm 0 2mm; }");
        html.AppendLine(".head { display:flex; justify-content:space-between; gap:14mm; border-bottom:2px solid #245e83; padding-bottom:5mm; margin-bottom:6mm; }");
        html.AppendLine(".company { font-size: 11pt; }");
        html.AppendLine(".meta { text-align:right; color:#526071; }");
        html.AppendLine(".summary { display:grid; grid-template-columns: repeat(3, 1fr); gap:2.5mm; margin:5mm 0; }");
        html.AppendLine(".summary div { border:1px solid #d9e1e8; padding:2.5mm; min-height:13mm; }");
        html.AppendLine(".summary span { display:block; color:#617084; font-size:8pt; text-transform:uppercase; }");
        html.AppendLine(".summary strong { display:block; margin-top:1mm; font-size:11pt; }");
        html.AppendLine(".note { border-left:3px solid #245e83; background:#eef4fb; padding:2.5mm 3mm; margin:4mm 0; }");
        html.AppendLine("table { width:100%; border-collapse:collapse; margin-top:2mm; page-break-inside:auto; }");
        // Rendering the header as a header group repeats column titles on every printed page, and
        // rows below avoid splitting across pages.
        html.AppendLine("thead { display:table-header-group; }");
        html.AppendLine("tr { page-break-inside:avoid; }");
        html.AppendLine("th { text-align:left; color:#3d4a5c; border-bottom:1px solid #b8c6d4; font-size:8pt; text-transform:uppercase; }");
        html.AppendLine("td { border-bottom:1px solid #edf0f4; padding:1.6mm 1mm; vertical-align:top; }");
        html.AppendLine(".right { text-align:right; white-space:nowrap; }");
        html.AppendLine(".muted { color:#617084; }");
        html.AppendLine("</style>");
        html.AppendLine("</head><body>");
        html.AppendLine("<div class=\"head\"><div class=\"company\"><strong>" + EscapeHtml(snapshot.TenantName) + "</strong><br>A4W Auftrag4Works</div><div class=\"meta\">Erstellt am " + EscapeHtml(snapshot.CreatedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE"))) + "<br>Version " + snapshot.Version + "<br>Status " + EscapeHtml(StatusLabel(snapshot)) + "</div></div>");
        html.AppendLine("<h1>" + EscapeHtml(snapshot.Title) + "</h1>");
        html.AppendLine("<div class=\"muted\">Zeitraum: " + FormatDate(snapshot.From) + " bis " + FormatDate(snapshot.To) + "</div>");
        html.AppendLine("<div class=\"summary\">");
        SummaryBox(html, "Rechnungen", snapshot.Summary.InvoiceCount.ToString(CultureInfo.InvariantCulture));
        SummaryBox(html, "Summe Rechnungen", Money(snapshot, snapshot.Summary.InvoiceGross));
        SummaryBox(html, "Zahlungseingänge", Money(snapshot, snapshot.Summary.PaymentTotal));
        SummaryBox(html, "Offene Beträge", Money(snapshot, snapshot.Summary.OpenTotal));
        // StornoGross is stored as a positive magnitude, so it is negated here to show
        // cancellations as a reduction, for example 119.00 shown as -119.00.
        SummaryBox(html, "Stornos / Korrekturen", Money(snapshot, -snapshot.Summary.StornoGross));
        SummaryBox(html, "Brutto / Gesamt", Money(snapshot, snapshot.Summary.GrossTotal));
        SummaryBox(html, "Netto", Money(snapshot, snapshot.Summary.NetTotal));
        SummaryBox(html, "MwSt.", Money(snapshot, snapshot.Summary.VatTotal));
        SummaryBox(html, "Bezahlte / offene Rechnungen", snapshot.Summary.PaidInvoiceCount + " / " + snapshot.Summary.OpenInvoiceCount);
        html.AppendLine("</div>");
        if (snapshot.SmallBusinessMode)
        {
            html.AppendLine("<div class=\"note\">Kleinunternehmerregelung aktiv: " + EscapeHtml(snapshot.SmallBusinessNote) + "</div>");
        }
        // The delivery-note hint appears only when the count is positive, since such documents are
        // not part of the sales figures.
        if (snapshot.DeliveryHintCount > 0)
        {
            html.AppendLine("<div class=\"note\">" + snapshot.DeliveryHintCount + " Lieferschein(e) im Zeitraum sind nicht als Umsatz enthalten.</div>");
        }
        // The month table is left out entirely when the snapshot holds no month rows, for example
        // a closing not built from BuildMonthRows.
        if (snapshot.Months.Count > 0)
        {
            html.AppendLine("<h2>Monatsübersicht</h2>");
            html.AppendLine("<table><thead><tr><th>Monat</th><th class=\"right\">Rechnungen</th><th class=\"right\">Netto</th><th class=\"right\">MwSt.</th><th class=\"right\">Brutto</th><th class=\"right\">Zahlungen</th><th class=\"right\">Offen</th></tr></thead><tbody>");
            foreach (var row in snapshot.Months)
            {
                html.AppendLine("<tr><td>" + EscapeHtml(row.Label) + "</td><td class=\"right\">" + row.InvoiceCount + "</td><td class=\"right\">" + Money(snapshot, row.Net) + "</td><td class=\"right\">" + Money(snapshot, row.Vat) + "</td><td class=\"right\">" + Money(snapshot, row.Gross) + "</td><td class=\"right\">" + Money(snapshot, row.Payments) + "</td><td class=\"right\">" + Money(snapshot, row.Open) + "</td></tr>");
            }
            html.AppendLine("</tbody></table>");
        }
        AppendInvoiceHtml(html, snapshot, "Enthaltene Rechnungen", snapshot.Invoices);
        AppendPaymentHtml(html, snapshot, "Zahlungseingänge", snapshot.Payments);
        AppendInvoiceHtml(html, snapshot, "Offene Posten", snapshot.OpenItems);
        AppendInvoiceHtml(html, snapshot, "Stornos / Stornorechnungen", snapshot.Cancellations);
        html.AppendLine("</body></html>");
        return html.ToString();
    }

    /// <summary>
    /// Returns false with the renderer's message when rendering fails, leaving pdfBytes empty;
    /// exceptions from reading the file are not caught here.
    /// </summary>
    private static bool TryBuildClosingPdf(ClosingSnapshot snapshot, out byte[] pdfBytes, out string message)
    {
        // Both out values are set first so every return path leaves them defined.
        pdfBytes = [];
        message = "";
        var html = BuildClosingHtml(snapshot);
        var tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "A4W-Auftrag4Works-Closings");
        // CreateDirectory does nothing when the folder already exists, so repeated calls share one
        // temporary folder.
        Directory.CreateDirectory(tempDir);
        // A new GUID in "N" format gives a 32-character hex name, so concurrent exports do not
        // overwrite each other's file.
        var pdfPath = System.IO.Path.Combine(tempDir, Guid.NewGuid().ToString("N")) + ".pdf";

        if (!TryRenderHtmlPdf(html, pdfPath, out message))
        {
            // A partly written file may remain after a failed render, so it is removed before
            // returning.
            TryDelete(pdfPath);
            return false;
        }

        try
        {
            pdfBytes = System.IO.File.ReadAllBytes(pdfPath);
            return true;
        }
        finally
        {
            // The finally block deletes the temporary PDF both after a successful read and when
            // ReadAllBytes throws, so no report file is left behind.
            TryDelete(pdfPath);
        }
    }
}
