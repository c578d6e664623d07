/*
 * Holds the small value types passed to and from the tax export, e-invoice validation, mail and
 * storage code, plus the StorageSettings field and storage status records.
 */
namespace ValteTix.Models;

public sealed record TaxExportFile(byte[] Content, string ContentType, string FileName);

public sealed record EInvoiceValidationResult(bool IsValid, IReadOnlyList<string> Errors, IReadOnlyList<string> Warnings);

public sealed record EmailAttachment(string FileName, string ContentType, byte[] Content);

/// <summary>
/// The optional parameters default to a plain-text mail with no blind copy, no receipts and null
/// attachments.
/// </summary>
public sealed record EmailSendRequest(
    string Recipient,
    string Subject,
    string Body,
    string Purpose,
    Guid? EmployeeId,
    string IpAddress,
    bool IsHtml = false,
    string? BlindCopyRecipient = null,
    bool RequestReadReceipt = false,
    bool RequestDeliveryReceipt = false,
    IReadOnlyList<EmailAttachment>? Attachments = null);

public sealed record EmailSendResult(bool Success, string Message);

/// <summary>
/// Reports which receipts were requested and whether the delivery receipt was skipped.
/// </summary>
public sealed record SmtpSendOutcome(bool ReadReceiptRequested, bool DeliveryReceiptRequested, bool DeliveryReceiptSkipped);

/// <summary>
/// Where and how the data set is kept. The provider itself is chosen by the setting
/// Storage:Provider; SqliteDatabasePath moves the SQLite file (relative to the data root).
/// </summary>
public sealed partial class StorageSettings
{
    public string SqliteDatabasePath { get; set; } = "";
}

public sealed class StorageStatus
{
    public string ActiveProvider { get; set; } = "";
    public string DataPath { get; set; } = "";
    public string DataRootPath { get; set; } = "";
    public long DataSizeBytes { get; set; }
    /// <summary>
    /// Counts are keyed by string; Errors is an empty list unless filled.
    /// </summary>
    public Dictionary<string, int> Counts { get; set; } = new();
    public List<string> Errors { get; set; } = new();
}

public sealed class StorageMigrationPreview
{
    public string SourceProvider { get; set; } = "";
    public string TargetProvider { get; set; } = "";
}
