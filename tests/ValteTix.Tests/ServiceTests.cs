/*
 * Service-level tests call services resolved from a TestApp directly. They cover mail delivery and
 * blocking, secret encryption, DATEV, GoBD and e-invoice exports, both storage providers, the
 * audit log and update downloads. SeedInvoice is the shared fixture, also used by the report
 * tests: one invoice with a 19 % and a 7 % position totalling 248.70 gross, plus a 100.00 payment,
 * so the same figures recur across exports. FreePort and a locally started web host give the SMTP
 * and update tests real endpoints on loopback. ReadZip turns zip exports into name-to-text maps so
 * their entries can be checked as strings.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using netDumbster.smtp;
using ValteTix.Models;
using ValteTix.Services;
using ValteTix.Services.Storage;

namespace ValteTix.Tests;

public class ServiceTests
{
    public static int FreePort()
    {
        // Binding to port 0 lets the operating system pick an unused loopback port. The listener
        // is stopped right away so the caller can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>An invoice with positions at 19 and 7 percent for a complete customer, and a payment on it.</summary>
    public static (Customer Customer, Document Invoice) SeedInvoice(EvtetecData data, string number = "RE-1001", bool completeCustomer = true)
    {
        data.Company.Name = "Muster GmbH";
        data.Company.Street = "Hauptstr. 1";
        data.Company.Zip = "10115";
        data.Company.City = "Berlin";
        data.Company.Iban = "DE02120300000000202051";
        // With completeCustomer false the street is empty, which the e-invoice validation test
        // relies on for its missing-street error.
        var customer = new Customer { Number = 42, Name = "Kunde AG", Street = completeCustomer ? "Weg 2" : "", Zip = "20095", City = "Hamburg", Email = "kunde@example.test" };
        // Totals: 2 × 100 at 19 % is 238.00 gross and 1 × 10 at 7 % is 10.70, so the invoice comes
        // to 248.70. After the 100.00 payment below, 148.70 stays open.
        var invoice = new Document
        {
            Type = "Rechnung", Number = number, CustomerId = customer.Id, Status = "Offen", IsFinalized = true,
            Date = new DateOnly(2026, 3, 10), DueDate = new DateOnly(2026, 3, 24),
            Items =
            {
                new DocumentItem { Text = "Beratung", Quantity = 2, NetPrice = 100m, VatRate = 19 },
                new DocumentItem { Text = "Buch", Quantity = 1, NetPrice = 10m, VatRate = 7 }
            }
        };
        data.Customers.Add(customer);
        data.Documents.Add(invoice);
        data.Payments.Add(new Payment { DocumentId = invoice.Id, Date = new DateOnly(2026, 3, 20), Amount = 100m, Method = "Ueberweisung" });
        return (customer, invoice);
    }

    public static Dictionary<string, string> ReadZip(byte[] zip)
    {
        using var archive = new ZipArchive(new MemoryStream(zip));
        // Every entry is read as UTF-8 text and keyed by its full path inside the archive;
        // ToDictionary throws if two entries share a name.
        return archive.Entries.ToDictionary(x => x.FullName, x => new StreamReader(x.Open(), Encoding.UTF8).ReadToEnd());
    }

    [Fact]
    public async Task EmailService_delivers_a_message_with_attachment_and_logs_it()
    {
        using var app = new TestApp();
        var port = FreePort();
        // The in-process SMTP server listens on the free port, and the mail settings below point
        // at it without transport security.
        using var smtp = SimpleSmtpServer.Start(port);
        app.Seed(data =>
        {
            data.Mail.Enabled = true;
            data.Mail.SmtpHost = "127.0.0.1";
            data.Mail.SmtpPort = port;
            data.Mail.SecurityMode = "None";
            data.Mail.FromAddress = "buero@example.test";
        });

        var result = await app.Get<EmailService>().SendAsync(new EmailSendRequest("kunde@example.test", "Rechnung RE-1", "Anbei die Rechnung.", "Test", null, "127.0.0.1",
            Attachments: [new EmailAttachment("RE-1.pdf", "application/pdf", Encoding.ASCII.GetBytes("%PDF-1.4 test"))]));

        Assert.True(result.Success, result.Message);
        var message = Assert.Single(smtp.ReceivedEmail);
        Assert.Contains("filename=\"RE-1.pdf\"", message.Data);
        // The MIME data is expected to carry the attachment base64-encoded, so the test searches
        // for the encoded bytes rather than the raw text.
        Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4 test")), message.Data);
        Assert.Equal("Akzeptiert", Assert.Single(app.Store.Load().MailLog).Status);
    }

    [Fact]
    public async Task EmailService_refuses_and_logs_a_send_that_CanSendMail_blocks()
    {
        using var app = new TestApp();
        app.Seed(data => { data.Mail.Enabled = false; data.Mail.SmtpHost = "127.0.0.1"; });

        // With mail disabled, the send must fail without any server running, yet still leave
        // exactly one log entry marked Blockiert.
        var result = await app.Get<EmailService>().SendAsync(new EmailSendRequest("kunde@example.test", "x", "y", "Test", null, ""));

        Assert.False(result.Success);
        Assert.Equal("Blockiert", Assert.Single(app.Store.Load().MailLog).Status);
    }

    [Fact]
    public void Mail_password_is_kept_encrypted_and_decrypts_again()
    {
        using var app = new TestApp();
        var mail = new MailSettings { PasswordEncrypted = app.Store.EncryptSecret("geheim") };

        // The stored string must not contain the plain password, while decrypting must restore it
        // exactly.
        Assert.DoesNotContain("geheim", mail.PasswordEncrypted);
        Assert.Equal("geheim", app.Store.DecryptMailPassword(mail));
    }

    [Fact]
    public void Datev_export_books_each_vat_rate_and_the_payment()
    {
        using var app = new TestApp();
        app.Seed(data =>
        {
            var invoice = SeedInvoice(data).Invoice;
            // A payment of -20.00 falls inside March and one of 50.00 on 2 April falls outside it,
            // so the export should book the first and leave out the second.
            data.Payments.Add(new Payment { DocumentId = invoice.Id, Date = new DateOnly(2026, 3, 25), Amount = -20m, Method = "Ueberweisung" });
            data.Payments.Add(new Payment { DocumentId = invoice.Id, Date = new DateOnly(2026, 4, 2), Amount = 50m, Method = "Ueberweisung" });
        });

        var file = app.Get<DatevExportService>().CreatePreparedExport(new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 31), null);

        var files = ReadZip(file.Content);
        Assert.Equal("application/zip", file.ContentType);
        var stack = files["buchungsstapel_datev.csv"];
        // Each VAT rate gets its own line over its gross amount: 238,00 for the 19 % position and
        // 10,70 for the 7 % one. Both are on the debit side S against account 10042, which matches
        // customer number 42.
        Assert.Contains("238,00;S;EUR;;;;10042;8400;9;1003;RE-1001", stack);
        Assert.Contains("10,70;S;EUR;;;;10042;8300;8;1003;RE-1001", stack);
        // The 100.00 payment is booked on the credit side H, while the -20.00 payment appears as
        // 20,00 on the debit side, so its sign turns into the booking side.
        Assert.Contains("100,00;H;EUR;;;;10042;1200;;2003;RE-1001", stack);
        Assert.Contains("20,00;S;EUR;;;;10042;1200;;2503;RE-1001", stack);
        // Only the April payment is 50.00, so no line may contain that amount.
        Assert.DoesNotContain("50,00;", stack);
        Assert.Contains("OK", files["plausibilitaetspruefung.csv"]);
        Assert.Contains(app.Store.Load().AuditLog, x => x.Source == nameof(DatevExportService));
    }

    [Fact]
    public void GoBD_export_writes_invoices_items_payments_and_the_optional_snapshot()
    {
        using var app = new TestApp();
        app.Seed(data => SeedInvoice(data));
        var service = app.Get<GoBDExportService>();

        var withJson = ReadZip(service.CreateExport(new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 31), null, true).Content);
        var withoutJson = ReadZip(service.CreateExport(new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 31), null, false).Content);

        Assert.Contains("RE-1001", withJson["rechnungen.csv"]);
        // Unlike the DATEV file, this CSV writes amounts with a decimal point: gross, paid and
        // open of RE-1001.
        Assert.Contains(";248.70;100.00;148.70;", withJson["rechnungen.csv"]);
        // Three non-empty lines are expected: the two positions plus one further line.
        Assert.Equal(3, withJson["rechnungsposten.csv"].Trim().Split('\n').Length);
        Assert.Contains("100.00", withJson["zahlungen.csv"]);
        Assert.Contains("daten_snapshot.json", withJson.Keys);
        // The last CreateExport argument decides whether the JSON snapshot is added to the
        // archive.
        Assert.DoesNotContain("daten_snapshot.json", withoutJson.Keys);
    }

    [Fact]
    public void EInvoice_validation_names_a_missing_field_and_passes_a_complete_invoice()
    {
        using var app = new TestApp();
        Document complete = null!, incomplete = null!;
        app.Seed(data =>
        {
            complete = SeedInvoice(data).Invoice;
            // Both invoices go into the same data; the second one is for a customer without a
            // street.
            incomplete = SeedInvoice(data, "RE-1002", completeCustomer: false).Invoice;
        });
        var service = app.Get<EInvoiceExportService>();

        Assert.True(service.ValidateInvoice(complete.Id).IsValid);
        var failed = service.ValidateInvoice(incomplete.Id);
        Assert.False(failed.IsValid);
        Assert.Contains("Kundenstrasse fehlt.", failed.Errors);
        // An id that matches no document must also come back invalid rather than passing.
        Assert.False(service.ValidateInvoice(Guid.NewGuid()).IsValid);
    }

    [Fact]
    public void EInvoice_exports_xml_in_both_formats_and_marks_the_invoice()
    {
        using var app = new TestApp();
        Document invoice = null!;
        app.Seed(data => invoice = SeedInvoice(data).Invoice);
        var service = app.Get<EInvoiceExportService>();

        var xrechnung = Encoding.UTF8.GetString(service.ExportXRechnungXml(invoice.Id).Content);
        var zugferd = Encoding.UTF8.GetString(service.ExportZugferdXml(invoice.Id).Content);
        // The batch export is expected to place the complete invoice under a
        // pflichtfelder-vollstaendig folder and to list it in the overview CSV.
        var batch = ReadZip(service.CreateBatchExport(new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 31), null, "XRechnung").Content);

        Assert.Contains("<cbc:PayableAmount currencyID=\"EUR\">248.70</cbc:PayableAmount>", xrechnung);
        Assert.Contains("GrandTotalAmount>248.70<", zugferd);
        Assert.Contains("pflichtfelder-vollstaendig/xrechnung-vorbereitung-RE-1001.xml", batch.Keys);
        Assert.Contains("RE-1001", batch["validierungsuebersicht.csv"]);
        // After the three exports, the stored document carries XRechnung as its format and
        // Validiert as its validation status.
        var stored = app.Store.Load().Documents.Single();
        Assert.Equal("XRechnung", stored.EInvoiceFormat);
        Assert.Equal("Validiert", stored.EInvoiceValidationStatus);
    }

    [Theory]
    [InlineData("Json", "bratara-data.json")]
    [InlineData("Sqlite", "a4w-data.sqlite")]
    public void Store_round_trips_through_the_configured_provider(string provider, string fileName)
    {
        // Each provider writes its own file in the data root. The round trip compares values read
        // back from the store with the data that Seed returned.
        using var app = new TestApp(provider);
        var saved = app.Seed(data => SeedInvoice(data));

        var loaded = app.Store.Load();

        Assert.Equal(provider, app.Store.Provider.ProviderKey);
        Assert.True(File.Exists(Path.Combine(app.DataRoot, fileName)));
        // Comparing the gross sum of 248.70 checks that the positions come back with the same
        // totals they were saved with.
        Assert.Equal(saved.Documents.Single().Items.Sum(x => x.GrossTotal), loaded.Documents.Single().Items.Sum(x => x.GrossTotal));
        Assert.Equal("Kunde AG", loaded.Customers.Single().Name);
        Assert.Equal(100m, loaded.Payments.Single().Amount);
    }

    [Fact]
    public void Sqlite_status_counts_rows_and_a_backup_copy_holds_the_data()
    {
        using var app = new TestApp("Sqlite");
        app.Seed(data => SeedInvoice(data));
        var sqlite = app.Get<SqliteDataStorageProvider>();
        // A default StorageSettings is expected to resolve to the database the app writes to,
        // which then serves as the backup source.
        var source = sqlite.ResolveDatabasePath(new StorageSettings());
        var backup = Path.Combine(app.Get<AppPaths>().BackupRootPath, "copy.sqlite");

        var status = sqlite.GetStatus();
        sqlite.CreateBackupCopy(source, backup);

        Assert.Empty(status.Errors);
        // Belegpositionen counts the invoice's two positions.
        Assert.Equal(2, status.Counts["Belegpositionen"]);
        // Loading from the copy's path shows the backup can be opened as a database holding the
        // same document.
        Assert.Equal("RE-1001", sqlite.Load(backup).Documents.Single().Number);
    }

    [Fact]
    public void AuditLogService_records_an_entry_with_the_employee_name()
    {
        using var app = new TestApp();
        var employee = new Employee { Name = "Erika Muster" };
        app.Seed(data => data.Employees.Add(employee));

        // The last argument is the seeded employee's id, and the entry is expected to store that
        // employee's name as well.
        app.Get<AuditLogService>().Record("Customer", null, "Kunde AG", "Geaendert", "Name", "Alt", "Neu", "Test", "", employee.Id);

        var entry = Assert.Single(app.Store.Load().AuditLog);
        Assert.Equal("Erika Muster", entry.EmployeeName);
        Assert.Equal("Neu", entry.NewValue);
    }

    [Fact]
    public async Task AppUpdateService_checks_and_downloads_a_payload_and_refuses_a_wrong_checksum()
    {
        var payload = Encoding.ASCII.GetBytes("payload-zip-bytes");
        // The manifest quotes the payload's SHA-256 as lowercase hex.
        var sha = Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the host pick a free port; server.Urls, read after StartAsync, gives the
        // bound address.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        // The payload URL is relative, and the update check is expected to resolve it against the
        // manifest's address.
        server.MapGet("/good.json", () => Results.Json(new { version = "99.0.0", update_payload_url = "payload.zip", update_payload_sha256 = sha }));
        // The bad manifest points at the same payload but quotes a different checksum of 64 zeros,
        // which the download must reject.
        server.MapGet("/bad.json", () => Results.Json(new { version = "99.0.0", update_payload_url = "payload.zip", update_payload_sha256 = new string('0', 64) }));
        server.MapGet("/payload.zip", () => Results.Bytes(payload, "application/zip"));
        await server.StartAsync();
        var baseUrl = server.Urls.First();
        using var app = new TestApp();
        var updates = app.Get<AppUpdateService>();

        var check = await updates.CheckAsync(baseUrl + "/good.json");
        var good = await updates.DownloadUpdatePayloadAsync(baseUrl + "/good.json");
        var bad = await updates.DownloadUpdatePayloadAsync(baseUrl + "/bad.json");

        Assert.True(check.IsUpdateAvailable);
        Assert.Equal(baseUrl + "/payload.zip", check.Manifest!.UpdatePayloadUrl);
        Assert.True(good.Success, good.Message);
        Assert.Equal(payload, File.ReadAllBytes(good.FilePath));
        Assert.False(bad.Success);
        Assert.Contains("Prüfsumme stimmt nicht", bad.Message);
        // No partial .download file may remain next to the finished download.
        Assert.False(File.Exists(good.FilePath + ".download"));
    }
}
