/*
 * Holds the render-time state and output helpers for a settings page that only users in the Admin
 * role can open. A nested state class carries parsed tenant and employee ids, the page, a data
 * object and invoice and reset values. It exposes id-matching predicates and many small methods
 * that write fixed German labels through the page's WriteLiteral. Two methods also write form
 * markup filled from the data object's VAT rates and payment methods. The last method writes a
 * client script that wires up search, mail-provider templates, reset presets and the visibility of
 * advanced options.
 */
using ValteTix.Models;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ValteTix.Pages;

[Authorize(Roles = "Admin")]
internal sealed partial class Pages_Settings : Microsoft.AspNetCore.Mvc.RazorPages.Page
{
    /// <summary>
    /// Plain holder with public fields that none of its own methods assign, so the caller must set
    /// them before calling a method that reads them.
    /// </summary>
    private sealed class SettingsRenderState
    {
        /// <summary>
        /// Read only by MatchesTenant, which compares it with Tenant.Id.
        /// </summary>
        public Guid parsedTenant;
        /// <summary>
        /// Read only by MatchesEmployee, which compares it with Employee.Id.
        /// </summary>
        public Guid parsedEmployee;
        /// <summary>
        /// Every Render method writes through this page, so it must be set before any of them runs,
        /// or the call throws a NullReferenceException.
        /// </summary>
        public Pages_Settings page;
        /// <summary>
        /// Read only by RenderVatRatesForm and RenderPaymentMethodsForm; the label methods work
        /// without it.
        /// </summary>
        public EvtetecData data;
        public bool invoicePlainCounter;
        public InvoiceNumberingSettings invoiceNumbering;
        /// <summary>
        /// Nullable, so it can hold no value at all, unlike the two Guid fields above.
        /// </summary>
        public Guid? selectedResetTenant;
        public Dictionary<string, int> resetCounts;

        /// <summary>
        /// Instance method with the shape of a predicate; it reads parsedTenant on each call, so a
        /// later change to that field affects later matches.
        /// </summary>
        internal bool MatchesTenant(Tenant x)
        {
            return x.Id == parsedTenant;
        }

        /// <summary>
        /// Works like MatchesTenant, but compares against parsedEmployee.
        /// </summary>
        internal bool MatchesEmployee(Employee x)
        {
            return x.Id == parsedEmployee;
        }

        /// <summary>
        /// This and the other label methods have no await, so each writes its text synchronously
        /// and returns an already completed Task.
        /// </summary>
        internal async Task RenderMailTab()
        {
            page.WriteLiteral("E-Mail");
        }

        internal async Task RenderTemplatesTab()
        {
            page.WriteLiteral("Vorlagen");
        }

        internal async Task RenderBackupTab()
        {
            page.WriteLiteral("Datensicherung");
        }

        internal async Task RenderStorageTab()
        {
            page.WriteLiteral("Datenspeicherung");
        }

        internal async Task RenderUpdatesTab()
        {
            page.WriteLiteral("Updates");
        }

        internal async Task RenderLicenseTab()
        {
            // WriteLiteral writes raw markup without encoding, so the entity must already be
            // escaped here; the browser shows a single ampersand.
            page.WriteLiteral("Lizenz &amp; Produktcenter");
        }

        internal async Task RenderNewTenantLink()
        {
            page.WriteLiteral("Neue Firma");
        }

        internal async Task RenderEditTenantLink()
        {
            page.WriteLiteral("Bearbeiten");
        }

        internal async Task RenderGrossLeadingOption()
        {
            page.WriteLiteral("Bruttopreis ist führend");
        }

        internal async Task RenderNetLeadingOption()
        {
            page.WriteLiteral("Nettopreis ist führend");
        }

        internal async Task RenderNewEmployeeLink()
        {
            page.WriteLiteral("Neuer Mitarbeiter");
        }

        internal async Task RenderEditEmployeeLink()
        {
            page.WriteLiteral("Bearbeiten");
        }

        internal async Task RenderLightThemeOption()
        {
            page.WriteLiteral("Hell");
        }

        internal async Task RenderDarkThemeOption()
        {
            page.WriteLiteral("Dunkel");
        }

        internal async Task RenderOpenMailSettingsLink()
        {
            page.WriteLiteral("E-Mail-Einstellungen öffnen");
        }

        internal async Task RenderOpenFormTemplatesLink()
        {
            page.WriteLiteral("Formularvorlagen öffnen");
        }

        /// <summary>
        /// Unlike the plain label methods, this one needs data to be set, because it reads
        /// VatRates.
        /// </summary>
        internal async Task RenderVatRatesForm()
        {
            page.WriteLiteral("\n                <textarea class=\"form-control mb-2\" name=\"vatRates\">");
            // Write HTML-encodes the joined text. The "0.##" format keeps at most two decimals and
            // drops trailing zeros, using the current culture's separator: rates 0, 7 and 19 give
            // "0; 7; 19", and 7.50 gives "7.5" or "7,5".
            page.Write(string.Join("; ", data.VatRates.Select(x => x.ToString("0.##"))));
            page.WriteLiteral("</textarea>\n                <div class=\"muted mb-2\">Mehrere Werte mit Semikolon, Leerzeichen oder Zeilenumbruch trennen, z.B. 0; 7; 19; 20.</div>\n                <button class=\"btn btn-outline-primary settings-action\">MwSt.-Sätze speichern</button>\n            ");
        }

        internal async Task RenderPaymentMethodsForm()
        {
            page.WriteLiteral("\n                <textarea class=\"form-control mb-2\" name=\"paymentMethods\" rows=\"7\">");
            // Writes one line per payment method in the form Name;aktiv|inaktiv;crypto. A method
            // that is not crypto ends with an empty third field, so an active cash method gives
            // "Bar;aktiv;". The lines are joined with Environment.NewLine.
            page.Write(string.Join(Environment.NewLine, data.PaymentMethods.Select(x => $"{x.Name};{(x.Active ? "aktiv" : "inaktiv")};{(x.IsCrypto ? "crypto" : "")}")));
            page.WriteLiteral("</textarea>\n                <div class=\"muted mb-2\">Je Zeile: Name; aktiv/inaktiv; optional crypto. Bitcoin ist als Zahlungsart vorbereitet, ohne Kursumrechnung.</div>\n                <button class=\"btn btn-outline-primary settings-action\">Zahlungsmittel speichern</button>\n            ");
        }

        internal async Task RenderYearCounterOption()
        {
            page.WriteLiteral("Jahr + fortlaufende Nummer");
        }

        internal async Task RenderPlainCounterOption()
        {
            page.WriteLiteral("Nur fortlaufende Nummer");
        }

        internal async Task RenderPdfFormatOption()
        {
            page.WriteLiteral("PDF");
        }

        internal async Task RenderZugferdFormatOption()
        {
            page.WriteLiteral("ZUGFeRD");
        }

        internal async Task RenderXRechnungFormatOption()
        {
            page.WriteLiteral("XRechnung");
        }

        internal async Task RenderBrowserDownloadOption()
        {
            page.WriteLiteral("Download im Browser");
        }

        internal async Task RenderExportFolderOption()
        {
            page.WriteLiteral("Exportverzeichnis vormerken");
        }

        internal async Task RenderOpenExportLink()
        {
            page.WriteLiteral("Exportbereich öffnen");
        }

        internal async Task RenderOpenEInvoiceLink()
        {
            page.WriteLiteral("E-Rechnungsbereich öffnen");
        }

        internal async Task RenderGeocodingOffOption()
        {
            page.WriteLiteral("Aus");
        }

        internal async Task RenderNominatimOption()
        {
            page.WriteLiteral("OpenStreetMap / Nominatim");
        }

        internal async Task RenderMailSectionSettingsLink()
        {
            page.WriteLiteral("E-Mail-Einstellungen öffnen");
        }

        internal async Task RenderOpenMailLogLink()
        {
            page.WriteLiteral("Mailprotokoll öffnen");
        }

        internal async Task RenderNoMailTemplateOption()
        {
            page.WriteLiteral("Keine Vorlage laden");
        }

        internal async Task RenderIonosOption()
        {
            // The ampersand is pre-escaped for the same reason as in the license tab label.
            page.WriteLiteral("IONOS / 1&amp;1");
        }

        internal async Task RenderGmailOption()
        {
            page.WriteLiteral("Gmail / Google Workspace");
        }

        internal async Task RenderMicrosoftOption()
        {
            page.WriteLiteral("Microsoft 365 / Outlook.com");
        }

        internal async Task RenderStratoOption()
        {
            page.WriteLiteral("STRATO");
        }

        internal async Task RenderWebDeOption()
        {
            page.WriteLiteral("WEB.DE");
        }

        internal async Task RenderGmxOption()
        {
            page.WriteLiteral("GMX");
        }

        internal async Task RenderFreenetOption()
        {
            page.WriteLiteral("Freenet");
        }

        internal async Task RenderTOnlineOption()
        {
            page.WriteLiteral("T-Online");
        }

        internal async Task RenderStartTlsOption()
        {
            page.WriteLiteral("STARTTLS / TLS nach Verbindungsaufbau, meist Port 587");
        }

        internal async Task RenderSslOption()
        {
            page.WriteLiteral("SSL/TLS sofort beim Verbinden, meist Port 465");
        }

        internal async Task RenderNoEncryptionOption()
        {
            page.WriteLiteral("Keine Verschluesselung");
        }

        internal async Task RenderOpenSystemLogsLink()
        {
            page.WriteLiteral("Systemprotokolle öffnen");
        }

        internal async Task RenderOpenBackupLink()
        {
            page.WriteLiteral("Datensicherung öffnen");
        }

        internal async Task RenderOpenStorageLink()
        {
            page.WriteLiteral("Datenspeicherung öffnen");
        }

        internal async Task RenderAllTenantsOption()
        {
            page.WriteLiteral("Alle Firmen");
        }

        internal async Task RenderOpenUpdatesLink()
        {
            page.WriteLiteral("Updateverwaltung öffnen");
        }

        /// <summary>
        /// The script calls the two global helpers only if they exist, guarding each call with
        /// &amp;&amp;. A reset-preset button then sets the checkboxes in its own form: "all" checks
        /// every reset option, "import" checks only those with data-import-reset, and any other
        /// mode unchecks them all.
        /// </summary>
        internal async Task RenderSettingsScripts()
        {
            // The script text is split between two WriteLiteral calls in the middle of the
            // htmlEnabled expression. Together they make one script, so the two calls must stay
            // adjacent and in this order.
            page.WriteLiteral("\n    <script>\n        window.evtetecEnableSettingsSearch && window.evtetecEnableSettingsSearch();\n        window.evtetecEnableMailProviderTemplates && window.evtetecEnableMailProviderTemplates();\n        document.querySelectorAll('[data-reset-preset]').forEach((button) => {\n            button.addEventListener('click', () => {\n                const form = button.closest('form');\n                const mode = button.dataset.resetPreset;\n                form.querySelectorAll('[data-reset-option]').forEach((input) => {\n                    input.checked = mode === 'all' || (mode === 'import' && input.hasAttribute('data-import-reset'));\n                });\n            });\n        });\n        (() => {\n            const master = document.querySelector('[data-advanced-master]');\n            const htmlMaster = document.querySelector('[data-html-companion-master]');\n            const syncAdvancedFeatures = () => {\n                const companionEnabled = !!master && master.checked;\n                const htmlEnabled =");
            // HTML companion options show only when the advanced master and the HTML master both
            // exist and are checked. Unchecking the advanced master hides both groups, and the
            // sync runs once at load so the visibility matches the initial checkbox state.
            page.WriteLiteral(" companionEnabled && !!htmlMaster && htmlMaster.checked;\n                document.querySelectorAll('[data-advanced-companion-option]').forEach((element) => element.hidden = !companionEnabled);\n                document.querySelectorAll('[data-html-companion-option]').forEach((element) => element.hidden = !htmlEnabled);\n            };\n            master?.addEventListener('change', syncAdvancedFeatures);\n            htmlMaster?.addEventListener('change', syncAdvancedFeatures);\n            syncAdvancedFeatures();\n        })();\n    </script>\n");
        }
    }
}
