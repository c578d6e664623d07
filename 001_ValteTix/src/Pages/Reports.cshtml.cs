/*
 * Handles the report page's requests: saving and deleting per-tenant report queries, and serving
 * CSV, PDF and DATEV-style CSV downloads. Each handler loads the whole store and resolves the
 * tenant from the request. Export handlers overwrite any tenantId from the query string with that
 * tenant, so exports cover only the current tenant. BuildReport drives the CSV and PDF exports:
 * BuildRows turns invoice documents into rows with gross, paid and open amounts. Date and status
 * filters, payments, reminders, employee and category rankings and a comparison-period change rate
 * are then derived from those rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

public partial class ReportsModel : PageModel
{
    /// <summary>
    /// Stores the current filters as a named query tied to the current tenant. A blank name becomes
    /// a timestamped default, and a blank view or compare falls back to overview and
    /// previous-month. After saving, the redirect passes the raw inputs back so the page reopens
    /// with the same filters.
    /// </summary>
    public IActionResult OnPostSaveQuery(
        [FromServices] EvtetecStore store,
        string name,
        string from,
        string to,
        string employeeId,
        string status,
        string view,
        string compare)
    {
        var data = store.Load();
        var tenantId = EvtetecStore.CurrentTenantId(data, Request);
        var today = DateOnly.FromDateTime(DateTime.Today);
        data.SavedReportQueries.Add(new SavedReportQuery
        {
            Name = string.IsNullOrWhiteSpace(name) ? $"Bericht {DateTime.Now:dd.MM.yyyy HH:mm}" : name.Trim(),
            From = ParseDate(from, today),
            To = ParseDate(to, today),
            TenantId = tenantId,
            EmployeeId = ParseGuid(employeeId),
            Status = status ?? "",
            View = string.IsNullOrWhiteSpace(view) ? "overview" : view,
            Compare = string.IsNullOrWhiteSpace(compare) ? "previous-month" : compare,
            CreatedAt = DateTime.Now
        });
        store.Save(data);
        return RedirectToPage("/Reports", new { from, to, employeeId, status, view, compare });
    }

    /// <summary>
    /// The delete matches both id and tenant, so an id from another tenant removes nothing. An
    /// unknown id also removes nothing, but the data is still saved.
    /// </summary>
    public IActionResult OnPostDeleteQuery([FromServices] EvtetecStore store, Guid id)
    {
        var data = store.Load();
        var tenantId = EvtetecStore.CurrentTenantId(data, Request);
        data.SavedReportQueries.RemoveAll(x => x.Id == id && x.TenantId == tenantId);
        store.Save(data);
        return RedirectToPage("/Reports");
    }

    public IActionResult OnGetExcel(
        [FromServices] EvtetecStore store,
        string from,
        string to,
        Guid? tenantId,
        Guid? employeeId,
        string status,
        string view,
        string compare)
    {
        var data = store.Load();
        // The incoming tenantId is discarded here in favour of the request's tenant before any
        // filtering.
        tenantId = EvtetecStore.CurrentTenantId(data, Request);
        var start = ParseDate(from, DateOnly.FromDateTime(DateTime.Today));
        var end = ParseDate(to, DateOnly.FromDateTime(DateTime.Today));
        // Reversed bounds are swapped, so from 31.03 and to 01.03 becomes the range 01.03 to
        // 31.03.
        if (end < start) (start, end) = (end, start);
        var report = BuildReport(data, start, end, tenantId, employeeId, status ?? "", compare ?? "previous-month");
        var csv = BuildCsv(report.Rows);
        // The UTF-8 byte order mark is prepended to the CSV bytes so spreadsheet programs detect
        // the encoding and show umlauts correctly.
        return File(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray(), "text/csv; charset=utf-8", $"evtetec-berichte-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
    }

    public IActionResult OnGetPdf(
        [FromServices] EvtetecStore store,
        string from,
        string to,
        Guid? tenantId,
        Guid? employeeId,
        string status,
        string view,
        string compare)
    {
        var data = store.Load();
        tenantId = EvtetecStore.CurrentTenantId(data, Request);
        var start = ParseDate(from, DateOnly.FromDateTime(DateTime.Today));
        var end = ParseDate(to, DateOnly.FromDateTime(DateTime.Today));
        var report = BuildReport(data, start, end, tenantId, employeeId, status ?? "", compare ?? "previous-month");
        return File(BuildPdf(data, report, start, end, tenantId), "application/pdf", $"evtetec-bericht-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");
    }

    public IActionResult OnGetDatev(
        [FromServices] EvtetecStore store,
        [FromServices] LicenseService licenses,
        string from,
        string to,
        Guid? tenantId,
        Guid? employeeId,
        string status,
        string view,
        string compare)
    {
        // The license check runs before the store is loaded, so an unlicensed request is
        // redirected with the blocked feature key and reads no data.
        if (!CanUseAdvancedReports(licenses.Current()))
            return RedirectToPage("/License", new { blocked = "reports.advanced" });
        var data = store.Load();
        tenantId = EvtetecStore.CurrentTenantId(data, Request);
        var start = ParseDate(from, DateOnly.FromDateTime(DateTime.Today));
        var end = ParseDate(to, DateOnly.FromDateTime(DateTime.Today));
        var csv = BuildDatevCsv(data, start, end, tenantId, employeeId, status ?? "");
        return File(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray(), "text/csv; charset=utf-8", $"evtetec-datev-steuerberater-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
    }

    /// <summary>
    /// Rows come out newest first, with ties broken by descending number. Payments count when they
    /// are dated in the range and belong either to a filtered row or to any document matching the
    /// tenant and employee. So payments on invoices excluded by the status filter, or on other
    /// document types, still add to the paid total.
    /// </summary>
    private static ReportSnapshot BuildReport(EvtetecData data, DateOnly from, DateOnly to, Guid? tenantId, Guid? employeeId, string status, string compare)
    {
        if (to < from) (from, to) = (to, from);

        var allRows = BuildRows(data, tenantId, employeeId);
        var rows = allRows
            .Where(x => x.Date >= from && x.Date <= to)
            .Where(x => MatchesStatus(x, status))
            .OrderByDescending(x => x.Date)
            .ThenByDescending(x => x.Number)
            .ToList();
        var invoiceIds = rows.Select(x => x.Id).ToHashSet();
        var payments = data.Payments
            .Where(x => x.Date >= from && x.Date <= to)
            .Where(x => invoiceIds.Contains(x.DocumentId) || data.Documents.Any(d => d.Id == x.DocumentId
                && (!tenantId.HasValue || d.TenantId == tenantId)
                && (!employeeId.HasValue || d.EmployeeId == employeeId)))
            .ToList();
        // Only invoices with an open balance and a due date strictly before today count as
        // overdue, so an invoice due today is not overdue.
        var overdueInvoices = rows.Count(x => x.Open > 0 && x.DueDate < DateOnly.FromDateTime(DateTime.Today));
        var partlyPaidInvoices = rows.Count(x => x.Paid > 0 && x.Open > 0);
        // Reminders are counted directly from documents with the date, tenant and employee
        // filters, and the status filter does not apply to them.
        var reminderCount = data.Documents.Count(x => IsReminder(x.Type) && x.Date >= from && x.Date <= to
            && (!tenantId.HasValue || x.TenantId == tenantId)
            && (!employeeId.HasValue || x.EmployeeId == employeeId));
        var months = BuildMonths(data, from, to, tenantId, employeeId);
        // Grouping is by display name, so two employees with the same name are merged. Only the
        // eight with the highest revenue are kept.
        var employees = rows
            .GroupBy(x => x.EmployeeName)
            .Select(x => new EmployeeReportRow(x.Key, x.Count(), x.Sum(row => row.Gross)))
            .OrderByDescending(x => x.Revenue)
            .Take(8)
            .ToList();
        var categories = BuildCategoryRows(data, rows)
            .OrderByDescending(x => x.Revenue)
            .ThenBy(x => x.Name)
            .Take(10)
            .ToList();
        var (compareFrom, compareTo, compareLabel) = CompareRange(from, to, compare);
        // Comparison rows ignore the status filter and only apply tenant, employee and the
        // comparison date range; cancelled invoices stay out, as in the report's own rows.
        var compareRows = BuildRows(data, tenantId, employeeId).Where(x => x.Status != "Storniert")
            .Where(x => x.Date >= compareFrom && x.Date <= compareTo)
            .ToList();
        var compareRevenue = compareRows.Sum(x => x.Gross);
        var currentRevenue = rows.Sum(x => x.Gross);
        // For example, a comparison revenue of 1000 and a current revenue of 1250 give 0.25. A
        // comparison revenue of 0 gives 1 if there is any current revenue and 0 otherwise, which
        // avoids dividing by zero.
        var changeRate = compareRevenue == 0 ? (currentRevenue > 0 ? 1m : 0m) : (currentRevenue - compareRevenue) / compareRevenue;
        return new ReportSnapshot(rows, months, employees, categories, rows.Sum(x => x.Gross), payments.Sum(x => x.Amount), rows.Sum(x => x.Open), rows.Count, payments.Count, overdueInvoices, partlyPaidInvoices, reminderCount, changeRate, compareLabel);
    }

    /// <summary>
    /// Builds rows for all invoices of the tenant and employee regardless of date; callers filter
    /// by date afterwards. The type check is case-insensitive on Rechnung. Each row costs several
    /// store lookups, and BuildReport calls this twice, once for the report range and once for the
    /// comparison range.
    /// </summary>
    private static List<InvoiceReportRow> BuildRows(EvtetecData data, Guid? tenantId, Guid? employeeId)
    {
        return data.Documents
            .Where(x => x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase))
            .Where(x => !tenantId.HasValue || x.TenantId == tenantId)
            .Where(x => !employeeId.HasValue || x.EmployeeId == employeeId)
            .Select(x =>
            {
                var tenant = EvtetecStore.FindTenant(data, x.TenantId);
                // When no tenant is found, the company-wide small-business setting decides how
                // totals are calculated.
                var totals = EvtetecStore.CalculateTotals(x, tenant?.SmallBusinessMode ?? data.Company.SmallBusinessMode);
                var paid = EvtetecStore.PaidTotal(data, x.Id);
                var open = EvtetecStore.OpenAmount(data, x);
                var customer = data.Customers.FirstOrDefault(c => c.Id == x.CustomerId);
                return new InvoiceReportRow(
                    x.Id,
                    x.TenantId,
                    x.EmployeeId,
                    x.Date,
                    x.DueDate,
                    x.Number,
                    customer?.Name ?? "Ohne Kunde",
                    EvtetecStore.EmployeeName(data, x.EmployeeId),
                    DocumentCategories(data, x),
                    ReportStatus(x, paid, open),
                    totals.Gross,
                    paid,
                    open);
            })
            .ToList();
    }

    /// <summary>
    /// Revenue is summed per item line: net in small-business mode and gross otherwise. The count
    /// is therefore item lines, not invoices. Categories whose revenue sums to exactly zero are
    /// dropped.
    /// </summary>
    private static List<CategoryReportRow> BuildCategoryRows(EvtetecData data, IEnumerable<InvoiceReportRow> invoiceRows)
    {
        var invoiceIds = invoiceRows.Select(x => x.Id).ToHashSet();
        return data.Documents
            .Where(x => invoiceIds.Contains(x.Id))
            .SelectMany(document =>
            {
                var tenant = EvtetecStore.FindTenant(data, document.TenantId);
                var smallBusiness = tenant?.SmallBusinessMode ?? data.Company.SmallBusinessMode;
                return document.Items.Select(item => new
                {
                    Category = ItemCategory(data, item),
                    Revenue = smallBusiness ? item.NetTotal : item.GrossTotal
                });
            })
            .GroupBy(x => x.Category)
            .Select(x => new CategoryReportRow(x.Key, x.Count(), x.Sum(row => row.Revenue)))
            .Where(x => x.Revenue != 0)
            .ToList();
    }

    /// <summary>
    /// Includes sessions whose login falls between the start of the from day and the end of the to
    /// day. Sessions are grouped by employee name, falling back to the login name. A session
    /// without a logout runs until now. Negative spans are clamped to zero. For example, 08:00 to
    /// 09:29:40 is 89.67 minutes, which rounds to 90.
    /// </summary>
    private static List<LoginWorkRow> BuildLoginWorkRows(EvtetecData data, DateOnly from, DateOnly to, Guid? employeeId)
    {
        var fromDateTime = from.ToDateTime(TimeOnly.MinValue);
        var toDateTime = to.ToDateTime(TimeOnly.MaxValue);
        return data.LoginSessions
            .Where(x => x.LoginAt >= fromDateTime && x.LoginAt <= toDateTime)
            .Where(x => !employeeId.HasValue || x.EmployeeId == employeeId)
            .GroupBy(x => string.IsNullOrWhiteSpace(x.EmployeeName) ? x.LoginName : x.EmployeeName)
            .Select(x => new LoginWorkRow(
                string.IsNullOrWhiteSpace(x.Key) ? "Unbekannt" : x.Key,
                x.Count(),
                x.Sum(row => Math.Max(0, (int)Math.Round(((row.LogoutAt ?? DateTime.Now) - row.LoginAt).TotalMinutes)))))
            .OrderByDescending(x => x.TotalMinutes)
            .ThenBy(x => x.Name)
            .Take(8)
            .ToList();
    }

    /// <summary>
    /// Negative input becomes 0. For example, 135 gives "2 h 15 min", 45 gives "45 min" and 0 gives
    /// "0 min".
    /// </summary>
    private static string FormatDuration(int minutes)
    {
        var total = Math.Max(0, minutes);
        var hours = total / 60;
        var rest = total % 60;
        return hours > 0 ? $"{hours} h {rest:00} min" : $"{rest} min";
    }

    /// <summary>
    /// Keeps at most four distinct categories, compared case-insensitively, sorted and joined with
    /// commas. Because ItemCategory falls back to a label, the "Ohne Kategorie" result here mainly
    /// applies to documents without items.
    /// </summary>
    private static string DocumentCategories(EvtetecData data, Document document)
    {
        var categories = document.Items
            .Select(item => ItemCategory(data, item))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .Take(4)
            .ToList();
        return categories.Count == 0 ? "Ohne Kategorie" : string.Join(", ", categories);
    }

    /// <summary>
    /// The category is resolved in this order: the linked article's first category, then the
    /// normalized position type, then the fixed "Ohne Kategorie" label. An item without an
    /// ArticleId skips the article lookup.
    /// </summary>
    private static string ItemCategory(EvtetecData data, DocumentItem item)
    {
        var article = item.ArticleId.HasValue ? data.Articles.FirstOrDefault(x => x.Id == item.ArticleId.Value) : null;
        var category = FirstCategory(article?.Category);
        if (!string.IsNullOrWhiteSpace(category)) return category;
        var type = EvtetecStore.NormalizePositionType(item.PositionType);
        if (!string.IsNullOrWhiteSpace(type)) return type;
        return "Ohne Kategorie";
    }
}
