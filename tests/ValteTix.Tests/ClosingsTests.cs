/*
 * Tests the closings page: previews of day, month and year totals, CSV and PDF exports, saving
 * versioned snapshots to disk, and listing, downloading and archiving saved closings, including
 * the tenant and rights checks. Seed adds the service tests' invoice plus a cancelled one, so
 * cancellation netting can be checked. Save and the other posts pass a page URL as the last
 * argument of TestApp.PostFormAsync. The tenant test shows that a tenantId query on that URL
 * decides which tenant a saved closing belongs to. SavedSnapshots reads the results straight from
 * the closing.json files under the data root, so the assertions do not depend on the page's own
 * listing.
 */
using System.Net;
using System.Text.Json;
using ValteTix.Models;

namespace ValteTix.Tests;

public class ClosingsTests
{
    /// <summary>
    /// Month view of the seeded documents' month. It is also the page that Save posts pass as their
    /// last argument.
    /// </summary>
    private const string MonthPage = "/Closings?type=month&month=3&year=2026&preview=1";

    /// <summary>The service tests' March invoice (248.70 gross, 100 paid) and a cancelled invoice of 59.50 gross.</summary>
    private static void Seed(EvtetecData data)
    {
        var (customer, _) = ServiceTests.SeedInvoice(data);
        data.Documents.Add(new Document
        {
            Type = "Rechnung", Number = "RE-1002", CustomerId = customer.Id, Status = "Storniert", Date = new DateOnly(2026, 3, 12),
            Items = { new DocumentItem { Text = "Beratung", NetPrice = 50m, VatRate = 19 } }
        });
    }

    /// <summary>
    /// Builds the exact markup of one metric tile, so an assertion checks a label and its value
    /// together.
    /// </summary>
    private static string Metric(string label, string value)
        => $"<div class=\"metric-label\">{label}</div><div class=\"metric-value\">{value}</div>";

    /// <summary>
    /// The optional query is appended to the handler URL, as the archive test does with tenantId.
    /// </summary>
    private static Task<HttpResponseMessage> Save(HttpClient client, int month, string query = "")
        => TestApp.PostFormAsync(client, "/Closings?handler=Save" + query,
            new() { ["type"] = "month", ["date"] = $"2026-{month:00}-01", ["month"] = month.ToString(), ["year"] = "2026" }, MonthPage);

    /// <summary>
    /// Every saved version leaves one closing.json somewhere below the Closings folder; each file
    /// is deserialized on its own.
    /// </summary>
    private static List<ClosingSnapshot> SavedSnapshots(TestApp app)
        => Directory.GetFiles(Path.Combine(app.DataRoot, "Closings"), "closing.json", SearchOption.AllDirectories)
            .Select(x => JsonSerializer.Deserialize<ClosingSnapshot>(File.ReadAllText(x))!)
            .ToList();

    [Fact]
    public async Task Preview_shows_day_month_and_year_with_cancellations_netted_out()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();
        // Seeding after sign-in still shows up, because each request reads the store again.
        app.Seed(Seed);

        var day = await client.GetStringAsync("/Closings?type=day&date=2026-03-12&preview=1");
        var month = await client.GetStringAsync(MonthPage);
        var year = await client.GetStringAsync("/Closings?type=year&year=2026&preview=1");

        Assert.Contains(Metric("Stornos", "1"), day);
        // The day of the cancelled invoice counts one cancellation and shows zero gross.
        Assert.Contains(Metric("Umsatz Brutto", 0m.ToString("0.00") + " EUR"), day);
        Assert.Contains(Metric("Rechnungen", "1"), month);
        // Amounts are formatted with the current culture, as the page does, so the test does not
        // depend on the host's decimal separator.
        Assert.Contains(Metric("Umsatz Netto", 210m.ToString("0.00") + " EUR"), month);
        Assert.Contains(Metric("MwSt.", 38.70m.ToString("0.00") + " EUR"), month);
        // Gross traced: 210 net + 38.70 VAT = 248.70. The cancelled invoice adds nothing.
        Assert.Contains(Metric("Umsatz Brutto", 248.70m.ToString("0.00") + " EUR"), month);
        Assert.Contains(Metric("Bezahlt", 100m.ToString("0.00") + " EUR"), month);
        // Open amount: 248.70 gross − 100 paid = 148.70.
        Assert.Contains("<td class=\"text-end\">" + 148.70m.ToString("0.00") + " EUR</td>", month);
        Assert.Contains("Monatsübersicht", year);
        Assert.Contains("<td>Dezember</td>", year);
    }

    [Fact]
    public async Task Csv_export_holds_summary_invoice_cancellation_and_payment()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();
        app.Seed(Seed);

        var response = await client.GetAsync("/Closings?handler=ExportCsv&type=month&year=2026&month=3");
        var csv = await response.Content.ReadAsStringAsync();

        Assert.Equal("text/csv", response.Content.Headers.ContentType!.MediaType);
        // Semicolon-separated with decimal commas. The summary row holds net, VAT, gross, paid and
        // open amounts.
        Assert.Contains("Zusammenfassung;01.03.2026;Monatsabschluss März 2026;Muster GmbH;neu erstellt;210,00;38,70;248,70;100,00;148,70;", csv);
        // The cancellation is listed with negated amounts: 50 net at 19 percent gives -50, -9.50
        // and -59.50.
        Assert.Contains("Storno;12.03.2026;RE-1002;Kunde AG;Storniert;-50,00;-9,50;-59,50;0,00;0,00;;;0,00;mindert Umsatz", csv);
        Assert.Contains("Zahlungseingang;10.03.2026;RE-1001;Kunde AG;;0,00;0,00;0,00;0,00;0,00;20.03.2026;Ueberweisung;100,00;", csv);
    }

    [Fact]
    public async Task Pdf_export_is_printed_by_chromium()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();
        app.Seed(Seed);

        var response = await client.GetAsync("/Closings?handler=ExportPdf&type=year&year=2026");
        var bytes = await response.Content.ReadAsByteArrayAsync();

        Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
        // The first five bytes must be the PDF file signature.
        Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(bytes, 0, 5));
    }

    [Fact]
    public async Task Save_stores_csv_html_pdf_and_snapshot_with_a_version_per_period()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();
        app.Seed(Seed);

        // Two saves of the same month must give versions 1 and 2; the next month starts again at
        // 1.
        await Save(client, 3);
        await Save(client, 3);
        var response = await Save(client, 4);

        var snapshots = SavedSnapshots(app);
        Assert.Equal("/Closings?type=saved&saved=" + snapshots.Single(x => x.Month == 4).Id, response.Headers.Location!.OriginalString);
        Assert.Equal([1, 2], snapshots.Where(x => x.Month == 3).Select(x => x.Version).Order());
        Assert.Equal(1, snapshots.Single(x => x.Month == 4).Version);
        var first = snapshots.Single(x => x.Month == 3 && x.Version == 1);
        Assert.Equal(248.70m, first.Summary.GrossTotal);
        // The export file names are relative to the Closings folder under the data root.
        foreach (var file in new[] { first.CsvFileName, first.HtmlFileName, first.PdfFileName })
            Assert.True(File.Exists(Path.Combine(app.DataRoot, "Closings", file)), file);
    }

    [Fact]
    public async Task Closing_saved_from_a_chosen_tenants_preview_belongs_to_that_tenant()
    {
        using var app = new TestApp();
        var tenant = new Tenant { Name = "Nord" };
        var client = await app.SignedInClient();
        // Every document is moved to the new tenant. The tenant itself is chosen only through the
        // tenantId query of the page URL.
        app.Seed(data => { Seed(data); data.Tenants.Add(tenant); data.Documents.ForEach(x => x.TenantId = tenant.Id); });

        await TestApp.PostFormAsync(client, "/Closings?handler=Save",
            new() { ["type"] = "month", ["date"] = "2026-03-01", ["month"] = "3", ["year"] = "2026" }, $"{MonthPage}&tenantId={tenant.Id}");

        Assert.Equal(tenant.Id, SavedSnapshots(app).Single().TenantId);
    }

    [Fact]
    public async Task Saved_closing_is_listed_with_its_details_and_downloads()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();
        app.Seed(Seed);
        await Save(client, 3);
        var id = SavedSnapshots(app).Single().Id;

        var list = await client.GetStringAsync("/Closings?type=saved");
        var pdf = await client.GetAsync($"/Closings?handler=Download&id={id}&format=pdf");
        var csv = await client.GetAsync($"/Closings?handler=Download&id={id}&format=csv");
        var html = await client.GetAsync($"/Closings?handler=Download&id={id}&format=html");

        Assert.Contains("<td>v01</td>", list);
        // Cuts the markup from this closing's detail template to its end tag, so the amount check
        // applies only to this closing.
        var details = list[list.IndexOf($"id=\"closingDetailTemplate-{id}\"")..];
        Assert.Contains(210m.ToString("0.00") + " EUR", details[..details.IndexOf("</template>")]);
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType!.MediaType);
        Assert.Contains("Zusammenfassung;", await csv.Content.ReadAsStringAsync());
        // The HTML download writes the umlaut as a numeric entity.
        Assert.Contains("Monatsabschluss M&#228;rz 2026", await html.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Archive_marks_the_closing_and_refuses_one_of_another_tenant()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();
        var own = new Tenant { Name = "Eigene GmbH" };
        var other = new Tenant { Name = "Andere GmbH" };
        app.Seed(data => { data.Tenants.AddRange([own, other]); data.ActiveTenantId = own.Id; });
        // Saved for the other tenant while the active tenant is the own one.
        await Save(client, 3, "&tenantId=" + other.Id);
        var id = SavedSnapshots(app).Single().Id;

        // Archiving from a page of the own tenant is refused, and the status stays gespeichert.
        // The second post names the other tenant in the handler URL and succeeds.
        await TestApp.PostFormAsync(client, "/Closings?handler=Archive", new() { ["id"] = id.ToString() }, MonthPage + "&tenantId=" + own.Id);
        var refused = SavedSnapshots(app).Single().Status;
        await TestApp.PostFormAsync(client, "/Closings?handler=Archive&tenantId=" + other.Id, new() { ["id"] = id.ToString() }, MonthPage);

        Assert.Equal("gespeichert", refused);
        Assert.Equal("archiviert", SavedSnapshots(app).Single().Status);
    }

    [Fact]
    public async Task Employee_without_the_month_closing_can_neither_export_nor_save_it()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();
        // Only the month-closing flag is taken away from the signed-in employee.
        app.Seed(data => { Seed(data); data.Employees.Single(x => x.UserName == "admin").AllowMonthClosing = false; });

        var export = await client.GetAsync("/Closings?handler=ExportCsv&type=month&year=2026&month=3");
        var save = await Save(client, 3);

        Assert.Equal(HttpStatusCode.Redirect, export.StatusCode);
        // The export is refused with a redirect to the day view, and the save writes no snapshot.
        Assert.Equal("/Closings?type=day", export.Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.Redirect, save.StatusCode);
        Assert.Empty(SavedSnapshots(app));
    }
}
