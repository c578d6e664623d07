/*
 * Razor page handlers for the trip log: listing, manual editing, a start, arrive, finish and
 * cancel flow for live trips, deletion, CSV, HTML and PDF export, and reverse geocoding of GPS
 * positions. Each handler loads the whole EvtetecData from EvtetecStore and changes it in memory.
 * Posts that change a trip save the data back, then redirect to /TripLog with a TempData message.
 * OnGet fills the page's fields, and the predicate helpers and VehicleLabel read that state, so
 * they depend on OnGet having run first. Odometer readings flow from trips into Vehicle.Odometer
 * through SyncVehicleOdometer.
 */
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ValteTix.Pages;

[Authorize]
public sealed partial class TripLogModel : PageModel
{
    /// <summary>
    /// Shared across requests so one client serves every lookup; the 10-second timeout makes a slow
    /// lookup throw, and the catch in OnGetReverseGeocode turns that into an error message.
    /// </summary>
    private static readonly HttpClient ReverseGeocodingHttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Filled by OnGet; before that it is an empty EvtetecData, so VehicleLabel returns "" for
    /// every id.
    /// </summary>
    private EvtetecData data = new();
    /// <summary>
    /// Set from the focusTripId query value and read by IsSelectedTrip.
    /// </summary>
    private Guid? selectedTripId;

    public DateOnly startFrom { get; private set; }
    public DateOnly endTo { get; private set; }
    public Guid? filterVehicleId { get; private set; }
    public string q { get; private set; } = "";
    public Guid? tenantId { get; private set; }
    public Guid? employeeId { get; private set; }
    public List<Vehicle> Vehicles { get; private set; } = new();
    public List<TripLogEntry> OpenTrips { get; private set; } = new();
    public List<TripLogEntry> Trips { get; private set; } = new();
    public TripLogEntry? FocusTrip { get; private set; }

    public void OnGet([FromServices] EvtetecStore store, string? from, string? to, Guid? vehicleId, string? q, Guid? focusTripId)
    {
        data = store.Load();
        tenantId = EvtetecStore.CurrentTenantId(data, Request);
        employeeId = EvtetecStore.CurrentEmployeeId(data, Request);
        (startFrom, endTo) = TripExportRange(from, to);
        filterVehicleId = vehicleId;
        this.q = q ?? "";
        selectedTripId = focusTripId;
        // The fields above are assigned first because IsActiveTenantVehicle, IsOpenTripOfEmployee
        // and IsSelectedTrip read tenantId, employeeId and selectedTripId instead of taking them
        // as arguments.
        Vehicles = data.Vehicles.Where(IsActiveTenantVehicle).ToList();
        OpenTrips = data.TripLog.Where(IsOpenTripOfEmployee).ToList();
        // The list and the three export handlers share TripExportRange and FilterTripRows, so the
        // same query values select the same rows.
        Trips = FilterTripRows(data, tenantId, vehicleId, startFrom, endTo, q);
        // Searches the whole log; null when no focusTripId was given or the id is not in the log.
        FocusTrip = selectedTripId.HasValue ? data.TripLog.FirstOrDefault(IsSelectedTrip) : null;
    }

    /// <summary>
    /// A vehicle is listed when it is active and either no current tenant is known, the vehicle has
    /// no tenant, or both tenants match, so vehicles without a tenant show for every tenant.
    /// </summary>
    internal bool IsActiveTenantVehicle(Vehicle x) =>
        !x.IsInactive && (!tenantId.HasValue || !x.TenantId.HasValue || x.TenantId == tenantId);

    /// <summary>
    /// Guid? equality treats two nulls as equal, so with no current employee the trips without an
    /// employee match; the tenant is not checked here.
    /// </summary>
    internal bool IsOpenTripOfEmployee(TripLogEntry x) =>
        x.EmployeeId == employeeId &&
        !x.Status.Equals("Abgeschlossen", StringComparison.OrdinalIgnoreCase) &&
        !x.Status.Equals("Storniert", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only called after OnGet checked selectedTripId.HasValue; with a null selectedTripId the !
    /// access would throw.
    /// </summary>
    internal bool IsSelectedTrip(TripLogEntry x) => x.Id == selectedTripId!.Value;

    /// <summary>
    /// Example: plate "AB 123" and name "Van" give "AB 123 · Van"; a blank plate gives just "Van";
    /// a null or unknown id gives "".
    /// </summary>
    internal string VehicleLabel(Guid? id)
    {
        var vehicle = data.Vehicles.FirstOrDefault(x => x.Id == id);
        if (vehicle is null)
        {
            return "";
        }

        return !string.IsNullOrWhiteSpace(vehicle.LicensePlate)
            ? vehicle.LicensePlate + " · " + vehicle.Name
            : vehicle.Name;
    }

    /// <summary>
    /// Creates or fully overwrites a trip from the edit form. An id that is null or not in the log
    /// yields a new entry, which is appended only after validation passes, so a rejected new trip
    /// is not stored.
    /// </summary>
    public IActionResult OnPostSaveTrip(
        [FromServices] EvtetecStore store,
        Guid? id,
        Guid? tenantId,
        Guid? vehicleId,
        Guid? employeeId,
        Guid? customerId,
        Guid? projectId,
        Guid? workEntryId,
        string? purpose,
        string? tripType,
        string? status,
        DateTime startedAt,
        DateTime? arrivedAt,
        DateTime? finishedAt,
        string? startAddress,
        string? destinationAddress,
        string? endAddress,
        decimal? startOdometer,
        decimal? endOdometer,
        decimal? distanceKm,
        string? notes)
    {
        var data = store.Load();
        var trip = id.HasValue
            ? data.TripLog.FirstOrDefault(x => x.Id == id.Value)
            : null;
        if (trip is null)
        {
            trip = new TripLogEntry { CreatedAt = DateTime.Now };
        }

        // Only checked when both readings are present; start 12000 with end 11990 is rejected
        // before any field is written, while a missing reading passes.
        if (startOdometer.HasValue && endOdometer.HasValue && endOdometer < startOdometer)
        {
            TempData["TripLogMessage"] = "End-km darf nicht kleiner als Start-km sein.";
            return RedirectToPage("/TripLog", new { focusTripId = trip.Id });
        }

        ApplyTripFields(trip, tenantId, vehicleId, employeeId, customerId, projectId, workEntryId, purpose, tripType, status, startedAt, arrivedAt, finishedAt, startAddress, destinationAddress, endAddress, startOdometer, endOdometer, distanceKm, notes);
        // Contains compares references, so a trip found in the log above is not added twice, while
        // a new entry is appended.
        if (!data.TripLog.Contains(trip))
        {
            data.TripLog.Add(trip);
        }

        // Runs after the fields are applied so it sees the new EndOdometer, and before Save so the
        // vehicle change is stored in the same write.
        SyncVehicleOdometer(data, trip);
        store.Save(data);
        TempData["TripLogMessage"] = "Fahrt wurde gespeichert.";
        return RedirectToPage("/TripLog");
    }

    /// <summary>
    /// Starts a live trip: the employee comes from EvtetecStore.CurrentEmployeeId for the request,
    /// not from the form, and TripType is fixed to "Betrieblich", Status to "Unterwegs" and
    /// StartedAt to now.
    /// </summary>
    public IActionResult OnPostStartTrip(
        [FromServices] EvtetecStore store,
        Guid? tenantId,
        Guid? vehicleId,
        Guid? customerId,
        Guid? projectId,
        Guid? workEntryId,
        string? purpose,
        string? startAddress,
        string? destinationAddress,
        decimal? startOdometer,
        decimal? latitude,
        decimal? longitude,
        decimal? accuracy)
    {
        var data = store.Load();
        var currentEmployeeId = EvtetecStore.CurrentEmployeeId(data, Request);
        // Without a typed start reading, the latest known reading of the vehicle is used. Trips of
        // any status are ordered newest first by FinishedAt, or StartedAt when unfinished, and the
        // first non-null EndOdometer ?? StartOdometer wins. A trip finished yesterday at 12150
        // beats one finished last week at 12000; with no readings at all the vehicle's Odometer is
        // used. An unknown vehicle id leaves the reading null.
        if (!startOdometer.HasValue && vehicleId.HasValue)
        {
            var vehicle = data.Vehicles.FirstOrDefault(x => x.Id == vehicleId.Value);
            if (vehicle is not null)
            {
                startOdometer = data.TripLog
                    .Where(x => x.VehicleId == vehicle.Id)
                    .OrderByDescending(x => x.FinishedAt ?? x.StartedAt)
                    .Select(x => x.EndOdometer ?? x.StartOdometer)
                    .FirstOrDefault(x => x.HasValue)
                    ?? vehicle.Odometer;
            }
        }

        // A blank start address falls back to the company's street and "Zip City", joined with ",
        // " and skipping empty parts; street "S 1", zip "12345" and city "C" give "S 1, 12345 C".
        var trip = new TripLogEntry
        {
            TenantId = tenantId,
            VehicleId = vehicleId,
            EmployeeId = currentEmployeeId,
            CustomerId = customerId,
            ProjectId = projectId,
            WorkEntryId = workEntryId,
            Purpose = purpose?.Trim() ?? "",
            TripType = "Betrieblich",
            Status = "Unterwegs",
            StartedAt = DateTime.Now,
            StartAddress = string.IsNullOrWhiteSpace(startAddress)
                ? string.Join(", ", new[] { data.Company.Street, $"{data.Company.Zip} {data.Company.City}".Trim() }.Where(x => !string.IsNullOrWhiteSpace(x)))
                : startAddress.Trim(),
            DestinationAddress = destinationAddress?.Trim() ?? "",
            StartOdometer = startOdometer,
            StartGeo = new TripGeoPoint { Latitude = latitude, Longitude = longitude, AccuracyMeters = accuracy },
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.Now
        };

        data.TripLog.Add(trip);
        store.Save(data);
        TempData["TripLogMessage"] = "Fahrt wurde gestartet.";
        return RedirectToPage("/TripLog", new { started = 1 });
    }

    /// <summary>
    /// Sets ArrivedAt to now and Status to "Beim Kunden", which keeps the trip open. A blank
    /// destination keeps the stored one, while ArrivalGeo is always replaced, even with null
    /// coordinates.
    /// </summary>
    public IActionResult OnPostMarkArrival(
        [FromServices] EvtetecStore store,
        Guid id,
        string? destinationAddress,
        decimal? latitude,
        decimal? longitude,
        decimal? accuracy)
    {
        var data = store.Load();
        var trip = data.TripLog.FirstOrDefault(x => x.Id == id);
        if (trip is not null)
        {
            trip.ArrivedAt = DateTime.Now;
            trip.Status = "Beim Kunden";
            if (!string.IsNullOrWhiteSpace(destinationAddress))
            {
                trip.DestinationAddress = destinationAddress.Trim();
            }

            trip.ArrivalGeo = new TripGeoPoint { Latitude = latitude, Longitude = longitude, AccuracyMeters = accuracy };
            trip.UpdatedAt = DateTime.Now;
            store.Save(data);
        }

        // Set whether or not the id was found; only a found trip is saved.
        TempData["TripLogMessage"] = "Ankunft wurde gespeichert.";
        return RedirectToPage("/TripLog");
    }

    public IActionResult OnPostFinishTrip(
        [FromServices] EvtetecStore store,
        Guid id,
        string? destinationAddress,
        string? endAddress,
        decimal? endOdometer,
        decimal? distanceKm,
        decimal? latitude,
        decimal? longitude,
        decimal? accuracy)
    {
        var data = store.Load();
        var trip = data.TripLog.FirstOrDefault(x => x.Id == id);
        if (trip is not null)
        {
            // Checked against the stored StartOdometer before anything changes, so a rejected
            // finish leaves the trip open and focuses it on the page.
            if (trip.StartOdometer.HasValue && endOdometer.HasValue && endOdometer < trip.StartOdometer)
            {
                TempData["TripLogMessage"] = "End-km darf nicht kleiner als Start-km sein.";
                return RedirectToPage("/TripLog", new { focusTripId = id });
            }

            trip.FinishedAt = DateTime.Now;
            trip.Status = "Abgeschlossen";
            if (!string.IsNullOrWhiteSpace(destinationAddress))
            {
                trip.DestinationAddress = destinationAddress.Trim();
            }
            // A null endAddress keeps the stored value; any other value, even one that trims to
            // "", replaces it.
            trip.EndAddress = endAddress?.Trim() ?? trip.EndAddress;
            trip.EndOdometer = endOdometer;
            // An explicit distance wins; otherwise it is end minus start, so 12150 - 12000 gives
            // 150, and it is null when a reading is missing.
            trip.DistanceKm = distanceKm ?? ((trip.StartOdometer is not null && endOdometer is not null && endOdometer >= trip.StartOdometer) ? endOdometer - trip.StartOdometer : null);
            trip.EndGeo = new TripGeoPoint { Latitude = latitude, Longitude = longitude, AccuracyMeters = accuracy };
            trip.UpdatedAt = DateTime.Now;
            SyncVehicleOdometer(data, trip);
            store.Save(data);
        }

        TempData["TripLogMessage"] = "Fahrt wurde abgeschlossen.";
        return RedirectToPage("/TripLog");
    }

    public IActionResult OnPostCancelTrip([FromServices] EvtetecStore store, Guid id)
    {
        var data = store.Load();
        var trip = data.TripLog.FirstOrDefault(x => x.Id == id);
        if (trip is not null)
        {
            // Only Status and UpdatedAt change; times and readings stay, and IsOpenTripOfEmployee
            // no longer lists the trip.
            trip.Status = "Storniert";
            trip.UpdatedAt = DateTime.Now;
            store.Save(data);
        }

        TempData["TripLogMessage"] = "Fahrt wurde storniert.";
        return RedirectToPage("/TripLog");
    }

    public IActionResult OnPostDeleteTrip([FromServices] EvtetecStore store, Guid id)
    {
        var data = store.Load();
        // RemoveAll drops every entry with that id; the data is saved only when at least one was
        // removed.
        var removed = data.TripLog.RemoveAll(x => x.Id == id);
        if (removed > 0)
        {
            store.Save(data);
            TempData["TripLogMessage"] = "Fahrt wurde gelöscht.";
        }
        else
        {
            TempData["TripLogMessage"] = "Fahrt wurde nicht gefunden.";
        }

        return RedirectToPage("/TripLog");
    }

    public IActionResult OnGetExport([FromServices] EvtetecStore store, string? q, Guid? vehicleId, string? from, string? to)
    {
        var data = store.Load();
        var tenantId = EvtetecStore.CurrentTenantId(data, Request);
        var range = TripExportRange(from, to);
        var rows = FilterTripRows(data, tenantId, vehicleId, range.From, range.To, q);
        var csv = BuildTripCsv(data, rows);
        // Prepends the UTF-8 byte order mark so programs that check for it detect the encoding of
        // the CSV.
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray();
        return File(bytes, "text/csv; charset=utf-8", TripExportFileName("csv", range.From, range.To));
    }

    public IActionResult OnGetReportHtml([FromServices] EvtetecStore store, string? q, Guid? vehicleId, string? from, string? to)
    {
        var data = store.Load();
        var tenantId = EvtetecStore.CurrentTenantId(data, Request);
        var range = TripExportRange(from, to);
        var rows = FilterTripRows(data, tenantId, vehicleId, range.From, range.To, q);
        // The last argument is a failure text; "" here means the report shows none.
        return Content(BuildTripReportHtml(data, rows, range.From, range.To, q, vehicleId, ""), "text/html; charset=utf-8");
    }

    public IActionResult OnGetReportPdf([FromServices] EvtetecStore store, string? q, Guid? vehicleId, string? from, string? to)
    {
        var data = store.Load();
        var tenantId = EvtetecStore.CurrentTenantId(data, Request);
        var range = TripExportRange(from, to);
        var rows = FilterTripRows(data, tenantId, vehicleId, range.From, range.To, q);
        var html = BuildTripReportHtml(data, rows, range.From, range.To, q, vehicleId, "");
        // If PDF creation fails, the same rows are returned as an HTML report carrying the failure
        // text instead of a file.
        if (TryBuildPdf(html, out var bytes, out var failure))
        {
            return File(bytes, "application/pdf", TripExportFileName("pdf", range.From, range.To));
        }

        return Content(BuildTripReportHtml(data, rows, range.From, range.To, q, vehicleId, failure), "text/html; charset=utf-8");
    }

    /// <summary>
    /// Answers with JSON holding ok and either address or message; every failure path, including
    /// exceptions, returns ok=false rather than an error status.
    /// </summary>
    public async Task<IActionResult> OnGetReverseGeocode([FromServices] EvtetecStore store, [FromServices] IConfiguration configuration, decimal? latitude, decimal? longitude)
    {
        // Lookup runs only when the saved setting equals "OpenStreetMap", ignoring case.
        if (!string.Equals(store.Load().AdvancedFeatures.TripLogReverseGeocodingProvider, "OpenStreetMap", StringComparison.OrdinalIgnoreCase))
        {
            return new JsonResult(new { ok = false, message = "Adresssuche ist nicht aktiviert." });
        }

        // Both coordinates must be present, with latitude within -90..90 and longitude within
        // -180..180; a latitude of 91 is refused before any request is sent.
        if (latitude is null || longitude is null || latitude is < -90 or > 90 || longitude is < -180 or > 180)
        {
            return new JsonResult(new { ok = false, message = "GPS-Koordinaten sind unvollstaendig." });
        }

        try
        {
            // Invariant culture keeps "." as the decimal separator; under a German culture 48.1
            // would format as "48,1" and break the query.
            var lat = latitude.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var lon = longitude.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var url = $"https://nominatim.openstreetmap.org/reverse?format=jsonv2&lat={Uri.EscapeDataString(lat)}&lon={Uri.EscapeDataString(lon)}&zoom=18&addressdetails=1&accept-language=de";
            // A configured ReverseGeocoding:BaseUrl replaces the public Nominatim host, with
            // trailing slashes trimmed so the path stays "/reverse".
            if (!string.IsNullOrWhiteSpace(configuration["ReverseGeocoding:BaseUrl"])) url = url.Replace("https://nominatim.openstreetmap.org", configuration["ReverseGeocoding:BaseUrl"]!.TrimEnd('/'));
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd("BRATARA-Auftrag4Works/1.0");
            request.Headers.Accept.ParseAdd("application/json");
            using var response = await ReverseGeocodingHttpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return new JsonResult(new { ok = false, message = "Adresse konnte nicht ermittelt werden." });
            }

            await using var stream = await response.Content.ReadAsStreamAsync();
            using var document = await JsonDocument.ParseAsync(stream);
            var address = FormatNominatimAddress(document.RootElement);
            return string.IsNullOrWhiteSpace(address)
                ? new JsonResult(new { ok = false, message = "Keine passende Adresse gefunden." })
                : new JsonResult(new { ok = true, address });
        }
        catch
        {
            // Catches everything, including the timeout of the shared client and a body that is
            // not valid JSON.
            return new JsonResult(new { ok = false, message = "Adresssuche ist aktuell nicht erreichbar." });
        }
    }

    /// <summary>
    /// The first of the named properties that holds text, else "".
    /// </summary>
    private static string TripJsonPart(JsonElement element, params string[] names)
        => names.Select(name => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null)
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";

    /// <summary>
    /// Builds "road number, postcode city" from Nominatim's address object, each part taking the
    /// first filled key in priority order. Pedestrian "P", house_number "3", postcode "12345" and
    /// town "T" give "P 3, 12345 T". Missing parts drop out together with their separators. When
    /// nothing is left, or there is no address object, display_name is used, and otherwise "".
    /// </summary>
    private static string FormatNominatimAddress(JsonElement root)
    {
        if (!root.TryGetProperty("address", out var address) || address.ValueKind != JsonValueKind.Object)
        {
            return root.TryGetProperty("display_name", out var displayName) ? displayName.GetString() ?? "" : "";
        }

        var road = TripJsonPart(address, "road", "pedestrian", "footway", "path", "residential", "cycleway");
        var houseNumber = TripJsonPart(address, "house_number");
        var postcode = TripJsonPart(address, "postcode");
        var city = TripJsonPart(address, "city", "town", "village", "municipality", "hamlet");
        var street = string.Join(" ", new[] { road, houseNumber }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
        var locality = $"{postcode} {city}".Trim();
        var pretty = string.Join(", ", new[] { street, locality }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (!string.IsNullOrWhiteSpace(pretty))
        {
            return pretty;
        }

        return root.TryGetProperty("display_name", out var fallback) ? fallback.GetString() ?? "" : "";
    }

    /// <summary>
    /// Overwrites every field from the form, so a value left out clears the stored one rather than
    /// keeping it; only TripType, Status and StartedAt get defaults ("Betrieblich", "Entwurf" and
    /// now).
    /// </summary>
    private static void ApplyTripFields(
        TripLogEntry trip,
        Guid? tenantId,
        Guid? vehicleId,
        Guid? employeeId,
        Guid? customerId,
        Guid? projectId,
        Guid? workEntryId,
        string? purpose,
        string? tripType,
        string? status,
        DateTime startedAt,
        DateTime? arrivedAt,
        DateTime? finishedAt,
        string? startAddress,
        string? destinationAddress,
        string? endAddress,
        decimal? startOdometer,
        decimal? endOdometer,
        decimal? distanceKm,
        string? notes)
    {
        trip.TenantId = tenantId;
        trip.VehicleId = vehicleId;
        trip.EmployeeId = employeeId;
        trip.CustomerId = customerId;
        trip.ProjectId = projectId;
        trip.WorkEntryId = workEntryId;
        trip.Purpose = purpose?.Trim() ?? "";
        trip.TripType = string.IsNullOrWhiteSpace(tripType) ? "Betrieblich" : tripType.Trim();
        trip.Status = string.IsNullOrWhiteSpace(status) ? "Entwurf" : status.Trim();
        trip.StartedAt = startedAt == default ? DateTime.Now : startedAt;
        trip.ArrivedAt = arrivedAt;
        trip.FinishedAt = finishedAt;
        trip.StartAddress = startAddress?.Trim() ?? "";
        trip.DestinationAddress = destinationAddress?.Trim() ?? "";
        trip.EndAddress = endAddress?.Trim() ?? "";
        trip.StartOdometer = startOdometer;
        trip.EndOdometer = endOdometer;
        // Must follow the two odometer assignments, since CalculatedDistance reads them from trip.
        trip.DistanceKm = distanceKm ?? CalculatedDistance(trip);
        trip.Notes = notes?.Trim() ?? "";
        trip.UpdatedAt = DateTime.Now;
    }

    /// <summary>
    /// Only raises the vehicle reading: a vehicle at 12000 and a trip ending at 12150 give 12150,
    /// while an end of 11900, a missing end or an unknown vehicle change nothing.
    /// </summary>
    private static void SyncVehicleOdometer(EvtetecData data, TripLogEntry trip)
    {
        var vehicle = data.Vehicles.FirstOrDefault(x => x.Id == trip.VehicleId);
        if (vehicle is not null && trip.EndOdometer is not null && trip.EndOdometer > vehicle.Odometer)
        {
            vehicle.Odometer = trip.EndOdometer.Value;
        }
    }

    /// <summary>
    /// Newest trip of the vehicle by FinishedAt, or StartedAt when unfinished, with the first
    /// non-null EndOdometer ?? StartOdometer, else vehicleOdometer.
    /// </summary>
    private static decimal KnownVehicleOdometer(EvtetecData data, Guid vehicleId, decimal vehicleOdometer)
    {
        return data.TripLog
            .Where(x => x.VehicleId == vehicleId)
            .OrderByDescending(x => x.FinishedAt ?? x.StartedAt)
            .Select(x => x.EndOdometer ?? x.StartOdometer)
            .FirstOrDefault(x => x.HasValue) ?? vehicleOdometer;
    }

    /// <summary>
    /// Street and "Zip City" joined with ", ", skipping empty parts; with every field blank it
    /// returns "".
    /// </summary>
    private static string CompanyAddress(EvtetecData data)
    {
        return string.Join(", ", new[] { data.Company.Street, $"{data.Company.Zip} {data.Company.City}".Trim() }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// One space-separated string of the trip's texts and the names of its vehicle, customer and
    /// project; lookups that find nothing leave empty gaps.
    /// </summary>
    private static string TripSearchText(EvtetecData data, TripLogEntry trip)
    {
        var vehicle = data.Vehicles.FirstOrDefault(x => x.Id == trip.VehicleId);
        var customer = data.Customers.FirstOrDefault(x => x.Id == trip.CustomerId);
        var project = data.Projects.FirstOrDefault(x => x.Id == trip.ProjectId);
        return $"{trip.Purpose} {trip.Status} {trip.TripType} {vehicle?.Name} {vehicle?.LicensePlate} {customer?.Name} {project?.Name} {trip.StartAddress} {trip.DestinationAddress} {trip.Notes}";
    }

    /// <summary>
    /// Null when a reading is missing or the end is below the start, so the result is not negative.
    /// </summary>
    private static decimal? CalculatedDistance(TripLogEntry trip)
    {
        return trip.StartOdometer is not null && trip.EndOdometer is not null && trip.EndOdometer >= trip.StartOdometer
            ? trip.EndOdometer - trip.StartOdometer
            : null;
    }
}
