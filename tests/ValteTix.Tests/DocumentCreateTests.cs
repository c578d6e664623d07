/*
 * Integration tests for the document create form: each test starts its own TestApp with a
 * signed-in client and posts the form as its page script would. Results are checked from three
 * sides: the data loaded from the store, raw SQLite rows in the document tables, and the rendered
 * pages. Create fills a fixed customer and lets a test override single fields. Rows runs any SQL
 * on a fresh connection, so it also seeds settings tables directly. Because the client stops at
 * redirects, each step reads the next URL from the Location header.
 */
using System.Net;
using System.Text.RegularExpressions;
using ValteTix.Services;

namespace ValteTix.Tests;

public class DocumentCreateTests
{
    /// <summary>
    /// Read once when the class loads. The expected default numbers embed this four-digit year, and
    /// the template test uses its last two digits.
    /// </summary>
    private static readonly string Year = DateTime.Now.ToString("yyyy");

    /// <summary>
    /// Worked totals: 2 × 50 at 19% gives 100 net and 19.00 tax, and 1 × 10 at 7% gives 10 net and
    /// 0.70 tax, so 110 subtotal, 19.70 tax and 129.70 total, as asserted below.
    /// </summary>
    private const string MixedPositions = """{"positions":[{"type":"item","description":"Beratung","quantity":2,"unit":"Std","unit_price":50,"tax_rate":19},{"type":"item","description":"Buch","quantity":1,"unit":"Stk","unit_price":10,"tax_rate":7}]}""";

    /// <summary>Posts the create form as its script does and returns where the page redirects to.</summary>
    internal static async Task<string> Create(HttpClient client, string docType, string positionsJson, params (string Key, string Value)[] fields)
    {
        // Defaults for every create. The company becomes the customer's Name and client_name its
        // ContactPerson, as the mixed-tax test checks; reference and notes stay empty unless
        // overridden.
        var form = new Dictionary<string, string>
        {
            ["doc_type"] = docType, ["client_name"] = "Hans Müller", ["client_company"] = "Müller GmbH", ["client_street"] = "Weg 1",
            ["client_city"] = "Berlin", ["client_email"] = "hm@example.test", ["our_reference"] = "", ["payment_terms"] = "30 Tage netto",
            ["notes"] = "", ["positions_json"] = positionsJson
        };
        // Overrides replace a default with the same key or add a new key; a key given twice keeps
        // its last value.
        foreach (var (key, value) in fields) form[key] = value;
        var response = await TestApp.PostFormAsync(client, "/DocumentCreate", form);
        // A successful create answers with a redirect, not a page. The raw Location string is
        // returned so callers can request it with the same client.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return response.Headers.Location!.OriginalString;
    }

    /// <summary>
    /// Opens and disposes its own connection per call. GetValues copies one row's columns in select
    /// order. A statement that returns no rows, such as the insert in the numbering test, yields an
    /// empty list.
    /// </summary>
    private static async Task<List<object[]>> Rows(TestApp app, string sql)
    {
        await using var conn = await app.Get<IDbConnectionFactory>().OpenAsync();
        await using var command = new Microsoft.Data.Sqlite.SqliteCommand(sql, conn);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<object[]>();
        while (await reader.ReadAsync())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    [Fact]
    public async Task Each_new_document_link_on_Documents_opens_the_form_for_its_type()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();

        // Collects every href that starts with /DocumentCreate. Distinct keeps first-seen order,
        // and that order is what the next assertion compares.
        var links = Regex.Matches(await client.GetStringAsync("/Documents"), "href=\"(/DocumentCreate[^\"]*)\"").Select(x => x.Groups[1].Value).Distinct().ToList();

        Assert.Equal(["/DocumentCreate?type=Rechnung", "/DocumentCreate?type=Angebot", "/DocumentCreate"], links);
        Assert.Contains("name=\"doc_type\" value=\"rechnung\"", await client.GetStringAsync(links[0]));
        Assert.Contains("name=\"doc_type\" value=\"angebot\"", await client.GetStringAsync(links[1]));
        // The link without a type parameter opens the form as an offer.
        Assert.Contains("name=\"doc_type\" value=\"angebot\"", await client.GetStringAsync(links[2]));
    }

    [Fact]
    public async Task Created_document_with_mixed_tax_rates_is_stored_and_shown_on_Documents()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();

        var view = await Create(client, "rechnung", MixedPositions);
        // The view URL itself redirects again; its Location is the list with the new document
        // selected.
        var list = (await client.GetAsync(view)).Headers.Location!.OriginalString;
        var page = await client.GetStringAsync(list);

        var data = app.Store.Load();
        var document = Assert.Single(data.Documents);
        var customer = Assert.Single(data.Customers);
        Assert.Equal($"/Documents?selected={document.Id}", list);
        // Posted as lowercase rechnung but stored with type Rechnung, and numbered 0001 as the
        // first invoice of the year.
        Assert.Equal(("Rechnung", $"RE-{Year}-0001", customer.Id), (document.Type, document.Number, document.CustomerId));
        Assert.Equal(("Müller GmbH", "Hans Müller"), (customer.Name, customer.ContactPerson));
        Assert.Equal((110m, 19.70m, 129.70m), EvtetecStore.CalculateTotals(document, false));
        var stored = Assert.Single(await Rows(app, "select subtotal, tax_amount, total from business_documents"));
        // SQLite hands back its own storage types, so each column goes through Convert.ToDecimal.
        // Decimal equality ignores scale, so 19.7m matches a stored 19.70.
        Assert.Equal([110m, 19.7m, 129.7m], stored.Select(Convert.ToDecimal));
        Assert.Equal(2, (await Rows(app, "select * from business_document_positions")).Count);
        Assert.Contains($"Rechnung RE-{Year}-0001 auswählen", page);
        Assert.Contains("Buch", page);
        // The list formats amounts with a decimal comma.
        Assert.Contains("129,70", page);
    }

    [Fact]
    public async Task Number_comes_from_the_users_template_with_the_counter_of_the_registry()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();
        // Seeds a template for each type for user admin. The invoice template with YYYY yields R
        // plus two year digits and a four-digit counter, starting at 0001. The offer template with
        // none yields A-0000 for its first number, as asserted below.
        await Rows(app, "insert into document_number_settings values ('admin', 'rechnung', 'R{YY}/{COUNTER}', 'YYYY'), ('admin', 'angebot', 'A-{COUNTER}', 'none')");

        await Create(client, "rechnung", MixedPositions);
        await Create(client, "rechnung", MixedPositions);
        await Create(client, "angebot", MixedPositions);

        var yy = Year[2..];
        Assert.Equal([$"R{yy}/0001", $"R{yy}/0002", "A-0000"], app.Store.Load().Documents.Select(x => x.Number));
        // The registry table must hold the same numbers as the documents.
        Assert.Equal([$"R{yy}/0001", $"R{yy}/0002", "A-0000"], (await Rows(app, "select doc_number from document_registry order by document_id")).Select(x => (string)x[0]));
    }

    [Fact]
    public async Task Empty_position_list_saves_a_draft_with_zero_totals_and_the_next_number_of_its_type()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();

        // An empty positions string still saves the document, with no positions.
        await Create(client, "angebot", "");

        var document = Assert.Single(app.Store.Load().Documents);
        Assert.Equal(("Angebot", $"AN-{Year}-0001", 0), (document.Type, document.Number, document.Items.Count));
        Assert.Equal([0m, 0m, 0m], Assert.Single(await Rows(app, "select subtotal, tax_amount, total from business_documents")).Select(Convert.ToDecimal));
        Assert.Empty(await Rows(app, "select * from business_document_positions"));
    }

    [Fact]
    public async Task New_customers_get_the_next_numbers_of_the_data_set()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();

        await Create(client, "rechnung", MixedPositions);
        // A different company name leads to a second customer, numbered after the first.
        await Create(client, "rechnung", MixedPositions, ("client_company", "Schmidt KG"));

        Assert.Equal([1, 2], app.Store.Load().Customers.Select(x => x.Number));
    }

    [Fact]
    public async Task Notes_and_our_reference_show_on_the_created_document()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();

        await Create(client, "rechnung", MixedPositions, ("our_reference", "HM/42"), ("notes", "Lieferung frei Haus"));
        // The print view is requested by document id.
        var page = await client.GetStringAsync($"/Print/{app.Store.Load().Documents.Single().Id}");

        Assert.Contains("Unser Zeichen: HM/42", page);
        Assert.Contains("Lieferung frei Haus", page);
    }
}
