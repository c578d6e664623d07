/*
 * Integration tests for the Documents page. They cover the list filters and customer picker, the
 * detail panel, and the POST handlers that archive, mail, cancel, clone, copy, delete,
 * batch-process and derive reminders, payment confirmations and return slips. Post sends
 * documentId and a returnUrl plus optional fields to a named handler. Checks read the store, the
 * page behind the redirect, or outside effects: the netDumbster SMTP server, the archived files on
 * disk, and mailto links. Each test seeds its own TestApp, mostly with ServiceTests.SeedInvoice,
 * which adds the invoice RE-1001 for the customer Kunde AG.
 */
using System.Net;
using netDumbster.smtp;
using ValteTix.Models;

namespace ValteTix.Tests;

public class DocumentsTests
{
    /// <summary>
    /// The default returnUrl carries an empty typeView. The plain /Documents list omits the offer
    /// in the filter test, so this keeps redirects usable for any document type. Extra fields can
    /// override it, as the PDF archive test does with an empty value.
    /// </summary>
    private static Task<HttpResponseMessage> Post(HttpClient client, string handler, Guid documentId, params (string Key, string Value)[] fields)
    {
        var form = new Dictionary<string, string> { ["documentId"] = documentId.ToString(), ["returnUrl"] = "/Documents?typeView=" };
        foreach (var (key, value) in fields) form[key] = value;
        return TestApp.PostFormAsync(client, "/Documents?handler=" + handler, form, "/Documents");
    }

    /// <summary>
    /// A dated, open offer with one 300 net item. Its February date keeps it out of the March
    /// filter below.
    /// </summary>
    private static Document Offer(Customer customer, string number = "AN-1")
        => new() { Type = "Angebot", Number = number, CustomerId = customer.Id, Status = "Offen", Date = new DateOnly(2026, 2, 1), Items = { new DocumentItem { Text = "Planung", NetPrice = 300m } } };

    /// <summary>
    /// Fails unless exactly one document of that type exists, so it also proves that repeated
    /// actions created no duplicates.
    /// </summary>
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

        // The default list shows the invoice but not the offer, while the same list with an empty
        // typeView and the search for Beta finds the offer.
        var invoices = await client.GetStringAsync("/Documents");
        var searched = await client.GetStringAsync("/Documents?typeView=&q=Beta");
        var march = await client.GetStringAsync("/Documents?typeView=&from=2026-03-01&to=2026-03-31");
        // Customers are Kunde AG from the seed and Beta GmbH, and the search must leave exactly
        // one picker row.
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
            // The action log entry must show in the detail panel's history.
            invoice.ActionLog.Add(new DocumentActionLog { CreatedAt = DateTime.Now, Action = "Per E-Mail gesendet" });
        });
        var client = await app.SignedInClient();

        var page = await client.GetStringAsync($"/Documents?selected={invoice.Id}");

        Assert.Contains("Ursprung: Angebot AN-1", page);
        Assert.Contains("Per E-Mail gesendet", page);
    }

    [Fact]
    public async Task Batch_runs_the_action_on_the_marked_documents_and_shows_the_run()
    {
        using var app = new TestApp();
        // Seed returns the data, and Documents[0] is the invoice because SeedInvoice adds it
        // first.
        var invoice = app.Seed(data => ServiceTests.SeedInvoice(data)).Documents[0];
        var client = await app.SignedInClient();

        // A batch with one marked id and the Archive action. The run is stored with status
        // Abgeschlossen and leaves one HTML archive entry, as Archive alone does.
        var response = await TestApp.PostFormAsync(client, "/Documents?handler=Batch",
            new() { ["documentIds"] = invoice.Id.ToString(), ["batchAction"] = "Archive", ["returnUrl"] = "/Documents?typeView=" }, "/Documents");
        var page = await client.GetStringAsync(response.Headers.Location!.OriginalString);

        var run = Assert.Single(app.Store.Load().BatchRuns);
        Assert.Equal("Abgeschlossen", run.Status);
        Assert.Equal("HTML", Assert.Single(Find(app, "Rechnung").ArchiveEntries).Kind);
        Assert.Contains("Sammelverarbeitung", page);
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
        // A PDF file starts with the %PDF- header, which is enough to tell it from the HTML entry.
        Assert.StartsWith("%PDF-", File.ReadAllText(Assert.Single(entries, x => x.Kind == "PDF").FilePath));
        Assert.Contains("RE-1001", File.ReadAllText(Assert.Single(entries, x => x.Kind == "HTML").FilePath));
    }

    [Fact]
    public async Task Mail_client_handoff_redirects_to_a_mailto_link_and_finalizes_the_invoice()
    {
        using var app = new TestApp();
        // Finalization is unset first so the test can see the handoff set it.
        var invoice = app.Seed(data => ServiceTests.SeedInvoice(data).Invoice.IsFinalized = false).Documents[0];
        var client = await app.SignedInClient();

        var response = await Post(client, "MailClient", invoice.Id);

        // The mailto link uses the seeded customer address, and the space in the subject is
        // URL-encoded as %20.
        Assert.StartsWith("mailto:kunde@example.test?subject=Rechnung%20RE-1001", response.Headers.Location!.OriginalString);
        Assert.True(Find(app, "Rechnung").IsFinalized);
    }

    [Fact]
    public async Task Email_sends_the_document_with_its_pdf_through_smtp_and_logs_it()
    {
        using var app = new TestApp();
        // A netDumbster server on a free local port receives the mail; security mode None keeps
        // the connection plain SMTP.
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

        // The posted recipientEmail is used as the address instead of the customer's.
        await Post(client, "EmailDocument", invoice.Id, ("recipientEmail", "einkauf@example.test"));

        var message = Assert.Single(smtp.ReceivedEmail);
        Assert.Equal("einkauf@example.test", message.ToAddresses.Single().Address);
        Assert.Contains("Rechnung RE-1001", message.Headers["Subject"]);
        // The raw message data must contain a MIME part typed as PDF.
        Assert.Contains("Content-Type: application/pdf", message.Data);
        Assert.Contains(Find(app, "Rechnung").ActionLog, x => x.Action.StartsWith("Per E-Mail an einkauf@example.test"));
    }

    [Fact]
    public async Task Cancel_marks_the_invoice_and_adds_a_cancellation_invoice()
    {
        using var app = new TestApp();
        var invoice = app.Seed(data => ServiceTests.SeedInvoice(data)).Documents[0];
        var client = await app.SignedInClient();

        await Post(client, "Cancel", invoice.Id, ("note", "Manuell storniert"));

        Assert.Equal("Storniert", Find(app, "Rechnung").Status);
        var cancellation = Find(app, "Stornorechnung");
        Assert.Equal(invoice.Id, cancellation.SourceDocumentId);
        // The cancellation invoice repeats the positions with negative quantities and points back
        // to the invoice.
        Assert.All(cancellation.Items, x => Assert.True(x.Quantity < 0));
    }

    [Fact]
    public async Task Cancelled_invoice_refuses_reminder_payment_confirmation_return_slip_and_a_second_cancel()
    {
        using var app = new TestApp();
        // The invoice is seeded as cancelled. All four actions below are refused, so only that one
        // document remains.
        var invoice = app.Seed(data => ServiceTests.SeedInvoice(data).Invoice.Status = "Storniert").Documents[0];
        var client = await app.SignedInClient();

        // allowBeforeDue is true so the due date cannot be why the reminder is refused; only the
        // cancelled state can be.
        await Post(client, "CreateReminder", invoice.Id, ("reminderType", "Zahlungserinnerung"), ("allowBeforeDue", "true"));
        await Post(client, "CreatePaymentConfirmation", invoice.Id);
        await Post(client, "CreateReturnForm", invoice.Id);
        await Post(client, "Cancel", invoice.Id);

        Assert.Single(app.Store.Load().Documents);
    }

    [Fact]
    public async Task Clone_makes_one_delivery_note_from_an_offer()
    {
        using var app = new TestApp();
        // Documents[1] is the offer added after the seeded invoice.
        var offer = app.Seed(data => data.Documents.Add(Offer(ServiceTests.SeedInvoice(data).Customer))).Documents[1];
        var client = await app.SignedInClient();

        var first = await Post(client, "Clone", offer.Id, ("targetType", "Lieferschein"));
        // The second clone to the same target type creates nothing, and Find below fails if a
        // second delivery note appears.
        await Post(client, "Clone", offer.Id, ("targetType", "Lieferschein"));

        var deliveryNote = Find(app, "Lieferschein");
        Assert.Equal(offer.Id, deliveryNote.SourceDocumentId);
        Assert.Equal("Planung", Assert.Single(deliveryNote.Items).Text);
        Assert.Contains($"selected={deliveryNote.Id}", first.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Clone_is_refused_for_a_tenant_the_employee_does_not_work_in()
    {
        using var app = new TestApp();
        var offer = app.Seed(data =>
        {
            var own = new Tenant { Name = "Eigene" };
            var other = new Tenant { Name = "Andere" };
            data.Tenants.AddRange([own, other]);
            // The employee with user name admin works only in the own tenant, while the offer is
            // placed in the other one.
            data.Employees.Add(new Employee { Id = Guid.Parse("6f1c1a52-3c1e-4d8f-9a59-2f4f5b0c7a11"), Name = "Administrator", UserName = "admin", TenantId = own.Id });
            var document = Offer(ServiceTests.SeedInvoice(data).Customer);
            document.TenantId = other.Id;
            data.Documents.Add(document);
        }).Documents[1];
        var client = await app.SignedInClient();

        var response = await Post(client, "Clone", offer.Id, ("targetType", "Rechnung"));
        var page = await client.GetStringAsync(response.Headers.Location!.OriginalString);

        // Still only the seeded invoice and the offer, so the refused clone added nothing.
        Assert.Equal(2, app.Store.Load().Documents.Count);
        Assert.Contains("Keine Berechtigung", page);
    }

    [Fact]
    public async Task Use_as_template_prepares_a_new_document_with_the_same_positions()
    {
        using var app = new TestApp();
        var offer = app.Seed(data =>
        {
            // Use as template only works with this feature switch on.
            data.AdvancedFeatures.DuplicateDocumentFromExistingEnabled = true;
            data.Documents.Add(Offer(ServiceTests.SeedInvoice(data).Customer));
        }).Documents[1];
        var client = await app.SignedInClient();

        await Post(client, "UseAsTemplate", offer.Id);

        // The copy is found through CopiedFromDocumentId and keeps the offer's type and positions.
        var copy = Assert.Single(app.Store.Load().Documents, x => x.CopiedFromDocumentId == offer.Id);
        Assert.Equal("Angebot", copy.Type);
        Assert.Equal("Planung", Assert.Single(copy.Items).Text);
    }

    [Fact]
    public async Task Reminder_before_the_due_date_is_made_only_when_confirmed()
    {
        using var app = new TestApp();
        // The due date is a week ahead, so any reminder now comes before it.
        var invoice = app.Seed(data => ServiceTests.SeedInvoice(data).Invoice.DueDate = DateOnly.FromDateTime(DateTime.Today.AddDays(7))).Documents[0];
        var client = await app.SignedInClient();

        // Without confirmation the handler redirects to a page that asks for it and creates
        // nothing; MahnStufe is 1 afterwards, not 2.
        var refused = await Post(client, "CreateReminder", invoice.Id, ("reminderType", "Zahlungserinnerung"), ("allowBeforeDue", "false"));
        var warning = await client.GetStringAsync(refused.Headers.Location!.OriginalString);
        await Post(client, "CreateReminder", invoice.Id, ("reminderType", "Zahlungserinnerung"), ("allowBeforeDue", "true"));

        Assert.Contains("Trotzdem eine Zahlungserinnerung erstellen?", warning);
        Assert.Equal(148.70m, Assert.Single(Find(app, "Zahlungserinnerung").Items).NetPrice);
        Assert.Equal(1, Find(app, "Rechnung").MahnStufe);
    }

    [Fact]
    public async Task Payment_confirmation_confirms_the_latest_payment()
    {
        using var app = new TestApp();
        var invoice = app.Seed(data => ServiceTests.SeedInvoice(data)).Documents[0];
        var client = await app.SignedInClient();

        await Post(client, "CreatePaymentConfirmation", invoice.Id);

        var confirmation = Find(app, "Zahlungsbestätigung");
        Assert.Equal(invoice.Id, confirmation.SourceDocumentId);
        Assert.Equal(100m, Assert.Single(confirmation.Items).NetPrice);
    }

    [Fact]
    public async Task Return_slip_takes_the_invoice_positions()
    {
        using var app = new TestApp();
        var invoice = app.Seed(data => ServiceTests.SeedInvoice(data)).Documents[0];
        var client = await app.SignedInClient();

        await Post(client, "CreateReturnForm", invoice.Id);

        var slip = Find(app, "Retourenschein");
        Assert.Equal(invoice.Id, slip.SourceDocumentId);
        Assert.Equal(["Beratung", "Buch"], slip.Items.Select(x => x.Text));
    }

    [Fact]
    public async Task Delete_removes_an_offer_but_refuses_an_invoice()
    {
        using var app = new TestApp();
        var seeded = app.Seed(data => data.Documents.Add(Offer(ServiceTests.SeedInvoice(data).Customer)));
        var client = await app.SignedInClient();

        await Post(client, "Delete", seeded.Documents[1].Id);
        await Post(client, "Delete", seeded.Documents[0].Id);

        // The offer is deleted and the invoice refused, so only RE-1001 remains.
        Assert.Equal("RE-1001", Assert.Single(app.Store.Load().Documents).Number);
    }

    [Fact]
    public async Task Customer_and_project_links_open_that_customer_in_its_tenant_and_that_project()
    {
        using var app = new TestApp();
        Document invoice = null!;
        var project = new Project { Name = "Umbau Halle" };
        app.Seed(data =>
        {
            var tenant = new Tenant { Name = "Nord" };
            (var customer, invoice) = ServiceTests.SeedInvoice(data);
            // The customer and the invoice share a new tenant, so customer links must open that
            // customer in this tenant.
            customer.TenantId = invoice.TenantId = tenant.Id;
            invoice.ProjectId = project.Id;
            data.Tenants.Add(tenant);
            data.Projects.Add(project);
        });
        var client = await app.SignedInClient();

        var page = await client.GetStringAsync($"/Documents?selected={invoice.Id}&customerId={invoice.CustomerId}");
        // Collects the href and text of each customer or project link in the detail panel,
        // decoding entity-encoded query strings.
        var links = System.Text.RegularExpressions.Regex.Matches(page, "<a [^>]*href=\"([^\"]*)\"[^>]*>(Kunde AG|Kunde öffnen|Kunde bearbeiten|Zurück zum Kunden|Projekt: Umbau Halle)</a>")
            .Select(x => (Href: WebUtility.HtmlDecode(x.Groups[1].Value), Text: x.Groups[2].Value)).ToList();

        Assert.Contains(links, x => x.Text == "Kunde bearbeiten");
        // Every customer link, whatever its text, must land on the customer edit page.
        foreach (var link in links.Where(x => !x.Text.StartsWith("Projekt")))
            Assert.Contains("<h2>Kunde bearbeiten</h2>", await client.GetStringAsync(link.Href));
        Assert.Contains("Umbau Halle", await client.GetStringAsync(Assert.Single(links, x => x.Text.StartsWith("Projekt")).Href));
    }

    [Fact]
    public async Task Preview_link_shows_the_document_as_its_archive_html()
    {
        using var app = new TestApp();
        var invoice = app.Seed(data => ServiceTests.SeedInvoice(data)).Documents[0];
        var client = await app.SignedInClient();

        var list = await client.GetStringAsync($"/Documents?selected={invoice.Id}");
        // Selects the preview link by its button class and the data-preview-dialog attribute that
        // follows the href.
        var link = System.Text.RegularExpressions.Regex.Match(list, "btn-outline-secondary\" href=\"([^\"]+)\" data-preview-dialog").Groups[1].Value;
        var preview = await client.GetStringAsync(link);

        Assert.Contains("<h1>Rechnung RE-1001</h1>", preview);
    }

    [Fact]
    public async Task Archive_leads_to_the_customer_archive_where_the_file_opens()
    {
        using var app = new TestApp();
        var invoice = app.Seed(data => ServiceTests.SeedInvoice(data)).Documents[0];
        var client = await app.SignedInClient();

        // Without a returnUrl, Archive redirects to the customer archive of the document's
        // customer.
        var response = await TestApp.PostFormAsync(client, "/Documents?handler=Archive", new() { ["documentId"] = invoice.Id.ToString() }, "/Documents");
        var archive = await client.GetStringAsync(response.Headers.Location!.OriginalString);
        var file = Path.GetFileName(Find(app, "Rechnung").ArchiveEntries.Single().FilePath);
        // The entry just archived is labelled with its file name and (neu abgelegt); its link
        // opens the stored HTML.
        var link = System.Text.RegularExpressions.Regex.Match(archive, "href=\"([^\"]+)\"[^>]*>" + file + " \\(neu abgelegt\\)").Groups[1].Value;

        Assert.StartsWith($"/CustomerArchive/{invoice.CustomerId}", response.Headers.Location.OriginalString);
        Assert.Contains("<h1>Rechnung RE-1001</h1>", await client.GetStringAsync(System.Net.WebUtility.HtmlDecode(link)));
    }

    [Fact]
    public async Task Pdf_archive_message_shows_on_the_customer_archive_and_not_again_on_Documents()
    {
        using var app = new TestApp();
        var invoice = app.Seed(data => ServiceTests.SeedInvoice(data)).Documents[0];
        var client = await app.SignedInClient();

        // The empty returnUrl overrides Post's default, so the redirect goes to the customer
        // archive. The archive message is shown there once and not on the next Documents page.
        var response = await Post(client, "ArchivePdf", invoice.Id, ("returnUrl", ""));
        var archive = await client.GetStringAsync(response.Headers.Location!.OriginalString);
        var file = Path.GetFileName(Find(app, "Rechnung").ArchiveEntries.Single().FilePath);
        var link = System.Text.RegularExpressions.Regex.Match(archive, "href=\"([^\"]+)\"[^>]*>" + file + " \\(neu abgelegt\\)").Groups[1].Value;

        Assert.Contains($"<div class=\"alert\" role=\"status\">PDF-Ablage aktualisiert: {file}</div>", archive);
        Assert.StartsWith("%PDF-", await client.GetStringAsync(System.Net.WebUtility.HtmlDecode(link)));
        Assert.DoesNotContain("PDF-Ablage aktualisiert", await client.GetStringAsync("/Documents"));
    }
}
