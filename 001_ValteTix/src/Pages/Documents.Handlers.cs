// Handlers for forms that the compiled view Pages_Documents renders (Batch, Delete,
// CreateReturnForm), and the request check the archive handlers call.
using ValteTix.Services;
using Microsoft.AspNetCore.Mvc;

namespace ValteTix.Pages;

internal sealed partial class Pages_Documents
{
    /// <summary>The page's script marks its background posts with "X-A4W-Async: 1".</summary>
    private bool IsAjaxRequest() => new DocumentRequestScope { page = this }.IsAsyncRequest();

    /// <summary>
    /// Runs the chosen batch action on the marked documents and shows the run's result above the
    /// list.
    /// </summary>
    public IActionResult OnPostBatch([FromServices] EvtetecStore store, List<Guid> documentIds, string batchAction, string? returnUrl)
    {
        var baseUrl = IsSafeLocalReturn(returnUrl) ? returnUrl! : "/Documents";
        if (documentIds.Count == 0)
        {
            TempData["DocumentWarning"] = "Bitte zuerst Belege markieren.";
            return Redirect(baseUrl);
        }

        var run = store.RunDocumentBatch(documentIds, batchAction, "Zahlungserinnerung", "", EvtetecStore.CurrentEmployeeId(store.Load(), Request));
        return Redirect($"{baseUrl}{(baseUrl.Contains('?') ? "&" : "?")}batchId={run.Id}");
    }

    /// <summary>
    /// Deletes a document unless DeleteBlockMessage names a reason (invoices, follow-up documents,
    /// payments, archive files).
    /// </summary>
    public IActionResult OnPostDelete([FromServices] EvtetecStore store, Guid documentId, string? returnUrl)
    {
        var data = store.Load();
        var document = data.Documents.FirstOrDefault(x => x.Id == documentId);
        var blockMessage = document is null ? "Beleg wurde nicht gefunden." : DeleteBlockMessage(data, document);
        if (!string.IsNullOrWhiteSpace(blockMessage))
        {
            TempData["DocumentWarning"] = blockMessage;
            return Redirect(SelectedReturnUrl(returnUrl, documentId));
        }

        store.DeleteDocument(documentId, EvtetecStore.CurrentEmployeeId(data, Request));
        TempData["DocumentMessage"] = $"{EvtetecStore.OutputDocumentType(document!)} {document!.Number} wurde gelöscht.";
        return Redirect(IsSafeLocalReturn(returnUrl) ? returnUrl! : "/Documents");
    }

    public IActionResult OnPostCreateReturnForm([FromServices] EvtetecStore store, Guid documentId, string? returnUrl)
    {
        var data = store.Load();
        var source = data.Documents.FirstOrDefault(x => x.Id == documentId);
        if (source is null || !source.Type.Equals("Rechnung", StringComparison.OrdinalIgnoreCase) || EvtetecStore.IsCanceledDocument(source))
        {
            return Redirect(SelectedReturnUrl(returnUrl, documentId));
        }

        var document = store.CreateReturnForm(documentId, EvtetecStore.CurrentEmployeeId(data, Request));
        return RedirectToPage("/DocumentEdit", new { id = document.Id, returnUrl = DocumentsReturnUrl(source) });
    }
}
