/*
 * Drives the export center and e-invoice pages through a signed-in test client and checks both the
 * returned files and what was persisted. DownloadZip posts a period form to a named handler,
 * requires a zip response and unpacks it through ServiceTests.ReadZip into a map from entry path
 * to content. Each test builds its own TestApp, seeds data before signing in, and reads
 * app.Store.Load() afterwards to check stored side effects.
 */
using System.Net;

namespace ValteTix.Tests;

public class ExportPagesTests
{
    /// <summary>
    /// Returns a new dictionary on each call, so a test can extend a copy with handler-specific
    /// fields without touching the period used by other requests.
    /// </summary>
    private static Dictionary<string, string> Period() => new() { ["From"] = "2026-03-01", ["To"] = "2026-03-31", ["TenantId"] = "" };

    private static async Task<Dictionary<string, string>> DownloadZip(HttpClient client, string handler, Dictionary<string, string> fields)
    {
        var response = await TestApp.PostFormAsync(client, "/ExportCenter?handler=" + handler, fields, "/ExportCenter");
        // The null-forgiving access means a response without a content type throws an exception
        // rather than failing this assertion with a message.
        Assert.Equal("application/zip", response.Content.Headers.ContentType!.MediaType);
        return ServiceTests.ReadZip(await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task ExportCenter_downloads_datev_gobd_and_einvoice_zips()
    {
        using var app = new TestApp();
        app.Seed(data => ServiceTests.SeedInvoice(data));
        var client = await app.SignedInClient();

        var datev = await DownloadZip(client, "Datev", Period());
        var gobd = await DownloadZip(client, "GoBD", new(Period()) { ["includeJson"] = "true" });
        var einvoice = await DownloadZip(client, "EInvoice", new(Period()) { ["format"] = "XRechnung" });

        // The DATEV booking batch writes amounts with a comma as the decimal separator, followed
        // by the S marker and the currency.
        Assert.Contains("238,00;S;EUR", datev["buchungsstapel_datev.csv"]);
        Assert.Contains("daten_snapshot.json", gobd.Keys);
        // Each e-invoice file sits under a folder for invoices with complete mandatory fields and
        // is named after the invoice number.
        Assert.Contains("pflichtfelder-vollstaendig/xrechnung-vorbereitung-RE-1001.xml", einvoice.Keys);
    }

    [Fact]
    public async Task ExportCenter_refuses_the_datev_export_when_the_setting_is_off()
    {
        using var app = new TestApp();
        // TaxCompliance is replaced through a record with-expression, so only the DATEV switch
        // changes and the other tax settings keep their seeded values.
        app.Seed(data => data.TaxCompliance = data.TaxCompliance with { DatevExportEnabled = false });
        var client = await app.SignedInClient();

        var page = await client.GetStringAsync("/ExportCenter");
        var response = await TestApp.PostFormAsync(client, "/ExportCenter?handler=Datev", Period(), "/ExportCenter");

        Assert.DoesNotContain("DATEV-Vorbereitung herunterladen", page);
        // The page hides the download button, and a direct POST to the handler must not return a
        // zip either; the ?. allows for a refusal that carries no content type.
        Assert.NotEqual("application/zip", response.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task EInvoice_shows_a_missing_field_and_hands_out_the_xml_of_a_complete_invoice()
    {
        using var app = new TestApp();
        // The ids are assigned inside the seed callback so that the later requests can use them.
        Guid complete = default, incomplete = default;
        app.Seed(data =>
        {
            complete = ServiceTests.SeedInvoice(data).Invoice.Id;
            incomplete = ServiceTests.SeedInvoice(data, "RE-1002", completeCustomer: false).Invoice.Id;
        });
        var client = await app.SignedInClient();

        var check = await client.GetStringAsync("/EInvoice?id=" + incomplete);
        // Generating XRechnung for the complete invoice returns the XML, and the stored document
        // is expected to remember the chosen format.
        var xml = await (await TestApp.PostFormAsync(client, "/EInvoice?handler=XRechnung", new() { ["id"] = complete.ToString() }, "/EInvoice?id=" + complete)).Content.ReadAsStringAsync();

        Assert.Contains("Kundenstrasse fehlt.", check);
        Assert.Contains("<cbc:ID>RE-1001</cbc:ID>", xml);
        // These checks fix the order of the UBL elements: the document reference comes before the
        // supplier party, and the monetary total comes before the invoice lines.
        Assert.True(xml.IndexOf("<cac:AdditionalDocumentReference>") < xml.IndexOf("<cac:AccountingSupplierParty>"));
        Assert.True(xml.IndexOf("<cac:LegalMonetaryTotal>") < xml.IndexOf("<cac:InvoiceLine>"));
        Assert.Equal("XRechnung", app.Store.Load().Documents.Single(x => x.Id == complete).EInvoiceFormat);

        var zugferd = await (await TestApp.PostFormAsync(client, "/EInvoice?handler=Zugferd", new() { ["id"] = complete.ToString() }, "/EInvoice?id=" + complete)).Content.ReadAsStringAsync();

        Assert.Contains("<SellerTradeParty><Name>Muster GmbH</Name>", zugferd);
    }

    [Fact]
    public async Task EInvoice_refuses_an_unknown_invoice()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();
        var unknown = Guid.NewGuid().ToString();

        // A random id matches no stored invoice, so the handler answers 404 instead of producing
        // an XML.
        var response = await TestApp.PostFormAsync(client, "/EInvoice?handler=Zugferd", new() { ["id"] = unknown }, "/EInvoice?id=" + unknown);

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }
}
