using System.Globalization;

namespace ValteTix.Services;

/// <summary>
/// Document numbers from a user's number template (table document_number_settings).
/// </summary>
public static class DocumentNumberGenerator
{
    /// <summary>
    /// Fills the template: {YYYY}, {YY} and {MM} with today's year and month, {COUNTER} with the
    /// counter in four digits, e.g. "RE-{YYYY}-{COUNTER}" with 5 gives RE-2026-0005.
    /// </summary>
    public static string Generate(string template, int counter)
    {
        var now = DateTime.Now;
        return template
            .Replace("{YYYY}", now.ToString("yyyy", CultureInfo.InvariantCulture))
            .Replace("{YY}", now.ToString("yy", CultureInfo.InvariantCulture))
            .Replace("{MM}", now.ToString("MM", CultureInfo.InvariantCulture))
            .Replace("{COUNTER}", counter.ToString("0000", CultureInfo.InvariantCulture));
    }
}
