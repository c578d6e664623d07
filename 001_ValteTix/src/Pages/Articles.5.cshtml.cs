/*
 * Builds the read model for an authorized article page from a single GET request. It loads the
 * application data, resolves the current tenant, and reads edit, selection, filter, sort, view and
 * paging values from the query string. Articles that have no tenant or match the current one are
 * filtered, sorted and cut into pages of 100. The detail article is the edited one, else the
 * selected one, else the first on the page; sets, stock movements and sales are gathered for it.
 * The edited article additionally gets components, images, revisions and attachments.
 * MovementSupplierName reads Data, so it only works after OnGet has assigned it.
 */
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

[Authorize]
public partial class ArticlesModel : PageModel
{
    public static readonly string[] DocumentTypeOptions = ["Angebot", "Auftrag", "Lieferschein", "Rechnung", "Gutschrift", "Zahlungserinnerung", "Mahnung 1", "Mahnung 2"];
    public static readonly string[] CompanionTypeOptions = ["Anleitung", "Gutschein", "Zertifikat", "Produktinfo", "sonstiges"];

    /// <summary>
    /// Assigned only in OnGet; the null-forgiving default means any member reading Data before
    /// OnGet throws a NullReferenceException.
    /// </summary>
    public AppData Data { get; private set; } = null!;
    public Article? EditArticle { get; private set; }
    public Article? DetailArticle { get; private set; }
    public Article? SelectedArticle { get; private set; }
    public Guid? SelectedId { get; private set; }
    public IReadOnlyList<Supplier> VisibleSuppliers { get; private set; } = [];
    public IReadOnlyList<Article> ComponentCandidates { get; private set; } = [];
    public IReadOnlyList<Article> PageItems { get; private set; } = [];
    /// <summary>
    /// The Article half is null when a component points at a child id that no longer exists in
    /// Data.Articles.
    /// </summary>
    public IReadOnlyList<(ArticleComponent Component, Article? Article)> ComponentItems { get; private set; } = [];
    public IReadOnlyList<(ArticleComponent Component, Article Parent)> UsedInSets { get; private set; } = [];
    public IReadOnlyList<StockMovement> RecentStockMovements { get; private set; } = [];
    public IReadOnlyList<(Document Document, DocumentItem Item, Customer? Customer)> RecentSales { get; private set; } = [];
    public IReadOnlyList<RecordRevision> RecentRevisions { get; private set; } = [];
    public IReadOnlyList<Attachment> ArticleAttachments { get; private set; } = [];
    public IReadOnlyList<string> EditArticleImages { get; private set; } = [];
    public Guid? TenantFilter { get; private set; }
    public string EffectiveReturnUrl { get; private set; } = "/Articles";
    public string ArticleWorkspaceReturnUrl { get; private set; } = "/Articles";
    public string ArticleView { get; private set; } = "master";
    public string SalesPriceBasis { get; private set; } = "";
    public string SmallBusinessPriceLabel { get; private set; } = "Brutto / Endpreis";
    public string Q { get; private set; } = "";
    public string CategoryFilter { get; private set; } = "";
    public string SupplierFilter { get; private set; } = "";
    public string ComponentSearch { get; private set; } = "";
    public string Sort { get; private set; } = "number";
    public string Dir { get; private set; } = "asc";
    public int CurrentPage { get; private set; } = 1;
    public int TotalFiltered { get; private set; }
    public int PageCount { get; private set; } = 1;
    public bool ShowArchived { get; private set; }
    public bool IsNew { get; private set; }
    public IReadOnlyList<string> Categories { get; private set; } = [];
    public IReadOnlyList<string> Suppliers { get; private set; } = [];
    public IReadOnlyList<(string Token, string Label, string Description)> DynamicTextPlaceholders { get; private set; } = [];
    public bool SmallBusinessMode { get; private set; }

    public void OnGet()
    {
        ViewData["Title"] = "Artikel";
        Data = Store.Load();
        var tenantId = EvtetecStore.CurrentTenantId(Data, Request);
        var currentTenant = EvtetecStore.FindTenant(Data, tenantId);
        SmallBusinessMode = currentTenant?.SmallBusinessMode ?? Data.Company.SmallBusinessMode;
        var editText = Request.Query["edit"].FirstOrDefault();
        // A malformed id, an unknown id or an article of another tenant all yield null here, so
        // the page silently falls back to non-edit mode.
        EditArticle = Guid.TryParse(editText, out var parsedEdit) ? Data.Articles.FirstOrDefault(x => x.Id == parsedEdit && (x.TenantId == null || x.TenantId == tenantId)) : null;
        RecentRevisions = EditArticle == null ? [] : Store.GetRecentRevisions("Article", EditArticle.Id, 3);
        var selectedText = Request.Query["selected"].FirstOrDefault();
        // Only parsed here, not tenant-checked; the tenant check happens when SelectedArticle is
        // resolved further down.
        SelectedId = Guid.TryParse(selectedText, out var sid) ? sid : null;
        var returnUrl = Request.Query["returnUrl"].ToString();
        IsNew = Request.Query["new"].ToString() == "1";
        ShowArchived = Request.Query["archived"].ToString() == "1";
        Q = Request.Query["q"].ToString().Trim();
        CategoryFilter = Request.Query["category"].ToString().Trim();
        SupplierFilter = Request.Query["supplier"].ToString().Trim();
        Sort = Request.Query["sort"].ToString();
        Dir = Request.Query["dir"].ToString();
        ArticleView = Request.Query["view"].ToString().Trim().ToLowerInvariant();
        // Unknown or empty view values collapse to "master", and a new-article request always
        // forces "master" afterwards.
        if (ArticleView is not ("master" or "photos" or "documents" or "stock" or "sales"))
            ArticleView = "master";
        if (IsNew) ArticleView = "master";
        // Only the lower bound is applied here; the upper bound is applied after counting, so
        // page=0 becomes 1 and page=9 with three pages becomes 3.
        CurrentPage = int.TryParse(Request.Query["page"], out var rawPage) ? Math.Max(1, rawPage) : 1;
        TenantFilter = tenantId;
        DynamicTextPlaceholders =
        [
            ("{Heute}", "Heute", "Aktuelles Tagesdatum"),
            ("{Datum+30}", "Datum +30", "Aktuelles Datum plus 30 Tage"),
            ("{MonatJahr+3}", "Monat +3", "Aktueller Monat plus 3 Monate"),
            ("{Artikel.Hersteller}", "Hersteller", "Hersteller aus dem Artikel"),
            ("{Artikel.Lieferant}", "Lieferant", "Lieferant aus dem Artikel"),
            ("{Artikel.Bestand}", "Bestand", "Aktueller Artikelbestand"),
            ("{Kunde.Name}", "Kunde", "Name des Belegkunden"),
            ("{Kunde.Nummer}", "Kd.-Nr.", "Kundennummer des Belegkunden")
        ];
        var effectiveSelectedId = EditArticle?.Id ?? SelectedId;
        // An explicit returnUrl wins; otherwise the master URL is built around the edited article
        // or, failing that, the selected id.
        EffectiveReturnUrl = !string.IsNullOrWhiteSpace(returnUrl) ? returnUrl : BuildMasterReturnUrl(effectiveSelectedId);
        ArticleWorkspaceReturnUrl = EditArticle == null ? EffectiveReturnUrl : BuildReturnUrl(ArticleView);

        // Categories are gathered from every article in Data without a tenant condition, splitting
        // on line breaks, semicolons and commas. For example, "Deko; Licht" and "deko" yield Deko
        // and Licht, because Distinct ignores case and keeps the first spelling.
        Categories = Data.Articles
            .SelectMany(x => (x.Category ?? "").Split(new[] { '\r', '\n', ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();
        // Merges the names of the tenant's supplier records with the split supplier text of all
        // articles, deduplicated case-insensitively.
        Suppliers = Data.Suppliers
            .Where(x => x.TenantId == null || x.TenantId == tenantId)
            .Select(x => x.Name)
            .Concat(Data.Articles.SelectMany(x => (x.Supplier ?? "").Split(new[] { '\r', '\n', ';', ',' }, StringSplitOptions.RemoveEmptyEntries)))
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();
        // String concatenation turns null fields into empty text, so articles with missing fields
        // still reach Search.
        var filtered = Data.Articles
            .Where(x => (x.TenantId == null || x.TenantId == tenantId))
            .Where(x => ShowArchived || x.Active)
            .Where(x => string.IsNullOrWhiteSpace(Q) || Search(x.Number + " " + x.Name + " " + x.Sku + " " + x.Category + " " + x.Description + " " + x.ExtraInfo, Q))
            .Where(x => string.IsNullOrWhiteSpace(CategoryFilter) || Search(x.Category ?? "", CategoryFilter))
            .Where(x => string.IsNullOrWhiteSpace(SupplierFilter) || Search((x.Supplier ?? "") + " " + (x.SupplierNumber ?? ""), SupplierFilter));
        // An unknown or empty sort falls through to ordering by article number. Any dir other than
        // "desc" sorts ascending. The price column uses the gross price when PriceBasis is "Gross"
        // and the net price otherwise. The number sort orders by ArticleNumberSortValue and breaks
        // ties on the raw text.
        filtered = Sort switch
        {
            "name" => Dir == "desc" ? filtered.OrderByDescending(x => x.Name) : filtered.OrderBy(x => x.Name),
            "unit" => Dir == "desc" ? filtered.OrderByDescending(x => x.Unit) : filtered.OrderBy(x => x.Unit),
            "price" => Dir == "desc" ? filtered.OrderByDescending(x => x.PriceBasis == "Gross" ? x.GrossPrice : x.NetPrice) : filtered.OrderBy(x => x.PriceBasis == "Gross" ? x.GrossPrice : x.NetPrice),
            "purchase" => Dir == "desc" ? filtered.OrderByDescending(x => x.PurchasePrice) : filtered.OrderBy(x => x.PurchasePrice),
            "vat" => Dir == "desc" ? filtered.OrderByDescending(x => x.VatRate) : filtered.OrderBy(x => x.VatRate),
            "category" => Dir == "desc" ? filtered.OrderByDescending(x => x.Category) : filtered.OrderBy(x => x.Category),
            _ => Dir == "desc" ? filtered.OrderByDescending(x => ArticleNumberSortValue(x.Number)).ThenByDescending(x => x.Number) : filtered.OrderBy(x => ArticleNumberSortValue(x.Number)).ThenBy(x => x.Number)
        };
        // The query is deferred, so counting here and paging below each enumerate the filters and
        // sort again.
        var totalFiltered = filtered.Count();
        // For example, 250 hits give ceil(2.5) = 3 pages, while 0 hits still give 1 page, so
        // CurrentPage never drops below 1.
        var pageCount = Math.Max(1, (int)Math.Ceiling(totalFiltered / 100d));
        TotalFiltered = totalFiltered;
        PageCount = pageCount;
        CurrentPage = Math.Min(CurrentPage, pageCount);
        // With 250 hits on page 3, this skips 200 and takes the remaining 50.
        var pageItems = filtered.Skip((CurrentPage - 1) * 100).Take(100).ToList();
        // An explicit selection is looked up across all tenant-visible articles, not just the
        // current page. If that id is not found the result is null, with no fallback to the first
        // page item.
        SelectedArticle = SelectedId.HasValue ? Data.Articles.FirstOrDefault(x => x.Id == SelectedId.Value && (x.TenantId == null || x.TenantId == tenantId)) : pageItems.FirstOrDefault();
        DetailArticle = EditArticle ?? SelectedArticle;
        VisibleSuppliers = Data.Suppliers
            .Where(x => x.TenantId == null || x.TenantId == tenantId)
            .OrderBy(x => x.Name)
            .ToList();
        var smallBusinessPriceBasis = EvtetecStore.SmallBusinessPriceBasis(Data, currentTenant);
        SalesPriceBasis = smallBusinessPriceBasis;
        SmallBusinessPriceLabel = smallBusinessPriceBasis == "Gross"
            ? (SmallBusinessMode ? "Preis / Endbetrag" : "Brutto / Endpreis")
            : (SmallBusinessMode ? "Preis" : "Netto");
        if (DetailArticle != null)
        {
            // Component rows must match the detail article's tenant exactly. Parent lookups ignore
            // tenant, and rows whose parent is missing are dropped before taking the first 8.
            UsedInSets = Data.ArticleComponents
                .Where(x => x.ChildArticleId == DetailArticle.Id && x.TenantId == DetailArticle.TenantId)
                .Select(component =>
                {
                    var parent = Data.Articles.FirstOrDefault(x => x.Id == component.ParentArticleId);
                    return (component, parent);
                })
                .Where(x => x.parent != null)
                .OrderBy(x => x.parent!.Number)
                .ThenBy(x => x.parent!.Name)
                .Take(8)
                .Select(x => (x.component, x.parent!))
                .ToList()!;
            // Tenant-less movements are included alongside those of the article's tenant, newest
            // first, capped at 20.
            RecentStockMovements = Data.StockMovements
                .Where(x => x.ItemType == ItemKind.Article && x.ItemId == DetailArticle.Id && (x.TenantId == DetailArticle.TenantId || x.TenantId == null))
                .OrderByDescending(x => x.CreatedAt)
                .Take(20)
                .ToList();
            // Each matching line item yields its own row, so a document listing the article twice
            // appears twice among the 8 most recent.
            RecentSales = Data.Documents
                .SelectMany(document => document.Items
                    .Where(item => item.ItemType == ItemKind.Article && item.ItemId == DetailArticle.Id && (document.TenantId == DetailArticle.TenantId || document.TenantId == null))
                    .Select(item => (Document: document, Item: item, Customer: ResolveDocumentCustomer(document))))
                .OrderByDescending(x => x.Document.Date)
                .Take(8)
                .ToList();
        }
        ComponentSearch = Request.Query["componentSearch"].ToString().Trim();
        // Stays empty unless an article is being edited, and only components whose tenant equals
        // the current tenant exactly are listed.
        ComponentItems = Data.ArticleComponents
            .Where(x => x.TenantId == tenantId && EditArticle != null && x.ParentArticleId == EditArticle.Id)
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.CreatedAt)
            .Select(component =>
            {
                var child = Data.Articles.FirstOrDefault(a => a.Id == component.ChildArticleId);
                return (component, child);
            })
            .ToList()!;
        // Computed even without an edit target. Only articles whose tenant equals the current
        // tenant qualify, with active ones first and at most 12 returned.
        ComponentCandidates = Data.Articles
            .Where(x => x.TenantId == tenantId)
            .Where(x => string.IsNullOrWhiteSpace(ComponentSearch) || Search(x.Number + " " + x.Name + " " + x.Sku + " " + x.Category, ComponentSearch))
            .OrderBy(x => x.Active ? 0 : 1)
            .ThenBy(x => x.Number)
            .ThenBy(x => x.Name)
            .Take(12)
            .ToList();
        PageItems = pageItems;
        // Prefers the image list, falls back to the single legacy path, and otherwise returns an
        // empty list.
        EditArticleImages = EditArticle == null
            ? new List<string>()
            : EditArticle.ImagePaths.Count > 0
                ? EditArticle.ImagePaths
                : !string.IsNullOrWhiteSpace(EditArticle.ImagePath)
                    ? new List<string> { EditArticle.ImagePath }
                    : new List<string>();
        // Attachments are loaded only when an article is being edited and the companion-documents
        // feature flag is on.
        ArticleAttachments = EditArticle != null && Data.AdvancedFeatures.ArticleCompanionDocumentsEnabled
            ? Store.GetAttachments("Article", EditArticle.Id)
            : [];
    }

    /// <summary>
    /// Returns the first listed image, else the single path, which may be null or empty.
    /// </summary>
    public static string? ThumbnailPath(Article article)
        => article.ImagePaths.Count > 0 ? article.ImagePaths[0] : article.ImagePath;

    /// <summary>
    /// A stored supplier name wins. Otherwise the supplier is looked up by SupplierId across all
    /// supplier records, giving "" when there is no id or no match.
    /// </summary>
    public string MovementSupplierName(StockMovement movement)
        => string.IsNullOrWhiteSpace(movement.SupplierName)
            ? Data.Suppliers.FirstOrDefault(x => movement.SupplierId.HasValue && x.Id == movement.SupplierId.Value)?.Name ?? ""
            : movement.SupplierName;

    /// <summary>
    /// Falls back to the reference type when the movement carries no voucher number.
    /// </summary>
    public static string MovementReference(StockMovement movement)
        => !string.IsNullOrWhiteSpace(movement.VoucherNumber) ? movement.VoucherNumber : movement.ReferenceType;
}
