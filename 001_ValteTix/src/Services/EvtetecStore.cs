using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using ValteTix.Models;
using ValteTix.Services.Storage;

namespace ValteTix.Services;

/// <summary>
/// The program's data core: loads and saves the whole data set through the storage provider the
/// setting Storage:Provider names ("Json", the default, or "Sqlite"), and holds the rules the pages
/// and services share.
/// </summary>
public sealed partial class EvtetecStore
{
    public const string EmployeeIdClaimType = "EmployeeId";

    private static readonly object SaveLock = new();
    private readonly AppPaths _paths;

    public EvtetecStore(AppPaths paths, IConfiguration configuration, JsonDataStorageProvider json, SqliteDataStorageProvider sqlite)
    {
        _paths = paths;
        Json = json;
        Sqlite = sqlite;
        Provider = string.Equals(configuration["Storage:Provider"]?.Trim(), sqlite.ProviderKey, StringComparison.OrdinalIgnoreCase)
            ? sqlite
            : json;
    }

    public IDataStorageProvider Provider { get; }

    public JsonDataStorageProvider Json { get; }

    public SqliteDataStorageProvider Sqlite { get; }

    public AppPaths Paths => _paths;

    public EvtetecData Load()
    {
        lock (SaveLock)
        {
            return Provider.Load();
        }
    }

    public void Save(EvtetecData data)
    {
        lock (SaveLock)
        {
            Provider.Save(data);
        }
    }

    public static Guid? CurrentEmployeeId(EvtetecData data, HttpRequest request)
    {
        var value = request.HttpContext.User.FindFirstValue(EmployeeIdClaimType);
        return Guid.TryParse(value, out var id) && data.Employees.Any(x => x.Id == id) ? id : null;
    }

    /// <summary>
    /// The tenant the request works in: a "tenantId" in the query wins and is kept in the session, so
    /// that the page's own links and posts stay with it; then the data set's active tenant, then the
    /// signed-in employee's own tenant.
    /// </summary>
    public static Guid? CurrentTenantId(EvtetecData data, HttpRequest request)
    {
        if (request.Query.TryGetValue("tenantId", out var chosen))
            request.HttpContext.Session.SetString("evtetec_tenantid", chosen.ToString());
        if (Guid.TryParse(request.HttpContext.Session.GetString("evtetec_tenantid"), out var sessionTenantId) && data.Tenants.Any(x => x.Id == sessionTenantId))
            return sessionTenantId;
        if (data.ActiveTenantId is { } active && data.Tenants.Any(x => x.Id == active))
            return active;
        var employeeId = CurrentEmployeeId(data, request);
        return data.Employees.FirstOrDefault(x => x.Id == employeeId)?.TenantId;
    }

    public static Tenant? FindTenant(EvtetecData data, Guid? tenantId)
        => tenantId is null ? null : data.Tenants.FirstOrDefault(x => x.Id == tenantId);

    public static void AddAuditLogEntry(EvtetecData data, Guid? employeeId, string entityType, Guid? entityId, string entityLabel, string action, string fieldName, string oldValue, string newValue, string source, string note)
    {
        data.AuditLog.Add(new AuditLogEntry
        {
            EmployeeId = employeeId,
            EmployeeName = data.Employees.FirstOrDefault(x => x.Id == employeeId)?.Name ?? "",
            EntityType = entityType ?? "",
            EntityId = entityId,
            EntityLabel = entityLabel ?? "",
            Action = action ?? "",
            FieldName = fieldName ?? "",
            OldValue = oldValue ?? "",
            NewValue = newValue ?? "",
            Source = source ?? "",
            Note = note ?? ""
        });
    }

    /// <summary>
    /// "Gross" (also "brutto") for prices entered with VAT, "Net" for everything else.
    /// </summary>
    public static string NormalizePriceBasis(string? value)
        => string.Equals(value?.Trim(), "Gross", StringComparison.OrdinalIgnoreCase) || string.Equals(value?.Trim(), "Brutto", StringComparison.OrdinalIgnoreCase)
            ? "Gross"
            : "Net";

    /// <summary>
    /// Mail goes out only when it is switched on and the hourly limit of accepted mails is not
    /// reached.
    /// </summary>
    public bool CanSendMail(EvtetecData data, out string reason)
    {
        if (!data.Mail.Enabled)
        {
            reason = "E-Mail-Versand ist in den Einstellungen deaktiviert.";
            return false;
        }

        var since = DateTime.Now.AddHours(-1);
        var sentLastHour = data.MailLog.Count(x => x.CreatedAt >= since && x.Status == "Akzeptiert");
        if (data.Mail.MaxMailsPerHour > 0 && sentLastHour >= data.Mail.MaxMailsPerHour)
        {
            reason = $"Versandlimit erreicht: hoechstens {data.Mail.MaxMailsPerHour} E-Mails pro Stunde.";
            return false;
        }

        reason = "";
        return true;
    }

    /// <summary>
    /// Appends one entry to the mail log and drops entries past the retention period and the
    /// maximum count.
    /// </summary>
    public void AddMailLog(Guid? employeeId, string recipient, string subject, string purpose, string status, string note, string ipAddress, int durationMs)
    {
        lock (SaveLock)
        {
            var data = Provider.Load();
            data.MailLog.Add(new MailLogEntry
            {
                EmployeeId = employeeId,
                Recipient = recipient,
                Subject = subject,
                Purpose = purpose,
                Status = status,
                Note = note,
                IpAddress = ipAddress,
                DurationMs = durationMs
            });
            if (data.Mail.LogRetentionMonths > 0)
            {
                var cutoff = DateTime.Now.AddMonths(-data.Mail.LogRetentionMonths);
                data.MailLog.RemoveAll(x => x.CreatedAt < cutoff);
            }
            if (data.Mail.MaxLogEntries > 0 && data.MailLog.Count > data.Mail.MaxLogEntries)
                data.MailLog.RemoveRange(0, data.MailLog.Count - data.Mail.MaxLogEntries);
            Provider.Save(data);
        }
    }

    public string DecryptMailPassword(MailSettings mail) => DecryptSecret(mail.PasswordEncrypted);

    /// <summary>
    /// AES with the key kept in AppPaths.SecretKeyFilePath (made on first use); the result is
    /// Base64 of IV and cipher text.
    /// </summary>
    public string EncryptSecret(string plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return "";
        using var aes = Aes.Create();
        aes.Key = SecretKey();
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
    }

    public string DecryptSecret(string encrypted)
    {
        if (string.IsNullOrWhiteSpace(encrypted)) return "";
        var bytes = Convert.FromBase64String(encrypted);
        using var aes = Aes.Create();
        aes.Key = SecretKey();
        return Encoding.UTF8.GetString(aes.DecryptCbc(bytes[16..], bytes[..16]));
    }

    private byte[] SecretKey()
    {
        lock (SaveLock)
        {
            if (!File.Exists(_paths.SecretKeyFilePath))
                File.WriteAllText(_paths.SecretKeyFilePath, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
            return Convert.FromBase64String(File.ReadAllText(_paths.SecretKeyFilePath).Trim());
        }
    }
}
