/*
 * Checks a remote JSON manifest for a newer version, downloads and verifies the update package,
 * and hands installation to a separate updater executable. CheckAsync fetches the manifest,
 * normalises its URL and checksum fields, and compares versions. DownloadUpdatePayloadAsync calls
 * CheckAsync again, streams the package to a temporary file, verifies its SHA-256 and only then
 * moves it to its final name. StartUpdater takes the downloaded file path, launches a copied
 * updater and stops the web host shortly afterwards. Download progress is held in one shared
 * object that is replaced under a lock and read back as a copy.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace ValteTix.Services;

/// <summary>
/// Several fields accept either snake_case or other names. CheckAsync folds these into
/// InstallerUrl, UpdatePayloadUrl, DownloadUrl and the two specific hashes after deserialising.
/// </summary>
public sealed class UpdateManifest
{
    public string Product { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Version { get; set; } = "";
    public string ReleaseDate { get; set; } = "";
    [JsonPropertyName("published_at")]
    public DateTimeOffset? PublishedAt { get; set; }
    public bool Mandatory { get; set; }
    [JsonPropertyName("installer_url")]
    public string InstallerUrl { get; set; } = "";
    [JsonPropertyName("installer_sha256")]
    public string InstallerSha256 { get; set; } = "";
    [JsonPropertyName("update_payload_url")]
    public string UpdatePayloadUrl { get; set; } = "";
    [JsonPropertyName("update_payload_sha256")]
    public string UpdatePayloadSha256 { get; set; } = "";
    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; set; } = "";
    [JsonPropertyName("downloadUrl")]
    public string DownloadUrlCamel { get; set; } = "";
    public string FileName { get; set; } = "";
    [JsonPropertyName("release_notes_url")]
    public string ReleaseNotesUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// Notes may arrive as a single string or as an array of lines. The converter turns both into
    /// one string.
    /// </summary>
    [JsonConverter(typeof(StringOrStringArrayConverter))]
    public string Notes { get; set; } = "";
}

public sealed class StringOrStringArrayConverter : JsonConverter<string>
{
    /// <summary>
    /// A string token is returned as is. An array yields its non-blank string elements joined by
    /// newlines: ["Fix A", "", "Fix B"] becomes "Fix A" and "Fix B" on two lines. Any other token
    /// (number, object, boolean) is returned as its raw JSON text.
    /// </summary>
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            return reader.GetString() ?? "";
        }

        if (reader.TokenType == JsonTokenType.StartArray)
        {
            var parts = new List<string>();
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray)
                {
                    break;
                }

                // Non-string elements inside the array are skipped.
                if (reader.TokenType == JsonTokenType.String)
                {
                    parts.Add(reader.GetString() ?? "");
                }
            }

            return string.Join(Environment.NewLine, parts.Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        // ParseValue consumes the whole value, which leaves the reader positioned where the
        // serializer expects it after the converter returns.
        using var document = JsonDocument.ParseValue(ref reader);
        return document.RootElement.ToString();
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value);
    }
}

public sealed class UpdateCheckResult
{
    public Version LocalVersion { get; set; } = new(0, 0, 0, 0);
    public Version? RemoteVersion { get; set; }
    public UpdateManifest? Manifest { get; set; }
    /// <summary>
    /// This is true only when the remote version is strictly greater than the local one.
    /// </summary>
    public bool IsUpdateAvailable { get; set; }
    public string Message { get; set; } = "";
}

public sealed class UpdateDownloadResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long BytesDownloaded { get; set; }
    public long? TotalBytes { get; set; }
    public UpdateManifest? Manifest { get; set; }
    public Version? RemoteVersion { get; set; }
}

public sealed class UpdateStartResult
{
    public bool Success { get; set; }
    public int? UpdaterProcessId { get; set; }
    public string Message { get; set; } = "";
    public string LogPath { get; set; } = "";
}

public sealed class UpdateDownloadProgress
{
    public bool IsActive { get; set; }
    public bool IsComplete { get; set; }
    public long BytesDownloaded { get; set; }
    public long? TotalBytes { get; set; }
    public string Status { get; set; } = "";
    public string FileName { get; set; } = "";
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}

public sealed class AppUpdateService
{
    private readonly AppPaths _paths;
    private readonly IWebHostEnvironment _environment;
    private readonly IHostApplicationLifetime _applicationLifetime;
    /// <summary>
    /// One HttpClient is shared by the manifest request and the package download for the life of
    /// this service.
    /// </summary>
    private readonly HttpClient _httpClient = new();
    private readonly object _progressLock = new();
    /// <summary>
    /// This field is replaced as a whole by SetDownloadProgress and read only through
    /// CurrentDownloadProgress, always under _progressLock.
    /// </summary>
    private UpdateDownloadProgress _downloadProgress = new()
    {
        Status = "Noch kein Download gestartet."
    };

    public AppUpdateService(AppPaths paths, IWebHostEnvironment environment, IHostApplicationLifetime applicationLifetime)
    {
        _paths = paths;
        _environment = environment;
        _applicationLifetime = applicationLifetime;
    }

    public static Version CurrentVersion()
    {
        var assembly = typeof(AppUpdateService).Assembly;
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return Version.TryParse(informationalVersion?.Split('+')[0], out var version)
            ? version
            : assembly.GetName().Version ?? new Version(0, 0, 0, 0);
    }

    /// <summary>
    /// This returns a copy, so a caller holding the result cannot change the shared object and
    /// always sees one consistent snapshot.
    /// </summary>
    public UpdateDownloadProgress CurrentDownloadProgress()
    {
        lock (_progressLock)
        {
            return new UpdateDownloadProgress
            {
                IsActive = _downloadProgress.IsActive,
                IsComplete = _downloadProgress.IsComplete,
                Status = _downloadProgress.Status,
                FileName = _downloadProgress.FileName,
                BytesDownloaded = _downloadProgress.BytesDownloaded,
                TotalBytes = _downloadProgress.TotalBytes,
                UpdatedAt = _downloadProgress.UpdatedAt
            };
        }
    }

    /// <summary>
    /// Every failure comes back as a result with a Message rather than an exception: an empty URL,
    /// a network error, a non-success status, bad JSON or an unparseable version. Manifest and
    /// RemoteVersion are set only when the version parsed.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(string manifestUrl)
    {
        var localVersion = CurrentVersion();
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            return new UpdateCheckResult
            {
                LocalVersion = localVersion,
                Message = "Keine Manifest-URL hinterlegt."
            };
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, manifestUrl);
            request.Headers.UserAgent.ParseAdd("BRATARA-Auftrag4Works-Updater");
            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync();
            // Case-insensitive matching lets "version" or "VERSION" fill Version. The explicit
            // JSON names still decide the snake_case fields.
            var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (manifest is null || !Version.TryParse(manifest.Version, out var remoteVersion))
            {
                return new UpdateCheckResult
                {
                    LocalVersion = localVersion,
                    Manifest = manifest,
                    Message = "Update-Manifest enthält keine gültige Version."
                };
            }

            // The snake_case download_url takes priority, and the camelCase downloadUrl is used
            // only when the first is blank.
            if (string.IsNullOrWhiteSpace(manifest.DownloadUrl))
            {
                manifest.DownloadUrl = manifest.DownloadUrlCamel;
            }

            if (!manifest.PublishedAt.HasValue && DateTimeOffset.TryParse(manifest.ReleaseDate, out var releaseDate))
            {
                manifest.PublishedAt = releaseDate;
            }

            // Relative URLs are resolved before the fallbacks below, so the copied values are
            // already absolute. When the manifest URL itself is not absolute, the values stay as
            // written.
            if (Uri.TryCreate(manifestUrl, UriKind.Absolute, out var manifestUri))
            {
                manifest.InstallerUrl = ResolveUrl(manifestUri, manifest.InstallerUrl);
                manifest.UpdatePayloadUrl = ResolveUrl(manifestUri, manifest.UpdatePayloadUrl);
                manifest.DownloadUrl = ResolveUrl(manifestUri, manifest.DownloadUrl);
                manifest.ReleaseNotesUrl = ResolveUrl(manifestUri, manifest.ReleaseNotesUrl);
            }

            // The generic DownloadUrl and Sha256 fill in the installer and payload fields only
            // when their specific values are blank.
            if (string.IsNullOrWhiteSpace(manifest.InstallerUrl))
            {
                manifest.InstallerUrl = manifest.DownloadUrl;
            }

            if (string.IsNullOrWhiteSpace(manifest.InstallerSha256))
            {
                manifest.InstallerSha256 = manifest.Sha256;
            }

            if (string.IsNullOrWhiteSpace(manifest.UpdatePayloadUrl))
            {
                manifest.UpdatePayloadUrl = manifest.DownloadUrl;
            }

            if (string.IsNullOrWhiteSpace(manifest.UpdatePayloadSha256))
            {
                manifest.UpdatePayloadSha256 = manifest.Sha256;
            }

            return new UpdateCheckResult
            {
                LocalVersion = localVersion,
                RemoteVersion = remoteVersion,
                Manifest = manifest,
                IsUpdateAvailable = remoteVersion.CompareTo(localVersion) > 0,
                Message = remoteVersion.CompareTo(localVersion) > 0
                    ? "Update verfügbar."
                    : "Installierte Version ist aktuell."
            };
        }
        catch (Exception exception)
        {
            return new UpdateCheckResult
            {
                LocalVersion = localVersion,
                Message = $"Updateprüfung fehlgeschlagen: {exception.Message}"
            };
        }
    }

    public async Task<UpdateDownloadResult> DownloadUpdatePayloadAsync(string manifestUrl)
    {
        // The manifest is fetched again here, so the package always matches what the server lists
        // at download time and not an earlier check.
        var check = await CheckAsync(manifestUrl);
        if (check.Manifest is null || check.RemoteVersion is null)
        {
            return new UpdateDownloadResult { Message = check.Message };
        }

        if (!check.IsUpdateAvailable)
        {
            return new UpdateDownloadResult
            {
                Manifest = check.Manifest,
                RemoteVersion = check.RemoteVersion,
                Message = "Keine neuere Version zum Herunterladen verfügbar."
            };
        }

        var payloadUrl = check.Manifest.UpdatePayloadUrl;
        var expectedSha256 = check.Manifest.UpdatePayloadSha256;
        if (string.IsNullOrWhiteSpace(payloadUrl))
        {
            return new UpdateDownloadResult
            {
                Manifest = check.Manifest,
                RemoteVersion = check.RemoteVersion,
                Message = "Das Update-Manifest enthält keine Update-Payload-URL."
            };
        }

        // A download without a published checksum is refused outright, before any bytes are
        // fetched.
        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            return new UpdateDownloadResult
            {
                Manifest = check.Manifest,
                RemoteVersion = check.RemoteVersion,
                Message = "Das Update-Manifest enthält keine SHA256-Prüfsumme für die Update-Payload."
            };
        }

        Directory.CreateDirectory(_paths.UpdatesRootPath);
        // The file name carries the remote version, so downloading the same version again replaces
        // the earlier file.
        var targetPath = Path.Combine(_paths.UpdatesRootPath, $"BRATARA-Auftrag4Works-update-payload-{check.RemoteVersion}.zip");
        // Data goes to a ".download" file first, so a file under the final name is always one that
        // passed the checksum.
        var tempPath = $"{targetPath}.download";

        try
        {
            SetDownloadProgress(new UpdateDownloadProgress
            {
                IsActive = true,
                Status = "Verbindung zum Update-Server wird aufgebaut...",
                FileName = Path.GetFileName(targetPath)
            });

            using var request = new HttpRequestMessage(HttpMethod.Get, payloadUrl);
            request.Headers.UserAgent.ParseAdd("BRATARA-Auftrag4Works-Updater");
            // ResponseHeadersRead returns once the headers arrive, which lets the body be streamed
            // and progress be reported while it downloads.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // This is null when the server sends no Content-Length. Progress then shows bytes
            // without a total.
            var totalBytes = response.Content.Headers.ContentLength;
            SetDownloadProgress(new UpdateDownloadProgress
            {
                IsActive = true,
                Status = "Update-Paket wird heruntergeladen...",
                FileName = Path.GetFileName(targetPath),
                TotalBytes = totalBytes
            });

            await using (var input = await response.Content.ReadAsStreamAsync())
            await using (var output = File.Create(tempPath))
            {
                await CopyWithProgressAsync(input, output, totalBytes, Path.GetFileName(targetPath));
            }

            // The size is read from the file on disk after the write streams are disposed.
            var bytesDownloaded = new FileInfo(tempPath).Length;
            SetDownloadProgress(new UpdateDownloadProgress
            {
                IsActive = true,
                Status = "Download abgeschlossen. Prüfsumme wird kontrolliert...",
                FileName = Path.GetFileName(targetPath),
                BytesDownloaded = bytesDownloaded,
                TotalBytes = totalBytes
            });
            var actualSha256 = await ComputeSha256Async(tempPath);
            // The expected hash is trimmed and compared without case. The computed hash is
            // lowercase hex.
            if (!string.Equals(actualSha256, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // On a mismatch the temporary file is deleted and nothing is kept under the final
                // name.
                File.Delete(tempPath);
                SetDownloadProgress(new UpdateDownloadProgress
                {
                    IsComplete = true,
                    Status = "Download abgeschlossen, aber die Prüfsumme stimmt nicht.",
                    FileName = Path.GetFileName(targetPath),
                    BytesDownloaded = bytesDownloaded,
                    TotalBytes = totalBytes
                });
                return new UpdateDownloadResult
                {
                    Manifest = check.Manifest,
                    RemoteVersion = check.RemoteVersion,
                    Sha256 = actualSha256,
                    BytesDownloaded = bytesDownloaded,
                    TotalBytes = totalBytes,
                    Message = "Update-Payload wurde heruntergeladen, aber die SHA256-Prüfsumme stimmt nicht."
                };
            }

            // Any earlier file with the same name is removed first, because the two-argument
            // File.Move does not overwrite.
            if (File.Exists(targetPath))
            {
                File.Delete(targetPath);
            }

            File.Move(tempPath, targetPath);
            SetDownloadProgress(new UpdateDownloadProgress
            {
                IsComplete = true,
                Status = "Update-Paket wurde heruntergeladen und geprüft.",
                FileName = Path.GetFileName(targetPath),
                BytesDownloaded = bytesDownloaded,
                TotalBytes = totalBytes
            });
            return new UpdateDownloadResult
            {
                Success = true,
                Manifest = check.Manifest,
                RemoteVersion = check.RemoteVersion,
                FilePath = targetPath,
                Sha256 = actualSha256,
                BytesDownloaded = bytesDownloaded,
                TotalBytes = totalBytes,
                Message = "Update-Payload wurde heruntergeladen und geprüft."
            };
        }
        catch (Exception exception)
        {
            // Any exception, including a failure partway through the stream, leaves no temporary
            // file behind.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }

            SetDownloadProgress(new UpdateDownloadProgress
            {
                IsComplete = true,
                Status = $"Update-Download fehlgeschlagen: {exception.Message}",
                FileName = Path.GetFileName(targetPath)
            });
            return new UpdateDownloadResult
            {
                Manifest = check.Manifest,
                RemoteVersion = check.RemoteVersion,
                Message = $"Update-Download fehlgeschlagen: {exception.Message}"
            };
        }
    }

    /// <summary>
    /// This method expects the path of a package from DownloadUpdatePayloadAsync. Each step is
    /// appended to a launch log, whose location is also returned on success.
    /// </summary>
    public UpdateStartResult StartUpdater(string payloadPath)
    {
        var contentRoot = _environment.ContentRootPath;
        // The log goes under the content root (its "data" folder if present, else App_Data), not
        // under the configured data root.
        var logPath = UpdateLogPath(contentRoot);
        Log(logPath, "Update-Installationsbutton wurde ausgeloest.");

        if (string.IsNullOrWhiteSpace(payloadPath) || !File.Exists(payloadPath))
        {
            Log(logPath, $"Keine heruntergeladene Update-Datei gefunden: {payloadPath}");
            return new UpdateStartResult { Message = "Keine heruntergeladene Update-Datei gefunden." };
        }

        if (!OperatingSystem.IsWindows())
        {
            Log(logPath, $"Web-Update-Installation abgebrochen: Plattform {System.Runtime.InteropServices.RuntimeInformation.OSDescription}. Windows-Updater-EXE wird auf diesem System nicht erwartet.");
            return new UpdateStartResult
            {
                Message = "Dieses Update-Paket kann auf diesem Server nicht über den Windows-Updater installiert werden. Bitte das Linux-Serverpaket verwenden oder ein separates Linux-Update-Skript ausführen."
            };
        }

        // FirstExistingPath falls back to the first candidate when neither exists. The File.Exists
        // checks below then fail and report both candidates.
        var updaterPath = FirstExistingPath(
            Path.Combine(contentRoot, "BRATARAUpdater.exe"),
            Path.Combine(contentRoot, "EvtetecUpdater.exe"));
        var restartPath = FirstExistingPath(
            Path.Combine(contentRoot, "BRATARA Auftrag4Works.exe"),
            Path.Combine(contentRoot, "ValteTix.exe"));
        if (!File.Exists(updaterPath))
        {
            Log(logPath, $"Updater nicht gefunden. Gepruefte Pfade: {Path.Combine(contentRoot, "BRATARAUpdater.exe")} | {Path.Combine(contentRoot, "EvtetecUpdater.exe")}");
            return new UpdateStartResult { Message = "Windows-Updater wurde im Programmordner nicht gefunden. Bitte prüfen, ob EvtetecUpdater.exe bzw. BRATARAUpdater.exe im Windows-Paket enthalten ist." };
        }

        if (!File.Exists(restartPath))
        {
            Log(logPath, $"Launcher nicht gefunden. Gepruefte Pfade: {Path.Combine(contentRoot, "BRATARA Auftrag4Works.exe")} | {Path.Combine(contentRoot, "ValteTix.exe")}");
            return new UpdateStartResult { Message = "Der Launcher zum Neustart wurde im Programmordner nicht gefunden." };
        }

        try
        {
            // The updater runs from a uniquely named copy in the temp folder, so the running
            // executable is not the one inside the folder it is given as target.
            var stagedUpdaterPath = Path.Combine(Path.GetTempPath(), $"BRATARAUpdater-{Guid.NewGuid():N}.exe");
            File.Copy(updaterPath, stagedUpdaterPath, true);

            // Every path goes through Quote so spaces and backslashes survive Windows argument
            // parsing. The current process id and a 4500 ms delay are passed on to the updater.
            var arguments =
                $"--payload {Quote(payloadPath)} " +
                $"--target {Quote(contentRoot)} " +
                $"--restart {Quote(restartPath)} " +
                $"--restart-args {Quote("--after-update")} " +
                $"--pid {Environment.ProcessId} " +
                "--delay 4500";

            Log(logPath, $"Updater wird gestartet: {stagedUpdaterPath}");
            Log(logPath, $"Working Directory: {Path.GetTempPath()}");
            Log(logPath, $"Payload: {payloadPath}");
            Log(logPath, $"Target: {contentRoot}");
            Log(logPath, $"Restart: {restartPath}");
            Log(logPath, $"Webprozess-PID: {Environment.ProcessId}");

            // UseShellExecute starts the updater as a separate shell-launched process with the
            // temp folder as its working directory.
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = stagedUpdaterPath,
                Arguments = arguments,
                WorkingDirectory = Path.GetTempPath(),
                UseShellExecute = true
            });
            // Process.Start can return null. The result still reports success in that case, with a
            // null UpdaterProcessId.
            Log(logPath, process is null
                ? "Process.Start lieferte keinen Prozess zurueck."
                : $"Updater gestartet. Prozess-ID: {process.Id}");

            // The method returns at once. The host is stopped about 2.5 s later on a background
            // task, which leaves time for the caller to send its reply.
            _ = Task.Run(async () =>
            {
                await Task.Delay(2500);
                Log(logPath, "Webprozess-Shutdown wird ueber IHostApplicationLifetime.StopApplication ausgeloest.");
                _applicationLifetime.StopApplication();
            });

            return new UpdateStartResult
            {
                Success = true,
                UpdaterProcessId = process?.Id,
                LogPath = logPath,
                Message = "Updater wurde gestartet. Die Anwendung wird gleich beendet und danach neu gestartet."
            };
        }
        catch (Exception exception)
        {
            Log(logPath, $"Updater konnte nicht gestartet werden: {exception}");
            return new UpdateStartResult { Message = $"Updater konnte nicht gestartet werden: {exception.Message}" };
        }
    }

    /// <summary>
    /// Blank and already absolute values are returned unchanged. Others are combined with the
    /// manifest URI, so "files/pkg.zip" resolves against the manifest's folder.
    /// </summary>
    private static string ResolveUrl(Uri manifestUri, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        if (Uri.IsWellFormedUriString(value, UriKind.Absolute))
        {
            return value;
        }

        return new Uri(manifestUri, value).ToString();
    }

    /// <summary>
    /// The hash is streamed from the file and returned as lowercase hex, matching the
    /// case-insensitive comparison in DownloadUpdatePayloadAsync.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string filePath)
    {
        await using var stream = File.OpenRead(filePath);
        var hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// This copies in 80 KB chunks and reports progress at most about every 180 ms. Starting
    /// lastProgressUpdate at MinValue makes the first chunk always report.
    /// </summary>
    private async Task CopyWithProgressAsync(Stream input, Stream output, long? totalBytes, string fileName)
    {
        var buffer = new byte[81920];
        long totalRead = 0;
        var lastProgressUpdate = DateTime.MinValue;

        int read;
        while ((read = await input.ReadAsync(buffer)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read));
            totalRead += read;

            // Reaching the announced total forces one last report, even inside the 180 ms window.
            if ((DateTime.Now - lastProgressUpdate).TotalMilliseconds >= 180 ||
                (totalBytes.HasValue && totalBytes.Value > 0 && totalRead >= totalBytes.Value))
            {
                SetDownloadProgress(new UpdateDownloadProgress
                {
                    IsActive = true,
                    Status = "Update-Paket wird heruntergeladen...",
                    FileName = fileName,
                    BytesDownloaded = totalRead,
                    TotalBytes = totalBytes
                });
                lastProgressUpdate = DateTime.Now;
            }
        }
    }

    /// <summary>
    /// The timestamp is set before the swap. Callers always pass a new object, so readers never see
    /// one that is still being filled.
    /// </summary>
    private void SetDownloadProgress(UpdateDownloadProgress progress)
    {
        progress.UpdatedAt = DateTime.Now;
        lock (_progressLock)
        {
            _downloadProgress = progress;
        }
    }

    /// <summary>
    /// This returns the first path that exists, or the first path given when none do. It needs at
    /// least one argument.
    /// </summary>
    private static string FirstExistingPath(params string[] paths)
    {
        return paths.FirstOrDefault(File.Exists) ?? paths[0];
    }

    /// <summary>
    /// Quotes a value for the Windows command line. Backslashes count only when followed by a quote
    /// or the closing quote: before an embedded quote they are doubled plus one, and trailing ones
    /// are doubled. "C:\dir\" becomes "C:\dir\\" inside the quotes, while inner backslashes stay
    /// single.
    /// </summary>
    private static string Quote(string value)
    {
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var character in value)
        {
            if (character == '\\')
            {
                backslashes++;
                continue;
            }

            if (character == '"')
            {
                builder.Append('\\', backslashes * 2 + 1).Append('"');
            }
            else
            {
                builder.Append('\\', backslashes).Append(character);
            }

            backslashes = 0;
        }

        // Trailing backslashes are doubled so the closing quote is not read as escaped.
        builder.Append('\\', backslashes * 2).Append('"');
        return builder.ToString();
    }

    private static string UpdateLogPath(string contentRootPath)
    {
        var appDataDirectoryName = Directory.Exists(Path.Combine(contentRootPath, "data")) ? "data" : "App_Data";
        return Path.Combine(contentRootPath, appDataDirectoryName, "ProgramBackups", "updater-launch.log");
    }

    /// <summary>
    /// Each message is appended with a timestamp, and the folder is created on demand. Any
    /// exception is swallowed, so logging never changes the outcome of StartUpdater.
    /// </summary>
    private static void Log(string logPath, string message)
    {
        try
        {
            var logDirectory = Path.GetDirectoryName(logPath);
            if (!string.IsNullOrWhiteSpace(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }

            File.AppendAllText(
                logPath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Ein Fehler beim Protokollieren darf den eigentlichen Update-Vorgang nicht unterbrechen.
        }
    }
}
