/*
 * Produces the trip-log exports for this page. TripExportRange turns optional date strings into an
 * ordered range, FilterTripRows selects and sorts the trips, and BuildTripCsv or
 * BuildTripReportHtml renders them. Both renderers share the static de-DE culture and look up
 * vehicles, customers, projects and work entries in the same data object. Each row's distance is
 * the stored DistanceKm, or CalculatedDistance when that is null. Text placed in HTML goes through
 * H and each CSV field through Csv, and TripExportFileName names the download from the same range.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
namespace ValteTix.Pages;
public sealed partial class TripLogModel : PageModel
{
    /// <summary>
    /// Numbers formatted with this culture and "0.0" use a decimal comma, so 12.5 becomes "12,5".
    /// That is why the CSV separates its fields with ';' rather than ','.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Returns an empty label unless the trip has both a ProjectId and a WorkEntryId and both can
    /// be found. The entry is searched only inside that trip's project, so an entry id that belongs
    /// to a different project gives an empty label.
    /// </summary>
    private static string WorkEntryExportLabel(EvtetecData data, TripLogEntry trip)
    {
        var entry = trip.ProjectId.HasValue && trip.WorkEntryId.HasValue
            ? data.Projects.FirstOrDefault(x => x.Id == trip.ProjectId.Value)?.Entries.FirstOrDefault(x => x.Id == trip.WorkEntryId.Value)
            : null;
        return entry == null ? "" : EvtetecStore.FormatWorkEntryLabel(entry);
    }
    /// <summary>
    /// Uses the invariant culture, so coordinates keep a decimal point: 48.1 and 11.5 give
    /// "48.1,11.5". The comma inside is harmless because Csv quotes the field. If either coordinate
    /// is missing, the result is empty.
    /// </summary>
    private static string GeoExport(TripGeoPoint point)
        => point.Latitude is { } lat && point.Longitude is { } lon
            ? lat.ToString(CultureInfo.InvariantCulture) + "," + lon.ToString(CultureInfo.InvariantCulture)
            : "";
    /// <summary>
    /// A null or unparsable 'from' falls back to one month before today, and a bad 'to' falls back
    /// to today. Parsing follows the current culture. If the start comes after the end, the two are
    /// swapped rather than giving an empty range.
    /// </summary>
    private static (DateOnly From, DateOnly To) TripExportRange(string? from, string? to)
    {
        var start = DateOnly.TryParse(from, out var parsedFrom) ? parsedFrom : DateOnly.FromDateTime(DateTime.Today.AddMonths(-1));
        var end = DateOnly.TryParse(to, out var parsedTo) ? parsedTo : DateOnly.FromDateTime(DateTime.Today);
        return start <= end ? (start, end) : (end, start);
    }
    /// <summary>
    /// When a tenant filter is given, trips without a TenantId still pass it. The date bounds are
    /// inclusive and compare only the calendar date of StartedAt. The search text is matched
    /// case-insensitively against TripSearchText. CreatedAt breaks ties between trips with the same
    /// StartedAt, so the order is stable for the exports.
    /// </summary>
    private static List<TripLogEntry> FilterTripRows(EvtetecData data, Guid? tenantId, Guid? vehicleId, DateOnly from, DateOnly to, string? q)
        => data.TripLog
            .Where(x => !tenantId.HasValue || !x.TenantId.HasValue || x.TenantId == tenantId)
            .Where(x => !vehicleId.HasValue || x.VehicleId == vehicleId)
            .Where(x => DateOnly.FromDateTime(x.StartedAt) >= from && DateOnly.FromDateTime(x.StartedAt) <= to)
            .Where(x => string.IsNullOrWhiteSpace(q) || TripSearchText(data, x).Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.StartedAt)
            .ThenBy(x => x.CreatedAt)
            .ToList();
    private static string BuildTripCsv(EvtetecData data, List<TripLogEntry> rows)
    {
        var sb = new StringBuilder();
        // This header has 22 columns. Their order must match the arguments of the string.Join
        // below, or the values will land under the wrong headings.
        sb.AppendLine("Datum;Fahrzeug;Kennzeichen;Mitarbeiter;Kunde;Projekt;Einsatz;Zweck;Status;Start;Ankunft;Ende;Start-km;End-km;Strecke-km;Startadresse;Zieladresse;Endadresse;Start-GPS;Ankunft-GPS;End-GPS;Notizen");
        foreach (var trip in rows)
        {
            // A trip whose vehicle cannot be found still gets a row, with empty name and plate
            // fields.
            var vehicle = data.Vehicles.FirstOrDefault(x => x.Id == trip.VehicleId);
            // Every field is passed through Csv, so separators, quotes and line breaks inside
            // values stay within one quoted field. The distance column is empty only when both
            // DistanceKm and CalculatedDistance are null.
            sb.AppendLine(string.Join(';',
                Csv(trip.StartedAt.ToString("dd.MM.yyyy", De)),
                Csv(vehicle?.Name ?? ""),
                Csv(vehicle?.LicensePlate ?? ""),
                Csv(EvtetecStore.EmployeeName(data, trip.EmployeeId)),
                Csv(data.Customers.FirstOrDefault(x => x.Id == trip.CustomerId)?.Name ?? ""),
                Csv(data.Projects.FirstOrDefault(x => x.Id == trip.ProjectId)?.Name ?? ""),
                Csv(WorkEntryExportLabel(data, trip)),
                Csv(trip.Purpose),
                Csv(trip.Status),
                Csv(trip.StartedAt.ToString("dd.MM.yyyy HH:mm", De)),
                Csv(trip.ArrivedAt?.ToString("dd.MM.yyyy HH:mm", De) ?? ""),
                Csv(trip.FinishedAt?.ToString("dd.MM.yyyy HH:mm", De) ?? ""),
                Csv(trip.StartOdometer?.ToString("0.0", De) ?? ""),
                Csv(trip.EndOdometer?.ToString("0.0", De) ?? ""),
                Csv((trip.DistanceKm ?? CalculatedDistance(trip))?.ToString("0.0", De) ?? ""),
                Csv(trip.StartAddress),
                Csv(trip.DestinationAddress),
                Csv(trip.EndAddress),
                Csv(GeoExport(trip.StartGeo)),
                Csv(GeoExport(trip.ArrivalGeo)),
                Csv(GeoExport(trip.EndGeo)),
                Csv(trip.Notes)));
        }
        return sb.ToString();
    }
    private static string BuildTripReportHtml(
        EvtetecData data,
        List<TripLogEntry> rows,
        DateOnly from,
        DateOnly to,
        string? q,
        Guid? vehicleId,
        string? warning)
    {
        // Uses the same distance fallback as the rows but counts a missing distance as 0. Such a
        // trip adds nothing to the total while its own km cell stays blank.
        var totalDistance = rows.Sum(x => x.DistanceKm ?? CalculatedDistance(x) ?? 0);
        var sb = new StringBuilder();
        sb.AppendLine("<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>Fahrtenbuchbericht</title>");
        sb.AppendLine("<style>body{font-family:Arial,sans-serif;color:#1f2933;margin:28px}h1{font-size:24px;margin:0 0 6px}.muted{color:#617080}.summary{display:grid;grid-template-columns:repeat(4,1fr);gap:10px;margin:18px 0}.box{border:1px solid #d9e2ec;background:#f7fafc;padding:10px}.box strong{display:block;font-size:20px}table{border-collapse:collapse;width:100%;font-size:11px}th,td{border:1px solid #d9e2ec;padding:5px;vertical-align:top}th{background:#eef3f7;text-align:left}.num{text-align:right}.warning{border:1px solid #f2c94c;background:#fff8db;padding:10px;margin:14px 0}@media print{body{margin:14mm}.no-print{display:none}}</style>");
        sb.AppendLine("</head><body>");
        sb.AppendLine("<div class=\"no-print\" style=\"text-align:right\"><button onclick=\"window.print()\">Drucken / als PDF speichern</button></div>");
        sb.AppendLine("<h1>Fahrtenbuchbericht</h1>");
        // The creation stamp uses local server time at the moment the report is built.
        sb.AppendLine($"<div class=\"muted\">Zeitraum {H(from.ToString("dd.MM.yyyy", De))} bis {H(to.ToString("dd.MM.yyyy", De))} · erstellt am {H(DateTime.Now.ToString("dd.MM.yyyy HH:mm", De))}</div>");
        // The warning box appears only for non-blank text, and that text is HTML-encoded.
        if (!string.IsNullOrWhiteSpace(warning))
            sb.AppendLine($"<div class=\"warning\">{H(warning)}<br>Die HTML-Ansicht kann über den Browser gedruckt oder als PDF gespeichert werden.</div>");
        var vehicle = vehicleId.HasValue ? data.Vehicles.FirstOrDefault(x => x.Id == vehicleId.Value) : null;
        sb.AppendLine("<div class=\"summary\">");
        sb.AppendLine($"<div class=\"box\"><span>Fahrten</span><strong>{rows.Count}</strong></div>");
        sb.AppendLine($"<div class=\"box\"><span>Summe km</span><strong>{H(totalDistance.ToString("0.0", De))}</strong></div>");
        // Shows "plate · name", or the name alone when the plate is blank. It shows "Alle" when
        // there is no vehicle filter or the filtered id is not found.
        sb.AppendLine($"<div class=\"box\"><span>Fahrzeug</span><strong>{H(vehicle == null ? "Alle" : string.IsNullOrWhiteSpace(vehicle.LicensePlate) ? vehicle.Name : vehicle.LicensePlate + " · " + vehicle.Name)}</strong></div>");
        sb.AppendLine($"<div class=\"box\"><span>Filter</span><strong>{H(string.IsNullOrWhiteSpace(q) ? "Ohne Suchfilter" : q)}</strong></div>");
        sb.AppendLine("</div>");
        sb.AppendLine("<table><thead><tr><th>Datum</th><th>Fahrzeug / Fahrer</th><th>Kunde / Projekt</th><th>Zweck</th><th>Status</th><th>Start</th><th>Ankunft</th><th>Ende</th><th class=\"num\">Start-km</th><th class=\"num\">End-km</th><th class=\"num\">km</th><th>Ziel / Notiz</th></tr></thead><tbody>");
        foreach (var trip in rows)
        {
            var tripVehicle = data.Vehicles.FirstOrDefault(x => x.Id == trip.VehicleId);
            var vehicleLabel = tripVehicle == null ? "" : string.IsNullOrWhiteSpace(tripVehicle.LicensePlate) ? tripVehicle.Name : tripVehicle.LicensePlate + " · " + tripVehicle.Name;
            var customerName = data.Customers.FirstOrDefault(x => x.Id == trip.CustomerId)?.Name ?? "";
            var projectName = data.Projects.FirstOrDefault(x => x.Id == trip.ProjectId)?.Name ?? "";
            // Each part is encoded before being joined with a literal <br>, so the markup survives
            // while the data does not. H of an empty name yields "", so blank parts are dropped
            // and leave no empty lines.
            var customerProject = string.Join("<br>", new[] { H(customerName), H(projectName), H(WorkEntryExportLabel(data, trip)) }.Where(x => !string.IsNullOrWhiteSpace(x)));
            sb.AppendLine("<tr>");
            sb.AppendLine($"<td>{H(trip.StartedAt.ToString("dd.MM.yyyy", De))}</td>");
            sb.AppendLine($"<td>{H(vehicleLabel)}<br><span class=\"muted\">{H(EvtetecStore.EmployeeName(data, trip.EmployeeId))}</span></td>");
            sb.AppendLine($"<td>{customerProject}</td>");
            sb.AppendLine($"<td>{H(trip.Purpose)}</td>");
            sb.AppendLine($"<td>{H(trip.Status)}</td>");
            sb.AppendLine($"<td>{H(trip.StartedAt.ToString("HH:mm", De))}</td>");
            sb.AppendLine($"<td>{H(trip.ArrivedAt?.ToString("HH:mm", De) ?? "")}</td>");
            sb.AppendLine($"<td>{H(trip.FinishedAt?.ToString("HH:mm", De) ?? "")}</td>");
            sb.AppendLine($"<td class=\"num\">{H(trip.StartOdometer?.ToString("0.0", De) ?? "")}</td>");
            sb.AppendLine($"<td class=\"num\">{H(trip.EndOdometer?.ToString("0.0", De) ?? "")}</td>");
            sb.AppendLine($"<td class=\"num\">{H((trip.DistanceKm ?? CalculatedDistance(trip))?.ToString("0.0", De) ?? "")}</td>");
            sb.AppendLine($"<td>{H(trip.DestinationAddress)}<br><span class=\"muted\">{H(trip.Notes)}</span></td>");
            sb.AppendLine("</tr>");
        }
        // The colspan of 12 matches the twelve header columns, so the placeholder row spans the
        // full table.
        if (rows.Count == 0)
            sb.AppendLine("<tr><td colspan=\"12\">Keine Fahrten im gewaehlten Zeitraum.</td></tr>");
        sb.AppendLine("</tbody></table>");
        sb.AppendLine("<p class=\"muted\">Hinweis: Der Bericht ist ein A4W-Fahrtenbuchausdruck fuer Steuerberater, interne Nachweise und Ablage. Vor offizieller Weitergabe bitte Vollstaendigkeit, Zweck und Kilometer kontrollieren.</p>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }
    /// <summary>
    /// The extension is passed without a leading dot. Both dates are formatted as yyyyMMdd, so the
    /// file name contains no separators.
    /// </summary>
    private static string TripExportFileName(string extension, DateOnly from, DateOnly to)
        => $"a4w-fahrtenbuch-{from:yyyyMMdd}-{to:yyyyMMdd}.{extension}";
    /// <summary>
    /// Null becomes an empty string, so optional fields can be encoded without separate null
    /// checks.
    /// </summary>
    private static string H(string? value) => System.Net.WebUtility.HtmlEncode(value ?? "");
    /// <summary>
    /// Always quotes the value and doubles embedded quotes; null becomes an empty quoted field. A
    /// value that begins with =, +, -, @, tab or carriage return gets a leading ' so that a
    /// spreadsheet shows it as text instead of running it as a formula.
    /// </summary>
    private static string Csv(string? value) => "\"" + (value is { Length: > 0 } && "=+-@\t\r".Contains(value[0]) ? "'" + value : value ?? "").Replace("\"", "\"\"") + "\"";
}
