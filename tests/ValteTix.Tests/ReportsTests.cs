/*
 * Integration tests for the reports page sign in a test client, seed the store and then assert on
 * decoded HTML, exported files or redirects. Most tests share SeededApp, whose fixed invoices make
 * every expected total traceable. The March gross of 248.70 comes from SeedInvoice, and the
 * February gross of 119.00 serves as the previous-month base. The cancelled RE-1002 checks that
 * cancelled invoices stay out of figures, lists and exports. The sign-out test instead starts from
 * an empty app and reads the session record back from the store.
 */
using System.Text.RegularExpressions;
using System.Net;
using ValteTix.Models;

namespace ValteTix.Tests;

public class ReportsTests
{
    /// <summary>March: RE-1001 (248.70, 100 paid, overdue), a cancelled RE-1002 and a reminder; February: RE-0900 (119.00).</summary>
    private static TestApp SeededApp()
    {
        var app = new TestApp();
        app.Seed(data =>
        {
            var (customer, invoice) = ServiceTests.SeedInvoice(data);
            // RE-1002 carries a net 500 position, so if it were counted, March revenue would no
            // longer be 248.70; every March figure below therefore also checks that it is left
            // out.
            data.Documents.Add(new Document { Type = "Rechnung", Number = "RE-1002", Status = "Storniert", CustomerId = customer.Id, Date = new DateOnly(2026, 3, 15), Items = { new DocumentItem { Text = "Storniert", NetPrice = 500 } } });
            data.Documents.Add(new Document { Type = "Rechnung", Number = "RE-0900", CustomerId = customer.Id, Date = new DateOnly(2026, 2, 5), DueDate = new DateOnly(2026, 2, 19), Items = { new DocumentItem { Text = "Februar", NetPrice = 100 } } });
            // The reminder points at RE-1001 through SourceDocumentId and is dated 28 March,
            // inside the March period, which gives the reminder count of 1.
            data.Documents.Add(new Document { Type = "Zahlungserinnerung", Number = "ZE-1", CustomerId = customer.Id, SourceDocumentId = invoice.Id, Date = new DateOnly(2026, 3, 28) });
        });
        return app;
    }

    [Fact]
    public async Task Report_shows_the_figures_of_the_period_without_the_cancelled_invoice()
    {
        using var app = SeededApp();
        var client = await app.SignedInClient();

        // Decoding first lets the assertions compare plain text with euro signs and umlauts,
        // whatever entity encoding the page uses.
        var page = WebUtility.HtmlDecode(await client.GetStringAsync("/Reports?from=2026-03-01&to=2026-03-31&compare=previous-month"));

        // The comparison sets 248.70 against February's 119.00: 248.70 / 119.00 = 2.0899, so the
        // change reads +109.0 %.
        Assert.Contains("<dt>Umsatz (brutto)</dt><dd>248,70 € (Vormonat: +109,0 %)</dd>", page);
        Assert.Contains("<dt>Zahlungseingänge</dt><dd>100,00 € (1 Zahlungen)</dd>", page);
        // The open amount is 248.70 minus the single 100.00 payment of 20 March.
        Assert.Contains("<dt>Offen</dt><dd>148,70 €</dd>", page);
        Assert.Contains("<dt>Zahlungserinnerungen und Mahnungen</dt><dd>1</dd>", page);
        Assert.Contains("<td title=\"03/26\">März 2026</td><td>248,70 €</td><td>100,00 €</td>", page);
        Assert.Contains("<td>Ohne Kategorie</td><td>2</td><td>248,70 €</td>", page);
    }

    [Fact]
    public async Task Status_filter_shows_cancelled_invoices_only_on_request_and_open_ones_by_open_amount()
    {
        using var app = SeededApp();
        var client = await app.SignedInClient();

        var cancelled = await client.GetStringAsync("/Reports?from=2026-03-01&to=2026-03-31&view=invoices&status=Storniert");
        // The open query widens the period to February, so RE-0900 must appear even though it is
        // seeded without an explicit status and has no payment, while the cancelled RE-1002 must
        // not.
        var open = await client.GetStringAsync("/Reports?from=2026-02-01&to=2026-03-31&view=invoices&status=Offen");

        Assert.Contains("<td>RE-1002</td>", cancelled);
        Assert.DoesNotContain("<td>RE-1001</td>", cancelled);
        Assert.Contains("<td>RE-1001</td>", open);
        Assert.Contains("<td>RE-0900</td>", open);
        Assert.DoesNotContain("<td>RE-1002</td>", open);
    }

    [Fact]
    public async Task A_query_is_saved_opened_again_and_deleted()
    {
        using var app = SeededApp();
        var client = await app.SignedInClient();
        var filter = "/Reports?from=2026-03-01&to=2026-03-31&status=Offen";

        // The stored compare value previous-year appears only in the posted form fields and not in
        // the filter URL, so the assertions show that the query is built from the form.
        var saved = await TestApp.PostFormAsync(client, "/Reports?handler=SaveQuery", new() { ["name"] = "März offen", ["from"] = "2026-03-01", ["to"] = "2026-03-31", ["status"] = "Offen", ["view"] = "invoices", ["compare"] = "previous-year", ["employeeId"] = "" }, filter);
        var query = Assert.Single(app.Store.Load().SavedReportQueries);
        // Decoding lets the ampersands in the saved query's link be matched literally.
        var list = WebUtility.HtmlDecode(await client.GetStringAsync("/Reports"));
        await TestApp.PostFormAsync(client, "/Reports?handler=DeleteQuery", new() { ["id"] = query.Id.ToString() }, "/Reports");

        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        Assert.Equal(("Offen", new DateOnly(2026, 3, 1), "previous-year"), (query.Status, query.From, query.Compare));
        Assert.Contains("status=Offen&view=invoices&compare=previous-year\">März offen</a>", list);
        Assert.Empty(app.Store.Load().SavedReportQueries);
    }

    [Fact]
    public async Task Report_exports_as_csv_and_pdf()
    {
        using var app = SeededApp();
        var client = await app.SignedInClient();

        var csv = await client.GetStringAsync("/Reports?handler=Excel&from=2026-03-01&to=2026-03-31");
        var pdf = await client.GetByteArrayAsync("/Reports?handler=Pdf&from=2026-03-01&to=2026-03-31");

        // The expected row holds invoice date, due date, number, customer, an empty field,
        // category, status, gross, paid and open, separated by semicolons and with German decimal
        // commas.
        Assert.Contains("10.03.2026;24.03.2026;RE-1001;Kunde AG;;Ohne Kategorie;Überfällig;248,70;100,00;148,70", csv);
        Assert.DoesNotContain("RE-1002", csv);
        // Every PDF file starts with %PDF-, so the first five bytes identify the format.
        Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(pdf, 0, 5));
    }

    [Fact]
    public async Task Datev_export_is_refused_without_a_licence()
    {
        using var app = SeededApp();
        var client = await app.SignedInClient();

        // The client is expected not to follow the redirect here, because the test reads the
        // Location header of this response.
        var response = await client.GetAsync("/Reports?handler=Datev&from=2026-03-01&to=2026-03-31");
        var license = await client.GetStringAsync(response.Headers.Location!.OriginalString);

        Assert.Equal("/License?blocked=reports.advanced", response.Headers.Location.OriginalString);
        Assert.Contains("nur mit einer gültigen Lizenz", WebUtility.HtmlDecode(license));
    }

    [Fact]
    public async Task Login_time_is_recorded_per_session_and_closed_by_the_layouts_sign_out()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();

        // The regex finds the layout's sign-out form on a single line. Group 1 is its action, and
        // group 2 is the markup after the Abmelden button up to the first closing form tag.
        // Without RegexOptions.Singleline, the dot does not cross line breaks.
        var form = Regex.Match(await client.GetStringAsync("/Reports"), "<form [^>]*action=\"([^\"]*)\"[^>]*><button type=\"submit\">Abmelden</button>(.*?)</form>");
        // Each hidden input becomes a form field, so whatever values the form carries are posted
        // back unchanged; the pattern expects the attributes in the order name, type, value.
        var fields = Regex.Matches(form.Groups[2].Value, "name=\"([^\"]+)\" type=\"hidden\" value=\"([^\"]*)\"").ToDictionary(x => x.Groups[1].Value, x => x.Groups[2].Value);
        var signOut = await client.PostAsync(WebUtility.HtmlDecode(form.Groups[1].Value), new FormUrlEncodedContent(fields));

        Assert.Equal("/Login", signOut.Headers.Location?.OriginalString);
        // A second request to the protected page now redirects to the login page with a ReturnUrl,
        // which shows the client is no longer signed in.
        Assert.Contains("/Login?ReturnUrl", (await client.GetAsync("/Reports")).Headers.Location!.OriginalString);
        var session = Assert.Single(app.Store.Load().LoginSessions);
        Assert.Equal("admin", session.LoginName);
        Assert.NotNull(session.LogoutAt);
    }

    [Fact]
    public async Task Comparison_leaves_cancelled_invoices_out()
    {
        using var app = SeededApp();
        // The second Seed call adds an April invoice for the customer created by SeededApp. With
        // April as the period, March becomes the comparison base.
        app.Seed(data => data.Documents.Add(new Document { Type = "Rechnung", Number = "RE-1100", CustomerId = data.Customers[0].Id, Date = new DateOnly(2026, 4, 10), Items = { new DocumentItem { Text = "April", NetPrice = 100 } } }));
        var client = await app.SignedInClient();

        var page = WebUtility.HtmlDecode(await client.GetStringAsync("/Reports?from=2026-04-01&to=2026-04-30&compare=previous-month"));

        // 119.00 / 248.70 = 0.4785, a change of -52.2 %. Had the cancelled RE-1002 been counted in
        // March, the base would be larger and the percentage different.
        Assert.Contains("<dt>Umsatz (brutto)</dt><dd>119,00 € (Vormonat: -52,2 %)</dd>", page);
    }
}
