/*
 * Works out every folder and file location the application uses, once, when the object is built.
 * The configured storage mode and optional data root pick the base folder, and the other locations
 * are fixed names beneath it. The exceptions are the legacy data file under the content root, a
 * logs folder that can be set on its own, and an upload folder that follows the mode. All folders
 * are created at the end of the constructor, so later code can write into them without checking
 * first.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace ValteTix.Services;

public sealed class AppPaths
{
    private readonly string _contentRootPath;
    private readonly string _webRootPath;

    public AppPaths(IWebHostEnvironment environment, IConfiguration configuration)
    {
        _contentRootPath = environment.ContentRootPath;
        _webRootPath = environment.WebRootPath;

        // Both values are trimmed and may be null when the keys are absent, which the resolvers
        // treat the same as blank.
        var configuredMode = configuration["Storage:Mode"]?.Trim();
        var configuredDataRoot = configuration["Storage:DataRoot"]?.Trim();

        // DataRootPath must be assigned before ResolveLogsRoot and ResolveUploadRoot run, because
        // both of them read it.
        DataRootPath = ResolveDataRoot(configuredMode, configuredDataRoot);
        DataFilePath = Path.Combine(DataRootPath, "bratara-data.json");
        SecretKeyFilePath = Path.Combine(DataRootPath, "bratara-secrets.key");
        // This path is built from the content root, not from DataRootPath, so a configured data
        // root does not move it.
        LegacyDataFilePath = Path.Combine(_contentRootPath, "App_Data", "wawi-data.json");
        LegacyBrandDataFilePath = Path.Combine(DataRootPath, "evtetec-data.json");
        LicenseFilePath = Path.Combine(DataRootPath, "bratara-license.json");
        LegacyBrandLicenseFilePath = Path.Combine(DataRootPath, "evtetec-license.json");
        ArchiveRootPath = Path.Combine(DataRootPath, "Kundenablage");
        AttachmentRootPath = Path.Combine(DataRootPath, "Attachments");
        BackupRootPath = Path.Combine(DataRootPath, "Backups");
        UpdatesRootPath = Path.Combine(DataRootPath, "Updates");
        LogsRootPath = ResolveLogsRoot(configuration["Storage:LogsRoot"]?.Trim());
        UploadRootPath = ResolveUploadRoot(configuredMode);
        UploadRequestPath = "/uploads";

        // The legacy file paths are not created here. They may or may not exist.
        Directory.CreateDirectory(DataRootPath);
        Directory.CreateDirectory(ArchiveRootPath);
        Directory.CreateDirectory(AttachmentRootPath);
        Directory.CreateDirectory(BackupRootPath);
        Directory.CreateDirectory(UpdatesRootPath);
        Directory.CreateDirectory(LogsRootPath);
        Directory.CreateDirectory(UploadRootPath);
    }

    public string DataRootPath { get; }

    public string DataFilePath { get; }

    public string SecretKeyFilePath { get; }

    public string LegacyDataFilePath { get; }

    public string LegacyBrandDataFilePath { get; }

    public string LicenseFilePath { get; }

    public string LegacyBrandLicenseFilePath { get; }

    public string ArchiveRootPath { get; }

    public string AttachmentRootPath { get; }

    public string BackupRootPath { get; }

    public string UpdatesRootPath { get; }

    public string LogsRootPath { get; }

    public string UploadRootPath { get; }

    public string UploadRequestPath { get; }

    private string ResolveDataRoot(string? mode, string? configuredRoot)
    {
        // An explicit root wins over the mode. Environment variables are expanded first, and a
        // relative result is made absolute against the content root, so "data" becomes
        // ContentRoot/data.
        if (!string.IsNullOrWhiteSpace(configuredRoot))
        {
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(configuredRoot), _contentRootPath);
        }

        // Any mode other than "Installed" (compared without case) leads here, including a missing
        // or empty mode.
        if (!string.Equals(mode, "Installed", StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(_contentRootPath, "App_Data");
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRATARA", "Auftrag4Works");
    }

    private string ResolveUploadRoot(string? mode)
    {
        // Outside installed mode, uploads go under the web root, presumably so they can be served
        // from there; in installed mode they sit in the data root.
        if (!string.Equals(mode, "Installed", StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(_webRootPath, "uploads");
        }

        return Path.Combine(DataRootPath, "uploads");
    }

    private string ResolveLogsRoot(string? configuredRoot)
    {
        // This follows the same rule as ResolveDataRoot: expand variables and resolve against the
        // content root. Without a setting, logs sit in a Logs folder inside the data root.
        if (!string.IsNullOrWhiteSpace(configuredRoot))
        {
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(configuredRoot), _contentRootPath);
        }

        return Path.Combine(DataRootPath, "Logs");
    }
}
