using ObdeTix.Web.Helpers;
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

[Authorize]
public class PaymentsModel : PageModel
{
    private readonly EvtetecDataStore _store;

    public PaymentsModel(EvtetecDataStore store)
    {
        _store = store;
    }

    /// <summary>
    /// The view reads these same query values from Request.Query itself, so renaming or retyping
    /// parameters here does not change what the page shows.
    /// </summary>
    public void OnGet(string? q, string? view, string? sort, string? dir, int? page, int? pageSize, Guid? id, string? customerId, string? action, Guid? documentId, Guid? batchId) { }
}
