#pragma warning disable 1591

namespace ValteTix.Pages
{
    #line default
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::Microsoft.AspNetCore.Mvc.TagHelpers;
    #line hidden
    #line (16,2)-(19,49) 75 "/code/docuBiz/Auftrag4Works.Web/Pages/_ViewImports.cshtml"
using ValteTix.Models;

#line default
#line hidden
    #nullable restore
    internal sealed partial class Pages_Documents : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    #nullable disable
    {
        private sealed partial class DocumentsViewState
        {
        #line 231 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"

        public async Task CustomerSearchFormContent()
        {
            page.WriteLiteral("\n                <input type=\"hidden\" name=\"q\"");
            page.BeginWriteAttribute("value", " value=\"", 53652, "\"", 53662, 1);
#nullable restore
#line (232,65)-(232,66) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
page.WriteAttributeValue("", 53660, q, 53660, 2, false);

#line default
#line hidden
#nullable disable
            page.EndWriteAttribute();
            page.WriteLiteral(">\n                <input type=\"hidden\" name=\"from\"");
            page.BeginWriteAttribute("value", " value=\"", 53713, "\"", 53730, 1);
#nullable restore
#line (233,69)-(233,77) 86 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
page.WriteAttributeValue("", 53721, fromText, 53721, 9, false);

#line default
#line hidden
#nullable disable
            page.EndWriteAttribute();
            page.WriteLiteral(">\n                <input type=\"hidden\" name=\"to\"");
            page.BeginWriteAttribute("value", " value=\"", 53779, "\"", 53794, 1);
#nullable restore
#line (234,67)-(234,73) 86 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
page.WriteAttributeValue("", 53787, toText, 53787, 7, false);

#line default
#line hidden
#nullable disable
            page.EndWriteAttribute();
            page.WriteLiteral(">\n                <input type=\"hidden\" name=\"quick\"");
            page.BeginWriteAttribute("value", " value=\"", 53846, "\"", 53860, 1);
#nullable restore
#line (235,70)-(235,76) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
page.WriteAttributeValue("", 53854, quick, 53854, 6, false);

#line default
#line hidden
#nullable disable
            page.EndWriteAttribute();
            page.WriteLiteral(">\n                <input type=\"hidden\" name=\"statusView\"");
            page.BeginWriteAttribute("value", " value=\"", 53917, "\"", 53936, 1);
#nullable restore
#line (236,75)-(236,86) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
page.WriteAttributeValue("", 53925, statusView, 53925, 11, false);

#line default
#line hidden
#nullable disable
            page.EndWriteAttribute();
            page.WriteLiteral(">\n                <input type=\"hidden\" name=\"typeView\"");
            page.BeginWriteAttribute("value", " value=\"", 53991, "\"", 54008, 1);
#nullable restore
#line (237,71)-(237,80) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
page.WriteAttributeValue("", 53999, typeView, 53999, 9, false);

#line default
#line hidden
#nullable disable
            page.EndWriteAttribute();
            page.WriteLiteral(">\n                <input type=\"hidden\" name=\"employeeId\"");
            page.BeginWriteAttribute("value", " value=\"", 54065, "\"", 54092, 1);
#nullable restore
#line (238,77)-(238,96) 88 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
page.WriteAttributeValue("", 54073, employeeFilterText, 54073, 19, false);

#line default
#line hidden
#nullable disable
            page.EndWriteAttribute();
            page.WriteLiteral(">\n                <input type=\"hidden\" name=\"sort\"");
            page.BeginWriteAttribute("value", " value=\"", 54143, "\"", 54156, 1);
#nullable restore
#line (239,67)-(239,72) 87 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
page.WriteAttributeValue("", 54151, sort, 54151, 5, false);

#line default
#line hidden
#nullable disable
            page.EndWriteAttribute();
            page.WriteLiteral(">\n                <input type=\"hidden\" name=\"dir\"");
            page.BeginWriteAttribute("value", " value=\"", 54206, "\"", 54218, 1);
#nullable restore
#line (240,65)-(240,70) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
page.WriteAttributeValue("", 54214, dir, 54214, 4, false);

#line default
#line hidden
#nullable disable
            page.EndWriteAttribute();
            page.WriteLiteral(">\n                <input type=\"hidden\" name=\"searchDialog\" value=\"customer\">\n" +
"                <div class=\"a4w-search-dialog\" role=\"dialog\" aria-modal=\"true\" aria-labelledby=\"documentCustomerSearchTitle\">\n" +
"                    <div class=\"a4w-search-head\">\n" +
"                        <div>\n" +
"                            <h2 id=\"documentCustomerSearchTitle\">Kunde auswählen</h2>\n" +
"                            <p>Kunden gezielt suchen und die Belegliste auf diesen Kunden eingrenzen.</p>\n" +
"                        </div>\n" +
"                        <button class=\"a4w-icon-button\" type=\"button\" title=\"Schließen\" aria-label=\"Schließen\" data-search-dialog-close><span aria-hidden=\"true\">×</span></button>\n" +
"                    </div>\n" +
"                    <div class=\"a4w-search-body\">\n" +
"                        <label class=\"field-label\">Suchbegriff</label>\n" +
"                        <div class=\"input-group mb-3\">\n" +
"                            <input class=\"form-control\" name=\"customerSearch\"");
            page.BeginWriteAttribute("value", " value=\"", 55184, "\"", 55207, 1);
#nullable restore
#line (252,94)-(252,109) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
page.WriteAttributeValue("", 55192, customerSearch, 55192, 15, false);

#line default
#line hidden
#nullable disable
            page.EndWriteAttribute();
            page.WriteLiteral(" placeholder=\"Name, Nr., Ort, Ansprechpartner, E-Mail, Telefon\">\n                            <button class=\"btn btn-outline-primary\">Suchen</button>\n                        </div>\n");
#nullable restore
#line (255,23)-(256,26) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
if (customerPickerRows.Count == 0)
                    {

#line default
#line hidden
#nullable disable
            page.WriteLiteral("                            <div class=\"status-note\">Kein Kunde gefunden. Suchbegriff anpassen oder löschen und erneut suchen.</div>\n");
#nullable restore
#line (257,27)-(259,26) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                    }
                    else
                    {

#line default
#line hidden
#nullable disable
            page.WriteLiteral("                            <div class=\"muted small mb-2\">");
#nullable restore
#line (260,58)-(260,70) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                                                  page.Write(customerTotal);

#line default
#line hidden
#nullable disable
            page.WriteLiteral(" Treffer, Seite ");
#nullable restore
#line (260,85)-(260,93) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                                                                    page.Write(customerPage);

#line default
#line hidden
#nullable disable
            page.WriteLiteral(" von ");
#nullable restore
#line (260,103)-(260,119) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                                                                                     page.Write(customerTotalPages);

#line default
#line hidden
#nullable disable
            page.WriteLiteral("</div>\n                            <div class=\"compact-result-list\">\n                                <table class=\"table table-sm align-middle mb-0\">\n                                    <tbody>\n");
#nullable restore
#line (264,37)-(271,40) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                                    foreach (var customer in customerPickerRows)
                                    {

#line default
#line hidden
#nullable disable
            page.WriteLiteral("                                        <tr");
            page.BeginWriteAttribute("class", " class=\"", 56173, "\"", 56255, 2);
            page.WriteAttributeValue("", 56181, "a4w-search-row", 56181, 14, true);
#nullable restore
#line (265,52)-(265,130) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
page.WriteAttributeValue(" ", 56195, customerContextId == customer.Id ? "is-selected" : "", 56196, 59, false);

#line default
#line hidden
#nullable disable
            page.EndWriteAttribute();
            page.WriteLiteral(" data-search-row data-search-href=\"");
#nullable restore
#line (266,83)-(266,124) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                                                                                                    page.Write(DocumentsUrl(customerId: customer.Id, openDialog: false));

#line default
#line hidden
#nullable disable
            page.WriteLiteral("\" tabindex=\"0\" onclick=\"location.href=this.dataset.searchHref\">\n                                            <td style=\"width:5rem\">");
#nullable restore
#line (267,69)-(267,87) 86 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                                                              page.Write(customer.Number);

#line default
#line hidden
#nullable disable
            page.WriteLiteral("</td>\n                                            <td><strong>");
#nullable restore
#line (268,66)-(268,82) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                                                    page.Write(customer.Name);

#line default
#line hidden
#nullable disable
            page.WriteLiteral("</strong><br><span class=\"muted\">");
#nullable restore
#line (268,119)-(268,132) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                                                                         page.Write(customer.Zip);

#line default
#line hidden
#nullable disable
            page.WriteLiteral(" ");
#nullable restore
#line (268,133)-(268,146) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                                                                          page.Write(customer.City);

#line default
#line hidden
#nullable disable
            page.WriteLiteral(" · ");
#nullable restore
#line (268,149)-(268,166) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                                                                               page.Write(customer.Email);

#line default
#line hidden
#nullable disable
            page.WriteLiteral("</span></td>\n                                        </tr>\n");
#nullable restore
#line (270,41)-(270,46) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                                    }

#line default
#line hidden
#nullable disable
            page.WriteLiteral("                                    </tbody>\n                                </table>\n                            </div>\n");
#nullable restore
#line (275,27)-(277,26) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                        if (customerTotalPages > 1)
                        {

#line default
#line hidden
#nullable disable
            page.WriteLiteral("                                <div class=\"d-flex justify-content-between align-items-center gap-2" +
" mt-2\">\n                                    <a");
            page.BeginWriteAttribute("class", " class=\"", 57047, "\"", 57126, 4);
            page.WriteAttributeValue("", 57055, "btn", 57055, 3, true);
            page.WriteAttributeValue(" ", 57058, "btn-sm", 57059, 7, true);
            page.WriteAttributeValue(" ", 57065, "btn-outline-secondary", 57066, 22, true);
#nullable restore
#line (279,72)-(279,130) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
page.WriteAttributeValue(" ", 57087, customerPage <= 1 ? "disabled" : "", 57088, 38, false);

#line default
#line hidden
#nullable disable
            page.EndWriteAttribute();
            page.BeginWriteAttribute("href", " href=\"", 57127, "\"", 57197, 1);
#nullable restore
#line (279,163)-(279,196) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
page.WriteAttributeValue("", 57134, DocumentsUrl(customerId: null, openDialog: true, customerPage: customerPage - 1), 57134, 63, false);

#line default
#line hidden
#nullable disable
            page.EndWriteAttribute();
            page.WriteLiteral(">Zurück</a>\n                                    <span class=\"muted small\">");
#nullable restore
#line (280,59)-(280,114) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                                                      page.Write(Math.Min(customerTotal, ((customerPage - 1) * 50) + 1));

#line default
#line hidden
#nullable disable
            page.WriteLiteral(" - ");
#nullable restore
#line (280,118)-(280,167) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                                                                 page.Write(Math.Min(customerTotal, customerPage * 50));

#line default
#line hidden
#nullable disable
            page.WriteLiteral(" von ");
#nullable restore
#line (280,174)-(280,192) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                                                                                       page.Write(customerTotal);

#line default
#line hidden
#nullable disable
            page.WriteLiteral("</span>\n                                    <a");
            page.BeginWriteAttribute("class", " class=\"", 57470, "\"", 57566, 4);
            page.WriteAttributeValue("", 57478, "btn", 57478, 3, true);
            page.WriteAttributeValue(" ", 57481, "btn-sm", 57482, 7, true);
            page.WriteAttributeValue(" ", 57488, "btn-outline-secondary", 57489, 22, true);
#nullable restore
#line (281,79)-(281,143) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
page.WriteAttributeValue(" ", 57510, customerPage >= customerTotalPages ? "disabled" : "", 57511, 55, false);

#line default
#line hidden
#nullable disable
            page.EndWriteAttribute();
            page.BeginWriteAttribute("href", " href=\"", 57567, "\"", 57637, 1);
#nullable restore
#line (281,178)-(281,211) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
page.WriteAttributeValue("", 57574, DocumentsUrl(customerId: null, openDialog: true, customerPage: customerPage + 1), 57574, 63, false);

#line default
#line hidden
#nullable disable
            page.EndWriteAttribute();
            page.WriteLiteral(">Weiter</a>\n                                </div>\n");
#nullable restore
#line (283,29)-(283,30) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                        }

#line default
#line hidden
#nullable disable
#nullable restore
#line (284,21)-(286,26) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                    }

#line default
#line hidden
#nullable disable
            page.WriteLiteral("                    </div>\n                    <div class=\"a4w-search-actions\">\n");
#nullable restore
#line (289,29)-(290,32) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                    if (customerContextId.HasValue)
                    {

#line default
#line hidden
#nullable disable
            page.WriteLiteral("                            <a class=\"btn btn-outline-secondary me-auto\"");
            page.BeginWriteAttribute("href", " href=\"", 57983, "\"", 58013, 1);
#nullable restore
#line (291,74)-(291,117) 88 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
page.WriteAttributeValue("", 57990, DocumentsUrl(customerId: null, openDialog: false), 57990, 23, false);

#line default
#line hidden
#nullable disable
            page.EndWriteAttribute();
            page.WriteLiteral(">Kundenfilter löschen</a>\n");
#nullable restore
#line (292,29)-(292,30) 85 "/code/docuBiz/Auftrag4Works.Web/Pages/Documents.cshtml"
                    }

#line default
#line hidden
#nullable disable
            page.WriteLiteral("                        <button class=\"btn btn-outline-secondary\" type=\"button\" data-search-dialog-close>Abbrechen</button>\n" +
"                        <a class=\"btn btn-primary disabled\" href=\"#\" aria-disabled=\"true\" data-search-apply>Übernehmen</a>\n" +
"                    </div>\n" +
"                </div>\n" +
"            ");
        }
        }
    }
}
#pragma warning restore 1591
