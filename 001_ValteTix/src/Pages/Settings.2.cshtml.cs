/*
 * Serves the admin-only settings page: GET handlers return JSON for health, menu visibility,
 * profile and a logo fallback, and POST handlers send a test mail, rebuild caches and save the
 * company profile, logo and UI design. Every handler first calls InitForGet with the tenant, and
 * the rest of the handler reads Data and CurrentUser after that call. POST handlers call
 * ValidateCsrf before InitForGet. Company-specific handlers get a company id from
 * Store.CompanyScope and then resolve or filter by it. The save handlers write back with
 * Store.Save for the same tenant and end in a redirect that carries a message or an error.
 */
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Text.Json;

namespace ValteTix.Pages;

[Authorize(Roles = "Admin")]
public partial class SettingsModel : PageModel
{
    /// <summary>
    /// Each handler reads this only after calling InitForGet for the tenant; the null! initializer
    /// means it holds no value before that call.
    /// </summary>
    public EvtetecData Data { get; private set; } = null!;
    public User CurrentUser { get; private set; } = null!;
    public string ImportMessage { get; private set; } = "";

    public IActionResult OnGetHealthCheck(string tenant)
    {
        InitForGet(tenant);
        // The health check runs against the company id that Store.CompanyScope picks for this user
        // and tenant.
        return new JsonResult(EvtetecHealth.Check(Store.CompanyScope(CurrentUser, Data, tenant), Data));
    }

    public IActionResult OnGetMenuVisibility(string tenant)
    {
        InitForGet(tenant);
        // The request's host name and port are passed in, so the visible apps can differ by the
        // address the page was reached on.
        return new JsonResult(EvtetecAppCatalog.ToMenuVisibilityDto(
            EvtetecAppCatalog.VisibleApps(Data, Request.Host.Host, Request.Host.Port),
            Data.Ui.AccentColor));
    }

    public IActionResult OnPostRebuildCache(string tenant)
    {
        // The token is checked before any tenant data is loaded or touched.
        ValidateCsrf();
        InitForGet(tenant);
        // On staging the handler logs a denied event and returns 404, so no cache is rebuilt
        // there.
        if (Store.IsStagingEnvironment())
        {
            AccessLog.Security(HttpContext, "ADMIN_REBUILD_CACHE_DENIED", $"Staging tenant={tenant}");
            return NotFound();
        }
        string companyId = Store.CompanyScope(CurrentUser, Data, tenant);
        // Only the exact value "1" selects the aggressive mode; "true", "yes" or a missing
        // parameter all give a normal rebuild.
        bool deep = Request.Query["aggressive"] == "1";
        ValteTix.Services.Forfait.ActionCache.InvalidateCompany(companyId);
        // The status cache is rebuilt under a per-company lock, so two concurrent rebuilds for the
        // same company run one after the other.
        lock (EvtetecStatusCache.GetLock(companyId)) EvtetecStatusCache.Rebuild(companyId, Data);
        // Aggressive mode also clears the text analysis cache and the whole query cache, and it
        // rebuilds the forfait cache, each query or forfait step under its company lock.
        if (deep)
        {
            EvtetecText.ClearAnalysisCache();
            lock (EvtetecQuery.GetQueryLock(companyId)) EvtetecQuery.InvalidateQueryCache();
            lock (ValteTix.Services.Forfait.ForfaitCache.GetLock(companyId)) ValteTix.Services.Forfait.ForfaitCache.Rebuild(companyId);
        }
        AccessLog.Security(HttpContext, "ADMIN_REBUILD_CACHE", $"{(deep ? "aggressive" : "normal")} tenant={tenant} user={CurrentUser.Username}");
        // The tenant falls back to Store.DefaultTenantKey when none was given. bearbeitet joins
        // the fields of each in-scope order with spaces and prefixes each order with a space, so
        // two orders give " A... B..." before Analyze runs. geladen counts the rebuilt status
        // cache entries.
        return new JsonResult(new
        {
            ok = true,
            tenant = tenant ?? Store.DefaultTenantKey(Data),
            cacheMode = deep ? "aggressive" : "normal",
            bearbeitet = EvtetecText.Analyze(Data.Orders.Where(o => Store.InCompanyScope(CurrentUser, o.CompanyId, companyId)).Select(o => o.Id + " " + o.Kunde + " " + o.Artikel + " " + o.Anzahl + " " + o.Durchmesser + " " + o.Laenge + " " + o.Preis).Aggregate("", (a, b) => a + " " + b)),
            geladen = EvtetecStatusCache.Get(companyId).Count()
        });
    }

    public IActionResult OnGetProfile(string tenant)
    {
        InitForGet(tenant);
        return new JsonResult(new
        {
            companyName   = Data.Company.Name,
            accentColor   = Data.Ui.AccentColor,
            logoPath      = Data.Company.LogoPath,
            footerImagePath = Data.Company.FooterImagePath,
            loginSubtitle = Data.Ui.LoginSubtitle,
            ownerName     = Data.Company.Owner,
            city          = Data.Company.City
        });
    }

    public IActionResult OnPostTestMail(string tenant)
    {
        ValidateCsrf();
        InitForGet(tenant);
        if (!EvtetecMailer.IsConfigured(Data))
            return new JsonResult(new { ok = false, error = "SMTP nicht vollständig konfiguriert (Host, Port, Absenderadresse)." });
        // A null email becomes an empty string, so an account without an address gets the error
        // below and no send is attempted.
        var to = (CurrentUser.Email ?? "").Trim();
        if (string.IsNullOrWhiteSpace(to))
            return new JsonResult(new { ok = false, error = "Deine Nutzerkonto hat keine E-Mail-Adresse erfasst. Bitte E-Mail im Profil setzen." });
        try
        {
            // The issuer and org number come from the scoped company and are passed by name to the
            // invoice mail sender.
            var (issuer, orgNr) = EvtetecMailer.ResolveI02Issuer(Data, Store.CompanyScope(CurrentUser, Data, tenant));
            EvtetecMailer.SendInvoiceEmail(Data, to, "Kassensoftware – SMTP-Test",
                "Diese Nachricht bestätigt, dass Ihre SMTP-Einstellungen funktionieren.", null, null,
                issuer: issuer, orgNr: orgNr);
            AccessLog.Security(HttpContext, "SMTP_TEST_SENT", $"to={to} user={CurrentUser.Username}");
            return new JsonResult(new { ok = true, sentTo = to });
        }
        catch (Exception ex)
        {
            // Only ex.Message is logged as a warning, and the client receives a generic message
            // without exception details.
            Errors.Log(Store.DataDir, "warning", "SMTP-Test fehlgeschlagen", ex.Message, HttpContext);
            return new JsonResult(new { ok = false, error = "Mail-Versand fehlgeschlagen. Bitte prüfen Sie SMTP-Server und Zugangsdaten." });
        }
    }

    public IActionResult OnPostSaveProfile(
        string tenant,
        string name, string owner, string street, string zip, string city,
        string email, string phone, string bankName, string iban, string bic, string taxNumber, string vatId,
        string giroCodeAccountHolder, string giroCodeRemittancePattern, bool giroCodeInvoiceQrEnabled, bool giroCodeReminderQrEnabled,
        string currencyCode, string smallBusinessMode, string smallBusinessPriceBasis, string paymentDueDays, string depositRequired, string depositPercent, string paymentTermsText, string defaultVatRate, string displayColor, string smallBusinessNote, List<IFormFile>? logo, List<IFormFile>? footerImage)
    {
        ValidateCsrf();
        InitForGet(tenant);
        string companyId = Store.CompanyScope(CurrentUser, Data, tenant);
        var c = EvtetecStore.ResolveCompany(Data, companyId);
        // Null form fields become empty strings, so an omitted field clears the stored value
        // instead of keeping it.
        c.Name = name ?? "";
        c.Owner = owner ?? "";
        c.Street = street ?? "";
        c.Zip = zip ?? "";
        c.City = city ?? "";
        c.Email = email ?? "";
        c.Phone = phone ?? "";
        c.BankName = bankName ?? "";
        c.Iban = iban ?? "";
        c.Bic = bic ?? "";
        c.GiroCodeAccountHolder = (giroCodeAccountHolder ?? "").Trim();
        c.GiroCodeRemittancePattern = (giroCodeRemittancePattern ?? "").Trim();
        c.GiroCodeInvoiceQrEnabled = giroCodeInvoiceQrEnabled;
        c.GiroCodeReminderQrEnabled = giroCodeReminderQrEnabled;
        c.TaxNumber = taxNumber ?? "";
        c.VatId = vatId ?? "";
        c.CurrencyCode = EvtetecStore.NormalizeCurrencyCode(currencyCode);
        c.SmallBusinessMode = IsTruthy(smallBusinessMode);
        // The current value is passed to ParseDouble as the fallback, so the numeric fields keep
        // their old values when parsing fails.
        c.DefaultVatRate = EvtetecStore.ParseDouble(defaultVatRate, c.DefaultVatRate);
        // Any value other than "Net" in any casing, including null, stores "Gross".
        c.SmallBusinessPriceBasis = string.Equals(smallBusinessPriceBasis, "Net", StringComparison.OrdinalIgnoreCase) ? "Net" : "Gross";
        // Math.Round uses banker's rounding by default, so a parsed 14.5 becomes 14 and 15.5
        // becomes 16.
        c.DefaultPaymentTerms.DueDays = (int)Math.Round(EvtetecStore.ParseDouble(paymentDueDays, c.DefaultPaymentTerms.DueDays));
        c.DefaultPaymentTerms.DepositRequired = IsTruthy(depositRequired);
        c.DefaultPaymentTerms.DepositPercent = EvtetecStore.ParseDouble(depositPercent, c.DefaultPaymentTerms.DepositPercent);
        c.DefaultPaymentTerms.Text = (paymentTermsText ?? "").Trim();
        // This runs after all the payment-term fields are assigned, so the normalization sees the
        // new values together.
        EvtetecStore.NormalizeCompanyPaymentTerms(c);
        c.DisplayColor = EvtetecStore.NormalizeHexColor(displayColor);
        c.SmallBusinessNote = smallBusinessNote ?? "";
        // Only the first file of each list is used, and when nothing is uploaded the existing path
        // is kept.
        var uploadedLogo = logo?.FirstOrDefault();
        if (uploadedLogo != null) c.LogoPath = EvtetecStore.SaveImage(Data, tenant, uploadedLogo);
        var uploadedFooter = footerImage?.FirstOrDefault();
        if (uploadedFooter != null) c.FooterImagePath = EvtetecStore.SaveImage(Data, tenant, uploadedFooter);
        // A single save persists all the profile changes above at once.
        Store.Save(tenant, Data);
        return RedirectWithMessage("Firmenlogo und Fußbild gespeichert.");
    }

    public IActionResult OnGetFirmenlogokasse(string tenant)
    {
        InitForGet(tenant);
        string companyId = Store.CompanyScope(CurrentUser, Data, tenant);
        var company = EvtetecStore.ResolveCompany(Data, companyId);
        // The fallback is built from the scoped company's address and contact fields.
        return new JsonResult(new
        {
            logoFile = EvtetecInvoiceGenerator.GetFirmenlogokasseFallback(
                company.Name, company.Street, company.Zip, company.City, company.Phone, company.Email, company.VatId)
        });
    }

    public IActionResult OnPostUploadLogo(string tenant, List<IFormFile>? logo)
    {
        ValidateCsrf();
        InitForGet(tenant);
        string companyId = Store.CompanyScope(CurrentUser, Data, tenant);
        var company = EvtetecStore.ResolveCompany(Data, companyId);
        var uploadedLogo = logo?.FirstOrDefault();
        if (uploadedLogo != null)
        {
            // The upload is rejected unless the content type starts with "image/" and the size is
            // between 1 byte and 5,242,880 bytes. A missing content type counts as empty and is
            // rejected.
            if (!(uploadedLogo.ContentType ?? "").StartsWith("image/", StringComparison.OrdinalIgnoreCase) ||
                (uploadedLogo.Length <= 0 || uploadedLogo.Length > 5 * 1024 * 1024))
                return RedirectWithError("Logo muss eine Graustufen-Datei unter 5 MB sein.");
            // The stored logo goes through the grayscale save path, unlike the profile upload,
            // which uses SaveImage.
            company.LogoPath = EvtetecStore.SaveGrayscaleImage(Data, tenant, uploadedLogo);
            Store.Save(tenant, Data);
            return RedirectWithMessage("Firmenlogo gespeichert.");
        }
        return RedirectWithError("Bitte Logo auswählen.");
    }

    public IActionResult OnPostSaveUi(string tenant, string accentColor, string loginSubtitle, List<IFormFile>? loginLogo)
    {
        ValidateCsrf();
        InitForGet(tenant);
        // These values are written to Data.Ui rather than to the resolved company, so they are not
        // scoped per company like the profile fields.
        Data.Ui.AccentColor = EvtetecStore.NormalizeHexColor(accentColor);
        Data.Ui.LoginSubtitle = loginSubtitle ?? "";
        var uploaded = loginLogo?.FirstOrDefault();
        if (uploaded != null) Data.Ui.LoginLogo = EvtetecStore.SaveImage(Data, tenant, uploaded);
        Store.Save(tenant, Data);
        return RedirectWithMessage("Design gespeichert.");
    }
}
