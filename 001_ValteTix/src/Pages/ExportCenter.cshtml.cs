/*
 * Offers the tax exports as downloads for the bound period and tenant. From, To and TenantId bind
 * from query and form. Each post handler reloads the data and checks its tax-compliance switch
 * where it has one. It then hands the range, the tenant and the current employee id to the service
 * injected into that handler. Download turns the returned TaxExportFile into a file result.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ValteTix.Models;
using ValteTix.Services;

namespace ValteTix.Pages;

/// <summary>
/// Downloads of the tax exports for a period and a tenant: DATEV preparation, GoBD export and the
/// e-invoice batch, as far as the tax-compliance settings switch them on.
/// </summary>
[Authorize]
public class ExportCenterModel(EvtetecStore store) : PageModel
{
    public EvtetecData Data { get; private set; } = new();

    /// <summary>
    /// Example: on 17 March the range defaults to 1 March through 17 March; a bound value replaces
    /// either end.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public DateOnly From { get; set; } = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    [BindProperty(SupportsGet = true)]
    public DateOnly To { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    [BindProperty(SupportsGet = true)]
    public Guid? TenantId { get; set; }

    public void OnGet() => Data = store.Load();

    public IActionResult OnPostDatev([FromServices] DatevExportService datev)
    {
        var data = store.Load();
        // The switch is checked against data loaded at post time, not the state the page showed.
        if (!data.TaxCompliance.DatevExportEnabled) return Forbid();
        return Download(datev.CreatePreparedExport(From, To, TenantId, EvtetecStore.CurrentEmployeeId(data, Request)));
    }

    /// <summary>
    /// The store is loaded here only to resolve the current employee id; includeJson comes from the
    /// posted form.
    /// </summary>
    public IActionResult OnPostGoBD([FromServices] GoBDExportService gobd, bool includeJson)
        => Download(gobd.CreateExport(From, To, TenantId, includeJson, EvtetecStore.CurrentEmployeeId(store.Load(), Request)));

    public IActionResult OnPostEInvoice([FromServices] EInvoiceExportService eInvoice, string format)
    {
        var data = store.Load();
        if (!data.TaxCompliance.EInvoiceEnabled) return Forbid();
        // format is passed through as posted; an empty TenantId is passed on as null.
        return Download(eInvoice.CreateBatchExport(From, To, TenantId, format, EvtetecStore.CurrentEmployeeId(data, Request)));
    }

    private FileContentResult Download(TaxExportFile file) => File(file.Content, file.ContentType, file.FileName);
}
