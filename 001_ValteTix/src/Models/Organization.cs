/*
 * Extends the data set and several records with organisational data: location and machine types,
 * locations and machines, tenant contact and status, customer extras, supplier addresses and the
 * details of batch runs. Locations and machines refer to their type, to a customer and, for
 * machines, to a location, each by nullable Guid. A BatchRun holds both the ids it took and one
 * BatchRunItem per result, each item naming its source document and, if any, the document it
 * produced. Tenant's inactive state is derived from its Status text and not stored.
 */
using System.Text.Json.Serialization;

namespace ValteTix.Models;

public sealed partial class EvtetecData
{
    /// <summary>
    /// New lists on every data set.
    /// </summary>
    public List<LocationType> LocationTypes { get; set; } = new();
    public List<MachineType> MachineTypes { get; set; } = new();
    public List<Location> Locations { get; set; } = new();
    public List<Machine> Machines { get; set; } = new();
}

public sealed partial class Tenant
{
    public string ShortName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    /// <summary>"active" or "inactive".</summary>
    public string Status { get; set; } = "active";
    /// <summary>
    /// Computed and not written to JSON; the comparison is exact and case-sensitive, so "Inactive"
    /// or any other value counts as active.
    /// </summary>
    [JsonIgnore]
    public bool IsInactive => Status == "inactive";
    /// <summary>
    /// Nullable: a tenant may have no owning employee.
    /// </summary>
    public Guid? OwnerEmployeeId { get; set; }
}

public sealed partial class Customer
{
    public string Mobile { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>The customer's own payment terms; null uses the default terms.</summary>
    public PaymentTerms? PaymentTermsOverride { get; set; }
}

public sealed partial class PaymentTerms
{
    public string Name { get; set; } = "";
}

public sealed partial class Supplier
{
    public string Contact { get; set; } = "";
    public string Street { get; set; } = "";
    public string Zip { get; set; } = "";
    public string City { get; set; } = "";
    public string Country { get; set; } = "Deutschland";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Notes { get; set; } = "";
}

/// <summary>
/// One run of a batch action over documents: which documents it took and what came of each.
/// </summary>
public sealed partial class BatchRun
{
    public Guid? EmployeeId { get; set; }
    public string Action { get; set; } = "";
    public string Status { get; set; } = "";
    public string Note { get; set; } = "";
    public List<Guid> DocumentIds { get; set; } = new();
    public List<BatchRunItem> Items { get; set; } = new();
}

public sealed partial class BatchRunItem
{
    public Guid DocumentId { get; set; }
    public string SourceNumber { get; set; } = "";
    /// <summary>
    /// Nullable, so an item can record a document with no result document; SourceNumber holds the
    /// source's number as text.
    /// </summary>
    public Guid? ResultDocumentId { get; set; }
    /// <summary>
    /// Status and Message are free text.
    /// </summary>
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed partial class LocationType
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}

public sealed partial class MachineType
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}

public sealed partial class Location
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>
    /// Refers to a LocationType.Id; nullable.
    /// </summary>
    public Guid? LocationTypeId { get; set; }
    public string Status { get; set; } = "";
    public string Street { get; set; } = "";
    public string Zip { get; set; } = "";
    public string City { get; set; } = "";
    /// <summary>
    /// Nullable link to the customer of the location.
    /// </summary>
    public Guid? CustomerId { get; set; }
    public string Notes { get; set; } = "";
    /// <summary>
    /// One path string per location.
    /// </summary>
    public string DocumentPath { get; set; } = "";
}

public sealed partial class Machine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public Guid? MachineTypeId { get; set; }
    public string Status { get; set; } = "";
    /// <summary>
    /// Nullable; a machine also has its own address fields beside its location.
    /// </summary>
    public Guid? LocationId { get; set; }
    public string Street { get; set; } = "";
    public string Zip { get; set; } = "";
    public string City { get; set; } = "";
    public Guid? CustomerId { get; set; }
    /// <summary>
    /// Kept as text, not as a number.
    /// </summary>
    public string BuildYear { get; set; } = "";
    public string Notes { get; set; } = "";
    public string DocumentPath { get; set; } = "";
}
