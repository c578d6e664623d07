namespace ValteTix.Models;

public sealed partial class Payment
{
    public string Reference { get; set; } = "";
}

public sealed partial class BatchRun
{
    /// <summary>The documents of the run; /Payments?batchId=... lists the invoices among them.</summary>
    public List<Guid> DocumentIds { get; set; } = new();
}
