using System.Text.Json.Serialization;

namespace ValteTix.Models;

public sealed partial class EvtetecData
{
    /// <summary>Status choices of projects; empty means ProjectStatusText.DefaultOptions.</summary>
    public List<string> ProjectStatuses { get; set; } = new();
    public List<IncomingInvoice> IncomingInvoices { get; set; } = new();
    public List<OrderXInvoice> OrderXInvoices { get; set; } = new();
}

public sealed partial class CompanySettings
{
    public decimal DefaultVatRate { get; set; } = 19m;
    public List<decimal>? VatRateOptions { get; set; } = new() { 0m, 7m, 19m };
    public List<string>? UnitOptions { get; set; }
}

/// <summary>
/// A project (order) with its positions. ProjectNumber is given once, when the project is first saved.
/// </summary>
public sealed partial class Project
{
    public Guid? CustomerId { get; set; }
    /// <summary>Name shown when the project has no customer record.</summary>
    public string CustomerName { get; set; } = "";
    public string ProjectNumber { get; set; } = "";
    public string CustomerOrderNumber { get; set; } = "";
    public string StartDate { get; set; } = "";
    public string EndDate { get; set; } = "";
    public string Status { get; set; } = "";
    public string Shortdescription { get; set; } = "";
    public string Description { get; set; } = "";
    public List<WorkEntry> Entries { get; set; } = new();

    /// <summary>Net value of the positions that are not optional.</summary>
    [JsonIgnore]
    public decimal NetValueTotal => Entries.Where(x => !x.Optional).Sum(x => x.Quantity * x.NetPrice);
}

/// <summary>
/// A position (time or work entry) of a project. SortOrder gives the position order.
/// </summary>
public sealed partial class WorkEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public Guid? CustomerId { get; set; }
    public string CreatedTimestamp { get; set; } = "";
    public string RecordedTimestamp { get; set; } = "";
    public Guid? ArticleId { get; set; }
    public string Text { get; set; } = "";
    public string ExtraInfo { get; set; } = "";
    /// <summary>Position type: Arbeitszeit, Material, Anfahrt, Leistung or Zubehör.</summary>
    public string Type { get; set; } = "";
    /// <summary>The unit (Std, Stück, km, ...).</summary>
    public string ResourceType { get; set; } = "";
    public decimal NetPrice { get; set; }
    public decimal GrossPrice { get; set; }
    public decimal Duration { get; set; }
    public decimal Count { get; set; }
    public decimal VatRate { get; set; }
    public bool Billed { get; set; }
    public bool Optional { get; set; }
    public bool IsExternal { get; set; }
    public int SortOrder { get; set; }

    /// <summary>The quantity: Count, else Duration, else 1.</summary>
    [JsonIgnore]
    public decimal Quantity => Count > 0 ? Count : (Duration > 0 ? Duration : 1);
}

public sealed partial class Article
{
    /// <summary>Price lists of the article (name and net price).</summary>
    public List<PriceLocal> PriceLocals { get; set; } = new();
    public bool IsMaster { get; set; }
    public bool IsExternal { get; set; }
}

public sealed class PriceLocal
{
    public string Name { get; set; } = "";
    public decimal NetPrice { get; set; }
}

/// <summary>
/// An incoming (supplier) invoice recorded on a project as cost, with its e-invoice XML.
/// </summary>
public sealed class IncomingInvoice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public int Number { get; set; }
    public string Title { get; set; } = "";
    public string FileName { get; set; } = "";
    public string XmlContent { get; set; } = "";
    public decimal Net { get; set; }
    public decimal VatRate { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>
/// The e-invoice XML of a project's order invoice (Type "Invoice"), editable on /ProjectEdit.
/// </summary>
public sealed class OrderXInvoice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public Guid DocumentId { get; set; }
    public string Type { get; set; } = "Invoice";
    public string FileName { get; set; } = "";
    public string XmlContent { get; set; } = "";
}

/// <summary>Per-tenant form settings of /ProjectEdit; unset values fall back to the company settings.</summary>
public sealed class TenantSetupConfig
{
    public List<decimal>? VatRateOptions { get; set; }
    public List<string>? UnitOptions { get; set; }
    public decimal? DefaultVatRate { get; set; }
    public bool? E_RechnungEnabled { get; set; }
}

public static class ProjectStatusText
{
    public static readonly List<string> DefaultOptions = new() { "in Arbeit", "Abgeschlossen", "Abgerechnet" };
}
