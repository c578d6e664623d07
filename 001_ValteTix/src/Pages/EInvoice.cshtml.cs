/*
 * Lists the data set's documents of type "Rechnung", newest first by date and then by number,
 * validates the chosen one when e-invoicing is switched on, and serves its XML. OnGet validates
 * with the default e-invoice format from the tax-compliance settings. Both post handlers hand an
 * export method to Export. Export reloads the data, checks the switch and the id, and returns the
 * service's file along with the current employee id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ValteTix.Models;
using ValteTix.Services;

namespace ValteTix.Pages;

/// <summary>
/// Checks one invoice for the e-invoice fields and hands out its XRechnung and ZUGFeRD XML.
/// </summary>
[Authorize]
public class EInvoiceModel(EvtetecStore store, EInvoiceExportService eInvoice) : PageModel
{
    public EvtetecData Data { get; private set; } = new();

    public List<Document> Invoices { get; private set; } = new();

    [BindProperty(SupportsGet = true)]
    public Guid? Id { get; set; }

    public EInvoiceValidationResult? Validation { get; private set; }

    public void OnGet()
    {
        Data = store.Load();
        Invoices = Data.Documents
            .Where(x => x.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Date).ThenByDescending(x => x.Number)
            .ToList();
        // With no id or with e-invoicing off, Validation stays null, so the view has to handle a
        // missing result.
        if (Id.HasValue && Data.TaxCompliance.EInvoiceEnabled)
            Validation = eInvoice.ValidateInvoice(Id.Value, Data.TaxCompliance.DefaultEInvoiceFormat);
    }

    public IActionResult OnPostXRechnung() => Export(eInvoice.ExportXRechnungXml);

    public IActionResult OnPostZugferd() => Export(eInvoice.ExportZugferdXml);

    /// <summary>
    /// The export method takes the invoice id and the employee id, so both XML formats share the
    /// same checks.
    /// </summary>
    private IActionResult Export(Func<Guid, Guid?, TaxExportFile> export)
    {
        var data = store.Load();
        // The switch is read from freshly loaded data at post time, so a page opened before it was
        // turned off still gets 403.
        if (!data.TaxCompliance.EInvoiceEnabled) return Forbid();
        // Returns 404 for a missing id as well as for an unknown one; the lookup runs over all
        // documents.
        if (Id is not { } id || !data.Documents.Any(x => x.Id == id)) return NotFound("Rechnung wurde nicht gefunden.");
        var file = export(id, EvtetecStore.CurrentEmployeeId(data, Request));
        return File(file.Content, file.ContentType, file.FileName);
    }
}
