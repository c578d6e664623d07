#pragma warning disable 1591

namespace ValteTix.Pages
{
    #line default
    using System;
    using System.Linq;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
    #line 2 "C:\Daten\Arbeit\GitHub\Auftrag4Works\ValteTix_v2.2.2(3)\Pages\Closings.cshtml"
    using ValteTix.Models;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 3 "C:\Daten\Arbeit\GitHub\Auftrag4Works\ValteTix_v2.2.2(3)\Pages\Closings.cshtml"
    using ValteTix.Services;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 4 "C:\Daten\Arbeit\GitHub\Auftrag4Works\ValteTix_v2.2.2(3)\Pages\Closings.cshtml"
    using System.Globalization;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 5 "C:\Daten\Arbeit\GitHub\Auftrag4Works\ValteTix_v2.2.2(3)\Pages\Closings.cshtml"
    using System.Text;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 6 "C:\Daten\Arbeit\GitHub\Auftrag4Works\ValteTix_v2.2.2(3)\Pages\Closings.cshtml"
    using System.Text.Json;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 7 "C:\Daten\Arbeit\GitHub\Auftrag4Works\ValteTix_v2.2.2(3)\Pages\Closings.cshtml"
    using ValteTix.Services;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 8 "C:\Daten\Arbeit\GitHub\Auftrag4Works\ValteTix_v2.2.2(3)\Pages\Closings.cshtml"
    using System.Linq;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 9 "C:\Daten\Arbeit\GitHub\Auftrag4Works\ValteTix_v2.2.2(3)\Pages\Closings.cshtml"
    using Microsoft.AspNetCore.Authorization;

    #line default
    #line hidden
    #nullable disable
    public sealed partial class ClosingsModel : global::Microsoft.AspNetCore.Mvc.RazorPages.PageModel
    {
        #pragma warning disable 1998
        public IActionResult OnGetExportCsv([FromServices] EvtetecStore store, string type, int year, int? month, string date)
        {
            var data = store.Load();
            var typeKey = NormalizeTypeKey(type);
            if (!EvtetecStore.EmployeeCanUseClosingType(data, EvtetecStore.CurrentEmployeeId(data, Request), typeKey))
            {
                TempData["ClosingWarning"] = "Für diesen Abschluss fehlt die Berechtigung.";
                return RedirectToPage("/Closings", new { type = "day" });
            }
            var tenantId = EvtetecStore.CurrentTenantId(data, Request);
            var snap = BuildClosingSnapshot(data, tenantId, typeKey, year, month, ParseDateOnly(date, DateOnly.FromDateTime(DateTime.Today)));
            var csv = BuildClosingCsv(snap);
            var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray();
            return File(bytes, "text/csv; charset=utf-8", BaseFileName(snap) + ".csv");
        }

        public IActionResult OnGetExportPdf([FromServices] EvtetecStore store, string type, int year, int? month, string date)
        {
            var data = store.Load();
            var typeKey = NormalizeTypeKey(type);
            if (!EvtetecStore.EmployeeCanUseClosingType(data, EvtetecStore.CurrentEmployeeId(data, Request), typeKey))
            {
                TempData["ClosingWarning"] = "Für diesen Abschluss fehlt die Berechtigung.";
                return RedirectToPage("/Closings", new { type = "day" });
            }
            var tenantId = EvtetecStore.CurrentTenantId(data, Request);
            var snap = BuildClosingSnapshot(data, tenantId, typeKey, year, month, ParseDateOnly(date, DateOnly.FromDateTime(DateTime.Today)));
            if (!TryBuildClosingPdf(snap, out var bytes, out var error))
            {
                TempData["ClosingWarning"] = error;
                return RedirectToPage("/Closings", new { type = snap.TypeKey, year = snap.Year, month = snap.Month, date = snap.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), import = 1 });
            }
            return File(bytes, "application/pdf", BaseFileName(snap) + ".pdf");
        }

        public IActionResult OnPostSave([FromServices] EvtetecStore store, [FromServices] AppPaths paths, string type, int year, int? month, string date)
        {
            var data = store.Load();
            var tenantId = EvtetecStore.CurrentTenantId(data, Request);
            var typeKey = NormalizeTypeKey(type);
            if (!EvtetecStore.EmployeeCanUseClosingType(data, EvtetecStore.CurrentEmployeeId(data, Request), typeKey))
            {
                TempData["ClosingWarning"] = "Für diesen Abschluss fehlt die Berechtigung.";
                return RedirectToPage("/Closings", new { type = "day" });
            }
            var dayDate = ParseDateOnly(date, DateOnly.FromDateTime(DateTime.Today));
            var draft = BuildClosingSnapshot(data, tenantId, typeKey, year, month, dayDate);
            var versionsForPeriod = LoadSavedClosings(paths, tenantId).Count(x => SamePeriod(x, draft));
            var snap = BuildClosingSnapshot(data, tenantId, typeKey, year, month, dayDate, version: versionsForPeriod + 1, status: versionsForPeriod == 0 ? "gespeichert" : "neu erstellt");
            AssignFileNames(snap);
            var dir = ClosingFolder(paths);
            Directory.CreateDirectory(dir);
            var csv = BuildClosingCsv(snap);
            System.IO.File.WriteAllBytes(Path.Combine(dir, snap.CsvFileName), Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray());
            var html = BuildClosingHtml(snap);
            System.IO.File.WriteAllText(Path.Combine(dir, snap.HtmlFileName), html, Encoding.UTF8);
            byte[] pdfBytes;
            string pdfError;
            var pdfOk = TryBuildClosingPdf(snap, out pdfBytes, out pdfError);
            if (pdfOk)
                System.IO.File.WriteAllBytes(Path.Combine(dir, snap.PdfFileName), pdfBytes);
            else
                snap.PdfFileName = "";
            WriteSnapshot(paths, snap);
            TempData["ClosingMessage"] = versionsForPeriod == 0 ? snap.Title + " wurde als Momentaufnahme gespeichert." : $"{snap.Title} wurde als neue Version {snap.Version} gespeichert. Vorhandene Abschlüsse bleiben erhalten.";
            if (!pdfOk)
                TempData["ClosingWarning"] = pdfError + " Der Abschluss wurde trotzdem als HTML und CSV gespeichert.";
            return RedirectToPage("/Closings", new { type = "saved", saved = snap.Id });
        }

        public IActionResult OnPostArchive([FromServices] AppPaths paths, Guid id)
        {
            var data = HttpContext.RequestServices.GetRequiredService<EvtetecStore>().Load();
            if (!EvtetecStore.EmployeeCanUseClosingType(data, EvtetecStore.CurrentEmployeeId(data, Request), "month"))
            {
                TempData["ClosingWarning"] = "Für gespeicherte Abschlüsse fehlt die Berechtigung.";
                return RedirectToPage("/Closings", new { type = "day" });
            }
            var tenantId = EvtetecStore.CurrentTenantId(data, Request);
            var snap = LoadSnapshotById(paths, id);
            if (snap == null || (tenantId.HasValue && snap.TenantId != tenantId))
                return RedirectToPage("/Closings", new { type = "saved" });
            snap.Status = "archiviert";
            WriteSnapshot(paths, snap);
            TempData["ClosingMessage"] = snap.Title + " wurde archiviert.";
            return RedirectToPage("/Closings", new { type = "saved", saved = snap.Id });
        }

        public IActionResult OnGetDownload([FromServices] AppPaths paths, Guid id, string format)
        {
            var data = HttpContext.RequestServices.GetRequiredService<EvtetecStore>().Load();
            if (!EvtetecStore.EmployeeCanUseClosingType(data, EvtetecStore.CurrentEmployeeId(data, Request), "month"))
                return Forbid();
            var tenantId = EvtetecStore.CurrentTenantId(data, Request);
            var snap = LoadSnapshotById(paths, id);
            if (snap == null || (tenantId.HasValue && snap.TenantId != tenantId))
                return NotFound();
            var fmt = (format ?? "").Trim().ToLowerInvariant();
            string file = fmt == "pdf" ? snap.PdfFileName : fmt == "csv" ? snap.CsvFileName : fmt == "html" ? snap.HtmlFileName : "";
            if (string.IsNullOrWhiteSpace(file))
                return NotFound();
            var path = Path.Combine(ClosingFolder(paths), Path.GetFileName(file));
            if (!System.IO.File.Exists(path))
                return NotFound();
            Response.Headers["Content-Disposition"] = fmt == "pdf" || fmt == "html" ? "inline; filename=\"" + file + "\"" : "attachment; filename=\"" + file + "\"";
            var contentType = fmt == "pdf" ? "application/pdf" : fmt == "html" ? "text/html; charset=utf-8" : "text/csv; charset=utf-8";
            return File(System.IO.File.ReadAllBytes(path), contentType);
        }


        private static ClosingSnapshot BuildClosingSnapshot(EvtetecData data, Guid? tenantId, string typeKey, int year, int? month, DateOnly? dayDate = null, int version = 1, string status = "neu erstellt")
        {
            typeKey = NormalizeTypeKey(typeKey);
            var m = typeKey == "month" ? Math.Clamp(month ?? DateTime.Today.Month, 1, 12) : (int?)null;
            var day = typeKey == "day" ? dayDate ?? DateOnly.FromDateTime(DateTime.Today) : (DateOnly?)null;
            var from = typeKey == "day" ? day!.Value : typeKey == "month" ? new DateOnly(year, m!.Value, 1) : new DateOnly(year, 1, 1);
            var to = typeKey == "day" ? day!.Value : typeKey == "month" ? from.AddMonths(1).AddDays(-1) : new DateOnly(year, 12, 31);
            var tenant = EvtetecStore.FindTenant(data, tenantId);
            var smallBusinessMode = tenant?.SmallBusinessMode ?? data.Company.SmallBusinessMode;
            var currency = EvtetecStore.CurrencyFor(data, tenantId);
            var kind = typeKey == "day" ? "Tagesabschluss" : typeKey == "month" ? "Monatsabschluss" : "Jahresabschluss";
            var monthName = m is null ? "" : CultureInfo.GetCultureInfo("de-DE").DateTimeFormat.GetMonthName(m.Value);
            var tenantDocs = data.Documents.Where(x => x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) && (!tenantId.HasValue || x.TenantId == tenantId)).ToList();
            var invoices = tenantDocs.Where(x => !EvtetecStore.IsCanceledDocument(x)).Where(x => x.Date >= from && x.Date <= to).Select(x => BuildInvoiceRow(data, x, false)).OrderBy(x => x.Date).ThenBy(x => x.Number).ToList();
            var cancellations = tenantDocs.Where(EvtetecStore.IsCanceledDocument).Where(x => x.Date >= from && x.Date <= to).Select(x => BuildInvoiceRow(data, x, true)).OrderBy(x => x.Date).ThenBy(x => x.Number).ToList();
            var payments = data.Payments.Select(x => new { Payment = x, Document = data.Documents.FirstOrDefault(d => d.Id == x.DocumentId) }).Where(x => x.Document != null && x.Payment.Date >= from && x.Payment.Date <= to && (!tenantId.HasValue || x.Document!.TenantId == tenantId) && x.Document!.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase)).Select(x => BuildPaymentRow(data, x.Payment, x.Document!)).OrderBy(x => x.PaymentDate).ThenBy(x => x.InvoiceNumber).ToList();
            var openItems = tenantDocs.Where(x => !EvtetecStore.IsCanceledDocument(x)).Where(x => x.Date <= to).Select(x => BuildInvoiceRow(data, x, false)).Where(x => x.Open > 0).OrderBy(x => x.DueDate).ThenBy(x => x.Number).ToList();
            var deliveryHintCount = data.Documents.Where(x => x.Type.Equals("Lieferschein", StringComparison.OrdinalIgnoreCase) && (!tenantId.HasValue || x.TenantId == tenantId) && x.Date >= from && x.Date <= to && !data.Documents.Any(d => d.SourceDocumentId == x.Id && d.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) && !EvtetecStore.IsCanceledDocument(d))).Count();
            var snap = new ClosingSnapshot
            {
                Id = Guid.NewGuid(),
                TypeKey = typeKey,
                Kind = kind,
                Title = typeKey == "day" ? "Tagesabschluss " + from.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE")) : typeKey == "month" ? $"Monatsabschluss {monthName} {year}" : $"Jahresabschluss {year}",
                TenantId = tenantId,
                TenantName = EvtetecStore.TenantName(data, tenantId),
                Year = from.Year,
                Month = typeKey == "day" ? from.Month : m,
                From = from,
                To = to,
                PeriodLabel = typeKey == "day" ? from.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE")) : typeKey == "month" ? $"{monthName} {year}" : year.ToString(CultureInfo.InvariantCulture),
                CreatedAt = DateTime.Now,
                Version = version,
                Status = status,
                CurrencySymbol = string.IsNullOrWhiteSpace(currency.Symbol) ? currency.Code : currency.Symbol,
                SmallBusinessMode = smallBusinessMode,
                SmallBusinessNote = tenant?.SmallBusinessNote ?? data.Company.SmallBusinessNote,
                DeliveryHintCount = deliveryHintCount,
                Invoices = invoices,
                Payments = payments,
                OpenItems = openItems,
                Cancellations = cancellations
            };
            snap.Summary = BuildSummary(snap);
            if (typeKey == "year")
                snap.Months = BuildMonthRows(data, tenantId, year);
            return snap;
        }

    }
}
#pragma warning restore 1591
