/*
 * Adds closing-related members to Employee, Tenant and CompanySettings, and defines the classes
 * that hold a day, month or year closing. ClosingSnapshot carries the period, the file names, the
 * small-business flag and note, a ClosingSummary of totals, and row lists for invoices, payments,
 * open items, cancellations and months. All of these are mutable classes with non-null defaults,
 * so a new snapshot starts with empty lists, zero totals and a fresh Id.
 */
namespace ValteTix.Models;

public sealed partial class Employee
{
    /// <summary>
    /// All three permissions default to true, so a new Employee may make every kind of closing
    /// until one is switched off.
    /// </summary>
    public bool AllowDayClosing { get; set; } = true;
    public bool AllowMonthClosing { get; set; } = true;
    public bool AllowYearClosing { get; set; } = true;
}

public sealed partial class Tenant
{
    /// <summary>
    /// Unlike CompanySettings.SmallBusinessNote below, the tenant's note starts empty rather than
    /// with the default tax note.
    /// </summary>
    public string SmallBusinessNote { get; set; } = "";
}

public sealed partial class CompanySettings
{
    /// <summary>The small-business tax note of the settings page (CommercialSettings.SmallBusinessTaxNote).</summary>
    public string SmallBusinessNote { get; set; } = ValteTix.Core.EvtetecCommercialSettings.DefaultSmallBusinessTaxNote;
}

/// <summary>
/// A day, month or year closing as previewed, exported and saved on the Closings page.
/// </summary>
public sealed class ClosingSnapshot
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// TypeKey "month" and Kind "Monatsabschluss" are a matching default pair; a snapshot of
    /// another type has to change both.
    /// </summary>
    public string TypeKey { get; set; } = "month";
    public string Kind { get; set; } = "Monatsabschluss";
    public string Title { get; set; } = "";
    public Guid? TenantId { get; set; }
    public string TenantName { get; set; } = "";
    public int Year { get; set; }
    /// <summary>
    /// Month is nullable while Year is a plain int, so a snapshot that does not belong to a single
    /// month can leave Month null.
    /// </summary>
    public int? Month { get; set; }
    public DateOnly From { get; set; }
    public DateOnly To { get; set; }
    public string PeriodLabel { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Version starts at 1 for every new snapshot.
    /// </summary>
    public int Version { get; set; } = 1;
    public string Status { get; set; } = "neu erstellt";
    public string BaseFileName { get; set; } = "";
    public string PdfFileName { get; set; } = "";
    public string CsvFileName { get; set; } = "";
    public string HtmlFileName { get; set; } = "";
    public string CurrencySymbol { get; set; } = "EUR";
    public bool SmallBusinessMode { get; set; }
    public string SmallBusinessNote { get; set; } = "";
    public int DeliveryHintCount { get; set; }
    /// <summary>
    /// Summary is created together with the snapshot, so code that reads the totals never finds it
    /// null on a new instance.
    /// </summary>
    public ClosingSummary Summary { get; set; } = new();
    public List<ClosingInvoiceRow> Invoices { get; set; } = [];
    public List<ClosingPaymentRow> Payments { get; set; } = [];
    public List<ClosingInvoiceRow> OpenItems { get; set; } = [];
    public List<ClosingInvoiceRow> Cancellations { get; set; } = [];
    public List<ClosingMonthRow> Months { get; set; } = [];
}

/// <summary>
/// The invoice and storno totals are each kept as net, VAT and gross. NetTotal, VatTotal and
/// GrossTotal are separate fields, and nothing here computes them from the others.
/// </summary>
public sealed class ClosingSummary
{
    public int InvoiceCount { get; set; }
    public int PaidInvoiceCount { get; set; }
    public int OpenInvoiceCount { get; set; }
    public int PaymentCount { get; set; }
    public int StornoCount { get; set; }
    public decimal InvoiceNet { get; set; }
    public decimal InvoiceVat { get; set; }
    public decimal InvoiceGross { get; set; }
    public decimal StornoNet { get; set; }
    public decimal StornoVat { get; set; }
    public decimal StornoGross { get; set; }
    public decimal NetTotal { get; set; }
    public decimal VatTotal { get; set; }
    public decimal GrossTotal { get; set; }
    public decimal PaymentTotal { get; set; }
    public decimal OpenTotal { get; set; }
}

/// <summary>
/// The same row type serves Invoices, OpenItems and Cancellations. Type defaults to "Rechnung", so
/// cancellation rows must set it themselves if they need a different label.
/// </summary>
public sealed class ClosingInvoiceRow
{
    public Guid DocumentId { get; set; }
    public string Number { get; set; } = "";
    public DateOnly Date { get; set; }
    public DateOnly DueDate { get; set; }
    public string CustomerName { get; set; } = "";
    public string Status { get; set; } = "";
    public string Type { get; set; } = "Rechnung";
    public decimal Net { get; set; }
    public decimal Vat { get; set; }
    public decimal Gross { get; set; }
    public decimal Paid { get; set; }
    public decimal Open { get; set; }
}

public sealed class ClosingPaymentRow
{
    public Guid PaymentId { get; set; }
    public Guid DocumentId { get; set; }
    public DateOnly PaymentDate { get; set; }
    public string InvoiceNumber { get; set; } = "";
    public DateOnly InvoiceDate { get; set; }
    public string CustomerName { get; set; } = "";
    public decimal Amount { get; set; }
    public string Method { get; set; } = "";
    public string Account { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>
/// Month is a plain int, unlike ClosingSnapshot.Month, so every month row carries a value.
/// </summary>
public sealed class ClosingMonthRow
{
    public int Month { get; set; }
    public string Label { get; set; } = "";
    public int InvoiceCount { get; set; }
    public decimal Net { get; set; }
    public decimal Vat { get; set; }
    public decimal Gross { get; set; }
    public decimal Payments { get; set; }
    public decimal Open { get; set; }
    public decimal StornoGross { get; set; }
}
