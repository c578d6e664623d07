using System.Globalization;
using ValteTix.Models;

namespace ValteTix.Services;

public sealed partial class EvtetecStore
{
    /// <summary>
    /// The short label of a work entry in lists and exports: its date and time, e.g. "03.05.2024 14:30".
    /// </summary>
    public static string FormatWorkEntryLabel(WorkEntry entry)
        => entry.CreatedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE"));
}
