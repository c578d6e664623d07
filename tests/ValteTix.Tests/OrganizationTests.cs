/*
 * Exercises the Organization page: bulk changes to articles, customers, suppliers and documents,
 * plus creating and editing tenants, location types, machine types, locations and machines. Each
 * test seeds a fresh TestApp, signs in, posts form fields to a named handler and then reloads the
 * store to compare the affected fields, often as a single tuple. Bulk handlers take either
 * "selected", which uses the ticked ids, or "filter", which uses the filter fields posted with the
 * form, and they are expected to stay within the active or chosen tenant. A further test checks
 * that a user without the admin role is sent to the login page and nothing changes.
 */
using System.Net;
using ValteTix.Models;

namespace ValteTix.Tests;

public class OrganizationTests
{
    /// <summary>
    /// Posts to the handler given in the query, with /Organization passed as the page path for
    /// TestApp.PostFormAsync.
    /// </summary>
    private static Task<HttpResponseMessage> Post(HttpClient client, string handler, Dictionary<string, string> fields)
        => TestApp.PostFormAsync(client, "/Organization?handler=" + handler, fields, "/Organization");

    [Fact]
    public async Task Ticked_articles_of_the_active_tenant_get_price_vat_category_and_move_foreign_ids_are_ignored()
    {
        using var app = new TestApp();
        Tenant own = new() { Name = "Eigen" }, other = new() { Name = "Andere" };
        Article mine = new() { TenantId = own.Id, Number = "A-1", Name = "Hammer", NetPrice = 10m, GrossPrice = 11.9m, Category = "Alt" };
        Article foreign = new() { TenantId = other.Id, Number = "B-1", Name = "Fremd", NetPrice = 10m };
        // The own tenant is made active, so the foreign article belongs to a tenant that is not
        // the active one.
        app.Seed(data => { data.Tenants.AddRange([own, other]); data.ActiveTenantId = own.Id; data.Articles.AddRange([mine, foreign]); });
        var client = await app.SignedInClient();

        Assert.Contains("Hammer", await client.GetStringAsync("/Organization"));
        // One post ticks only the own article and at the same time raises its net price by 10
        // percent, sets VAT to 7, replaces the category, archives it and moves it to the other
        // tenant.
        await Post(client, "ApplyArticles", new()
        {
            ["selectionMode"] = "selected", ["selectedArticleIds"] = mine.Id.ToString(), ["pricePercent"] = "10", ["priceTarget"] = "net",
            ["vatMode"] = "set", ["vatRate"] = "7", ["categoryMode"] = "replace", ["newCategory"] = "Werkzeug", ["activeMode"] = "archive",
            ["tenantTransferMode"] = "move", ["targetTenantId"] = other.Id.ToString()
        });
        // This id belongs to an article of a tenant that is not active; the assertions below
        // expect the archive request to leave it unchanged.
        await Post(client, "ApplyArticles", new() { ["selectionMode"] = "selected", ["selectedArticleIds"] = foreign.Id.ToString(), ["activeMode"] = "archive" });

        var data = app.Store.Load();
        var changed = data.Articles.Single(x => x.Id == mine.Id);
        // Worked numbers: net 10 plus 10 percent gives 11, and gross is worked out from the new
        // net at the new rate, 11 × 1.07 = 11.77, rather than scaling the old 11.9. Archiving
        // clears Active, and the move changes TenantId.
        Assert.Equal((11m, 11.77m, 7m, "Werkzeug", false, other.Id), (changed.NetPrice, changed.GrossPrice, changed.VatRate, changed.Category, changed.Active, changed.TenantId));
        Assert.True(data.Articles.Single(x => x.Id == foreign.Id).Active);
    }

    [Fact]
    public async Task Ticked_customer_gets_archive_note_country_capped_payment_terms_and_a_copy_in_the_target_tenant()
    {
        using var app = new TestApp();
        var target = new Tenant { Name = "Ziel" };
        Customer ticked = new() { Number = 7, Name = "Kunde AG", Notes = "alt" }, untouched = new() { Number = 8, Name = "Andere KG" };
        app.Seed(data => { data.Tenants.Add(target); data.Customers.AddRange([ticked, untouched]); });
        var client = await app.SignedInClient();

        Assert.Contains("Kunde AG", await client.GetStringAsync("/Organization?tab=customers"));
        // A due-days value of 5000 is posted on purpose to check the upper limit, and the customer
        // is also copied to the target tenant.
        await Post(client, "ApplyCustomers", new()
        {
            ["customerArchived"] = "false", ["selectionMode"] = "selected", ["selectedCustomerIds"] = ticked.Id.ToString(), ["archiveMode"] = "archive",
            ["noteMode"] = "append", ["noteText"] = "neu", ["countryMode"] = "set", ["countryText"] = "Österreich",
            ["paymentTermsMode"] = "set", ["paymentDueDays"] = "5000", ["paymentTermsText"] = "", ["tenantTransferMode"] = "copy", ["targetTenantId"] = target.Id.ToString()
        });

        var data = app.Store.Load();
        var changed = data.Customers.Single(x => x.Id == ticked.Id);
        // The note is appended after a newline, and 5000 due days are expected to be capped at
        // 3650.
        Assert.Equal((true, "alt" + Environment.NewLine + "neu", "Österreich", 3650), (changed.IsArchived, changed.Notes, changed.Country, changed.PaymentTermsOverride!.DueDays));
        // With an empty terms text posted, the override is expected to be named after the capped
        // days followed by "Tage netto".
        Assert.Equal("3650 Tage netto", changed.PaymentTermsOverride.Name);
        var copy = data.Customers.Single(x => x.TenantId == target.Id);
        // The copy keeps the name but gets number 9, one past the highest seeded customer number
        // of 8.
        Assert.Equal(("Kunde AG", 9), (copy.Name, copy.Number));
        // The customer that was not ticked stays unarchived, because selection mode "selected"
        // acts only on the posted ids.
        Assert.False(data.Customers.Single(x => x.Id == untouched.Id).IsArchived);
    }

    [Fact]
    public async Task Suppliers_of_the_whole_filter_get_country_and_note_and_move()
    {
        using var app = new TestApp();
        var target = new Tenant { Name = "Ziel" };
        Supplier kiel = new() { Name = "Nordholz", City = "Kiel" }, bremen = new() { Name = "Hansa", City = "Bremen" };
        app.Seed(data => { data.Tenants.Add(target); data.Suppliers.AddRange([kiel, bremen]); });
        var client = await app.SignedInClient();

        // Filter mode sends no ids; every supplier that matches the posted supplierCity of Kiel is
        // changed, which here is only the first supplier.
        await Post(client, "ApplySuppliers", new()
        {
            ["supplierCity"] = "Kiel", ["selectionMode"] = "filter", ["countryMode"] = "set", ["countryText"] = "Dänemark",
            ["noteMode"] = "append", ["noteText"] = "Rahmenvertrag", ["tenantTransferMode"] = "move", ["targetTenantId"] = target.Id.ToString()
        });

        var data = app.Store.Load();
        var moved = data.Suppliers.Single(x => x.Id == kiel.Id);
        Assert.Equal(("Dänemark", "Rahmenvertrag", target.Id), (moved.Country, moved.Notes, moved.TenantId));
        // The Bremen supplier does not match the filter, so it keeps the country "Deutschland",
        // which is never set in the seed, and stays without a tenant.
        Assert.Equal(("Deutschland", (Guid?)null), (data.Suppliers.Single(x => x.Id == bremen.Id).Country, data.Suppliers.Single(x => x.Id == bremen.Id).TenantId));
    }

    [Fact]
    public async Task Bulk_change_made_on_a_chosen_tenants_page_stays_with_that_tenant()
    {
        using var app = new TestApp();
        Tenant north = new() { Name = "Nord" }, south = new() { Name = "Sued" };
        // Both suppliers are in Kiel, so the city filter alone would match both of them.
        Supplier own = new() { Name = "Nordholz", City = "Kiel", TenantId = north.Id }, foreign = new() { Name = "Suedholz", City = "Kiel", TenantId = south.Id };
        app.Seed(data => { data.Tenants.AddRange([north, south]); data.Suppliers.AddRange([own, foreign]); });
        var client = await app.SignedInClient();

        // The page path passed here carries tenantId of the northern tenant, and the assertions
        // expect the filter to reach only that tenant's supplier.
        await TestApp.PostFormAsync(client, "/Organization?handler=ApplySuppliers", new()
        {
            ["supplierCity"] = "Kiel", ["selectionMode"] = "filter", ["countryMode"] = "set", ["countryText"] = "Dänemark"
        }, $"/Organization?tab=suppliers&tenantId={north.Id}&supplierCity=Kiel");

        var data = app.Store.Load();
        Assert.Equal(("Dänemark", "Deutschland"), (data.Suppliers.Single(x => x.Id == own.Id).Country, data.Suppliers.Single(x => x.Id == foreign.Id).Country));
    }

    [Fact]
    public async Task Reminder_batch_creates_the_reminder_for_the_ticked_overdue_invoice_and_records_the_run()
    {
        using var app = new TestApp();
        Document invoice = null!;
        // A due date ten days in the past makes the seeded invoice overdue and so eligible for a
        // reminder.
        app.Seed(data => { invoice = ServiceTests.SeedInvoice(data).Invoice; invoice.DueDate = DateOnly.FromDateTime(DateTime.Today).AddDays(-10); });
        var client = await app.SignedInClient();

        Assert.Contains("RE-1001", await client.GetStringAsync("/Organization?tab=documents"));
        var response = await Post(client, "ApplyDocuments", new() { ["selectionMode"] = "selected", ["selectedDocumentIds"] = invoice.Id.ToString(), ["reminderType"] = "Mahnung 1" });

        var data = app.Store.Load();
        var run = Assert.Single(data.BatchRuns);
        var reminder = data.Documents.Single(x => x.SourceDocumentId == invoice.Id);
        // After a "Mahnung 1" the reminder document has that type and the source invoice is
        // expected at reminder level 2.
        Assert.Equal(("Mahnung 1", 2), (reminder.Type, data.Documents.Single(x => x.Id == invoice.Id).MahnStufe));
        // The batch run records the ticked invoice, and its single item points at the reminder
        // document that was created.
        Assert.Equal([invoice.Id], run.DocumentIds);
        Assert.Equal(reminder.Id, Assert.Single(run.Items).ResultDocumentId);
        // Follows the redirect target and expects the result page to list the reminder type with
        // its number.
        Assert.Contains("Mahnung 1 " + reminder.Number, await client.GetStringAsync(response.Headers.Location!.OriginalString));
    }

    [Fact]
    public async Task Bulk_change_by_a_user_without_the_admin_role_is_refused()
    {
        // Configures a second user, "clerk", whose only role is "Einstellungen", so the requests
        // come from someone without the admin role.
        using var app = new TestApp("Json", ("Auth:Users:1:UserName", "clerk"), ("Auth:Users:1:Password", "pw"),
            ("Auth:Users:1:EmployeeId", Guid.NewGuid().ToString()), ("Auth:Users:1:Roles:0", "Einstellungen"));
        var article = new Article { Name = "Hammer" };
        app.Seed(data => data.Articles.Add(article));
        var client = await app.SignedInClient("clerk", "pw");

        // Filter mode with no filter fields would match the seeded article if the request were
        // allowed.
        var response = await Post(client, "ApplyArticles", new() { ["selectionMode"] = "filter", ["activeMode"] = "archive" });

        // The refusal takes the form of a redirect to the login page, and the article stays
        // active.
        Assert.Contains("/Login", response.Headers.Location!.OriginalString);
        Assert.True(app.Store.Load().Articles.Single().Active);
    }

    [Fact]
    public async Task Tenant_is_created_then_opened_and_edited()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();

        // An empty id creates a new tenant instead of editing one.
        await Post(client, "Tenant", new() { ["id"] = "", ["name"] = "Alpha GmbH", ["shortName"] = "ALP", ["status"] = "active", ["country"] = "Deutschland" });
        var tenant = Assert.Single(app.Store.Load().Tenants);
        // The OpenTenantEdit handler answers a GET with a form filled in from the stored tenant.
        var form = await client.GetStringAsync($"/Organization?handler=OpenTenantEdit&id={tenant.Id}");
        // The same id is posted again, so this edits the tenant; shortName is left out of this
        // post.
        await Post(client, "Tenant", new() { ["id"] = tenant.Id.ToString(), ["name"] = "Alpha Holding", ["status"] = "inactive", ["city"] = "Köln" });

        Assert.Contains($"name=\"id\" value=\"{tenant.Id}\"", form);
        Assert.Contains("value=\"ALP\"", form);
        var edited = Assert.Single(app.Store.Load().Tenants);
        // The tenant is expected to have number "001", which comes from creation, and only one
        // tenant exists, so the edit did not add a second one.
        Assert.Equal(("001", "Alpha Holding", "inactive", "Köln"), (edited.Number, edited.Name, edited.Status, edited.City));
    }

    [Fact]
    public async Task Location_and_machine_types_are_added_and_renamed()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();

        await Post(client, "LocationType", new() { ["name"] = "Spulenkasten" });
        await Post(client, "MachineType", new() { ["name"] = "CNC" });
        var data = app.Store.Load();
        // The ids come from the data loaded after the two adds, because the type objects are
        // created by the server.
        await Post(client, "RenameLocationType", new() { ["id"] = data.LocationTypes.Single().Id.ToString(), ["name"] = "Verteiler" });
        await Post(client, "RenameMachineType", new() { ["id"] = data.MachineTypes.Single().Id.ToString(), ["name"] = "Fräse" });

        data = app.Store.Load();
        Assert.Equal(("Verteiler", "Fräse"), (data.LocationTypes.Single().Name, data.MachineTypes.Single().Name));
    }

    [Fact]
    public async Task Location_with_document_and_machine_at_it_are_created()
    {
        using var app = new TestApp();
        var type = new LocationType { Name = "Halle" };
        app.Seed(data => data.LocationTypes.Add(type));
        var client = await app.SignedInClient();

        var page = await client.GetStringAsync("/Organization");
        // The location form carries a file upload, so it is sent as multipart and the antiforgery
        // token is added by hand as a form field.
        var form = new MultipartFormDataContent
        {
            { new StringContent(TestApp.Token(page)), "__RequestVerificationToken" }, { new StringContent("Halle 1"), "name" },
            { new StringContent(type.Id.ToString()), "locationTypeId" }, { new StringContent("aktiv"), "status" },
            { new ByteArrayContent("Plan"u8.ToArray()), "document", "plan.txt" }
        };
        await client.PostAsync("/Organization?handler=Location", form);
        var location = Assert.Single(app.Store.Load().Locations);
        await Post(client, "Machine", new() { ["name"] = "Presse 7", ["locationId"] = location.Id.ToString(), ["buildYear"] = "2019" });

        var machine = Assert.Single(app.Store.Load().Machines);
        // The uploaded bytes are stored in a file at DocumentPath, which reads back as "Plan".
        Assert.Equal((type.Id, "aktiv", "Plan"), (location.LocationTypeId, location.Status, File.ReadAllText(location.DocumentPath)));
        // The machine is linked to the location created above, and the build year is kept as the
        // posted string.
        Assert.Equal((location.Id, "2019"), (machine.LocationId, machine.BuildYear));
        Assert.Contains("Presse 7", await client.GetStringAsync("/Organization"));
    }
}
