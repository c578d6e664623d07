/*
 * Exercises the article page end to end through a TestApp host: each test seeds the store, signs
 * in, then reads or posts to /Articles and checks either the returned markup or what the store
 * holds after reloading. Most posts go through PostPageForm. It first loads a real page, takes the
 * hidden fields of the form bound to the handler, overlays the test's own values and adds the
 * antiforgery token from that same markup. Uploads and the archive action build their requests by
 * hand, because they are not plain hidden-field posts to a fixed handler URL.
 */
using System.Net;
using System.Text.RegularExpressions;
using ValteTix.Models;

namespace ValteTix.Tests;

public class ArticlesTests
{
    /// <summary>The hidden fields of the page's form that posts to the handler, in page order.</summary>
    private static Dictionary<string, string> HiddenFields(string html, string handler)
    {
        // Takes the body of the first form whose tag contains handler=<name> followed by a quote,
        // up to the nearest closing form tag. Singleline lets the dot cross line breaks. If no
        // form matches, the captured body is empty and the method returns an empty dictionary.
        var form = Regex.Match(html, $"<form[^>]*handler={handler}\"[^>]*>(.*?)</form>", RegexOptions.Singleline).Groups[1].Value;
        var fields = new Dictionary<string, string>();
        // The pattern only sees inputs written with type, name and value in exactly this order and
        // with double quotes. TryAdd keeps the first value of a repeated name. Values are
        // HTML-decoded because the page writes them encoded.
        foreach (Match m in Regex.Matches(form, "<input type=\"hidden\" name=\"([^\"]+)\" value=\"([^\"]*)\""))
            fields.TryAdd(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value));
        return fields;
    }

    /// <summary>
    /// Returns the raw response, so callers can check redirects, and the store holds the result
    /// once the await completes.
    /// </summary>
    private static async Task<HttpResponseMessage> PostPageForm(HttpClient client, string page, string handler, Dictionary<string, string> fields)
    {
        var html = await client.GetStringAsync(page);
        var form = HiddenFields(html, handler);
        // Test values replace hidden values of the same name or add new fields.
        foreach (var (key, value) in fields) form[key] = value;
        // Set last, so the token always comes from the page just loaded, even if a caller passed
        // its own.
        form["__RequestVerificationToken"] = TestApp.Token(html);
        // The post goes to a fixed handler URL, not to the page URL. Query values of the page,
        // such as edit or category filters, reach the server only if the form carried them as
        // hidden fields.
        return await client.PostAsync("/Articles?handler=" + handler, new FormUrlEncodedContent(form));
    }

    [Fact]
    public async Task List_searches_sorts_pages_and_shows_the_archive()
    {
        using var app = new TestApp();
        app.Seed(data =>
        {
            // 27 articles numbered N01 to N27. The two-digit padding makes text order match
            // numeric order, so an ascending sort by number puts N01 on the first page and N26 on
            // the second.
            for (var i = 1; i <= 27; i++) data.Articles.Add(new Article { Number = $"N{i:00}", Name = $"Kabel {i}", Category = "Kabel" });
            data.Articles.Add(new Article { Number = "D1", Name = "Abzweigdose", Category = "Dosen" });
            // Inactive, so it should appear only in the archive view.
            data.Articles.Add(new Article { Number = "X1", Name = "Altteil", Active = false });
        });
        var client = await app.SignedInClient();

        var secondPage = await client.GetStringAsync("/Articles?sort=Number&dir=&page=2");
        var search = await client.GetStringAsync("/Articles?q=dose&category=Dosen");
        var archive = await client.GetStringAsync("/Articles?archived=1");

        Assert.Contains(">N26</a>", secondPage);
        Assert.DoesNotContain(">N01</a>", secondPage);
        Assert.Contains(">D1</a>", search);
        // The search text together with the category filter matches only D1, so the count label
        // reads one article.
        Assert.Contains("<span>1 Artikel</span>", search);
        Assert.Contains(">X1</a>", archive);
        Assert.DoesNotContain(">N01</a>", archive);
    }

    [Fact]
    public async Task Detail_shows_stock_history_used_in_sets_and_sales()
    {
        using var app = new TestApp();
        // Created outside Seed so their Ids can be used both for the component link and in later
        // URLs.
        var cable = new Article { Number = "K1", Name = "Kabel" };
        var set = new Article { Number = "S1", Sku = "S1", Name = "Installationsset" };
        app.Seed(data =>
        {
            data.Articles.AddRange([cable, set]);
            data.ArticleComponents.Add(new ArticleComponent { ParentArticleId = set.Id, ComponentArticleId = cable.Id });
            data.StockMovements.Add(new StockMovement { ArticleId = cable.Id, Quantity = 7 });
            var (_, invoice) = ServiceTests.SeedInvoice(data);
            // Three units at 2 net each on the seeded invoice; with the default 19 percent rate
            // this gives 6 net and 7.14 gross.
            invoice.Items.Add(new DocumentItem { ArticleId = cable.Id, ArticleNumber = "K1", Text = "Kabel", Quantity = 3, NetPrice = 2m });
        });
        var client = await app.SignedInClient();

        var detail = await client.GetStringAsync($"/Articles?selected={cable.Id}");
        // Finds the sales link by the receipt icon in front of it. The href is decoded because
        // ampersands in markup are written as entities.
        var salesLink = Regex.Match(detail, "href=\"([^\"]+)\"><i class=\"bi bi-receipt\"></i> Verkäufe").Groups[1].Value;
        var sales = await client.GetStringAsync(WebUtility.HtmlDecode(salesLink));

        // The single stock movement of 7 is shown with a decimal comma.
        Assert.Contains("<td>7,00</td>", detail);
        Assert.Contains("S1 · Installationsset", detail);
        Assert.Contains("RE-1001</a>", sales);
        Assert.Contains("K1 — Kabel", sales);
        // Gross line value traced: 3 × 2 = 6 net, 6 × 1.19 = 7.14.
        Assert.Contains("7,14", sales);
    }

    [Fact]
    public async Task New_article_is_created_from_the_new_article_form()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();

        // Unit is blank, so the saved article must fall back to a default. 12,5 uses a decimal
        // comma and 1.000 uses a dot as the thousands separator.
        var response = await PostPageForm(client, "/Articles?edit=new", "Save", new()
        {
            ["Sku"] = "K-100", ["Name"] = "Kabel NYM", ["PositionType"] = "Material", ["Unit"] = "",
            ["StockQuantityText"] = "12,5", ["MinimumStockText"] = "1.000", ["Active"] = "true"
        });

        var article = Assert.Single(app.Store.Load().Articles);
        Assert.Equal("/Articles", response.Headers.Location!.OriginalString);
        // The Sku becomes the Number of a new article, 12,5 parses to 12.5, 1.000 is stored as
        // 1000 and the blank unit becomes Stk.
        Assert.Equal(("K-100", "Kabel NYM", "Stk.", 12.5m, "1000"), (article.Number, article.Name, article.Unit, article.Stock, article.MinimumStockText));
    }

    [Fact]
    public async Task Saving_takes_supplier_and_parent_and_keeps_what_the_form_does_not_carry()
    {
        using var app = new TestApp();
        var parent = new Article { Number = "S1", Name = "Set" };
        var article = new Article { Number = "N-1", Sku = "K1", Name = "Kabel", Category = "Kabel", Tags = "rot", NetPrice = 10m };
        app.Seed(data =>
        {
            data.Articles.AddRange([parent, article]);
            data.Suppliers.Add(new Supplier { Name = "Elektro Nord" });
        });
        var client = await app.SignedInClient();

        // The category and supplier filters in the page URL are not posted, because PostPageForm
        // posts to the fixed handler URL. The supplier therefore comes only from the posted
        // Supplier field.
        await PostPageForm(client, $"/Articles?edit={article.Id}&category=Dosen&supplier=Sued", "Save", new()
        {
            ["Sku"] = "K1", ["Name"] = "Kabel rot", ["Supplier"] = "Elektro Nord", ["ParentArticleId"] = parent.Id.ToString(),
            ["StockQuantityText"] = "0", ["MinimumStockText"] = "", ["Active"] = "true"
        });

        var saved = app.Store.Load().Articles.Single(x => x.Id == article.Id);
        Assert.Equal(("Kabel rot", "Elektro Nord", parent.Id), (saved.Name, saved.Supplier, saved.ParentArticleId));
        // Number, Category, Tags and NetPrice are not on the form and keep their stored values.
        // The existing Number also stays as is, even though a Sku is posted. VatRate was never set
        // and reads 19.
        Assert.Equal(("N-1", "Kabel", "rot", 10m, 19m), (saved.Number, saved.Category, saved.Tags, saved.NetPrice, saved.VatRate));
    }

    [Fact]
    public async Task Save_refuses_an_empty_name_and_reports_a_component_it_cannot_link()
    {
        using var app = new TestApp();
        var article = new Article { Number = "K1", Name = "Kabel" };
        var part = new Article { Number = "T1", Name = "Teil" };
        app.Seed(data => data.Articles.AddRange([article, part]));
        var client = await app.SignedInClient();

        // A name of only whitespace must be refused, so no third article appears.
        var noName = await PostPageForm(client, "/Articles?edit=new", "Save", new() { ["Sku"] = "X", ["Name"] = " " });
        // A quantity of zero stops the component from being linked, but the rename in the same
        // post is still saved.
        var noQuantity = await PostPageForm(client, $"/Articles?edit={article.Id}", "Save", new()
        {
            ["Sku"] = "K1", ["Name"] = "Kabel neu", ["Active"] = "true",
            ["createDefaultComponent"] = "true", ["defaultComponentArticleId"] = part.Id.ToString(), ["defaultComponentQuantity"] = "0"
        });

        var data = app.Store.Load();
        Assert.Equal(2, data.Articles.Count);
        Assert.Equal("Kabel neu", data.Articles.Single(x => x.Id == article.Id).Name);
        Assert.Empty(data.ArticleComponents);
        Assert.DoesNotContain("edit=", noName.Headers.Location!.OriginalString);
        Assert.Contains($"edit={article.Id}", noQuantity.Headers.Location!.OriginalString);
        // Decoded because the page encodes the umlaut of the message.
        Assert.Contains("Die Komponente konnte nicht angelegt werden.", WebUtility.HtmlDecode(await client.GetStringAsync(noQuantity.Headers.Location)));
    }

    [Fact]
    public async Task Archiving_takes_the_article_out_of_the_list()
    {
        using var app = new TestApp();
        var article = new Article { Number = "K1", Name = "Kabel" };
        app.Seed(data => data.Articles.Add(article));
        var client = await app.SignedInClient();

        var html = await client.GetStringAsync("/Articles");
        // The archive form's action already carries its handler and article, so it is posted as
        // found instead of through PostPageForm.
        var action = WebUtility.HtmlDecode(Regex.Match(html, "action=\"([^\"]*handler=Delete)\"").Groups[1].Value);
        await client.PostAsync(action, new FormUrlEncodedContent(new Dictionary<string, string> { ["__RequestVerificationToken"] = TestApp.Token(html) }));

        // Delete only clears Active; the article stays in the store.
        Assert.False(app.Store.Load().Articles.Single().Active);
        Assert.DoesNotContain(">K1</a>", await client.GetStringAsync("/Articles"));
    }

    [Fact]
    public async Task Stock_is_booked_as_receipt_issue_and_inventory_and_a_wrong_quantity_books_nothing()
    {
        using var app = new TestApp();
        var article = new Article { Number = "K1", Name = "Kabel", Stock = 10m };
        app.Seed(data => data.Articles.Add(article));
        var client = await app.SignedInClient();

        // Four bookings starting from a stock of 10. A receipt of 5 gives 15, an issue of 2,5
        // gives 12.5, and inventory 20 books the difference 7.5. The receipt of viel cannot be
        // parsed and books nothing.
        foreach (var (kind, quantity) in new[] { ("receipt", "5"), ("issue", "2,5"), ("inventory", "20"), ("receipt", "viel") })
            await PostPageForm(client, $"/Articles?selected={article.Id}", "BookStock", new() { ["movementKind"] = kind, ["quantity"] = quantity, ["note"] = "Lieferung" });

        var data = app.Store.Load();
        Assert.Equal(20m, data.Articles.Single().Stock);
        // The stored text form shows one decimal place.
        Assert.Equal("20,0", data.Articles.Single().StockQuantityText);
        Assert.Equal([5m, -2.5m, 7.5m], data.StockMovements.Select(x => x.Quantity));
    }

    [Fact]
    public async Task Uploaded_file_is_kept_under_the_attachment_root()
    {
        using var app = new TestApp();
        var article = new Article { Number = "K1", Name = "Kabel" };
        app.Seed(data => data.Articles.Add(article));
        var client = await app.SignedInClient();

        var html = await client.GetStringAsync($"/Articles?edit={article.Id}");
        // Multipart is built by hand because the upload carries a file. The file name carries a
        // parent-directory segment, and the test expects the stored name without it and the file
        // inside the attachment root.
        var form = new MultipartFormDataContent
        {
            { new StringContent(TestApp.Token(html)), "__RequestVerificationToken" },
            { new StringContent(article.Id.ToString()), "id" },
            { new StringContent("ProductImage"), "kind" },
            { new ByteArrayContent("%PDF-1.4 Bild"u8.ToArray()), "file", "../bild.pdf" }
        };
        await client.PostAsync("/Articles?handler=UploadAttachment", form);

        var attachment = Assert.Single(app.Store.Load().Articles.Single().Attachments);
        Assert.Equal(("ProductImage", "bild.pdf"), (attachment.Kind, attachment.FileName));
        // The stored path must lie under the configured attachment root.
        Assert.StartsWith(app.Store.Paths.AttachmentRootPath, attachment.FilePath);
        Assert.Equal("%PDF-1.4 Bild", File.ReadAllText(attachment.FilePath));
    }

    [Fact]
    public async Task Companion_document_is_saved_with_its_settings()
    {
        using var app = new TestApp();
        var article = new Article { Number = "K1", Name = "Kabel" };
        app.Seed(data => data.Articles.Add(article));
        var client = await app.SignedInClient();

        // Hidden fields of the page's SaveAttachment form are merged in, so whatever identifies
        // the article comes from the page.
        await PostPageForm(client, $"/Articles?edit={article.Id}", "SaveAttachment", new()
        {
            ["kind"] = "CompanionDocument", ["companionOutput"] = "pdf", ["sourcePath"] = "/srv/docs/datenblatt.pdf", ["sortOrder"] = "2"
        });

        var attachment = Assert.Single(app.Store.Load().Articles.Single().Attachments);
        Assert.Equal(("CompanionDocument", "pdf", "/srv/docs/datenblatt.pdf", 2), (attachment.Kind, attachment.CompanionOutput, attachment.SourcePath, attachment.SortOrder));
        // The attachment gets its own Id, distinct from its article's.
        Assert.NotEqual(article.Id, attachment.Id);
    }

    [Fact]
    public async Task User_without_article_rights_is_turned_away()
    {
        // Adds a second configured user whose only role is Lager; that user must be sent to login
        // instead of seeing articles.
        using var app = new TestApp("Json", ("Auth:Users:1:UserName", "lager"), ("Auth:Users:1:Password", "lager"), ("Auth:Users:1:Roles:0", "Lager"));
        var client = await app.SignedInClient("lager", "lager");

        var response = await client.GetAsync("/Articles");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Contains("/Login", response.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Companion_document_text_keeps_its_spaces()
    {
        using var app = new TestApp();
        var article = new Article { Number = "N-1", Name = "Kabel" };
        app.Seed(data => data.Articles.Add(article));
        var client = await app.SignedInClient();

        // The text has spaces around the slash, and it must be stored unchanged.
        await PostPageForm(client, $"/Articles?edit={article.Id}", "Save", new() { ["Name"] = "Kabel", ["CompanionDocumentText"] = "Datenblatt / Handbuch", ["Active"] = "true" });

        Assert.Equal("Datenblatt / Handbuch", app.Store.Load().Articles.Single().CompanionDocumentText);
    }
}
