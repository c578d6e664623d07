/*
 * Adds the tax compliance settings to the data set, built with new().
 */
using ValteTix.Core;

namespace ValteTix.Models;

public sealed partial class EvtetecData
{
    public EvtetecTaxComplianceSettings TaxCompliance { get; set; } = new();
}
