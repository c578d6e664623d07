using System.Text.Json;
using ValteTix.Models;

namespace ValteTix.Services;

/// <summary>
/// Reads the price lists and the master flag that the article form of /ProjectEdit posts.
/// </summary>
public static class PriceLocalService
{
    /// <summary>A JSON array of {name, netPrice}; blank or unreadable input gives no price lists.</summary>
    public static List<PriceLocal> ParsePricesFromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try
        {
            return (JsonSerializer.Deserialize<List<PriceLocal>>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new())
                .Where(x => !string.IsNullOrWhiteSpace(x.Name))
                .ToList();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    public static bool ParseIsMaster(string? value)
        => value?.Trim().ToLowerInvariant() is "true" or "1" or "on";
}
