using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ValteTix.Models;
using ValteTix.Services;

namespace ValteTix.Pages;

/// <summary>
/// The projects of the data set, only those of the chosen customer when one is chosen; each opens in
/// /ProjectEdit, and a new one is started there for the chosen customer.
/// </summary>
[Authorize]
public class ProjectsModel(EvtetecStore store) : PageModel
{
    public EvtetecData Data { get; private set; } = new();

    [BindProperty(SupportsGet = true)]
    public Guid? CustomerId { get; set; }

    public void OnGet() => Data = store.Load();
}
