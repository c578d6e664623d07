/*
 * Holds the trip log page's view state and gives the markup its filters, sort keys, lookups and
 * sort links. Tenant checks let a record through when either side has no tenant; the vehicle and
 * search filters are skipped when their value is unset. The sort links keep the current date
 * range, vehicle and search in the query string and flip the direction only for the active column.
 * The Render…Text methods write fixed labels through jzc and return an already completed task. The
 * prefill and selected-customer predicates read `.Value` on nullable ids, so they may only run
 * once those ids are set.
 */
using ValteTix.Models;
using System.Linq;

namespace ValteTix.Pages;

internal sealed partial class Pages_TripLog : Microsoft.AspNetCore.Mvc.RazorPages.Page
{
    private sealed partial class ViewScope
    {
        /// <summary>
        /// Three ways to pass: no tenantId set lets every project through; a project with no
        /// TenantId counts as shared and passes; otherwise the two ids must be equal.
        /// </summary>
        internal bool IsTenantProject(ProjectCase x) =>
            !tenantId.HasValue || !x.TenantId.HasValue || x.TenantId == tenantId;

        internal bool IsTenantCustomer(Customer x) =>
            !tenantId.HasValue || !x.TenantId.HasValue || x.TenantId == tenantId;

        internal bool IsTenantTrip(TripLogEntry x) =>
            !tenantId.HasValue || !x.TenantId.HasValue || x.TenantId == tenantId;

        internal bool MatchesSelectedVehicle(TripLogEntry x) =>
            !selectedVehicleId.HasValue || x.VehicleId == selectedVehicleId;

        /// <summary>
        /// Compares only the date part of StartedAt, and both ends are inclusive. A trip that
        /// started late in the evening of endTo is still kept.
        /// </summary>
        internal bool IsInDateRange(TripLogEntry x) =>
            DateOnly.FromDateTime(x.StartedAt) >= startFrom && DateOnly.FromDateTime(x.StartedAt) <= endTo;

        /// <summary>
        /// A blank or whitespace-only q matches every trip. Otherwise q must appear in the text
        /// from TripSearchText as a substring, ignoring case.
        /// </summary>
        internal bool MatchesSearch(TripLogEntry x) =>
            string.IsNullOrWhiteSpace(q) || TripSearchText(data, x).Contains(q, StringComparison.OrdinalIgnoreCase);

        internal string VehicleSortKey(TripLogEntry x) => VehicleLabel(x.VehicleId);

        /// <summary>
        /// Returns the same key as VehicleSortKey; the key itself does not set the sort direction.
        /// </summary>
        internal string VehicleSortKeyDescending(TripLogEntry x) => VehicleLabel(x.VehicleId);

        internal string CustomerSortKey(TripLogEntry x) => CustomerName(x.CustomerId);

        internal string CustomerSortKeyDescending(TripLogEntry x) => CustomerName(x.CustomerId);

        internal string ProjectSortKey(TripLogEntry x) => ProjectTitle(x.ProjectId);

        internal string ProjectSortKeyDescending(TripLogEntry x) => ProjectTitle(x.ProjectId);

        internal Task RenderAdvancedFeaturesText()
        {
            // The `&gt;` entity is written as-is, because WriteLiteral does not HTML-encode its
            // text, so the browser shows a `>` sign.
            jzc.WriteLiteral("Einstellungen &gt; Erweiterte Funktionen");
            return Task.CompletedTask;
        }

        /// <summary>
        /// A null id or an id with no matching customer gives an empty string, not null. Sort keys
        /// and labels built from it never need a null check.
        /// </summary>
        internal string CustomerName(Guid? id) =>
            id.HasValue ? data.Customers.FirstOrDefault(x => x.Id == id.Value)?.Name ?? "" : "";

        internal string ProjectTitle(Guid? id) =>
            id.HasValue ? data.Projects.FirstOrDefault(x => x.Id == id.Value)?.Title ?? "" : "";

        /// <summary>
        /// Starts with this vehicle's newest trip, ordered by FinishedAt or by StartedAt while the
        /// trip is running. Each trip supplies its end reading, or its start reading if it has no
        /// end. The first non-null reading wins. If the newest trip has no readings at all, the
        /// next newer one is used; with no reading anywhere, the vehicle's own Odometer is
        /// returned.
        /// </summary>
        internal decimal LastOdometer(Guid vehicleId, decimal vehicleOdometer) =>
            data.TripLog
                .Where(x => x.VehicleId == vehicleId)
                .OrderByDescending(x => x.FinishedAt ?? x.StartedAt)
                .Select(x => x.EndOdometer ?? x.StartOdometer)
                .FirstOrDefault(x => x.HasValue)
                .GetValueOrDefault(vehicleOdometer);

        /// <summary>
        /// The `!` only silences the nullable warning. If prefillCustomerId is null, `.Value` still
        /// throws InvalidOperationException.
        /// </summary>
        internal bool IsPrefillCustomer(Customer x) => x.Id == prefillCustomerId!.Value;

        internal bool IsPrefillProject(ProjectCase x) => x.Id == prefillProjectId!.Value;

        internal bool IsPrefillWorkEntry(WorkEntry x) => x.Id == prefillWorkEntryId!.Value;

        internal bool IsPrefillProjectCustomer(Customer x) => x.Id == prefillProject.CustomerId;

        internal bool IsSelectedTripCustomer(Customer x) => x.Id == selectedTripCustomerId!.Value;

        /// <summary>
        /// Only the active column sorted ascending switches to "desc". Every other case gives
        /// "asc", including the active column when it is already descending.
        /// </summary>
        internal string NextSortDirection(string key) =>
            sort == key && dir == "asc" ? "desc" : "asc";

        /// <summary>
        /// With sort="date", dir="asc" and key "date", the link carries dir=desc. When no vehicle
        /// is selected, the vehicleId parameter is left out completely rather than sent empty.
        /// </summary>
        internal string SortLink(string key) =>
            $"/TripLog?from={startFrom:yyyy-MM-dd}&to={endTo:yyyy-MM-dd}{(selectedVehicleId.HasValue ? $"&vehicleId={selectedVehicleId}" : "")}&q={Uri.EscapeDataString(q)}&sort={Uri.EscapeDataString(key)}&dir={NextSortDirection(key)}";

        internal string SortMarker(string key)
        {
            // Only the column being sorted gets a marker.
            if (sort != key)
            {
                return "";
            }

            // Any dir other than "desc" shows the ascending marker.
            return dir == "desc" ? " v" : " ^";
        }

        internal Task RenderManageVehiclesText()
        {
            jzc.WriteLiteral("Fahrzeuge pflegen");
            return Task.CompletedTask;
        }

        internal Task RenderManageFeatureText()
        {
            jzc.WriteLiteral("Funktion verwalten");
            return Task.CompletedTask;
        }

        internal Task RenderNoVehicleSelectedText()
        {
            jzc.WriteLiteral("Kein Fahrzeug gewählt");
            return Task.CompletedTask;
        }

        internal Task RenderNoCustomerReferenceText()
        {
            jzc.WriteLiteral("Ohne Kundenbezug");
            return Task.CompletedTask;
        }

        internal Task RenderNoProjectText()
        {
            jzc.WriteLiteral("Ohne Projekt");
            return Task.CompletedTask;
        }

        internal Task RenderNoWorkEntryText()
        {
            jzc.WriteLiteral("Ohne Einsatz");
            return Task.CompletedTask;
        }

        internal Task RenderOpenRunningTripText()
        {
            jzc.WriteLiteral("Laufende Fahrt öffnen");
            return Task.CompletedTask;
        }

        internal Task RenderStartNewTripText()
        {
            jzc.WriteLiteral("Neue Fahrt starten");
            return Task.CompletedTask;
        }

        internal Task RenderAllText()
        {
            jzc.WriteLiteral("Alle");
            return Task.CompletedTask;
        }

        internal Task RenderExportCsvText()
        {
            jzc.WriteLiteral("CSV exportieren");
            return Task.CompletedTask;
        }

        internal Task RenderPdfReportText()
        {
            jzc.WriteLiteral("PDF-Bericht");
            return Task.CompletedTask;
        }

        internal Task RenderPrintViewText()
        {
            jzc.WriteLiteral("Druckansicht");
            return Task.CompletedTask;
        }

        internal Task RenderOpenText()
        {
            jzc.WriteLiteral("Öffnen");
            return Task.CompletedTask;
        }

        internal Task RenderCloseText()
        {
            jzc.WriteLiteral("Schließen");
            return Task.CompletedTask;
        }

        internal Task RenderNoVehicleText()
        {
            jzc.WriteLiteral("Kein Fahrzeug");
            return Task.CompletedTask;
        }

        internal Task RenderNoEmployeeText()
        {
            jzc.WriteLiteral("Ohne Mitarbeiter");
            return Task.CompletedTask;
        }

        internal Task RenderNoCustomerText()
        {
            jzc.WriteLiteral("Ohne Kunde");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes the same text as RenderNoProjectText.
        /// </summary>
        internal Task RenderFormNoProjectText()
        {
            jzc.WriteLiteral("Ohne Projekt");
            return Task.CompletedTask;
        }

        internal Task RenderFormNoWorkEntryText()
        {
            jzc.WriteLiteral("Ohne Einsatz");
            return Task.CompletedTask;
        }

        internal Task RenderBusinessTripTypeText()
        {
            jzc.WriteLiteral("Betrieblich");
            return Task.CompletedTask;
        }

        internal Task RenderPrivateTripTypeText()
        {
            jzc.WriteLiteral("Privat");
            return Task.CompletedTask;
        }

        internal Task RenderCommuteTripTypeText()
        {
            jzc.WriteLiteral("Arbeitsweg");
            return Task.CompletedTask;
        }

        internal Task RenderDraftStatusText()
        {
            jzc.WriteLiteral("Entwurf");
            return Task.CompletedTask;
        }

        internal Task RenderOnTheWayStatusText()
        {
            jzc.WriteLiteral("Unterwegs");
            return Task.CompletedTask;
        }

        internal Task RenderAtCustomerStatusText()
        {
            jzc.WriteLiteral("Beim Kunden");
            return Task.CompletedTask;
        }

        internal Task RenderCompletedStatusText()
        {
            jzc.WriteLiteral("Abgeschlossen");
            return Task.CompletedTask;
        }

        internal Task RenderCancelledStatusText()
        {
            jzc.WriteLiteral("Storniert");
            return Task.CompletedTask;
        }

        internal Task RenderDialogCloseText()
        {
            jzc.WriteLiteral("Schließen");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Pairs the vehicle id with its last known reading, using LastOdometer with the vehicle's
        /// own Odometer as the fallback.
        /// </summary>
        internal (Guid VehicleId, decimal Odometer) VehicleOdometer(Vehicle x) =>
            (x.Id, LastOdometer(x.Id, x.Odometer));
    }
}
