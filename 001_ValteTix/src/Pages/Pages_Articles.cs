/*
 * Renders the article attachment upload form as raw HTML by appending literal fragments and
 * attributes to the page output in document order. WriteAttachmentUploadForm builds the whole
 * markup and hands option tags to WriteOption and attributes to WriteHtmlAttribute, so each helper
 * call must fall exactly between the literal that opens a tag and the literal that closes it. Two
 * flags decide whether the HTML-template and voucher sections appear, and two lists fill the
 * document-type dropdown and the valid-document-type checkboxes. No form element is written, so
 * the caller supplies the enclosing form.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

internal sealed partial class Pages_Articles : Page
{
    /// <summary>
    /// Writes the fields that sit inside an upload form. The hidden articleId and returnUrl fields
    /// carry the caller's values back on submit, and the elements marked data-companion-only hold
    /// the settings for companion documents.
    /// </summary>
    private void WriteAttachmentUploadForm(
        object articleId,
        string articleWorkspaceReturnUrl,
        bool htmlCompanionDocumentsEnabled,
        bool voucherCompanionDocumentsEnabled,
        string[] companionTypeOptions,
        IEnumerable<string> documentTypeOptions)
    {
        WriteLiteral("\n                        <input type=\"hidden\" name=\"articleId\"");
        // The attribute is appended directly after the open tag text, and the next literal
        // supplies the closing ">". A null articleId leaves out the value attribute entirely.
        WriteHtmlAttribute("value", articleId);
        WriteLiteral(">\n                        <input type=\"hidden\" name=\"returnUrl\"");
        WriteHtmlAttribute("value", articleWorkspaceReturnUrl);
        WriteLiteral(">\n                        <div class=\"form-grid\">\n                            <div class=\"wide\"><label class=\"field-label\">Dateien</label><input class=\"form-control\" type=\"file\" name=\"files\" multiple accept=\".jpg,.jpeg,.png,.webp,.pdf,.html,.htm,image/*,application/pdf,text/html\"><div class=\"muted small mt-1\">Erlaubt sind Bilder, PDF und HTML. HTML wird beim Druck bereinigt; PDFs werden verlinkt, aber noch nicht automatisch zusammengeführt.</div></div>\n                            <div><label class=\"field-label\">Art</label><select class=\"form-select\" name=\"usageKind\" data-attachment-kind>");
        // Option values come from the tag helper attribute fields and the labels are fixed text,
        // so the posted usageKind is the field value, not the label.
        WriteOption(__tagHelperAttribute_30.Value, "Normaler Anhang / interne Datei");
        WriteOption(__tagHelperAttribute_31.Value, "Artikelbild");
        WriteOption(__tagHelperAttribute_32.Value, "Begleitdokument für Belege");
        WriteLiteral("</select><div class=\"muted small mt-1\">Nur Begleitdokumente werden beim Belegdruck geprüft.</div></div>\n                            <div data-companion-only><label class=\"field-label\">Anzeigename</label><input class=\"form-control\" name=\"displayName\" placeholder=\"z. B. Datenblatt\"><div class=\"muted small mt-1\">Dieser Name erscheint in der Druckauswahl.</div></div>\n                            <div data-companion-only><label class=\"field-label\">Dokumenttyp</label><select class=\"form-select\" name=\"documentType\">");

        // Each companion type becomes an option without a value attribute, so the browser submits
        // the option text itself. An empty array yields a select with no options.
        foreach (var typeOption in companionTypeOptions)
        {
            WriteLiteral(" <option>");
            Write(typeOption);
            WriteLiteral("</option> ");
        }

        WriteLiteral("</select><div class=\"muted small mt-1\">Dient zur Einordnung, etwa Anleitung oder Zertifikat.</div></div>\n                            <div data-companion-only><label class=\"field-label\">Ausgabeart</label><select class=\"form-select\" name=\"outputMode\">");
        WriteOption(__tagHelperAttribute_33.Value, "mitdrucken");
        WriteOption(__tagHelperAttribute_34.Value, "an PDF anhängen");
        WriteOption(__tagHelperAttribute_35.Value, "optional per E-Mail anhängen");
        // sortOrder starts at 0. The checkboxes post "true" only when ticked, because unchecked
        // boxes are not submitted, so the receiving side sees a missing field for every unticked
        // box.
        WriteLiteral("</select><div class=\"muted small mt-1\">PDF-/E-Mail-Ausgabe ist vorbereitet; im Druck wird aktuell HTML gedruckt und PDF verlinkt.</div></div>\n                            <div data-companion-only><label class=\"field-label\">Sortierung</label><input class=\"form-control\" type=\"number\" name=\"sortOrder\" value=\"0\"><div class=\"muted small mt-1\">Kleinere Werte erscheinen weiter oben.</div></div>\n                            <label class=\"form-check\" data-companion-only><input class=\"form-check-input\" type=\"checkbox\" name=\"active\" value=\"true\" checked> Aktiv <span class=\"muted small d-block\">Inaktive Dokumente bleiben gespeichert, werden aber nicht vorgeschlagen.</span></label>\n                            <label class=\"form-check\" data-companion-only><input class=\"form-check-input\" type=\"checkbox\" name=\"promptOnPrint\" value=\"true\" checked> Nachfrage beim Drucken <span class=\"muted small d-block\">Steuert, ob das Dokument in der einmaligen Druckabfrage berücksichtigt wird.</span></label>\n                            <label");
        // Continues the "<label" tag opened at the end of the previous literal, so nothing may be
        // written between these two calls.
        WriteLiteral(" class=\"form-check\" data-companion-only><input class=\"form-check-input\" type=\"checkbox\" name=\"selectedByDefault\" value=\"true\" checked> Standardmäßig vorausgewählt <span class=\"muted small d-block\">Setzt das Häkchen in der Druckauswahl vor.</span></label>\n                            <div class=\"wide\" data-companion-only>\n                                <details>\n                                    <summary class=\"compact-summary\"><strong>Erweiterte Optionen</strong> <span class=\"muted\">Gültigkeit, HTML und Gutschein</span></summary>\n                                    <div class=\"form-grid mt-3\">\n                                        <div><label class=\"field-label\">Gültig von</label><input class=\"form-control\" type=\"date\" name=\"validFrom\"></div>\n                                        <div><label class=\"field-label\">Gültig bis</label><input class=\"form-control\" type=\"date\" name=\"validTo\"></div>\n                                        <div><label class=\"field-label\">Sprache</label><input class=\"form-control\" ");
        WriteLiteral("name=\"language\" placeholder=\"optional, z. B. de-DE\"></div>\n");

        // When the flag is false, neither the isHtmlTemplate checkbox nor the htmlTemplate
        // textarea is emitted, so the post contains no template fields at all.
        if (htmlCompanionDocumentsEnabled)
        {
            WriteLiteral("                                            <label class=\"form-check\"><input class=\"form-check-input\" type=\"checkbox\" name=\"isHtmlTemplate\" value=\"true\" data-html-template-toggle> HTML-Vorlage verwenden <span class=\"muted small d-block\">Ermöglicht Platzhalter wie {{DocumentNumber}}, {{ArticleName}}, {{VoucherCode}} und {{QrCode}}.</span></label>\n                                            <div class=\"wide\" data-html-template-only>\n                                                <textarea class=\"form-control code\" name=\"htmlTemplate\" rows=\"5\" placeholder=\"<h1>Gutschein {{VoucherCode}}</h1>{{QrCode}}\"></textarea>\n                                                <div class=\"muted small mt-1\">Skripte und unsichere HTML-Elemente werden vor dem Druck entfernt.</div>\n                                            </div>\n");
        }

        // Like the template section, the voucher fields exist in the post only when this flag is
        // set. The code pattern field is prefilled with its default text.
        if (voucherCompanionDocumentsEnabled)
        {
            WriteLiteral("                                            <label class=\"form-check\"><input class=\"form-check-input\" type=\"checkbox\" name=\"generateVoucher\" value=\"true\" data-voucher-toggle> Gutschein-Begleitdokument <span class=\"muted small d-block\">Bereitet Code und Token vor, ohne Einlöseverwaltung zu aktivieren.</span></label>\n                                            <div data-voucher-only><label class=\"field-label\">Gutscheinwert</label><select class=\"form-select\" name=\"voucherValueSource\">");
            WriteOption(__tagHelperAttribute_36.Value, "Positionsgesamtwert");
            WriteOption(__tagHelperAttribute_37.Value, "Artikelpreis");
            WriteLiteral("</select><div class=\"muted small mt-1\">Positionswert nutzt Menge x Preis; Artikelpreis nutzt den Einzelpreis.</div></div>\n                                            <div data-voucher-only><label class=\"field-label\">Code-Muster</label><input class=\"form-control\" name=\"voucherCodePattern\" value=\"GUT-{DocumentNumber}-{PositionId}\"><div class=\"muted small mt-1\">Stabile Platzhalter: {DocumentNumber}, {PositionId}, {ItemId}.</div></div>\n                                            <div class=\"wide\" data-voucher-only><textarea class=\"form-control\" name=\"voucherHintText\" placeholder=\"Hinweistext im Gutschein\"></textarea></div>\n");
        }

        WriteLiteral("                                        <div class=\"wide\">\n                                            <label class=\"field-label\">Gültig für Belegarten</label>\n                                            <div class=\"d-flex flex-wrap gap-3\">\n");

        // documentTypeOptions is enumerated exactly once, and each entry yields one checkbox that
        // posts under the shared name validDocumentTypes.
        foreach (var documentType in documentTypeOptions)
        {
            // Uses an exact, case-sensitive comparison. "Rechnung" gives true and renders
            // checked="checked", while "rechnung" or any other entry gives false, which drops the
            // attribute and leaves the box unticked.
            var preselected = documentType == "Angebot" || documentType == "Lieferschein" || documentType == "Rechnung";
            WriteLiteral("                                                    <label class=\"form-check\"><input class=\"form-check-input\" type=\"checkbox\" name=\"validDocumentTypes\"");
            WriteHtmlAttribute("value", documentType);
            WriteHtmlAttribute("checked", preselected);
            WriteLiteral("> ");
            // The same string serves as both the posted value and the visible label, so renaming
            // an entry changes what the server receives.
            Write(documentType);
            WriteLiteral("</label>\n");
        }

        // Closes, in order, the details block, the inner grid, the wide wrapper and the outer
        // grid. The button has no type, so inside a form it acts as a submit button.
        WriteLiteral("                                            </div>\n                                        </div>\n                                    </div>\n                                </details>\n                            </div>\n                        </div>\n                        <button class=\"btn btn-outline-primary mt-3\">Dokument speichern</button>\n                    ");
    }

    /// <summary>
    /// The value goes through WriteHtmlAttribute, so a null value omits the attribute and the
    /// browser submits the label text instead. The label itself is written with WriteLiteral, as
    /// given.
    /// </summary>
    private void WriteOption(object? value, string text)
    {
        WriteLiteral("<option");
        WriteHtmlAttribute("value", value);
        WriteLiteral(">");
        WriteLiteral(text);
        WriteLiteral("</option>");
    }

    private void WriteHtmlAttribute(string name, object? value)
    {
        // Null and false write nothing, including the leading space. This lets boolean attributes
        // such as checked disappear when they are off.
        if (value is null || value is false)
            return;

        // The leading space separates the attribute from the preceding tag text, so the literals
        // before these calls end right after the tag name or the previous attribute.
        WriteLiteral(" ");
        WriteLiteral(name);
        WriteLiteral("=\"");
        // True writes the attribute name as its value, as in checked="checked". Any other value,
        // such as a string or number, goes through Write rather than WriteLiteral.
        if (value is true)
            WriteLiteral(name);
        else
            Write(value);
        WriteLiteral("\"");
    }
}
