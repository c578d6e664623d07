using System.Globalization;

namespace ValteTix.Services;

/// <summary>
/// Short formatting helpers for views.
/// </summary>
public static class Legacy
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>A number in German notation with the given decimals, e.g. 1.234,50.</summary>
    public static string F(decimal value, int decimals = 2) => value.ToString("N" + decimals, De);

    /// <summary>A document status as shown; an empty status is "Offen".</summary>
    public static string Status(string? status) => string.IsNullOrWhiteSpace(status) ? "Offen" : status.Trim();
}
