/*
 * Renders the body of a purchase's return slip form as markup: hidden inputs carrying the document
 * id, customer id and return URL, followed by the submit button.
 */
using ValteTix.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Threading.Tasks;

namespace ValteTix.Pages;

[Authorize]
internal sealed partial class Pages_Customers : Page
{
    // Body of the return slip form of a purchase: hidden fields and the submit button.
    private async Task WriteReturnSlipFormBodyAsync(Document purchaseDocument, Customer editCustomer, string returnUrl)
    {
        WriteHiddenInput("documentId", purchaseDocument.Id);
        WriteHiddenInput("customerId", editCustomer.Id);
        WriteHiddenInput("returnUrl", returnUrl);
        // With no type attribute, the button submits its enclosing form by default.
        WriteLiteral("\n                                                <button class=\"btn btn-sm btn-outline-secondary\">Retourenschein</button>\n                                            ");
    }

    private void WriteHiddenInput(string name, object value)
    {
        // The value is written between this opening quote and the closing literal below.
        WriteLiteral("\n                                                <input type=\"hidden\" name=\"" + name + "\" value=\"");
        Write(value);
        WriteLiteral("\">");
    }
}
