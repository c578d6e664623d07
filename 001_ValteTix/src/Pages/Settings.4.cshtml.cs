/*
 * Admin-only settings page handlers that share the data context and the page's message properties.
 * GET turns query flags into status or error text, loads the stored credential and computes reset
 * preview counts, optionally for a tenant and report tab named in the query. The two save handlers
 * write settings through helper services, commit with a single SaveChanges and redirect. The reset
 * handler checks the target tenant and a typed confirmation word, builds a flag scope and hands it
 * to the maintenance service. Every handler first sends the import-primary tenant back to Index.
 */
using System.Security.Cryptography;
using ValteTix.Helpers;
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

[Authorize(Roles = "Admin")]
public partial class SettingsModel : AppPageModel
{
    /// <summary>
    /// Backed by ViewData under "credential", so the view can read it; reading it before any
    /// assignment yields null despite the non-null cast.
    /// </summary>
    public string Credential { get => (string)ViewData["credential"]!; set => ViewData["credential"] = value; }

    public async Task<IActionResult> OnGetAsync(string? saved, string? restored, string? error)
    {
        if (IsImportPrimaryTenant())
            return RedirectToPage("Index");
        // These checks run in sequence, so when both saved and restored are "1", the restored text
        // overwrites the saved one.
        if (saved == "1") SavedMessage = "Einstellungen wurden gespeichert.";
        if (restored == "1") SavedMessage = "Backup wurde wiederhergestellt.";
        if (error == "password") ErrorMessage = "Passwort ist falsch.";
        if (error == "confirm") ErrorMessage = "Bestätigung fehlt: Bitte \"WIEDERHERSTELLEN\" eingeben.";
        if (error == "file") ErrorMessage = "Bitte eine .sqlite-Backupdatei auswählen.";
        if (error == "current") ErrorMessage = "Aktuelle Datenbankversion vorhanden.";
        Credential = OpenAiCredential.Get(data);
        // Default preview counts for the user's selected tenant; the resetTenant query below may
        // replace them.
        ResetCounts = AdminMaintenanceService.Preview(data, CurrentUser, data.GetTenantPreferences().SelectedTenantId);
        if (Request.Query.ContainsKey("resetTenant"))
        {
            if (Guid.TryParse(Request.Query["resetTenant"].FirstOrDefault(), out var rt))
            {
                // Guid.Empty in the query stands for "no tenant" and is passed to the preview as
                // null.
                SelectedResetTenant = rt == Guid.Empty ? null : rt;
                ResetCounts = AdminMaintenanceService.PreviewForTenant(data, SelectedResetTenant);
            }
            else ResetCounts = AdminMaintenanceService.Preview(data, CurrentUser, data.GetTenantPreferences().SelectedTenantId);
        }
        if (Request.Query.ContainsKey("sqlTab"))
        {
            // An unknown tab name leaves SqlReportScope at its current value rather than failing
            // the request.
            if (Enum.TryParse<SqlReportScope>(Request.Query["sqlTab"].FirstOrDefault(), out var s)) SqlReportScope = s;
            // The query text is only copied when it is not blank, so an empty sqlQuery keeps the
            // existing report query.
            if (!string.IsNullOrWhiteSpace(Request.Query["sqlQuery"])) SqlReportQuery = Request.Query["sqlQuery"]!;
        }
        return Page();
    }

    public async Task<IActionResult> OnPostSaveAsync(decimal hourlyRate,
        decimal defaultRevenueAccountNumber, decimal defaultExpenseAccountNumber,
        decimal defaultA4PriceFactor, decimal defaultA3PriceFactor, decimal defaultA3DuplexPriceFactor,
        decimal defaultA4ColorPriceFactor, decimal defaultA3ColorPriceFactor, decimal defaultA3DuplexColorPriceFactor,
        string paymentTerms, bool autoApplyPaymentTerms, string currencyCode,
        string apiKey, string profileEmail, string profilePhone, string profileMobile,
        bool integrationsEnabled,
        bool esrEnabled, string esrProvider, string flatfeeCharge, string flatfeeFee, string flatfeeSurcharge,
        string copeskCharge, string copeskFee, string copeskSurcharge,
        bool simasEnabled, string simasHost, string simasPort, string simasComNumber, string simasApiKey, bool simasTest)
    {
        if (IsImportPrimaryTenant())
            return RedirectToPage("Index");

        Services.CompanySettingsFormService.ApplyCompanySettingsChange(
            data,
            hourlyRate: hourlyRate,
            defaultRevenueAccountNumber: defaultRevenueAccountNumber,
            defaultExpenseAccountNumber: defaultExpenseAccountNumber,
            paymentTerms: paymentTerms,
            autoApplyPaymentTerms: autoApplyPaymentTerms,
            currencyCode: currencyCode,
            defaultA4PriceFactor: defaultA4PriceFactor,
            defaultA3PriceFactor: defaultA3PriceFactor,
            defaultA3DuplexPriceFactor: defaultA3DuplexPriceFactor,
            defaultA4ColorPriceFactor: defaultA4ColorPriceFactor,
            defaultA3ColorPriceFactor: defaultA3ColorPriceFactor,
            defaultA3DuplexColorPriceFactor: defaultA3DuplexColorPriceFactor);
        // A null key becomes an empty string, so a missing form field writes an empty credential.
        var trimmedKey = apiKey?.Trim() ?? "";
        var existingKey = OpenAiCredential.Get(data);
        // A submitted value containing the ellipsis character is treated as unchanged, and the
        // stored key is written back instead of the form text.
        OpenAiCredential.Set(data, !trimmedKey.Contains('…') ? trimmedKey : existingKey);
        CompanyProfile.Set(data, CompanyProfile.EmailKey, profileEmail);
        CompanyProfile.Set(data, CompanyProfile.PhoneKey, profilePhone);
        CompanyProfile.Set(data, CompanyProfile.MobileKey, profileMobile);
        // The integrations switch on this form is only honoured when the current username matches
        // a fixed name, compared case-insensitively; other users' values are ignored here.
        var isCompanyA = string.Equals(CurrentUser?.Username, "bramezo", StringComparison.OrdinalIgnoreCase);
        if (isCompanyA)
            ExternalIntegrationSettings.Set(data, ExternalIntegrationSettings.EnabledKey, integrationsEnabled);
        Services.ReceivablePaymentFormService.ApplyPaymentFlags(
            esrEnabled: esrEnabled, esrProvider: esrProvider,
            flatfeeCharge: flatfeeCharge, flatfeeFee: flatfeeFee, flatfeeSurcharge: flatfeeSurcharge,
            copeskCharge: copeskCharge, copeskFee: copeskFee, copeskSurcharge: copeskSurcharge,
            simasEnabled: simasEnabled);
        SimasConnection.Save(data, simasHost: simasHost, simasPort: simasPort, simasComNumber: simasComNumber,
            simasApiKey: simasApiKey ?? "", simasTest: simasTest);
        // Mirrors the choice made above, but shows the normalized form of a newly entered key.
        Credential = trimmedKey.Contains('…') ? existingKey : OpenAiCredential.Normalize(trimmedKey);
        // Nothing written by the calls above is committed until this single SaveChanges.
        data.SaveChanges();
        return RedirectToPage(new { saved = 1 });
    }

    public async Task<IActionResult> OnPostSaveIntegrationsAsync(bool integrationsEnabled, bool autoCreateApIssues)
    {
        if (IsImportPrimaryTenant())
            return RedirectToPage("Index");

        // Unlike OnPostSaveAsync, this handler sets the integrations flag for any caller who
        // reaches it.
        ExternalIntegrationSettings.Set(data, ExternalIntegrationSettings.EnabledKey, integrationsEnabled);
        ExternalIntegrationSettings.Set(data, ExternalIntegrationSettings.AutoCreateApIssuesKey, autoCreateApIssues);
        data.SaveChanges();
        SavedMessage = "Externes Datenaustausch-Fenster und Posteingangs-Auto-Erstellung gespeichert.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostResetAsync(bool resetCustomers, bool resetArticles, bool resetDocuments,
        bool resetPayments, bool resetProjects, bool resetSuppliers, bool resetEmployees, bool resetTenants,
        bool resetCashBook, bool resetTripLog, bool resetStockMovements, bool resetAccounts, bool resetApproval,
        bool resetTemplates, bool resetLegacyImports, bool resetArchiveFiles, bool resetOpenAi, string? resetTenantId = null, string? confirmText = null)
    {
        if (IsImportPrimaryTenant())
            return RedirectToPage("Index");
        // A missing or unparseable tenant id gives a null target.
        Guid? targetTenantId = Guid.TryParse(resetTenantId, out var rt) ? rt : null;
        if (!Authorization.IsAdmin(CurrentUser))
        {
            var prefs = data.GetTenantPreferences(CurrentUser);
            // Non-admins may only reset their selected tenant; a null target against a selected
            // tenant is rejected, and two nulls match.
            if (targetTenantId != prefs.SelectedTenantId)
            {
                ErrorMessage = "Zurücksetzen nur für die ausgewählte Firma möglich.";
                return Page();
            }
        }
        // The word is trimmed and compared case-insensitively, so " zurücksetzen " passes and a
        // null confirmation fails.
        if (!string.Equals(confirmText?.Trim(), "ZURÜCKSETZEN", StringComparison.OrdinalIgnoreCase))
        {
            ErrorMessage = "Zurücksetzen nicht ausgeführt: Bitte das Sicherheitswort ZURÜCKSETZEN eingeben.";
            return Page();
        }
        // With no box ticked, the scope defaults to Customers, Articles, Documents, Payments and
        // Projects. With any box ticked, it starts from None and only the ticked modules are
        // added: ticking just resetTenants gives Tenants alone.
        ResetModule scope = resetCustomers || resetArticles || resetDocuments || resetPayments || resetProjects ||
            resetSuppliers || resetEmployees || resetTenants || resetCashBook || resetTripLog ||
            resetStockMovements || resetAccounts || resetApproval || resetTemplates || resetLegacyImports ||
            resetArchiveFiles || resetOpenAi ? ResetModule.None : ResetModule.Customers | ResetModule.Articles |
            ResetModule.Documents | ResetModule.Payments | ResetModule.Projects;
        if (resetCustomers) scope |= ResetModule.Customers;
        if (resetArticles) scope |= ResetModule.Articles;
        if (resetDocuments) scope |= ResetModule.Documents;
        if (resetPayments) scope |= ResetModule.Payments;
        if (resetProjects) scope |= ResetModule.Projects;
        if (resetSuppliers) scope |= ResetModule.Suppliers;
        if (resetEmployees) scope |= ResetModule.Employees;
        if (resetTenants) scope |= ResetModule.Tenants;
        if (resetCashBook) scope |= ResetModule.CashBook;
        if (resetTripLog) scope |= ResetModule.TripLog;
        if (resetStockMovements) scope |= ResetModule.StockMovements;
        if (resetAccounts) scope |= ResetModule.Accounts;
        if (resetApproval) scope |= ResetModule.Approval;
        if (resetTemplates) scope |= ResetModule.Templates;
        if (resetLegacyImports) scope |= ResetModule.LegacyImports;
        if (resetArchiveFiles) scope |= ResetModule.ArchiveFiles;
        if (resetOpenAi) scope |= ResetModule.OpenAi;
        try
        {
            // The returned value is shown to the user as the backup made for this reset.
            var backup = AdminMaintenanceService.ResetTenant(data, CurrentUser, scope, targetTenantId);
            SavedMessage = $"Ausgewählte Daten wurden zurückgesetzt. Backup: {backup}";
        }
        catch (Exception ex)
        {
            // Any failure from the reset is shown as its exception message instead of propagating.
            ErrorMessage = ex.Message;
        }
        // The page is rendered directly rather than redirected, so the message set above is
        // displayed in this response.
        return Page();
    }
}
