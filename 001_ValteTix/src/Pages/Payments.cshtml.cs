using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

[Authorize]
public class PaymentsModel : PageModel
{
    private readonly EvtetecStore _store;

    public PaymentsModel(EvtetecStore store)
    {
        _store = store;
    }

    /// <summary>
    /// The view reads these same query values from Request.Query itself, so renaming or retyping
    /// parameters here does not change what the page shows. The reminder links add
    /// action=reminder|dunning1|dunning2 to the selected invoice's URL: the letter is made as
    /// /Documents makes it, then the page comes back without the action.
    /// </summary>
    public IActionResult OnGet(string? q, string? view, string? sort, string? dir, int? page, int? pageSize, Guid? id, string? customerId, string? action, Guid? documentId, Guid? batchId)
    {
        var reminderType = action switch { "reminder" => "Zahlungserinnerung", "dunning1" => "Mahnung 1", "dunning2" => "Mahnung 2", _ => null };
        if (reminderType is null || id is null) return Page();

        try
        {
            var reminder = _store.CreatePaymentReminder(id.Value, reminderType, false);
            TempData["Message"] = $"{reminder.Type} {reminder.Number} wurde erstellt.";
        }
        catch (InvalidOperationException exception)
        {
            TempData["Error"] = exception.Message;
        }
        return Redirect("/Payments" + QueryString.Create(Request.Query.Where(x => x.Key != "action")));
    }

    public IActionResult OnPostPostPayment(Guid documentId, DateOnly date, string? method, string? account, decimal amount, string? q, string? view, string? sort, string? dir, int? page, Guid? customerId, Guid? batchId)
    {
        try
        {
            _store.BookPayment(documentId, date, method, account, amount, EvtetecStore.CurrentEmployeeId(_store.Load(), Request));
            TempData["Message"] = "Zahlung wurde gebucht.";
        }
        catch (InvalidOperationException exception)
        {
            TempData["Error"] = exception.Message;
        }
        return Redirect("/Payments" + QueryString.Create(new Dictionary<string, string?>
        {
            ["q"] = q, ["view"] = view, ["sort"] = sort, ["dir"] = dir, ["page"] = page?.ToString(),
            ["customerId"] = customerId?.ToString(), ["batchId"] = batchId?.ToString(), ["id"] = documentId.ToString()
        }.Where(x => x.Value != null)));
    }
}
