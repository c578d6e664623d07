namespace ValteTix.Models;

public sealed partial class EvtetecData
{
    public List<StockMovement> StockMovements { get; set; } = new();

    /// <summary>A shallow copy, as a record's with-expression makes it.</summary>
    public EvtetecData ShallowCopy() => (EvtetecData)MemberwiseClone();
}

public sealed partial class Article
{
    public string EanGtin { get; set; } = "";
    public string SupplierArticleNumber { get; set; } = "";
    public string ExtraInfo { get; set; } = "";
    public string Tags { get; set; } = "";
    public string StockLocation { get; set; } = "";
    public string StockUnit { get; set; } = "";
    /// <summary>Name of the default supplier.</summary>
    /// <summary>Supplier name(s), several separated by ";".</summary>
    public string Supplier { get; set; } = "";
    public string WarengruppenId { get; set; } = "";
    public string MinimumStockText { get; set; } = "";
    /// <summary>The stock as entered (de-DE); Stock holds its value.</summary>
    public string StockQuantityText { get; set; } = "";
    public string ReorderQuantityText { get; set; } = "";
    public string LeadTimeDays { get; set; } = "";
    public string ConsumptionFactor { get; set; } = "";
    public string AutoConsumptionSku { get; set; } = "";
    public bool UseForInvoice { get; set; }
    public int? StockSortOrder { get; set; }
    public bool IsParent { get; set; }
    public bool IsComponent { get; set; }
    public Guid? ParentArticleId { get; set; }
    public int ComponentSortOrder { get; set; }
    public decimal WorkHoursPerUnit { get; set; }
    public string CompanionDocumentText { get; set; } = "";
    public bool AttachDocumentsToPdf { get; set; }
    public List<Attachment> Attachments { get; set; } = new();
}

public sealed partial class ArticleComponent
{
    public decimal? WorkHours { get; set; }
}

public sealed partial class Supplier
{
    public string Number { get; set; } = "";
}

public sealed partial class Document
{
    public bool IsStockPosted { get; set; }
}

public sealed partial class DocumentItem
{
    public bool IsReversed { get; set; }
}

/// <summary>
/// One stock booking of an article; Quantity is the change of the stock (negative for an issue).
/// </summary>
public sealed class StockMovement
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ArticleId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>"receipt", "issue" or "inventory".</summary>
    public string Kind { get; set; } = "";
    public decimal Quantity { get; set; }
    public string SupplierName { get; set; } = "";
    public string Note { get; set; } = "";
    public string UserName { get; set; } = "";
}

/// <summary>
/// A file of an article: an uploaded file (FilePath under AppPaths.AttachmentRootPath) or a file path
/// entered by hand (SourcePath). The property names are the field names of the article page's forms.
/// </summary>
public sealed class Attachment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>"NormalAttachment", "ProductImage" or "CompanionDocument".</summary>
    public string Kind { get; set; } = "";
    public string FileName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string SourcePath { get; set; } = "";
    /// <summary>"print", "pdf" or "email".</summary>
    public string CompanionOutput { get; set; } = "";
    public bool CompanionIsHtmlTemplate { get; set; }
    public bool CompanionContextVoucherOnly { get; set; }
    public string ContextVoucherText { get; set; } = "";
    public int? SortOrder { get; set; }
    public bool VoucherExact { get; set; }
    public bool VoucherRangeEnabled { get; set; }
    public DateOnly? VoucherValidUntil { get; set; }
    public string PreviewBody { get; set; } = "";
    public DateOnly? HtmlValidFrom { get; set; }
    public DateOnly? HtmlValidUntil { get; set; }
    public string VoucherRuleText { get; set; } = "";
    public string Tags { get; set; } = "";
    /// <summary>"included" (position total) or "separate" (article price).</summary>
    public string AttachmentTotalMode { get; set; } = "";
    public string UserName { get; set; } = "";
}

/// <summary>
/// The position kinds of an article as numbers; the stored text is the German name.
/// </summary>
public static class ArticlePositionKinds
{
    public const int Unspecified = 0;
    public const int ServiceColleague = 1;
    public const int WorkTime = 2;
    public const int Material = 3;
    public const int TravelCost = 4;

    public static int FromString(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "leistung" => ServiceColleague,
        "arbeitszeit" => WorkTime,
        "material" => Material,
        "anfahrt" => TravelCost,
        _ => Unspecified
    };

    public static string ToString(int kind) => kind switch
    {
        ServiceColleague => "Leistung",
        WorkTime => "Arbeitszeit",
        Material => "Material",
        TravelCost => "Anfahrt",
        _ => ""
    };
}

/// <summary>The links of the company settings pages; Active names the page shown.</summary>
public sealed record CompanySettingsNavModel(string Active, bool IsSystemAdmin, string ReturnUrl);
