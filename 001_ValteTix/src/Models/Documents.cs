/*
 * Holds the business-document model and the records around it: documents with their positions,
 * payment terms, archive entries, action logs, payments, cash book entries and the light template,
 * project, report-query and batch-run records. Document is the center: its Items carry the
 * amounts, while ArchiveEntries and ActionLog record what happened to it. Payment and
 * CashBookEntry stand on their own in the data set, and a Payment points at its document only by
 * DocumentId. Position totals are computed from quantity, net price and VAT rate rather than
 * stored. Most records get a fresh Guid and the current date or time when built, so these defaults
 * hold for any object built without those values.
 */
namespace ValteTix.Models;

/// <summary>
/// An offer, order, delivery note, invoice or other business document with its positions.
/// </summary>
public sealed partial class Document
{
    /// <summary>
    /// A new Guid on each construction; other records point at a document by this value, for
    /// example Payment.DocumentId and SourceDocumentId of another document.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? TenantId { get; set; }
    /// <summary>
    /// Not nullable, so a document always names a customer; one built without it holds Guid.Empty.
    /// </summary>
    public Guid CustomerId { get; set; }
    public Guid? EmployeeId { get; set; }
    public string Type { get; set; } = "";
    public string Number { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>
    /// Date and DueDate both default to the day the object is built; PaymentTerms.DueDays is not
    /// added here, so a later due date has to be set explicitly.
    /// </summary>
    public DateOnly Date { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly DueDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Local time from DateTime.Now, not UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>Reminder level of an invoice: 1 after the payment reminder, 2 after dunning 1, 3 after dunning 2.</summary>
    public int MahnStufe { get; set; }
    /// <summary>
    /// The document this one follows from; the copied-from id and number below are kept separately,
    /// the number as text beside the id.
    /// </summary>
    public Guid? SourceDocumentId { get; set; }
    public Guid? CopiedFromDocumentId { get; set; }
    public string CopiedFromDocumentNumber { get; set; } = "";
    /// <summary>
    /// IsFinalized and FinalizedAt are separate fields; nothing in this class keeps them in step.
    /// </summary>
    public bool IsFinalized { get; set; }
    public DateTime? FinalizedAt { get; set; }
    public bool IsLegacyRecord { get; set; }
    /// <summary>
    /// Never null on a new document; a fresh PaymentTerms gives 14 due days and empty text.
    /// </summary>
    public PaymentTerms PaymentTerms { get; set; } = new();
    /// <summary>"Unser Zeichen" and the note of the document (from /DocumentCreate); both show on its page and PDF.</summary>
    public string OurReference { get; set; } = "";
    public string Notes { get; set; } = "";
    public List<DocumentItem> Items { get; set; } = new();
    public List<DocumentArchiveEntry> ArchiveEntries { get; set; } = new();
    public List<DocumentActionLog> ActionLog { get; set; } = new();
    /// <summary>
    /// The e-invoice fields are empty strings and LastEInvoiceExportAt is null by default.
    /// </summary>
    public string EInvoiceFormat { get; set; } = "";
    public string EInvoiceValidationStatus { get; set; } = "";
    public string EInvoiceValidationMessage { get; set; } = "";
    public DateTime? LastEInvoiceExportAt { get; set; }
}

/// <summary>
/// A position of a document. The totals follow from quantity, net unit price and VAT rate.
/// </summary>
public sealed partial class DocumentItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? ArticleId { get; set; }
    public string ArticleNumber { get; set; } = "";
    public string Text { get; set; } = "";
    public string ExtraInfo { get; set; } = "";
    /// <summary>
    /// A new item is one piece ("Stk") at a price of 0 and 19 % VAT.
    /// </summary>
    public decimal Quantity { get; set; } = 1;
    public string Unit { get; set; } = "Stk";
    public decimal NetPrice { get; set; }
    public decimal VatRate { get; set; } = 19;
    /// <summary>
    /// PriceBasis and InputUnitPrice keep how and what was entered; only NetPrice enters the totals
    /// below.
    /// </summary>
    public string PriceBasis { get; set; } = "Net";
    public decimal InputUnitPrice { get; set; }
    public string PositionType { get; set; } = "";
    /// <summary>
    /// Rounded to cents per position, halves away from zero: quantity 3 at 1.005 gives 3.015,
    /// stored as 3.02.
    /// </summary>
    public decimal NetTotal => Math.Round(Quantity * NetPrice, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// VAT is taken from the already rounded net, not the raw product: 3.02 at 19 % gives 0.5738,
    /// rounded to 0.57.
    /// </summary>
    public decimal VatTotal => Math.Round(NetTotal * VatRate / 100m, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// The sum of two rounded amounts, so no further rounding: 3.02 + 0.57 = 3.59.
    /// </summary>
    public decimal GrossTotal => NetTotal + VatTotal;
}

public sealed partial class PaymentTerms
{
    public string Text { get; set; } = "";
    /// <summary>
    /// Fourteen days by default; a customer's PaymentTermsOverride can replace the whole terms
    /// object.
    /// </summary>
    public int DueDays { get; set; } = 14;
}

public sealed partial class DocumentArchiveEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string Kind { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string Note { get; set; } = "";
}

public sealed partial class DocumentActionLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// No default here, unlike the other records in this file, so it stays DateTime.MinValue unless
    /// set.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public Guid? EmployeeId { get; set; }
    public string Action { get; set; } = "";
    public string Note { get; set; } = "";
    public string ReceiptPath { get; set; } = "";
}

public sealed partial class Payment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DocumentId { get; set; }
    public Guid? EmployeeId { get; set; }
    public DateOnly Date { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Amount is in CurrencyCode, which defaults to "EUR".
    /// </summary>
    public decimal Amount { get; set; }
    public string CurrencyCode { get; set; } = "EUR";
    public string Method { get; set; } = "";
    public string Account { get; set; } = "";
    public string Note { get; set; } = "";
    public string ReceiptPath { get; set; } = "";
}

public sealed partial class CashBookEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? TenantId { get; set; }
    public DateOnly Date { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public string VoucherNumber { get; set; } = "";
    public string Description { get; set; } = "";
    public string VoucherType { get; set; } = "";
    /// <summary>
    /// Income and Expense are separate fields, and VatAmount is stored as given rather than
    /// computed from VatRate.
    /// </summary>
    public decimal Income { get; set; }
    public decimal Expense { get; set; }
    public decimal VatRate { get; set; }
    public decimal VatAmount { get; set; }
    public string Status { get; set; } = "";
    public bool IsArchived { get; set; }
}

public sealed partial class DocumentTemplate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
}

public sealed partial class Project
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
}

public sealed partial class SavedReportQuery
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
}

public sealed partial class BatchRun
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
