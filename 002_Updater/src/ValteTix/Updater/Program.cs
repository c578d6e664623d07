/*
 * Updates an installed program folder from a zip payload and shows the progress in a small topmost
 * window. Main shows UpdaterForm, whose OnShown runs RunUpdateAsync on a worker thread and keeps
 * its result as the process exit code. RunUpdateAsync parses --key value arguments and stops the
 * calling process and matching processes under the target folder. It then zips the current program
 * files as a backup, extracts the payload to a fresh temp folder, copies it over the target and
 * starts the launcher. Data folders and appsettings files are left out of both the backup and the
 * copy. After a failure, the backup is restored through the same copy routine. Status reaches the
 * form through IUpdateProgress, which hands each update to the UI thread.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace ValteTix.Updater;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the thread that runs the message loop.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        using var form = new UpdaterForm(args);
        System.Windows.Forms.Application.Run(form);
        // Application.Run returns only after the form closes, and OnFormClosing allows that only
        // after RunUpdateAsync has finished, so ExitCode holds the update result here.
        return form.ExitCode;
    }

    /// <summary>
    /// Returns 0 on success, 1 after an exception (with a rollback attempt), 2 when a required
    /// argument is missing and 3 when the payload file or target folder does not exist. Each step
    /// reports a rising percentage (5, 12, 25, 45, 60–90, 92, 100) through progress.
    /// </summary>
    private static async Task<int> RunUpdateAsync(string[] args, IUpdateProgress progress)
    {
        // Keys are matched without regard to case, so --Target and --target are the same argument;
        // payload, target and restart are all required.
        var argMap = ParseArgs(args);
        if (!argMap.TryGetValue("payload", out var payloadPath) ||
            !argMap.TryGetValue("target", out var targetPath) ||
            !argMap.TryGetValue("restart", out var restartPath))
        {
            progress.SetStatus("Update konnte nicht gestartet werden: Startparameter fehlen.", 100);
            return 2;
        }

        payloadPath = Path.GetFullPath(payloadPath);
        // The trailing separator is trimmed so the StartsWith prefix test in StopA4WProcesses and
        // the Path.Combine calls work on a plain folder path; "C:\App\" becomes "C:\App".
        targetPath = Path.GetFullPath(targetPath).TrimEnd(Path.DirectorySeparatorChar);
        restartPath = Path.GetFullPath(restartPath);
        var restartArgs = argMap.GetValueOrDefault("restart-args", "");
        // A missing or non-numeric --delay gives 1500 ms, and Math.Max below turns a negative
        // value such as -500 into no wait at all.
        var delayMs = argMap.TryGetValue("delay", out var delayValue) && int.TryParse(delayValue, out var parsedDelay)
            ? parsedDelay
            : 1500;
        // A pid of 0 (absent or unparsable) makes StopParentProcess return at once.
        var parentProcessId = argMap.TryGetValue("pid", out var pidValue) && int.TryParse(pidValue, out var parsedPid)
            ? parsedPid
            : 0;

        progress.SetStatus("Update wird vorbereitet...", 5);
        await Task.Delay(Math.Max(0, delayMs));

        // The existence checks run after the delay, so they see the file system as it is once the
        // wait is over.
        if (!File.Exists(payloadPath) || !Directory.Exists(targetPath))
        {
            progress.SetStatus("Update-Datei oder Programmordner wurde nicht gefunden.", 100);
            return 3;
        }

        // The GUID gives each run its own empty extraction folder, which the finally block removes
        // on every return path.
        var extractRoot = Path.Combine(Path.GetTempPath(), $"a4w-update-{Guid.NewGuid():N}");
        // The log sits under the backup root inside data or App_Data, which the backup and the
        // copy both skip as protected.
        var logPath = Path.Combine(GetBackupRoot(targetPath), "updater.log");
        // Stays null if the failure happens before the backup exists, and TryRollback then only
        // logs that nothing can be restored.
        string? backupPath = null;

        try
        {
            Log(logPath, "Updater gestartet.");
            Log(logPath, "Argumente: " + string.Join(" ", args));
            Log(logPath, $"Payload: {payloadPath}");
            Log(logPath, $"Ziel: {targetPath}");
            Log(logPath, $"Neustart: {restartPath} {restartArgs}".TrimEnd());
            Log(logPath, $"Webprozess-PID: {parentProcessId}");
            progress.SetStatus("Anwendung wird geschlossen...", 12);
            // Stopping comes before the backup and the copy. The backup skips files that are still
            // locked, and File.Copy throws on them, which sends the run into the catch block.
            StopA4WProcesses(targetPath, parentProcessId, logPath);

            progress.SetStatus("Programmdateien werden gesichert...", 25);
            backupPath = CreateProgramBackup(targetPath, logPath);
            Log(logPath, $"Programmdateien-Backup erstellt: {backupPath}");

            progress.SetStatus("Update-Dateien werden entpackt...", 45);
            ZipFile.ExtractToDirectory(payloadPath, extractRoot); // extractRoot is new: nothing to overwrite (net48 has no overwrite overload)
            Log(logPath, $"Payload entpackt: {extractRoot}");

            progress.SetStatus("Dateien werden aktualisiert...", 60);
            // An exception on any single file ends the copy midway, leaving a mix of old and new
            // files that the rollback then overwrites from the backup.
            CopyDirectory(extractRoot, targetPath, progress, logPath);
            Log(logPath, "Neue Programmdateien kopiert.");

            progress.SetStatus("Anwendung wird neu gestartet...", 92);
            // A missing launcher is only logged; the update still ends with status 100 and exit
            // code 0.
            if (File.Exists(restartPath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = restartPath,
                    Arguments = restartArgs,
                    WorkingDirectory = targetPath,
                    UseShellExecute = true
                });
                Log(logPath, $"Anwendung neu gestartet: {restartPath} {restartArgs}".TrimEnd());
            }
            else
            {
                Log(logPath, $"Neustart nicht moeglich: Launcher wurde nicht gefunden: {restartPath}");
            }

            progress.SetStatus("Update abgeschlossen. A4W Auftrag4Works startet neu.", 100);
            Log(logPath, "Updater erfolgreich abgeschlossen.");
            // Keeps the final status on screen for 1.2 seconds before OnShown closes the form.
            await Task.Delay(1200);
            return 0;
        }
        catch (Exception ex)
        {
            Log(logPath, $"Updater fehlgeschlagen: {ex}");
            progress.SetStatus("Update fehlgeschlagen. Wiederherstellung wird versucht...", 90);
            // TryRollback logs its own failures instead of throwing, so this path always goes on
            // to return 1.
            TryRollback(targetPath, backupPath, logPath);
            progress.SetStatus("Update fehlgeschlagen. Details: " + logPath, 100);
            return 1;
        }
        finally
        {
            try
            {
                if (Directory.Exists(extractRoot))
                {
                    Directory.Delete(extractRoot, true);
                }
            }
            catch
            {
                // Temporary extraction folders are safe to leave behind.
            }
        }
    }

    /// <summary>
    /// Each token starting with "--" takes the next token as its value, even when that token also
    /// starts with "--". Tokens without the prefix are skipped, and later duplicates overwrite
    /// earlier ones. For example, ["--pid","42","x","--delay"] yields pid=42 and delay="".
    /// </summary>
    private static Dictionary<string, string> ParseArgs(string[] args)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            var key = args[i].Substring(2);
            var value = i + 1 < args.Length ? args[++i] : "";
            result[key] = value;
        }

        return result;
    }

    /// <summary>
    /// First waits for or stops the calling process. It then kills every other process whose
    /// executable path starts with targetPath and whose name passes IsA4WProcess. The updater's own
    /// process is skipped, even if it lives in the target and has a listed name.
    /// </summary>
    private static void StopA4WProcesses(string targetPath, int parentProcessId, string logPath)
    {
        var currentId = Environment.ProcessId;
        StopParentProcess(parentProcessId, currentId, logPath);

        var foundProcessCount = 0;
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (process.Id == currentId)
                {
                    continue;
                }

                // MainModule throws for processes that cannot be inspected, such as those that
                // have exited or are denied to this user. The per-process catch logs the error and
                // moves on to the next process.
                var filePath = process.MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    continue;
                }

                if (!Path.GetFullPath(filePath).StartsWith(targetPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!IsA4WProcess(process.ProcessName))
                {
                    continue;
                }

                foundProcessCount++;
                Log(logPath, $"Beende Prozess {process.ProcessName} ({process.Id}): {filePath}");
                // Kill(true) also ends child processes. A process still running after 10 seconds
                // is only logged, and the update goes on.
                process.Kill(true);
                if (!process.WaitForExit(10000))
                {
                    Log(logPath, $"Prozess {process.ProcessName} ({process.Id}) wurde nicht innerhalb der Wartezeit beendet.");
                }
            }
            catch (Exception ex)
            {
                Log(logPath, $"Prozess konnte nicht beendet werden ({process.Id}): {ex.Message}"); // ProcessName throws once the process has exited
            }
            finally
            {
                // Every process object from GetProcesses is disposed here, including the ones
                // skipped by continue.
                process.Dispose();
            }
        }

        Log(logPath, $"Prozesssuche abgeschlossen. Gefundene A4W-Prozesse im Zielordner: {foundProcessCount}.");
    }

    /// <summary>
    /// ProcessName carries no ".exe" extension, and the comparison ignores case.
    /// </summary>
    private static bool IsA4WProcess(string processName)
    {
        return processName.Equals("A4W Auftrag4Works", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("A4W Auftrag4Works.Web", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("A4WUpdater", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("ValteTix", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("ValteTix", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("EvtetecUpdater", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns at once for pid 0 or below, for its own id, or for a process that has already
    /// exited. Otherwise it waits 10 seconds for a normal exit, then kills the process tree and
    /// waits up to 10 more seconds, about 20 seconds in the worst case. GetProcessById throws for
    /// an unknown id, which is logged.
    /// </summary>
    private static void StopParentProcess(int parentProcessId, int currentId, string logPath)
    {
        if (parentProcessId <= 0 || parentProcessId == currentId)
        {
            return;
        }

        try
        {
            using var parentProcess = Process.GetProcessById(parentProcessId);
            if (parentProcess.HasExited)
            {
                return;
            }

            Log(logPath, $"Warte auf Anwendung ({parentProcessId}).");
            if (parentProcess.WaitForExit(10000))
            {
                Log(logPath, $"Anwendung ({parentProcessId}) wurde beendet.");
                return;
            }

            Log(logPath, $"Beende Anwendung ({parentProcessId}) nach Wartezeit.");
            parentProcess.Kill(true);
            if (!parentProcess.WaitForExit(10000))
            {
                Log(logPath, $"Anwendung ({parentProcessId}) wurde nicht innerhalb der Wartezeit beendet.");
            }
        }
        catch (Exception ex)
        {
            Log(logPath, $"Anwendung ({parentProcessId}) konnte nicht beendet werden: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes a zip named with a timestamp down to the second. Protected folders, appsettings files
    /// and the log are left out, so a rollback never overwrites them. Entry names use '/' as zip
    /// paths require. Locked files are left out too, so a restore covers only the files that were
    /// archived.
    /// </summary>
    private static string CreateProgramBackup(string targetPath, string logPath)
    {
        var backupDir = GetBackupRoot(targetPath);
        Directory.CreateDirectory(backupDir);
        var backupPath = Path.Combine(backupDir, $"program-files-before-update-{DateTime.Now:yyyyMMdd-HHmmss}.zip");

        using var archive = ZipFile.Open(backupPath, ZipArchiveMode.Create);
        foreach (var file in Directory.EnumerateFiles(targetPath, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(targetPath, file);
            if (IsProtectedPath(relativePath) || IsProtectedFile(relativePath) || string.Equals(file, logPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                archive.CreateEntryFromFile(file, relativePath.Replace(Path.DirectorySeparatorChar, '/'), CompressionLevel.Optimal);
            }
            catch
            {
                // Locked files are skipped.
            }
        }

        return backupPath;
    }

    /// <summary>
    /// Uses "data" when that folder exists and otherwise App_Data, even if App_Data is absent; both
    /// are protected paths, so earlier backups never end up in a new backup or get overwritten by a
    /// copy.
    /// </summary>
    private static string GetBackupRoot(string targetPath)
    {
        var dataRoot = Path.Combine(targetPath, "data");
        if (!Directory.Exists(dataRoot))
        {
            dataRoot = Path.Combine(targetPath, "App_Data");
        }

        return Path.Combine(dataRoot, "ProgramBackups");
    }

    /// <summary>
    /// Creates the source's directory tree under targetRoot, then copies the files and overwrites
    /// existing ones. Protected folders and appsettings files are never written to the target.
    /// Files in the target that the source lacks are left as they are. When logPath is null, as in
    /// the rollback, no per-file lines are logged.
    /// </summary>
    private static void CopyDirectory(string sourceRoot, string targetRoot, IUpdateProgress progress, string? logPath = null)
    {
        foreach (var directory in Directory.EnumerateDirectories(sourceRoot, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceRoot, directory);
            if (IsProtectedPath(relative))
            {
                continue;
            }

            Directory.CreateDirectory(Path.Combine(targetRoot, relative));
        }

        var files = Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories)
            .Where(file =>
            {
                var relative = Path.GetRelativePath(sourceRoot, file);
                return !IsProtectedPath(relative) && !IsProtectedFile(relative);
            })
            .ToList();

        for (var index = 0; index < files.Count; index++)
        {
            var sourceFile = files[index];
            var relative = Path.GetRelativePath(sourceRoot, sourceFile);
            var targetFile = Path.Combine(targetRoot, relative);
            // Makes sure the parent folder exists for each file on its own, independent of the
            // directory pass above.
            Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);
            File.Copy(sourceFile, targetFile, true);
            if (!string.IsNullOrWhiteSpace(logPath))
            {
                Log(logPath, "Datei kopiert: " + relative);
            }

            // Maps the copy onto 60–90 percent. With 4 files, file 1 gives 60+Math.Round(7.5)=68
            // and file 4 gives 90. Math.Max guards the division, though the loop body never runs
            // when Count is 0.
            var percent = 60 + (int)Math.Round((index + 1) * 30d / Math.Max(1, files.Count));
            progress.SetStatus($"Dateien werden aktualisiert... {index + 1} von {files.Count}", percent);
        }
    }

    /// <summary>
    /// Extracts the backup into its own temp folder and copies it over the target with the no-op
    /// progress sink, so the failure status on screen stays as it is. Files that came only from the
    /// payload stay in place. Errors are logged, not rethrown.
    /// </summary>
    private static void TryRollback(string targetPath, string? backupPath, string logPath)
    {
        if (string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath))
        {
            Log(logPath, "Rollback nicht moeglich: Es wurde kein Programmdateien-Backup gefunden.");
            return;
        }

        var extractRoot = Path.Combine(Path.GetTempPath(), $"a4w-rollback-{Guid.NewGuid():N}");
        try
        {
            Log(logPath, $"Rollback wird versucht: {backupPath}");
            ZipFile.ExtractToDirectory(backupPath, extractRoot); // extractRoot is new: nothing to overwrite
            CopyDirectory(extractRoot, targetPath, NullUpdateProgress.Instance);
            Log(logPath, "Rollback aus Programmdateien-Backup abgeschlossen.");
        }
        catch (Exception ex)
        {
            Log(logPath, $"Rollback fehlgeschlagen: {ex}");
        }
        finally
        {
            try
            {
                if (Directory.Exists(extractRoot))
                {
                    Directory.Delete(extractRoot, true);
                }
            }
            catch
            {
                // Ignore cleanup failures.
            }
        }
    }

    private static bool IsProtectedPath(string relativePath)
    {
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        return normalized.Equals("App_Data", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("App_Data" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("data", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("data" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals(Path.Combine("wwwroot", "uploads"), StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith(Path.Combine("wwwroot", "uploads") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the file name is compared, so an appsettings.json in any subfolder is also protected.
    /// </summary>
    private static bool IsProtectedFile(string relativePath)
    {
        var fileName = Path.GetFileName(relativePath);
        return fileName.Equals("appsettings.json", StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals("appsettings.Development.json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates the log folder again on each call, so logging works before CreateProgramBackup has
    /// created it.
    /// </summary>
    private static void Log(string logPath, string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Logging must never prevent the restart.
        }
    }

    /// <summary>
    /// Progress sink that ignores every update; the rollback uses it.
    /// </summary>
    private sealed class NullUpdateProgress : IUpdateProgress
    {
        public static readonly NullUpdateProgress Instance = new();

        public void SetStatus(string text, int percent)
        {
        }
    }

    /// <summary>
    /// Both the window and the progress sink for RunUpdateAsync; its methods run on the UI thread,
    /// or are sent there by SetStatus.
    /// </summary>
    private sealed class UpdaterForm : System.Windows.Forms.Form, IUpdateProgress
    {
        private readonly string[] _args;
        private readonly System.Windows.Forms.Label _titleLabel = new();
        private readonly System.Windows.Forms.Label _statusLabel = new();
        private readonly System.Windows.Forms.ProgressBar _progressBar = new();
        private readonly System.Windows.Forms.Button _closeButton = new();
        /// <summary>
        /// True until the update task returns; while it is set, every close request is cancelled.
        /// </summary>
        private bool _isRunning = true;

        /// <summary>
        /// Stays 1 until OnShown stores the result of RunUpdateAsync.
        /// </summary>
        public int ExitCode { get; private set; } = 1;

        public UpdaterForm(string[] args)
        {
            _args = args;
            Text = "A4W Auftrag4Works Update";
            ClientSize = new System.Drawing.Size(520, 190);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            TopMost = true;

            _titleLabel.Text = "Update wird installiert";
            _titleLabel.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
            _titleLabel.Location = new System.Drawing.Point(22, 20);
            _titleLabel.Size = new System.Drawing.Size(470, 26);

            _statusLabel.Text = "Bitte warten...";
            _statusLabel.Location = new System.Drawing.Point(22, 56);
            _statusLabel.Size = new System.Drawing.Size(470, 44);

            _progressBar.Location = new System.Drawing.Point(24, 108);
            _progressBar.Size = new System.Drawing.Size(470, 22);
            _progressBar.Minimum = 0;
            _progressBar.Maximum = 100;

            _closeButton.Text = "Schliessen";
            _closeButton.Enabled = false;
            _closeButton.Location = new System.Drawing.Point(392, 146);
            _closeButton.Size = new System.Drawing.Size(102, 28);
            _closeButton.Click += (_, _) => Close();

            Controls.Add(_titleLabel);
            Controls.Add(_statusLabel);
            Controls.Add(_progressBar);
            Controls.Add(_closeButton);
        }

        /// <summary>
        /// Task.Run unwraps the async lambda into a Task&lt;int&gt;, so the update runs off the UI
        /// thread. The await resumes on the UI thread, where the labels and button may be changed.
        /// Success closes the form at once. Failure enables the close button and shows the last
        /// status text, which names the log path, in a message box.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ExitCode = await Task.Run(() => RunUpdateAsync(_args, this));
            _isRunning = false;
            // TopMost is cleared before the error message box is shown.
            TopMost = false;

            if (ExitCode == 0)
            {
                Close();
                return;
            }

            _titleLabel.Text = "Update fehlgeschlagen";
            _closeButton.Enabled = true;
            System.Windows.Forms.MessageBox.Show(this, _statusLabel.Text, "A4W Auftrag4Works Update", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }

        /// <summary>
        /// Cancels every close request, including the window's close box, until the update has
        /// finished.
        /// </summary>
        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            if (_isRunning)
            {
                e.Cancel = true;
                return;
            }

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Called from the worker thread. BeginInvoke posts the call to the UI thread without
        /// blocking the worker. Math.Clamp keeps the value within the bar's range of 0 to 100.
        /// </summary>
        public void SetStatus(string text, int percent)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetStatus(text, percent)));
                return;
            }

            _statusLabel.Text = text;
            _progressBar.Value = Math.Clamp(percent, _progressBar.Minimum, _progressBar.Maximum);
        }
    }

    /// <summary>
    /// The only way the update logic reports status; the form and the no-op sink implement it.
    /// </summary>
    private interface IUpdateProgress
    {
        void SetStatus(string text, int percent);
    }
}
