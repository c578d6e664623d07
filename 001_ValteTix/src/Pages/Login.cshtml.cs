// Sign-in stand-in: a plain sign-in page. Users, passwords, roles and employee ids
// come from the section Auth:Users of appsettings.json; nothing else is checked.
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ValteTix.Models;
using ValteTix.Services;

namespace ValteTix.Pages;

public class LoginModel(IConfiguration configuration, EvtetecStore store) : PageModel
{
    private const string LoginSessionClaimType = "LoginSessionId";

    [BindProperty(SupportsGet = true)]
    public string? ReturnUrl { get; set; }

    public string Error { get; private set; } = "";

    public void OnGet()
    {
    }

    public async Task<IActionResult> OnPostAsync(string userName, string password)
    {
        // The user name is trimmed and compared case-insensitively; the password must match
        // exactly. With duplicate entries the first match wins.
        var user = configuration.GetSection("Auth:Users").GetChildren().FirstOrDefault(x =>
            string.Equals(x["UserName"], userName?.Trim(), StringComparison.OrdinalIgnoreCase) && x["Password"] == password);
        if (user is null)
        {
            // Unknown user and wrong password give the same message and the same page.
            Error = "Benutzername oder Passwort ist falsch.";
            return Page();
        }

        // Claims carry the configured spelling of the name, not what was typed.
        var name = user["UserName"]!;
        var displayName = user["DisplayName"] ?? name;
        var claims = new List<Claim> { new(ClaimTypes.Name, name), new(ClaimTypes.NameIdentifier, name) };
        var data = store.Load();
        var session = new LoginSession { LoginName = name, EmployeeName = displayName };
        // A missing or unparsable EmployeeId gives no employee claim and a session without an
        // employee.
        if (Guid.TryParse(user["EmployeeId"], out var employeeId))
        {
            claims.Add(new Claim(EvtetecStore.EmployeeIdClaimType, employeeId.ToString()));
            session.EmployeeId = employeeId;
            // Adds an employee record on first sign-in so lookups by the claimed id find one; an
            // existing record is left unchanged.
            if (data.Employees.All(x => x.Id != employeeId))
                data.Employees.Add(new Employee { Id = employeeId, Name = displayName, UserName = name });
        }
        // The session is stored before the cookie is issued, so the id in the claim always refers
        // to a saved session.
        data.LoginSessions.Add(session);
        store.Save(data);
        claims.Add(new Claim(LoginSessionClaimType, session.Id.ToString()));
        // Each entry under Roles becomes a role claim; a null value becomes an empty role.
        claims.AddRange(user.GetSection("Roles").GetChildren().Select(x => new Claim(ClaimTypes.Role, x.Value ?? "")));

        await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme,
            new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme)));
        // LocalRedirect rejects non-local targets, so an absolute or missing ReturnUrl falls back
        // to "/".
        return LocalRedirect(Url.IsLocalUrl(ReturnUrl) ? ReturnUrl! : "/");
    }

    public async Task<IActionResult> OnPostLogoutAsync()
    {
        var data = store.Load();
        // Without the claim, or for an unknown session, nothing is marked and nothing is saved.
        var session = data.LoginSessions.FirstOrDefault(x => x.Id.ToString() == User.FindFirstValue(LoginSessionClaimType));
        if (session is not null)
        {
            session.LogoutAt = DateTime.Now;
            store.Save(data);
        }
        // Clears the server session first, then removes the sign-in cookie.
        HttpContext.Session.Clear();
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        return RedirectToPage("/Login");
    }
}
