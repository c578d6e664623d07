#pragma warning disable 1591

namespace ValteTix.Pages
{
    using System.Threading.Tasks;
    using ValteTix.Models;

    internal sealed partial class Pages_Payments : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        private static readonly string FieldIndent = new string(' ', 28);
        private static readonly string CustomerFieldIndent = new string(' ', 32);
        private static readonly string FormIndent = new string(' ', 24);

#pragma warning disable 1998
        private async Task WriteArchiveReceiptFormBodyAsync(Payment payment)
        {
            WritePaymentActionFormBody(payment, "btn btn-sm btn-outline-secondary", "Zahlungsbeleg archivieren");
        }

        private async Task WriteCreateConfirmationFormBodyAsync(Payment payment)
        {
            WritePaymentActionFormBody(payment, "btn btn-sm btn-outline-primary", "Zahlungsbestätigung erstellen");
        }

        private async Task WriteReversePaymentFormBodyAsync(Payment payment)
        {
            WritePaymentActionFormBody(payment, "btn btn-sm btn-outline-danger", "Zahlung zurücknehmen");
        }
#pragma warning restore 1998

        private void WritePaymentActionFormBody(Payment payment, string buttonClass, string buttonText)
        {
            WriteLiteral("\n");
            WriteHiddenInput(FieldIndent, "paymentId", payment.Id);
            WriteHiddenInput(FieldIndent, "documentId", selectedRow.Document.Id);
            WriteHiddenInput(FieldIndent, "view", view);
            WriteHiddenInput(FieldIndent, "q", q);
            WriteHiddenInput(FieldIndent, "sort", sort);
            WriteHiddenInput(FieldIndent, "dir", dir);
            WriteHiddenInput(FieldIndent, "page", currentPage);
            if (customerContextId.HasValue)
            {
                WriteHiddenInput(CustomerFieldIndent, "customerId", customerContextId);
            }
            WriteLiteral(FieldIndent + "<button class=\"" + buttonClass + "\">" + buttonText + "</button>\n" + FormIndent);
        }

        private void WriteHiddenInput(string indent, string name, object value)
        {
            WriteLiteral(indent + "<input type=\"hidden\" name=\"" + name + "\"");
            BeginWriteAttribute("value", " value=\"", 0, "\"", 0, 1);
            WriteAttributeValue("", 0, value, 0, 0, false);
            EndWriteAttribute();
            WriteLiteral(">\n");
        }
    }
}
#pragma warning restore 1591
