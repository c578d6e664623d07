namespace ValteTix.Models;

/// <summary>
/// Members of the customer that the customers page shows and changes: name parts, status, the
/// communication log and the photo archive (paths relative to the tenant's folder, see
/// EvtetecStore.TenantRoot).
/// </summary>
public sealed partial class Customer
{
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Status { get; set; } = "";
    public string ImagePath { get; set; } = "";
    public List<string> Photos { get; set; } = new();
    public List<CustomerCommunication> Communications { get; set; } = new();
}

public sealed partial class EvtetecData
{
    public List<CustomerRevision> CustomerRevisions { get; set; } = new();
}

/// <summary>One call, mail, SMS or WhatsApp message with a customer.</summary>
public sealed partial class CustomerCommunication
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime At { get; set; } = DateTime.Now;
    public string Kind { get; set; } = "";
    public string Status { get; set; } = "";
    public string Note { get; set; } = "";
    public bool IsDone { get; set; }
    public Guid? DocumentId { get; set; }
}

/// <summary>The state of a customer right after a change, kept so that it can be restored.</summary>
public sealed partial class CustomerRevision
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CustomerId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public Guid? EmployeeId { get; set; }
    public string EmployeeName { get; set; } = "";
    public string Summary { get; set; } = "";
    public Customer Snapshot { get; set; } = new();
}

/// <summary>A row of a customer's purchase history: the document and the offer and order it came from.</summary>
public sealed record CustomerPurchase(Document Document, decimal OfferTotal, decimal OrderTotal, decimal PaidTotal);

public sealed record TenantNavigationItem(Tenant Tenant, int Count, bool Active);
