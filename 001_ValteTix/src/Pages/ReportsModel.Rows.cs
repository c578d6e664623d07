/*
 * Declares immutable row records that the reports page model uses to carry report data, one for
 * each invoice, month, employee, category and login-work summary; nothing here computes their
 * values.
 */
using System;
using ValteTix.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

public partial class ReportsModel : PageModel
{
    /// <summary>
    /// TenantId and EmployeeId are nullable, so a row can exist without either link.
    /// </summary>
    public sealed record InvoiceReportRow(
        Guid Id,
        Guid? TenantId,
        Guid? EmployeeId,
        DateOnly Date,
        DateOnly DueDate,
        string Number,
        string CustomerName,
        string EmployeeName,
        string Categories,
        string Status,
        decimal Gross,
        decimal Paid,
        decimal Open);

    public sealed record MonthReportRow(
        string Label,
        string ShortLabel,
        decimal Revenue,
        decimal Paid);

    public sealed record EmployeeReportRow(
        string Name,
        int Count,
        decimal Revenue);

    public sealed record CategoryReportRow(
        string Name,
        int Count,
        decimal Revenue);

    /// <summary>
    /// Work time is kept as whole minutes in an int.
    /// </summary>
    public sealed record LoginWorkRow(
        string Name,
        int SessionCount,
        int TotalMinutes);
}
