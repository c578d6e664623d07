using System.Security.Claims;

namespace ValteTix.Services;

/// <summary>
/// Which signed-in users may open which page.
/// </summary>
public static class PageAccess
{
    public static bool CanArticles(ClaimsPrincipal user) => user.IsInRole("Admin") || user.IsInRole("SystemAdmin");
}
