/*
 * Builds what the reports page shows from one loaded data set. OnGet parses and orders the date
 * range, resolves the tenant from the request and fills in default view and compare values. It
 * then builds the report snapshot, the login work rows and the tenant's saved queries. Report and
 * LoginRows are only usable after OnGet has run. The static helpers classify invoice status,
 * filter rows, work out the comparison period and bucket totals by month. They also write the
 * invoice list as CSV, as a DATEV-style CSV and as a PDF through an HTML page.
 */
using System.Globalization;
using System.Net;
using System.Text;
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

/// <summary>
/// What the view of the reports page reads, and the helpers the handlers and builders call.
/// </summary>
[Authorize]
public partial class ReportsModel
{
    /// <summary>
    /// Dates and amounts are formatted German-style with this culture, whatever the thread culture
    /// is set to.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public EvtetecData Data { get; private set; } = new();
    public DateOnly From { get; private set; }
    public DateOnly To { get; private set; }
    public Guid? TenantId { get; private set; }
    public Guid? EmployeeId { get; private set; }
    public string Status { get; private set; } = "";
    public string View { get; private set; } = "overview";
    public string Compare { get; private set; } = "previous-month";
    private ReportSnapshot? _report;
    /// <summary>
    /// Null until OnGet has set _report, so members read before that throw.
    /// </summary>
    public ReportSnapshot Report => _report!;
    private List<LoginWorkRow> _loginRows = new();
    public IReadOnlyList<LoginWorkRow> LoginRows => _loginRows;
    public List<SavedReportQuery> SavedQueries { get; private set; } = new();

    public void OnGet([FromServices] EvtetecStore store, string? from, string? to, Guid? employeeId, string? status, string? view, string? compare)
    {
        Data = store.Load();
        TenantId = EvtetecStore.CurrentTenantId(Data, Request);
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Tries the invariant culture first ("2024-03-05"), then German ("05.03.2024"). Anything
        // else, or nothing, falls back: From to the first of the current month, To to today.
        From = ParseDate(from, new DateOnly(today.Year, today.Month, 1));
        To = ParseDate(to, today);
        // A reversed range is swapped. Example: from 31.03 and to 01.03 become 01.03 through
        // 31.03.
        if (To < From) (From, To) = (To, From);
        EmployeeId = employeeId;
        Status = status ?? "";
        View = string.IsNullOrWhiteSpace(view) ? "overview" : view;
        Compare = string.IsNullOrWhiteSpace(compare) ? "previous-month" : compare;
        _report = BuildReport(Data, From, To, TenantId, EmployeeId, Status, Compare);
        _loginRows = BuildLoginWorkRows(Data, From, To, EmployeeId);
        // Only queries of the current tenant are listed; a null tenant matches queries stored
        // without a tenant.
        SavedQueries = Data.SavedReportQueries.Where(x => x.TenantId == TenantId).OrderBy(x => x.Name).ToList();
    }

    public string Money(decimal amount) => EvtetecStore.Money(Data, amount, TenantId);

    public static string Duration(int minutes) => FormatDuration(minutes);

    /// <summary>The query string of the current filter, for the export links.</summary>
    public string FilterQuery()
        => $"from={From:yyyy-MM-dd}&to={To:yyyy-MM-dd}&tenantId={TenantId}&employeeId={EmployeeId}&status={Uri.EscapeDataString(Status)}&view={Uri.EscapeDataString(View)}&compare={Uri.EscapeDataString(Compare)}";

    private static DateOnly ParseDate(string? value, DateOnly fallback)
        => DateOnly.TryParse(value, CultureInfo.InvariantCulture, out var date) || DateOnly.TryParse(value, De, out date) ? date : fallback;

    private static Guid? ParseGuid(string? value) => Guid.TryParse(value, out var id) ? id : null;

    /// <summary>
    /// A substring match, so any document type containing either word counts as a reminder.
    /// </summary>
    private static bool IsReminder(string type)
        => type.Contains("Zahlungserinnerung", StringComparison.OrdinalIgnoreCase) || type.Contains("Mahnung", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both the licence and the "reports.advanced" feature are required.
    /// </summary>
    private static bool CanUseAdvancedReports(LicenseState license)
        => license.IsLicensed && license.Features.Contains("reports.advanced");

    /// <summary>
    /// Example: "Werkzeug | Garten; Holz" gives "Werkzeug"; null or blank gives "".
    /// </summary>
    private static string FirstCategory(string? categories)
        => (categories ?? "").Split([',', ';', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault() ?? "";

    /// <summary>
    /// Cancelled, paid, overdue, part paid or open, in this order.
    /// </summary>
    private static string ReportStatus(Document document, decimal paid, decimal open)
        => EvtetecStore.IsCanceledDocument(document) ? "Storniert"
            : open <= 0 ? "Bezahlt"
            : document.DueDate < DateOnly.FromDateTime(DateTime.Today) ? "Überfällig"
            : paid > 0 ? "Teilbezahlt"
            : "Offen";

    /// <summary>
    /// No status shows every invoice but the cancelled ones, which are no revenue; "Offen" takes
    /// every invoice with an open amount; any other status its own rows.
    /// </summary>
    private static bool MatchesStatus(InvoiceReportRow row, string status)
        => string.IsNullOrWhiteSpace(status) ? row.Status != "Storniert"
            : status.Equals("Offen", StringComparison.OrdinalIgnoreCase) ? row.Open > 0
            : row.Status.Equals(status, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The period the report is compared with: the month or year before, or the period of the
    /// same length right before.
    /// </summary>
    private static (DateOnly From, DateOnly To, string Label) CompareRange(DateOnly from, DateOnly to, string compare)
    {
        switch (compare)
        {
            case "previous-year":
                return (from.AddYears(-1), to.AddYears(-1), "Vorjahr");
            case "previous-period":
                // The day count includes both ends. Example: 1 to 10 March 2024 is 10 days, so the
                // comparison runs from 20 to 29 February.
                var days = to.DayNumber - from.DayNumber + 1;
                return (from.AddDays(-days), from.AddDays(-1), "Vorperiode");
            default:
                // AddMonths clamps to the month's last day. Example: 31 March 2024 becomes 29
                // February 2024.
                return (from.AddMonths(-1), to.AddMonths(-1), "Vormonat");
        }
    }

    private static List<MonthReportRow> BuildMonths(EvtetecData data, DateOnly from, DateOnly to, Guid? tenantId, Guid? employeeId)
    {
        // Cancelled invoices are left out. ids limits the payments to the invoices that remain.
        var rows = BuildRows(data, tenantId, employeeId).Where(x => x.Status != "Storniert").ToList();
        var ids = rows.Select(x => x.Id).ToHashSet();
        var months = new List<MonthReportRow>();
        // Each bucket is a whole calendar month. Example: 15 January to 10 March gives full
        // January, February and March, ignoring the exact range ends.
        for (var month = new DateOnly(from.Year, from.Month, 1); month <= to; month = month.AddMonths(1))
        {
            // The last day of the month, so the comparisons below include the whole month.
            var end = month.AddMonths(1).AddDays(-1);
            months.Add(new MonthReportRow(
                month.ToString("MMMM yyyy", De),
                month.ToString("MM'/'yy", De),
                rows.Where(x => x.Date >= month && x.Date <= end).Sum(x => x.Gross),
                data.Payments.Where(x => ids.Contains(x.DocumentId) && x.Date >= month && x.Date <= end).Sum(x => x.Amount)));
        }
        return months;
    }

    private static string BuildCsv(IEnumerable<InvoiceReportRow> rows)
    {
        var csv = new StringBuilder("Datum;Fällig;Nummer;Kunde;Mitarbeiter;Kategorien;Status;Brutto;Bezahlt;Offen\n");
        foreach (var row in rows)
            csv.AppendLine(string.Join(";", row.Date.ToString("dd.MM.yyyy", De), row.DueDate.ToString("dd.MM.yyyy", De), CsvValue(row.Number), CsvValue(row.CustomerName), CsvValue(row.EmployeeName), CsvValue(row.Categories), row.Status, row.Gross.ToString("0.00", De), row.Paid.ToString("0.00", De), row.Open.ToString("0.00", De)));
        return csv.ToString();
    }

    private static string BuildDatevCsv(EvtetecData data, DateOnly from, DateOnly to, Guid? tenantId, Guid? employeeId, string status)
    {
        var csv = new StringBuilder("Umsatz;Soll/Haben-Kennzeichen;Konto;Gegenkonto;Belegdatum;Belegfeld 1;Buchungstext\n");
        // Takes only rows inside the range that pass MatchesStatus. Every line uses the same fixed
        // account values and debit marker.
        foreach (var row in BuildRows(data, tenantId, employeeId).Where(x => x.Date >= from && x.Date <= to && MatchesStatus(x, status)))
            csv.AppendLine(string.Join(";", row.Gross.ToString("0.00", De), "S", "10000", "8400", row.Date.ToString("ddMM", De), CsvValue(row.Number), CsvValue("Rechnung " + row.Number + " " + row.CustomerName)));
        return csv.ToString();
    }

    private static string CsvValue(string value)
        => value.Contains(';') || value.Contains('"') || value.Contains('\n') ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    /// <summary>
    /// The report's figures and invoice list printed through the program's HTML-to-PDF path.
    /// </summary>
    private static byte[] BuildPdf(EvtetecData data, ReportSnapshot report, DateOnly from, DateOnly to, Guid? tenantId)
    {
        // Text from the data is HTML-encoded; amounts go through the tenant's money format.
        static string H(string value) => WebUtility.HtmlEncode(value);
        string M(decimal value) => EvtetecStore.Money(data, value, tenantId);
        var html = new StringBuilder("<!DOCTYPE html><html lang=\"de\"><head><meta charset=\"utf-8\"><style>body{font-family:Arial,sans-serif;font-size:10pt}table{width:100%;border-collapse:collapse}td,th{border-bottom:1px solid #ccc;padding:3px;text-align:left}</style></head><body>");
        html.Append($"<h1>Bericht {from.ToString("dd.MM.yyyy", De)} bis {to.ToString("dd.MM.yyyy", De)}</h1><p>{H(EvtetecStore.TenantName(data, tenantId))}</p>");
        // The custom format multiplies by 100 and forces a sign. Example: 0.125 becomes "+12,5 %".
        html.Append($"<p>Umsatz: {M(report.Revenue)} · Zahlungen: {M(report.PaymentTotal)} · Offen: {M(report.OpenTotal)} · Rechnungen: {report.InvoiceCount} · Überfällig: {report.OverdueInvoices} · Mahnungen: {report.ReminderCount} · {H(report.CompareLabel)}: {report.ChangeRate.ToString("+0.0 %;-0.0 %;0.0 %", De)}</p>");
        html.Append("<table><tr><th>Datum</th><th>Nummer</th><th>Kunde</th><th>Status</th><th>Brutto</th><th>Bezahlt</th><th>Offen</th></tr>");
        foreach (var row in report.Rows)
            html.Append($"<tr><td>{row.Date.ToString("dd.MM.yyyy", De)}</td><td>{H(row.Number)}</td><td>{H(row.CustomerName)}</td><td>{H(row.Status)}</td><td>{M(row.Gross)}</td><td>{M(row.Paid)}</td><td>{M(row.Open)}</td></tr>");
        html.Append("</table></body></html>");
        // A failed conversion throws with the converter's message, so there is no empty PDF.
        return TryBuildPdf(html.ToString(), out var pdf, out var message) ? pdf : throw new InvalidOperationException(message);
    }

    /// <summary>
    /// One finished report: the invoice rows, the month, employee and category breakdowns, totals,
    /// counts, and the change against the comparison period with its label.
    /// </summary>
    public sealed record ReportSnapshot(
        List<InvoiceReportRow> Rows,
        List<MonthReportRow> Months,
        List<EmployeeReportRow> Employees,
        List<CategoryReportRow> Categories,
        decimal Revenue,
        decimal PaymentTotal,
        decimal OpenTotal,
        int InvoiceCount,
        int PaymentCount,
        int OverdueInvoices,
        int PartlyPaidInvoices,
        int ReminderCount,
        decimal ChangeRate,
        string CompareLabel);
}
