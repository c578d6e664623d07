/*
 * Defines the root data set and the company, mail and log records it holds. EvtetecData is the one
 * object read and written as a whole, so every customer, document, payment and log entry lives in
 * one of its lists, and other files add more lists and settings to it through partial
 * declarations. Records refer to each other by Guid rather than by object reference, as with
 * Document.CustomerId or Payment.DocumentId. CompanySettings, MailSettings and StorageSettings
 * hang off it as single objects, while MailLogEntry and AuditLogEntry are list records of sent
 * mails and field changes.
 */
namespace ValteTix.Models;

/// <summary>
/// The whole data set of the program. It is loaded and saved as one piece through the configured
/// storage provider; every list is non-null after construction and after deserialising.
/// </summary>
public sealed partial class EvtetecData
{
    public Guid? ActiveTenantId { get; set; }
    public List<Tenant> Tenants { get; set; } = new();
    public List<Employee> Employees { get; set; } = new();
    public List<Customer> Customers { get; set; } = new();
    public List<Supplier> Suppliers { get; set; } = new();
    public List<Article> Articles { get; set; } = new();
    public List<ArticleComponent> ArticleComponents { get; set; } = new();
    public List<Document> Documents { get; set; } = new();
    public List<Payment> Payments { get; set; } = new();
    public List<DocumentTemplate> Templates { get; set; } = new();
    public List<Project> Projects { get; set; } = new();
    public List<SavedReportQuery> SavedReportQueries { get; set; } = new();
    public List<BatchRun> BatchRuns { get; set; } = new();
    public List<CashBookEntry> CashBook { get; set; } = new();
    public List<AuditLogEntry> AuditLog { get; set; } = new();
    public List<MailLogEntry> MailLog { get; set; } = new();
    /// <summary>
    /// One settings object of each kind per data set; a Tenant carries its own address, bank and
    /// tax fields beside these.
    /// </summary>
    public CompanySettings Company { get; set; } = new();
    public MailSettings Mail { get; set; } = new();
    public StorageSettings Storage { get; set; } = new();
}

public sealed partial class CompanySettings
{
    public string Name { get; set; } = "";
    public string Street { get; set; } = "";
    public string Zip { get; set; } = "";
    public string City { get; set; } = "";
    /// <summary>
    /// Defaults to "Deutschland" and "EUR" for a new data set.
    /// </summary>
    public string Country { get; set; } = "Deutschland";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string TaxNumber { get; set; } = "";
    public string VatId { get; set; } = "";
    public string Iban { get; set; } = "";
    public string Bic { get; set; } = "";
    public string BankName { get; set; } = "";
    public string CurrencyCode { get; set; } = "EUR";
    /// <summary>
    /// Company-wide flag; Tenant has a flag of the same name.
    /// </summary>
    public bool SmallBusinessMode { get; set; }
}

/// <summary>
/// SMTP settings read by EmailService. The password is only kept encrypted (see
/// EvtetecStore.EncryptSecret) and never shown back.
/// </summary>
public sealed partial class MailSettings
{
    public bool Enabled { get; set; }
    public string SmtpHost { get; set; } = "";
    /// <summary>
    /// Port 587 with STARTTLS on is the default; SecurityMode is a free string, empty by default.
    /// </summary>
    public int SmtpPort { get; set; } = 587;
    public string SecurityMode { get; set; } = "";
    public bool UseStartTls { get; set; } = true;
    /// <summary>
    /// Off by default.
    /// </summary>
    public bool AllowInvalidCertificate { get; set; }
    public string UserName { get; set; } = "";
    public string PasswordEncrypted { get; set; } = "";
    public string FromAddress { get; set; } = "";
    public string FromName { get; set; } = "";
    /// <summary>
    /// Subject and body templates start empty.
    /// </summary>
    public string DocumentEmailSubjectTemplate { get; set; } = "";
    public string DocumentEmailBodyTemplate { get; set; } = "";
    /// <summary>
    /// The flag and the address are separate fields; the address alone does not turn the copy on.
    /// </summary>
    public bool BlindCopyEnabled { get; set; }
    public string BlindCopyAddress { get; set; } = "";
    public bool RequestReadReceiptByDefault { get; set; }
    public bool RequestDeliveryReceiptByDefault { get; set; }
    /// <summary>
    /// Default limits of 100 mails per hour, 24 months of log and 5000 log entries; these are plain
    /// numbers, and nothing in this class enforces them.
    /// </summary>
    public int MaxMailsPerHour { get; set; } = 100;
    public int LogRetentionMonths { get; set; } = 24;
    public int MaxLogEntries { get; set; } = 5000;
}

public sealed partial class MailLogEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public Guid? EmployeeId { get; set; }
    public string Recipient { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Purpose { get; set; } = "";
    public string Status { get; set; } = "";
    public string Note { get; set; } = "";
    /// <summary>
    /// The sender's IP as text, and the send time in whole milliseconds.
    /// </summary>
    public string IpAddress { get; set; } = "";
    public int DurationMs { get; set; }
}

public sealed partial class AuditLogEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public Guid? EmployeeId { get; set; }
    /// <summary>
    /// The name is kept as text beside EmployeeId.
    /// </summary>
    public string EmployeeName { get; set; } = "";
    public string EntityType { get; set; } = "";
    /// <summary>
    /// EntityType, EntityId and EntityLabel together name the changed record; EntityId is nullable
    /// for entries without one.
    /// </summary>
    public Guid? EntityId { get; set; }
    public string EntityLabel { get; set; } = "";
    public string Action { get; set; } = "";
    /// <summary>
    /// Field name, old value and new value are all strings, so values of any type are recorded as
    /// text.
    /// </summary>
    public string FieldName { get; set; } = "";
    public string OldValue { get; set; } = "";
    public string NewValue { get; set; } = "";
    public string Source { get; set; } = "";
    public string Note { get; set; } = "";
}
