/*
 * Renders three HTML form fragments for the article workspace: a stock booking form, a component
 * search form and a form for adding a sub-article to a packet article. Each method writes markup
 * straight into the page output, so callers must invoke them at the exact point in rendering where
 * the fragment belongs. Inner text for supplier and candidate options comes from callbacks
 * supplied by the caller. WriteOption and WriteValueAttribute are shared helpers for option tags
 * and value attributes. Hidden fields send the article id and the return URL back with each
 * submission.
 */
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace ValteTix.Pages;

internal sealed partial class Pages_Articles : Page
{
    /// <summary>
    /// Fills the stock booking form with the article id, the return URL, the booking type, the
    /// supplier, the date, the quantity, the price, the voucher, an optional file upload and a
    /// note.
    /// </summary>
    private async Task WriteStockMovementFieldsAsync(Article editArticle, string articleWorkspaceReturnUrl, List<Supplier> visibleSuppliers, Func<Supplier, Task> writeSupplierOptionText)
    {
        WriteLiteral("\n                        <input type=\"hidden\" name=\"articleId\"");
        WriteValueAttribute(editArticle.Id);
        WriteLiteral(">\n                        <input type=\"hidden\" name=\"returnUrl\"");
        WriteValueAttribute(articleWorkspaceReturnUrl);
        WriteLiteral(">\n                        <div class=\"form-grid form-grid-single\">\n                            <div><label class=\"field-label\">Buchungsart</label><select class=\"form-select\" name=\"movementType\">");
        WriteOption(__tagHelperAttribute_47, "Zubuchung / Wareneingang");
        WriteOption(__tagHelperAttribute_48, "Abbuchung / Korrektur");
        WriteOption(__tagHelperAttribute_49, "Inventurkorrektur auf Zielbestand");
        WriteLiteral("</select></div>\n                            <div><label class=\"field-label\">Lieferant</label><select class=\"form-select\" name=\"supplierId\">");
        // The no-supplier choice is written first, so it is the preselected option unless the
        // browser restores another one.
        WriteOption(__tagHelperAttribute_8, "Ohne Lieferant");
        foreach (var supplier in visibleSuppliers)
        {
            WriteLiteral(" ");
            WriteLiteral("<option value=\"");
            Write(supplier.Id);
            WriteLiteral("\">");
            // The callback is awaited before the closing tag is written, so its text lands inside
            // this option even if it writes asynchronously.
            await writeSupplierOptionText(supplier);
            WriteLiteral("</option>");
            WriteLiteral(" ");
        }
        WriteLiteral("</select></div>\n                            <div><label class=\"field-label\">Datum</label><input class=\"form-control\" type=\"date\" name=\"date\"");
        // DateTime.Today uses the server's local date. The yyyy-MM-dd format is the one an HTML
        // date input accepts as its value.
        WriteValueAttribute(DateTime.Today.ToString("yyyy-MM-dd"));
        WriteLiteral("></div>\n                            <div><label class=\"field-label\">Menge / Zielbestand</label><input class=\"form-control\" type=\"number\" step=\"0.01\" name=\"quantity\" value=\"1\"></div>\n                            <div><label class=\"field-label\">Einkaufspreis</label><input class=\"form-control\" type=\"number\" step=\"0.01\" name=\"unitPrice\"");
        // The purchase price goes through WriteValueAttribute, which writes nothing for null. In
        // that case the field starts empty instead of showing a price.
        WriteValueAttribute(editArticle.PurchasePrice);
        WriteLiteral("></div>\n                            <div><label class=\"field-label\">Beleg / Lieferschein</label><input class=\"form-control\" name=\"voucherNumber\"></div>\n                            <div><label class=\"field-label\">Dokument / Foto</label><input class=\"form-control\" type=\"file\" name=\"documentFile\"></div>\n                            <textarea class=\"form-control\" name=\"note\" placeholder=\"Notiz\"></textarea>\n                        </div>\n                        <button class=\"btn btn-outline-primary mt-3\">Bestand buchen</button>\n                    ");
    }

    /// <summary>
    /// The work is synchronous, but a completed task is returned so callers can await it like the
    /// other writers.
    /// </summary>
    private Task WriteComponentSearchFieldsAsync(Article editArticle, string articleWorkspaceReturnUrl, string componentSearch)
    {
        WriteLiteral("\n                        <input type=\"hidden\" name=\"edit\"");
        WriteValueAttribute(editArticle.Id);
        WriteLiteral(">\n                        <input type=\"hidden\" name=\"returnUrl\"");
        WriteValueAttribute(articleWorkspaceReturnUrl);
        WriteLiteral(">\n                        <div class=\"col-md-8\"><label class=\"field-label\">Komponentenartikel suchen</label><input class=\"form-control\" name=\"componentSearch\"");
        WriteValueAttribute(componentSearch);
        WriteLiteral(" placeholder=\"Nr., Name, Kategorie\"></div>\n                        <div class=\"col-md-4\"><button class=\"btn btn-outline-primary w-100\">Suchen</button></div>\n                    ");
        return Task.CompletedTask;
    }

    /// <summary>
    /// For each candidate, the form adds a selectable option unless linking it under the edited
    /// article would create a component cycle.
    /// </summary>
    private async Task WritePacketComponentFieldsAsync(AppData data, Article editArticle, string articleWorkspaceReturnUrl, List<Article> componentCandidates, Func<Article, bool, Task> writeCandidateOptionText)
    {
        WriteLiteral("\n                        <input type=\"hidden\" name=\"parentArticleId\"");
        WriteValueAttribute(editArticle.Id);
        WriteLiteral(">\n                        <input type=\"hidden\" name=\"returnUrl\"");
        WriteValueAttribute(articleWorkspaceReturnUrl);
        WriteLiteral(">\n                        <div class=\"col-md-8\">\n                            <label class=\"field-label\">Unterartikel auswählen</label>\n                            <select class=\"form-select\" name=\"componentArticleId\">\n");
        foreach (var candidate in componentCandidates)
        {
            // Cycle-causing candidates stay listed but disabled. The same flag is passed to the
            // callback so the option text can reflect it.
            var wouldCycle = EvtetecStore.WouldCreateArticleComponentCycle(data, editArticle.Id, candidate.Id);
            WriteLiteral("                                    ");
            WriteLiteral("<option value=\"");
            Write(candidate.Id);
            WriteLiteral("\"");
            if (wouldCycle) WriteLiteral(" disabled=\"disabled\"");
            WriteLiteral(">");
            await writeCandidateOptionText(candidate, wouldCycle);
            WriteLiteral("</option>");
            WriteLiteral("\n");
        }
        WriteLiteral("                            </select>\n                        </div>\n                        <div class=\"col-md-2\"><label class=\"field-label\">Menge</label><input class=\"form-control\" type=\"number\" step=\"0.001\" min=\"0.001\" name=\"quantity\" value=\"1\"></div>\n                        <div class=\"col-md-2\"><button class=\"btn btn-outline-primary w-100\"");
        // With an empty candidate list, the select has no options, and disabling the button stops
        // an empty submission.
        if (componentCandidates.Count == 0) WriteLiteral(" disabled=\"disabled\"");
        WriteLiteral(">Hinzufügen</button></div>\n                    ");
    }

    /// <summary>
    /// The value is written through Write, which Razor HTML-encodes, while the text is written raw
    /// with WriteLiteral. Any text passed here must therefore already be valid markup.
    /// </summary>
    private void WriteOption(TagHelperAttribute valueAttribute, string text)
    {
        WriteLiteral("<option value=\"");
        Write(valueAttribute.Value);
        WriteLiteral("\">");
        WriteLiteral(text);
        WriteLiteral("</option>");
    }

    private void WriteValueAttribute(object? value)
    {
        // A null value leaves out the whole attribute rather than writing value="", so the element
        // falls back to its browser default.
        if (value is null) return;
        WriteLiteral(" value=\"");
        Write(value);
        WriteLiteral("\"");
    }
}
