using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ValteTix.Services;

namespace ValteTix.Pages;

/// <summary>
/// The preview of a document ("Vorschau öffnen" on /Documents): the HTML the customer archive stores.
/// </summary>
[Authorize]
public class PrintModel(EvtetecStore store) : PageModel
{
    public string Html { get; private set; } = "";

    public IActionResult OnGet(Guid id)
    {
        var data = store.Load();
        var document = data.Documents.FirstOrDefault(x => x.Id == id);
        if (document is null) return NotFound();
        Html = EvtetecStore.BuildDocumentHtml(data, document);
        return Page();
    }
}
