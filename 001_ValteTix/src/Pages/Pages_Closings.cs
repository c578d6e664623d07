/*
 * Renders the authorized closings page with monthly, yearly and DATEV period lists, their KPI
 * cards and an audit table of the vouchers those periods contain. ExecuteAsync first asks the
 * static Build helpers for the period lists, then writes the markup section by section. The
 * helpers find the tenant through the user whose Id equals store.CurrentUserId, and they filter
 * store documents by type names compared case-insensitively. While writing each period, the page
 * fetches that period's invoice and payment rows and appends them to the shared displayedAuditRows
 * list. The audit table at the end renders that list, so it must come after all three period
 * loops.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Linq;
using ValteTix.Models;
using ValteTix.Services;

namespace ValteTix.Pages
{
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Closings.cshtml")]
    [global::Microsoft.AspNetCore.Authorization.AuthorizeAttribute]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed partial class Pages_Closings : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page in one pass. The KPI cards come first, then the month, year and
        /// DATEV cards with their period entries and year pickers, then an optional save panel,
        /// then the audit table. Each period loop appends its rows to displayedAuditRows, so the
        /// table shows exactly what the loops collected. Because a document dated in a month also
        /// falls inside that month's year, the same voucher can appear once for the month and once
        /// for the year.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Sets the title for the layout, which reads it from ViewData when it renders the
            // head.
            ViewData["Title"] = "Abschlüsse";
            // The growth percentages come from ViewBag, and four zeros are used when nothing or
            // something other than an int array was stored. The KPI list reads indexes 0 to 3, so
            // a stored array must hold at least four values.
            var growth = ViewBag.Growth as int[] ?? [0, 0, 0, 0];
            // Formats the report sums with two decimals in German culture, so 1234.5 becomes
            // "1.234,50". The count is written unformatted.
            var kpiValues = new[]
            {
                $"{ReportSummary.Paid.ToString("n2", EvtetecFormat.GermanCulture)}",
                $"{ReportSummary.Sent.ToString("n2", EvtetecFormat.GermanCulture)}",
                $"{ReportSummary.Overdue.ToString("n2", EvtetecFormat.GermanCulture)}",
                $"{ReportSummary.Count}"
            };
            // Pairs each formatted value with its label, unit caption and a change text. Each
            // growth value is printed after a literal plus sign, so growth 5 shows "+5%".
            var kpis = new List<KpiItem>
            {
                new("Bezahlt", kpiValues[0], "€", $"+{growth[0]}%"),
                new("Offen versendet", kpiValues[1], "€", $"+{growth[1]}%"),
                new("Überfällig", kpiValues[2], "€", $"+{growth[2]}%"),
                new("Positionen", kpiValues[3], "netto", $"+{growth[3]}%"),
            };

            // All period lists are built before this page writes any markup, so an exception from
            // a store query surfaces before output for this page starts.
            var monthlyClosings = BuildMonthlyClosings(Store, Tenant, selectedYear);
            var yearlyClosings = BuildYearlyClosings(Store, Tenant, selectedYear);
            var datevExports = BuildDatevExports(Store, Tenant);
            var displayedSnapshots = BuildDisplayedSnapshots(Store, Tenant);
            var auditSnapshot = BuildAuditSnapshot(Store, Tenant);

            // Pushes what has been buffered so far to the response before the large static block
            // is written.
            await FlushAsync().ConfigureAwait(false);
            WriteLiteral(@"

<div class=""page-title"" style=""padding:0;margin-bottom:18px;"">
    <div class=""kpi-grid"" style=""margin-bottom:0;"">
        <h1>Abschlüsse</h1>
        <span>Monats-, Jahres- und Steuerabschluss</span>
    </div>
</div>

<div class=""card"">
    <div class=""card-body"">
        <div class=""helper-note"">
            Hier erstellst du aus den Daten unter „GoBD & DATEV“ feste Abschlüsse.
            Auswählbar sind Monats-, Jahres und DATEV-Abschlüsse.
            Monats- und Jahresabschluss zeigen die festgeschriebenen Rechnungen sowie seit ihnen verbuchte Mahn- und Zahlungsbelege im Abschlusszeitraum.
            Ein Abschluss kann als Vorschau betrachtet oder als dauerhafter Snapshot gespeichert werden.
        </div>

        <div class=""kpi-grid"" style=""margin-top:16px;"">
");
            // Writes one card per KPI. Write HTML-encodes title, value, caption and change text.
            foreach (var item in kpis)
            {
                WriteLiteral("                <div class=\"kpi-card\">\n                    <span>");
                Write(item.Title);
                WriteLiteral("</span>\n                    <strong>\n                        ");
                Write(item.Value);
                WriteLiteral(" <small>");
                Write(item.Caption);
                WriteLiteral("</small>\n                    </strong>\n                    <span>");
                Write(item.Change);
                WriteLiteral(" gegenüber letztem Jahr</span>\n                </div>\n");
            }
            WriteLiteral(@"        </div>
    </div>
</div>

<div class=""row"" style=""margin-top:18px;"">
    <div class=""col-xl-6"">
        <div class=""card h-100"">
            <div class=""card-header"">
                <div>
                    <h3 class=""card-title"">Monatsabschluss</h3>
                    <p class=""card-subtitle"">Dokumente im Kalendermonat inkl. Vorjahr und verbuchte Folgebelege.</p>
                </div>
            </div>
            <div class=""card-body"">
                <div class=""periods"">
");
            // Entries arrive newest month first from BuildMonthlyClosings. For each month, the
            // invoice and payment rows for its From to To range are collected with the type key
            // "Monat" and fed into the audit list before the entry is written.
            foreach (var closing in monthlyClosings)
            {
                var closingType = "Monat";
                var invoices = BuildInvoiceRows(Store, Tenant, closing.From, closing.To, closingType);
                var payments = BuildPaymentRows(Store, Tenant, closing.From, closing.To, closingType);

                // These appends are what later fills the audit table. Skipping them here would
                // drop this month's vouchers from the table without changing the period card.
                displayedAuditRows.AddRange (invoices);
                displayedAuditRows.AddRange (payments);
                WriteLiteral(@"                        <div class=""period"">
                            <div class=""time-title"">
                    <strong>");
                Write(closing.MonthName);
                WriteLiteral("</strong>\n                    <span>");
                // Dates are shown as day.month.year, for example 01.03. to 31.03. for March.
                Write(closing.From.ToString("dd.MM.yyyy", culture));
                WriteLiteral(" bis ");
                Write(closing.To.ToString("dd.MM.yyyy", culture));
                WriteLiteral("</span>\n                            </div>\n                            <div class=\"period-actions\">\n                                <a class=\"btn btn-sm btn-primary\" href=\"");
                // Url.Page turns the anonymous object into query parameters on /Closings. The
                // three links differ only in download=1 or pdf=1, which the page reads to choose
                // between viewing, downloading and PDF output.
                Write(Url.Page("/Closings", new { tab = "month", year = closing.Year, month = closing.Month }));
                WriteLiteral("\">Ansehen</a>\n                                <a class=\"btn btn-sm btn-outline-secondary\" href=\"");
                Write(Url.Page("/Closings", new { tab = "month", year = closing.Year, month = closing.Month, download = "1" }));
                WriteLiteral("\">Herunterladen</a>\n                                <a class=\"btn btn-sm btn-outline-danger\" href=\"");
                Write(Url.Page("/Closings", new { tab = "month", year = closing.Year, month = closing.Month, pdf = "1" }));
                WriteLiteral("\">PDF</a>\n                            </div>\n                        </div>\n");
            }
            WriteLiteral("                </div>\n                <form class=\"periods-switch\" method=\"get\" action=\"");
            // An empty page name resolves to the current page, so the form reloads Closings with
            // tab=month and the chosen year.
            Write(Url.Page(""));
            WriteLiteral("\" data-month-closings-form>\n            <input type=\"hidden\" name=\"tab\" value=\"month\">\n            <label class=\"field-label\" for=\"closingMonthYear\">Jahr</label>\n            <select class=\"form-select\" id=\"closingMonthYear\" name=\"year\">\n");
            // Lists every year in availableYears. Only the option equal to selectedYear gets the
            // selected attribute, so the picker opens on the year the lists were built for.
            foreach (int year in availableYears)
            {
                WriteLiteral("                    <option value=\"");
                Write(year);
                WriteLiteral("\"");
                WriteLiteral(selectedYear == year ? " selected=\"selected\"" : "");
                WriteLiteral(">");
                Write(year);
                WriteLiteral("</option>\n");
            }
            WriteLiteral("            </select>\n            <button class=\"btn btn-outline-primary\">Jahr anzeigen</button>\n        </form>\n            </div>\n        </div>\n    </div>\n");
            WriteLiteral("\n    <div class=\"col-xl-6\">\n        <div class=\"card h-100\">\n            <div class=\"card-header\">\n                <div>\n                    <h3 class=\"card-title\">Jahresabschluss</h3>\n                    <p class=\"card-subtitle\">Rechnungen aus dem Jahr inkl. allen folgenden Zahlungen im Kalenderjahr.</p>\n                </div>\n            </div>\n            <div class=\"card-body\">\n\n                <div class=\"periods\">\n");
            // Yearly entries cover every year up to selectedYear that has invoice-type documents,
            // newest first. Each entry collects its invoice and payment rows for 1 January to 31
            // December under the type key "Jahr".
            foreach (var closing in yearlyClosings)
            {
                var closingType = "Jahr";
                var invoices = BuildInvoiceRows(Store, Tenant, closing.From, closing.To, closingType);
                var payments = BuildPaymentRows(Store, Tenant, closing.From, closing.To, closingType);
                // Rows for the single day before the year starts, such as 31 December of the
                // previous year for year Y. They only add to the hint count shown on the entry.
                // They count neither as invoices of the year nor as audit-table rows.
                var cutoffInvoices = BuildInvoiceRows(Store, Tenant, closing.From.AddDays(-1), closing.From.AddDays(-1), closingType);
                // A row counts as a hint when its Warning holds anything other than whitespace.
                // Unlike the audit summary, this count also includes "Folgebeleg verbucht" and
                // "Offen".
                var warningCount = invoices.Count (item => !string.IsNullOrWhiteSpace(item.Warning));
                var cutoffWarnings = cutoffInvoices.Count (item => !string.IsNullOrWhiteSpace(item.Warning));

                displayedAuditRows.AddRange (invoices);
                displayedAuditRows.AddRange (payments);
                WriteLiteral(@"                        <div class=""period"">
                            <div class=""time-title"">
                                <strong>Jahr ");
                Write(closing.Year);
                WriteLiteral("</strong>\n                                <span>\n                                    ");
                Write(closing.From.ToString("dd.MM.yyyy"));
                WriteLiteral(" bis ");
                Write(closing.To.ToString("dd.MM.yyyy"));
                WriteLiteral(" · ");
                Write(invoices.Count);
                WriteLiteral(" Rechnung(en), ");
                Write(payments.Count);
                WriteLiteral(" Zahlung(en)");
                // Entries built by BuildYearlyClosings have IsSnapshot false, so they carry the "
                // · Vorschau" marker.
                Write(closing.IsSnapshot ? "" : " · Vorschau");
                WriteLiteral(" · ");
                // The shown hint total is the sum of the year's own row warnings and the warnings
                // from the cutoff day before it.
                Write(warningCount + cutoffWarnings);
                WriteLiteral(" Hinweis(e)\n                                </span>\n                            </div>\n                            <div class=\"period-actions\">\n                                <a class=\"btn btn-sm btn-primary\" href=\"");
                Write(Url.Page("/Closings", new { tab = "year", year = closing.Year }));
                WriteLiteral("\">Ansehen</a>\n                                <a class=\"btn btn-sm btn-outline-secondary\" href=\"");
                Write(Url.Page("/Closings", new { tab = "year", year = closing.Year, download = "1" }));
                WriteLiteral("\">Herunterladen</a>\n                                <a class=\"btn btn-sm btn-outline-danger\" href=\"");
                Write(Url.Page("/Closings", new { tab = "year", year = closing.Year, pdf = "1" }));
                WriteLiteral("\">PDF</a>\n                            </div>\n                        </div>\n");
            }
            WriteLiteral("                </div>\n                <form class=\"periods-switch\" method=\"get\" action=\"");
            Write(Url.Page(""));
            // The year form sends preview=1 together with tab=year and the chosen year. The button
            // text names selectedYear, the year the list was built for, not the year picked in the
            // select before submitting.
            WriteLiteral("\" data-year-closings-form>\n            <input type=\"hidden\" name=\"tab\" value=\"year\">\n            <input type=\"hidden\" name=\"preview\" value=\"1\">\n            <label class=\"field-label\" for=\"closingYear\">Jahr</label>\n            <select class=\"form-select\" id=\"closingYear\" name=\"year\">\n");
            foreach (int year in availableYears)
            {
                WriteLiteral("                    <option value=\"");
                Write(year);
                WriteLiteral("\"");
                WriteLiteral(selectedYear == year ? " selected=\"selected\"" : "");
                WriteLiteral(">");
                Write(year);
                WriteLiteral("</option>\n");
            }
            WriteLiteral("            </select>\n            <button class=\"btn btn-primary\">Jahresabschluss ");
            Write(selectedYear);
            WriteLiteral(" erstellen</button>\n        </form>\n            </div>\n        </div>\n    </div>\n    <div class=\"col-xl-6\">\n        <div class=\"card h-100\">\n            <div class=\"card-header\">\n                <div>\n                    <h3 class=\"card-title\">DATEV-Abschluss</h3>\n                    <p class=\"card-subtitle\">Fachlicher Monatsexport mit DATEV-ASCII (Buchungsstapel).</p>\n                </div>\n            </div>\n            <div class=\"card-body\">\n                <div class=\"helper-note\">\n                    Abweichungen zum XML bleiben in der Prüfung markiert und sind deshalb auch im Abschlusszeitraum sichtbar.\n                </div>\n");
            // When no month qualifies, a note is shown. The periods container below is still
            // written, just empty.
            if (datevExports.Count == 0)
            {
                WriteLiteral("                    <div class=\"helper-note\">Sobald Dokumente vorliegen, erscheinen hier DATEV-Monatsabschlüsse.</div>\n");
            }
            WriteLiteral("                <div class=\"periods\">\n");
            // Each DATEV month collects its invoice and payment rows under the type key "DATEV".
            // Only the invoice rows feed its hint count. The entry gets a save form and, when
            // isConsistent holds, an archive form.
            foreach (ClosingSnapshot closing in datevExports)
            {
                var closingType = "DATEV";
                var invoices = BuildInvoiceRows(Store, Tenant, closing.From, closing.To, closingType);
                var payments = BuildPaymentRows(Store, Tenant, closing.From, closing.To, closingType);
                var warningCount = invoices.Count (item => !string.IsNullOrWhiteSpace(item.Warning));

                displayedAuditRows.AddRange (invoices);
                displayedAuditRows.AddRange (payments);
                WriteLiteral("                        <div class=\"period\">\n                            <div class=\"time-title\">\n                                <strong>");
                // German month names are used, so March prints as "März" followed by the year.
                Write(closing.From.ToString("MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE")));
                WriteLiteral("</strong>\n                                <span>");
                Write(invoices.Count);
                WriteLiteral(" Rechnung(en), ");
                Write(payments.Count);
                WriteLiteral(" Zahlung(en) · ");
                Write(warningCount);
                WriteLiteral(" Hinweis(e)</span>\n                            </div>\n                            <form method=\"get\" action=\"");
                Write(Url.Page(""));
                WriteLiteral("\">\n                                         <input type=\"hidden\" name=\"type\"");
                // The hidden value attributes are written through the attribute helpers, which
                // HTML-encode the value the same way Write does. The date field uses invariant
                // yyyy-MM-dd, so the submitted value parses the same regardless of the server
                // culture.
                BeginWriteAttribute("value", " value=\"", 14432, "\"", 14456, 1);
                WriteAttributeValue("", 14440, closing.TypeKey, 14440, 16, false);
                EndWriteAttribute();
                WriteLiteral(">\n                                         <input type=\"hidden\" name=\"year\"");
                BeginWriteAttribute("value", " value=\"", 14532, "\"", 14553, 1);
                WriteAttributeValue("", 14540, closing.Year, 14540, 13, false);
                EndWriteAttribute();
                WriteLiteral(">\n                                         <input type=\"hidden\" name=\"month\"");
                BeginWriteAttribute("value", " value=\"", 14630, "\"", 14652, 1);
                WriteAttributeValue("", 14638, closing.Month, 14638, 14, false);
                EndWriteAttribute();
                WriteLiteral(">\n                                         <input type=\"hidden\" name=\"date\"");
                BeginWriteAttribute("value", " value=\"", 14728, "\"", 14802, 1);
                WriteAttributeValue("", 14736, closing.From.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), 14736, 66, false);
                EndWriteAttribute();
                WriteLiteral(@">
                                         <button class=""btn btn-outline-primary"">Als neue Version speichern</button>
                                     </form>
");
                // The archive form posts only the closing id and is rendered only when
                // isConsistent is true.
                if (isConsistent)
                {
                    WriteLiteral("                                <form method=\"post\">\n                                            <input type=\"hidden\" name=\"id\"");
                    BeginWriteAttribute("value", " value=\"", 15299, "\"", 15318, 1);
                    WriteAttributeValue("", 15307, closing.Id, 15307, 11, false);
                    EndWriteAttribute();
                    WriteLiteral(">\n                                            <button class=\"btn btn-outline-danger\">Archivieren</button>\n                                        </form>\n");
                }
                WriteLiteral("                        </div>\n");
            }
            WriteLiteral("                </div>\n            </div>\n        </div>\n    </div>\n</div>\n\n");
            // The save panel appears only when displaySnapshot is set. Both forms send the same
            // four hidden fields as a GET to this page, and only their button text differs.
            if (displaySnapshot != null)
            {
                WriteLiteral("<div class=\"card\" style=\"margin-top:18px;\">\n    <div class=\"card-body period-actions\">\n                 <form method=\"get\" action=\"");
                Write(Url.Page(""));
                WriteLiteral("\">\n                     <input type=\"hidden\" name=\"type\" value=\"");
                Write(displaySnapshot.TypeKey);
                WriteLiteral("\">\n                     <input type=\"hidden\" name=\"year\" value=\"");
                Write(displaySnapshot.Year);
                WriteLiteral("\">\n                     <input type=\"hidden\" name=\"month\" value=\"");
                Write(displaySnapshot.Month);
                WriteLiteral("\">\n                     <input type=\"hidden\" name=\"date\" value=\"");
                Write(displaySnapshot.From.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                WriteLiteral("\">\n                      <button class=\"btn btn-outline-primary\">Als neue Version speichern</button>\n                  </form>\n                 <form method=\"get\" action=\"");
                Write(Url.Page(""));
                WriteLiteral("\">\n                     <input type=\"hidden\" name=\"type\" value=\"");
                Write(displaySnapshot.TypeKey);
                WriteLiteral("\">\n                     <input type=\"hidden\" name=\"year\" value=\"");
                Write(displaySnapshot.Year);
                WriteLiteral("\">\n                     <input type=\"hidden\" name=\"month\" value=\"");
                Write(displaySnapshot.Month);
                WriteLiteral("\">\n                     <input type=\"hidden\" name=\"date\" value=\"");
                Write(displaySnapshot.From.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                WriteLiteral("\">\n                     <button class=\"btn btn-outline-secondary\">Abschluss speichern</button>\n                 </form>\n    </div>\n</div>\n\n");
            }
            WriteLiteral("<div style=\"margin-top:18px;\">\n    <div class=\"card h-100\">\n        <div class=\"card-header\">\n            <div>\n                <h3 class=\"card-title\">Prüfprotokoll</h3>\n                <p class=\"card-subtitle\">Aktuell in diesen drei Abschlussbereichen enthaltene Belege.</p>\n            </div>\n        </div>\n        <div class=\"card-body\">\n");
            // With no collected rows, a note replaces the summary. The table header is still
            // written below.
            if (displayedAuditRows.Count == 0)
            {
                WriteLiteral(@"                <div class=""helper-note"">
                    Für diese drei Abschlüsse sind aktuell keine Rechnungen oder verbuchten Folgebelege vorhanden.
                </div>
");
            }
            else
            {
                // Only warnings other than "Offen" and "Folgebeleg verbucht" count as needing
                // review. Rows with an empty warning or one of those two texts are left out of the
                // count.
                var hinweise = displayedAuditRows
                    .Where (item => !string.IsNullOrWhiteSpace (item.Warning) &&
                                    item.Warning != "Offen" &&
                                    item.Warning != "Folgebeleg verbucht")
                    .OrderBy (item => item.Date)
                    .ToList();
                // The summary shows the total of collected rows next to the count of rows that
                // need review.
                var warningCount = hinweise.Count();
                WriteLiteral("                <div class=\"helper-note\">\n                    ");
                Write(displayedAuditRows.Count);
                WriteLiteral(" Beleg(e), davon ");
                Write(warningCount);
                WriteLiteral(@" mit Prüfbedarf. Fehlersuche bitte über die Warnsignale durchführen.
                </div>
");
            }
            WriteLiteral(@"            <div class=""table-wrap"">
                <table class=""table table-hover"">
                    <thead>
                    <tr>
                        <th>Typ</th>
                        <th>Belegnummer</th>
                        <th>Datum</th>
                        <th style=""text-align:right;"">Betrag</th>
                        <th>Versionierung</th>
                        <th>Folgebeleg</th>
                        <th>Referenz</th>
                        <th>Schnittstelle</th>
                        <th>Bemerkung</th>
                    </tr>
                    </thead>
                    <tbody>
");
            // Rows are written in the order they were collected: all monthly periods, then yearly,
            // then DATEV. They are not sorted by date, and rows repeated across periods appear
            // each time.
            foreach (var item in displayedAuditRows)
            {
                WriteLiteral("                            <tr>\n                                <td>");
                Write(item.Kind);
                WriteLiteral("</td>\n                                <td>");
                Write(item.Number);
                WriteLiteral("</td>\n                                <td>");
                Write(item.Date.ToString("dd.MM.yyyy"));
                WriteLiteral("</td>\n                                <td style=\"text-align:right;\">");
                // Amount is already a formatted string with its currency, so it is written as is
                // and right-aligned.
                Write(item.Amount);
                WriteLiteral("</td>\n                                <td>");
                Write(item.Versioning);
                WriteLiteral("</td>\n                                <td>");
                Write(item.FollowUp);
                WriteLiteral("</td>\n                                <td>");
                Write(item.Reference);
                WriteLiteral("</td>\n                                <td>");
                Write(item.Datev);
                WriteLiteral("</td>\n                                <td>");
                Write(item.Warning);
                WriteLiteral("</td>\n                            </tr>\n");
            }
            WriteLiteral(@"                    </tbody>
                </table>
            </div>
        </div>
    </div>
</div>

<style>
    .periods { display: grid; gap: 12px; }
    .period { display: flex; justify-content: space-between; gap: 12px; padding: 12px; border: 1px solid var(--line); border-radius: 8px; align-items: center; }
    .period .time-title { display: flex; flex-direction: column; gap: 2px; }
    .period .time-title span { color: var(--muted); font-size: 12px; }
    .period-actions { display: flex; flex-wrap: wrap; gap: 8px; }
    .periods-switch { margin-top: 14px; display: flex; gap: 10px; align-items: center; }
    .periods-switch select { max-width: 160px; }
    .helper-note { color: var(--muted); margin-top: 10px; font-size: 12px; }
    .table-wrap { overflow: auto; }
    .table-compact tr td, .table-compact tr th { background: transparent; }
    table th { font-weight: 700; font-size: 12px; letter-spacing: .03em; text-transform: uppercase; color: rgba(6,11,24,.62); }
</style>
");
        }
        #pragma warning restore 1998

        /// <summary>
        /// Builds one entry per calendar month of the given year that has at least one Rechnung,
        /// Gutschrift, Rechnungskorrektur or Stornorechnung for the current user's tenant. Each
        /// entry spans the first to the last day of its month. For example, documents dated in
        /// January and March of that year give two entries, March first and then January.
        /// </summary>
        private static IReadOnlyList<MonthlyClosing> BuildMonthlyClosings(EvtetecData store, AuftragSettings settings, int year)
        {
            // The tenant is taken from the user matching CurrentUserId. When no user matches, the
            // id is null and the document filter compares against null.
            var activeTenantId = store.Users.FirstOrDefault (u => u.Id == store.CurrentUserId)?.TenantId;
            var documents = store.Documents.Where (x => x.TenantId == activeTenantId).ToList();
            var inScope = documents
                .Where (x => x.Date.Year == year)
                .Where (x => x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) ||
                             x.Type.Equals("Gutschrift", StringComparison.OrdinalIgnoreCase) ||
                             x.Type.Equals("Rechnungskorrektur", StringComparison.OrdinalIgnoreCase) ||
                             x.Type.Equals("Stornorechnung", StringComparison.OrdinalIgnoreCase))
                .OrderBy (x => x.Date)
                .ToList();

            // Every qualifying document is first projected to a month entry. Grouping by year and
            // month then keeps one entry per month, so several invoices in one month yield a
            // single period.
            return inScope.Select(sourceRows =>
                new MonthlyClosing
                {
                    Month = sourceRows.Date.Month,
                    MonthName = MonthNames[sourceRows.Date.Month - 1],
                    Year = sourceRows.Date.Year,
                    From = new DateOnly(sourceRows.Date.Year, sourceRows.Date.Month, 1),
                    To = new DateOnly(sourceRows.Date.Year, sourceRows.Date.Month, DateTime.DaysInMonth(sourceRows.Date.Year, sourceRows.Date.Month)),
                    IsSnapshot = false
                })
                .GroupBy (item => new { item.Year, item.Month })
                .Select (x => x.First())
                .OrderBy (item => item.Year)
                .ThenBy (item => item.Month)
                .ThenBy (item => item.MonthName)
                .Reverse()
                .ToList();
        }

        /// <summary>
        /// Walks month by month from a fixed start month through the current month. It keeps a
        /// month only if the current tenant has, in that month, at least one invoice-type document
        /// that no active Rechnung names as its source. When the start lies after today the loop
        /// does not run and the list stays empty.
        /// </summary>
        private static IReadOnlyList<DatevExportPeriod> BuildDatevExports(EvtetecData store, AuftragSettings settings)
        {
            var activeTenantId = store.Users.FirstOrDefault (u => u.Id == store.CurrentUserId)?.TenantId;
            var startDate = new DateOnly(2026, 1, 1);
            // Uses the server's local date, so the current month is included from its first day
            // on.
            var endDate = DateOnly.FromDateTime(DateTime.Today);
            var months = new List<DatevExportPeriod>();

            var cursor = new DateOnly (startDate.Year, startDate.Month, 1);
            // The cursor is always the first of a month, so the comparison includes the month that
            // contains today.
            while (cursor <= endDate)
            {
                var monthEnd = new DateOnly (cursor.Year, cursor.Month, DateTime.DaysInMonth(cursor.Year, cursor.Month));
                // Collects the tenant's documents inside the month, leaving out Mahnung documents
                // before counting.
                var periodDocuments = store.Documents
                    .Where (x => x.TenantId == activeTenantId)
                    .Where (x => x.Date >= cursor && x.Date <= monthEnd)
                    .Where (x => !x.Type.Equals("Mahnung", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Counts documents of the four invoice types that have no follow-up Rechnung. The
                // follow-up search runs over all store documents and does not compare tenants.
                var invoiceCount = periodDocuments.Count (x =>
                    (x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) ||
                     x.Type.Equals("Gutschrift", StringComparison.OrdinalIgnoreCase) ||
                     x.Type.Equals("Rechnungskorrektur", StringComparison.OrdinalIgnoreCase) ||
                     x.Type.Equals("Stornorechnung", StringComparison.OrdinalIgnoreCase)) &&
                    !store.Documents.Any(d =>
                    {
                        // A follow-up is a Rechnung whose SourceDocumentId is this document's Id
                        // and which IsCanceledDocument does not report as canceled. A canceled
                        // follow-up therefore does not hide the original.
                        return d.SourceDocumentId == x.Id &&
                               d.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) &&
                               !EvtetecStore.IsCanceledDocument(d);
                    }));

                // Months where every invoice already has an active follow-up, or that hold no
                // invoices, produce no DATEV entry.
                if (invoiceCount > 0)
                {
                    months.Add(new DatevExportPeriod
                    {
                        From = cursor,
                        To = monthEnd
                    });
                }

                // Adding a month to the first of a month lands on the first of the next month, so
                // the loop never skips or repeats a month.
                cursor = cursor.AddMonths(1);
            }

            return months;
        }

        /// <summary>
        /// Groups the tenant's invoice-type documents by calendar year, keeping every year up to
        /// and including selectedYear. It yields one full-year period per year, newest first. For
        /// selected year Y with invoices only in Y-2 and Y, the result is Y and then Y-2.
        /// </summary>
        private static IReadOnlyList<YearlyClosing> BuildYearlyClosings(EvtetecData store, AuftragSettings settings, int selectedYear)
        {
            var activeTenantId = store.Users.FirstOrDefault (u => u.Id == store.CurrentUserId)?.TenantId;
            return store.Documents
                .Where (x => x.TenantId == activeTenantId)
                .Where (x => x.Date.Year <= selectedYear)
                .Where (x => x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) ||
                            x.Type.Equals("Gutschrift", StringComparison.OrdinalIgnoreCase) ||
                            x.Type.Equals("Rechnungskorrektur", StringComparison.OrdinalIgnoreCase) ||
                            x.Type.Equals("Stornorechnung", StringComparison.OrdinalIgnoreCase))
                .GroupBy (x => x.Date.Year)
                .Select (x =>
                    new YearlyClosing
                    {
                        Year = x.Key,
                        From = new DateOnly(x.Key, 1, 1),
                        To = new DateOnly(x.Key, 12, 31),
                        IsSnapshot = false
                    })
                .OrderByDescending (x => x.Year)
                .ToList();
        }

        /// <summary>
        /// Returns every stored closing snapshot, newest start date first. The settings parameter
        /// and the tenant are not used for filtering.
        /// </summary>
        private static IReadOnlyList<ClosingSnapshot> BuildDisplayedSnapshots(EvtetecData store, AuftragSettings settings)
        {
            return store.ClosingSnapshots.OrderByDescending (x => x.From).ToList();
        }

        /// <summary>
        /// Builds a tenant-wide list of audit rows over a fixed wide date window. It covers
        /// invoice-type documents, payments joined to their documents, and all remaining document
        /// types, and returns them sorted by date and then by number. Invoices and other documents
        /// go through BuildInvoiceRow, and payments through BuildPaymentRow.
        /// </summary>
        private static List<ClosingAuditRow> BuildAuditSnapshot(EvtetecData data, AuftragSettings settings)
        {
            var activeTenantId = data.Users.FirstOrDefault (u => u.Id == data.CurrentUserId)?.TenantId;
            // A null tenant id disables the tenant filter below, so every tenant's documents are
            // included when no user matches CurrentUserId.
            Guid? tenantId = activeTenantId;
            // The window spans a century, so in practice only extreme dates are excluded.
            var from = new DateOnly(2000, 1, 1);
            var to = new DateOnly(2100, 12, 31);

            // Invoice rows also accept the type Korrektur. They are built with isOnlyDocument
            // false, so these rows never get the "Folgebeleg verbucht" warning.
            var invoices = data.Documents
                .Where (x => tenantId == null || x.TenantId == tenantId)
                .Where (x => x.Date >= from && x.Date <= to)
                .Where (x =>
                    x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) ||
                    x.Type.Equals("Korrektur", StringComparison.OrdinalIgnoreCase) ||
                    x.Type.Equals("Gutschrift", StringComparison.OrdinalIgnoreCase) ||
                    x.Type.Equals("Rechnungskorrektur", StringComparison.OrdinalIgnoreCase) ||
                    x.Type.Equals("Stornorechnung", StringComparison.OrdinalIgnoreCase))
                .Select (x => BuildInvoiceRow(data, x, false))
                .ToList();

            // Each payment is paired with the first document whose Id equals its DocumentId. With
            // a tenant set, payments without a matching document are dropped because the
            // null-conditional comparison fails. Without a tenant they stay and show "Zuordnung
            // fehlt".
            var payments = data.Payments
                .Select (x => new { Payment = x, Document = data.Documents.FirstOrDefault (d => d.Id == x.DocumentId) })
                .Where (x => x.Payment.Date >= from && x.Payment.Date <= to)
                .Where (x => tenantId == null || x.Document?.TenantId == tenantId)
                .Select (x => BuildPaymentRow(data, x.Payment, x.Document))
                .ToList();

            // Other documents are every type outside Rechnung, Zahlung, Stornorechnung, Gutschrift
            // and Rechnungskorrektur. They are built with isOnlyDocument true, so closing
            // documents among them get the "Folgebeleg verbucht" warning.
            var otherDocuments = data.Documents
                .Where (x => tenantId == null || x.TenantId == tenantId)
                .Where (x => x.Date >= from && x.Date <= to)
                .Where (x => x.Date <= to)
                .Where (x => !x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) &&
                             !x.Type.Equals("Zahlung", StringComparison.OrdinalIgnoreCase) &&
                             !x.Type.Equals("Stornorechnung", StringComparison.OrdinalIgnoreCase) &&
                             !x.Type.Equals("Gutschrift", StringComparison.OrdinalIgnoreCase) &&
                             !x.Type.Equals("Rechnungskorrektur", StringComparison.OrdinalIgnoreCase))
                .Where (x => x.Date >= from && x.Date <= to)
                .Select (x => BuildInvoiceRow(data, x, true))
                .ToList();

            // Payment rows whose Type is Rechnung are removed, and the rest are sorted by date and
            // then by reference number.
            var paymentRows = payments
                .Where (x => !x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase))
                .OrderBy (x => x.Date)
                .ThenBy (x => x.Number)
                .ToList();

            // All three groups are merged into one list of ClosingAuditRow. The final sort by date
            // and number overrides the order within each group.
            var rows = new List<ClosingAuditRow>();
            rows.AddRange(invoices);
            rows.AddRange (paymentRows);
            rows.AddRange (otherDocuments);
            return rows.OrderBy(x => x.Date).ThenBy(x => x.Number).ToList();
        }

        /// <summary>
        /// Turns one document into an audit row. It labels the version state from the correction
        /// and cancel flags and from active follow-up, credit and correction documents that point
        /// back to it through SourceDocumentId. It also derives the reference text, the DATEV link
        /// state and the warning.
        /// </summary>
        private static ClosingInvoiceRow BuildInvoiceRow(EvtetecData store, Document document, bool isOnlyDocument)
        {
            // The follow-up warning applies only when the caller passes true and IsClosingDocument
            // accepts the document. BuildAuditSnapshot passes true only for documents outside the
            // invoice types.
            var closingDoc = IsClosingDocument(document) && isOnlyDocument;
            // The follow-up check does not compare tenants, while the credit and correction checks
            // below require the same tenant as the document.
            var hasFollowUp = store.Documents.Any (d =>
                d.SourceDocumentId == document.Id &&
                d.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) &&
                !EvtetecStore.IsCanceledDocument(d));
            var hasCredit = store.Documents.Any (d =>
                d.SourceDocumentId == document.Id &&
                d.TenantId == document.TenantId &&
                d.Type.Equals("Gutschrift", StringComparison.OrdinalIgnoreCase) &&
                !EvtetecStore.IsCanceledDocument(d));
            var hasCorrection = store.Documents.Any (d =>
                d.SourceDocumentId == document.Id &&
                d.TenantId == document.TenantId &&
                d.Type.Equals("Rechnungskorrektur", StringComparison.OrdinalIgnoreCase) &&
                !EvtetecStore.IsCanceledDocument(d));

            // Amount is formatted with two decimals in German culture, followed by the currency
            // code, for example "1.234,50 EUR".
            return new ClosingInvoiceRow
            {
                Kind = document.Type,
                Number = document.DocumentNumber,
                Date = document.Date,
                Amount = $"{document.Total.ToString("n2", EvtetecFormat.GermanCulture)} {document.Currency}",
                Versioning = EvtetecStore.IsCorrectionDocument(document) ? $"Korrektur zu {document.CorrectionReference}" :
                    EvtetecStore.IsCanceledDocument(document) ? $"Storno von {document.StornoReference}" :
                    hasCredit ? "Gutschrift vorhanden" :
                    hasFollowUp ? "Folgebeleg vorhanden" :
                    hasCorrection ? "Korrekturrechnung vorhanden" :
                    "Single",
                Reference = document.Type switch
                {
                    "Gutschrift" => "Gutschrift",
                    "Rechnungskorrektur" => $"Korrektur zu {document.CorrectionReference}",
                    "Stornorechnung" => $"Storno von {document.CorrectionReference}",
                    _ => ""
                },
                Datev = document.ReferenceDisabled ? "nicht vorhanden" : "DATEV verknüpft",
                Warning = closingDoc ? "Folgebeleg verbucht" :
                    (document.ReferenceDisabled ? "Keine Belegnr referenziert" : "")
            };
        }

        /// <summary>
        /// Turns one payment into an audit row. The reference text, DATEV link state and warning
        /// depend only on whether a matching document was found.
        /// </summary>
        private static ClosingPaymentRow BuildPaymentRow(EvtetecData store, Payment payment, Document? doc)
        {
            return new ClosingPaymentRow
            {
                Kind = payment.Type,
                Number = payment.ReferenceNumber,
                Date = payment.Date,
                Amount = $"{payment.Amount.ToString("n2", EvtetecFormat.GermanCulture)} {payment.Currency}",
                Versioning = doc == null ? "Zuordnung fehlt" : $"Basierend auf {doc.DocumentNumber}",
                FollowUp = "",
                Reference = doc == null ? "" : "Beleg: " + doc.DocumentNumber,
                Datev = doc == null ? "nicht verknüpft" : "DATEV verknüpft",
                Warning = doc == null ? "Beleg-Zuordnung prüfen" : ""
            };
        }
    }
}
