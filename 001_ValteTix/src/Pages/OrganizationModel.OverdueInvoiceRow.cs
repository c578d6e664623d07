/*
 * Holds an invoice document with its optional customer and open amount, and derives the due date
 * and days overdue.
 */
using ValteTix.Models;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

public sealed partial class OrganizationModel : PageModel
{
    public sealed record OverdueInvoiceRow(Document Document, Customer? Customer, decimal OpenAmount)
    {
        public DateOnly DueAt => Document.DueDate;
        /// <summary>
        /// Subtracts day numbers, so the result is negative before the due date, e.g. due tomorrow
        /// gives -1.
        /// </summary>
        public int OverdueDays => DateOnly.FromDateTime(DateTime.Today).DayNumber - Document.DueDate.DayNumber;
    }
}
