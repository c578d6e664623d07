/*
 * Answers document actions either as JSON with a success flag, message and redirect URL for AJAX
 * callers, or by storing the message in TempData and redirecting back.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages
{
    [Authorize]
    partial class DocumentEditModel : PageModel
    {
        private bool IsAjaxRequest()
        {
            // A missing header gives an empty string, so the request counts as non-AJAX.
            return string.Equals(Request.Headers["X-Requested-With"].ToString(), "XMLHttpRequest", StringComparison.OrdinalIgnoreCase);
        }

        private IActionResult DocumentActionResult(Guid documentId, string returnUrl, bool success, string message)
        {
            if (IsAjaxRequest())
            {
                return new JsonResult(new
                {
                    success,
                    message,
                    redirectUrl = Url.Page("/DocumentEdit", new { id = documentId, returnUrl })
                });
            }

            TempData[success ? "DocumentMessage" : "DocumentWarning"] = message;
            // returnUrl is kept only when IsSafeLocalReturn accepts it; otherwise only the id is
            // passed.
            return IsSafeLocalReturn(returnUrl)
                ? RedirectToPage(new { id = documentId, returnUrl })
                : RedirectToPage(new { id = documentId });
        }
    }
}
