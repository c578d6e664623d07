namespace ValteTix.Services;

public sealed partial class EvtetecStore
{
    private static readonly string[] PositionTypes = ["Leistung", "Arbeitszeit", "Material", "Anfahrt", "Zubehör"];

    /// <summary>
    /// A known position type in its proper spelling; any other value trimmed.
    /// </summary>
    public static string NormalizePositionType(string? value)
        => PositionTypes.FirstOrDefault(x => x.Equals(value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? value?.Trim() ?? "";
}
