/*
 * Tests the external program updater against real folders in a temporary root. Each test writes a
 * target folder and, where needed, a payload zip. It then starts the updater as a separate process
 * and checks the files, the backup zip, the log, the exit code and the restart that follow. The
 * GUI test starts its own Xvfb and drives the error dialogs with xdotool. xUnit creates one
 * instance per test, so each test gets its own `_root`, which Dispose deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace ValteTix.Tests;

// Runs the built updater (002_Updater/src/bin/Release/net48/EvtetecUpdater.exe) under Mono and Xvfb.
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class UpdaterTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("updater-test-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void AppliesPayloadKeepsProtectedPathsBacksUpAndRestarts()
    {
        // The target holds one file to replace, one to keep, and one file under each protected
        // path: appsettings.json, App_Data, data and wwwroot/uploads.
        var target = Path.Combine(_root, "target");
        Write(target, "changed.txt", "old");
        Write(target, "untouched.txt", "keep");
        Write(target, "appsettings.json", "{\"v\":1}");
        Write(target, "App_Data/db.json", "data");
        Write(target, "data/store.json", "store");
        Write(target, "wwwroot/uploads/u.txt", "upload");
        var marker = Path.Combine(_root, "restarted.txt");
        // The restart script only writes a marker file, so the restart can be detected.
        var restart = Write(target, "restart.sh", $"#!/bin/sh\necho started > '{marker}'\n");
        // Made executable, since it is run directly.
        File.SetUnixFileMode(restart, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var source = Path.Combine(_root, "payload");
        Write(source, "changed.txt", "new");
        Write(source, "sub/added.txt", "added");
        Write(source, "appsettings.json", "{\"v\":2}");
        Write(source, "App_Data/db.json", "overwritten");
        Write(source, "data/store.json", "overwritten");
        Write(source, "wwwroot/uploads/u.txt", "overwritten");
        var payload = Path.Combine(_root, "payload.zip");
        // The payload changes changed.txt, adds sub/added.txt and tries to overwrite every
        // protected path.
        ZipFile.CreateFromDirectory(source, payload);

        using var updater = Start("xvfb-run", null, "-a", "mono", UpdaterExe(),
            "--payload", payload, "--target", target, "--restart", restart, "--delay", "0");
        // The updater is waited on for up to 60 seconds, then killed together with its child
        // processes.
        var exited = WaitOrKill(updater, 60_000);
        var backups = Path.Combine(target, "data", "ProgramBackups"); // "data" exists, so it holds the backups
        var log = File.ReadAllText(Path.Combine(backups, "updater.log"));
        // The log is passed as the failure message.
        Assert.True(exited && updater.ExitCode == 0, log);

        Assert.Equal("new", Read(target, "changed.txt"));
        Assert.Equal("added", Read(target, "sub/added.txt"));
        Assert.Equal("keep", Read(target, "untouched.txt"));
        Assert.Equal("{\"v\":1}", Read(target, "appsettings.json"));
        Assert.Equal("data", Read(target, "App_Data/db.json"));
        Assert.Equal("store", Read(target, "data/store.json"));
        Assert.Equal("upload", Read(target, "wwwroot/uploads/u.txt"));

        var backup = Assert.Single(Directory.GetFiles(backups, "program-files-before-update-*.zip"));
        using (var zip = ZipFile.OpenRead(backup))
        {
            var names = zip.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("changed.txt", names);
            // The backup holds the replaced program file in its old state and leaves out the
            // protected data and settings.
            Assert.DoesNotContain(names, n => n.StartsWith("App_Data") || n.StartsWith("data") || n == "appsettings.json");
            using var reader = new StreamReader(zip.GetEntry("changed.txt")!.Open());
            Assert.Equal("old", reader.ReadToEnd());
        }
        Assert.Contains("Updater erfolgreich abgeschlossen.", log);
        // Polls for up to 10 seconds for the marker written by the restart script.
        Assert.True(Poll(() => File.Exists(marker), 10), "restart file was not started");
    }

    [Fact]
    public void MissingPayloadEndsWithExitCode3AndLeavesFolderAlone()
    {
        var target = Path.Combine(_root, "target");
        Write(target, "app.txt", "v1");
        Write(target, "App_Data/db.json", "data");
        var before = Snapshot(target);

        // -noreset: without it Xvfb resets when xdotool disconnects, and the updater may then find no display.
        using var xvfb = Start("Xvfb", null, "-displayfd", "1", "-noreset", "-screen", "0", "1024x768x24", "-nolisten", "tcp");
        Process? updater = null;
        try
        {
            // With `-displayfd 1`, Xvfb prints the display number it picked on standard output.
            var display = ":" + xvfb.StandardOutput.ReadLine();
            updater = Start("mono", display, UpdaterExe(), "--payload", Path.Combine(_root, "missing.zip"),
                "--target", target, "--restart", Path.Combine(target, "restart.sh"), "--delay", "0");

            // The error box: wait for its OK button and press Enter, then click "Schliessen" on the form.
            Assert.True(Poll(() => XdoTool(display, "search", "--name", "^OK$") != "", 30), "no message box");
            XdoTool(display, "key", "Return");
            // Tries up to 30 times, one second apart, to click the form's close button, until the
            // updater exits.
            for (var i = 0; i < 30 && !updater.WaitForExit(1000); i++)
            {
                // Takes the first window id from the search output.
                var button = XdoTool(display, "search", "--name", "^Schliessen$").Split('\n')[0];
                XdoTool(display, "mousemove", "--window", button, "10", "10", "click", "1");
            }

            Assert.True(updater.HasExited, "updater did not end");
            Assert.Equal(3, updater.ExitCode);
        }
        finally
        {
            // Runs whether the asserts passed or not, so no updater or X server is left running.
            if (updater != null && !updater.HasExited) updater.Kill();
            updater?.Dispose();
            xvfb.Kill();
            xvfb.WaitForExit();
        }

        // A missing payload must leave every path and file content in the target as it was.
        Assert.Equal(before, Snapshot(target));
    }

    private static Process Start(string file, string? display, params string[] args)
    {
        // Standard output is read only from Xvfb and xdotool and is not redirected for xvfb-run or
        // mono.
        var info = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = file != "xvfb-run" && file != "mono" };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        if (display != null) info.Environment["DISPLAY"] = display;
        return Process.Start(info)!;
    }

    private static bool Poll(Func<bool> condition, int seconds)
    {
        // Checks every 200 ms, `seconds * 5` times in all; 10 seconds gives 50 checks. The sleep
        // runs only after a failed check.
        for (var i = 0; i < seconds * 5; i++, Thread.Sleep(200))
        {
            if (condition()) return true;
        }
        return false;
    }

    private static bool WaitOrKill(Process process, int milliseconds)
    {
        if (process.WaitForExit(milliseconds)) return true;
        // `Kill(true)` also ends child processes, such as those that xvfb-run starts.
        process.Kill(true);
        return false;
    }

    private static string XdoTool(string display, params string[] args)
    {
        using var process = Start("xdotool", display, args);
        // Trimmed output; a search that finds no window returns an empty string.
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return output;
    }

    private static string UpdaterExe()
    {
        // Walks up from the test binaries and from the working directory, checking each parent
        // folder for the Release build of the updater.
        foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                var exe = Path.Combine(dir.FullName, "002_Updater", "src", "bin", "Release", "net48", "EvtetecUpdater.exe");
                if (File.Exists(exe)) return exe;
            }
        }
        throw new FileNotFoundException("Build 002_Updater/src/EvtetecUpdater.csproj -c Release first.");
    }

    private static string Write(string root, string relative, string text)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private static string Read(string root, string relative) => File.ReadAllText(Path.Combine(root, relative));

    /// <summary>
    /// Sorted relative paths, each joined with its file text or "&lt;dir&gt;", so two snapshots
    /// compare as plain strings.
    /// </summary>
    private static string Snapshot(string root) => string.Join("\n", Directory
        .GetFileSystemEntries(root, "*", SearchOption.AllDirectories).Order()
        .Select(f => Path.GetRelativePath(root, f) + "=" + (File.Exists(f) ? File.ReadAllText(f) : "<dir>")));
}
