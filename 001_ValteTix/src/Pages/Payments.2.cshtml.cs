/*
 * Razor page model behind the payments policy: GET only renders the page, while POST redirects to
 * the form's backUrl after passing it through Format.Sanitize.
 */
using ValteTix.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

[Microsoft.AspNetCore.Authorization.Authorize(Policy = ValteTix.Services.EvtetecPermissions.PaymentsAccess)]
public sealed class Payments : PageModel
{
    public void OnGet() { }
    /// <summary>
    /// Whatever Format.Sanitize returns, given the raw backUrl and "/Payments", becomes the
    /// redirect target.
    /// </summary>
    public IActionResult OnPost() => Redirect(Format.Sanitize(Request.Form["backUrl"].ToString(), "/Payments"));
}
