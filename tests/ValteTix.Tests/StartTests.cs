/*
 * Checks the sign-in flow: an anonymous request to the root is redirected to /Documents, then to
 * the login page with a ReturnUrl; a wrong password shows an error; the configured admin user
 * exists in the store.
 */
using System.Net;

namespace ValteTix.Tests;

public class StartTests
{
    [Fact]
    public async Task Anonymous_request_is_sent_to_login_and_the_configured_user_signs_in()
    {
        using var app = new TestApp();
        var anonymous = app.Client();

        // Automatic redirects are off, so each hop's Location can be checked on its own.
        var start = await anonymous.GetAsync("/");
        var page = await anonymous.GetAsync(start.Headers.Location!.OriginalString);
        var wrong = await TestApp.PostFormAsync(anonymous, "/Login", new() { ["userName"] = "admin", ["password"] = "falsch" });
        var client = await app.SignedInClient();

        Assert.Equal("/Documents", start.Headers.Location!.OriginalString);
        Assert.Contains("/Login?ReturnUrl=%2FDocuments", page.Headers.Location!.OriginalString);
        Assert.Contains("Benutzername oder Passwort ist falsch.", await wrong.Content.ReadAsStringAsync());
        Assert.Contains(app.Store.Load().Employees, x => x.UserName == "admin");
    }
}
