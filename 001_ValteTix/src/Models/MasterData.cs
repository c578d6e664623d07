/*
 * Declares the master data that documents build on: tenants, employees, customers, suppliers,
 * articles and the components that turn articles into sets. Employee, Customer, Supplier and
 * Article each carry a nullable TenantId that ties them to a Tenant, and
 * BaseModel.CurrentTenantCustomer matches customers on it. ArticleComponent links a parent and a
 * component article by their ids. All these classes are partial and gain more fields in other
 * files.
 */
namespace ValteTix.Models;

public sealed partial class Tenant
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Street { get; set; } = "";
    public string Zip { get; set; } = "";
    public string City { get; set; } = "";
    public string Country { get; set; } = "Deutschland";
    public string TaxNumber { get; set; } = "";
    public string VatId { get; set; } = "";
    public string Iban { get; set; } = "";
    public string Bic { get; set; } = "";
    public string BankName { get; set; } = "";
    /// <summary>
    /// Empty by default, unlike CompanySettings.CurrencyCode, which starts as "EUR".
    /// </summary>
    public string CurrencyCode { get; set; } = "";
    /// <summary>
    /// A tenant's own flag, beside the company-wide one.
    /// </summary>
    public bool SmallBusinessMode { get; set; }
}

public sealed partial class Employee
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Nullable; an employee has one TenantId field.
    /// </summary>
    public Guid? TenantId { get; set; }
    public string Name { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Email { get; set; } = "";
}

public sealed partial class Customer
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? TenantId { get; set; }
    /// <summary>
    /// An int here, while tenant and article numbers are strings.
    /// </summary>
    public int Number { get; set; }
    public string Name { get; set; } = "";
    public string ContactPerson { get; set; } = "";
    public string Contact { get; set; } = "";
    public string Street { get; set; } = "";
    public string Zip { get; set; } = "";
    public string City { get; set; } = "";
    public string Country { get; set; } = "Deutschland";
    public string VatId { get; set; } = "";
    /// <summary>
    /// Buyer identifiers for e-invoices; the Leitweg-ID is the routing id of German public-sector
    /// buyers.
    /// </summary>
    public string LeitwegId { get; set; } = "";
    public string BuyerReference { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    /// <summary>
    /// Archiving is only a flag, so the record stays in the list.
    /// </summary>
    public bool IsArchived { get; set; }
}

public sealed partial class Supplier
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? TenantId { get; set; }
    public string Name { get; set; } = "";
}

public sealed partial class Article
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? TenantId { get; set; }
    public string Number { get; set; } = "";
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string InvoiceDescription { get; set; } = "";
    public string Category { get; set; } = "";
    public string Unit { get; set; } = "Stk";
    /// <summary>
    /// Both prices are stored, and this class does not derive one from the other; PriceBasis
    /// defaults to "Net".
    /// </summary>
    public decimal NetPrice { get; set; }
    public decimal GrossPrice { get; set; }
    public string PriceBasis { get; set; } = "Net";
    public decimal VatRate { get; set; } = 19;
    /// <summary>
    /// New articles are active by default.
    /// </summary>
    public bool Active { get; set; } = true;
    /// <summary>
    /// Decimal, so stock may be fractional.
    /// </summary>
    public decimal Stock { get; set; }
    public string PositionType { get; set; } = "";
}

/// <summary>
/// One component of an article set: the parent article contains Quantity of the component article.
/// </summary>
public sealed partial class ArticleComponent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Both ids point into EvtetecData.Articles.
    /// </summary>
    public Guid ParentArticleId { get; set; }
    public Guid ComponentArticleId { get; set; }
    /// <summary>
    /// How many of the component one parent contains, 1 by default.
    /// </summary>
    public decimal Quantity { get; set; } = 1;
    public int SortOrder { get; set; }
    /// <summary>
    /// Both timestamps are set at construction.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
