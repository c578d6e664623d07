/*
 * Tests the project editor end to end: a new project and its number, reopening and deleting,
 * adding and changing positions including reordering, article search and save, VAT rules, PDFs,
 * the order invoice and its XML, incoming invoices read from XML, and mail sent to a local SMTP
 * server. SeedProject builds on ServiceTests.SeedInvoice, takes its first customer and adds a
 * project numbered P-year-0007 with three entries. Post routes a handler to /ProjectEdit/{id} and
 * passes that page as the path for the form post. Texts gives the entry texts in SortOrder, which
 * is the order that reordering changes. Most tests post and then reload the store to check what
 * was saved.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using netDumbster.smtp;
using ValteTix.Models;

namespace ValteTix.Tests;

public class ProjectEditTests
{
    /// <summary>
    /// The current year is built into project and invoice numbers, so the expected numbers are
    /// formed from it as well.
    /// </summary>
    private static readonly string Year = DateTime.Today.Year.ToString();

    /// <summary>A saved project of a customer with three positions: A (2 × 50), B (optional, 1 × 30), C (1 × 10).</summary>
    private static (Customer Customer, Project Project) SeedProject(EvtetecData data)
    {
        // The seeded invoice provides the customer "Kunde AG" with the mail address that later
        // tests expect.
        ServiceTests.SeedInvoice(data);
        var customer = data.Customers[0];
        // Number 0007 lets the tests expect 0008 as the next project number.
        var project = new Project { Name = "Küche", ProjectNumber = "P-" + Year + "-0007", CustomerId = customer.Id, Status = "in Arbeit" };
        project.Entries.AddRange([
            new WorkEntry { ProjectId = project.Id, Text = "A", Count = 2, NetPrice = 50, VatRate = 19, ResourceType = "Std", SortOrder = 0 },
            new WorkEntry { ProjectId = project.Id, Text = "B", Count = 1, NetPrice = 30, VatRate = 19, Optional = true, SortOrder = 1 },
            new WorkEntry { ProjectId = project.Id, Text = "C", Count = 1, NetPrice = 10, VatRate = 7, SortOrder = 2 }
        ]);
        data.Projects.Add(project);
        return (customer, project);
    }

    private static Task<HttpResponseMessage> Post(HttpClient client, Guid projectId, string handler, Dictionary<string, string> fields)
        => TestApp.PostFormAsync(client, $"/ProjectEdit/{projectId}?handler={handler}", fields, $"/ProjectEdit/{projectId}");

    private static List<string> Texts(Project project) => project.Entries.OrderBy(x => x.SortOrder).Select(x => x.Text).ToList();

    [Fact]
    public async Task A_new_project_opens_for_the_customer_saves_with_the_next_number_and_keeps_it()
    {
        using var app = new TestApp();
        var customer = app.Seed(data => SeedProject(data)).Customers[0];
        var client = await app.SignedInClient();
        // A random id that is not in the store makes the editor open a new project for the given
        // customer.
        var id = Guid.NewGuid();

        var page = await client.GetStringAsync($"/ProjectEdit/{id}?customerId={customer.Id}");
        // The new project is offered the next number after the seeded 0007.
        Assert.Contains($"value=\"P-{Year}-0008\"", page);
        Assert.Contains("Kunde AG", page);
        var fields = new Dictionary<string, string> { ["id"] = id.ToString(), ["customerId"] = customer.Id.ToString(), ["name"] = "Bad", ["startDate"] = "2026-05-01", ["status"] = "Abgeschlossen", ["description"] = "Fliesen" };
        // The first save creates the project and redirects; the second save with the same id
        // updates it and keeps the number.
        Assert.Equal(HttpStatusCode.Redirect, (await Post(client, id, "SaveProject", fields)).StatusCode);
        fields["name"] = "Bad neu";
        await Post(client, id, "SaveProject", fields);

        var saved = app.Store.Load().Projects.Single(x => x.Id == id);
        Assert.Equal(($"P-{Year}-0008", "Bad neu", "Abgeschlossen", "Fliesen", customer.Id), (saved.ProjectNumber, saved.Name, saved.Status, saved.Description, saved.CustomerId!.Value));
        Assert.Contains("Bad neu", await client.GetStringAsync($"/ProjectEdit/{id}"));
    }

    [Fact]
    public async Task Reopen_puts_the_project_back_in_work_and_delete_removes_it()
    {
        using var app = new TestApp();
        // The seed lambda sets the status to "Abgerechnet", so reopening has to put it back to "in
        // Arbeit".
        var project = app.Seed(data => SeedProject(data).Project.Status = "Abgerechnet").Projects[0];
        var client = await app.SignedInClient();

        await Post(client, project.Id, "ReopenOrder", new() { ["id"] = project.Id.ToString() });
        Assert.Equal("in Arbeit", app.Store.Load().Projects[0].Status);
        var response = await Post(client, project.Id, "DeleteProject", new());

        // After deleting, the editor redirects to the project list.
        Assert.Equal("/Projects", response.Headers.Location!.OriginalString);
        Assert.Empty(app.Store.Load().Projects);
    }

    [Fact]
    public async Task Positions_are_added_edited_duplicated_made_optional_reordered_and_deleted()
    {
        using var app = new TestApp();
        var article = new Article { Number = "K-1", Name = "Kabel", NetPrice = 5, Unit = "m", PositionType = "Material" };
        var project = app.Seed(data => { SeedProject(data); data.Articles.Add(article); }).Projects[0];
        var client = await app.SignedInClient();
        // Entry A comes from the seeded object; its Id matches the stored entry even as the store
        // changes.
        var a = project.Entries[0];

        // ArticleSearch answers with a JSON array; the lower-case term "kab" finds the article
        // named "Kabel".
        var found = JsonDocument.Parse(await client.GetStringAsync($"/ProjectEdit/{project.Id}?handler=ArticleSearch&term=kab")).RootElement;
        Assert.Equal(article.Id, found[0].GetProperty("id").GetGuid());
        // Adds the article as a position with 4 × 5 net.
        await Post(client, project.Id, "AddPosition", new() { ["projectId"] = project.Id.ToString(), ["articleId"] = article.Id.ToString(), ["text"] = "Kabel", ["quantity"] = "4", ["unit"] = "m", ["netPrice"] = "5", ["vatRate"] = "19", ["positionType"] = "Material" });
        // Renames A to A2 through the "name" field and changes it to 3 × 40.
        await Post(client, project.Id, "UpdatePosition", new() { ["entryId"] = a.Id.ToString(), ["projectId"] = project.Id.ToString(), ["name"] = "A2", ["extraInfo"] = "x", ["quantity"] = "3", ["unit"] = "Std", ["netPrice"] = "40", ["vatRate"] = "19", ["positionType"] = "Arbeitszeit" });
        await Post(client, project.Id, "DuplicatePosition", new() { ["entryId"] = a.Id.ToString(), ["projectId"] = project.Id.ToString() });
        // project still holds the seeded list A, B, C, so index 2 is C, which is switched to
        // optional.
        await Post(client, project.Id, "TogglePositionOptional", new() { ["entryId"] = project.Entries[2].Id.ToString(), ["projectId"] = project.Id.ToString() });
        // Index 1 of the seeded list is B, which is deleted.
        await Post(client, project.Id, "DeletePosition", new() { ["entryId"] = project.Entries[1].Id.ToString(), ["projectId"] = project.Id.ToString() });

        var saved = app.Store.Load().Projects[0];
        // The added Kabel and the duplicate of A2 are appended after the remaining A2 and C, in
        // the order they were posted.
        Assert.Equal(["A2", "C", "Kabel", "A2"], Texts(saved));
        var added = saved.Entries.Single(x => x.Text == "Kabel");
        // Gross is 5 × 1.19 = 5.95, and the position takes over the project's customer.
        Assert.Equal((article.Id, 4m, (Guid?)project.CustomerId, 5.95m), (added.ArticleId!.Value, added.Count, added.CustomerId, added.GrossPrice));
        Assert.NotEqual(project.Id, added.Id);
        Assert.True(saved.Entries.Single(x => x.Text == "C").Optional);
        // Worked total: two A2 positions of 3 × 40 give 240, plus Kabel 4 × 5 = 20, gives 260; C,
        // now optional and worth 10, is not counted.
        Assert.Equal(3 * 40 * 2 + 20m, saved.NetValueTotal);

        var page = await client.GetStringAsync($"/ProjectEdit/{project.Id}");
        var token = TestApp.Token(page);
        // Only two ids are sent: Kabel first, then the first stored entry, A2.
        var order = new[] { added.Id, saved.Entries[0].Id };
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/ProjectEdit/{project.Id}?handler=ReorderPositions")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { projectId = project.Id, ids = order }), Encoding.UTF8, "application/json")
        };
        // The JSON post carries the antiforgery token in the RequestVerificationToken header, the
        // default header name in ASP.NET Core.
        request.Headers.Add("RequestVerificationToken", token);
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(request)).StatusCode);

        // The listed entries move to the front in the given order, and the entries that were not
        // listed follow in their previous order.
        Assert.Equal(["Kabel", "A2", "C", "A2"], Texts(app.Store.Load().Projects[0]));
        page = await client.GetStringAsync($"/ProjectEdit/{project.Id}");
        Assert.True(page.IndexOf(">Kabel<") < page.IndexOf(">A2<"));
    }

    [Fact]
    public async Task An_edited_position_keeps_its_article()
    {
        using var app = new TestApp();
        var article = new Article { Number = "K-1", Name = "Kabel" };
        // Entry A is linked to the article before the editor is opened.
        var project = app.Seed(data => { SeedProject(data).Project.Entries[0].ArticleId = article.Id; data.Articles.Add(article); }).Projects[0];
        var client = await app.SignedInClient();

        var page = await client.GetStringAsync($"/ProjectEdit/{project.Id}");
        // The page script copies the entry's articleId into the edit form, and the regex below
        // reads the same value from the row's data attribute.
        Assert.Contains("setField(form, 'articleId', d.articleId);", page);
        var articleId = System.Text.RegularExpressions.Regex.Match(page, $"data-id=\"{project.Entries[0].Id}\"[^>]*data-article-id=\"([^\"]*)\"").Groups[1].Value;
        // Posting the articleId back is what keeps the article link on the updated position.
        await Post(client, project.Id, "UpdatePosition", new() { ["entryId"] = project.Entries[0].Id.ToString(), ["projectId"] = project.Id.ToString(), ["articleId"] = articleId, ["name"] = "A2", ["quantity"] = "2", ["netPrice"] = "50", ["vatRate"] = "19", ["positionType"] = "Arbeitszeit" });

        Assert.Equal(article.Id, app.Store.Load().Projects[0].Entries.Single(x => x.Text == "A2").ArticleId);
    }

    [Fact]
    public async Task A_position_added_to_a_new_project_saves_the_project_first_with_its_customer()
    {
        using var app = new TestApp();
        var customer = app.Seed(data => ServiceTests.SeedInvoice(data)).Customers[0];
        var client = await app.SignedInClient();
        var id = Guid.NewGuid();

        var page = await client.GetStringAsync($"/ProjectEdit/{id}?customerId={customer.Id}");
        // The new-project form runs SaveProjectBeforeAction on submit; the two posts below do the
        // same steps by hand, saving first and then adding the position.
        Assert.Matches("id=\"editor-form\"[^>]*onsubmit=\"return SaveProjectBeforeAction\\(this.submit.bind\\(this\\)\\);\"", page);
        await TestApp.PostFormAsync(client, $"/ProjectEdit/{id}?handler=SaveProject", new() { ["id"] = id.ToString(), ["customerId"] = customer.Id.ToString(), ["name"] = "", ["status"] = "in Arbeit" }, $"/ProjectEdit/{id}?customerId={customer.Id}");
        // The position added after the save takes over the customer of the saved project.
        await Post(client, id, "AddPosition", new() { ["projectId"] = id.ToString(), ["text"] = "Kabel", ["quantity"] = "1", ["netPrice"] = "5", ["vatRate"] = "19", ["positionType"] = "Material" });

        var saved = app.Store.Load().Projects.Single();
        Assert.Equal((customer.Id, "Kabel", (Guid?)customer.Id), (saved.CustomerId!.Value, saved.Entries.Single().Text, saved.Entries.Single().CustomerId));
    }

    [Fact]
    public async Task Projects_lists_the_projects_of_the_chosen_customer_and_opens_each_or_a_new_one()
    {
        using var app = new TestApp();
        // This project has no customer, so the customer filter must hide it while the full list
        // shows it.
        var other = new Project { Name = "Garten", ProjectNumber = "P-" + Year + "-0009", Status = "Abgeschlossen" };
        var seeded = app.Seed(data => { SeedProject(data); data.Projects.Add(other); });
        var (customer, project) = (seeded.Customers[0], seeded.Projects[0]);
        var client = await app.SignedInClient();

        var all = await client.GetStringAsync("/Projects");
        var own = await client.GetStringAsync($"/Projects?customerId={customer.Id}");

        Assert.Contains($"href=\"/ProjectEdit/{project.Id}\">P-{Year}-0007</a>", all);
        Assert.Contains($"href=\"/ProjectEdit/{other.Id}\">P-{Year}-0009</a>", all);
        Assert.Contains("<td>Kunde AG</td>", own);
        Assert.DoesNotContain("Garten", own);
        // The "Neues Projekt" link carries a fresh project id together with the customer id, and
        // opening it shows the customer.
        var start = System.Text.RegularExpressions.Regex.Match(own, "href=\"(/ProjectEdit/[0-9a-f-]{36}\\?customerId=[0-9a-f-]{36})\">Neues Projekt").Groups[1].Value;
        Assert.Contains("Kunde AG", await client.GetStringAsync(start));
    }

    [Fact]
    public async Task Accessories_and_small_businesses_get_no_vat()
    {
        using var app = new TestApp();
        var project = app.Seed(data => SeedProject(data)).Projects[0];
        var client = await app.SignedInClient();
        // Each position is posted at 10 net with 19 percent VAT; only the position type varies
        // between calls.
        Dictionary<string, string> Position(string text, string type) => new() { ["projectId"] = project.Id.ToString(), ["text"] = text, ["quantity"] = "1", ["netPrice"] = "10", ["vatRate"] = "19", ["positionType"] = type };

        // An accessory position is expected to get 0 percent VAT even though 19 is posted.
        await Post(client, project.Id, "AddPosition", Position("Zubehör", "Zubehör"));
        await Post(client, project.Id, "AddPosition", Position("Material", "Material"));
        // Small business mode is switched on after sign-in, so only the position added after it
        // gets 0 percent.
        app.Seed(data => data.Company.SmallBusinessMode = true);
        await Post(client, project.Id, "AddPosition", Position("Klein", "Material"));

        var entries = app.Store.Load().Projects[0].Entries;
        Assert.Equal((0m, 19m, 0m), (entries.Single(x => x.Text == "Zubehör").VatRate, entries.Single(x => x.Text == "Material").VatRate, entries.Single(x => x.Text == "Klein").VatRate));
    }

    [Fact]
    public async Task An_article_is_saved_with_its_price_lists_and_deleted()
    {
        using var app = new TestApp();
        var project = app.Seed(data => SeedProject(data)).Projects[0];
        var client = await app.SignedInClient();

        // An empty id creates the article, and actionPrices is a JSON array that becomes its price
        // list entries.
        await Post(client, project.Id, "SaveArticle", new()
        {
            ["id"] = "", ["projectId"] = project.Id.ToString(), ["description"] = "Steckdose", ["longDescription"] = "Unterputz", ["unit"] = "Stück",
            ["netPrice"] = "8", ["grossPrice"] = "9.52", ["vatRate"] = "19", ["type"] = "Material", ["actionPrices"] = "[{\"name\":\"Händler\",\"netPrice\":7}]"
        });
        var article = Assert.Single(app.Store.Load().Articles);
        // The posted description becomes Name, longDescription becomes Description, and type
        // becomes PositionType.
        Assert.Equal(("Steckdose", "Unterputz", "Material", 8m, 9.52m), (article.Name, article.Description, article.PositionType, article.NetPrice, article.GrossPrice));
        Assert.Equal(("Händler", 7m), (article.PriceLocals[0].Name, article.PriceLocals[0].NetPrice));
        await Post(client, project.Id, "DeleteArticle", new() { ["id"] = article.Id.ToString(), ["projectId"] = project.Id.ToString() });

        Assert.Empty(app.Store.Load().Articles);
    }

    [Fact]
    public async Task Order_and_delivery_note_are_pdfs()
    {
        using var app = new TestApp();
        var project = app.Seed(data => SeedProject(data)).Projects[0];
        var client = await app.SignedInClient();

        foreach (var handler in new[] { "OrderPdf", "DeliveryPdf" })
        {
            var response = await client.GetAsync($"/ProjectEdit/{project.Id}?handler={handler}");
            Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
            // A PDF begins with the ASCII header "%PDF", so the first four bytes are compared.
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(await response.Content.ReadAsByteArrayAsync())[..4]);
        }
    }

    [Fact]
    public async Task The_order_invoice_is_a_document_with_pdf_receipt_archive_and_xml_and_can_be_deleted()
    {
        using var app = new TestApp();
        var project = app.Seed(data => SeedProject(data)).Projects[0];
        var client = await app.SignedInClient();

        // Creating the order invoice bills the project and stores an XML version of the invoice
        // next to the document.
        await Post(client, project.Id, "CreateOrderInvoice", new() { ["projectId"] = project.Id.ToString() });
        var data = app.Store.Load();
        var invoice = data.Documents.Single(x => x.ProjectId == project.Id);
        // The invoice gets the year-based number RE-year-0001 and the project's customer.
        Assert.Equal(("Rechnung", $"RE-{Year}-0001", project.CustomerId!.Value), (invoice.Type, invoice.Number, invoice.CustomerId));
        // Optional position B is left out of the invoice, so only A and C are billed.
        Assert.Equal(["A", "C"], invoice.Items.Select(x => x.Text));
        // Entry A is marked billed while optional entry B is not, and the project becomes
        // "Abgerechnet".
        Assert.Equal(("Abgerechnet", true, false), (data.Projects[0].Status, data.Projects[0].Entries[0].Billed, data.Projects[0].Entries[1].Billed));
        Assert.Contains($"<cbc:ID>{invoice.Number}</cbc:ID>", data.OrderXInvoices.Single(x => x.ProjectId == project.Id).XmlContent);
        Assert.Contains($"#{invoice.Number}", await client.GetStringAsync($"/ProjectEdit/{project.Id}"));

        foreach (var handler in new[] { "DownloadInvoicePdf", "DownloadReceiptPdf" })
        {
            var pdf = await Post(client, project.Id, handler, new() { ["invoiceId"] = invoice.Id.ToString() });
            Assert.Equal("application/pdf", pdf.Content.Headers.ContentType!.MediaType);
        }
        // After the two PDF downloads and StoreInvoice, the test expects exactly two PDF archive
        // entries whose files exist.
        await Post(client, project.Id, "StoreInvoice", new() { ["invoiceId"] = invoice.Id.ToString() });
        // An empty fileName is posted, and the stored XML is replaced by the posted content.
        await Post(client, project.Id, "UpdateOrderInvoiceXml", new() { ["projectId"] = project.Id.ToString(), ["fileName"] = "", ["xmlContent"] = "<Invoice>geändert</Invoice>" });
        data = app.Store.Load();
        Assert.Equal(2, data.Documents.Single(x => x.Id == invoice.Id).ArchiveEntries.Count(x => x.Kind == "PDF" && File.Exists(x.FilePath)));
        Assert.Equal("<Invoice>geändert</Invoice>", data.OrderXInvoices.Single().XmlContent);

        // Deleting the order invoice removes both the document and its stored XML.
        await Post(client, project.Id, "DeleteOrderInvoice", new() { ["invoiceId"] = invoice.Id.ToString() });
        data = app.Store.Load();
        Assert.DoesNotContain(data.Documents, x => x.Id == invoice.Id);
        Assert.Empty(data.OrderXInvoices);
    }

    [Fact]
    public async Task An_incoming_invoice_is_recorded_from_its_xml_changed_and_removed()
    {
        using var app = new TestApp();
        var project = app.Seed(data => SeedProject(data)).Projects[0];
        var client = await app.SignedInClient();
        // A minimal UBL invoice; its two amounts are both 80.00, so the test does not show which
        // one supplies Net, while Percent supplies the rate of 7.
        const string xml = "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" xmlns:cac=\"urn:c\" xmlns:cbc=\"urn:b\"><cac:LegalMonetaryTotal><cbc:TaxExclusiveAmount>80.00</cbc:TaxExclusiveAmount></cac:LegalMonetaryTotal>"
            + "<cac:InvoiceLine><cbc:LineExtensionAmount>80.00</cbc:LineExtensionAmount><cbc:Percent>7</cbc:Percent></cac:InvoiceLine></Invoice>";

        var page = await client.GetStringAsync($"/ProjectEdit/{project.Id}");
        using var upload = new MultipartFormDataContent
        {
            { new StringContent(TestApp.Token(page)), "__RequestVerificationToken" },
            { new StringContent(project.Id.ToString()), "projectId" },
            { new ByteArrayContent(Encoding.UTF8.GetBytes(xml)), "invoiceXmlFile", "lieferant.xml" }
        };
        // The XML is uploaded as a multipart file, with the token taken from the editor page.
        await client.PostAsync($"/ProjectEdit/{project.Id}?handler=SaveIncomingInvoiceXml", upload);
        var incoming = Assert.Single(app.Store.Load().IncomingInvoices);
        // The first incoming invoice of the project gets number 1, and its title is the uploaded
        // file name.
        Assert.Equal((1, "lieferant.xml", 80m, 7m), (incoming.Number, incoming.Title, incoming.Net, incoming.VatRate));

        await Post(client, project.Id, "UpdateIncomingInvoiceXml", new() { ["projectId"] = project.Id.ToString(), ["fileName"] = "lieferant.xml", ["xmlContent"] = "<x/>" });
        // The cost update overrides the values read from the XML, giving a net of 95 at 19
        // percent.
        await Post(client, project.Id, "UpdateIncomingInvoiceCost", new() { ["id"] = incoming.Id.ToString(), ["net"] = "95", ["vatRate"] = "19" });
        incoming = Assert.Single(app.Store.Load().IncomingInvoices);
        Assert.Equal(("<x/>", 95m, 19m), (incoming.XmlContent, incoming.Net, incoming.VatRate));

        await Post(client, project.Id, "RemoveIncomingInvoice", new() { ["invoiceId"] = incoming.Id.ToString() });
        Assert.Empty(app.Store.Load().IncomingInvoices);
    }

    [Fact]
    public async Task Order_delivery_note_and_costs_are_mailed()
    {
        using var app = new TestApp();
        // netDumbster listens on a free local port and keeps each message it receives, so the test
        // can inspect them.
        var port = ServiceTests.FreePort();
        using var smtp = SimpleSmtpServer.Start(port);
        // Mail is pointed at the local server with no transport security, and the company address
        // is where the cost mail is sent.
        var project = app.Seed(data =>
        {
            SeedProject(data);
            data.Company.Email = "buchhaltung@example.test";
            data.Mail.Enabled = true;
            data.Mail.SmtpHost = "127.0.0.1";
            data.Mail.SmtpPort = port;
            data.Mail.SecurityMode = "None";
            data.Mail.FromAddress = "buero@example.test";
            data.IncomingInvoices.Add(new IncomingInvoice { ProjectId = data.Projects[0].Id, Number = 1, Title = "l.xml", FileName = "l.xml", XmlContent = "<x/>", Net = 80 });
        }).Projects[0];
        var client = await app.SignedInClient();

        // The handler string carries "&kind=delivery", which Post appends to the query after
        // handler=SendMail.
        await Post(client, project.Id, "SendMail&kind=delivery", new() { ["id"] = project.Id.ToString() });
        await Post(client, project.Id, "SendMailWithDelivery", new() { ["id"] = project.Id.ToString() });
        await Post(client, project.Id, "SendCostMail", new() { ["projectId"] = project.Id.ToString() });

        // Exactly three mails: the delivery note alone, the order with the delivery note, and the
        // costs.
        Assert.Equal(3, smtp.ReceivedEmailCount);
        var toCustomer = smtp.ReceivedEmail.Where(x => x.ToAddresses[0].Address == "kunde@example.test").Select(x => x.Data).ToList();
        Assert.Single(toCustomer, x => x.Contains($"Lieferschein_{project.ProjectNumber}.pdf") && !x.Contains("Auftrag_"));
        Assert.Single(toCustomer, x => x.Contains($"Lieferschein_{project.ProjectNumber}.pdf") && x.Contains($"Auftrag_{project.ProjectNumber}.pdf"));
        // The cost mail goes to the company address and attaches the incoming invoice under its
        // file name.
        var costs = smtp.ReceivedEmail.Single(x => x.ToAddresses[0].Address == "buchhaltung@example.test");
        Assert.Contains("filename=\"l.xml\"", costs.Data);
    }
}
