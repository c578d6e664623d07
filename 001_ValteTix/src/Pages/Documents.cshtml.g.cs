#pragma warning disable 1591

namespace ValteTix.Pages
{
    #nullable restore
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    using Microsoft.AspNetCore.Razor.TagHelpers;
    using ValteTix.Models;
    #nullable disable

    internal sealed partial class Pages_Documents : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        private sealed partial class DocumentsViewState
        {
            #pragma warning disable 1998
            public async Task FilterFormContent()
            {
                page.WriteLiteral("\n                        <input type=\"hidden\" name=\"statusView\"");
                page.BeginWriteAttribute("value", " value=\"", 49190, "\"", 49209, 1);
                page.WriteAttributeValue("", 49198, statusView, 49198, 11, false);
                page.EndWriteAttribute();
                page.WriteLiteral(">\n                        <input type=\"hidden\" name=\"typeView\"");
                page.BeginWriteAttribute("value", " value=\"", 49272, "\"", 49289, 1);
                page.WriteAttributeValue("", 49280, typeView, 49280, 9, false);
                page.EndWriteAttribute();
                page.WriteLiteral(">\n");
                if (customerContextId.HasValue)
                {
                    page.WriteLiteral("                            <input type=\"hidden\" name=\"customerId\"");
                    page.BeginWriteAttribute("value", " value=\"", 49444, "\"", 49470, 1);
                    page.WriteAttributeValue("", 49452, customerContextId, 49452, 18, false);
                    page.EndWriteAttribute();
                    page.WriteLiteral(">\n");
                }
                page.WriteLiteral("                        <div class=\"col-md-4\">\n                            <label class=\"form-label small text-uppercase\">Suche</label>\n                            <div class=\"input-group\">\n                                <input class=\"form-control\" name=\"q\"");
                page.BeginWriteAttribute("value", " value=\"", 49757, "\"", 49767, 1);
                page.WriteAttributeValue("", 49765, q, 49765, 2, false);
                page.EndWriteAttribute();
                page.WriteLiteral(" placeholder=\"Kunde, Ort, Nr., Status\">\n                                <button class=\"btn btn-outline-secondary\" type=\"button\" data-search-dialog-open=\"#documentCustomerSearchDialog\">Kunde</button>\n                            </div>\n                        </div>\n                        <div class=\"col-md-3\"><label class=\"form-label small text-uppercase\">Von</label><input class=\"form-control\" type=\"date\" name=\"from\"");
                page.BeginWriteAttribute("value", " value=\"", 50188, "\"", 50237, 1);
                page.WriteAttributeValue("", 50196, fromDate?.ToString("yyyy-MM-dd") ?? "", 50196, 41, false);
                page.EndWriteAttribute();
                page.WriteLiteral("></div>\n                        <div class=\"col-md-3\"><label class=\"form-label small text-uppercase\">Bis</label><input class=\"form-control\" type=\"date\" name=\"to\"");
                page.BeginWriteAttribute("value", " value=\"", 50399, "\"", 50446, 1);
                page.WriteAttributeValue("", 50407, toDate?.ToString("yyyy-MM-dd") ?? "", 50407, 39, false);
                page.EndWriteAttribute();
                page.WriteLiteral("></div>\n                        <div class=\"col-md-3\"><label class=\"form-label small text-uppercase\">Schnellfilter</label><select class=\"form-select\" name=\"quick\">");

                BeginOption("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a78247", async () =>
                {
                    page.WriteLiteral("Alle");
                });
                SetOptionValue(__tagHelperAttribute_11);
                await EndOptionAsync();

                BeginOption("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a79456", async () =>
                {
                    page.WriteLiteral("Dieser Monat");
                });
                SetOptionValue(__tagHelperAttribute_12);
                AddSelected(quick == "month", 50672, 19);
                await EndOptionAsync();

                BeginOption("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a81161", async () =>
                {
                    page.WriteLiteral("Dieses Jahr");
                });
                SetOptionValue(__tagHelperAttribute_13);
                AddSelected(quick == "year", 50745, 18);
                await EndOptionAsync();

                page.WriteLiteral("</select></div>\n                        <div class=\"col-md-3\"><label class=\"form-label small text-uppercase\">Bearbeiter</label><select class=\"form-select\" name=\"employeeId\">");

                BeginOption("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a83081", async () =>
                {
                    page.WriteLiteral("Alle");
                });
                SetOptionValue(__tagHelperAttribute_11);
                await EndOptionAsync();

                foreach (var employee in data.Employees.OrderBy(x => x.Number).ThenBy(x => x.Name))
                {
                    page.WriteLiteral(" ");
                    BeginOption("33565b53b5a1bab8bb34f8617f9c19d90d5f5df08e1b0393d79a25038d01499a84549", async () =>
                    {
                        page.Write(employee.Number + " - " + employee.Name);
                    });
                    page.BeginWriteTagHelperAttribute();
                    page.WriteLiteral(employee.Id);
                    page.__tagHelperStringValueBuffer = page.EndWriteTagHelperAttribute();
                    page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = page.__tagHelperStringValueBuffer;
                    page.__tagHelperExecutionContext.AddTagHelperAttribute("value", page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, HtmlAttributeValueStyle.DoubleQuotes);
                    AddSelected(employeeFilter == employee.Id, 51114, 32);
                    await EndOptionAsync();
                    page.WriteLiteral(" ");
                }

                page.WriteLiteral("</select></div>\n                        <div class=\"col-md-3 d-grid\"><button class=\"btn btn-outline-primary\">Filtern</button></div>\n                    ");
            }
            #pragma warning restore 1998

            private void BeginOption(string uniqueId, Func<Task> body)
            {
                page.__tagHelperExecutionContext = page.__tagHelperScopeManager.Begin("option", TagMode.StartTagAndEndTag, uniqueId, body);
                page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = page.CreateTagHelper<OptionTagHelper>();
                page.__tagHelperExecutionContext.Add(page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            }

            private void SetOptionValue(TagHelperAttribute attribute)
            {
                page.__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)attribute.Value;
                page.__tagHelperExecutionContext.AddTagHelperAttribute(attribute);
            }

            private void AddSelected(bool selected, int position, int length)
            {
                page.BeginAddHtmlAttributeValues(page.__tagHelperExecutionContext, "selected", 1, HtmlAttributeValueStyle.DoubleQuotes);
                page.AddHtmlAttributeValue("", position, selected, position, length, false);
                page.EndAddHtmlAttributeValues(page.__tagHelperExecutionContext);
            }

            private async Task EndOptionAsync()
            {
                await page.__tagHelperRunner.RunAsync(page.__tagHelperExecutionContext);
                if (!page.__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await page.__tagHelperExecutionContext.SetOutputContentAsync();
                }
                page.Write(page.__tagHelperExecutionContext.Output);
                page.__tagHelperExecutionContext = page.__tagHelperScopeManager.End();
            }
        }
    }
}
#pragma warning restore 1591
