/*
 * Holds the trip log's data: trip entries with times, addresses, odometer readings and three GPS
 * points, the vehicles they refer to, and the setting that turns address lookup on. All of it is
 * added as extra members of the shared EvtetecData and settings classes.
 */
namespace ValteTix.Models;

public sealed partial class EvtetecData
{
    public List<TripLogEntry> TripLog { get; set; } = new();
    public List<Vehicle> Vehicles { get; set; } = new();
    public AdvancedFeatureSettings AdvancedFeatures { get; set; } = new();
}

/// <summary>
/// Optional features switched on in the settings. TripLogReverseGeocodingProvider is "" (off) or
/// "OpenStreetMap" (the trip log turns positions into addresses through the configured service).
/// </summary>
public sealed partial class AdvancedFeatureSettings
{
    public string TripLogReverseGeocodingProvider { get; set; } = "";
}

public sealed partial class Vehicle
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? TenantId { get; set; }
    public string Name { get; set; } = "";
    public string LicensePlate { get; set; } = "";
    /// <summary>
    /// Last known reading; the trip handlers only ever raise it, to a trip's EndOdometer when that
    /// is higher.
    /// </summary>
    public decimal Odometer { get; set; }
    public bool IsInactive { get; set; }
}

public sealed partial class TripLogEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? TenantId { get; set; }
    public Guid? VehicleId { get; set; }
    public Guid? EmployeeId { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid? ProjectId { get; set; }
    public Guid? WorkEntryId { get; set; }
    public string Purpose { get; set; } = "";
    public string TripType { get; set; } = "";
    /// <summary>
    /// Free text; the trip page treats "Abgeschlossen" and "Storniert" (in any case) as closed and
    /// every other value, including "", as an open trip.
    /// </summary>
    public string Status { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public DateTime? ArrivedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public string StartAddress { get; set; } = "";
    public string DestinationAddress { get; set; } = "";
    public string EndAddress { get; set; } = "";
    public decimal? StartOdometer { get; set; }
    public decimal? EndOdometer { get; set; }
    public decimal? DistanceKm { get; set; }
    public string Notes { get; set; } = "";
    /// <summary>
    /// Each of the three points starts as an empty object, so it is not null after construction,
    /// while its coordinates stay null until a position is posted.
    /// </summary>
    public TripGeoPoint StartGeo { get; set; } = new();
    public TripGeoPoint ArrivalGeo { get; set; } = new();
    public TripGeoPoint EndGeo { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}

public sealed partial class TripGeoPoint
{
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    public decimal? AccuracyMeters { get; set; }
}
