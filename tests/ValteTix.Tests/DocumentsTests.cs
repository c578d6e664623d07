using System.Net;
using netDumbster.smtp;
using ValteTix.Models;

namespace ValteTix.Tests;

public class DocumentsTests
{
    private static Task<HttpResponseMessage> Post(HttpClient client, string handler, Guid documentId, params (string Key, string Value)[] fields)
    {
        var form = new Dictionary<string, string> { ["documentId"] = documentId.ToString(), ["returnUrl"] = "/Documents?typeView=" };
        foreach (var (key, value) in fields) form[key] = value;
        return TestApp.PostFormAsync(client, "/Documents?handler=" + handler, form, "/Documents");
    }

    private static Document Offer(Customer customer, string number = "AN-1")
        => new() { Type = "Angebot", Number = number, CustomerId = customer.Id, Status = "Offen", Date = new DateOnly(2026, 2, 1), Items = { new DocumentItem { Text = "Planung", NetPrice = 300m } } };

    private static Document Find(TestApp app, string type) => Assert.Single(app.Store.Load().Documents, x => x.Type == type);

    [Fact]
    public async Task List_filters_by_type_tab_search_and_dates_and_the_picker_finds_customers()
    {
        using var app = new TestApp();
        app.Seed(data =>
        {
            ServiceTests.SeedInvoice(data);
            var beta = new Customer { Number = 7, Name = "Beta GmbH" };
            data.Customers.Add(beta);
            data.Documents.Add(Offer(beta));
        });
        var client = await app.SignedInClient();

        var invoices = await client.GetStringAsync("/Documents");
        var searched = await client.GetStringAsync("/Documents?typeView=&q=Beta");
        var march = await client.GetStringAsync("/Documents?typeView=&from=2026-03-01&to=2026-03-31");
        var picker = await client.GetStringAsync("/Documents?customerSearch=Beta&searchDialog=customer");

        Assert.Contains("Rechnung RE-1001 auswählen", invoices);
        Assert.DoesNotContain("Angebot AN-1 auswählen", invoices);
        Assert.Contains("Angebot AN-1 auswählen", searched);
        Assert.DoesNotContain("Rechnung RE-1001 auswählen", searched);
        Assert.Contains("Rechnung RE-1001 auswählen", march);
        Assert.DoesNotContain("Angebot AN-1 auswählen", march);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(picker, "data-search-row "));
    }

    [Fact]
    public async Task Detail_panel_shows_the_source_document_and_the_history()
    {
        using var app = new TestApp();
        Document invoice = null!;
        app.Seed(data =>
        {
            (var customer, invoice) = ServiceTests.SeedInvoice(data);
            var offer = Offer(customer);
            data.Documents.Add(offer);
            invoice.SourceDocumentId = offer.Id;
            invoice.ActionLog.Add(new DocumentActionLog { CreatedAt = DateTime.Now, Action = "Per E-Mail gesendet" });
        });
        var client = await app.SignedInClient();

        var page = await client.GetStringAsync($"/Documents?selected={invoice.Id}");

        Assert.Contains("Ursprung: Angebot AN-1", page);
        Assert.Contains("Per E-Mail gesendet", page);
    }
}
