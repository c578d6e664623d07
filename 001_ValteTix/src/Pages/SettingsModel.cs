/*
 * Backs an admin-only settings page that reads and writes the application's stored settings. GET
 * loads the whole SettingsData for display. Every POST handler ends with a redirect back to the
 * page, so the next GET reloads what was saved. Most handlers read the current settings from the
 * repository, swap in one rebuilt section (usually a record copy made with `with`), save the whole
 * object and put a query flag naming that section in the redirect. The remaining handlers call
 * services for a mail test, legal-policy refresh, update check, download and install, data repair,
 * lifecycle runs and SQLite backups. They pass each service's result message back the same way.
 */
using ValteTix.Core;
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

/// <summary>
/// Handlers use only injected services and the request, so each POST stands alone. `data` is filled
/// only by OnGet. Because every POST redirects, the view never renders data that a POST built.
/// </summary>
[Authorize(Roles = "Admin")]
public class SettingsModel(IAppRepository repo, ILegalPolicyService legalPolicy, EvtetecStore store, AppUpdateService updates, IConfiguration configuration) : PageModel
{
    public SettingsData data { get; private set; } = new();
    public bool HasDatabase => repo.HasDatabase;
    /// <summary>
    /// Comes from the configuration key Updates:ManifestUrl and is an empty string when the key is
    /// missing. The update check and download handlers both pass it on.
    /// </summary>
    public string UpdateManifestUrl => configuration["Updates:ManifestUrl"] ?? "";
    /// <summary>
    /// These computed properties query their services again on each access rather than caching a
    /// value for the request.
    /// </summary>
    public UpdateDownloadProgress UpdateProgress => updates.CurrentDownloadProgress();
    /// <summary>
    /// Compares the active provider by reference with the SQLite provider held by the store. Any
    /// other provider counts as not SQLite.
    /// </summary>
    public bool IsSqlite => store.Provider == store.Sqlite;
    public StorageStatus StorageStatus => store.Provider.GetStatus();
    /// <summary>
    /// Previews a move to the other backend. When SQLite is active the target is the JSON
    /// provider's key; otherwise the target is SQLite.
    /// </summary>
    public StorageMigrationPreview StoragePreview => store.Provider.PreviewMigrationTo(IsSqlite ? store.Json.ProviderKey : store.Sqlite.ProviderKey);

    public void OnGet() => data = repo.GetSettingsData();

    public IActionResult OnPostCommercial(
        string smallBusinessEnabled, string showTaxNoteOnDocuments, string showFreeCva, string cvaMarker,
        string smallBusinessTaxNote, string smallBusinessReverseChargeNote, string invoiceCancellationNote)
    {
        // The positional arguments must follow the record's constructor order. The CVA marker
        // comes third and the free-CVA checkbox fourth, which is the reverse of the parameter list
        // above. A blank text field falls back to the record's default text instead of being
        // stored empty.
        SettingsData next = repo.GetSettingsData() with
        {
            CommercialSettings = new EvtetecCommercialSettings(
                CheckboxValue(smallBusinessEnabled, true),
                CheckboxValue(showTaxNoteOnDocuments, true),
                string.IsNullOrWhiteSpace(cvaMarker) ? EvtetecCommercialSettings.CvaMarkerDefault : cvaMarker.Trim(),
                CheckboxValue(showFreeCva, true),
                string.IsNullOrWhiteSpace(smallBusinessTaxNote) ? EvtetecCommercialSettings.DefaultSmallBusinessTaxNote : smallBusinessTaxNote.Trim(),
                string.IsNullOrWhiteSpace(smallBusinessReverseChargeNote) ? EvtetecCommercialSettings.DefaultReverseChargeNote : smallBusinessReverseChargeNote.Trim(),
                string.IsNullOrWhiteSpace(invoiceCancellationNote) ? EvtetecCommercialSettings.DefaultCancellationNote : invoiceCancellationNote.Trim())
        };
        repo.SaveSettingsData(next);
        return RedirectToPage(new { saved = "commercial" });
    }

    public IActionResult OnPostGoBobs(
        string addInvoiceTaxFreeNoteDe, string addInvoiceTaxFreeNoteEn, string addInvoiceTaxFreeNoteEs, string addInvoiceTaxFreeNoteFr,
        string invoiceTaxFreeNoteDe, string invoiceTaxFreeNoteEn, string invoiceTaxFreeNoteEs, string invoiceTaxFreeNoteFr,
        string invoiceTemplate, string quotationTemplate)
    {
        // The four note texts fall back to their defaults when blank. The two templates fall back
        // only when the field is missing (null). A template posted as an empty string is stored
        // empty.
        SettingsData next = repo.GetSettingsData() with
        {
            GoBobsSettings = new EvtetecDocumentSettings(
                AddInvoiceTaxFreeNoteDe: CheckboxValue(addInvoiceTaxFreeNoteDe, true),
                AddInvoiceTaxFreeNoteEn: CheckboxValue(addInvoiceTaxFreeNoteEn, true),
                AddInvoiceTaxFreeNoteEs: CheckboxValue(addInvoiceTaxFreeNoteEs, true),
                AddInvoiceTaxFreeNoteFr: CheckboxValue(addInvoiceTaxFreeNoteFr, true),
                InvoiceTaxFreeNoteDe: string.IsNullOrWhiteSpace(invoiceTaxFreeNoteDe) ? EvtetecDocumentSettings.DefaultGermanTaxFreeNote : invoiceTaxFreeNoteDe.Trim(),
                InvoiceTaxFreeNoteEn: string.IsNullOrWhiteSpace(invoiceTaxFreeNoteEn) ? EvtetecDocumentSettings.DefaultEnglishTaxFreeNote : invoiceTaxFreeNoteEn.Trim(),
                InvoiceTaxFreeNoteEs: string.IsNullOrWhiteSpace(invoiceTaxFreeNoteEs) ? EvtetecDocumentSettings.DefaultSpanishTaxFreeNote : invoiceTaxFreeNoteEs.Trim(),
                InvoiceTaxFreeNoteFr: string.IsNullOrWhiteSpace(invoiceTaxFreeNoteFr) ? EvtetecDocumentSettings.DefaultFrenchTaxFreeNote : invoiceTaxFreeNoteFr.Trim(),
                InvoiceTemplate: invoiceTemplate ?? EvtetecDocumentSettings.DefaultInvoiceTemplate,
                QuotationTemplate: quotationTemplate ?? EvtetecDocumentSettings.DefaultQuotationTemplate)
        };
        repo.SaveSettingsData(next);
        return RedirectToPage(new { saved = "gobobs" });
    }

    public IActionResult OnPostTaxCompliance(
        string gobdLoggingEnabled,
        string lockInvoicesAfterFinalization,
        string useCancellationCorrectionWorkflow,
        string eInvoiceEnabled,
        string defaultEInvoiceFormat,
        string datevExportEnabled,
        string exportBehavior,
        string exportDirectory)
    {
        // A missing format or export behaviour falls back to PDF and browser download. A missing
        // directory becomes an empty string.
        SettingsData next = repo.GetSettingsData() with
        {
            TaxCompliance = new EvtetecTaxComplianceSettings(
                CheckboxValue(gobdLoggingEnabled, true),
                CheckboxValue(lockInvoicesAfterFinalization, true),
                CheckboxValue(useCancellationCorrectionWorkflow, true),
                CheckboxValue(eInvoiceEnabled, true),
                defaultEInvoiceFormat ?? EvtetecTaxComplianceSettings.FormatPdf,
                CheckboxValue(datevExportEnabled, true),
                exportBehavior ?? EvtetecTaxComplianceSettings.ExportBrowserDownload,
                exportDirectory ?? "")
        };
        repo.SaveSettingsData(next);
        return RedirectToPage(new { saved = "tax" });
    }

    public IActionResult OnPostSourceRepository(
        string binaryInstallEnabled,
        string binaryInstallMode,
        string installDirectory,
        string backupBeforeUpdate,
        string gitPullEnabled,
        string repositoryUrl,
        string repositoryBranch,
        string repositoryRemote,
        string updateCheckEnabled,
        string updateCheckIntervalHours,
        string restartAfterSuccessfulUpdate,
        string gitHubOwner,
        string gitHubRepository,
        string gitHubBranch)
    {
        // Only the update-check flag, the binary-install flag, the install mode, the install
        // directory and the backup flag come from the form. The repository URL, remote and GitHub
        // owner, repository and branch are reset to the record's defaults on every save. A blank
        // install mode becomes the install-directory mode.
        SettingsData next = repo.GetSettingsData() with
        {
            SourceRepository = new EvtetecSourceRepositorySettings(
                EvtetecSourceRepositorySettings.DefaultRepositoryUrl,
                "",
                EvtetecSourceRepositorySettings.DefaultRepositoryRemote,
                CheckboxValue(updateCheckEnabled, true),
                2,
                false,
                EvtetecSourceRepositorySettings.DefaultGitHubOwner,
                EvtetecSourceRepositorySettings.DefaultGitHubRepository,
                EvtetecSourceRepositorySettings.DefaultGitHubBranch,
                CheckboxValue(binaryInstallEnabled, true),
                string.IsNullOrWhiteSpace(binaryInstallMode) ? EvtetecSourceRepositorySettings.BinaryModeInstallDirectory : binaryInstallMode,
                installDirectory ?? "",
                CheckboxValue(backupBeforeUpdate, true),
                false)
        };
        repo.SaveSettingsData(next);
        repo.LogIssue("Info", nameof(Pages_Settings), "UpdatePrerequisitesSaved", "GitHub-Projektvorgaben wurden gespeichert.");
        return RedirectToPage(new { sourceSaved = "1" });
    }


    public IActionResult OnPostChooseInstallHtml()
    {
        try
        {
            // An empty or whitespace result is treated as a cancelled dialog. In that case the
            // stored settings stay untouched and only an info entry is logged.
            string path = EvtetecGitHubSourceUpdateService.TryChooseInstallDirectory();
            if (string.IsNullOrWhiteSpace(path))
            {
                repo.LogIssue("Info", nameof(Pages_Settings), "InstallDirectoryDialogCancelled", "Die Auswahl des Installationsordners wurde abgebrochen.");
                return RedirectToPage(new { sourceSaved = "1" });
            }

            // The settings are read twice, once for the outer copy and once for the inner
            // source-repository copy. Choosing a directory also switches binary install on,
            // selects install-directory mode and clears the publish path.
            SettingsData next = repo.GetSettingsData() with
            {
                SourceRepository = repo.GetSettingsData().SourceRepository with
                {
                    BinaryInstallEnabled = true,
                    BinaryInstallMode = EvtetecSourceRepositorySettings.BinaryModeInstallDirectory,
                    InstallDirectory = path,
                    BinaryPublishPath = ""
                }
            };
            repo.SaveSettingsData(next);
            repo.LogIssue("Info", nameof(Pages_Settings), "InstallDirectorySelected", $"Installationsordner gewählt: {path}");
            return RedirectToPage(new { sourcePath = "1" });
        }
        catch (Exception ex)
        {
            // Any exception from the dialog or the save is logged with its full text. The page
            // then gets the sourceError flag instead of an error response.
            repo.LogIssue("Fehler", nameof(Pages_Settings), "InstallDirectoryDialog", ex.ToString());
            return RedirectToPage(new { sourceError = "1" });
        }
    }

    public IActionResult OnPostNotifications(string notificationsEnabled, string emailEnabled, int repeatMinutes)
    {
        // Kept so the mail, chat and calendar display and repeat values are carried over
        // unchanged. Only the general switch, the e-mail flag and the repeat interval come from
        // this form.
        EvtetecNotificationSettings currentNotifications = repo.GetSettingsData().NotificationSettings;
        SettingsData next = repo.GetSettingsData() with
        {
            NotificationSettings = new EvtetecNotificationSettings(
                CheckboxValue(notificationsEnabled, true),
                emailEnabled is null ? currentNotifications.EmailEnabled : CheckboxValue(emailEnabled, true), // not in the form: keep the stored value
                repeatMinutes == EvtetecNotificationSettings.NoRepeat ? EvtetecNotificationSettings.NoRepeat : Math.Max(5, repeatMinutes),
                currentNotifications.ShowMailNotifications,
                currentNotifications.ShowChatNotifications,
                currentNotifications.ShowCalendarNotifications,
                currentNotifications.MailRepeatMinutes,
                currentNotifications.ChatRepeatMinutes,
                currentNotifications.CalendarRepeatMinutes)
        };
        repo.SaveSettingsData(next);
        return RedirectToPage(new { saved = "notifications" });
    }

    public IActionResult OnPostReactivateWrongLogins(IFormCollection form)
    {
        // Every blocked IP is unlocked regardless of which users were posted.
        repo.UnlockAllBlockedLoginIps();

        // Resets the wrong-login counter for each posted wrongLoginCounterUser value. A null entry
        // is passed on as an empty name.
        foreach (string user in form["wrongLoginCounterUser"])
            repo.ResetWrongLoginCounter(user ?? "");

        repo.LogIssue("Info", nameof(Pages_Settings), "WrongLoginsReactivated", "Benutzer und Netzwerkadressen wurden reaktiviert.");
        return RedirectToPage(new { saved = "logins-reactivated" });
    }

    public IActionResult OnPostAccessAgreement(string requireOnLogin, string agreementText)
    {
        // Only the require-before-settings flag is carried over from the stored agreement. The
        // login flag and the text come from the form, and a blank text becomes the default
        // agreement.
        EvtetecAccessAgreementSettings current = repo.GetSettingsData().AccessAgreementSettings;
        SettingsData next = repo.GetSettingsData() with
        {
            AccessAgreementSettings = new EvtetecAccessAgreementSettings(
                CheckboxValue(requireOnLogin, true),
                string.IsNullOrWhiteSpace(agreementText) ? EvtetecAccessAgreementSettings.DefaultAgreementText : agreementText.Trim(),
                current.RequireBeforeSettings)
        };
        repo.SaveSettingsData(next);
        return RedirectToPage(new { saved = "access-agreement" });
    }

    public IActionResult OnPostDataProtection(string reportUnauthorizedAccess, string anonymizeIpAddress, string forwardToNoServices, string forwardToNoCountries, string requireOnLogin, string agreementText)
    {
        // Saves the access-agreement part first and discards its redirect. The settings are read
        // again afterwards so that the save below includes the new agreement. Reading them before
        // this call would overwrite it.
        OnPostAccessAgreement(requireOnLogin, agreementText);
        SettingsData next = repo.GetSettingsData() with
        {
            DataProtectionSettings = new EvtetecDataProtectionSettings(
                CheckboxValue(reportUnauthorizedAccess, true),
                CheckboxValue(anonymizeIpAddress, true),
                CheckboxValue(forwardToNoServices, false),
                CheckboxValue(forwardToNoCountries, false))
        };
        repo.SaveSettingsData(next);
        return RedirectToPage(new { saved = "data-protection" });
    }

    public IActionResult OnPostCompanyData(
        string company,
        string contact,
        string eMail,
        string telephone,
        string mobile,
        string website,
        string street,
        string zipCode,
        string city,
        string country,
        string vatIdNo,
        string taxNumber,
        string commercialRegisterNumber,
        string businessDirector)
    {
        SettingsData current = repo.GetSettingsData();
        // Copying the stored company keeps any fields this form does not post. Each posted text is
        // trimmed, and a missing value becomes empty. Only the country gets a fallback,
        // "Deutschland", when it is blank.
        Company updatedCompany = current.Company with
        {
            CompanyName = company?.Trim() ?? "",
            ContactPerson = contact?.Trim() ?? "",
            Email = eMail?.Trim() ?? "",
            Telephone = telephone?.Trim() ?? "",
            Mobile = mobile?.Trim() ?? "",
            Website = website?.Trim() ?? "",
            Street = street?.Trim() ?? "",
            ZipCode = zipCode?.Trim() ?? "",
            City = city?.Trim() ?? "",
            Country = string.IsNullOrWhiteSpace(country) ? "Deutschland" : country.Trim(),
            VatIdNo = vatIdNo?.Trim() ?? "",
            TaxNumber = taxNumber?.Trim() ?? "",
            CommercialRegisterNumber = commercialRegisterNumber?.Trim() ?? "",
            BusinessDirector = businessDirector?.Trim() ?? ""
        };

        SettingsData next = current with { Company = updatedCompany };
        repo.SaveSettingsData(next);
        return RedirectToPage(new { saved = "company" });
    }

    public IActionResult OnPostLongTermSimpleProtectionChecked()
    {
        // The backup check runs before the settings are read. Its check time and backup directory
        // go into the security section, and a missing security section is replaced by a default
        // one first.
        LegalPolicyService.GoldenHourBackupPlan backup = legalPolicy.RunGoldenHourBackupCheck();
        SettingsData newData = repo.GetSettingsData() with
        {
            SecuritySettings = (repo.GetSettingsData().SecuritySettings ?? new EvtetecSecuritySettings()) with
            {
                LastLongTermCheckAt = backup.CheckedAt,
                LastLongTermCheckResult = "Langzeit einfacher Datenschutz: Sperrstatus geprüft, Backup-Tunnel gestartet " + backup.BackupDirectory
            }
        };
        repo.SaveSettingsData(newData);
        repo.LogIssue("Info", nameof(Pages_Settings), "LongTermProtectionChecked", "Manuell per GoldenHourBackupPlan geprüft und Backup-Tunnel abgelegt unter " + backup.BackupDirectory);
        return RedirectToPage(new { saved = "security" });
    }

    public IActionResult OnPostRepairData()
    {
        // The repair runs on the repository's data. Only its repair, warning and error counts are
        // logged; the summary itself is not passed to the page.
        AppDataRepairSummary summary = repo.RepairData();
        repo.LogIssue("Info", nameof(Pages_Settings), "ManualRepair", "Datenprüfung manuell ausgeführt: Reparaturen " + summary.Reparaturen + "; Warnungen " + summary.Warnungen + "; Fehler " + summary.Fehler + ".");
        return RedirectToPage(new { saved = "repair" });
    }

    public IActionResult OnPostLifecycle(
        int inactivityArchiveAfterMonths,
        int inactivityDeleteAfterMonths,
        int softDeleteKeepMonths,
        int deactivatedStatusKeepMonths,
        int highActivityWarningFactor,
        string lifecycleAutomationEnabled,
        string allowPastAndOpenDeletion)
    {
        // The month and factor values are stored as model binding delivers them, without clamping.
        // A field that fails to bind as an int arrives as 0.
        SettingsData next = repo.GetSettingsData() with
        {
            LifecycleSettings = new EvtetecLifecycleSettings(
                CheckboxValue(lifecycleAutomationEnabled, true),
                inactivityArchiveAfterMonths,
                inactivityDeleteAfterMonths,
                softDeleteKeepMonths,
                deactivatedStatusKeepMonths,
                highActivityWarningFactor,
                CheckboxValue(allowPastAndOpenDeletion, false))
        };
        repo.SaveSettingsData(next);
        repo.LogIssue("Info", nameof(Pages_Settings), "LifecycleSettingsSaved", "Lebenszyklus-Einstellungen wurden gespeichert.");
        return RedirectToPage(new { saved = "lifecycle" });
    }

    public IActionResult OnPostLifecycleRun()
    {
        // Runs from this page always with protected financial deletion disabled. The run's message
        // is shown through the msg query value.
        AppLifecycleRunSummary summary = repo.RunLifecycleProcess(allowProtectedFinancialDeletion: false);
        return RedirectToPage(new { saved = "lifecycle", msg = summary.Message });
    }

    public IActionResult OnPostLegalPolicy(
        string autoRefreshEnabled,
        string autoImportEnabled,
        int refreshIntervalHours,
        string goBob11Url,
        int goBob11NextProcessorNodes,
        string goBob11NextApiHeaderName,
        string goBob11NextApiToken,
        int goBob11MaxFileSizeMb,
        string copyConfigurationToUsb,
        string usbProtectionFileName)
    {
        // Falls back to a default record when no legal-policy section is stored yet. Blank URL,
        // header name and USB file name fields then keep the stored values.
        EvtetecSettings current = repo.GetSettingsData().LegalPolicySettings ?? new EvtetecSettings();
        SettingsData next = repo.GetSettingsData() with
        {
            LegalPolicySettings = new EvtetecSettings(
                CheckboxValue(autoRefreshEnabled, true),
                CheckboxValue(autoImportEnabled, true),
                refreshIntervalHours,
                DateTime.MinValue,
                DateTime.MinValue,
                string.IsNullOrWhiteSpace(goBob11Url) ? current.GoBob11Url : goBob11Url.Trim(),
                goBob11NextProcessorNodes,
                string.IsNullOrWhiteSpace(goBob11NextApiHeaderName) ? current.GoBob11NextApiHeaderName : goBob11NextApiHeaderName.Trim(),
                string.IsNullOrWhiteSpace(goBob11NextApiToken) && HasPostedField("goBob11NextApiToken")
                    ? ""
                    : string.IsNullOrWhiteSpace(goBob11NextApiToken) ? current.GoBob11NextApiToken : goBob11NextApiToken.Trim(),
                goBob11MaxFileSizeMb,
                CheckboxValue(copyConfigurationToUsb, true),
                string.IsNullOrWhiteSpace(usbProtectionFileName) ? current.UsbProtectionFileName : usbProtectionFileName.Trim())
        };
        repo.SaveSettingsData(next);
        return RedirectToPage(new { saved = "legal" });
    }

    public IActionResult OnPostLegalRefreshNow(
        string autoRefreshEnabled,
        string autoImportEnabled,
        int refreshIntervalHours,
        string goBob11Url,
        int goBob11NextProcessorNodes,
        string goBob11NextApiHeaderName,
        string goBob11NextApiToken,
        string goBob11NextApiMethod,
        int goBob11MaxFileSizeMb,
        string copyConfigurationToUsb,
        string usbProtectionFileName)
    {
        EvtetecSettings current = repo.GetSettingsData().LegalPolicySettings ?? new EvtetecSettings();
        // Builds the same record as the save handler, with one addition. A method value of exactly
        // "NextToken" replaces the header name with that literal; otherwise the blank-keeps-stored
        // rule applies to the header name.
        EvtetecSettings next = new(
            CheckboxValue(autoRefreshEnabled, true),
            CheckboxValue(autoImportEnabled, true),
            refreshIntervalHours,
            DateTime.MinValue,
            DateTime.MinValue,
            string.IsNullOrWhiteSpace(goBob11Url) ? current.GoBob11Url : goBob11Url.Trim(),
            goBob11NextProcessorNodes,
            goBob11NextApiMethod == "NextToken" ? "NextToken" : (string.IsNullOrWhiteSpace(goBob11NextApiHeaderName) ? current.GoBob11NextApiHeaderName : goBob11NextApiHeaderName.Trim()),
            string.IsNullOrWhiteSpace(goBob11NextApiToken) && HasPostedField("goBob11NextApiToken")
                ? ""
                : string.IsNullOrWhiteSpace(goBob11NextApiToken) ? current.GoBob11NextApiToken : goBob11NextApiToken.Trim(),
            goBob11MaxFileSizeMb,
            CheckboxValue(copyConfigurationToUsb, true),
            string.IsNullOrWhiteSpace(usbProtectionFileName) ? current.UsbProtectionFileName : usbProtectionFileName.Trim());

        // Saved before the refresh so the stored settings match the ones the refresh runs with.
        // The refresh's message is passed to the page as legalMsg.
        repo.SaveSettingsData(repo.GetSettingsData() with { LegalPolicySettings = next });
        AppLegalPolicyRefreshResult result = legalPolicy.Refresh(next, manual: true);
        return RedirectToPage(new { legalMsg = result.Message });
    }

    public IActionResult OnPostGoBob(
        string goBobUrl,
        string goBobPostUrl,
        string goBobApiToken,
        string goBobApiHeaderName,
        int goBobMaxFileSizeMb,
        int goBobTimeoutSeconds,
        int goBobFallbackTimeoutMinutes,
        int goBobAutoCheckIntervalMinutes,
        string goBobSendPdf,
        string goBobIncludeDocuments,
        string goBobSendAllFiles,
        string goBobUseSecretLink,
        string goBobUsbFallbackEnabled,
        string goBobAutoCheckEnabled,
        string goBobKeepLocalCopyAfterSend)
    {
        SettingsData current = repo.GetSettingsData();
        // Copying the stored GoBob section keeps any fields this form does not post. URLs are
        // trimmed, while the API token is stored exactly as posted, with null becoming empty. A
        // blank header name falls back to the default.
        EvtetecGoBobSettings goBob = current.GoBobSettings with
        {
            GoBobUrl = goBobUrl?.Trim() ?? "",
            GoBobPostUrl = goBobPostUrl?.Trim() ?? "",
            GoBobApiToken = goBobApiToken ?? "",
            GoBobApiHeaderName = string.IsNullOrWhiteSpace(goBobApiHeaderName) ? EvtetecGoBobSettings.DefaultGoBobApiHeaderName : goBobApiHeaderName.Trim(),
            GoBobMaxFileSizeMb = goBobMaxFileSizeMb,
            GoBobTimeoutSeconds = goBobTimeoutSeconds,
            GoBobFallbackTimeoutMinutes = goBobFallbackTimeoutMinutes,
            GoBobAutoCheckIntervalMinutes = goBobAutoCheckIntervalMinutes,
            GoBobSendPdf = CheckboxValue(goBobSendPdf, true),
            GoBobIncludeDocuments = CheckboxValue(goBobIncludeDocuments, false),
            GoBobSendAllFiles = CheckboxValue(goBobSendAllFiles, false),
            GoBobUseSecretLink = CheckboxValue(goBobUseSecretLink, true),
            GoBobUsbFallbackEnabled = CheckboxValue(goBobUsbFallbackEnabled, true),
            GoBobAutoCheckEnabled = CheckboxValue(goBobAutoCheckEnabled, false),
            GoBobKeepLocalCopyAfterSend = CheckboxValue(goBobKeepLocalCopyAfterSend, true)
        };

        repo.SaveSettingsData(current with { GoBobSettings = goBob });
        repo.LogIssue("Info", nameof(Pages_Settings), "GoBobSettingsSaved", "GoBob-WebAPI-Einstellungen wurden gespeichert.");
        return RedirectToPage(new { saved = "gobob" });
    }

    public IActionResult OnPostPdfPreventCopy(
        bool pdfPreventCopyEnabled,
        bool pdfDisableCopyOnly,
        bool pdfDisableHighlightingOnly,
        bool pdfDisableCopyHighlight,
        bool pdfRemoveWatermarkEnabled,
        string pdfRemoveWatermarkWord,
        bool pdfTruePdfUpfinEnabled,
        bool pdfTruePdfUpfinEnforceUsageRights,
        bool pdfTruePdfUpfinEnforceText)
    {
        // The bool parameters are bound by model binding, so an unposted checkbox arrives as
        // false. A blank watermark word falls back to the default word.
        EvtetecUI_Settings current = repo.GetSettingsData().UISettings;
        SettingsData next = repo.GetSettingsData() with
        {
            UISettings = current with
            {
                Pdf_PreventCopyEnabled = pdfPreventCopyEnabled,
                Pdf_DisableCopyOnly = pdfDisableCopyOnly,
                Pdf_DisableHighlightingOnly = pdfDisableHighlightingOnly,
                Pdf_DisableCopyHighlight = pdfDisableCopyHighlight,
                Pdf_RemoveWatermarkEnabled = pdfRemoveWatermarkEnabled,
                Pdf_RemoveWatermarkWord = string.IsNullOrWhiteSpace(pdfRemoveWatermarkWord) ? EvtetecUI_Settings.DefaultPdfRemoveWatermarkWord : pdfRemoveWatermarkWord.Trim(),
                Pdf_TruePdfUpfinEnabled = pdfTruePdfUpfinEnabled,
                Pdf_TruePdfUpfinEnforceUsageRights = pdfTruePdfUpfinEnforceUsageRights,
                Pdf_TruePdfUpfinEnforceText = pdfTruePdfUpfinEnforceText
            }
        };
        repo.SaveSettingsData(next);
        repo.LogIssue("Info", nameof(Pages_Settings), "PdfDownloadSettingsSaved", "PDF-Download-Schutz und Wasserzeichen-Entfernung wurden gespeichert.");
        return RedirectToPage(new { saved = "pdf" });
    }

    public IActionResult OnPostUpdateFromGitHub(string? githubOwner, string? githubRepository, string? githubBranch)
    {
        SettingsData settingsData = repo.GetSettingsData();

        // The deploy call uses the record's default repository and GitHub values, with an empty
        // repository path and branch. Binary install and backup are forced on, and only the
        // install directory comes from the stored settings, empty when no source section exists.
        SourceUpdateResult result = EvtetecGitHubSourceUpdateService.TryDeploySourcePrerequisites(
            repositoryUrl: EvtetecSourceRepositorySettings.DefaultRepositoryUrl,
            repositoryPath: "",
            repositoryBranch: "",
            repositoryRemote: EvtetecSourceRepositorySettings.DefaultRepositoryRemote,
            gitHubOwner: EvtetecSourceRepositorySettings.DefaultGitHubOwner,
            gitHubRepository: EvtetecSourceRepositorySettings.DefaultGitHubRepository,
            gitHubBranch: EvtetecSourceRepositorySettings.DefaultGitHubBranch,
            binaryInstallEnabled: true,
            binaryInstallMode: EvtetecSourceRepositorySettings.BinaryModeInstallDirectory,
            installDirectory: settingsData.SourceRepository?.InstallDirectory ?? "",
            backupBeforeUpdate: true);

        // Writes the same defaults back into the stored section together with the outcome. This
        // records the local check time, the head commit reported by the deploy and its message
        // prefixed with "Bereit:" or "Fehler:". The log level follows the same success flag.
        EvtetecSourceRepositorySettings next = settingsData.SourceRepository with
        {
            RepositoryUrl = EvtetecSourceRepositorySettings.DefaultRepositoryUrl,
            RepositoryPath = "",
            RepositoryRemote = EvtetecSourceRepositorySettings.DefaultRepositoryRemote,
            GitHubOwner = EvtetecSourceRepositorySettings.DefaultGitHubOwner,
            GitHubRepository = EvtetecSourceRepositorySettings.DefaultGitHubRepository,
            GitHubBranch = EvtetecSourceRepositorySettings.DefaultGitHubBranch,
            BinaryInstallEnabled = true,
            BinaryInstallMode = EvtetecSourceRepositorySettings.BinaryModeInstallDirectory,
            BinaryPublishPath = "",
            BackupBeforeUpdate = true,
            LastUpdateCheckAt = DateTime.Now,
            LastGitHubCommit = result.HeadCommit,
            LastGitHubUpdateResult = result.Success
                ? $"Bereit: {result.Message}"
                : $"Fehler: {result.Message}"
        };

        repo.SaveSettingsData(settingsData with { SourceRepository = next });
        repo.LogIssue(result.Success ? "Info" : "Fehler", nameof(Pages_Settings), "GitHubPrerequisitesDeployed", next.LastGitHubUpdateResult);
        return RedirectToPage(new { sourceSaved = "1" });
    }

    public IActionResult OnPostUpdatePrerequisites(string sourceStandardConfirmed)
    {
        SettingsData current = repo.GetSettingsData();
        // The confirmation flag is set only by a checked box. Posting the form without it clears
        // an earlier confirmation.
        repo.SaveSettingsData(current with { SourceRepository = current.SourceRepository with { StandardConfirmed = CheckboxValue(sourceStandardConfirmed, false) } });
        repo.LogIssue("Info", nameof(Pages_Settings), "UpdatePrerequisitesConfirmed", "Programmstandard wurde bestätigt.");
        return RedirectToPage(new { sourceSaved = "1" });
    }

    public IActionResult OnPostMail(IFormCollection form)
    {
        SaveMail(form);
        return RedirectToPage(new { saved = "mail" });
    }

    public IActionResult OnPostAdvancedFeatures(string tripLogReverseGeocodingProvider)
    {
        SettingsData current = repo.GetSettingsData();
        // Changes the loaded AdvancedFeatures object in place and saves the loaded settings. A
        // missing value is stored as empty.
        current.AdvancedFeatures.TripLogReverseGeocodingProvider = tripLogReverseGeocodingProvider ?? "";
        repo.SaveSettingsData(current);
        return RedirectToPage(new { saved = "advanced" });
    }

    public async Task<IActionResult> OnPostTestMailAsync(IFormCollection form, [FromServices] EmailService email)
    {
        // The posted mail settings are saved first, so the test mail goes out with exactly what
        // was just entered. The BCC address is added only when BCC is enabled. The read and
        // delivery receipt flags follow the saved defaults.
        MailSettings mail = SaveMail(form);
        EmailSendResult result = await email.SendAsync(new EmailSendRequest(
            form["testRecipient"].ToString(), "Testmail", "Diese Testmail bestätigt die E-Mail-Einstellungen.", "Testmail",
            EvtetecStore.CurrentEmployeeId(store.Load(), Request), HttpContext.Connection.RemoteIpAddress?.ToString() ?? "",
            BlindCopyRecipient: mail.BlindCopyEnabled ? mail.BlindCopyAddress : null,
            RequestReadReceipt: mail.RequestReadReceiptByDefault, RequestDeliveryReceipt: mail.RequestDeliveryReceiptByDefault));
        return RedirectToPage(new { saved = "mail", msg = result.Message });
    }

    public async Task<IActionResult> OnPostUpdateCheckAsync()
    {
        UpdateCheckResult result = await updates.CheckAsync(UpdateManifestUrl);
        // The message appends the installed and offered versions, with "-" when the check returned
        // no remote version.
        return RedirectToPage(new { msg = $"{result.Message} Installiert: {result.LocalVersion}, angeboten: {result.RemoteVersion?.ToString() ?? "-"}." });
    }

    public async Task<IActionResult> OnPostUpdateDownloadAsync()
    {
        UpdateDownloadResult result = await updates.DownloadUpdatePayloadAsync(UpdateManifestUrl);
        return RedirectToPage(new { msg = result.Message });
    }

    public IActionResult OnPostUpdateInstall()
    {
        // Picks the .zip in the updates folder with the newest last-write time. If the folder
        // holds no .zip, an empty path is handed to the updater.
        string payload = Directory.GetFiles(store.Paths.UpdatesRootPath, "*.zip").OrderByDescending(System.IO.File.GetLastWriteTime).FirstOrDefault() ?? "";
        UpdateStartResult result = updates.StartUpdater(payload);
        return RedirectToPage(new { msg = result.Message });
    }

    public IActionResult OnPostStorageBackup()
    {
        // Backups are only made for SQLite. With any other provider, the handler just redirects
        // with an explanatory message.
        if (!IsSqlite)
            return RedirectToPage(new { msg = "Eine Sicherungskopie der Datenbank gibt es nur für SQLite." });
        // The file name carries the local time in yyyyMMdd-HHmmss form, so repeated backups stay
        // apart unless two fall within the same second.
        string target = Path.Combine(store.Paths.BackupRootPath, $"a4w-data-{DateTime.Now:yyyyMMdd-HHmmss}.sqlite");
        // The source database path is resolved from a fresh StorageSettings instance rather than
        // from stored settings.
        store.Sqlite.CreateBackupCopy(store.Sqlite.ResolveDatabasePath(new StorageSettings()), target);
        repo.LogIssue("Info", nameof(Pages_Settings), "SqliteBackupCopy", "Sicherungskopie erstellt: " + target);
        return RedirectToPage(new { msg = "Sicherungskopie erstellt: " + target });
    }

    // The mail section's fields into the MailSettings EmailService reads; an empty password field
    // keeps the stored password, a new one is kept encrypted only.
    private MailSettings SaveMail(IFormCollection form)
    {
        SettingsData current = repo.GetSettingsData();
        MailSettings mail = current.Mail;
        // Sets the properties of the loaded current.Mail and then saves current. The returned
        // object is the one the test-mail handler reads its BCC and receipt settings from.
        mail.Enabled = CheckboxValue(form["mailEnabled"], false);
        mail.SmtpHost = form["smtpHost"].ToString().Trim();
        // A port that does not parse as an int keeps the stored port. For example, "abc" leaves
        // the port unchanged, while "465" sets 465. The three limits further down follow the same
        // rule.
        mail.SmtpPort = int.TryParse(form["smtpPort"], out int port) ? port : mail.SmtpPort;
        mail.SecurityMode = form["securityMode"].ToString();
        mail.UseStartTls = CheckboxValue(form["useStartTls"], true);
        mail.AllowInvalidCertificate = CheckboxValue(form["allowInvalidCertificate"], false);
        mail.UserName = form["userName"].ToString().Trim();
        if (!string.IsNullOrEmpty(form["password"]))
            mail.PasswordEncrypted = store.EncryptSecret(form["password"].ToString());
        mail.FromAddress = form["fromAddress"].ToString().Trim();
        mail.FromName = form["fromName"].ToString().Trim();
        mail.DocumentEmailSubjectTemplate = form["documentEmailSubjectTemplate"].ToString();
        mail.DocumentEmailBodyTemplate = form["documentEmailBodyTemplate"].ToString();
        mail.BlindCopyEnabled = CheckboxValue(form["blindCopyEnabled"], false);
        mail.BlindCopyAddress = form["blindCopyAddress"].ToString();
        mail.RequestReadReceiptByDefault = CheckboxValue(form["requestReadReceiptByDefault"], false);
        mail.RequestDeliveryReceiptByDefault = CheckboxValue(form["requestDeliveryReceiptByDefault"], false);
        mail.MaxMailsPerHour = int.TryParse(form["maxMailsPerHour"], out int perHour) ? perHour : mail.MaxMailsPerHour;
        mail.LogRetentionMonths = int.TryParse(form["mailLogRetentionMonths"], out int months) ? months : mail.LogRetentionMonths;
        mail.MaxLogEntries = int.TryParse(form["maxMailLogEntries"], out int entries) ? entries : mail.MaxLogEntries;
        repo.SaveSettingsData(current);
        return mail;
    }

    // An unchecked checkbox posts no value, so no value is off; defaultValue only names the box's
    // default, which the settings records carry.
    private static bool CheckboxValue(string? value, bool defaultValue)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // A non-empty value counts as checked only for "true" or "on" (in any letter case) or
        // exactly "1". Anything else, such as "yes", is off.
        return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
               || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase)
               || value == "1";
    }

    private bool HasPostedField(string fieldName)
    {
        // Returns false for requests without form content. This lets the token handlers tell a
        // field posted blank apart from a field missing from the post.
        return Request.HasFormContentType && Request.Form.ContainsKey(fieldName);
    }
}
