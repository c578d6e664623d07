using System.Text.Json;
using ValteTix.Models;
using ValteTix.Services;

namespace ValteTix.Core;

/// <summary>
/// Legal texts fetched from the address in the settings, and the long-term check of the sign-in locks.
/// </summary>
public sealed class LegalPolicyService(EvtetecStore store, JsonSerializerOptions jsonOptions) : ILegalPolicyService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public sealed record GoldenHourBackupPlan(DateTime CheckedAt, string BackupDirectory);

    /// <summary>
    /// Lifts address and user locks whose time has run out (locks without an end stay) and puts a copy
    /// of both lists into a new folder under the backup folder.
    /// </summary>
    public GoldenHourBackupPlan RunGoldenHourBackupCheck()
    {
        DateTime now = DateTime.Now;
        EvtetecData data = store.Load();
        foreach (AppGeoIpProfile profile in data.GeoIpProfiles.Where(x => x.Blocked && x.BlockedUntil <= now))
        {
            profile.Blocked = false;
            profile.BlockedUntil = null;
        }
        foreach (AppWrongLoginEntry entry in data.WrongLoginEntries.Where(x => x.Locked && x.LockedUntil <= now))
        {
            entry.Locked = false;
            entry.LockedUntil = null;
            entry.CounterYes = 0;
        }
        store.Save(data);

        string directory = Path.Combine(store.Paths.BackupRootPath, "Sperrstatus-" + now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "adressbereichssperren.json"), JsonSerializer.Serialize(data.GeoIpProfiles, jsonOptions));
        File.WriteAllText(Path.Combine(directory, "benutzersperren.json"), JsonSerializer.Serialize(data.WrongLoginEntries, jsonOptions));
        return new GoldenHourBackupPlan(now, directory);
    }

    /// <summary>
    /// Fetches the legal texts (with the API header when a token is set), keeps them under the data
    /// root and notes the time; a changed text is logged as read proof when AutoImportEnabled is on.
    /// </summary>
    public AppLegalPolicyRefreshResult Refresh(EvtetecSettings settings, bool manual)
    {
        if (!manual && !settings.AutoRefreshEnabled)
            return new AppLegalPolicyRefreshResult(false, "Der automatische Abruf der Rechtstexte ist ausgeschaltet.");

        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, settings.GoBob11Url);
            if (!string.IsNullOrWhiteSpace(settings.GoBob11NextApiToken))
                request.Headers.TryAddWithoutValidation(settings.GoBob11NextApiHeaderName, settings.GoBob11NextApiToken);
            using HttpResponseMessage response = Http.Send(request);
            response.EnsureSuccessStatusCode();
            using MemoryStream buffer = new();
            response.Content.ReadAsStream().CopyTo(buffer);
            if (buffer.Length > settings.GoBob11MaxFileSizeMb * 1024L * 1024L)
                return new AppLegalPolicyRefreshResult(false, $"Die Rechtstexte sind größer als {settings.GoBob11MaxFileSizeMb} MB und wurden nicht übernommen.");

            string path = Path.Combine(store.Paths.DataRootPath, "Rechtstexte", "rechtstexte.html");
            bool changed = !File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(buffer.ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, buffer.ToArray());

            DateTime now = DateTime.Now;
            store.SaveSettingsData(store.GetSettingsData() with
            {
                LegalPolicySettings = settings with { LastRefreshAt = now, LastChangeAt = changed ? now : settings.LastChangeAt }
            });
            if (changed && settings.AutoImportEnabled)
                store.LogIssue("Info", nameof(LegalPolicyService), "LegalTextsImported", $"Neue Rechtstexte von {settings.GoBob11Url} übernommen ({buffer.Length} Bytes); Lesenachweis angelegt.");
            return new AppLegalPolicyRefreshResult(true, changed
                ? $"Rechtstexte von {settings.GoBob11Url} abgerufen und übernommen ({buffer.Length} Bytes)."
                : $"Rechtstexte von {settings.GoBob11Url} abgerufen: unverändert.");
        }
        catch (Exception ex)
        {
            store.LogIssue("Fehler", nameof(LegalPolicyService), "LegalTextsRefresh", ex.Message);
            return new AppLegalPolicyRefreshResult(false, "Die Rechtstexte konnten nicht abgerufen werden: " + ex.Message);
        }
    }
}
