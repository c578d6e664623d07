/*
 * Renders the customer list table into the enclosing page's output. It writes hidden inputs that
 * carry the current filter, then a header row of sortable column links, then one row per customer
 * with a bulk-selection checkbox. RenderCustomerTableAsync writes fixed markup and values through
 * the page, using WriteAttribute for optional attributes and WriteSortLinkAsync for each header
 * cell. WriteSortLinkAsync builds an anchor tag helper inside a scope that it begins and ends on
 * the page, and AddRouteValue only works while that scope is open. Filter and sort state come from
 * the scope's shared fields.
 */
using ValteTix.Models;
using Microsoft.AspNetCore.Mvc.TagHelpers;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace ValteTix.Pages;

internal sealed partial class Pages_Organization
{
    private sealed partial class CustomerTableScope
    {
        /// <summary>
        /// The hidden inputs come first so that, when posted with the surrounding markup, they
        /// carry the current search, city and archive filter along with any selected ids.
        /// </summary>
        private async Task RenderCustomerTableAsync()
        {
            page.WriteLiteral("\n                    <input type=\"hidden\" name=\"customerQ\"");
            WriteAttribute("value", customerQ);
            page.WriteLiteral(">\n                    <input type=\"hidden\" name=\"customerCity\"");
            WriteAttribute("value", customerCity);
            page.WriteLiteral(">\n                    <input type=\"hidden\" name=\"customerArchived\"");
            // The archive flag is written as "true" or "false" here, whereas the sort links send
            // "1" or an empty value.
            WriteAttribute("value", showArchivedCustomers ? "true" : "false");
            page.WriteLiteral(">\n                    <div class=\"table-responsive bulk-table-wrap\">\n                        <table class=\"table align-middle table-hover\">\n                            <thead><tr>\n                                <th><input class=\"form-check-input\" type=\"checkbox\" data-bulk-check-all=\"customers\"></th>\n                                <th>");
            // Each header cell is a sort link. Label, sort key and sort attribute differ per
            // column, and each call passes its own id to the tag helper scope manager.
            await WriteSortLinkAsync("Nr.", "number", __tagHelperAttribute_32, "7df971523a395c228bfd4c084c350444c78505e7044902fb71992ee6265d6925136111");
            page.WriteLiteral("</th>\n                                <th>");
            await WriteSortLinkAsync("Kunde", "name", __tagHelperAttribute_33, "7df971523a395c228bfd4c084c350444c78505e7044902fb71992ee6265d6925141718");
            page.WriteLiteral("</th>\n                                <th>");
            await WriteSortLinkAsync("Ort", "city", __tagHelperAttribute_34, "7df971523a395c228bfd4c084c350444c78505e7044902fb71992ee6265d6925147323");
            page.WriteLiteral("</th>\n                                <th>");
            await WriteSortLinkAsync("Kontakt", "contact", __tagHelperAttribute_35, "7df971523a395c228bfd4c084c350444c78505e7044902fb71992ee6265d6925152926");
            page.WriteLiteral("</th>\n                                <th>");
            await WriteSortLinkAsync("Status", "status", __tagHelperAttribute_36, "7df971523a395c228bfd4c084c350444c78505e7044902fb71992ee6265d6925158539");
            page.WriteLiteral("</th>\n                            </tr></thead>\n                            <tbody>\n");
            // An empty customerRows still renders the header and an empty tbody.
            foreach (Customer customer in customerRows)
            {
                page.WriteLiteral("                                <tr>\n                                    <td><input class=\"form-check-input\" type=\"checkbox\" name=\"selectedCustomerIds\"");
                WriteAttribute("value", customer.Id);
                // A bool is passed so WriteAttribute writes checked="checked" for ids that were
                // already selected and leaves the attribute out otherwise. The Count check skips
                // the lookup when nothing is selected.
                WriteAttribute("checked", selectedCustomerIds.Count > 0 && selectedCustomerIds.Contains(customer.Id));
                page.WriteLiteral(" data-bulk-row-check=\"customers\"></td>\n                                    <td>");
                // Customer data goes through page.Write, which HTML-encodes it, while fixed markup
                // goes through WriteLiteral.
                page.Write(customer.Number);
                page.WriteLiteral("</td>\n                                    <td><strong>");
                page.Write(customer.Name);
                page.WriteLiteral("</strong><br><span class=\"muted\">");
                page.Write(customer.ContactPerson);
                page.WriteLiteral("</span></td>\n                                    <td>");
                page.Write(customer.Zip);
                page.WriteLiteral(" ");
                page.Write(customer.City);
                page.WriteLiteral("<br><span class=\"muted\">");
                page.Write(customer.Street);
                page.WriteLiteral("</span></td>\n                                    <td>");
                page.Write(customer.Email);
                page.WriteLiteral("<br><span class=\"muted\">");
                page.Write(customer.Phone);
                // Phone and mobile are joined by a single space, so an empty one leaves only that
                // space.
                page.WriteLiteral(" ");
                page.Write(customer.Mobile);
                page.WriteLiteral("</span></td>\n                                    <td>");
                page.Write(customer.IsArchived ? "Archiviert" : "Aktiv");
                page.WriteLiteral("</td>\n                                </tr>\n");
            }
            page.WriteLiteral("                            </tbody>\n                        </table>\n                    </div>\n                ");
        }

        // Razor-Semantik: null oder false lässt das Attribut weg, true schreibt den Attributnamen als Wert.
        private void WriteAttribute(string name, object? value)
        {
            // Example: the value 42 writes value="42", and the value false writes nothing.
            if (value is null or false) return;
            page.WriteLiteral($" {name}=\"");
            page.Write(value is true ? name : value);
            page.WriteLiteral("\"");
        }

        /// <summary>
        /// Begin opens a scope whose delegate writes the label and the sort indicator as the link
        /// text. End restores the outer context, so every attribute and route value must be added
        /// between the two calls.
        /// </summary>
        private async Task WriteSortLinkAsync(string label, string sortKey, TagHelperAttribute sortAttribute, string uniqueId)
        {
            page.__tagHelperExecutionContext = page.__tagHelperScopeManager.Begin("a", TagMode.StartTagAndEndTag, uniqueId, () =>
            {
                page.WriteLiteral(label + " <span aria-hidden=\"true\">");
                page.Write(SortIndicator(customerSort, sortKey, customerDesc));
                page.WriteLiteral("</span>");
                return Task.CompletedTask;
            });
            var anchor = page.CreateTagHelper<AnchorTagHelper>();
            page.__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = anchor;
            var context = page.__tagHelperExecutionContext;
            context.Add(anchor);
            context.AddHtmlAttribute(__tagHelperAttribute_8);
            // The page and "tab" route values come from fixed attributes shared by all columns.
            // Only sortAttribute and the direction vary per column.
            anchor.Page = (string)__tagHelperAttribute_0.Value;
            context.AddTagHelperAttribute(__tagHelperAttribute_0);
            // This throws before any route value is set if the helper exposes no RouteValues
            // dictionary.
            if (anchor.RouteValues == null)
                throw new InvalidOperationException(page.InvalidTagHelperIndexerAssignment("asp-route-tab", "Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper", "RouteValues"));
            anchor.RouteValues["tab"] = (string)__tagHelperAttribute_2.Value;
            context.AddTagHelperAttribute(__tagHelperAttribute_2);
            AddRouteValue(anchor, "customerQ", customerQ);
            AddRouteValue(anchor, "customerCity", customerCity);
            // When archived customers are hidden, null is passed here and AddRouteValue stores it
            // as "".
            AddRouteValue(anchor, "customerArchived", showArchivedCustomers ? "1" : null);
            anchor.RouteValues["customerSort"] = (string)sortAttribute.Value;
            context.AddTagHelperAttribute(sortAttribute);
            AddRouteValue(anchor, "customerDir", CustomerDirFor(sortKey));
            await page.__tagHelperRunner.RunAsync(context);
            // If no tag helper replaced the content, this runs the Begin delegate to produce the
            // label and indicator.
            if (!context.Output.IsContentModified)
                await context.SetOutputContentAsync();
            page.Write(context.Output);
            page.__tagHelperExecutionContext = page.__tagHelperScopeManager.End();
        }

        private void AddRouteValue(AnchorTagHelper anchor, string key, string? value)
        {
            // Null becomes "" so the route dictionary never holds null. The same value is also
            // recorded as an asp-route- attribute on the current execution context, which must be
            // the anchor's open scope.
            anchor.RouteValues[key] = value ?? "";
            page.__tagHelperExecutionContext.AddTagHelperAttribute("asp-route-" + key, anchor.RouteValues[key], HtmlAttributeValueStyle.DoubleQuotes);
        }
    }
}
