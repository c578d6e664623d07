using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Security.Claims;
using System.Text.Json;

namespace ValteTix.Pages;

/// <summary>
/// Reuses the existing order editor so Offer/Order/Invoice keeps one calculation path.
/// </summary>
[Authorize]
public partial class DocumentEditModel(IWebHostEnvironment environment, PortalDataStore store, DatabaseInitializer db, NativeDatabaseService sqlite, LocalFileService files, PdfService pdf, SalesFlowService salesFlow) : PageModel
{
    /// <summary>
    /// Every GET is redirected, even an unknown id; the optional template id is passed through so
    /// the shared editor can start a new document from that template.
    /// </summary>
    public IActionResult OnGet(Guid id, Guid? templateId = null) => Redirect(AppPageRoutes.DocumentEditor(id, templateId));

    public EvtetecData Data { get; private set; } = new();
    public Document Document { get; private set; } = new();
    public bool CanEdit { get; private set; }

    /// <summary>The document list with this document selected: where the editor leads back to.</summary>
    public string ReturnUrl => $"/Documents?selected={Document.Id}";

    /// <summary>
    /// The shared editor: the document's header and positions. A cancelled or finalized document
    /// (invoice lock) is shown without the form.
    /// </summary>
    public IActionResult OnGetEditor(Guid id)
    {
        Data = store.Load();
        var document = Data.Documents.FirstOrDefault(x => x.Id == id);
        if (document is null) return NotFound();
        Document = document;
        CanEdit = EvtetecStore.CanEditDocument(Data, document);
        return Page();
    }

    /// <summary>
    /// Saves header and positions into the document. Positions are matched by id; ticked ones are
    /// removed, a new row counts only with a text. Cancelled or finalized documents stay unchanged.
    /// </summary>
    public IActionResult OnPostSave(Guid id, string? returnUrl, Guid customerId, DateOnly date, DateOnly dueDate, string? paymentTermsText, int dueDays, List<DocumentItem> items, List<Guid> removeItemIds)
    {
        var data = store.Load();
        var document = data.Documents.FirstOrDefault(x => x.Id == id);
        if (document is null) return NotFound();
        var name = $"{EvtetecStore.OutputDocumentType(document)} {document.Number}";
        if (!EvtetecStore.CanEditDocument(data, document))
        {
            return DocumentActionResult(id, returnUrl ?? "", false, $"{name} ist {(EvtetecStore.IsCanceledDocument(document) ? "storniert" : document.IsFinalized ? "finalisiert" : "gesperrt")} und kann nicht mehr bearbeitet werden.");
        }

        document.CustomerId = customerId;
        document.Date = date;
        document.DueDate = dueDate;
        document.PaymentTerms.Text = paymentTermsText ?? "";
        document.PaymentTerms.DueDays = dueDays;
        var kept = new List<DocumentItem>();
        foreach (var posted in items.Where(x => !removeItemIds.Contains(x.Id)))
        {
            var item = document.Items.FirstOrDefault(x => x.Id == posted.Id);
            if (item is null && string.IsNullOrWhiteSpace(posted.Text)) continue;
            item ??= posted;
            item.Text = posted.Text ?? "";
            item.Quantity = posted.Quantity;
            item.Unit = posted.Unit ?? "";
            item.NetPrice = posted.NetPrice;
            item.VatRate = posted.VatRate;
            kept.Add(item);
        }
        document.Items = kept;
        store.Save(data);
        return DocumentActionResult(id, returnUrl ?? "", true, $"{name} wurde gespeichert.");
    }

    private static bool IsSafeLocalReturn(string? value)
        => !string.IsNullOrWhiteSpace(value) && value.StartsWith('/') && !value.StartsWith("//") && !value.StartsWith("/\\");
}
