using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Mail;
using System.Runtime.Versioning;
using System.Text.Json;
using ValteTix.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ValteTix.Models;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Diagnostics;
using ValteTix.Services;

namespace ValteTix.Pages
{
    /// <summary>
    /// Every handler requires an authenticated user; photo handlers also pass through the
    /// "customers" CRM guard.
    /// </summary>
    [Authorize]
    public class CustomersModel : BaseModel
    {
        public IActionResult OnPostSetPhotoMain(string customerId, string imagePath)
            => GuardCrm("customers", () => CustomerPhotoLayoutAction(customerId, path => _store.SetCustomerPhotoMain(customerId, path, CurrentEmployeeId, CurrentEmployeeName), imagePath));

        public IActionResult OnPostMovePhoto(string customerId, string imagePath, int direction)
            => GuardCrm("customers", () => CustomerPhotoLayoutAction(customerId, path => _store.MoveCustomerPhoto(customerId, path, direction, CurrentEmployeeId, CurrentEmployeeName), imagePath));

        public async Task<IActionResult> OnPostDeletePhoto(string customerId, string imagePath)
            => await GuardCrmAsync("customers", async () =>
            {
                // The file is deleted only after the store removed the photo from the customer
                // record; any other result means the path was not in this customer's folder, so
                // nothing on disk is touched.
                if (CustomerPhotoLayoutAction(customerId, path => _store.DeleteCustomerPhoto(customerId, path, CurrentEmployeeId, CurrentEmployeeName), imagePath) is RedirectToPageResult redirect)
                {
                    var root = Path.GetFullPath(_store.TenantRoot(CurrentTenantId));
                    // Without the appended separator, StartsWith would accept any path sharing the
                    // root's name prefix.
                    var rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
                    var target = Path.GetFullPath(Path.Combine(root, imagePath));
                    // The prefix check keeps deletion inside the tenant root: a path like "../x"
                    // resolves outside and is skipped, and the trailing separator stops a sibling
                    // folder such as "root2" from matching "root".
                    if (target.StartsWith(rootPrefix, StringComparison.Ordinal) && System.IO.File.Exists(target)) System.IO.File.Delete(target);
                    return redirect;
                }
                return NotFound("Foto nicht im Kundenordner.");
            });
    }
}
