/*
 * Shared helpers for tax exports. Rows become semicolon-separated CSV, text is encoded as UTF-8
 * with a byte order mark, and named byte arrays can be bundled into an in-memory ZIP. The value
 * formatters use the invariant culture, so numbers and dates do not depend on the machine's
 * locale.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace ValteTix.Services;

public abstract class TaxExportBaseService
{
    protected static readonly CultureInfo ExportCulture = CultureInfo.InvariantCulture;

    protected static byte[] Csv(IEnumerable<string[]> rows)
    {
        var sb = new StringBuilder();
        foreach (var row in rows)
            sb.AppendLine(string.Join(';', row.Select(EscapeCsv)));
        return Utf8Bom(sb.ToString());
    }

    protected static byte[] TextFile(string text)
        => Utf8Bom(text);

    protected static byte[] ZipFiles(IEnumerable<KeyValuePair<string, byte[]>> files)
    {
        using var ms = new MemoryStream();
        // leaveOpen is true so the stream outlives the archive, which must be disposed before
        // ToArray so the ZIP directory gets written.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (var file in files)
            {
                var entry = zip.CreateEntry(file.Key, CompressionLevel.Optimal);
                using var stream = entry.Open();
                stream.Write(file.Value, 0, file.Value.Length);
            }
        }
        return ms.ToArray();
    }

    protected static byte[] Utf8Bom(string text)
    {
        var bom = Encoding.UTF8.GetPreamble();
        var content = Encoding.UTF8.GetBytes(text ?? "");
        return bom.Concat(content).ToArray();
    }

    protected static string Stamp()
        => DateTime.Now.ToString("yyyyMMdd_HHmmss", ExportCulture);

    protected static string DateValue(DateOnly value)
        => value.ToString("yyyy-MM-dd", ExportCulture);

    protected static string DateTimeValue(DateTime? value)
        => value?.ToString("yyyy-MM-dd HH:mm:ss", ExportCulture) ?? "";

    /// <summary>
    /// Keeps two to six decimals and rounds beyond that: 12.5 gives 12.50, and 1.23456789 gives
    /// 1.234568.
    /// </summary>
    protected static string DecimalValue(decimal value)
        => value.ToString("0.00####", ExportCulture);

    protected static string BoolValue(bool value)
        => value ? "ja" : "nein";

    protected static string IdValue(Guid? value)
        => value?.ToString("D") ?? "";

    /// <summary>
    /// Drops every character except letters, digits, '-', '.' and '_', so "Beleg 12/A" becomes
    /// "Beleg12A". A null value, or one with nothing left, falls back to "export".
    /// </summary>
    protected static string SafeFilePart(string value)
    {
        var chars = (value ?? "")
            .Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_')
            .ToArray();

        return chars.Length == 0 ? "export" : new string(chars);
    }

    private static string EscapeCsv(string? value)
    {
        value ??= "";
        // A field holding a separator, quote or line break is wrapped in quotes with its inner
        // quotes doubled, so a"b becomes "a""b".
        if (value.Contains(';') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }
}
