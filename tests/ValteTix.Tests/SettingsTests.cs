/*
 * Integration tests for the settings page: each test starts a fresh `TestApp`, signs in and posts
 * one or more settings forms through `Post`. It then checks the stored data, the redirect message
 * or the rendered page. `Serve` starts a throwaway local web server that plays the remote side for
 * the legal-text and update tests. The update-check, download and install posts run in that order,
 * because each step works on what the one before it left behind.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using netDumbster.smtp;
using ValteTix.Core;
using ValteTix.Models;
using ValteTix.Services;

namespace ValteTix.Tests;

public class SettingsTests
{
    /// <summary>
    /// Takes the antiforgery token from the /Settings page, because the handler URL has no page of
    /// its own, and requires a redirect answer. The Location is returned URL-decoded so that tests
    /// can search the status message in it as plain text, including spaces and umlauts.
    /// </summary>
    private static async Task<string> Post(HttpClient client, string handler, Dictionary<string, string> fields)
    {
        var response = await TestApp.PostFormAsync(client, "/Settings?handler=" + handler, fields, "/Settings");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return WebUtility.UrlDecode(response.Headers.Location!.ToString());
    }

    /// <summary>A web server on a free loopback port answering the given paths.</summary>
    private static async Task<(WebApplication Server, string BaseUrl)> Serve(params (string Path, IResult Answer)[] answers)
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the operating system choose a free port, so parallel tests do not collide on
        // a fixed port.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var server = builder.Build();
        foreach (var (path, answer) in answers) server.MapGet(path, () => answer);
        await server.StartAsync();
        // Only after StartAsync does `Urls` hold the port actually bound. The caller owns the
        // server and disposes it with `await using`.
        return (server, server.Urls.First());
    }

    [Fact]
    public async Task Saved_sections_are_the_values_other_pages_read_and_a_default_on_box_can_be_switched_off()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();

        // Read before any form is saved, so it shows the defaults.
        var before = await client.GetStringAsync("/Settings");
        await Post(client, "CompanyData", new() { ["company"] = "Muster GmbH", ["street"] = "Hauptstr. 1", ["zipCode"] = "10115", ["city"] = "Berlin", ["vatIdNo"] = "DE123456789", ["businessDirector"] = "Erika Muster" });
        await Post(client, "Commercial", new() { ["smallBusinessEnabled"] = "true", ["smallBusinessTaxNote"] = "Kein USt-Ausweis." });
        // `datevExportEnabled` is left out, just as a browser leaves out an unchecked box, so this
        // post switches the option off.
        await Post(client, "TaxCompliance", new() { ["gobdLoggingEnabled"] = "true", ["eInvoiceEnabled"] = "true", ["defaultEInvoiceFormat"] = "XRechnung" });

        var data = app.Store.Load();
        // Before saving, the DATEV export box is rendered checked, which shows it is on by
        // default.
        Assert.Contains("name=\"datevExportEnabled\" value=\"true\" checked=\"checked\"", before);
        Assert.Equal(("Muster GmbH", "10115", "DE123456789", "Erika Muster"), (data.Company.Name, data.Company.Zip, data.Company.VatId, data.Company.BusinessDirector));
        Assert.True(data.Company.SmallBusinessMode);
        // `ShowTaxNoteOnDocuments` was not among the posted Commercial fields, so it reads as
        // false after saving.
        Assert.False(data.CommercialSettings.ShowTaxNoteOnDocuments);
        Assert.False(data.TaxCompliance.DatevExportEnabled);
        Assert.Equal("XRechnung", data.TaxCompliance.DefaultEInvoiceFormat);
        // With DATEV export switched off, the export centre no longer offers the DATEV download.
        Assert.DoesNotContain("DATEV-Vorbereitung herunterladen", await client.GetStringAsync("/ExportCenter"));
        var after = await client.GetStringAsync("/Settings");
        Assert.Contains("value=\"Erika Muster\"", after);
        Assert.Contains("Kein USt-Ausweis.", after);
    }

    [Fact]
    public async Task The_reverse_geocoding_choice_is_saved_with_its_section()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();

        Assert.Contains("<option value=\"OpenStreetMap\">OpenStreetMap / Nominatim</option>", await client.GetStringAsync("/Settings"));
        // Only the reverse-geocoding field is posted, which is enough to store the choice.
        await Post(client, "AdvancedFeatures", new() { ["tripLogReverseGeocodingProvider"] = "OpenStreetMap" });

        Assert.Equal("OpenStreetMap", app.Store.Load().AdvancedFeatures.TripLogReverseGeocodingProvider);
        // After saving, the same option comes back marked as selected.
        Assert.Contains("<option value=\"OpenStreetMap\" selected=\"selected\">", await client.GetStringAsync("/Settings"));
    }

    [Fact]
    public async Task Network_form_saves_the_access_agreement_and_confirms_the_program_standard()
    {
        using var app = new TestApp();
        var client = await app.SignedInClient();

        await Post(client, "DataProtection", new() { ["requireOnLogin"] = "true", ["agreementText"] = "Bitte zustimmen.", ["anonymizeIpAddress"] = "true" });
        await Post(client, "UpdatePrerequisites", new() { ["sourceStandardConfirmed"] = "true" });
        // Posted without fields, the GitHub update stores an error result because no existing
        // installation folder has been chosen.
        await Post(client, "UpdateFromGitHub", new());

        var data = app.Store.Load();
        Assert.True(data.AccessAgreementSettings.RequireBeforeLogin);
        Assert.Equal("Bitte zustimmen.", data.AccessAgreementSettings.AgreementText);
        // Not posted, so it stays false.
        Assert.False(data.DataProtectionSettings.ReportUnauthorizedAccess);
        Assert.True(data.SourceRepository.StandardConfirmed);
        Assert.Equal("Fehler: Kein vorhandener Installationsordner gewählt.", data.SourceRepository.LastGitHubUpdateResult);
    }

    [Fact]
    public async Task Protection_check_lifts_only_expired_locks_and_reactivation_clears_the_rest()
    {
        using var app = new TestApp();
        app.Seed(data =>
        {
            // Erika's lock ran out an hour ago, while Max is locked with no end time.
            data.WrongLoginEntries.Add(new AppWrongLoginEntry { UserName = "erika", CounterYes = 5, Locked = true, LockedUntil = DateTime.Now.AddHours(-1) });
            data.WrongLoginEntries.Add(new AppWrongLoginEntry { UserName = "max", CounterYes = 6, Locked = true });
            data.GeoIpProfiles.Add(new AppGeoIpProfile { IpAddress = "127.0.0.9", Blocked = true });
        });
        var client = await app.SignedInClient();

        // The check lifts only Erika's expired lock, leaving Max locked and the geo-IP profile
        // blocked.
        await Post(client, "LongTermSimpleProtectionChecked", new());
        // A snapshot taken between the two posts, so the asserts below see the state after the
        // check alone.
        var checkedData = app.Store.Load();
        await Post(client, "ReactivateWrongLogins", new() { ["wrongLoginCounterUser"] = "max" });

        Assert.False(checkedData.WrongLoginEntries.Single(x => x.UserName == "erika").Locked);
        Assert.True(checkedData.WrongLoginEntries.Single(x => x.UserName == "max").Locked);
        Assert.True(checkedData.GeoIpProfiles.Single().Blocked);
        // After both posts there is exactly one folder under Backups, and it holds two files.
        Assert.Equal(2, Directory.GetFiles(Directory.GetDirectories(Path.Combine(app.DataRoot, "Backups")).Single()).Length);
        var data = app.Store.Load();
        // Reactivating Max removes his wrong-login entry entirely and also unblocks the seeded
        // geo-IP profile.
        Assert.DoesNotContain(data.WrongLoginEntries, x => x.UserName == "max");
        Assert.False(data.GeoIpProfiles.Single().Blocked);
    }

    [Fact]
    public async Task Repair_reports_a_payment_without_document_and_lifecycle_archives_an_inactive_customer()
    {
        using var app = new TestApp();
        Customer customer = null!;
        app.Seed(data =>
        {
            customer = ServiceTests.SeedInvoice(data).Customer;
            // Dating the only document three years back makes its customer inactive for the
            // lifecycle run.
            data.Documents.Single().Date = DateOnly.FromDateTime(DateTime.Today.AddYears(-3));
            // A random DocumentId matches no document, so repair must report this payment.
            data.Payments.Add(new Payment { DocumentId = Guid.NewGuid(), Amount = 5m });
        });
        var client = await app.SignedInClient();

        await Post(client, "RepairData", new());
        var lifecycle = await Post(client, "LifecycleRun", new());

        // Repair changes nothing and logs the orphan payment as its single error.
        Assert.Contains("Reparaturen 0; Warnungen 0; Fehler 1.", File.ReadAllText(Path.Combine(app.DataRoot, "Logs", "system.log")));
        // The redirect message counts one customer handled by the lifecycle run.
        Assert.Contains("1 Kunde(n)", lifecycle);
        Assert.True(app.Store.Load().Customers.Single(x => x.Id == customer.Id).IsArchived);
    }

    [Fact]
    public async Task Legal_texts_are_fetched_from_the_address_in_the_settings()
    {
        var (server, baseUrl) = await Serve(("/rechtstexte", Results.Text("<h1>AGB</h1>", "text/html")));
        await using var _ = server;
        using var app = new TestApp();
        var client = await app.SignedInClient();

        // The legal-text URL points at the local server, with a size limit of 1 MB, and the same
        // post saves the settings and fetches at once.
        var location = await Post(client, "LegalRefreshNow", new() { ["autoRefreshEnabled"] = "true", ["goBob11Url"] = baseUrl + "/rechtstexte", ["goBob11MaxFileSizeMb"] = "1" });

        Assert.Contains("abgerufen und übernommen", location);
        // The fetched HTML is written unchanged under the data root.
        Assert.Equal("<h1>AGB</h1>", File.ReadAllText(Path.Combine(app.DataRoot, "Rechtstexte", "rechtstexte.html")));
        var legal = app.Store.Load().LegalPolicySettings;
        Assert.Equal(baseUrl + "/rechtstexte", legal.GoBob11Url);
        // A successful fetch sets the refresh time.
        Assert.NotEqual(default, legal.LastRefreshAt);
    }

    [Fact]
    public async Task Test_mail_goes_out_with_the_saved_settings_and_the_password_is_never_shown_back()
    {
        using var app = new TestApp();
        var port = ServiceTests.FreePort();
        // netDumbster's server on a free port records every message it receives, so delivery can
        // be checked without a real mail server.
        using var smtp = SimpleSmtpServer.Start(port);
        var client = await app.SignedInClient();
        // Builds the same form for both posts, with only the password varying.
        Dictionary<string, string> Mail(string password) => new()
        {
            ["mailEnabled"] = "true", ["smtpHost"] = "127.0.0.1", ["smtpPort"] = port.ToString(), ["securityMode"] = "None",
            ["password"] = password, ["fromAddress"] = "buero@example.test", ["testRecipient"] = "kunde@example.test"
        };

        await Post(client, "Mail", Mail("geheim"));
        // The test mail is posted with an empty password and is still accepted, so the password
        // saved before is used.
        var location = await Post(client, "TestMail", Mail(""));

        Assert.Contains("akzeptiert", location);
        Assert.Equal("Testmail", Assert.Single(smtp.ReceivedEmail).Subject);
        var mail = app.Store.Load().Mail;
        // The stored value does not contain the plain password, yet decrypts back to it, so the
        // empty password in the test-mail post did not replace it.
        Assert.DoesNotContain("geheim", mail.PasswordEncrypted);
        Assert.Equal("geheim", app.Store.DecryptMailPassword(mail));
        var page = await client.GetStringAsync("/Settings");
        // Neither the plain password nor its encrypted form is rendered back.
        Assert.DoesNotContain("geheim", page);
        Assert.DoesNotContain(mail.PasswordEncrypted, page);
    }

    [Fact]
    public async Task Update_is_checked_downloaded_and_its_install_ends_at_the_updaters_refusal()
    {
        var payload = Encoding.ASCII.GetBytes("payload-zip-bytes");
        // Lower-case hex SHA-256 of the payload, which the manifest publishes next to the relative
        // payload path.
        var sha = Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
        var (server, baseUrl) = await Serve(
            ("/manifest.json", Results.Json(new { version = "99.0.0", update_payload_url = "payload.zip", update_payload_sha256 = sha })),
            ("/payload.zip", Results.Bytes(payload, "application/zip")));
        await using var _ = server;
        // The manifest URL is fed in through configuration as an extra setting.
        using var app = new TestApp("Json", ("Updates:ManifestUrl", baseUrl + "/manifest.json"));
        var client = await app.SignedInClient();

        var check = await Post(client, "UpdateCheck", new());
        var download = await Post(client, "UpdateDownload", new());
        var install = await Post(client, "UpdateInstall", new());

        Assert.Contains("Update verfügbar", check);
        Assert.Contains("heruntergeladen und geprüft", download);
        // The page reports download progress in bytes, here "(17 von 17 Bytes" for the 17-byte
        // payload.
        Assert.Contains($"({payload.Length} von {payload.Length} Bytes", await client.GetStringAsync("/Settings"));
        // The install answer names the Windows updater.
        Assert.Contains("Windows-Updater", install);
    }

    [Fact]
    public async Task A_manifest_without_a_valid_version_offers_nothing_to_download()
    {
        // The version "neu" cannot be read as a version, so nothing is offered for download.
        var (server, baseUrl) = await Serve(("/manifest.json", Results.Json(new { version = "neu", update_payload_url = "payload.zip" })));
        await using var _ = server;
        using var app = new TestApp("Json", ("Updates:ManifestUrl", baseUrl + "/manifest.json"));
        var client = await app.SignedInClient();

        var download = await Post(client, "UpdateDownload", new());

        Assert.Contains("keine gültige Version", download);
        // The Updates folder exists but stays empty; GetFiles would throw if the folder were
        // missing.
        Assert.Empty(Directory.GetFiles(Path.Combine(app.DataRoot, "Updates")));
    }

    [Fact]
    public async Task Sqlite_status_is_shown_and_a_backup_copy_holds_the_data()
    {
        using var app = new TestApp("Sqlite");
        app.Seed(data => ServiceTests.SeedInvoice(data));
        var client = await app.SignedInClient();

        var page = await client.GetStringAsync("/Settings");
        await Post(client, "StorageBackup", new());

        // The storage status table counts the one seeded document.
        Assert.Contains("<tr><th>Belege</th><td>1</td></tr>", page);
        // The page names the migration direction from Sqlite to Json.
        Assert.Contains("Sqlite → Json", page);
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(app.DataRoot, "Backups"), "*.sqlite"));
        // Opens the backup file directly with the SQLite provider and finds the seeded invoice in
        // it.
        Assert.Equal("RE-1001", app.Get<ValteTix.Services.Storage.SqliteDataStorageProvider>().Load(backup).Documents.Single().Number);
    }
}
