/*
 * Converts unit prices between net and gross at a VAT percentage through RoundMoney; 119 at 19
 * gives 100.
 */
using ValteTix.Models;

namespace ValteTix.Services;

public sealed partial class EvtetecStore
{
    public static decimal NetUnitPrice(decimal grossPrice, decimal vatRate) => RoundMoney(grossPrice / (1m + vatRate / 100m));

    public static decimal GrossUnitPrice(decimal netPrice, decimal vatRate) => RoundMoney(netPrice * (1m + vatRate / 100m));
}
