namespace ValteTix.Services;

/// <summary>
/// Taken by /ProjectEdit's constructor; no caller uses a member of it.
/// </summary>
public sealed class TimingXmlService
{
}
