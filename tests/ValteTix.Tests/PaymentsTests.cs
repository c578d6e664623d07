/*
 * Tests the payments page: the list with its tenant, overdue, search and batch filters; booking
 * part and full payments; refused payments; reminder links; the payment link on the documents
 * page; descending sort; and how a pre-filled amount is parsed. Invoice seeds a customer and an
 * invoice with one item of 100 net at 19 percent, so 119 gross, with the customer in the same
 * tenant. PostPayment posts a fixed date, method and account with the given amount.
 * GermanServerTests sets the process-wide default culture, so it runs in its own collection with
 * parallel runs disabled.
 */
using System.Net;
using ValteTix.Models;
using ValteTix.Services;

namespace ValteTix.Tests;

public class PaymentsTests
{
    /// <summary>
    /// Evaluated once, when the class is first used; every due date in these tests is set relative
    /// to it.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>An invoice over 100 net at 19 percent (119 gross).</summary>
    private static Document Invoice(EvtetecData data, string customerName, string number, DateOnly dueDate, Guid? tenantId = null)
    {
        var customer = new Customer { Name = customerName, TenantId = tenantId };
        var invoice = new Document
        {
            Type = "Rechnung", Number = number, CustomerId = customer.Id, TenantId = tenantId, Status = "Offen", DueDate = dueDate,
            Items = { new DocumentItem { Text = "Beratung", Quantity = 1, NetPrice = 100m, VatRate = 19 } }
        };
        data.Customers.Add(customer);
        data.Documents.Add(invoice);
        return invoice;
    }

    /// <summary>
    /// The amount is posted with a period as the decimal separator, and View and Page go along with
    /// the payment fields.
    /// </summary>
    private static Task<HttpResponseMessage> PostPayment(HttpClient client, Guid documentId, string amount)
        => TestApp.PostFormAsync(client, "/Payments?handler=PostPayment", new()
        {
            ["DocumentId"] = documentId.ToString(), ["Date"] = "2026-12-01", ["Method"] = "Überweisung",
            ["Account"] = "Bank", ["Amount"] = amount, ["View"] = "open", ["Page"] = "1"
        }, "/Payments?view=all");

    [Fact]
    public async Task List_shows_the_tenants_invoices_by_due_date_search_and_reminder_batch()
    {
        using var app = new TestApp();
        Tenant tenant = new() { Name = "Nord" };
        BatchRun batch = new();
        app.Seed(data =>
        {
            data.Tenants.AddRange([tenant, new Tenant { Name = "Süd" }]);
            // The seed holds three invoices: one due yesterday, one due today that is also added
            // to the batch, and one five days overdue in the other tenant.
            Invoice(data, "Alpha AG", "RE-OVERDUE", Today.AddDays(-1), tenant.Id);
            batch.DocumentIds.Add(Invoice(data, "Beta KG", "RE-DUE-TODAY", Today, tenant.Id).Id);
            Invoice(data, "Alpha AG", "RE-OTHER-TENANT", Today.AddDays(-5), data.Tenants[1].Id);
            data.BatchRuns.Add(batch);
        });
        var client = await app.SignedInClient();

        // An invoice due yesterday counts as overdue but one due today does not, and the tenantId
        // keeps out the other tenant's overdue invoice.
        var overdue = await client.GetStringAsync($"/Payments?tenantId={tenant.Id}&view=overdue");
        // The lower-case search term "beta" finds the invoice of "Beta KG" and leaves out Alpha's
        // invoice.
        var search = await client.GetStringAsync($"/Payments?tenantId={tenant.Id}&view=all&q=beta");
        // The batchId limits the list to the document ids recorded in that batch run.
        var batchList = await client.GetStringAsync($"/Payments?tenantId={tenant.Id}&batchId={batch.Id}");

        Assert.Contains("RE-OVERDUE", overdue);
        Assert.DoesNotContain("RE-DUE-TODAY", overdue);
        Assert.DoesNotContain("RE-OTHER-TENANT", overdue);
        Assert.Contains("RE-DUE-TODAY", search);
        Assert.DoesNotContain("RE-OVERDUE", search);
        Assert.Contains("RE-DUE-TODAY", batchList);
        Assert.DoesNotContain("RE-OVERDUE", batchList);
    }

    [Fact]
    public async Task Part_payment_lowers_the_open_amount_and_the_rest_marks_the_invoice_paid()
    {
        using var app = new TestApp();
        Document invoice = null!;
        app.Seed(data => invoice = Invoice(data, "Alpha AG", "RE-1", Today.AddDays(-3)));
        var client = await app.SignedInClient();

        Assert.Equal(HttpStatusCode.Redirect, (await PostPayment(client, invoice.Id, "60.00")).StatusCode);
        var afterPart = app.Store.Load();
        var page = await client.GetStringAsync($"/Payments?id={invoice.Id}");
        await PostPayment(client, invoice.Id, "59.00");
        var afterRest = app.Store.Load();

        // Worked numbers: 119 gross minus 60 paid leaves 59 open, so the status stays "Offen".
        Assert.Equal(59m, EvtetecStore.OpenAmount(afterPart, afterPart.Documents.Single()));
        Assert.Equal("Offen", afterPart.Documents.Single().Status);
        Assert.Equal(("Überweisung", "Bank"), (afterPart.Payments.Single().Method, afterPart.Payments.Single().Account));
        // The open amount appears on the page with a comma as the decimal separator.
        Assert.Contains("59,00", page);
        // The second payment of 59 brings the total to 119, so nothing is left open and the status
        // becomes "Bezahlt".
        Assert.Equal(0m, EvtetecStore.OpenAmount(afterRest, afterRest.Documents.Single()));
        Assert.Equal("Bezahlt", afterRest.Documents.Single().Status);
    }

    [Fact]
    public async Task Payment_without_amount_or_for_an_unknown_invoice_is_refused()
    {
        using var app = new TestApp();
        Document invoice = null!;
        app.Seed(data => invoice = Invoice(data, "Alpha AG", "RE-1", Today.AddDays(-3)));
        var client = await app.SignedInClient();

        await PostPayment(client, invoice.Id, "");
        // The error is read from the next page load, not from the POST response.
        var noAmount = await client.GetStringAsync($"/Payments?id={invoice.Id}");
        await PostPayment(client, Guid.NewGuid(), "10.00");
        var unknown = await client.GetStringAsync($"/Payments?id={invoice.Id}");

        // Neither the missing amount nor the unknown invoice may create a payment.
        Assert.Empty(app.Store.Load().Payments);
        Assert.Contains("Bitte einen Betrag", noAmount);
        Assert.Contains("Rechnung wurde nicht gefunden.", unknown);
    }

    [Fact]
    public async Task Reminder_links_raise_the_level_step_by_step_and_wait_for_the_due_date()
    {
        using var app = new TestApp();
        Document overdue = null!, notDue = null!;
        app.Seed(data =>
        {
            overdue = Invoice(data, "Alpha AG", "RE-1", Today.AddDays(-3));
            notDue = Invoice(data, "Beta KG", "RE-2", Today.AddDays(3));
        });
        var client = await app.SignedInClient();

        // Reminder actions are plain GET links that carry out the action and then redirect back to
        // the invoice view.
        var first = await client.GetAsync($"/Payments?id={overdue.Id}&action=reminder");
        var afterReminder = await client.GetStringAsync($"/Payments?id={overdue.Id}");
        await client.GetAsync($"/Payments?id={overdue.Id}&action=dunning1");
        var afterDunning1 = await client.GetStringAsync($"/Payments?id={overdue.Id}");
        // This invoice is due in three days, so the reminder action is expected to do nothing.
        await client.GetAsync($"/Payments?id={notDue.Id}&action=reminder");
        var data = app.Store.Load();

        Assert.Equal($"/Payments?id={overdue.Id}", first.Headers.Location!.OriginalString);
        Assert.Contains("im Mahnstatus Zahlungserinnerung", afterReminder);
        // After a payment reminder the page stops offering that action and offers the next level
        // instead.
        Assert.DoesNotContain("action=reminder", afterReminder);
        Assert.Contains("action=dunning1", afterReminder);
        Assert.Contains("im Mahnstatus Mahnung 1", afterDunning1);
        // The default ASP.NET Core HTML encoder writes ü as &#xFC;, so it is decoded before
        // comparing against the plain title.
        Assert.Contains("title=\"Zweite Mahnung prüfen oder versenden\">Mahnung 2</a>", afterDunning1.Replace("&#xFC;", "ü"));
        // Worked sequence: the payment reminder raises the level to 1 and "Mahnung 1" raises it to
        // 2, with one source-linked document created for each step.
        Assert.Equal(2, data.Documents.Single(x => x.Id == overdue.Id).MahnStufe);
        Assert.Equal(["Zahlungserinnerung", "Mahnung 1"], data.Documents.Where(x => x.SourceDocumentId == overdue.Id).Select(x => x.Type));
        Assert.Equal(0, data.Documents.Single(x => x.Id == notDue.Id).MahnStufe);
        Assert.DoesNotContain(data.Documents, x => x.SourceDocumentId == notDue.Id);
    }

    [Fact]
    public async Task Book_payment_link_on_documents_opens_the_form_for_its_own_invoice()
    {
        using var app = new TestApp();
        Document second = null!;
        app.Seed(data =>
        {
            var first = Invoice(data, "Alpha AG", "RE-1", Today.AddDays(3));
            second = Invoice(data, "Alpha AG", "RE-2", Today.AddDays(3));
            // Both invoices share one customer, so the link found below must point at the right
            // invoice by document id and not by customer.
            second.CustomerId = first.CustomerId;
        });
        var client = await app.SignedInClient();

        var documents = await client.GetStringAsync($"/Documents?selected={second.Id}");
        // The regex captures the href that starts with this invoice's documentId, and HtmlDecode
        // turns &amp; in the query back into & before the request.
        var link = System.Text.RegularExpressions.Regex.Match(documents, $"href=\"(/Payments\\?documentId={second.Id}[^\"]*)\"").Groups[1].Value;
        var page = await client.GetStringAsync(System.Net.WebUtility.HtmlDecode(link));

        Assert.Contains($"name=\"DocumentId\" value=\"{second.Id}\"", page);
    }

    [Fact]
    public async Task Descending_link_sorts_the_list_descending()
    {
        using var app = new TestApp();
        app.Seed(data => { Invoice(data, "Alpha AG", "RE-EARLY", Today.AddDays(1)); Invoice(data, "Beta KG", "RE-LATE", Today.AddDays(9)); });
        var client = await app.SignedInClient();

        var list = await client.GetStringAsync("/Payments?view=all");
        // Picks the link whose text begins with "Abw" and follows it after decoding.
        var link = System.Text.RegularExpressions.Regex.Match(list, "href=\"([^\"]+)\">Abw").Groups[1].Value;
        var page = await client.GetStringAsync(System.Net.WebUtility.HtmlDecode(link));

        // Distinct keeps the first occurrence of each number, because a number may appear more
        // than once on the page; the later due date must come first.
        Assert.Equal(["RE-LATE", "RE-EARLY"], System.Text.RegularExpressions.Regex.Matches(page, "RE-(LATE|EARLY)").Select(x => x.Value).Distinct());
    }
}

/// <summary>Runs alone: it gives the process the culture of a German server.</summary>
[CollectionDefinition(nameof(GermanServerTests), DisableParallelization = true)]
[Collection(nameof(GermanServerTests))]
public class GermanServerTests
{
    [Fact]
    public async Task Pre_filled_payment_amount_books_the_open_amount_on_a_german_server()
    {
        // The current default is saved so that the finally block can put it back.
        var serverCulture = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
        // Under de-DE the decimal separator is a comma, so the value the page pre-fills must
        // survive the round trip through posting it back.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        try
        {
            using var app = new TestApp();
            var invoice = new Document { Type = "Rechnung", Number = "RE-1", Status = "Offen", Items = { new DocumentItem { Text = "Beratung", Quantity = 1, NetPrice = 60m, VatRate = 19 } } };
            app.Seed(data => data.Documents.Add(invoice));
            var client = await app.SignedInClient();

            var page = await client.GetStringAsync($"/Payments?id={invoice.Id}");
            // Reads the pre-filled Amount value exactly as the page rendered it.
            var amount = System.Text.RegularExpressions.Regex.Match(page, "name=\"Amount\" value=\"([^\"]*)\"").Groups[1].Value;
            await TestApp.PostFormAsync(client, "/Payments?handler=PostPayment", new()
            {
                ["DocumentId"] = invoice.Id.ToString(), ["Date"] = "2026-12-01", ["Method"] = "Überweisung", ["Account"] = "Bank", ["Amount"] = amount
            }, $"/Payments?id={invoice.Id}");

            // Worked number: 60 net at 19 percent is 71.40, which must be booked exactly as the
            // open amount.
            Assert.Equal(71.40m, app.Store.Load().Payments.Single().Amount);
        }
        finally
        {
            // DefaultThreadCurrentCulture applies to the whole process, so it must be restored
            // even when an assertion fails.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = serverCulture;
        }
    }
}
