/*
 * Turns an HTML string into PDF bytes: it writes the HTML to a temporary file and has a
 * Chromium-family browser print it headlessly. TryBuildPdf drives the path, with FindPdfBrowser
 * picking the executable and IsUsablePdfFile checking the result. BuildPdfFailureMessage and
 * SafeRead build the error text, and TryDelete clears the temporary files. Failures return false
 * with a German message instead of throwing, and TryRenderHtmlPdf adds writing the bytes to a
 * target path.
 */
using System.Diagnostics;
using System.Text;

namespace ValteTix.Services;

/// <summary>
/// The program's one HTML-to-PDF path: a headless Chromium, Chrome or Edge prints the HTML to PDF.
/// Pages call these helpers unqualified (global using static in GlobalUsings.cs).
/// </summary>
public static class HtmlPdf
{
    public static bool TryBuildPdf(string html, out byte[] pdfBytes, out string message)
    {
        pdfBytes = Array.Empty<byte>();
        message = "";
        var browser = FindPdfBrowser();
        if (browser == null)
        {
            message = "PDF konnte nicht erstellt werden, weil kein Chromium/Chrome/Edge gefunden wurde.";
            return false;
        }

        var tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "A4W-Auftrag4Works-TripLog");
        Directory.CreateDirectory(tempDir);
        // A fresh token per call gives each conversion its own HTML, PDF and profile paths, so
        // simultaneous conversions do not overwrite each other's files.
        var token = Guid.NewGuid().ToString("N");
        var inputPath = System.IO.Path.Combine(tempDir, token + ".html");
        var outputPath = System.IO.Path.Combine(tempDir, token + ".pdf");
        // A separate user-data folder per run keeps the headless browser off any shared profile.
        var profilePath = System.IO.Path.Combine(tempDir, token + "_profile");
        File.WriteAllText(inputPath, html, Encoding.UTF8);
        try
        {
            Directory.CreateDirectory(profilePath);
            var psi = new ProcessStartInfo
            {
                FileName = browser,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            foreach (var argument in new[]
            {
                "--headless=new",
                "--disable-gpu",
                "--disable-extensions",
                "--disable-background-networking",
                "--allow-file-access-from-files",
                "--no-pdf-header-footer"
            })
            {
                psi.ArgumentList.Add(argument);
            }
            // Outside Windows, the sandbox and the shared-memory folder are also switched off.
            if (!OperatingSystem.IsWindows())
            {
                psi.ArgumentList.Add("--no-sandbox");
                psi.ArgumentList.Add("--disable-dev-shm-usage");
            }
            psi.ArgumentList.Add("--user-data-dir=" + profilePath);
            psi.ArgumentList.Add("--print-to-pdf=" + outputPath);
            psi.ArgumentList.Add(new Uri(inputPath).AbsoluteUri);
            using var process = Process.Start(psi);
            if (process == null)
            {
                message = "PDF-Konverter konnte nicht gestartet werden.";
                return false;
            }
            // The wait is capped at 30 seconds. On timeout the browser and its child processes are
            // killed, and a failing kill is ignored.
            if (!process.WaitForExit(30000))
            {
                try { process.Kill(true); } catch { }
                message = "PDF-Konverter hat nicht innerhalb von 30 Sekunden geantwortet.";
                return false;
            }
            // Success needs exit code 0 and a file that passes IsUsablePdfFile; otherwise the
            // message carries the browser's stderr and stdout.
            if (process.ExitCode != 0 || !IsUsablePdfFile(outputPath))
            {
                message = BuildPdfFailureMessage(browser, process.ExitCode, SafeRead(process.StandardError), SafeRead(process.StandardOutput));
                return false;
            }
            // The bytes are read here, before the finally block deletes the output file.
            pdfBytes = File.ReadAllBytes(outputPath);
            return true;
        }
        catch (Exception ex)
        {
            message = "PDF-Erzeugung fehlgeschlagen: " + ex.Message;
            return false;
        }
        finally
        {
            // Cleanup runs on every outcome, including early returns and exceptions, and errors
            // while deleting are swallowed.
            TryDelete(inputPath);
            TryDelete(outputPath);
            try { Directory.Delete(profilePath, true); } catch { }
        }
    }
    /// <summary>
    /// Renders the HTML into a PDF file at pdfPath; on failure message says why.
    /// </summary>
    public static bool TryRenderHtmlPdf(string html, string pdfPath, out string message)
    {
        if (!TryBuildPdf(html, out var pdfBytes, out message))
            return false;
        // The target folder is created when missing, and any existing file at pdfPath is replaced.
        Directory.CreateDirectory(Path.GetDirectoryName(pdfPath)!);
        File.WriteAllBytes(pdfPath, pdfBytes);
        return true;
    }

    /// <summary>
    /// The first browser found on the PATH or in the usual install folders, or null.
    /// </summary>
    public static string? FindPdfBrowser()
    {
        var names = OperatingSystem.IsWindows()
            ? new[] { "msedge.exe", "chrome.exe", "chromium.exe" }
            : new[] { "chromium", "chromium-browser", "google-chrome", "google-chrome-stable", "microsoft-edge" };
        // PATH folders are searched first, in their order; on Windows the Edge and Chrome install
        // folders under both Program Files roots follow.
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (OperatingSystem.IsWindows())
        {
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
            {
                folders.Add(Path.Combine(root, "Microsoft", "Edge", "Application"));
                folders.Add(Path.Combine(root, "Google", "Chrome", "Application"));
            }
        }
        // Every name is tried in one folder before the next folder is searched. So a chrome.exe on
        // PATH wins over Edge in Program Files, while within one folder msedge.exe comes before
        // chrome.exe.
        return folders.SelectMany(folder => names.Select(name => Path.Combine(folder, name))).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// A file that exists, is not tiny and starts with the PDF signature.
    /// </summary>
    public static bool IsUsablePdfFile(string path)
    {
        // Files under 100 bytes are rejected before their header is read.
        if (!File.Exists(path) || new FileInfo(path).Length < 100)
            return false;
        using var stream = File.OpenRead(path);
        var head = new byte[5];
        return stream.Read(head, 0, head.Length) == head.Length && Encoding.ASCII.GetString(head) == "%PDF-";
    }

    public static string BuildPdfFailureMessage(string browser, int exitCode, string error, string output)
    {
        // Blank streams are dropped, and the rest is joined with a space and cut to 500
        // characters. With exit code 1 and no output, the message ends "(Exit-Code 1).", as the
        // final Trim removes the space left by the empty detail.
        var detail = string.Join(" ", new[] { error, output }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
        if (detail.Length > 500) detail = detail[..500];
        return $"PDF konnte mit {Path.GetFileName(browser)} nicht erstellt werden (Exit-Code {exitCode}). {detail}".Trim();
    }

    public static string SafeRead(StreamReader reader)
    {
        try { return reader.ReadToEnd(); } catch { return ""; }
    }

    public static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
