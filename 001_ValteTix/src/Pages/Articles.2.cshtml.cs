/*
 * Writes the HTML for the article edit form into the enclosing page's output, in the same order
 * the markup appears. The form has a heading that reads differently for create and edit, workspace
 * navigation links and an id field for an existing article, and a hidden return URL. Only when the
 * master view is selected does it add the full set of master-data, text, price, VAT, stock and
 * image inputs. Every write goes through the page object held by the scope. Each option element is
 * produced by opening a tag-helper context, configuring an OptionTagHelper and closing it with
 * RunOptionTagHelperAsync. Input values come from scope state such as editArticle, articleView,
 * tenantFilter, categories, dynamicTextPlaceholders, data and smallBusinessMode.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.TagHelpers;
using Microsoft.AspNetCore.Razor.Hosting;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace ValteTix.Pages;

[Authorize]
[RazorCompiledItemMetadata("Identifier", "/Pages/Articles.cshtml")]
[CreateNewOnMetadataUpdate]
internal sealed partial class Pages_Articles : Page
{
    private sealed partial class ArticlePageScope
    {
        /// <summary>
        /// Renders the form body. A null editArticle means create mode: the navigation row, the id
        /// field and the archived field are left out, and every field reads editArticle?.X, so its
        /// value is null. Razor leaves out a single-valued attribute whose value is null, so a new
        /// article's inputs get no value attribute at all rather than an empty one. Each write call
        /// emits a fragment straight away, so moving a block moves it in the HTML.
        /// </summary>
        internal async Task RenderArticleFormAsync()
        {
            page.WriteLiteral("\n            <div class=\"article-form-head\">\n                <h2 class=\"h5 mb-0\">");
            // Null editArticle gives the create heading and any loaded article gives the edit
            // heading. Write HTML-encodes the chosen text.
            page.Write(editArticle == null ? "Artikel anlegen" : "Artikel bearbeiten");
            page.WriteLiteral("</h2>\n                <div class=\"muted small\">Stammdaten, Preise und Belegtexte des Artikels.</div>\n            </div>\n");
            // The workspace links are only written for a loaded article. An article that does not
            // exist yet has no stock, sales, photo or document data to switch to.
            if (editArticle != null)
            {
                page.WriteLiteral("                <div class=\"document-status-nav mb-3\" role=\"navigation\" aria-label=\"Artikelarbeitsbereiche\">\n                    <a");
                // The class attribute is built from three space-joined parts: the fixed btn and
                // btn-sm, then whatever ArticleViewButtonClass returns for the view key. For
                // "master" the result is "btn btn-sm " followed by that return value. The fixed
                // parts are written as literals; the computed part is written as a non-literal
                // value, so it is HTML-encoded.
                page.BeginWriteAttribute("class", " class=\"", 36946, "\"", 36992, 3);
                page.WriteAttributeValue("", 36954, "btn", 36954, 3, true);
                page.WriteAttributeValue(" ", 36957, "btn-sm", 36958, 7, true);
                page.WriteAttributeValue(" ", 36964, ArticleViewButtonClass("master"), 36965, 27, false);
                page.EndWriteAttribute();
                // The link target comes from ArticleViewUrl with the same key as the class call
                // above. Each link uses one key for both calls, so its styling and its destination
                // always refer to the same view.
                page.BeginWriteAttribute("href", " href=\"", 36993, "\"", 37030, 1);
                page.WriteAttributeValue("", 37000, ArticleViewUrl("master"), 37000, 30, false);
                page.EndWriteAttribute();
                // The remaining links repeat the master pattern with the keys "stock", "sales",
                // "photos" and "documents". Adding a view means adding a block with a key that
                // both helper methods accept.
                page.WriteLiteral(">Stammdaten</a>\n                    <a");
                page.BeginWriteAttribute("class", " class=\"", 37069, "\"", 37114, 3);
                page.WriteAttributeValue("", 37077, "btn", 37077, 3, true);
                page.WriteAttributeValue(" ", 37080, "btn-sm", 37081, 7, true);
                page.WriteAttributeValue(" ", 37087, ArticleViewButtonClass("stock"), 37088, 26, false);
                page.EndWriteAttribute();
                page.BeginWriteAttribute("href", " href=\"", 37115, "\"", 37151, 1);
                page.WriteAttributeValue("", 37122, ArticleViewUrl("stock"), 37122, 29, false);
                page.EndWriteAttribute();
                page.WriteLiteral(">Bestand &amp; Verlauf</a>\n                    <a");
                page.BeginWriteAttribute("class", " class=\"", 37201, "\"", 37246, 3);
                page.WriteAttributeValue("", 37209, "btn", 37209, 3, true);
                page.WriteAttributeValue(" ", 37212, "btn-sm", 37213, 7, true);
                page.WriteAttributeValue(" ", 37219, ArticleViewButtonClass("sales"), 37220, 26, false);
                page.EndWriteAttribute();
                page.BeginWriteAttribute("href", " href=\"", 37247, "\"", 37283, 1);
                page.WriteAttributeValue("", 37254, ArticleViewUrl("sales"), 37254, 29, false);
                page.EndWriteAttribute();
                page.WriteLiteral(">Verkäufe / Belege</a>\n                    <a");
                page.BeginWriteAttribute("class", " class=\"", 37329, "\"", 37375, 3);
                page.WriteAttributeValue("", 37337, "btn", 37337, 3, true);
                page.WriteAttributeValue(" ", 37340, "btn-sm", 37341, 7, true);
                page.WriteAttributeValue(" ", 37347, ArticleViewButtonClass("photos"), 37348, 27, false);
                page.EndWriteAttribute();
                page.BeginWriteAttribute("href", " href=\"", 37376, "\"", 37413, 1);
                page.WriteAttributeValue("", 37383, ArticleViewUrl("photos"), 37383, 30, false);
                page.EndWriteAttribute();
                page.WriteLiteral(">Fotos</a>\n                    <a");
                page.BeginWriteAttribute("class", " class=\"", 37447, "\"", 37496, 3);
                page.WriteAttributeValue("", 37455, "btn", 37455, 3, true);
                page.WriteAttributeValue(" ", 37458, "btn-sm", 37459, 7, true);
                page.WriteAttributeValue(" ", 37465, ArticleViewButtonClass("documents"), 37466, 30, false);
                page.EndWriteAttribute();
                page.BeginWriteAttribute("href", " href=\"", 37497, "\"", 37537, 1);
                page.WriteAttributeValue("", 37504, ArticleViewUrl("documents"), 37504, 33, false);
                page.EndWriteAttribute();
                page.WriteLiteral(">Dokumente</a>\n                </div>\n");
            }

            // The return URL is posted in both create and edit mode and from every view. It is
            // filled from articleWorkspaceReturnUrl and encoded as a non-literal attribute value.
            page.WriteLiteral("            <input type=\"hidden\" name=\"returnUrl\"");
            page.BeginWriteAttribute("value", " value=\"", 37639, "\"", 37673, 1);
            page.WriteAttributeValue("", 37647, articleWorkspaceReturnUrl, 37647, 26, false);
            page.EndWriteAttribute();
            page.WriteLiteral(">\n");
            if (editArticle != null)
            {
                // The id field is only emitted for a loaded article. A form posted in create mode
                // therefore carries no article id at all, not even an empty one.
                page.WriteLiteral(" <input type=\"hidden\" name=\"id\"");
                page.BeginWriteAttribute("value", " value=\"", 37750, "\"", 37773, 1);
                page.WriteAttributeValue("", 37758, editArticle.Id, 37758, 15, false);
                page.EndWriteAttribute();
                page.WriteLiteral("> ");
            }

            // Only the master view writes the editable fields. For the other views this method
            // contributes just returnUrl, id and the archived flag, so a post from those views
            // carries none of the master-data inputs.
            if (articleView == "master")
            {
                page.WriteLiteral("            <div class=\"form-grid article-edit-grid\">\n                <input type=\"hidden\" name=\"tenantId\"");
                page.BeginWriteAttribute("value", " value=\"", 37940, "\"", 37988, 1);
                // An existing article keeps its own tenant. A new one falls back to the current
                // tenantFilter, so with editArticle null and tenantFilter "t1" the field posts
                // "t1". If both are null, the value attribute is left out.
                page.WriteAttributeValue("", 37948, editArticle?.TenantId ?? tenantFilter, 37948, 40, false);
                page.EndWriteAttribute();
                // Each Scan button finds its input through data-scan-target, a CSS selector on the
                // input's name attribute. Renaming an input such as number without updating the
                // matching selector would leave its Scan button pointing at nothing.
                page.WriteLiteral(">\n                <div><label class=\"field-label\">Artikelnummer</label><div class=\"input-group scan-input-group\"><input class=\"form-control\" name=\"number\"");
                page.BeginWriteAttribute("value", " value=\"", 38143, "\"", 38171, 1);
                page.WriteAttributeValue("", 38151, editArticle?.Number, 38151, 20, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" placeholder=\"Artikelnummer\"><button class=\"btn btn-outline-secondary\" type=\"button\" data-scan-target=\"input[name='number']\" title=\"Artikelnummer per Kamera scannen\">Scan</button></div></div>\n                <div><label class=\"field-label\">SKU / Alt-Nr.</label><div class=\"input-group scan-input-group\"><input class=\"form-control\" name=\"sku\"");
                page.BeginWriteAttribute("value", " value=\"", 38513, "\"", 38538, 1);
                page.WriteAttributeValue("", 38521, editArticle?.Sku, 38521, 17, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" placeholder=\"SKU/Alt-Nr.\"><button class=\"btn btn-outline-secondary\" type=\"button\" data-scan-target=\"input[name='sku']\" title=\"SKU oder Alt-Nummer per Kamera scannen\">Scan</button></div></div>\n                <div><label class=\"field-label\">EAN / GTIN / Barcode</label><div class=\"input-group scan-input-group\"><input class=\"form-control\" name=\"eanGtin\"");
                page.BeginWriteAttribute("value", " value=\"", 38892, "\"", 38921, 1);
                page.WriteAttributeValue("", 38900, editArticle?.EanGtin, 38900, 21, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" placeholder=\"Scanner-Eingabe möglich\"><button class=\"btn btn-outline-secondary\" type=\"button\" data-scan-target=\"input[name='eanGtin']\" title=\"EAN, GTIN, Barcode oder QR-Code per Kamera scannen\">Scan</button></div><div class=\"muted small mt-1\">Am Smartphone öffnet der Scan die Kamera, wenn der Browser Barcode-Erkennung unterstützt.</div></div>\n                <div><label class=\"field-label\">Lieferantenartikelnummer</label><div class=\"input-group scan-input-group\"><input class=\"form-control\" name=\"supplierArticleNumber\"");
                page.BeginWriteAttribute("value", " value=\"", 39446, "\"", 39489, 1);
                page.WriteAttributeValue("", 39454, editArticle?.SupplierArticleNumber, 39454, 35, false);
                page.EndWriteAttribute();
                // list="categoryList" ties this free-text input to the datalist written just
                // below. The browser then suggests the known categories while still accepting any
                // typed value.
                page.WriteLiteral(" placeholder=\"Nr. beim Lieferanten\"><button class=\"btn btn-outline-secondary\" type=\"button\" data-scan-target=\"input[name='supplierArticleNumber']\" title=\"Lieferantenartikelnummer per Kamera scannen\">Scan</button></div></div>\n                <div><label class=\"field-label\">Kategorie</label><input class=\"form-control\" list=\"categoryList\" name=\"category\"");
                page.BeginWriteAttribute("value", " value=\"", 39843, "\"", 39873, 1);
                page.WriteAttributeValue("", 39851, editArticle?.Category, 39851, 22, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" placeholder=\"Kategorie\"></div>\n                <datalist id=\"categoryList\">");

                // One suggestion option is written per entry in categories. An empty collection
                // yields an empty datalist, and the input still works as plain text.
                foreach (var category in categories)
                {
                    page.WriteLiteral(" ");
                    // The option has an empty body, so it shows its value. The value is captured
                    // by writing the category into a tag-helper attribute buffer and handing the
                    // buffered result to the OptionTagHelper.
                    page.__tagHelperExecutionContext = page.__tagHelperScopeManager.Begin("option", TagMode.StartTagAndEndTag, "711425e91668a76cc0dd174671c66ab0c1179b78710c559d22cf8192bdd0a05799129", async () =>
                    {
                    });
                    // A new OptionTagHelper is created for every option and stored in the shared
                    // page field. It has to be assigned before Add, because Add attaches whichever
                    // instance the field currently holds.
                    page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = page.CreateTagHelper<OptionTagHelper>();
                    page.__tagHelperExecutionContext.Add(page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                    page.BeginWriteTagHelperAttribute();
                    page.WriteLiteral(category);
                    page.__tagHelperStringValueBuffer = page.EndWriteTagHelperAttribute();
                    page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = page.__tagHelperStringValueBuffer;
                    page.__tagHelperExecutionContext.AddTagHelperAttribute("value", page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, HtmlAttributeValueStyle.DoubleQuotes);
                    // Must follow every scope-manager Begin. It runs the helper, writes the option
                    // and pops the context, so skipping it would leave the next option nested
                    // inside this one.
                    await RunOptionTagHelperAsync();
                    page.WriteLiteral(" ");
                }

                page.WriteLiteral("</datalist>\n                <div><label class=\"field-label\">Hersteller</label><input class=\"form-control\" name=\"manufacturer\"");
                page.BeginWriteAttribute("value", " value=\"", 40152, "\"", 40186, 1);
                page.WriteAttributeValue("", 40160, editArticle?.Manufacturer, 40160, 26, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" placeholder=\"Hersteller\"></div>\n                <div><label class=\"field-label\">Lieferant</label><input class=\"form-control\" list=\"supplierList\" name=\"supplier\"");
                page.BeginWriteAttribute("value", " value=\"", 40348, "\"", 40378, 1);
                page.WriteAttributeValue("", 40356, editArticle?.Supplier, 40356, 22, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" placeholder=\"Lieferant suchen oder auswählen\"></div>\n                <div class=\"span-2\"><label class=\"field-label\">Suchbegriffe / Tags</label><input class=\"form-control\" name=\"tags\"");
                page.BeginWriteAttribute("value", " value=\"", 40562, "\"", 40588, 1);
                page.WriteAttributeValue("", 40570, editArticle?.Tags, 40570, 18, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" placeholder=\"z. B. Wartung, Ersatzteil, Montage\"></div>\n                <div class=\"span-2\"><label class=\"field-label\">Bezeichnung</label><input class=\"form-control\" name=\"name\"");
                page.BeginWriteAttribute("value", " value=\"", 40767, "\"", 40793, 1);
                page.WriteAttributeValue("", 40775, editArticle?.Name, 40775, 18, false);
                page.EndWriteAttribute();
                // Textarea content is written with Write, which HTML-encodes it. A description
                // that contains markup therefore cannot close the textarea early or inject
                // elements.
                page.WriteLiteral(" placeholder=\"Artikel- oder Leistungsname\" required></div>\n                <div class=\"span-2\"><label class=\"field-label\">Artikelbeschreibung</label><textarea class=\"form-control\" name=\"description\" placeholder=\"Interne oder allgemeine Beschreibung\">");
                page.Write(editArticle?.Description);
                // The id articleInvoiceDescription is the target that the placeholder buttons
                // below insert into. It must stay in step with their data-insert-target selector.
                page.WriteLiteral("</textarea></div>\n                <div class=\"span-2\">\n                    <label class=\"field-label\">Text auf Angebot / Rechnung</label>\n                    <textarea id=\"articleInvoiceDescription\" class=\"form-control\" name=\"invoiceDescription\" placeholder=\"Text, der in Belegen erscheinen soll\">");
                page.Write(editArticle?.InvoiceDescription);
                page.WriteLiteral("</textarea>\n                    <div class=\"dynamic-token-strip\" aria-label=\"Platzhalter fuer Rechnungstext\">\n");
                // Writes one insert button per placeholder. data-insert carries the token,
                // data-insert-target names the invoice text box, and the title shows Info. An
                // empty placeholder list leaves the strip empty but still renders its container.
                foreach (var placeholder in dynamicTextPlaceholders)
                {
                    page.WriteLiteral("                            <button class=\"dynamic-token\" type=\"button\" data-insert=\"");
                    // The token is written with Write, so it is HTML-encoded inside the
                    // data-insert attribute. A token containing quotes or angle brackets cannot
                    // break out of the attribute.
                    page.Write(placeholder.Token);
                    page.WriteLiteral("\" data-insert-target=\"#articleInvoiceDescription\"");
                    page.BeginWriteAttribute("title", " title=\"", 41752, "\"", 41771, 1);
                    page.WriteAttributeValue("", 41760, placeholder.Info, 41760, 11, false);
                    page.EndWriteAttribute();
                    page.WriteLiteral(">");
                    page.Write(placeholder.Label);
                    page.WriteLiteral("</button>\n");
                }

                // This second text box has its own id, articleExtraInfo. The next button strip
                // targets it, so each strip inserts only into the box it sits under.
                page.WriteLiteral("                    </div>\n                </div>\n                <div class=\"span-2\">\n                    <label class=\"field-label\">Zusatzinfo klein unter Position</label>\n                    <textarea id=\"articleExtraInfo\" class=\"form-control\" name=\"extraInfo\" placeholder=\"Kurzer Zusatztext unter der Belegposition\">");
                page.Write(editArticle?.ExtraInfo);
                page.WriteLiteral("</textarea>\n                    <div class=\"dynamic-token-strip\" aria-label=\"Platzhalter fuer Zusatzinfo\">\n");
                // Same placeholder list and button markup as the invoice strip. The only
                // difference is the target selector, so one list of placeholders serves both text
                // boxes.
                foreach (var placeholder in dynamicTextPlaceholders)
                {
                    page.WriteLiteral("                            <button class=\"dynamic-token\" type=\"button\" data-insert=\"");
                    page.Write(placeholder.Token);
                    page.WriteLiteral("\" data-insert-target=\"#articleExtraInfo\"");
                    page.BeginWriteAttribute("title", " title=\"", 42506, "\"", 42525, 1);
                    page.WriteAttributeValue("", 42514, placeholder.Info, 42514, 11, false);
                    page.EndWriteAttribute();
                    page.WriteLiteral(">");
                    page.Write(placeholder.Label);
                    page.WriteLiteral("</button>\n");
                }

                page.WriteLiteral("                    </div>\n                </div>\n                <div class=\"span-2\"><label class=\"field-label\">Interne Notizen</label><textarea class=\"form-control\" name=\"internalNotes\" placeholder=\"Nur intern sichtbar, nicht auf Belegen\">");
                page.Write(editArticle?.InternalNotes);
                page.WriteLiteral("</textarea></div>\n                <div><label class=\"field-label\">Einheit</label><input class=\"form-control\" name=\"unit\"");
                page.BeginWriteAttribute("value", " value=\"", 42963, "\"", 43001, 1);
                // The unit falls back to "Std." when there is no article or its Unit is null. A
                // new article therefore starts with that unit filled in instead of an empty field.
                page.WriteAttributeValue("", 42971, editArticle?.Unit ?? "Std.", 42971, 30, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" placeholder=\"Einheit\" data-unit></div>\n                <div><label class=\"field-label\">Positionsart</label><select class=\"form-select\" name=\"positionType\" data-position-type>");

                // The position type options carry no value attribute, so the browser posts each
                // option's text: Leistung, Arbeitszeit, Material or Anfahrt. The option bodies are
                // run by RunOptionTagHelperAsync to produce that text.
                page.__tagHelperExecutionContext = page.__tagHelperScopeManager.Begin("option", TagMode.StartTagAndEndTag, "711425e91668a76cc0dd174671c66ab0c1179b78710c559d22cf8192bdd0a057108979", async () =>
                {
                    page.WriteLiteral("Leistung");
                });
                page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = page.CreateTagHelper<OptionTagHelper>();
                page.__tagHelperExecutionContext.Add(page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                page.BeginAddHtmlAttributeValues(page.__tagHelperExecutionContext, "selected", 1, HtmlAttributeValueStyle.DoubleQuotes);
                // selected is a single boolean value. When true the attribute is rendered; when
                // false it is left out. If the normalized PositionType matches none of the four
                // texts, no option is selected and the browser shows the first, Leistung.
                page.AddHtmlAttributeValue("", 43195, EvtetecStore.NormalizePositionType(editArticle?.PositionType) == "Leistung", 43195, 79, false);
                page.EndAddHtmlAttributeValues(page.__tagHelperExecutionContext);
                await RunOptionTagHelperAsync();

                // Same pattern as Leistung. Only the option text and the compared string differ,
                // and the two must stay identical for the stored type to be preselected.
                page.__tagHelperExecutionContext = page.__tagHelperScopeManager.Begin("option", TagMode.StartTagAndEndTag, "711425e91668a76cc0dd174671c66ab0c1179b78710c559d22cf8192bdd0a057110529", async () =>
                {
                    page.WriteLiteral("Arbeitszeit");
                });
                page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = page.CreateTagHelper<OptionTagHelper>();
                page.__tagHelperExecutionContext.Add(page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                page.BeginAddHtmlAttributeValues(page.__tagHelperExecutionContext, "selected", 1, HtmlAttributeValueStyle.DoubleQuotes);
                page.AddHtmlAttributeValue("", 43311, EvtetecStore.NormalizePositionType(editArticle?.PositionType) == "Arbeitszeit", 43311, 82, false);
                page.EndAddHtmlAttributeValues(page.__tagHelperExecutionContext);
                await RunOptionTagHelperAsync();

                page.__tagHelperExecutionContext = page.__tagHelperScopeManager.Begin("option", TagMode.StartTagAndEndTag, "711425e91668a76cc0dd174671c66ab0c1179b78710c559d22cf8192bdd0a057112085", async () =>
                {
                    page.WriteLiteral("Material");
                });
                page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = page.CreateTagHelper<OptionTagHelper>();
                page.__tagHelperExecutionContext.Add(page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                page.BeginAddHtmlAttributeValues(page.__tagHelperExecutionContext, "selected", 1, HtmlAttributeValueStyle.DoubleQuotes);
                page.AddHtmlAttributeValue("", 43433, EvtetecStore.NormalizePositionType(editArticle?.PositionType) == "Material", 43433, 79, false);
                page.EndAddHtmlAttributeValues(page.__tagHelperExecutionContext);
                await RunOptionTagHelperAsync();

                page.__tagHelperExecutionContext = page.__tagHelperScopeManager.Begin("option", TagMode.StartTagAndEndTag, "711425e91668a76cc0dd174671c66ab0c1179b78710c559d22cf8192bdd0a057113635", async () =>
                {
                    page.WriteLiteral("Anfahrt");
                });
                page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = page.CreateTagHelper<OptionTagHelper>();
                page.__tagHelperExecutionContext.Add(page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                page.BeginAddHtmlAttributeValues(page.__tagHelperExecutionContext, "selected", 1, HtmlAttributeValueStyle.DoubleQuotes);
                page.AddHtmlAttributeValue("", 43549, EvtetecStore.NormalizePositionType(editArticle?.PositionType) == "Anfahrt", 43549, 78, false);
                page.EndAddHtmlAttributeValues(page.__tagHelperExecutionContext);
                await RunOptionTagHelperAsync();

                page.WriteLiteral("</select></div>\n                <div><label class=\"field-label\">Einkaufspreis</label><input class=\"form-control\" name=\"purchasePrice\" type=\"number\" step=\"0.01\"");
                page.BeginWriteAttribute("value", " value=\"", 43804, "\"", 43839, 1);
                page.WriteAttributeValue("", 43812, editArticle?.PurchasePrice, 43812, 27, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" placeholder=\"EK\"></div>\n                <div><label class=\"field-label\">Führende Preisbasis</label><select class=\"form-select\" name=\"priceBasis\">");

                page.__tagHelperExecutionContext = page.__tagHelperScopeManager.Begin("option", TagMode.StartTagAndEndTag, "711425e91668a76cc0dd174671c66ab0c1179b78710c559d22cf8192bdd0a057115947", async () =>
                {
                    page.WriteLiteral("Nettopreis ist führend");
                });
                page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = page.CreateTagHelper<OptionTagHelper>();
                page.__tagHelperExecutionContext.Add(page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                // Unlike the position types, these options take their value from a preset
                // attribute object, __tagHelperAttribute_15 here and _16 for the gross option. The
                // visible text and the posted value are therefore separate.
                page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_15.Value;
                page.__tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_15);
                page.BeginAddHtmlAttributeValues(page.__tagHelperExecutionContext, "selected", 1, HtmlAttributeValueStyle.DoubleQuotes);
                // Preselects the net option when NormalizePriceBasis of the stored basis returns
                // "Net". The gross option below is preselected on "Gross", and any other result
                // selects neither, so the browser shows the first option.
                page.AddHtmlAttributeValue("", 44016, EvtetecStore.NormalizePriceBasis(editArticle?.PriceBasis) == "Net", 44016, 70, false);
                page.EndAddHtmlAttributeValues(page.__tagHelperExecutionContext);
                await RunOptionTagHelperAsync();

                page.__tagHelperExecutionContext = page.__tagHelperScopeManager.Begin("option", TagMode.StartTagAndEndTag, "711425e91668a76cc0dd174671c66ab0c1179b78710c559d22cf8192bdd0a057117713", async () =>
                {
                    page.WriteLiteral("Bruttopreis ist führend");
                });
                page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = page.CreateTagHelper<OptionTagHelper>();
                page.__tagHelperExecutionContext.Add(page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_16.Value;
                page.__tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_16);
                page.BeginAddHtmlAttributeValues(page.__tagHelperExecutionContext, "selected", 1, HtmlAttributeValueStyle.DoubleQuotes);
                page.AddHtmlAttributeValue("", 44151, EvtetecStore.NormalizePriceBasis(editArticle?.PriceBasis) == "Gross", 44151, 72, false);
                page.EndAddHtmlAttributeValues(page.__tagHelperExecutionContext);
                await RunOptionTagHelperAsync();

                page.WriteLiteral("</select></div>\n                <div><label class=\"field-label\">Verkauf netto</label><input class=\"form-control\" name=\"netPrice\" type=\"number\" step=\"0.01\"");
                page.BeginWriteAttribute("value", " value=\"", 44411, "\"", 44441, 1);
                page.WriteAttributeValue("", 44419, editArticle?.NetPrice, 44419, 22, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" placeholder=\"Netto\"></div>\n                <div><label class=\"field-label\">Verkauf brutto / Endpreis</label><input class=\"form-control\" name=\"grossPrice\" type=\"number\" step=\"0.01\"");
                page.BeginWriteAttribute("value", " value=\"", 44622, "\"", 44654, 1);
                page.WriteAttributeValue("", 44630, editArticle?.GrossPrice, 44630, 24, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" placeholder=\"Brutto\"></div>\n                <div><label class=\"field-label\">MwSt.-Satz für spätere Regelbesteuerung</label><select class=\"form-select\" name=\"vatRate\">\n");

                // Rates are sorted in ascending order before rendering. With data.VatRates holding
                // 19, 7 and 0, the options appear as 0, 7, 19 whatever order the rates are stored
                // in.
                foreach (decimal rate in data.VatRates.OrderBy((decimal x) => x))
                {
                    // The option object carries this iteration's rate and the scope into
                    // RenderLabelAsync. That method writes the option's visible text when the tag
                    // helper produces its content.
                    VatRateOption option = new VatRateOption();
                    option.scope = this;
                    option.rate = rate;
                    page.WriteLiteral("                        ");
                    page.__tagHelperExecutionContext = page.__tagHelperScopeManager.Begin("option", TagMode.StartTagAndEndTag, "711425e91668a76cc0dd174671c66ab0c1179b78710c559d22cf8192bdd0a057121118", option.RenderLabelAsync);
                    page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = page.CreateTagHelper<OptionTagHelper>();
                    page.__tagHelperExecutionContext.Add(page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                    page.BeginWriteTagHelperAttribute();
                    // The rate is written into the attribute buffer and becomes the option's
                    // posted value. It is the same decimal that the selected test below compares
                    // against.
                    page.WriteLiteral(option.rate);
                    page.__tagHelperStringValueBuffer = page.EndWriteTagHelperAttribute();
                    page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = page.__tagHelperStringValueBuffer;
                    page.__tagHelperExecutionContext.AddTagHelperAttribute("value", page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, HtmlAttributeValueStyle.DoubleQuotes);
                    page.BeginAddHtmlAttributeValues(page.__tagHelperExecutionContext, "selected", 1, HtmlAttributeValueStyle.DoubleQuotes);
                    // Preselects the article's own rate, or the company default for a new article
                    // or a null VatRate. Decimal equality ignores trailing zeros, so a stored
                    // 19.00 still selects the option for 19. A rate not in the list selects
                    // nothing, and the lowest rate shows.
                    page.AddHtmlAttributeValue("", 44974, (editArticle?.VatRate ?? data.Company.DefaultVatRate) == option.rate, 44974, 64, false);
                    page.EndAddHtmlAttributeValues(page.__tagHelperExecutionContext);
                    await RunOptionTagHelperAsync();
                    page.WriteLiteral("\n");
                }

                page.WriteLiteral("                </select></div>\n");
                // The note is only shown when smallBusinessMode is set. It sits inside the master
                // block, so it never appears on the other workspace views.
                if (smallBusinessMode)
                {
                    page.WriteLiteral("                    <div class=\"span-4 muted small\">Bei aktiver Kleinunternehmerregelung entscheidet die Firmeneinstellung, ob für neue Belege Netto oder Brutto als Endbetrag ohne Umsatzsteuerausweis übernommen wird.</div>\n");
                }

                // The stock field sits in an input group so that an existing article can show a
                // booking link beside it.
                page.WriteLiteral("                <div>\n                    <label class=\"field-label\">Bestand</label>\n                    <div class=\"input-group\">\n                        <input class=\"form-control\" name=\"stock\" type=\"number\" step=\"0.01\"");
                page.BeginWriteAttribute("value", " value=\"", 45647, "\"", 45674, 1);
                page.WriteAttributeValue("", 45655, editArticle?.Stock, 45655, 19, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" placeholder=\"Bestand\">\n");
                if (editArticle != null)
                {
                    // Jumps to the #article-stock-panel anchor. It is only offered for a loaded
                    // article, since a new article has nothing to book against yet.
                    page.WriteLiteral("                            <a class=\"btn btn-outline-secondary\" href=\"#article-stock-panel\">Buchen</a>\n");
                }

                page.WriteLiteral("                    </div>\n                </div>\n                <div><label class=\"field-label\">Lagerort</label><input class=\"form-control\" name=\"stockLocation\"");
                page.BeginWriteAttribute("value", " value=\"", 46071, "\"", 46106, 1);
                page.WriteAttributeValue("", 46079, editArticle?.StockLocation, 46079, 27, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" placeholder=\"Lagerort\"></div>\n                <div><label class=\"field-label\">Gewicht kg</label><input class=\"form-control\" name=\"weightKg\" type=\"number\" step=\"0.001\"");
                page.BeginWriteAttribute("value", " value=\"", 46274, "\"", 46304, 1);
                page.WriteAttributeValue("", 46282, editArticle?.WeightKg, 46282, 22, false);
                page.EndWriteAttribute();
                // The file input accepts several images, and the accept list limits the picker to
                // JPEG, PNG, WebP and GIF. This closing literal also ends the master grid opened
                // at the start of the block.
                page.WriteLiteral(" placeholder=\"Gewicht kg\"></div>\n                <div class=\"span-2\"><label class=\"field-label\">Bilder hochladen</label><input class=\"form-control\" type=\"file\" name=\"images\" accept=\"image/jpeg,image/png,image/webp,image/gif\" multiple></div>\n            </div>\n");
            }

            // The hidden archived field is written outside the master block, so it is posted from
            // every view of an existing article. Its value is the inverse of
            // editArticle.Active.
            if (editArticle != null)
            {
                page.WriteLiteral("                <input type=\"hidden\" name=\"archived\"");
                page.BeginWriteAttribute("value", " value=\"", 46687, "\"", 46735, 1);
                page.WriteAttributeValue("", 46695, editArticle.Active ? "false" : "true", 46695, 40, false);
                page.EndWriteAttribute();
                page.WriteLiteral(">\n");
            }

            // Writes the trailing indentation after the last field, whichever branches above were
            // taken.
            page.WriteLiteral("        ");
        }

        /// <summary>
        /// Finishes the tag-helper element opened by the most recent scope-manager Begin. It runs
        /// every helper attached to the current execution context, then writes the finished element
        /// to the page.
        /// </summary>
        private async Task RunOptionTagHelperAsync()
        {
            await page.__tagHelperRunner.RunAsync(page.__tagHelperExecutionContext);
            // If no helper replaced the content, the body delegate passed to Begin is executed to
            // fill it. That is how the option texts and the VAT labels from RenderLabelAsync reach
            // the output, while an empty body yields an empty option.
            if (!page.__tagHelperExecutionContext.Output.IsContentModified)
            {
                await page.__tagHelperExecutionContext.SetOutputContentAsync();
            }

            // Writes the whole option element, including its tag, its value and any selected
            // attribute, to the page output.
            page.Write(page.__tagHelperExecutionContext.Output);
            // End pops the current context and returns the one that was open before it. Assigning
            // that result back keeps the shared field pointing at the outer context, so the next
            // Begin starts at the correct nesting level.
            page.__tagHelperExecutionContext = page.__tagHelperScopeManager.End();
        }
    }
}
