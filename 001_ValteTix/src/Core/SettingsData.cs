/*
 * Defines the settings records that the Settings page reads and writes as one SettingsData value,
 * plus the sign-in lock entries, the small result records and the two interfaces the page calls.
 * The records have init-only members and positional defaults, so a change is made with a
 * with-expression that builds a new value, which is then passed to SaveSettingsData;
 * LegalPolicyService.Refresh does this for LegalPolicySettings. Each SettingsData property starts
 * from new(), so a fresh instance holds every default listed in the records' parameters. The lock
 * entries are mutable classes, so RunGoldenHourBackupCheck changes them in place before it saves.
 * Two static Default...Url properties are read only when a record is built without an address, so
 * they must be set before the first such record is created.
 */
using System.Text.Json.Serialization;
using ValteTix.Models;

namespace ValteTix.Core;

/// <summary>
/// The Settings page's view of the one data set: EvtetecStore.GetSettingsData maps it from
/// EvtetecData and SaveSettingsData writes it back. Company, the small-business switch, tax
/// compliance, mail and the advanced features are the very values other code reads (EvtetecData.Company,
/// .TaxCompliance, .Mail, .AdvancedFeatures); the wrong-login lists are shown only and changed by their own store methods.
/// </summary>
public sealed record SettingsData
{
    public Company Company { get; init; } = new();
    public EvtetecCommercialSettings CommercialSettings { get; init; } = new();
    /// <summary>
    /// This holds the document notes and templates (EvtetecDocumentSettings), not the
    /// EvtetecGoBobSettings kept in GoBobSettings below.
    /// </summary>
    public EvtetecDocumentSettings GoBobsSettings { get; init; } = new();
    public EvtetecTaxComplianceSettings TaxCompliance { get; init; } = new();
    public EvtetecSourceRepositorySettings SourceRepository { get; init; } = new();
    public EvtetecNotificationSettings NotificationSettings { get; init; } = new();
    public EvtetecAccessAgreementSettings AccessAgreementSettings { get; init; } = new();
    public EvtetecDataProtectionSettings DataProtectionSettings { get; init; } = new();
    public EvtetecSecuritySettings SecuritySettings { get; init; } = new();
    public EvtetecLifecycleSettings LifecycleSettings { get; init; } = new();
    /// <summary>
    /// LegalPolicyService.Refresh receives this value and writes it back through a with-expression
    /// that sets only LastRefreshAt and, when the text changed, LastChangeAt.
    /// </summary>
    public EvtetecSettings LegalPolicySettings { get; init; } = new();
    public EvtetecGoBobSettings GoBobSettings { get; init; } = new();
    public EvtetecUI_Settings UISettings { get; init; } = new();
    public MailSettings Mail { get; init; } = new();
    public AdvancedFeatureSettings AdvancedFeatures { get; init; } = new();
    /// <summary>
    /// Init-only stops the list from being replaced, not from being changed. Record equality
    /// compares these lists by reference, so two SettingsData values with equal entries in separate
    /// lists are not equal.
    /// </summary>
    public List<AppWrongLoginEntry> WrongLoginEntries { get; init; } = new();
    public List<AppGeoIpProfile> GeoIpProfiles { get; init; } = new();
}

/// <summary>
/// Company master data as the Settings page edits it; kept in EvtetecData.Company (CompanySettings).
/// </summary>
public sealed record Company
{
    public string CompanyName { get; init; } = "";
    public string ContactPerson { get; init; } = "";
    public string Email { get; init; } = "";
    public string Telephone { get; init; } = "";
    public string Mobile { get; init; } = "";
    public string Website { get; init; } = "";
    public string Street { get; init; } = "";
    public string ZipCode { get; init; } = "";
    public string City { get; init; } = "";
    /// <summary>
    /// Country is the one company field with a non-empty default; every other field starts as "".
    /// </summary>
    public string Country { get; init; } = "Deutschland";
    public string VatIdNo { get; init; } = "";
    public string TaxNumber { get; init; } = "";
    public string CommercialRegisterNumber { get; init; } = "";
    public string BusinessDirector { get; init; } = "";
}

/// <summary>
/// SmallBusinessEnabled is EvtetecData.Company.SmallBusinessMode (the value the documents read), so it
/// is not stored a second time with the rest.
/// </summary>
public sealed record EvtetecCommercialSettings(
    [property: JsonIgnore] bool SmallBusinessEnabled = false,
    bool ShowTaxNoteOnDocuments = true,
    string CvaMarker = EvtetecCommercialSettings.CvaMarkerDefault,
    bool ShowFreeCva = false,
    string SmallBusinessTaxNote = EvtetecCommercialSettings.DefaultSmallBusinessTaxNote,
    string SmallBusinessReverseChargeNote = EvtetecCommercialSettings.DefaultReverseChargeNote,
    string InvoiceCancellationNote = EvtetecCommercialSettings.DefaultCancellationNote)
{
    public const string CvaMarkerDefault = "Gebrauchtgegenstände/Sonderregelung";
    /// <summary>
    /// This constant is also the default of CompanySettings.SmallBusinessNote, so both places start
    /// with the same text until one of them is edited.
    /// </summary>
    public const string DefaultSmallBusinessTaxNote = "Gemäß § 19 UStG wird keine Umsatzsteuer berechnet.";
    public const string DefaultReverseChargeNote = "Steuerschuldnerschaft des Leistungsempfängers (§ 13b UStG).";
    public const string DefaultCancellationNote = "Diese Stornorechnung hebt die genannte Rechnung vollständig auf.";
}

/// <summary>
/// Each Add...TaxFreeNote flag pairs with the InvoiceTaxFreeNote text of the same language, one
/// pair each for German, English, Spanish and French.
/// </summary>
public sealed record EvtetecDocumentSettings(
    bool AddInvoiceTaxFreeNoteDe = true,
    bool AddInvoiceTaxFreeNoteEn = true,
    bool AddInvoiceTaxFreeNoteEs = true,
    bool AddInvoiceTaxFreeNoteFr = true,
    string InvoiceTaxFreeNoteDe = EvtetecDocumentSettings.DefaultGermanTaxFreeNote,
    string InvoiceTaxFreeNoteEn = EvtetecDocumentSettings.DefaultEnglishTaxFreeNote,
    string InvoiceTaxFreeNoteEs = EvtetecDocumentSettings.DefaultSpanishTaxFreeNote,
    string InvoiceTaxFreeNoteFr = EvtetecDocumentSettings.DefaultFrenchTaxFreeNote,
    string InvoiceTemplate = EvtetecDocumentSettings.DefaultInvoiceTemplate,
    string QuotationTemplate = EvtetecDocumentSettings.DefaultQuotationTemplate)
{
    public const string DefaultGermanTaxFreeNote = "Steuerfreie Lieferung.";
    public const string DefaultEnglishTaxFreeNote = "Tax-exempt supply.";
    public const string DefaultSpanishTaxFreeNote = "Entrega exenta de impuestos.";
    public const string DefaultFrenchTaxFreeNote = "Livraison exonérée de TVA.";
    public const string DefaultInvoiceTemplate = "Standard";
    public const string DefaultQuotationTemplate = "Standard";
}

/// <summary>
/// The addresses are settings: DefaultRepositoryUrl is set at the start from SourceRepository:Url.
/// </summary>
public sealed record EvtetecSourceRepositorySettings(
    string? RepositoryUrl = null,
    string RepositoryPath = "",
    string RepositoryRemote = EvtetecSourceRepositorySettings.DefaultRepositoryRemote,
    bool UpdateCheckEnabled = true,
    int UpdateCheckIntervalHours = 2,
    bool RestartAfterSuccessfulUpdate = false,
    string GitHubOwner = EvtetecSourceRepositorySettings.DefaultGitHubOwner,
    string GitHubRepository = EvtetecSourceRepositorySettings.DefaultGitHubRepository,
    string GitHubBranch = EvtetecSourceRepositorySettings.DefaultGitHubBranch,
    bool BinaryInstallEnabled = true,
    string BinaryInstallMode = EvtetecSourceRepositorySettings.BinaryModeInstallDirectory,
    string InstallDirectory = "",
    bool BackupBeforeUpdate = true,
    bool GitPullEnabled = false)
{
    public const string DefaultRepositoryRemote = "origin";
    public const string DefaultGitHubOwner = "evtetec";
    public const string DefaultGitHubRepository = "valtetix";
    public const string DefaultGitHubBranch = "main";
    /// <summary>
    /// TryDeploySourcePrerequisites compares BinaryInstallMode with this value. When
    /// BinaryInstallEnabled is also true, an empty or missing InstallDirectory fails before any
    /// network request is made.
    /// </summary>
    public const string BinaryModeInstallDirectory = "InstallDirectory";

    /// <summary>
    /// This is static, mutable and shared by every instance. It is read only while a record is
    /// being constructed, so changing it later does not alter records that already exist.
    /// </summary>
    public static string DefaultRepositoryUrl { get; set; } = "";

    /// <summary>
    /// This property replaces the positional parameter of the same name. A null argument takes the
    /// default at construction: with DefaultRepositoryUrl set to "x", new
    /// EvtetecSourceRepositorySettings() has RepositoryUrl "x". A with-expression copies the
    /// current value and does not read the default again.
    /// </summary>
    public string RepositoryUrl { get; init; } = RepositoryUrl ?? DefaultRepositoryUrl;
    public string BinaryPublishPath { get; init; } = "";
    public bool StandardConfirmed { get; init; }
    public DateTime? LastUpdateCheckAt { get; init; }
    public string LastGitHubCommit { get; init; } = "";
    public string LastGitHubUpdateResult { get; init; } = "";
}

public sealed record EvtetecNotificationSettings(
    bool NotificationsEnabled = true,
    bool EmailEnabled = false,
    int RepeatMinutes = 720,
    bool ShowMailNotifications = true,
    bool ShowChatNotifications = true,
    bool ShowCalendarNotifications = true,
    int MailRepeatMinutes = 720,
    int ChatRepeatMinutes = 720,
    int CalendarRepeatMinutes = 720)
{
    /// <summary>
    /// Zero is the named value for no repetition. The 720-minute defaults of the repeat settings
    /// are 12 hours.
    /// </summary>
    public const int NoRepeat = 0;
}

public sealed record EvtetecAccessAgreementSettings(
    bool RequireBeforeLogin = false,
    string AgreementText = EvtetecAccessAgreementSettings.DefaultAgreementText,
    bool RequireBeforeSettings = false)
{
    public const string DefaultAgreementText = "Der Netzwerkbetrieb ist nur nach Zustimmung zu dieser Vereinbarung erlaubt. Zugriffe werden protokolliert.";
}

public sealed record EvtetecDataProtectionSettings(
    bool ReportUnauthorizedAccess = true,
    bool AnonymizeIpAddressInProtocol = true,
    bool ForwardToNoServices = false,
    bool ForwardToNoCountry = false);

/// <summary>
/// Both members are outside the positional list. A fresh instance has a null LastLongTermCheckAt
/// and an empty result text.
/// </summary>
public sealed record EvtetecSecuritySettings
{
    public DateTime? LastLongTermCheckAt { get; init; }
    public string LastLongTermCheckResult { get; init; } = "";
}

/// <summary>
/// With the defaults, archiving follows 24 months (2 years) of inactivity and deletion follows 120
/// months (10 years), so the archive limit comes first.
/// </summary>
public sealed record EvtetecLifecycleSettings(
    bool LifecycleAutomationEnabled = false,
    int InactivityArchiveAfterMonths = 24,
    int InactivityDeleteAfterMonths = 120,
    int SoftDeleteKeepMonths = 6,
    int DeactivatedStatusKeepMonths = 12,
    int HighActivityWarningFactor = 3,
    bool AllowPastAndOpenDeletion = false);

/// <summary>
/// Legal texts fetched from GoBob11Url; DefaultGoBob11Url is set at the start from LegalTexts:Url.
/// </summary>
public sealed record EvtetecSettings(
    bool AutoRefreshEnabled = true,
    bool AutoImportEnabled = true,
    int LegalRefreshIntervalHours = 24,
    DateTime LastRefreshAt = default,
    DateTime LastChangeAt = default,
    string? GoBob11Url = null,
    int GoBob11NextProcessorNodes = 1,
    string GoBob11NextApiHeaderName = "X-Api-Key",
    string GoBob11NextApiToken = "",
    int GoBob11MaxFileSizeMb = 10,
    bool CopyConfigurationToUsb = true,
    string UsbProtectionFileName = "a4w-schutz.json")
{
    /// <summary>
    /// This works the same way as DefaultRepositoryUrl: it is read only when GoBob11Url is null at
    /// construction.
    /// </summary>
    public static string DefaultGoBob11Url { get; set; } = "";

    /// <summary>
    /// Refresh requests this address with GET. Under the default GoBob11MaxFileSizeMb of 10, a body
    /// longer than 10 × 1024 × 1024 = 10,485,760 bytes is refused and is not written to disk.
    /// </summary>
    public string GoBob11Url { get; init; } = GoBob11Url ?? DefaultGoBob11Url;
}

public sealed record EvtetecGoBobSettings
{
    /// <summary>
    /// This is the same header name as the legal texts' default GoBob11NextApiHeaderName, but the
    /// two settings are kept separately.
    /// </summary>
    public const string DefaultGoBobApiHeaderName = "X-Api-Key";

    public string GoBobUrl { get; init; } = "";
    public string GoBobPostUrl { get; init; } = "";
    public string GoBobApiToken { get; init; } = "";
    public string GoBobApiHeaderName { get; init; } = DefaultGoBobApiHeaderName;
    public int GoBobMaxFileSizeMb { get; init; } = 10;
    public int GoBobTimeoutSeconds { get; init; } = 30;
    public int GoBobFallbackTimeoutMinutes { get; init; } = 10;
    public int GoBobAutoCheckIntervalMinutes { get; init; } = 60;
    public bool GoBobSendPdf { get; init; } = true;
    public bool GoBobIncludeDocuments { get; init; }
    public bool GoBobSendAllFiles { get; init; }
    public bool GoBobUseSecretLink { get; init; } = true;
    public bool GoBobUsbFallbackEnabled { get; init; } = true;
    public bool GoBobAutoCheckEnabled { get; init; }
    public bool GoBobKeepLocalCopyAfterSend { get; init; } = true;
}

public sealed record EvtetecUI_Settings
{
    public const string DefaultPdfRemoveWatermarkWord = "ENTWURF";

    public bool Pdf_PreventCopyEnabled { get; init; }
    public bool Pdf_DisableCopyOnly { get; init; }
    public bool Pdf_DisableHighlightingOnly { get; init; }
    public bool Pdf_DisableCopyHighlight { get; init; }
    public bool Pdf_RemoveWatermarkEnabled { get; init; }
    public string Pdf_RemoveWatermarkWord { get; init; } = DefaultPdfRemoveWatermarkWord;
    public bool Pdf_TruePdfUpfinEnabled { get; init; }
    public bool Pdf_TruePdfUpfinEnforceUsageRights { get; init; }
    public bool Pdf_TruePdfUpfinEnforceText { get; init; }
}

/// <summary>
/// Failed sign-ins of one user; locked after AllowedAttempts, until LockedUntil (null: until reactivated).
/// </summary>
public sealed class AppWrongLoginEntry
{
    public string UserName { get; set; } = "";
    /// <summary>
    /// RunGoldenHourBackupCheck sets this back to 0 when it lifts a lock whose LockedUntil has
    /// passed. A lock that is still running keeps its count.
    /// </summary>
    public int CounterYes { get; set; }
    public int AllowedAttempts { get; set; } = 5;
    public bool Locked { get; set; }
    /// <summary>
    /// RunGoldenHourBackupCheck tests LockedUntil &lt;= now. For a null value that lifted
    /// comparison is false, so a lock without an end is never lifted there.
    /// </summary>
    public DateTime? LockedUntil { get; set; }
    /// <summary>
    /// This defaults to the local time at which the entry is created, not UTC.
    /// </summary>
    public DateTime LastTriedAt { get; set; } = DateTime.Now;
}

/// <summary>
/// A network address blocked after failed sign-ins, until BlockedUntil (null: until reactivated).
/// </summary>
public sealed class AppGeoIpProfile
{
    public string IpAddress { get; set; } = "";
    public bool Blocked { get; set; }
    /// <summary>
    /// The same rule applies as for LockedUntil: a null BlockedUntil never satisfies the &lt;= now
    /// test in RunGoldenHourBackupCheck, so the block stays.
    /// </summary>
    public DateTime? BlockedUntil { get; set; }
}

public sealed record AppDataRepairSummary(int Reparaturen, int Warnungen, int Fehler);

public sealed record AppLifecycleRunSummary(string Message);

public sealed record AppLegalPolicyRefreshResult(bool Success, string Message);

/// <summary>
/// HeadCommit stays "" on every failure. On success it holds the full 40-character hex SHA, while
/// the message shows only its first 7 characters.
/// </summary>
public sealed record SourceUpdateResult(bool Success, string Message, string HeadCommit = "");

/// <summary>
/// The data the Settings page works on; implemented by the program's store (EvtetecStore).
/// </summary>
public interface IAppRepository
{
    bool HasDatabase { get; }
    SettingsData GetSettingsData();
    /// <summary>
    /// This takes the whole SettingsData. Callers start from GetSettingsData() and use a
    /// with-expression, so every part they do not change is written back as it was read.
    /// </summary>
    void SaveSettingsData(SettingsData settings);
    void LogIssue(string level, string source, string code, string message);
    void UnlockAllBlockedLoginIps();
    void ResetWrongLoginCounter(string userName);
    AppDataRepairSummary RepairData();
    AppLifecycleRunSummary RunLifecycleProcess(bool allowProtectedFinancialDeletion);
}

public interface ILegalPolicyService
{
    /// <summary>
    /// The interface returns a record nested in LegalPolicyService, so it cannot be used apart from
    /// that class.
    /// </summary>
    LegalPolicyService.GoldenHourBackupPlan RunGoldenHourBackupCheck();
    AppLegalPolicyRefreshResult Refresh(EvtetecSettings settings, bool manual);
}
