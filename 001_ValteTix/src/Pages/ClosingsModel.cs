/*
 * Serves the Closings page: OnGet reads the query, loads the store data and the saved closings,
 * and calls BuildClosingSnapshot for the chosen day, month or year (not on the saved tab). It then
 * looks for a stored closing of the same period and tenant, and decides whether the view shows
 * that stored closing or the freshly built preview. Snapshots are written as indented JSON and
 * read back leniently, one folder per snapshot id. The CSV and HTML helpers format amounts and
 * dates in German notation. AssignFileNames derives every export name from one base name, so kind,
 * period, version and creation time must be set before it runs.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ValteTix.Models;
using ValteTix.Services;

namespace ValteTix.Pages;

/// <summary>
/// What the Closings view reads, and the file and text helpers of the handlers and builders.
/// Saved closings live in ClosingFolder: their CSV, HTML and PDF side by side, each snapshot in
/// a subfolder named by its id (closing.json).
/// </summary>
public sealed partial class ClosingsModel : PageModel
{
    /// <summary>
    /// German culture for every amount and date in CSV and HTML output, so a value of 1234.5
    /// becomes "1234,50" in CSV and "1.234,50" through Money.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Used only when writing snapshots; LoadSnapshot reads with its own case-insensitive options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The lookup ignores case, so "Month" finds the month label as well.
    /// </summary>
    public static readonly Dictionary<string, string> TypeLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["day"] = "Tagesabschluss",
        ["month"] = "Monatsabschluss",
        ["year"] = "Jahresabschluss",
        ["saved"] = "Gespeicherte Abschlüsse"
    };

    /// <summary>
    /// After OnGet this is "saved" or one of the normalized keys "day", "month" or "year", never
    /// anything else.
    /// </summary>
    public string SelectedType { get; private set; } = "day";
    /// <summary>
    /// When true, the view shows the live figures of the period instead of the stored closing.
    /// </summary>
    public bool ShowPreview { get; private set; }
    public DateOnly SelectedDay { get; private set; }
    /// <summary>
    /// Always 1 to 12 after OnGet.
    /// </summary>
    public int SelectedMonth { get; private set; }
    public int SelectedYear { get; private set; }
    public string TenantName { get; private set; } = "";
    public List<int> AvailableYears { get; private set; } = [];
    public List<ClosingSnapshot> ExistingSnapshots { get; private set; } = [];
    /// <summary>
    /// Built from the current data for the selected period; null on the saved tab.
    /// </summary>
    public ClosingSnapshot? PeriodSnapshot { get; private set; }
    /// <summary>
    /// The stored closing whose period and tenant equal PeriodSnapshot's, or null.
    /// </summary>
    public ClosingSnapshot? SavedSnapshot { get; private set; }
    public ClosingSnapshot? DisplaySnapshot { get; private set; }

    public void OnGet([FromServices] EvtetecStore store, [FromServices] AppPaths paths, string? type, string? preview, string? date, int? month, int? year)
    {
        var data = store.Load();
        // A null tenant id means no tenant restriction: documents and saved closings of every
        // tenant are included.
        var tenantId = EvtetecStore.CurrentTenantId(data, Request);
        // "saved" is tested first because NormalizeTypeKey maps every key it does not know,
        // "saved" included, to "day".
        SelectedType = string.Equals(type?.Trim(), "saved", StringComparison.OrdinalIgnoreCase) ? "saved" : NormalizeTypeKey(type);
        // Accepts 1, true, yes, ja or on in any case and with surrounding spaces; a missing or
        // other value means no preview.
        ShowPreview = (preview ?? "").Trim().ToLowerInvariant() is "1" or "true" or "yes" or "ja" or "on";
        // Only the exact yyyy-MM-dd form parses; any other form or an impossible date falls back
        // to today.
        SelectedDay = ParseDateOnly(date, DateOnly.FromDateTime(DateTime.Today));
        // A missing month or one outside 1..12, such as 13, becomes the current month.
        SelectedMonth = month is >= 1 and <= 12 ? month.Value : DateTime.Today.Month;
        SelectedYear = year ?? DateTime.Today.Year;
        TenantName = EvtetecStore.TenantName(data, tenantId);
        // The years in which the tenant has at least one document, newest first.
        AvailableYears = data.Documents
            .Where(x => !tenantId.HasValue || x.TenantId == tenantId)
            .Select(x => x.Date.Year)
            .Distinct()
            .OrderByDescending(x => x)
            .ToList();
        // A year without documents is replaced by the newest document year, or by the current year
        // when there are no documents at all. With documents in two years and an unknown year
        // requested, the later of the two is picked.
        if (!AvailableYears.Contains(SelectedYear))
            SelectedYear = AvailableYears.Count > 0 ? AvailableYears[0] : DateTime.Now.Year;

        ExistingSnapshots = LoadSavedClosings(paths, tenantId);
        // On the saved tab no period is built, so SavedSnapshot stays null there as well, because
        // SamePeriod rejects null.
        PeriodSnapshot = SelectedType == "saved" ? null : BuildClosingSnapshot(data, tenantId, SelectedType, SelectedYear, SelectedMonth, SelectedDay);
        // ExistingSnapshots is ordered newest first, so among several saved closings of one period
        // the most recently created one wins.
        SavedSnapshot = ExistingSnapshots.FirstOrDefault(x => SamePeriod(x, PeriodSnapshot));
        // Without preview this is null whenever the period has not been saved yet.
        DisplaySnapshot = ShowPreview ? PeriodSnapshot : SavedSnapshot;
    }

    private static bool SamePeriod(ClosingSnapshot? item, ClosingSnapshot? other)
    {
        // Rejecting null lets OnGet pass a missing period snapshot without a separate check.
        if (item is null || other is null)
            return false;

        // A missing month counts as 0 on both sides. The range and tenant must match too, so equal
        // periods of different tenants stay apart.
        return item.TypeKey == other.TypeKey
               && item.Year == other.Year
               && ((item.Month ?? 0) == (other.Month ?? 0))
               && item.From == other.From
               && item.To == other.To
               && item.TenantId == other.TenantId;
    }

    /// <summary>
    /// For example " Year " gives "year"; null, blank or unknown text gives "day".
    /// </summary>
    private static string NormalizeTypeKey(string? type)
        => (type ?? "").Trim().ToLowerInvariant() switch { "month" => "month", "year" => "year", _ => "day" };

    private static DateOnly ParseDateOnly(string? value, DateOnly fallback)
        => DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : fallback;

    /// <summary>
    /// Both LoadSavedClosings and WriteSnapshot resolve through this, so reading and writing always
    /// use the same root.
    /// </summary>
    private static string ClosingFolder(AppPaths paths) => Path.Combine(paths.DataRootPath, "Closings");

    /// <summary>
    /// The saved closings of the tenant (of every tenant when none is given), newest first.
    /// </summary>
    private static List<ClosingSnapshot> LoadSavedClosings(AppPaths paths, Guid? tenantId)
    {
        var rootDir = new DirectoryInfo(ClosingFolder(paths));
        // Creating the folder first means GetDirectories returns an empty list on a new data root
        // instead of failing.
        Directory.CreateDirectory(rootDir.FullName);

        // A subfolder without closing.json, or with JSON that does not parse, yields null in
        // LoadSnapshot and is filtered out.
        return rootDir.GetDirectories()
            .Select(x => new FileInfo(Path.Combine(x.FullName, "closing.json")))
            .Select(x => LoadSnapshot(x))
            .Where(x => x is not null && (!tenantId.HasValue || x.TenantId == tenantId))
            .Select(x => x!)
            .OrderByDescending(x => x.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// The "N" format (32 hex digits, no hyphens) matches the folder names that WriteSnapshot
    /// creates.
    /// </summary>
    private static ClosingSnapshot? LoadSnapshotById(AppPaths paths, Guid id)
        => LoadSnapshot(new FileInfo(Path.Combine(ClosingFolder(paths), id.ToString("N"), "closing.json")));

    private static ClosingSnapshot? LoadSnapshot(FileInfo file)
    {
        if (!file.Exists)
            return null;

        try
        {
            // Any read or parse error returns null, so one damaged file hides only that closing.
            var json = System.IO.File.ReadAllText(file.FullName);
            return JsonSerializer.Deserialize<ClosingSnapshot>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch
        {
            return null;
        }
    }

    private static void WriteSnapshot(AppPaths paths, ClosingSnapshot snapshot)
    {
        // Saving again under the same id overwrites that folder's closing.json.
        var dir = Path.Combine(ClosingFolder(paths), snapshot.Id.ToString("N"));
        Directory.CreateDirectory(dir);
        System.IO.File.WriteAllText(Path.Combine(dir, "closing.json"), JsonSerializer.Serialize(snapshot, JsonOptions));
    }

    /// <summary>
    /// Invariant formatting keeps the digits culture-independent. The version is padded to two
    /// digits, so version 3 gives "v03" and version 12 gives "v12". Seconds in the timestamp
    /// separate two exports of one period.
    /// </summary>
    private static string BaseFileName(ClosingSnapshot snapshot)
        => FormattableString.Invariant($"{snapshot.Kind}_{snapshot.From:yyyy-MM-dd}_{snapshot.To:yyyy-MM-dd}_v{snapshot.Version:00}_{snapshot.CreatedAt:yyyyMMdd-HHmmss}");

    private static void AssignFileNames(ClosingSnapshot snapshot)
    {
        // The three file names differ only by extension.
        snapshot.BaseFileName = BaseFileName(snapshot);
        snapshot.PdfFileName = snapshot.BaseFileName + ".pdf";
        snapshot.CsvFileName = snapshot.BaseFileName + ".csv";
        snapshot.HtmlFileName = snapshot.BaseFileName + ".html";
    }

    /// <summary>
    /// The order of checks decides the status. Nothing open gives Bezahlt even when due. A due
    /// invoice gives Überfällig before any part payment is considered. So 50 paid and 50 open gives
    /// Überfällig when due, Teilbezahlt otherwise, and Offen when nothing is paid.
    /// </summary>
    private static string InvoiceStatus(Document document, decimal paid, decimal open)
        => open <= 0M ? "Bezahlt" : EvtetecStore.IsInvoicePaymentDue(document) ? "Überfällig" : paid > 0M ? "Teilbezahlt" : "Offen";

    /// <summary>
    /// A blank stored status is shown as "neu erstellt".
    /// </summary>
    private static string StatusLabel(ClosingSnapshot snapshot)
        => string.IsNullOrWhiteSpace(snapshot.Status) ? "neu erstellt" : snapshot.Status;

    /// <summary>
    /// One CSV line: amounts with two decimals in German notation, texts quoted when they hold the
    /// separator, a quote or a line break.
    /// </summary>
    private static string CsvLine(params object[] values)
        => string.Join(";", values.Select(x => x is decimal amount ? amount.ToString("0.00", De) : CsvText(x?.ToString() ?? "")));

    /// <summary>
    /// Text without separator, quote or line break stays bare. Otherwise the text is wrapped in
    /// quotes and inner quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    private static string CsvText(string text)
        => text.IndexOfAny([';', '"', '\r', '\n']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;

    private static string FormatDate(DateOnly date) => date.ToString("dd.MM.yyyy", De);

    private static string EscapeHtml(string? value) => WebUtility.HtmlEncode(value ?? "");

    /// <summary>
    /// With de-DE and N2, 1234.5 becomes "1.234,50", followed by a space and the snapshot's
    /// currency symbol.
    /// </summary>
    private static string Money(ClosingSnapshot snapshot, decimal amount) => amount.ToString("N2", De) + " " + snapshot.CurrencySymbol;

    private static void SummaryBox(StringBuilder html, string label, string value)
        => html.AppendLine("<div><span>" + EscapeHtml(label) + "</span><strong>" + EscapeHtml(value) + "</strong></div>");

    private static void AppendInvoiceHtml(StringBuilder html, ClosingSnapshot snapshot, string title, List<ClosingInvoiceRow> rows)
    {
        html.AppendLine("<h2>" + EscapeHtml(title) + "</h2>");
        // An empty list gets its heading and a note instead of an empty table.
        if (rows.Count == 0)
        {
            html.AppendLine("<div class=\"muted\">Keine Einträge.</div>");
            return;
        }
        html.AppendLine("<table><thead><tr><th>Datum</th><th>Nr.</th><th>Kunde</th><th>Status</th><th>Fällig</th><th class=\"right\">Netto</th><th class=\"right\">MwSt.</th><th class=\"right\">Brutto</th><th class=\"right\">Bezahlt</th><th class=\"right\">Offen</th></tr></thead><tbody>");
        foreach (var row in rows)
        {
            // The cell order must follow the header columns above. Dates and amounts are
            // formatted, and text fields are HTML-encoded.
            html.AppendLine("<tr><td>" + FormatDate(row.Date) + "</td><td>" + EscapeHtml(row.Number) + "</td><td>" + EscapeHtml(row.CustomerName) + "</td><td>" + EscapeHtml(row.Status) + "</td><td>" + FormatDate(row.DueDate) + "</td><td class=\"right\">" + Money(snapshot, row.Net) + "</td><td class=\"right\">" + Money(snapshot, row.Vat) + "</td><td class=\"right\">" + Money(snapshot, row.Gross) + "</td><td class=\"right\">" + Money(snapshot, row.Paid) + "</td><td class=\"right\">" + Money(snapshot, row.Open) + "</td></tr>");
        }
        html.AppendLine("</tbody></table>");
    }

    private static void AppendPaymentHtml(StringBuilder html, ClosingSnapshot snapshot, string title, List<ClosingPaymentRow> rows)
    {
        html.AppendLine("<h2>" + EscapeHtml(title) + "</h2>");
        if (rows.Count == 0)
        {
            html.AppendLine("<div class=\"muted\">Keine Einträge.</div>");
            return;
        }
        html.AppendLine("<table><thead><tr><th>Zahlungsdatum</th><th>Rechnung</th><th>Kunde</th><th>Art</th><th>Konto</th><th>Hinweis</th><th class=\"right\">Betrag</th></tr></thead><tbody>");
        foreach (var row in rows)
        {
            // The cell order must follow the header above. Only the amount column is
            // right-aligned, matching its header cell.
            html.AppendLine("<tr><td>" + FormatDate(row.PaymentDate) + "</td><td>" + EscapeHtml(row.InvoiceNumber) + "</td><td>" + EscapeHtml(row.CustomerName) + "</td><td>" + EscapeHtml(row.Method) + "</td><td>" + EscapeHtml(row.Account) + "</td><td>" + EscapeHtml(row.Note) + "</td><td class=\"right\">" + Money(snapshot, row.Amount) + "</td></tr>");
        }
        html.AppendLine("</tbody></table>");
    }
}
