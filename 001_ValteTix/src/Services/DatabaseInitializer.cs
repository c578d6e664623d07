namespace ValteTix.Services;

/// <summary>
/// Taken by /DocumentEdit's constructor; no caller uses a member of it.
/// </summary>
public sealed class DatabaseInitializer
{
}
