/*
 * Integration tests that drive the trip log page through an in-process TestApp, using an
 * HttpClient that has signed in. Each test seeds the store, calls a named page handler by GET or
 * by a form post, then reloads the store or reads the returned HTML, CSV, PDF or JSON to check the
 * result. Post fetches the page first and insists it renders a form for the handler, so a handler
 * the page does not offer fails the test even if its endpoint exists. OpenTrip is the shared
 * fixture for most tests: an open trip of the admin on a vehicle at km 100.
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using ValteTix.Models;

namespace ValteTix.Tests;

public class TripLogTests
{
    /// <summary>
    /// StartTrip stores the signed-in client's employee as this id, so it must equal the id of the
    /// admin employee that signing in adds.
    /// </summary>
    private static readonly Guid Admin = Guid.Parse("6f1c1a52-3c1e-4d8f-9a59-2f4f5b0c7a11");

    /// <summary>Posts the fields to the handler, after checking that the page renders a form for it.</summary>
    private static async Task<HttpResponseMessage> Post(HttpClient client, string handler, Dictionary<string, string> fields)
    {
        Assert.Contains($"action=\"/TripLog?handler={handler}\"", await client.GetStringAsync("/TripLog"));
        return await TestApp.PostFormAsync(client, "/TripLog?handler=" + handler, fields, "/TripLog");
    }

    /// <summary>Signs in (which adds the admin employee) and seeds a vehicle and an open trip of the admin from km 100.</summary>
    private static async Task<(HttpClient Client, Vehicle Vehicle, TripLogEntry Trip)> OpenTrip(TestApp app)
    {
        var client = await app.SignedInClient();
        // The vehicle odometer and the trip's start reading are both 100, so every distance below
        // is the end reading minus 100.
        var vehicle = new Vehicle { Name = "Caddy", LicensePlate = "M-AB 1", Odometer = 100 };
        var trip = new TripLogEntry { VehicleId = vehicle.Id, EmployeeId = Admin, Purpose = "Kunde Huber", Status = "Unterwegs", StartedAt = DateTime.Now, StartOdometer = 100 };
        app.Seed(data => { data.Vehicles.Add(vehicle); data.TripLog.Add(trip); });
        return (client, vehicle, trip);
    }

    [Fact]
    public async Task Start_takes_the_vehicles_last_reading_and_the_company_address()
    {
        using var app = new TestApp();
        var (client, vehicle, _) = await OpenTrip(app);
        // Closing the seeded trip at 150 and adding an older trip that ended at 120 means the
        // expected start of 150 differs from both the vehicle odometer (100) and the earlier trip.
        // The start reading therefore has to come from the trip log, not from the vehicle.
        app.Seed(data =>
        {
            data.TripLog[0].FinishedAt = DateTime.Now;
            data.TripLog[0].EndOdometer = 150;
            data.TripLog.Add(new TripLogEntry { VehicleId = vehicle.Id, StartedAt = DateTime.Now.AddDays(-2), FinishedAt = DateTime.Now.AddDays(-1), EndOdometer = 120 });
            data.Company.Street = "Hauptstr. 1";
            data.Company.Zip = "80331";
            data.Company.City = "München";
        });

        await Post(client, "StartTrip", new() { ["vehicleId"] = vehicle.Id.ToString(), ["purpose"] = "Baumarkt", ["latitude"] = "48.1", ["longitude"] = "11.5" });

        var trip = app.Store.Load().TripLog.Single(x => x.Purpose == "Baumarkt");
        Assert.Equal(150, trip.StartOdometer);
        // The start address is joined from the company fields as "Street, Zip City".
        Assert.Equal("Hauptstr. 1, 80331 München", trip.StartAddress);
        // The posted latitude text "48.1" arrives as the decimal 48.1, and the trip belongs to the
        // signed-in admin with status Unterwegs.
        Assert.Equal(("Unterwegs", Admin, 48.1m), (trip.Status, trip.EmployeeId!.Value, trip.StartGeo.Latitude!.Value));
    }

    [Fact]
    public async Task Arrival_is_stored()
    {
        using var app = new TestApp();
        var (client, _, trip) = await OpenTrip(app);

        await Post(client, "MarkArrival", new() { ["id"] = trip.Id.ToString(), ["destinationAddress"] = "Marienplatz 1" });

        var stored = app.Store.Load().TripLog.Single();
        Assert.Equal(("Beim Kunden", "Marienplatz 1"), (stored.Status, stored.DestinationAddress));
        Assert.NotNull(stored.ArrivedAt);
    }

    [Fact]
    public async Task Finish_refuses_an_end_reading_below_the_start_then_computes_the_distance_and_raises_the_odometer()
    {
        using var app = new TestApp();
        var (client, _, trip) = await OpenTrip(app);

        // An end reading of 99 lies below the start of 100, so it is refused: the trip stays open
        // and the error shows on the page the response redirects to.
        var refused = await Post(client, "FinishTrip", new() { ["id"] = trip.Id.ToString(), ["endOdometer"] = "99" });
        Assert.Equal("Unterwegs", app.Store.Load().TripLog.Single().Status);
        Assert.Contains("End-km darf nicht kleiner als Start-km sein.", await client.GetStringAsync(refused.Headers.Location));
        // Accepted case: 142.5 − 100 gives a distance of 42.5, and the vehicle odometer moves up
        // to the new end reading.
        await Post(client, "FinishTrip", new() { ["id"] = trip.Id.ToString(), ["endOdometer"] = "142.5" });

        var data = app.Store.Load();
        Assert.Equal(("Abgeschlossen", 42.5m), (data.TripLog.Single().Status, data.TripLog.Single().DistanceKm!.Value));
        Assert.Equal(142.5m, data.Vehicles.Single().Odometer);
    }

    [Fact]
    public async Task Cancel_keeps_the_trip_as_canceled()
    {
        using var app = new TestApp();
        var (client, _, trip) = await OpenTrip(app);

        await Post(client, "CancelTrip", new() { ["id"] = trip.Id.ToString() });

        Assert.Equal("Storniert", app.Store.Load().TripLog.Single().Status);
    }

    [Fact]
    public async Task Edit_form_saves_the_trip_and_refuses_an_end_below_the_start()
    {
        using var app = new TestApp();
        var (client, vehicle, trip) = await OpenTrip(app);
        // With focusTripId the page renders the edit form for that trip, which carries the trip id
        // as a hidden field.
        var form = await client.GetStringAsync($"/TripLog?focusTripId={trip.Id}");
        Assert.Contains($"name=\"id\" value=\"{trip.Id}\"", form);
        var fields = new Dictionary<string, string>
        {
            ["id"] = trip.Id.ToString(), ["vehicleId"] = vehicle.Id.ToString(), ["employeeId"] = Admin.ToString(), ["purpose"] = "Kunde Maier",
            ["status"] = "Abgeschlossen", ["startedAt"] = "2026-05-04T08:00", ["startOdometer"] = "100", ["endOdometer"] = "90"
        };

        // An end of 90 below a start of 100 is refused as a whole, so even the changed purpose is
        // not saved.
        await Post(client, "SaveTrip", fields);
        Assert.Equal("Kunde Huber", app.Store.Load().TripLog.Single().Purpose);
        fields["endOdometer"] = "130";
        // With an end of 130 the save goes through, the distance is 130 − 100 = 30, and the
        // vehicle odometer is raised to 130.
        await Post(client, "SaveTrip", fields);

        var data = app.Store.Load();
        var saved = data.TripLog.Single();
        Assert.Equal(("Kunde Maier", "Abgeschlossen", new DateTime(2026, 5, 4, 8, 0, 0), 30m), (saved.Purpose, saved.Status, saved.StartedAt, saved.DistanceKm!.Value));
        Assert.Equal(130m, data.Vehicles.Single().Odometer);
    }

    [Fact]
    public async Task An_edited_trips_distance_follows_its_odometer()
    {
        using var app = new TestApp();
        var (client, _, trip) = await OpenTrip(app);
        // Seeds a consistent finished trip (142 − 100 = 42). The regex value group is optional, so
        // an empty distance field yields an empty string.
        app.Seed(data => { data.TripLog[0].EndOdometer = 142; data.TripLog[0].DistanceKm = 42; });
        var form = await client.GetStringAsync($"/TripLog?focusTripId={trip.Id}");
        var distance = System.Text.RegularExpressions.Regex.Match(form, "Strecke km <input name=\"distanceKm\" type=\"number\" step=\"0.1\"(?: value=\"([^\"]*)\")?").Groups[1].Value;

        // The form's old distance is posted back unchanged while the end reading becomes 150. The
        // expected 50 (150 − 100) shows that saving recomputes the distance from the odometer
        // readings instead of keeping the posted value.
        await Post(client, "SaveTrip", new() { ["id"] = trip.Id.ToString(), ["startOdometer"] = "100", ["endOdometer"] = "150", ["distanceKm"] = distance });

        Assert.Equal(50m, app.Store.Load().TripLog.Single().DistanceKm);
    }

    [Fact]
    public async Task Delete_removes_the_trip()
    {
        using var app = new TestApp();
        var (client, _, trip) = await OpenTrip(app);

        await Post(client, "DeleteTrip", new() { ["id"] = trip.Id.ToString() });

        Assert.Empty(app.Store.Load().TripLog);
    }

    [Fact]
    public async Task Visitor_who_is_not_signed_in_is_sent_to_login()
    {
        using var app = new TestApp();

        var response = await app.Client().GetAsync("/TripLog");

        Assert.Contains("/Login?ReturnUrl=%2FTripLog", response.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Page_shows_only_the_own_unfinished_trips_as_open()
    {
        using var app = new TestApp();
        var (client, _, own) = await OpenTrip(app);
        // Three trips that must not count as open for the admin: one of another employee, one
        // whose status is a lowercase "abgeschlossen" yet still counts as finished, and a canceled
        // one.
        var other = new TripLogEntry { EmployeeId = Guid.NewGuid(), Status = "Unterwegs", StartedAt = DateTime.Now };
        var closed = new TripLogEntry { EmployeeId = Admin, Status = "abgeschlossen", StartedAt = DateTime.Now };
        var canceled = new TripLogEntry { EmployeeId = Admin, Status = "Storniert", StartedAt = DateTime.Now };
        app.Seed(data => data.TripLog.AddRange([other, closed, canceled]));

        var html = await client.GetStringAsync("/TripLog");

        // Splitting on the marker and skipping the first piece leaves one piece per occurrence, so
        // exactly one open trip must be rendered.
        Assert.Single(html.Split("class=\"trip-open\"").Skip(1));
        // The single open trip's arrival form must carry the admin's own trip id.
        Assert.Matches($"handler=MarkArrival\">\\s*<input type=\"hidden\" name=\"id\" value=\"{own.Id}\"", html);
    }

    [Fact]
    public async Task List_filters_by_inclusive_period_vehicle_and_text()
    {
        using var app = new TestApp();
        var (client, vehicle, _) = await OpenTrip(app);
        app.Seed(data => data.TripLog.AddRange(
        [
            new TripLogEntry { VehicleId = Guid.NewGuid(), Purpose = "Kunde Fremdwagen", StartedAt = DateTime.Now },
            new TripLogEntry { VehicleId = vehicle.Id, Purpose = "Kunde Alt", StartedAt = new DateTime(2026, 3, 1, 23, 0, 0) },
            new TripLogEntry { VehicleId = vehicle.Id, Purpose = "Tanken", StartedAt = DateTime.Now }
        ]));

        // The lowercase query "kunde" still matches "Kunde …", so the text filter ignores case.
        // The vehicle filter drops the other vehicle's trip, and the default period leaves out the
        // older trip.
        var filtered = await client.GetStringAsync($"/TripLog?vehicleId={vehicle.Id}&q=kunde");
        // Here from is later than to. The page swaps them, echoes the earlier day in the form, and
        // still lists the trip at 23:00 on the later day, so the end day counts in full.
        var swapped = await client.GetStringAsync("/TripLog?from=2026-03-01&to=2026-02-01");

        Assert.Contains("<td>Kunde Huber</td>", filtered);
        Assert.DoesNotContain("<td>Kunde Fremdwagen</td>", filtered);
        Assert.DoesNotContain("<td>Tanken</td>", filtered);
        Assert.DoesNotContain("<td>Kunde Alt</td>", filtered);
        Assert.Contains("<td>Kunde Alt</td>", swapped);
        Assert.Contains("value=\"2026-02-01\"", swapped);
        Assert.DoesNotContain("<td>Kunde Huber</td>", swapped);
    }

    [Fact]
    public async Task Csv_export_lists_the_filtered_trips_with_german_numbers()
    {
        using var app = new TestApp();
        var (client, _, _) = await OpenTrip(app);
        // The notes hold a quote and a semicolon, and the purpose starts with "+", to exercise CSV
        // escaping.
        app.Seed(data => { data.TripLog[0].EndOdometer = 142.5m; data.TripLog[0].Notes = "Tor \"B\"; hinten"; data.TripLog[0].Purpose = "+49 89 123456 anrufen"; });
        var page = await client.GetStringAsync("/TripLog");
        // The export link is taken from the page itself, so it keeps the page's current filters.
        // It is HTML-decoded because the href encodes "&" as "&amp;".
        var link = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(page, "href=\"([^\"]*handler=Export[^\"]*)\"").Groups[1].Value);

        var response = await client.GetAsync(link);
        var csv = Encoding.UTF8.GetString(await response.Content.ReadAsByteArrayAsync());

        Assert.StartsWith("a4w-fahrtenbuch-", response.Content.Headers.ContentDisposition!.FileName);
        // Every field is quoted and separated by semicolons, and the employee appears by name
        // rather than by id.
        Assert.Contains("\"Caddy\";\"M-AB 1\";\"Administrator\"", csv);
        // Numbers use a decimal comma with one decimal place. The distance 42,5 is computed from
        // 142,5 − 100,0, since none is stored.
        Assert.Contains("\"100,0\";\"142,5\";\"42,5\"", csv);
        // Quotes inside a field are doubled, and the semicolon stays inside the quoted field.
        Assert.Contains("\"Tor \"\"B\"\"; hinten\"", csv);
        // A leading "+" gets an apostrophe prefix, so a spreadsheet shows the cell as text rather
        // than reading it as a formula.
        Assert.Contains("\"'+49 89 123456 anrufen\"", csv);
    }

    [Fact]
    public async Task Html_report_sums_stored_and_calculated_distances_and_the_pdf_is_printed()
    {
        using var app = new TestApp();
        var (client, _, _) = await OpenTrip(app);
        app.Seed(data =>
        {
            data.TripLog[0].EndOdometer = 142.5m;
            // This trip has no odometer readings, only a stored distance of 10.
            data.TripLog.Add(new TripLogEntry { Purpose = "Ohne km", StartedAt = DateTime.Now, DistanceKm = 10 });
        });

        var html = await client.GetStringAsync("/TripLog?handler=ReportHtml");
        var pdf = await client.GetAsync("/TripLog?handler=ReportPdf");

        // The total adds the stored 10 to the computed 42.5 (142.5 − 100) of the seeded trip,
        // giving 52,5.
        Assert.Contains("<span>Summe km</span><strong>52,5</strong>", html);
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType!.MediaType);
        // The body must begin with the PDF file signature.
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(await pdf.Content.ReadAsByteArrayAsync())[..5]);
    }

    [Fact]
    public async Task Reverse_geocoding_asks_the_service_only_when_switched_on_and_answers_the_nearest_place()
    {
        // In-process equivalent of stubs/geocoding: the nearest place of a small table.
        (string City, double Lat, double Lon)[] places = [("50667 Köln", 50.94, 6.96), ("80331 München", 48.14, 11.58)];
        // Port 0 lets the operating system pick a free port; service.Urls holds the actual address
        // only once StartAsync has run.
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var service = builder.Build();
        service.MapGet("/reverse", (double lat, double lon) =>
        {
            // Picks the place with the smallest squared difference in latitude and longitude. For
            // 48.2/11.5 that is the München entry.
            var place = places.MinBy(p => Math.Pow(p.Lat - lat, 2) + Math.Pow(p.Lon - lon, 2));
            // The table entry is split into its first five characters as the postcode and the text
            // after the space as the city.
            return Results.Json(new { address = new { road = "Markt", house_number = "1", postcode = place.City[..5], city = place.City[6..] } });
        });
        await service.StartAsync();
        using var app = new TestApp("Json", ("ReverseGeocoding:BaseUrl", service.Urls.First()));
        var client = await app.SignedInClient();

        // No provider is set yet, so the handler reports that the address lookup is off.
        var off = await client.GetStringAsync("/TripLog?handler=ReverseGeocode&latitude=48.2&longitude=11.5");
        // Switching the provider on in stored settings enables the lookup for the next request.
        app.Seed(data => data.AdvancedFeatures.TripLogReverseGeocodingProvider = "OpenStreetMap");
        var on = await client.GetStringAsync("/TripLog?handler=ReverseGeocode&latitude=48.2&longitude=11.5");

        Assert.Contains("Adresssuche ist nicht aktiviert.", off);
        Assert.Equal("{\"ok\":true,\"address\":\"Markt 1, 80331 M\\u00FCnchen\"}", on);
    }
}
