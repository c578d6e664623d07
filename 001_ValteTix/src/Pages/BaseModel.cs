using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ValteTix.Models;
using ValteTix.Services;

namespace ValteTix.Pages;

/// <summary>
/// Base of the CRM pages: the store, the data loaded once per request, who is signed in and in
/// which tenant the request works.
/// </summary>
public abstract class BaseModel : PageModel
{
    private EvtetecData? _state;

    protected EvtetecStore _store => HttpContext.RequestServices.GetRequiredService<EvtetecStore>();

    public EvtetecData State => _state ??= _store.Load();

    public Guid? CurrentEmployeeId => EvtetecStore.CurrentEmployeeId(State, Request);

    public string CurrentEmployeeName => EvtetecStore.EmployeeName(State, CurrentEmployeeId);

    public Guid? CurrentTenantId => EvtetecStore.CurrentTenantId(State, Request);

    /// <summary>Runs the action only for an employee who works in the current tenant.</summary>
    protected IActionResult GuardCrm(string area, Func<IActionResult> action)
        => EvtetecStore.EmployeeCanAccessTenant(State, CurrentEmployeeId, CurrentTenantId) ? action() : CrmRefused(area);

    protected async Task<IActionResult> GuardCrmAsync(string area, Func<Task<IActionResult>> action)
        => EvtetecStore.EmployeeCanAccessTenant(State, CurrentEmployeeId, CurrentTenantId) ? await action() : CrmRefused(area);

    /// <summary>A customer of the current tenant, or null.</summary>
    protected Customer? CurrentTenantCustomer(string customerId)
        => Guid.TryParse(customerId, out var id) ? State.Customers.FirstOrDefault(x => x.Id == id && x.TenantId == CurrentTenantId) : null;

    /// <summary>
    /// Applies a change of the photo layout (main photo, order, removal) to a customer of the current
    /// tenant and leads back to the customer; a customer or photo that is not there gives NotFound.
    /// </summary>
    protected IActionResult CustomerPhotoLayoutAction(string customerId, Func<string, bool> action, string imagePath)
        => CurrentTenantCustomer(customerId) is { } customer && action(imagePath)
            ? RedirectToPage(new { tenantId = CurrentTenantId, edit = customer.Id })
            : NotFound();

    private ObjectResult CrmRefused(string area)
        => StatusCode(StatusCodes.Status403Forbidden, $"Kein Zugriff auf den Bereich \"{area}\" in diesem Mandanten.");
}
