namespace ValteTix.Services;

/// <summary>
/// Taken by /ProjectEdit's constructor; the page reads no tenant form settings through it yet
/// (TenantSetupConfig stays unset, the company settings apply).
/// </summary>
public sealed class TenantConfigService
{
}
