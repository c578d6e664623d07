using ValteTix.Models;

namespace ValteTix.Services;

public sealed partial class EvtetecStore
{
    /// <summary>
    /// The short label of a work entry (a project position) in lists and exports: when it was
    /// recorded and its text.
    /// </summary>
    public static string FormatWorkEntryLabel(WorkEntry entry)
        => string.Join(" · ", new[] { entry.RecordedTimestamp, entry.Text }.Where(x => !string.IsNullOrWhiteSpace(x)));
}
