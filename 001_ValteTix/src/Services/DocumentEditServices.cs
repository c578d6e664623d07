namespace ValteTix.Services;

// Services that /DocumentEdit's constructor takes; no caller uses a member of them.

public sealed class DatabaseInitializer
{
}

public sealed class LocalFileService
{
}

public sealed class NativeDatabaseService
{
}

public sealed class SalesFlowService
{
}
