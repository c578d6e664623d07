/*
 * Integration tests for editing existing documents. The /DocumentEdit link only redirects to a
 * shared editor, which EditorUrl resolves. Saves post Header's fields plus indexed items[n] fields
 * to the Save handler. Tests then check the stored items, totals and dates. The refusal tests
 * check that finalized, cancelled, archived and paid invoices keep their positions. For archived
 * and paid invoices this holds only while LockInvoicesAfterFinalization is on. Documents come from
 * app.Seed, ServiceTests.SeedInvoice or a real create through DocumentCreateTests.Create.
 */
using System.Net;
using System.Text.RegularExpressions;
using ValteTix.Models;
using ValteTix.Services;

namespace ValteTix.Tests;

public class DocumentEditTests
{
    /// <summary>Follows the redirect of /DocumentEdit to the shared editor and returns its URL.</summary>
    private static async Task<string> EditorUrl(HttpClient client, string link)
    {
        // The client does not follow redirects, so the editor's address is read from the Location
        // header.
        var response = await client.GetAsync(link);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return response.Headers.Location!.OriginalString;
    }

    /// <summary>
    /// Fields every save needs. Worked example: from the date 2026-04-01 to the due date 2026-04-30
    /// is 29 days, matching dueDays, and the edit test asserts exactly these three values back.
    /// </summary>
    private static Dictionary<string, string> Header(Document document, Guid customerId) => new()
    {
        ["id"] = document.Id.ToString(), ["returnUrl"] = $"/Documents?selected={document.Id}", ["customerId"] = customerId.ToString(),
        ["date"] = "2026-04-01", ["dueDate"] = "2026-04-30", ["paymentTermsText"] = "30 Tage netto", ["dueDays"] = "29"
    };

    [Fact]
    public async Task Edit_link_on_Documents_opens_the_editor_and_saved_positions_show_on_Documents()
    {
        using var app = new TestApp();
        // Seeds an offer with two items in a customer's name, so the edit link and the editor have
        // existing positions to show.
        var (customer, offer) = (new Customer { Name = "Kunde AG" }, new Document { Type = "Angebot", Number = "AN-7", Status = "Offen" });
        offer.CustomerId = customer.Id;
        offer.Items.AddRange([new DocumentItem { Text = "Beratung", Quantity = 2, NetPrice = 100m }, new DocumentItem { Text = "Buch", NetPrice = 10m, VatRate = 7 }]);
        app.Seed(data => { data.Customers.Add(customer); data.Documents.Add(offer); });
        var client = await app.SignedInClient();

        // The href in the page is HTML-encoded, so query separators appear as entities until
        // HtmlDecode turns them back into a usable URL.
        var link = WebUtility.HtmlDecode(Regex.Match(await client.GetStringAsync($"/Documents?selected={offer.Id}"), "href=\"(/DocumentEdit[^\"]*)\"").Groups[1].Value);
        var editor = await EditorUrl(client, link);
        Assert.Contains("value=\"Beratung\"", await client.GetStringAsync(editor));
        var fields = Header(offer, customer.Id);
        // Items posted with their Id update existing positions; items[2] has no Id and so becomes
        // a new position.
        fields["items[0].Id"] = offer.Items[0].Id.ToString();
        fields["items[0].Text"] = "Beratung vor Ort"; fields["items[0].Quantity"] = "3"; fields["items[0].Unit"] = "Std"; fields["items[0].NetPrice"] = "50.5"; fields["items[0].VatRate"] = "19";
        fields["items[1].Id"] = offer.Items[1].Id.ToString();
        fields["items[1].Text"] = "Buch"; fields["items[1].Quantity"] = "1"; fields["items[1].Unit"] = "Stk"; fields["items[1].NetPrice"] = "10"; fields["items[1].VatRate"] = "7";
        // Item 1 is posted and also listed in removeItemIds, and the assertion below expects the
        // removal to win.
        fields["removeItemIds"] = offer.Items[1].Id.ToString();
        fields["items[2].Text"] = "Anfahrt"; fields["items[2].Quantity"] = "1"; fields["items[2].Unit"] = "Stk"; fields["items[2].NetPrice"] = "30"; fields["items[2].VatRate"] = "7";
        var saved = await TestApp.PostFormAsync(client, "/DocumentEdit?handler=Save", fields, editor);

        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        var document = app.Store.Load().Documents.Single();
        Assert.Equal(["Beratung vor Ort", "Anfahrt"], document.Items.Select(x => x.Text));
        Assert.Equal((new DateOnly(2026, 4, 30), "30 Tage netto", 29), (document.DueDate, document.PaymentTerms.Text, document.PaymentTerms.DueDays));
        // Worked totals: 3 × 50.5 = 151.50 at 19% gives 28.785 tax, and 30 at 7% gives 2.10. The
        // subtotal is 181.50, the tax rounds to 30.89 and the total is 212.39.
        Assert.Equal((181.50m, 30.89m, 212.39m), EvtetecStore.CalculateTotals(document, false));
        var list = await client.GetStringAsync($"/Documents?selected={offer.Id}");
        Assert.Contains("Beratung vor Ort", list);
        Assert.Contains("212,39", list);
        // The removed item is checked in its bold list markup, because the bare word could appear
        // elsewhere on the page.
        Assert.DoesNotContain("<strong>Buch</strong>", list);
    }

    [Fact]
    public async Task Return_form_made_on_Documents_lands_on_its_editor()
    {
        using var app = new TestApp();
        Document invoice = null!;
        // The seeding lambda writes the invoice into the outer variable so the test can use its id
        // after Seed returns.
        app.Seed(data => (_, invoice) = ServiceTests.SeedInvoice(data));
        var client = await app.SignedInClient();

        // Creating a return form redirects to a /DocumentEdit link, which EditorUrl follows one
        // more step to the editor.
        var made = await TestApp.PostFormAsync(client, "/Documents?handler=CreateReturnForm", new() { ["documentId"] = invoice.Id.ToString(), ["returnUrl"] = "/Documents" }, "/Documents");

        Assert.Equal(HttpStatusCode.Redirect, made.StatusCode);
        var page = await client.GetStringAsync(await EditorUrl(client, made.Headers.Location!.OriginalString));
        var returnForm = app.Store.Load().Documents.Single(x => x.Type == "Retourenschein");
        Assert.Contains($"Retourenschein {returnForm.Number} bearbeiten", page);
        Assert.Contains("action=\"/DocumentEdit?handler=Save\"", page);
    }

    [Fact]
    public async Task Finalized_invoice_and_cancelled_document_refuse_editing()
    {
        using var app = new TestApp();
        Document invoice = null!;
        var cancelled = new Document { Type = "Angebot", Number = "AN-9", Status = "Storniert", Items = { new DocumentItem { Text = "Alt" } } };
        // Both locked documents belong to the same customer, so Header gets a valid customerId for
        // each.
        app.Seed(data => { (_, invoice) = ServiceTests.SeedInvoice(data); cancelled.CustomerId = invoice.CustomerId; data.Documents.Add(cancelled); });
        var client = await app.SignedInClient();

        foreach (var (document, state) in new[] { (invoice, "finalisiert"), (cancelled, "storniert") })
        {
            var fields = Header(document, document.CustomerId);
            fields["items[0].Id"] = document.Items[0].Id.ToString();
            fields["items[0].Text"] = "Geändert"; fields["items[0].Quantity"] = "9"; fields["items[0].Unit"] = "Stk"; fields["items[0].NetPrice"] = "1"; fields["items[0].VatRate"] = "19";
            // A refused save still redirects, and the editor reached from there carries the
            // refusal message.
            var refused = await TestApp.PostFormAsync(client, "/DocumentEdit?handler=Save", fields, "/Documents");

            var page = await client.GetStringAsync(await EditorUrl(client, refused.Headers.Location!.OriginalString));
            Assert.Contains($"{document.Number} ist {state} und kann nicht mehr bearbeitet werden.", page);
            // A locked editor renders no save form at all.
            Assert.DoesNotContain("handler=Save", page);
            // The local copy still holds the seeded text, so equality proves the refused save
            // stored nothing.
            Assert.Equal(document.Items[0].Text, app.Store.Load().Documents.Single(x => x.Id == document.Id).Items[0].Text);
        }
    }

    [Fact]
    public async Task Archived_or_paid_invoice_is_locked_while_the_switch_is_on()
    {
        using var app = new TestApp();
        Document archived = null!, paid = null!;
        app.Seed(data =>
        {
            (_, archived) = ServiceTests.SeedInvoice(data, "RE-1");
            (_, paid) = ServiceTests.SeedInvoice(data, "RE-2");
            // Payments are cleared and finalization is unset, so the lock can only come from the
            // archive step and the posted payment below, not from the seed.
            data.Payments.Clear();
            archived.IsFinalized = paid.IsFinalized = false;
        });
        var client = await app.SignedInClient();
        await TestApp.PostFormAsync(client, "/Documents?handler=Archive", new() { ["documentId"] = archived.Id.ToString(), ["returnUrl"] = "/Documents" }, "/Documents");
        await TestApp.PostFormAsync(client, "/Payments?handler=PostPayment", new() { ["DocumentId"] = paid.Id.ToString(), ["Date"] = "2026-04-01", ["Amount"] = "10" }, "/Payments?view=all");
        // Posts a one-item change for the document and returns the first item's text as stored
        // afterwards.
        async Task<string> Save(Document document)
        {
            var fields = Header(document, document.CustomerId);
            fields["items[0].Id"] = document.Items[0].Id.ToString();
            fields["items[0].Text"] = "Geändert"; fields["items[0].Quantity"] = "1"; fields["items[0].Unit"] = "Stk"; fields["items[0].NetPrice"] = "1"; fields["items[0].VatRate"] = "19";
            await TestApp.PostFormAsync(client, "/DocumentEdit?handler=Save", fields, "/Documents");
            return app.Store.Load().Documents.Single(x => x.Id == document.Id).Items[0].Text;
        }

        // Both saves are refused while the lock switch is on; Beratung is the seeded first item.
        Assert.Equal(["Beratung", "Beratung"], [await Save(archived), await Save(paid)]);
        // The record with-expression swaps in settings with the lock off; after that, the same
        // saves go through.
        app.Seed(data => data.TaxCompliance = data.TaxCompliance with { LockInvoicesAfterFinalization = false });
        Assert.Equal(["Geändert", "Geändert"], [await Save(archived), await Save(paid)]);
    }

    [Fact]
    public async Task Invoice_made_on_DocumentCreate_stays_editable_until_its_pdf_is_archived()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();
        // Creates the invoice through the real form rather than a seed, so its state is whatever
        // that form leaves.
        await DocumentCreateTests.Create(client, "rechnung", """{"positions":[{"type":"item","description":"Beratung","quantity":2,"unit":"Std","unit_price":50,"tax_rate":19}]}""");
        var invoice = app.Store.Load().Documents.Single();

        // Anchored on the link text Bearbeiten, so only the edit link matches.
        var link = WebUtility.HtmlDecode(Regex.Match(await client.GetStringAsync($"/Documents?selected={invoice.Id}"), "href=\"(/DocumentEdit[^\"]*)\"[^>]*>Bearbeiten<").Groups[1].Value);
        var editor = await EditorUrl(client, link);
        var fields = Header(invoice, invoice.CustomerId);
        fields["items[0].Id"] = invoice.Items[0].Id.ToString();
        fields["items[0].Text"] = "Beratung vor Ort"; fields["items[0].Quantity"] = "2"; fields["items[0].Unit"] = "Std"; fields["items[0].NetPrice"] = "50"; fields["items[0].VatRate"] = "19";
        await TestApp.PostFormAsync(client, "/DocumentEdit?handler=Save", fields, editor);
        Assert.Equal("Beratung vor Ort", app.Store.Load().Documents.Single().Items[0].Text);

        // Archiving the PDF is the step that finalizes the invoice, and the editor fetched again
        // afterwards refuses editing.
        await TestApp.PostFormAsync(client, "/Documents?handler=ArchivePdf", new() { ["documentId"] = invoice.Id.ToString() }, "/Documents");
        Assert.Contains("finalisiert und kann nicht mehr bearbeitet werden.", await client.GetStringAsync(editor));
    }
}
