// A handler the compiled view Pages_Documents renders a form for that the first commit has nowhere
// (CreateReturnForm), and the request check the archive handlers call.
using ValteTix.Services;
using Microsoft.AspNetCore.Mvc;

namespace ValteTix.Pages;

internal sealed partial class Pages_Documents
{
    /// <summary>The page's script marks its background posts with "X-A4W-Async: 1".</summary>
    private bool IsAjaxRequest() => new DocumentRequestScope { page = this }.IsAsyncRequest();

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
