using ValteTix.Models;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

internal sealed partial class Pages_Organization : Page
{
    /// <summary>
    /// Pairs an overdue document with its customer and the amount still open.
    /// </summary>
    private sealed record OverdueInvoiceRow(Document Document, Customer Customer, decimal OpenAmount);
}
