/*
 * Tests the customer pages through a signed-in TestApp client: searching within a tenant, creating
 * and editing customers with revisions, numbering, communications, the purchase history with
 * repeat purchases and payment confirmations, restoring revisions, and photo handling with its
 * tenant and path checks. Post sends every form with the tenantId both in the handler URL and in
 * the page it was read from; PostFiles builds the photo upload as multipart by hand. SeedCustomer
 * makes a fresh tenant for each customer, so two calls give two tenants. Most tests reload the
 * store after each post to capture the state between steps.
 */
using System.Net;
using ValteTix.Models;
using ValteTix.Services;

namespace ValteTix.Tests;

public class CustomersTests
{
    /// <summary>
    /// Every call adds a new tenant, so customers from separate calls never share a tenant.
    /// </summary>
    private static Customer SeedCustomer(EvtetecData data, string lastName = "Mueller")
    {
        var tenant = new Tenant { Number = "M1", Name = "Alpha GmbH" };
        var customer = new Customer { TenantId = tenant.Id, FirstName = "Erika", LastName = lastName, Name = "Erika " + lastName, City = "Berlin" };
        data.Tenants.Add(tenant);
        data.Customers.Add(customer);
        return customer;
    }

    /// <summary>
    /// The tenantId goes both into the handler URL and into the page the form is read from.
    /// </summary>
    private static Task<HttpResponseMessage> Post(HttpClient client, Guid? tenantId, string handler, Dictionary<string, string> fields)
        => TestApp.PostFormAsync(client, $"/Customers?handler={handler}&tenantId={tenantId}", fields, $"/Customers?tenantId={tenantId}");

    /// <summary>
    /// The token is read from the tenant's customer list. Each file is three bytes, and fileName
    /// gives the base name for the stored photos.
    /// </summary>
    private static async Task<HttpResponseMessage> PostFiles(HttpClient client, Guid tenantId, Customer customer, params string[] fileNames)
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent(TestApp.Token(await client.GetStringAsync($"/Customers?tenantId={tenantId}"))), "__RequestVerificationToken" },
            { new StringContent(customer.Id.ToString()), "customerId" },
            { new StringContent("Kunde_1"), "fileName" }
        };
        foreach (var name in fileNames) form.Add(new ByteArrayContent([1, 2, 3]), "files", name);
        return await client.PostAsync($"/Customers?handler=AddPhoto&tenantId={tenantId}", form);
    }

    [Fact]
    public async Task Tenant_list_counts_customers_and_search_keeps_to_the_picked_tenant()
    {
        using var app = new TestApp();
        // Assigned inside the seed callback and read after Seed returns.
        Customer customer = null!;
        app.Seed(data =>
        {
            customer = SeedCustomer(data);
            data.Customers.Add(new Customer { TenantId = customer.TenantId, FirstName = "Hans", LastName = "Schmidt" });
            // The second matching customer lies in another tenant, so the search must not show it.
            SeedCustomer(data, "Muellerin");
        });
        var client = await app.SignedInClient();

        var html = await client.GetStringAsync($"/Customers?tenantId={customer.TenantId}&search=muell");

        // The picked tenant has two customers, Mueller and Schmidt; the lower-case search muell
        // still finds Mueller.
        Assert.Contains("<span class=\"badge gold\">2</span>", html);
        Assert.Contains("Mueller Erika", html);
        Assert.DoesNotContain("Schmidt", html);
        Assert.DoesNotContain("Muellerin", html);
    }

    [Fact]
    public async Task Customer_is_created_edited_and_deleted()
    {
        using var app = new TestApp();
        // Seed returns the seeded data, so the new tenant's Id can be read directly.
        var tenantId = app.Seed(data => data.Tenants.Add(new Tenant { Name = "Alpha GmbH" })).Tenants[0].Id;
        var client = await app.SignedInClient();
        var fields = new Dictionary<string, string>
        {
            ["tenantId"] = tenantId.ToString(), ["firstName"] = "Erika", ["lastName"] = "Mueller", ["email"] = "erika@example.test",
            ["address"] = "Weg 1", ["postalCode"] = "10115", ["city"] = "Berlin"
        };

        // Each post gets a copy of the fields, so the edit's overrides do not leak into the first
        // post.
        await Post(client, tenantId, "SaveCustomer", new(fields));
        var created = app.Store.Load().Customers.Single();
        await Post(client, tenantId, "SaveCustomer", new(fields) { ["customerId"] = created.Id.ToString(), ["lastName"] = "Schmidt" });
        var edited = app.Store.Load();
        await Post(client, tenantId, "DeleteCustomer", new() { ["customerId"] = created.Id.ToString() });

        // The full name joins first and last name; address and postalCode land in Street and Zip.
        Assert.Equal(("Erika Mueller", "Weg 1", "10115", tenantId), (created.Name, created.Street, created.Zip, created.TenantId));
        Assert.Equal("Schmidt", edited.Customers.Single().LastName);
        // Creating and editing each add a revision. The snapshot is loaded before the delete, so
        // it shows only these two.
        Assert.Equal(["Kunde angelegt", "Stammdaten geändert"], edited.CustomerRevisions.Select(x => x.Summary));
        Assert.Empty(app.Store.Load().Customers);
    }

    [Fact]
    public async Task New_customers_get_the_next_numbers_of_the_data_set()
    {
        using var app = new TestApp();
        // One existing customer with Number 41; the two new ones must continue with 42 and 43.
        var tenantId = app.Seed(data => { data.Tenants.Add(new Tenant { Name = "Alpha GmbH" }); data.Customers.Add(new Customer { Number = 41, Name = "Alt" }); }).Tenants[0].Id;
        var client = await app.SignedInClient();

        foreach (var lastName in new[] { "Mueller", "Schmidt" })
            await Post(client, tenantId, "SaveCustomer", new() { ["tenantId"] = tenantId.ToString(), ["firstName"] = "Erika", ["lastName"] = lastName });

        Assert.Equal([41, 42, 43], app.Store.Load().Customers.Select(x => x.Number));
    }

    [Fact]
    public async Task Communication_entry_is_added_marked_done_and_deleted()
    {
        using var app = new TestApp();
        Customer customer = null!;
        app.Seed(data => customer = SeedCustomer(data));
        var client = await app.SignedInClient();
        var id = customer.Id.ToString();

        // The at value uses the date-time-local form without seconds.
        await Post(client, customer.TenantId, "AddCommunication", new() { ["customerId"] = id, ["kind"] = "SMS", ["status"] = "Gesendet", ["at"] = "2026-03-01T10:30", ["note"] = "Termin" });
        var entry = app.Store.Load().Customers.Single().Communications.Single();
        var done = await Post(client, customer.TenantId, "StatusCommunication", new() { ["customerId"] = id, ["communicationId"] = entry.Id.ToString(), ["isDone"] = "true", ["communicationKind"] = "SMS" });
        var isDone = app.Store.Load().Customers.Single().Communications.Single().IsDone;
        await Post(client, customer.TenantId, "DeleteCommunication", new() { ["customerId"] = id, ["communicationId"] = entry.Id.ToString() });

        Assert.Equal(("SMS", "Gesendet", "Termin", new DateTime(2026, 3, 1, 10, 30, 0)), (entry.Kind, entry.Status, entry.Note, entry.At));
        Assert.True(isDone);
        // The redirect keeps the communication kind filter of the page.
        Assert.Contains("communicationKind=SMS", done.Headers.Location!.OriginalString);
        Assert.Empty(app.Store.Load().Customers.Single().Communications);
    }

    [Fact]
    public async Task Purchase_history_shows_the_offer_and_a_repeat_purchase_copies_the_positions()
    {
        using var app = new TestApp();
        Document invoice = null!;
        app.Seed(data =>
        {
            (var customer, invoice) = ServiceTests.SeedInvoice(data);
            // The invoice and its customer are moved into SeedCustomer's tenant so the tenant's
            // customer page shows them.
            customer.TenantId = invoice.TenantId = SeedCustomer(data).TenantId;
            var offer = new Document { Type = "Angebot", Number = "AN-1", CustomerId = customer.Id, TenantId = invoice.TenantId, Items = { new DocumentItem { NetPrice = 50m, VatRate = 0 } } };
            // The invoice names the offer as its source, which puts the offer's 50 into the
            // history; at a rate of 0 net equals gross.
            invoice.SourceDocumentId = offer.Id;
            data.Documents.Add(offer);
        });
        var client = await app.SignedInClient();

        var html = await client.GetStringAsync($"/Customers?tenantId={invoice.TenantId}&edit={invoice.CustomerId}");
        await Post(client, invoice.TenantId, "RepeatPurchase", new() { ["documentId"] = invoice.Id.ToString(), ["customerId"] = invoice.CustomerId.ToString() });

        Assert.Contains($"Angebot {50m:0.00} €</span>", html);
        Assert.Contains($"Bezahlt {100m:0.00} €</span>", html);
        var copy = app.Store.Load().Documents.Single(x => x.CopiedFromDocumentId == invoice.Id);
        // The copy is a new draft invoice numbered with the current year and the first sequence
        // number.
        Assert.Equal(("Rechnung", "Entwurf", $"RE-{DateTime.Today.Year}-0001"), (copy.Type, copy.Status, copy.Number));
        Assert.Equal(invoice.Items.Select(x => (x.Text, x.NetPrice)), copy.Items.Select(x => (x.Text, x.NetPrice)));
        // The copied items carry new Ids, so no item is shared with the original.
        Assert.DoesNotContain(copy.Items, x => invoice.Items.Any(i => i.Id == x.Id));
    }

    [Fact]
    public async Task Payment_confirmation_confirms_the_latest_payment_and_returns_only_to_a_local_url()
    {
        using var app = new TestApp();
        Document invoice = null!;
        app.Seed(data =>
        {
            (_, invoice) = ServiceTests.SeedInvoice(data);
            invoice.TenantId = SeedCustomer(data).TenantId;
            // A second payment of 38.7. The confirmation must take this amount and book it at a
            // VAT rate of 0.
            data.Payments.Add(new Payment { DocumentId = invoice.Id, Date = new DateOnly(2026, 3, 22), Amount = 38.7m });
        });
        var client = await app.SignedInClient();
        var fields = new Dictionary<string, string> { ["documentId"] = invoice.Id.ToString(), ["customerId"] = invoice.CustomerId.ToString(), ["returnUrl"] = "/Customers#documents" };

        var local = await Post(client, invoice.TenantId, "PaymentConfirmation", fields);
        // An absolute return URL is not followed; the redirect falls back to the customer page.
        var outside = await Post(client, invoice.TenantId, "PaymentConfirmation", new(fields) { ["returnUrl"] = "https://example.test/" });

        var confirmation = app.Store.Load().Documents.First(x => x.Type == "Zahlungsbestätigung");
        Assert.Equal((invoice.Id, $"ZB-{DateTime.Today.Year}-0001", 38.7m, 0m), (confirmation.SourceDocumentId, confirmation.Number, confirmation.Items.Single().NetPrice, confirmation.Items.Single().VatRate));
        Assert.Equal("/Customers#documents", local.Headers.Location!.OriginalString);
        Assert.StartsWith("/Customers?", outside.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Earlier_revision_is_restored_and_the_communications_stay()
    {
        using var app = new TestApp();
        Customer customer = null!;
        var data = app.Seed(data =>
        {
            customer = SeedCustomer(data, "Alt");
            // The revision captures the last name Alt; the name change and the communication come
            // after it.
            EvtetecStore.AddCustomerRevision(data, customer, "Kunde angelegt", null, "");
            customer.LastName = "Neu";
            customer.Communications.Add(new CustomerCommunication { Note = "danach" });
        });
        var client = await app.SignedInClient();

        await Post(client, customer.TenantId, "RestoreRevision", new() { ["revisionId"] = data.CustomerRevisions[0].Id.ToString(), ["customerId"] = customer.Id.ToString() });

        var stored = app.Store.Load();
        Assert.Equal("Alt", stored.Customers.Single().LastName);
        Assert.Equal("danach", stored.Customers.Single().Communications.Single().Note);
        // Restoring brings back Alt, keeps the later communication and records a second revision.
        Assert.Equal(2, stored.CustomerRevisions.Count);
    }

    [Fact]
    public async Task Photos_are_added_set_main_moved_and_deleted_with_their_file()
    {
        // Installed storage mode, so photos are written as files below the tenant root.
        using var app = new TestApp("Json", ("Storage:Mode", "Installed"));
        Customer customer = null!;
        app.Seed(data => customer = SeedCustomer(data));
        var tenantId = customer.TenantId!.Value;
        var client = await app.SignedInClient();
        var id = customer.Id.ToString();

        // The html file must be refused. The others get the base name Kunde_1 and a lower-case
        // extension, so b.JPG becomes Kunde_1.jpg.
        await PostFiles(client, tenantId, customer, "a.png", "b.JPG", "c.html");
        var photos = app.Store.Load().Customers.Single().Photos;
        // The second photo becomes the main image and is then moved up one place, to the front of
        // the list.
        await Post(client, tenantId, "SetPhotoMain", new() { ["customerId"] = id, ["imagePath"] = photos[1] });
        await Post(client, tenantId, "MovePhoto", new() { ["customerId"] = id, ["imagePath"] = photos[1], ["direction"] = "-1" });
        var moved = app.Store.Load().Customers.Single();
        // Built from the photo's stored relative path, so the test can check that deleting also
        // removes the file.
        var file = Path.Combine(app.Store.TenantRoot(tenantId), photos[1]);
        var existed = File.Exists(file);
        await Post(client, tenantId, "DeletePhoto", new() { ["customerId"] = id, ["imagePath"] = photos[1] });

        Assert.Equal([$"Kunden/{customer.Id:N}/Kunde_1.png", $"Kunden/{customer.Id:N}/Kunde_1.jpg"], photos);
        Assert.Equal((photos[1], photos[1]), (moved.ImagePath, moved.Photos[0]));
        Assert.True(existed);
        Assert.False(File.Exists(file));
        Assert.Equal([photos[0]], app.Store.Load().Customers.Single().Photos);
    }

    [Fact]
    public async Task Photo_actions_are_refused_to_an_employee_of_another_tenant()
    {
        using var app = new TestApp();
        Customer customer = null!;
        app.Seed(data => (customer = SeedCustomer(data)).Photos.Add("a.png"));
        var client = await app.SignedInClient();
        // After sign-in the only employee is moved to an unknown tenant, so the tenant in the URL
        // is no longer theirs.
        app.Seed(data => data.Employees.Single().TenantId = Guid.NewGuid());

        var response = await Post(client, customer.TenantId, "SetPhotoMain", new() { ["customerId"] = customer.Id.ToString(), ["imagePath"] = "a.png" });

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        // The refused request leaves the main image empty.
        Assert.Equal("", app.Store.Load().Customers.Single().ImagePath);
    }

    [Fact]
    public async Task Deleting_a_photo_leaves_files_outside_the_tenant_folder_alone()
    {
        using var app = new TestApp("Json", ("Storage:Mode", "Installed"));
        var otherTenant = Guid.NewGuid();
        var outside = Path.Combine(app.Store.TenantRoot(otherTenant), "x.png");
        Directory.CreateDirectory(Path.GetDirectoryName(outside)!);
        File.WriteAllText(outside, "x");
        // A photo path that climbs out of this tenant's folder into another tenant's folder.
        var path = $"../{otherTenant}/x.png";
        Customer customer = null!;
        app.Seed(data => (customer = SeedCustomer(data)).Photos.Add(path));
        var client = await app.SignedInClient();

        // A path not in the customer's photo list gets Not Found. The listed escaping path is
        // accepted with a redirect, but its file stays in place.
        var unknown = await Post(client, customer.TenantId, "DeletePhoto", new() { ["customerId"] = customer.Id.ToString(), ["imagePath"] = "../../bratara-data.json" });
        var listed = await Post(client, customer.TenantId, "DeletePhoto", new() { ["customerId"] = customer.Id.ToString(), ["imagePath"] = path });

        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, listed.StatusCode);
        Assert.True(File.Exists(outside));
        Assert.True(File.Exists(Path.Combine(app.DataRoot, "bratara-data.json")));
    }
}
