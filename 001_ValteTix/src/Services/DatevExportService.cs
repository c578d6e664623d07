/*
 * Builds a zipped tax-adviser export for a date range. CreatePreparedExport loads the store data
 * and selects invoices and payments in the range, optionally for one tenant. It hands the same
 * ordered lists to builders for a DATEV-style booking stack, a booking journal, VAT-rate totals
 * and a validation list. Invoices are booked per VAT rate as debits on a debtor account against a
 * revenue account, and payments as credits on the debtor against bank or cash. The export is
 * written to the audit log and saved to the store before the zip is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ValteTix.Models;

namespace ValteTix.Services;

public sealed class DatevExportService : TaxExportBaseService
{
    private readonly EvtetecStore _store;
    private const string BankAccount = "1200";
    private const string CashAccount = "1000";

    public DatevExportService(EvtetecStore store) => _store = store;

    /// <summary>
    /// When tenantId is null, documents of every tenant are included. employeeId is passed only to
    /// the audit log entry.
    /// </summary>
    public TaxExportFile CreatePreparedExport(DateOnly from, DateOnly to, Guid? tenantId, Guid? employeeId = null)
    {
        var data = _store.Load();
        // Only documents whose type is "Rechnung" in any casing count as invoices. The range is
        // inclusive at both ends.
        var invoices = data.Documents
            .Where(x => x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase))
            .Where(x => x.Date >= from && x.Date <= to)
            .Where(x => !tenantId.HasValue || x.TenantId == tenantId)
            .OrderBy(x => x.Date)
            .ThenBy(x => x.Number, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Each payment is paired with the first document whose Id matches its DocumentId, and
        // payments with no match are dropped. The range test uses the payment date, so a payment
        // on an invoice dated outside the range is still exported.
        var payments = data.Payments
            .Select(x => new DatevPaymentRow(x, data.Documents.FirstOrDefault(d => d.Id == x.DocumentId)))
            .Where(x => x.Document is not null)
            .Where(x => x.Payment.Date >= from && x.Payment.Date <= to)
            .Where(x => !tenantId.HasValue || x.Document!.TenantId == tenantId)
            .OrderBy(x => x.Payment.Date)
            .ThenBy(x => x.Document!.Number, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var readme = new StringBuilder();
        readme.AppendLine("A4W DATEV-nahe Steuerberater-Vorbereitung");
        readme.AppendLine($"Zeitraum: {DateValue(from)} bis {DateValue(to)}");
        readme.AppendLine("Enthalten sind ein DATEV-naher Buchungsstapel, Summen je Steuersatz, Zahlungseingaenge und eine Plausibilitaetsliste.");
        readme.AppendLine("Die Konten sind A4W-Standardvorschlaege und muessen mit dem Steuerberater abgestimmt werden.");
        readme.AppendLine("Standardkonten: Forderungen 10000+Kundennummer, Bank 1200, Kasse 1000, Erloese 8400/8300/8336.");
        // The file contents are built here, before the audit entry is added, so the entry never
        // appears in its own export.
        var files = new[]
        {
            new KeyValuePair<string, byte[]>("README_DATEV.txt", TextFile(readme.ToString())),
            new KeyValuePair<string, byte[]>("buchungsstapel_datev.csv", TextFile(BuildDatevBookingStack(data, invoices, payments))),
            new KeyValuePair<string, byte[]>("buchungsjournal.csv", BuildBookingJournalCsv(data, invoices, payments)),
            new KeyValuePair<string, byte[]>("steuer_summen.csv", BuildVatSummaryCsv(invoices)),
            new KeyValuePair<string, byte[]>("plausibilitaetspruefung.csv", BuildValidationCsv(data, invoices))
        };
        var downloadName = $"a4w-datev-vorbereitung-{DateValue(from)}-{DateValue(to)}-{Stamp()}.zip";
        EvtetecStore.AddAuditLogEntry(
            data,
            employeeId,
            "TaxExport",
            null,
            "DATEV-nahe Vorbereitung",
            "Export erstellt",
            "Zeitraum",
            "",
            $"{DateValue(from)} bis {DateValue(to)}",
            nameof(DatevExportService),
            $"{downloadName}; Rechnungen: {invoices.Count}; Zahlungen: {payments.Count}; Mandant: {(tenantId.HasValue ? (object)tenantId : "alle")}");
        // Saving persists the audit entry added to the loaded data.
        _store.Save(data);
        return new TaxExportFile(ZipFiles(files), "application/zip", downloadName);
    }

    private static string BuildDatevBookingStack(EvtetecData data, IEnumerable<Document> invoices, IEnumerable<DatevPaymentRow> payments)
    {
        var builder = new StringBuilder();
        // Header record of fixed values plus the current local time.
        builder.AppendLine(string.Join(";", CsvValue("EXTF"), CsvValue("700"), CsvValue("21"), CsvValue("Buchungsstapel"), CsvValue("13"), CsvValue(DateTime.Now.ToString("yyyyMMddHHmmss", ExportCulture)), CsvValue("A4W Auftrag4Works"), CsvValue("DATEV-nahe Vorbereitung")));
        builder.AppendLine("Umsatz (ohne Soll/Haben-Kz);Soll/Haben-Kennzeichen;WKZ Umsatz;Kurs;Basis-Umsatz;WKZ Basis-Umsatz;Konto;Gegenkonto (ohne BU-Schluessel);BU-Schluessel;Belegdatum;Belegfeld 1;Belegfeld 2;Skonto;Buchungstext");
        foreach (var document in invoices.OrderBy(x => x.Date).ThenBy(x => x.Number, StringComparer.OrdinalIgnoreCase))
        {
            var customer = data.Customers.FirstOrDefault(x => x.Id == document.CustomerId);
            // One line per distinct VAT rate on the invoice. For example, items at 19 % with gross
            // totals 100 and 19, plus one at 7 % grossing 10.70, give two lines: 119,00 and 10,70.
            foreach (var group in document.Items.GroupBy(x => x.VatRate).OrderBy(x => x.Key))
            {
                builder.AppendLine(DatevLine(
                    group.Sum(x => x.GrossTotal), "S", CurrencyCode(data, document.TenantId), DebtorAccount(customer), RevenueAccount(group.Key), BuKey(group.Key),
                    document.Date, document.Number, group.Key == 0 ? "steuerfrei/Kleinunternehmer" : $"{DecimalValue(group.Key)} Prozent", $"Ausgangsrechnung {document.Number} {customer?.Name}".Trim()));
            }
        }
        foreach (var row in payments)
        {
            var payment = row.Payment;
            var document = row.Document!;
            var customer = data.Customers.FirstOrDefault(x => x.Id == document.CustomerId);
            // Payment currency wins when set; otherwise the tenant or company currency from
            // CurrencyCode is used. The BU key stays empty for payments.
            builder.AppendLine(DatevLine(
                payment.Amount, "H", string.IsNullOrWhiteSpace(payment.CurrencyCode) ? CurrencyCode(data, document.TenantId) : payment.CurrencyCode, DebtorAccount(customer), PaymentAccount(payment), "",
                payment.Date, document.Number, payment.Method, $"Zahlungseingang Rechnung {document.Number} {customer?.Name}".Trim()));
        }
        return builder.ToString();
    }

    private static byte[] BuildBookingJournalCsv(EvtetecData data, IEnumerable<Document> invoices, IEnumerable<DatevPaymentRow> payments)
    {
        // Readable counterpart of the booking stack. It uses the same accounts and keys, but with
        // net, tax and gross amounts split out.
        var rows = new List<string[]>
        {
            new[] { "Typ", "DokumentId", "Belegdatum", "Belegfeld1", "Kunde", "Konto", "Gegenkonto", "BU-Schluessel", "Steuersatz", "Netto", "Steuer", "Brutto", "Text" }
        };
        foreach (var document in invoices)
        {
            var customer = data.Customers.FirstOrDefault(x => x.Id == document.CustomerId);
            foreach (var group in document.Items.GroupBy(x => x.VatRate).OrderBy(x => x.Key))
            {
                rows.Add(new[]
                {
                    "Rechnung", IdValue(document.Id), DateValue(document.Date), document.Number, customer?.Name ?? "", DebtorAccount(customer), RevenueAccount(group.Key), BuKey(group.Key),
                    DecimalValue(group.Key), DecimalValue(group.Sum(x => x.NetTotal)), DecimalValue(group.Sum(x => x.VatTotal)), DecimalValue(group.Sum(x => x.GrossTotal)),
                    $"Ausgangsrechnung {document.Number}".Trim()
                });
            }
        }
        foreach (var row in payments)
        {
            var payment = row.Payment;
            var document = row.Document!;
            var customer = data.Customers.FirstOrDefault(x => x.Id == document.CustomerId);
            // Payment rows leave rate, net and tax empty and fill only the gross amount.
            rows.Add(new[]
            {
                "Zahlung", IdValue(document.Id), DateValue(payment.Date), document.Number, customer?.Name ?? "", DebtorAccount(customer), PaymentAccount(payment), "",
                "", "", "", DecimalValue(payment.Amount), $"Zahlung {payment.Method} {payment.Note}".Trim()
            });
        }
        return Csv(rows);
    }

    private static byte[] BuildVatSummaryCsv(IEnumerable<Document> invoices)
    {
        var rows = new List<string[]>
        {
            new[] { "Steuersatz", "Konto", "BU-Schluessel", "Netto", "Steuer", "Brutto" }
        };
        // Items of all invoices are pooled, so each rate gets one row totalled across the whole
        // period.
        rows.AddRange(invoices.SelectMany(x => x.Items).GroupBy(x => x.VatRate).OrderBy(x => x.Key).Select(group => new[]
        {
            DecimalValue(group.Key), RevenueAccount(group.Key), BuKey(group.Key), DecimalValue(group.Sum(x => x.NetTotal)), DecimalValue(group.Sum(x => x.VatTotal)), DecimalValue(group.Sum(x => x.GrossTotal))
        }));
        return Csv(rows);
    }

    private static byte[] BuildValidationCsv(EvtetecData data, IEnumerable<Document> invoices)
    {
        var rows = new List<string[]>
        {
            new[] { "DokumentId", "Nummer", "Schwere", "Hinweis" }
        };
        // A document can produce several rows, one for each condition that holds.
        foreach (var document in invoices)
        {
            var customer = data.Customers.FirstOrDefault(x => x.Id == document.CustomerId);
            AddValidation(rows, document, string.IsNullOrWhiteSpace(document.Number), "Fehler", "Belegfeld 1/Rechnungsnummer fehlt.");
            AddValidation(rows, document, customer is null, "Fehler", "Debitor konnte nicht aus Kundendaten ermittelt werden.");
            AddValidation(rows, document, customer is not null && customer.Number <= 0, "Hinweis", "Kundennummer fehlt; Debitor faellt auf 10000 zurueck.");
            AddValidation(rows, document, document.Items.Count == 0, "Fehler", "Keine Buchungspositionen vorhanden.");
            AddValidation(rows, document, !document.IsFinalized, "Hinweis", "Rechnung ist noch nicht finalisiert.");
        }
        // Only the header row remains, so no check fired and a single OK row is written instead.
        if (rows.Count == 1)
        {
            rows.Add(new[] { "", "", "OK", "Keine Auffaelligkeiten im Umfang der DATEV-nahen Vorbereitung." });
        }
        return Csv(rows);
    }

    private static void AddValidation(List<string[]> rows, Document document, bool condition, string severity, string message)
    {
        if (condition)
        {
            rows.Add(new[] { IdValue(document.Id), document.Number, severity, message });
        }
    }

    /// <summary>
    /// The amount is written unsigned in German format, e.g. -12.5 becomes "12,50"; the sign is
    /// carried only by the S/H indicator, which is flipped for a negative amount, so a negative item
    /// group or refund is booked in the opposite direction to a positive one.
    /// </summary>
    private static string DatevLine(decimal amount, string debitCredit, string currency, string account, string contraAccount, string buKey, DateOnly date, string voucher1, string voucher2, string text) => string.Join(";",
        Math.Abs(amount).ToString("0.00", CultureInfo.GetCultureInfo("de-DE")),
        amount < 0 ? (debitCredit == "S" ? "H" : "S") : debitCredit,
        CsvValue(string.IsNullOrWhiteSpace(currency) ? "EUR" : currency),
        "",
        "",
        "",
        account,
        contraAccount,
        buKey,
        date.ToString("ddMM", ExportCulture),
        CsvValue(voucher1),
        CsvValue(voucher2),
        "",
        CsvValue(text));

    /// <summary>
    /// Customer number 42 gives "10042". A missing customer or a number of zero or less gives
    /// "10000".
    /// </summary>
    private static string DebtorAccount(Customer? customer) => customer is { Number: > 0 }
        ? (10000 + customer.Number).ToString(ExportCulture)
        : "10000";

    /// <summary>
    /// Rates other than 19, 7 and 0 fall back to the 19 % revenue account.
    /// </summary>
    private static string RevenueAccount(decimal vatRate) => vatRate switch
    {
        19m => "8400",
        7m => "8300",
        0m => "8336",
        _ => "8400"
    };

    /// <summary>
    /// Only 19 and 7 get a key. Zero and every other rate leave it empty.
    /// </summary>
    private static string BuKey(decimal vatRate) => vatRate switch
    {
        19m => "9",
        7m => "8",
        _ => ""
    };

    /// <summary>
    /// Case-insensitive substring match: any method containing "bar" or "kasse" (e.g. "Barzahlung")
    /// books to cash, and everything else, including an empty method, books to bank.
    /// </summary>
    private static string PaymentAccount(Payment payment) => payment.Method.Contains("bar", StringComparison.OrdinalIgnoreCase) || payment.Method.Contains("kasse", StringComparison.OrdinalIgnoreCase) ? CashAccount : BankAccount;

    private static string CurrencyCode(EvtetecData data, Guid? tenantId)
    {
        // Falls back to the company currency when no tenant is given, none matches, or its
        // currency is blank.
        var tenant = tenantId is null ? null : data.Tenants.FirstOrDefault(x => x.Id == tenantId);
        return string.IsNullOrWhiteSpace(tenant?.CurrencyCode) ? data.Company.CurrencyCode : tenant.CurrencyCode;
    }

    private static string CsvValue(string? value)
    {
        value ??= "";
        // Quotes the value only if it holds a separator, quote or line break, doubling inner
        // quotes: a"b becomes "a""b". Null becomes an empty field.
        return value.Contains(';') || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }

    /// <summary>
    /// Document is nullable only until the filter that removes unmatched payments. Later code
    /// relies on that with the null-forgiving operator.
    /// </summary>
    private sealed record DatevPaymentRow(Payment Payment, Document? Document);
}
