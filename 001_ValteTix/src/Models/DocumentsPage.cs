namespace ValteTix.Models;

public sealed partial class Document
{
    /// <summary>Documents linked to this one by hand, besides source and template links.</summary>
    public List<Guid> RelatedDocumentIds { get; set; } = new();
    public Guid? ProjectId { get; set; }
    /// <summary>"Gross" or "Net": which price leads in small-business mode (see EvtetecStore.DocumentItemInputPrice).</summary>
    public string SmallBusinessPriceBasis { get; set; } = "";
}

public sealed partial class Employee
{
    public int Number { get; set; }
}

public sealed partial class AdvancedFeatureSettings
{
    /// <summary>Offers "use as template" on documents.</summary>
    public bool DuplicateDocumentFromExistingEnabled { get; set; }
}

/// <summary>
/// How a document hangs together with others: its source, the template it was copied from, every
/// linked document (source, template, follow-ups and manual links) and its project.
/// </summary>
public sealed class DocumentRelationInfo
{
    public Document? SourceDocument { get; init; }
    public Document? CopiedFromDocument { get; init; }
    public List<Document> LinkedDocuments { get; init; } = new();
    public Project? Project { get; init; }
    public bool HasFollowDocuments { get; init; }
    public bool HasInvoice { get; init; }
    public bool HasDeliveryNote { get; init; }
    public bool HasSourceDocument => SourceDocument is not null;
    public bool HasProject => Project is not null;
    public int LinkedDocumentCount => LinkedDocuments.Count;
}
