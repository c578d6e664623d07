/*
 * Exposes the stored data set to the settings page, where settings are read from it and written
 * back. It also offers a few maintenance actions that change the set in place. Each writing method
 * takes SaveLock and loads the whole set from the provider, then changes and saves it inside that
 * lock, so no other write through the store lands between its load and save. The company's
 * small-business fields are the one stored copy: reading overlays them onto the commercial
 * settings, and saving copies them back.
 */
using System.Reflection;
using ValteTix.Core;
using ValteTix.Models;

namespace ValteTix.Services;

/// <summary>
/// The store as the Settings page's repository: its settings are kept in the one data set, and those
/// that other code reads (company, small-business mode, tax compliance, mail, advanced features) are those very values.
/// </summary>
public sealed partial class EvtetecStore : IAppRepository
{
    /// <summary>
    /// True whenever the chosen provider's status lists no errors; no data is loaded for this
    /// check.
    /// </summary>
    public bool HasDatabase => Provider.GetStatus().Errors.Count == 0;

    public SettingsData GetSettingsData()
    {
        EvtetecData data = Load();
        CompanySettings company = data.Company;
        // The commercial settings are copied with the company's small-business flag and note laid
        // over them; the stored record is not changed. WrongLoginEntries and GeoIpProfiles are
        // handed out for display, though saving ignores them.
        return new SettingsData
        {
            Company = new Company
            {
                CompanyName = company.Name, ContactPerson = company.ContactPerson, Email = company.Email, Telephone = company.Phone,
                Mobile = company.Mobile, Website = company.Website, Street = company.Street, ZipCode = company.Zip, City = company.City,
                Country = company.Country, VatIdNo = company.VatId, TaxNumber = company.TaxNumber,
                CommercialRegisterNumber = company.CommercialRegisterNumber, BusinessDirector = company.BusinessDirector
            },
            CommercialSettings = data.CommercialSettings with { SmallBusinessEnabled = company.SmallBusinessMode, SmallBusinessTaxNote = company.SmallBusinessNote },
            GoBobsSettings = data.DocumentSettings,
            TaxCompliance = data.TaxCompliance,
            SourceRepository = data.SourceRepository,
            NotificationSettings = data.NotificationSettings,
            AccessAgreementSettings = data.AccessAgreementSettings,
            DataProtectionSettings = data.DataProtectionSettings,
            SecuritySettings = data.SecuritySettings,
            LifecycleSettings = data.LifecycleSettings,
            LegalPolicySettings = data.LegalPolicySettings,
            GoBobSettings = data.GoBobSettings,
            UISettings = data.UISettings,
            Mail = data.Mail,
            AdvancedFeatures = data.AdvancedFeatures,
            WrongLoginEntries = data.WrongLoginEntries,
            GeoIpProfiles = data.GeoIpProfiles
        };
    }

    /// <summary>
    /// Writes every setting back into the data set; the wrong-login lists are left as they are.
    /// </summary>
    public void SaveSettingsData(SettingsData settings)
    {
        lock (SaveLock)
        {
            // Provider.Load is called directly because SaveLock is already held. Load, change and
            // save sit in one lock, so a concurrent writer can neither overwrite these changes nor
            // be overwritten by them.
            EvtetecData data = Provider.Load();
            CompanySettings company = data.Company;
            company.Name = settings.Company.CompanyName;
            company.ContactPerson = settings.Company.ContactPerson;
            company.Email = settings.Company.Email;
            company.Phone = settings.Company.Telephone;
            company.Mobile = settings.Company.Mobile;
            company.Website = settings.Company.Website;
            company.Street = settings.Company.Street;
            company.Zip = settings.Company.ZipCode;
            company.City = settings.Company.City;
            company.Country = settings.Company.Country;
            company.VatId = settings.Company.VatIdNo;
            company.TaxNumber = settings.Company.TaxNumber;
            company.CommercialRegisterNumber = settings.Company.CommercialRegisterNumber;
            company.BusinessDirector = settings.Company.BusinessDirector;
            // The company fields are where GetSettingsData reads the small-business values from,
            // so they must be set here as well as in the commercial settings below.
            company.SmallBusinessMode = settings.CommercialSettings.SmallBusinessEnabled;
            company.SmallBusinessNote = settings.CommercialSettings.SmallBusinessTaxNote;
            data.CommercialSettings = settings.CommercialSettings;
            data.DocumentSettings = settings.GoBobsSettings;
            data.TaxCompliance = settings.TaxCompliance;
            data.SourceRepository = settings.SourceRepository;
            data.NotificationSettings = settings.NotificationSettings;
            data.AccessAgreementSettings = settings.AccessAgreementSettings;
            data.DataProtectionSettings = settings.DataProtectionSettings;
            data.SecuritySettings = settings.SecuritySettings;
            data.LifecycleSettings = settings.LifecycleSettings;
            data.LegalPolicySettings = settings.LegalPolicySettings;
            data.GoBobSettings = settings.GoBobSettings;
            data.UISettings = settings.UISettings;
            data.Mail = settings.Mail;
            data.AdvancedFeatures = settings.AdvancedFeatures;
            // WrongLoginEntries and GeoIpProfiles are never assigned, so the loaded counters and
            // profiles are saved back unchanged.
            Provider.Save(data);
        }
    }

    /// <summary>
    /// One line per issue in the system log (Logs/system.log under the data root).
    /// </summary>
    public void LogIssue(string level, string source, string code, string message)
    {
        // SaveLock serialises appends, so lines from two concurrent issues do not mix.
        lock (SaveLock)
        {
            // Line breaks in the message become spaces to keep one issue per line, and a null
            // message leaves nothing after the colon. The logs folder must already exist, because
            // AppendAllText does not create it.
            File.AppendAllText(Path.Combine(_paths.LogsRootPath, "system.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {level} {source} {code}: {message?.ReplaceLineEndings(" ")}{Environment.NewLine}");
        }
    }

    public void UnlockAllBlockedLoginIps()
    {
        lock (SaveLock)
        {
            // Both the flag and the expiry are cleared on every profile, and the set is saved even
            // when none was blocked.
            EvtetecData data = Provider.Load();
            foreach (AppGeoIpProfile profile in data.GeoIpProfiles)
            {
                profile.Blocked = false;
                profile.BlockedUntil = null;
            }
            Provider.Save(data);
        }
    }

    /// <summary>
    /// Deletes the failed-sign-in counter of the user, and with it the user's lock.
    /// </summary>
    public void ResetWrongLoginCounter(string userName)
    {
        lock (SaveLock)
        {
            EvtetecData data = Provider.Load();
            // Names match after both sides are trimmed and case is ignored, so " Admin " matches
            // "admin". Every match is removed, and storage is written only if at least one entry
            // went.
            if (data.WrongLoginEntries.RemoveAll(x => string.Equals(x.UserName?.Trim(), userName.Trim(), StringComparison.OrdinalIgnoreCase)) > 0)
                Provider.Save(data);
        }
    }

    /// <summary>
    /// Repairs lists that were stored as null (empty lists again); warns of documents whose customer
    /// is missing; counts payments whose document is missing as errors.
    /// </summary>
    public AppDataRepairSummary RepairData()
    {
        lock (SaveLock)
        {
            EvtetecData data = Provider.Load();
            int repairs = 0;
            foreach (PropertyInfo property in typeof(EvtetecData).GetProperties())
            {
                // Only properties typed as List<T> whose current value is null are replaced; other
                // collections and non-null lists are left alone.
                if (!property.PropertyType.IsGenericType || property.PropertyType.GetGenericTypeDefinition() != typeof(List<>) || property.GetValue(data) is not null)
                    continue;
                // An empty list of the exact property type is created, so a null Documents becomes
                // an empty document list and counts as one repair.
                property.SetValue(data, Activator.CreateInstance(property.PropertyType));
                repairs++;
            }
            if (repairs > 0)
                Provider.Save(data);

            // The counts run after the repair, so lists that were null are now empty and cannot
            // throw here. A document without a matching customer is a warning, and a payment
            // without a matching document is an error; neither changes the data.
            int warnings = data.Documents.Count(document => data.Customers.All(customer => customer.Id != document.CustomerId));
            int errors = data.Payments.Count(payment => data.Documents.All(document => document.Id != payment.DocumentId));
            return new AppDataRepairSummary(repairs, warnings, errors);
        }
    }

    /// <summary>
    /// Archives customers whose last document is older than InactivityArchiveAfterMonths. Documents
    /// and payments are protected financial data and are never deleted here.
    /// </summary>
    public AppLifecycleRunSummary RunLifecycleProcess(bool allowProtectedFinancialDeletion)
    {
        lock (SaveLock)
        {
            EvtetecData data = Provider.Load();
            // The cut-off is today minus the configured months. With 24 months, a customer whose
            // newest document is 25 months old falls before it; with 0 months the cut-off is
            // today.
            DateOnly archiveBefore = DateOnly.FromDateTime(DateTime.Today.AddMonths(-data.LifecycleSettings.InactivityArchiveAfterMonths));
            // The cast to DateOnly? makes Max return null for a customer without documents, and
            // null compared with the cut-off is false, so such customers are not archived. Already
            // archived customers are skipped.
            List<Customer> inactive = data.Customers
                .Where(customer => !customer.IsArchived)
                .Where(customer => data.Documents.Where(x => x.CustomerId == customer.Id).Select(x => (DateOnly?)x.Date).Max() < archiveBefore)
                .ToList();
            inactive.ForEach(customer => customer.IsArchived = true);
            // The set is saved even when nobody was archived; only IsArchived flags change.
            Provider.Save(data);
            return new AppLifecycleRunSummary($"Lebenszyklus ausgeführt: {inactive.Count} Kunde(n) ohne Beleg seit {archiveBefore:dd.MM.yyyy} archiviert; Belege und Zahlungen bleiben erhalten.");
        }
    }
}
