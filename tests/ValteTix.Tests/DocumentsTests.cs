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

    [Fact]
    public async Task Archive_stores_the_document_as_pdf_and_as_html()
    {
        using var app = new TestApp();
        var invoice = app.Seed(data => ServiceTests.SeedInvoice(data)).Documents[0];
        var client = await app.SignedInClient();

        await Post(client, "ArchivePdf", invoice.Id);
        await Post(client, "Archive", invoice.Id);

        var entries = Find(app, "Rechnung").ArchiveEntries;
        Assert.StartsWith("%PDF-", File.ReadAllText(Assert.Single(entries, x => x.Kind == "PDF").FilePath));
        Assert.Contains("RE-1001", File.ReadAllText(Assert.Single(entries, x => x.Kind == "HTML").FilePath));
    }

    [Fact]
    public async Task Mail_client_handoff_redirects_to_a_mailto_link_and_finalizes_the_invoice()
    {
        using var app = new TestApp();
        var invoice = app.Seed(data => ServiceTests.SeedInvoice(data).Invoice.IsFinalized = false).Documents[0];
        var client = await app.SignedInClient();

        var response = await Post(client, "MailClient", invoice.Id);

        Assert.StartsWith("mailto:kunde@example.test?subject=Rechnung%20RE-1001", response.Headers.Location!.OriginalString);
        Assert.True(Find(app, "Rechnung").IsFinalized);
    }

    [Fact]
    public async Task Email_sends_the_document_with_its_pdf_through_smtp_and_logs_it()
    {
        using var app = new TestApp();
        var port = ServiceTests.FreePort();
        using var smtp = SimpleSmtpServer.Start(port);
        var invoice = app.Seed(data =>
        {
            ServiceTests.SeedInvoice(data);
            data.Mail.Enabled = true;
            data.Mail.SmtpHost = "127.0.0.1";
            data.Mail.SmtpPort = port;
            data.Mail.SecurityMode = "None";
            data.Mail.FromAddress = "buero@example.test";
        }).Documents[0];
        var client = await app.SignedInClient();

        await Post(client, "EmailDocument", invoice.Id, ("recipientEmail", "einkauf@example.test"));

        var message = Assert.Single(smtp.ReceivedEmail);
        Assert.Equal("einkauf@example.test", message.ToAddresses.Single().Address);
        Assert.Contains("Rechnung RE-1001", message.Headers["Subject"]);
        Assert.Contains("Content-Type: application/pdf", message.Data);
        Assert.Contains(Find(app, "Rechnung").ActionLog, x => x.Action.StartsWith("Per E-Mail an einkauf@example.test"));
    }
}
