/*
 * Document rules shared by the pages. The static helpers work on an already loaded EvtetecData,
 * while the instance methods load the data set, change it and save it again. Tenant settings come
 * first and company settings fill in when the tenant is not found, which decides small-business
 * mode, currency, sender and bank details. Archiving chains BuildDocumentHtml, which uses
 * CalculateTotals and Money, into an HTML file or TryRenderHtmlPdf. Reminders chain OpenAmount,
 * which uses CalculateTotals and PaidTotal, into NextDocumentNumber and record the result on both
 * documents.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using ValteTix.Models;

namespace ValteTix.Services;

/// <summary>
/// Document rules the pages share: totals, payments, names, archive files and reminders.
/// </summary>
public sealed partial class EvtetecStore
{
    /// <summary>
    /// German culture for dates and amounts, e.g. 1234.5 with "N2" gives "1.234,50".
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Compared case-insensitively by OutputDocumentType; Arbeitseinsatz has no prefix of its own
    /// in NextDocumentNumber and falls to "BL".
    /// </summary>
    private static readonly string[] KnownDocumentTypes =
    [
        "Angebot", "Auftrag", "Lieferschein", "Rechnung", "Stornorechnung", "Gutschrift", "Zahlungserinnerung",
        "Mahnung 1", "Mahnung 2", "Zahlungsbestätigung", "Retourenschein", "Arbeitseinsatz"
    ];

    /// <summary>
    /// Net, VAT and gross of a document; in small-business mode no VAT is charged.
    /// </summary>
    public static (decimal Net, decimal Vat, decimal Gross) CalculateTotals(Document document, bool smallBusinessMode)
    {
        // The sums are not rounded here; OpenAmount rounds its result.
        var net = document.Items.Sum(x => x.NetTotal);
        var vat = smallBusinessMode ? 0m : document.Items.Sum(x => x.VatTotal);
        return (net, vat, net + vat);
    }

    /// <summary>
    /// Midpoints round away from zero: 2.345 gives 2.35 and -2.345 gives -2.35, where banker's
    /// rounding would give 2.34.
    /// </summary>
    public static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Adds every payment for the id; a document without payments gives 0.
    /// </summary>
    public static decimal PaidTotal(EvtetecData data, Guid documentId)
        => data.Payments.Where(x => x.DocumentId == documentId).Sum(x => x.Amount);

    /// <summary>
    /// Gross less all payments; a cancelled document has nothing open.
    /// </summary>
    public static decimal OpenAmount(EvtetecData data, Document document)
    {
        if (IsCanceledDocument(document)) return 0m;
        // The document's tenant decides small-business mode; if the tenant is not found, the
        // company setting applies.
        var gross = CalculateTotals(document, FindTenant(data, document.TenantId)?.SmallBusinessMode ?? data.Company.SmallBusinessMode).Gross;
        // For a gross of 119.00 with 50.00 paid this gives 69.00; an overpayment gives a negative
        // amount.
        return RoundMoney(gross - PaidTotal(data, document.Id));
    }

    /// <summary>
    /// The status is compared ignoring case, so "storniert" also counts.
    /// </summary>
    public static bool IsCanceledDocument(Document document)
        => document.Status.Equals("Storniert", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Due only once the due date lies before today, so an invoice due today is not yet due.
    /// </summary>
    public static bool IsInvoicePaymentDue(Document document)
        => document.DueDate < DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// CreatePaymentReminder throws this text as its message, so the page can show it as a
    /// confirmation question.
    /// </summary>
    public static string ReminderBeforeDueConfirmMessage(Document document)
        => $"{OutputDocumentType(document)} {document.Number} ist erst am {document.DueDate.ToString("dd.MM.yyyy", De)} fällig. Trotzdem eine Zahlungserinnerung erstellen?";

    /// <summary>
    /// The type as it is shown: a known type in its proper spelling, any other type as stored.
    /// </summary>
    public static string OutputDocumentType(Document document)
        => KnownDocumentTypes.FirstOrDefault(x => x.Equals(document.Type.Trim(), StringComparison.OrdinalIgnoreCase)) ?? document.Type;

    /// <summary>
    /// An unknown or null id gives an empty name.
    /// </summary>
    public static string EmployeeName(EvtetecData data, Guid? employeeId)
        => data.Employees.FirstOrDefault(x => x.Id == employeeId)?.Name ?? "";

    /// <summary>
    /// Falls back to the company name when the tenant is not found.
    /// </summary>
    public static string TenantName(EvtetecData data, Guid? tenantId)
        => FindTenant(data, tenantId)?.Name ?? data.Company.Name;

    public static string CurrentTenantName(EvtetecData data, HttpRequest request)
        => TenantName(data, CurrentTenantId(data, request));

    /// <summary>The tenant's currency, else the company's, else EUR; the data keeps no symbol, so Symbol is empty.</summary>
    public static (string Code, string Symbol) CurrencyFor(EvtetecData data, Guid? tenantId)
    {
        // A tenant currency that is null or blank defers to the company's.
        var code = FindTenant(data, tenantId)?.CurrencyCode;
        if (string.IsNullOrWhiteSpace(code)) code = data.Company.CurrencyCode;
        // Trimmed and upper-cased, e.g. " chf " gives "CHF"; if both are blank the result is
        // "EUR".
        return (string.IsNullOrWhiteSpace(code) ? "EUR" : code.Trim().ToUpperInvariant(), "");
    }

    public static string Money(EvtetecData data, decimal amount, Guid? tenantId)
    {
        var code = CurrencyFor(data, tenantId).Code;
        // EUR is shown as the euro sign and any other code as text, e.g. 1234.5 gives "1.234,50 €"
        // or "1.234,50 CHF".
        return amount.ToString("N2", De) + " " + (code == "EUR" ? "€" : code);
    }

    /// <summary>
    /// An employee without a tenant of their own works in every tenant; others only in theirs.
    /// </summary>
    public static bool EmployeeCanAccessTenant(EvtetecData data, Guid? employeeId, Guid? tenantId)
    {
        var employee = data.Employees.FirstOrDefault(x => x.Id == employeeId);
        // A null or unknown employee id finds no employee and is denied.
        return employee is not null && (employee.TenantId is null || employee.TenantId == tenantId);
    }

    /// <summary>
    /// The next number of a document type: its prefix, the year and a running counter, e.g. RE-2026-0003.
    /// </summary>
    public static string NextDocumentNumber(EvtetecData data, string type, DateOnly date)
    {
        // The known spelling selects the prefix, e.g. "rechnung" in 2026 gives "RE-2026-"; types
        // without a case here, Arbeitseinsatz included, use "BL". Because the year is part of the
        // prefix, the counter starts again each year.
        var prefix = OutputDocumentType(new Document { Type = type }) switch
        {
            "Angebot" => "AN", "Auftrag" => "AB", "Lieferschein" => "LS", "Rechnung" => "RE", "Stornorechnung" => "ST",
            "Gutschrift" => "GS", "Zahlungserinnerung" => "ZE", "Mahnung 1" => "M1", "Mahnung 2" => "M2",
            "Zahlungsbestätigung" => "ZB", "Retourenschein" => "RS", _ => "BL"
        } + "-" + date.Year + "-";
        // Scans documents of every tenant with the same prefix. A suffix that is not a whole
        // number, such as "0003a", counts as 0. For "RE-2026-0003" the last value is 3, and with
        // no match it is 0.
        var last = data.Documents
            .Where(x => x.Number.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(x => int.TryParse(x.Number[prefix.Length..], out var n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max();
        // Padded to at least four digits, so 4 gives "RE-2026-0004"; beyond 9999 the number simply
        // gets longer.
        return prefix + (last + 1).ToString("0000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The printable page of a document: sender, customer, positions, totals, terms and bank.
    /// </summary>
    public static string BuildDocumentHtml(EvtetecData data, Document document)
    {
        // Every value taken from the data goes through H, so its text cannot add markup to the
        // page.
        static string H(string? value) => WebUtility.HtmlEncode(value ?? "");
        var tenant = FindTenant(data, document.TenantId);
        // A document whose customer is missing still renders, with empty address fields.
        var customer = data.Customers.FirstOrDefault(x => x.Id == document.CustomerId) ?? new Customer();
        var small = tenant?.SmallBusinessMode ?? data.Company.SmallBusinessMode;
        var totals = CalculateTotals(document, small);
        string M(decimal value) => Money(data, value, document.TenantId);
        // The sender line uses the tenant's address when the tenant exists, otherwise the
        // company's.
        var sender = tenant is null
            ? $"{data.Company.Name} · {data.Company.Street} · {data.Company.Zip} {data.Company.City}"
            : $"{tenant.Name} · {tenant.Street} · {tenant.Zip} {tenant.City}";
        var html = new StringBuilder();
        html.AppendLine("<!DOCTYPE html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>" + H(OutputDocumentType(document) + " " + document.Number) + "</title>");
        html.AppendLine("<style>body{font-family:Arial,sans-serif;font-size:11pt;margin:2cm}table{width:100%;border-collapse:collapse}th,td{border-bottom:1px solid #ccc;padding:4px;text-align:left}.num{text-align:right}.small{font-size:8pt;color:#555}</style></head><body>");
        html.AppendLine($"<p class=\"small\">{H(sender)}</p>");
        html.AppendLine($"<p>{H(customer.Name)}<br>{H(customer.ContactPerson)}<br>{H(customer.Street)}<br>{H(customer.Zip)} {H(customer.City)}</p>");
        html.AppendLine($"<h1>{H(OutputDocumentType(document))} {H(document.Number)}</h1>");
        // The customer number is printed only when it is above 0, and the reference only when it
        // is not empty.
        html.AppendLine($"<p>Datum: {document.Date.ToString("dd.MM.yyyy", De)} · Fällig: {document.DueDate.ToString("dd.MM.yyyy", De)}{(customer.Number > 0 ? " · Kundennummer: " + customer.Number : "")}{(document.OurReference.Length > 0 ? " · Unser Zeichen: " + H(document.OurReference) : "")}</p>");
        html.AppendLine("<table><thead><tr><th>Pos.</th><th>Text</th><th class=\"num\">Menge</th><th>Einheit</th><th class=\"num\">Einzelpreis</th><th class=\"num\">MwSt.</th><th class=\"num\">Netto</th></tr></thead><tbody>");
        for (var i = 0; i < document.Items.Count; i++)
        {
            var item = document.Items[i];
            // In small-business mode each line shows 0 % VAT; a quantity of 2.5 is shown as "2,5"
            // and 2 as "2".
            html.AppendLine($"<tr><td>{i + 1}</td><td>{H(item.Text)}{(string.IsNullOrWhiteSpace(item.ExtraInfo) ? "" : "<br><span class=\"small\">" + H(item.ExtraInfo) + "</span>")}</td><td class=\"num\">{item.Quantity.ToString("0.##", De)}</td><td>{H(item.Unit)}</td><td class=\"num\">{M(item.NetPrice)}</td><td class=\"num\">{(small ? 0 : item.VatRate).ToString("0.##", De)} %</td><td class=\"num\">{M(item.NetTotal)}</td></tr>");
        }
        html.AppendLine("</tbody></table>");
        html.AppendLine($"<p class=\"num\">Netto: {M(totals.Net)}<br>MwSt.: {M(totals.Vat)}<br><strong>Gesamt: {M(totals.Gross)}</strong></p>");
        // The tenant's note is used when it is not blank; without a tenant, or with a blank note,
        // the company's note is used.
        if (small) html.AppendLine($"<p>{H(string.IsNullOrWhiteSpace(tenant?.SmallBusinessNote) ? data.Company.SmallBusinessNote : tenant.SmallBusinessNote)}</p>");
        if (document.Notes.Length > 0) html.AppendLine($"<p>{H(document.Notes)}</p>");
        if (!string.IsNullOrWhiteSpace(document.PaymentTerms.Text)) html.AppendLine($"<p>{H(document.PaymentTerms.Text)}</p>");
        // Each bank field falls back on its own, and only when the tenant value is null; an empty
        // tenant value is printed as empty.
        html.AppendLine($"<p class=\"small\">{H(tenant?.BankName ?? data.Company.BankName)} · IBAN {H(tenant?.Iban ?? data.Company.Iban)} · BIC {H(tenant?.Bic ?? data.Company.Bic)}</p>");
        html.AppendLine("</body></html>");
        return html.ToString();
    }

    public DocumentArchiveEntry ArchiveDocumentHtml(Guid documentId) => ArchiveDocument(documentId, "HTML");

    public DocumentArchiveEntry ArchiveDocumentPdf(Guid documentId) => ArchiveDocument(documentId, "PDF");

    /// <summary>
    /// The newest PDF in the document's archive, made first when there is none on disk.
    /// </summary>
    public DocumentArchiveEntry EnsureDocumentPdfArchive(Guid documentId)
    {
        // Single throws unless exactly one document has the id; entries whose file is no longer on
        // disk are ignored.
        var existing = Load().Documents.Single(x => x.Id == documentId).ArchiveEntries
            .Where(x => x.Kind == "PDF" && File.Exists(x.FilePath))
            .MaxBy(x => x.CreatedAt);
        return existing ?? ArchiveDocumentPdf(documentId);
    }

    /// <summary>
    /// Writes the document as HTML or PDF into the customer archive and records the file on the
    /// document. A PDF that cannot be made throws with the renderer's message.
    /// </summary>
    private DocumentArchiveEntry ArchiveDocument(Guid documentId, string kind)
    {
        var data = Load();
        var document = data.Documents.Single(x => x.Id == documentId);
        // One folder per customer under the archive root, named by the customer id in "N" format.
        var folder = Path.Combine(_paths.ArchiveRootPath, document.CustomerId.ToString("N"));
        Directory.CreateDirectory(folder);
        // Everything except letters, digits and '-' becomes '_', e.g. "Mahnung 1-M1-2026-0001"
        // becomes "Mahnung_1-M1-2026-0001".
        var baseName = new string($"{OutputDocumentType(document)}-{document.Number}".Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());
        // A timestamp with second precision keeps successive archives of the same document as
        // separate files.
        var path = Path.Combine(folder, $"{baseName}-{DateTime.Now:yyyyMMdd-HHmmss}.{kind.ToLowerInvariant()}");
        var html = BuildDocumentHtml(data, document);
        if (kind == "PDF")
        {
            // A failed render throws before an entry is added or the data is saved.
            if (!TryRenderHtmlPdf(html, path, out var message))
                throw new InvalidOperationException(message);
        }
        else
        {
            File.WriteAllText(path, html, Encoding.UTF8);
        }

        // The entry is recorded on the document and saved together with it in the same write.
        var entry = new DocumentArchiveEntry { Kind = kind, FilePath = path };
        document.ArchiveEntries.Add(entry);
        Save(data);
        return entry;
    }

    /// <summary>
    /// A payment reminder or dunning letter for an open, uncancelled invoice. It carries the open
    /// amount as reference (no VAT, no new claim) and raises the invoice's reminder level. Before
    /// the due date it needs allowBeforeDue.
    /// </summary>
    public Document CreatePaymentReminder(Guid invoiceId, string reminderType, bool allowBeforeDue)
    {
        var data = Load();
        var invoice = data.Documents.FirstOrDefault(x => x.Id == invoiceId)
            ?? throw new InvalidOperationException("Rechnung wurde nicht gefunden.");
        // Computed first because both the check below and the reminder line use it.
        var open = OpenAmount(data, invoice);
        if (!invoice.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) || IsCanceledDocument(invoice) || open <= 0)
            throw new InvalidOperationException($"Für {OutputDocumentType(invoice)} {invoice.Number} ist keine Zahlungserinnerung möglich.");
        // Without permission, a not-yet-due invoice is refused with the confirmation text, so the
        // page can ask and call again with allowBeforeDue.
        if (!allowBeforeDue && !IsInvoicePaymentDue(invoice))
            throw new InvalidOperationException(ReminderBeforeDueConfirmMessage(invoice));

        var type = OutputDocumentType(new Document { Type = reminderType });
        // Mahnung 1 gives level 2 and Mahnung 2 gives level 3; Zahlungserinnerung and any other
        // type give 1.
        var level = type switch { "Mahnung 1" => 2, "Mahnung 2" => 3, _ => 1 };
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The reminder takes tenant, customer and employee from the invoice, links back through
        // SourceDocumentId and is due seven days from today.
        var reminder = new Document
        {
            Type = type,
            Number = NextDocumentNumber(data, type, today),
            Status = "Offen",
            TenantId = invoice.TenantId,
            CustomerId = invoice.CustomerId,
            EmployeeId = invoice.EmployeeId,
            SourceDocumentId = invoice.Id,
            Date = today,
            DueDate = today.AddDays(7),
            Items =
            {
                new DocumentItem
                {
                    // One line with quantity 1, net price equal to the open amount and 0 % VAT, so
                    // an open 69.00 gives a reminder total of 69.00.
                    Text = $"Offener Betrag aus Rechnung {invoice.Number} vom {invoice.Date.ToString("dd.MM.yyyy", De)}, fällig am {invoice.DueDate.ToString("dd.MM.yyyy", De)}",
                    Quantity = 1, Unit = "", NetPrice = open, VatRate = 0
                }
            }
        };
        // Max keeps the level from falling: an invoice at level 3 stays at 3 after a new
        // Zahlungserinnerung.
        invoice.MahnStufe = Math.Max(invoice.MahnStufe, level);
        invoice.ActionLog.Add(new DocumentActionLog { CreatedAt = DateTime.Now, Action = $"{type} {reminder.Number} erstellt" });
        // The new reminder and the changed invoice are saved together in one write.
        data.Documents.Add(reminder);
        Save(data);
        return reminder;
    }
}
