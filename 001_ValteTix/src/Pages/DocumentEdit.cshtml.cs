/*
 * Formats an optional decimal as culture-independent text for the authorized document edit page.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

[Authorize]
partial class DocumentEditModel : PageModel
{
    /// <summary>
    /// Keeps at most three decimals and drops trailing zeros with a '.' separator, e.g. 2.50 gives
    /// "2.5" and 1.23456 gives "1.235"; null gives "".
    /// </summary>
    internal static string FormatDecimal(decimal? value) => value?.ToString("0.###", CultureInfo.InvariantCulture) ?? "";
}
