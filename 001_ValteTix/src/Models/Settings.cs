/*
 * Extends the data set with one object per settings area plus the wrong-login and GeoIP profile
 * lists, and adds contact and registry fields to the company settings. The settings types come
 * from ValteTix.Core.
 */
using ValteTix.Core;

namespace ValteTix.Models;

/// <summary>
/// The Settings page's own settings and the sign-in lock lists (see ValteTix.Core.SettingsData).
/// </summary>
public sealed partial class EvtetecData
{
    /// <summary>
    /// Each settings object is built with new(), so a data set built in code never has one that is
    /// null.
    /// </summary>
    public EvtetecCommercialSettings CommercialSettings { get; set; } = new();
    public EvtetecDocumentSettings DocumentSettings { get; set; } = new();
    public EvtetecSourceRepositorySettings SourceRepository { get; set; } = new();
    public EvtetecNotificationSettings NotificationSettings { get; set; } = new();
    public EvtetecAccessAgreementSettings AccessAgreementSettings { get; set; } = new();
    public EvtetecDataProtectionSettings DataProtectionSettings { get; set; } = new();
    public EvtetecSecuritySettings SecuritySettings { get; set; } = new();
    public EvtetecLifecycleSettings LifecycleSettings { get; set; } = new();
    public EvtetecSettings LegalPolicySettings { get; set; } = new();
    public EvtetecGoBobSettings GoBobSettings { get; set; } = new();
    public EvtetecUI_Settings UISettings { get; set; } = new();
    /// <summary>
    /// Both lists start empty.
    /// </summary>
    public List<AppWrongLoginEntry> WrongLoginEntries { get; set; } = new();
    public List<AppGeoIpProfile> GeoIpProfiles { get; set; } = new();
}

public sealed partial class CompanySettings
{
    /// <summary>
    /// Contact, website and register fields start empty.
    /// </summary>
    public string ContactPerson { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Website { get; set; } = "";
    public string CommercialRegisterNumber { get; set; } = "";
    public string BusinessDirector { get; set; } = "";
}
