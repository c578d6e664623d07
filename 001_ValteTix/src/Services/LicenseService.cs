// Stand-in for the licence check: the first commit has no licence code and no key. It always
// reports the program as unlicensed, so every licensed function ends at its refusal.
namespace ValteTix.Services;

public sealed record LicenseState(bool IsLicensed, string Status, IReadOnlyList<string> Features);

public sealed class LicenseService
{
    public LicenseState Current() => new(false, "Keine gültige Lizenz hinterlegt.", []);
}
