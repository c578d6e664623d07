using ValteTix.Models;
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
public class DocumentEditModel(IWebHostEnvironment environment, PortalDataStore store, DatabaseInitializer db, NativeDatabaseService sqlite, LocalFileService files, PdfService pdf, SalesFlowService salesFlow) : PageModel
{
    /// <summary>
    /// Every GET is redirected, even an unknown id; the optional template id is passed through so
    /// the shared editor can start a new document from that template.
    /// </summary>
    public IActionResult OnGet(Guid id, Guid? templateId = null) => Redirect(AppPageRoutes.OrderlyDocumentEdit(id, templateId));
}
