/*
 * Serves the authenticated article management page: it lists articles with search, category,
 * supplier, tenant and archived filters, shows one article in detail or in an edit form, and
 * handles saving, archiving, stock bookings and attachments. Every handler first checks
 * PageAccess.CanArticles and returns Forbid when that check fails. All data comes from the
 * injected EvtetecDataService. The GET handler loads the whole article dataset once and exposes it
 * through Data. It also keeps the return URL and the chosen view in the session, so they persist
 * across requests. POST handlers redirect back to the list or edit form with the current filter
 * values in the query string, so the user's view survives the round trip.
 */
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Net.Http.Headers;
using System.Xml.Linq;

namespace ValteTix.Pages;

[Authorize]
public class ArticlesModel : PageModel
{
    /// <summary>
    /// Returns null for null, empty or malformed input instead of throwing, so bad query values
    /// simply mean "nothing selected".
    /// </summary>
    private Guid? ParseNullableGuid(string? value)
    {
        return Guid.TryParse(value, out var g) ? g : null;
    }

    /// <summary>
    /// Checks against a freshly loaded article list before deleting, so a stale list row gives a
    /// friendly error instead of reaching the service. On success or failure it redirects with the
    /// current filters; null route values such as archived and page (when 1) are left out of the
    /// query string.
    /// </summary>
    public async Task<IActionResult> OnPostDeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        if (!PageAccess.CanArticles(User))
        {
            return Forbid();
        }

        // Loads the full article dataset only to test membership of the id.
        var articleExists = (await _data.GetArticlesAsync(cancellationToken)).Articles.Any(a => a.Id == id);
        if (!articleExists)
        {
            TempData["Error"] = "Der Artikel wurde bereits aus der Liste entfernt und konnte nicht gelöscht werden.";
            return RedirectToPage("Articles");
        }

        var result = await _data.DeleteArticleAsync(id, GetUserName(), cancellationToken);

        if (!result.Ok)
        {
            TempData["Error"] = result.Error;
            return RedirectToPage("Articles", new
            {
                q = Q,
                category = Category,
                supplier = Supplier,
                sort = Sort,
                dir = Dir,
                archived = ShowArchived ? "1" : null,
                page = CurrentPage == 1 ? (int?)null : CurrentPage
            });
        }

        // The success text says the article is deactivated rather than removed, and that linked
        // sales remain in the archive.
        TempData["Message"] = "Artikel wurde archiviert (stillgelegt). Vorhandene Verkäufe bleiben im Archiv verlinkt – zur dauerhaften Löschung bitte erst alle Verkäufe bereinigen.";
        return RedirectToPage("Articles", new
        {
            q = Q,
            category = Category,
            supplier = Supplier,
            sort = Sort,
            dir = Dir,
            archived = ShowArchived ? "1" : null,
            page = CurrentPage == 1 ? (int?)null : CurrentPage
        });
    }

    private readonly EvtetecDataService _data;

    public ArticlesModel(EvtetecDataService data)
    {
        _data = data;
    }

    public string CompanyName { get; private set; } = "Meine Firma";
    public IReadOnlyList<Article> Articles { get; private set; } = [];
    /// <summary>
    /// Assigned only in OnGetAsync; on POST requests it is never set and stays null despite the
    /// null-forgiving initializer.
    /// </summary>
    public EvtetecData Data { get; private set; } = null!;

    [BindProperty(SupportsGet = true, Name = "q")]
    public string? Q { get; set; }

    [BindProperty(SupportsGet = true, Name = "category")]
    public string? Category { get; set; }

    [BindProperty(SupportsGet = true, Name = "supplier")]
    public string? Supplier { get; set; }

    /// <summary>
    /// Defaults apply when the query lacks the key: sorting by "Id", descending.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "sort")]
    public string Sort { get; set; } = "Id";

    [BindProperty(SupportsGet = true, Name = "dir")]
    public string Dir { get; set; } = "desc";

    [BindProperty(SupportsGet = true, Name = "view")]
    public string? ArticleView { get; set; }

    [BindProperty(SupportsGet = true, Name = "returnUrl")]
    public string? ReturnUrl { get; set; }

    [BindProperty(SupportsGet = true, Name = "tenant")]
    public string? TenantFilter { get; set; }

    [BindProperty(SupportsGet = true, Name = "archived")]
    public string? Archived { get; set; }

    /// <summary>
    /// Only "1" or "true" (any case) turn the archived view on; any other value, including null,
    /// shows active articles.
    /// </summary>
    public bool ShowArchived => Archived == "1" || string.Equals(Archived, "true", StringComparison.OrdinalIgnoreCase);

    [BindProperty(SupportsGet = true, Name = "page")]
    public int CurrentPage { get; set; } = 1;

    public Article? EditArticle { get; private set; }

    /// <summary>
    /// Falls back to "/Articles" when the return URL is blank or not local. For example, an
    /// absolute URL to another host is replaced, so redirects never leave the application.
    /// </summary>
    public string EffectiveReturnUrl => string.IsNullOrWhiteSpace(ReturnUrl) || !Url.IsLocalUrl(ReturnUrl) ? "/Articles" : ReturnUrl;
    /// <summary>
    /// Collapses any view value to one of two states: "orders" (case-insensitive) or "articles".
    /// </summary>
    public string EffectiveView => string.Equals(ArticleView, "orders", StringComparison.OrdinalIgnoreCase) ? "orders" : "articles";

    public Guid? SelectedId { get; private set; }
    public Guid? TenantFilterId => ParseNullableGuid(TenantFilter);
    public IReadOnlyList<Tenant> TenantChoices { get; private set; } = [];
    public Article? DetailArticle { get; private set; }
    public EvtetecData? DetailData { get; private set; }
    public string? ComponentSearch { get; set; }
    /// <summary>
    /// Uses the same local-URL rule as EffectiveReturnUrl.
    /// </summary>
    public string CompanySettingsReturnUrl => string.IsNullOrWhiteSpace(ReturnUrl) || !Url.IsLocalUrl(ReturnUrl) ? "/Articles" : ReturnUrl;
    public bool IsSystemAdmin => User.IsInRole("SystemAdmin");

    /// <summary>
    /// Under a tenant filter, suppliers with a null TenantId stay visible as shared entries, while
    /// VisibleArticles below requires an exact tenant match.
    /// </summary>
    public IEnumerable<Supplier> VisibleSuppliers(EvtetecData data) => data.Suppliers.Where(x =>
        (!TenantFilterId.HasValue || (x.TenantId == TenantFilterId || x.TenantId == null)));

    public IEnumerable<Article> VisibleArticles(EvtetecData data) => data.Articles.Where(a =>
        (!TenantFilterId.HasValue || a.TenantId == TenantFilterId));


    /// <summary>
    /// Applies the same filters as the query in OnGetAsync except the tenant filter. In the
    /// archived view only inactive articles pass, and otherwise only active ones.
    /// </summary>
    public IEnumerable<Article> FilteredArticles(EvtetecData data) => data.Articles
        .Where(a => ShowArchived ? !a.Active : a.Active)
        .Where(a => MatchesSearch(a, Q))
        .Where(a => string.IsNullOrWhiteSpace(Category) || a.Category.Contains(Category, StringComparison.OrdinalIgnoreCase))
        .Where(a => string.IsNullOrWhiteSpace(Supplier) || a.Supplier.Contains(Supplier, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rebuilds the list URL with every filter and the current page. A selected id is appended when
    /// given, which DetailUrl uses to open that article's detail pane.
    /// </summary>
    public string ArticleChooserUrl(Guid? selected = null) => $"/Articles?q={Uri.EscapeDataString(Q ?? string.Empty)}&category={Uri.EscapeDataString(Category ?? string.Empty)}&supplier={Uri.EscapeDataString(Supplier ?? string.Empty)}&sort={Uri.EscapeDataString(Sort ?? string.Empty)}&dir={Uri.EscapeDataString(Dir ?? string.Empty)}{(ShowArchived ? "&archived=1" : string.Empty)}&page={CurrentPage}{(selected.HasValue ? "&selected=" + selected : string.Empty)}";
    /// <summary>
    /// Without an article being edited there is nothing to switch, so the link just returns to
    /// EffectiveReturnUrl; otherwise it reopens the edit form in the requested view.
    /// </summary>
    public string ArticleViewUrl(string view) => EditArticle is null
        ? EffectiveReturnUrl
        : $"/Articles?edit={EditArticle.Id}&view={Uri.EscapeDataString(view)}&returnUrl={Uri.EscapeDataString(EffectiveReturnUrl)}";

    public string ArticleViewButtonClass(string view) => EffectiveView == view ? "btn-primary" : "btn-outline-primary";
    /// <summary>
    /// Omits the page parameter, so changing the sort lands on the default page 1. It keeps the
    /// selected article.
    /// </summary>
    public string SortUrl(string key) => $"/Articles?q={Uri.EscapeDataString(Q ?? string.Empty)}&category={Uri.EscapeDataString(Category ?? string.Empty)}&supplier={Uri.EscapeDataString(Supplier ?? string.Empty)}&sort={Uri.EscapeDataString(key)}&dir={SortDir(key)}{(ShowArchived ? "&archived=1" : string.Empty)}{(SelectedId is null ? string.Empty : "&selected=" + SelectedId)}";
    public string PageUrl(int targetPage) => $"/Articles?q={Uri.EscapeDataString(Q ?? string.Empty)}&category={Uri.EscapeDataString(Category ?? string.Empty)}&supplier={Uri.EscapeDataString(Supplier ?? string.Empty)}&sort={Uri.EscapeDataString(Sort ?? string.Empty)}&dir={Uri.EscapeDataString(Dir ?? string.Empty)}{(ShowArchived ? "&archived=1" : string.Empty)}&page={targetPage}{(SelectedId is null ? string.Empty : "&selected=" + SelectedId)}";
    public string DetailUrl(Guid id) => ArticleChooserUrl(id);

    /// <summary>
    /// Toggles direction only for the active sort key. Example: Sort="Name", Dir="" gives "desc"
    /// for SortUrl("Name"); with Dir="desc" it gives an empty direction; any other key always gets
    /// an empty direction.
    /// </summary>
    public string SortDir(string key) => Sort == key && Dir != "desc" ? "desc" : string.Empty;
    /// <summary>
    /// Shows an arrow only on the active sort column: down for "desc", up for anything else.
    /// </summary>
    public string SortIcon(string key) => Sort != key ? string.Empty : Dir == "desc" ? " ▼" : " ▲";

    public async Task<IActionResult> OnGetAsync(CancellationToken cancellationToken)
    {
        if (!PageAccess.CanArticles(User))
        {
            return Forbid();
        }

        // "page" is also the route value of every Razor page, which the binder reads before the query.
        if (int.TryParse(Request.Query["page"], out var requestedPage))
        {
            // The parsed value replaces the bound one as given, with no range check.
            CurrentPage = requestedPage;
        }

        // Everything below filters this single in-memory dataset; the service is not called again
        // in this request.
        var data = await _data.GetArticlesAsync(cancellationToken);
        Data = data;
        TenantChoices = data.Tenants.OrderBy(x => x.Name).ToList();
        // "selected" is not a bound property, so it is read directly from the raw query.
        SelectedId = ParseNullableGuid(Request.Query["selected"]);
        // A returnUrl in the query is remembered in the session, and without one the stored value
        // is restored. The blank check further down must run after this so an empty stored value
        // gets removed.
        if (ReturnUrl is not null)
        {
            HttpContext.Session.SetString("evtetec_returnurl", ReturnUrl);
        }
        else
        {
            ReturnUrl = HttpContext.Session.GetString("evtetec_returnurl");
        }

        // The view is sticky in the same way: an explicit view is saved, and a missing one is
        // taken from the session.
        if (ArticleView is null)
        {
            ArticleView = HttpContext.Session.GetString("evtetec_articleview");
        }
        else
        {
            HttpContext.Session.SetString("evtetec_articleview", ArticleView);
        }

        // Read from the raw query; an id that matches no article leaves EditArticle null.
        var parsedEdit = ParseNullableGuid(Request.Query["edit"]);

        EditArticle = parsedEdit.HasValue
            ? data.Articles.FirstOrDefault(x => x.Id == parsedEdit.Value)
            : null;

        // Artikel-Detailansicht oder Bearbeitung impliziert Artikel-Modus
        if (parsedEdit.HasValue)
        {
            ArticleView = "articles";
            HttpContext.Session.SetString("evtetec_articleview", "articles");
        }

        if (string.IsNullOrWhiteSpace(ReturnUrl))
        {
            HttpContext.Session.Remove("evtetec_returnurl");
        }

        // Materialised once so the tenant, search, category and supplier filters run a single time
        // before ordering.
        var query = data.Articles
            .Where(a => ShowArchived ? !a.Active : a.Active)
            .Where(a => (!TenantFilterId.HasValue || a.TenantId == TenantFilterId))
            .Where(a => MatchesSearch(a, Q))
            .Where(a => string.IsNullOrWhiteSpace(Category) || a.Category.Contains(Category, StringComparison.OrdinalIgnoreCase))
            .Where(a => string.IsNullOrWhiteSpace(Supplier) || a.Supplier.Contains(Supplier, StringComparison.OrdinalIgnoreCase))
            .ToList();

        Articles = query
            .OrderByDescending(a => a.Id)
            .ToList();


        CompanyName = data.Company.Name;
        if (EditArticle is null)
        {
            // The selected id is looked up among all articles, not just the filtered list, so a
            // selected article hidden by the current filters still shows in detail. Without a
            // match the first listed article is used, and with an empty list DetailArticle stays
            // null.
            DetailArticle = data.Articles.FirstOrDefault(x => x.Id == SelectedId) ?? Articles.FirstOrDefault();
        }

        if (DetailArticle is not null)
        {
            // The copy's two lists are replaced with new filtered lists. DetailData then holds
            // only this article's stock movements and the component links where it is parent or
            // component.
            DetailData = data.ShallowCopy();
            DetailData.StockMovements = data.StockMovements.Where(x => x.ArticleId == DetailArticle.Id).ToList();
            DetailData.ArticleComponents = data.ArticleComponents.Where(x => x.ParentArticleId == DetailArticle.Id || x.ComponentArticleId == DetailArticle.Id).ToList();
        }

        return Page();
    }

    /// <summary>
    /// A blank query matches everything. Otherwise it is a case-insensitive substring test across
    /// ten text fields; for example "4711" matches an article whose SKU or EAN merely contains it.
    /// </summary>
    private bool MatchesSearch(Article article, string? query) =>
        string.IsNullOrWhiteSpace(query)
        || article.Number.Contains(query, StringComparison.OrdinalIgnoreCase)
        || article.Sku.Contains(query, StringComparison.OrdinalIgnoreCase)
        || article.EanGtin.Contains(query, StringComparison.OrdinalIgnoreCase)
        || article.SupplierArticleNumber.Contains(query, StringComparison.OrdinalIgnoreCase)
        || article.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
        || article.Description.Contains(query, StringComparison.OrdinalIgnoreCase)
        || article.InvoiceDescription.Contains(query, StringComparison.OrdinalIgnoreCase)
        || article.ExtraInfo.Contains(query, StringComparison.OrdinalIgnoreCase)
        || article.Tags.Contains(query, StringComparison.OrdinalIgnoreCase)
        || article.StockLocation.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Form fields bind to these parameters by name. Inside this method Category, Supplier and
    /// ReturnUrl are therefore the posted parameters, not the bound filter properties, and the
    /// redirects below carry those posted values.
    /// </summary>
    public async Task<IActionResult> OnPostSaveAsync(
        Guid? id,
        string Name,
        string Sku,
        string EanGtin,
        string SupplierArticleNumber,
        string Number,
        string Description,
        string InvoiceDescription,
        string ExtraInfo,
        string Tags,
        string PositionType,
        string Unit,
        string Category,
        string WarengruppenId,
        string StockLocation,
        string Supplier,
        string MinimumStockText,
        int MinimumStock,
        string StockQuantityText,
        decimal StockQuantity,
        decimal? Net,
        decimal? Vat,
        decimal? Gross,
        string PriceMode,
        string DisplayUnit,
        string ConsumptionFactor,
        bool UseForInvoice,
        string AutoConsumptionSku,
        bool Active,
        bool IsParent,
        bool IsComponent,
        decimal WorkHoursPerUnit,
        Guid? ParentArticleId,
        int ComponentSortOrder,
        string StockUnit,
        int? StockSortOrder,
        string LeadTimeDays,
        string ReorderQuantityText,
        decimal ReorderQuantity,
        string CompanionDocumentText,
        decimal? CompanionDocument,
        string CompanionDocumentOnlyText,
        decimal? CompanionDocumentOnly,
        string AttachmentMode,
        bool AttachmentMetadataTouched,
        string AttachmentAttachToPdf,
        string AttachmentAttachToEmail,
        string AttachmentTotalMode,
        Guid? defaultComponentArticleId,
        decimal? defaultComponentQuantity,
        int? defaultComponentSortOrder,
        decimal? defaultComponentWorkHours,
        bool createDefaultComponent,
        string ReturnUrl,
        CancellationToken cancellationToken)
    {
        if (!PageAccess.CanArticles(User))
        {
            return Forbid();
        }

        // An explicit position type wins; otherwise the kind is inferred from the text fields. The
        // normalized kind is written back as a string, and an empty unit gets a default for that
        // kind.
        var articleKind = NormalizeArticleKind(PositionType, Name, Sku, Number, Unit, Category, Tags);
        PositionType = ArticlePositionKinds.ToString(articleKind);
        Unit = NormalizeArticleUnit(Unit, articleKind);
        // A blank mode becomes "manual" when no return URL was posted. Otherwise it becomes empty,
        // which the call below turns into "selective-parent".
        if (string.IsNullOrWhiteSpace(AttachmentMode))
        {
            AttachmentMode = string.IsNullOrWhiteSpace(ReturnUrl) ? "manual" : string.Empty;
        }

        // Text fields are trimmed and null becomes empty. The stock quantity texts go through
        // NormalizeStockNumber, and the attach-to-PDF and attach-to-email flags become
        // three-state: blank or "preserve" gives null, "true" in any case gives true, anything
        // else gives false.
        var result = await _data.SaveArticleAsync(
            id,
            Name?.Trim() ?? string.Empty,
            Sku?.Trim() ?? string.Empty,
            EanGtin?.Trim() ?? string.Empty,
            SupplierArticleNumber?.Trim() ?? string.Empty,
            Number?.Trim() ?? string.Empty,
            Description?.Trim() ?? string.Empty,
            InvoiceDescription?.Trim() ?? string.Empty,
            ExtraInfo?.Trim() ?? string.Empty,
            Tags?.Trim() ?? string.Empty,
            PositionType?.Trim() ?? string.Empty,
            Unit?.Trim() ?? string.Empty,
            Category?.Trim() ?? string.Empty,
            WarengruppenId?.Trim() ?? string.Empty,
            StockLocation?.Trim() ?? string.Empty,
            Supplier?.Trim() ?? string.Empty,
            NormalizeStockNumber(MinimumStockText),
            MinimumStock,
            NormalizeStockNumber(StockQuantityText),
            StockQuantity,
            Net,
            Vat,
            Gross,
            PriceMode,
            DisplayUnit,
            ConsumptionFactor,
            UseForInvoice,
            AutoConsumptionSku?.Trim() ?? string.Empty,
            Active,
            IsParent,
            IsComponent,
            WorkHoursPerUnit,
            ParentArticleId,
            ComponentSortOrder,
            StockUnit?.Trim() ?? string.Empty,
            StockSortOrder,
            LeadTimeDays?.Trim() ?? string.Empty,
            NormalizeStockNumber(ReorderQuantityText),
            ReorderQuantity,
            CompanionDocumentText?.Trim() ?? CompanionDocument?.ToString(),
            NormalizeStockNumber(CompanionDocumentOnlyText) ?? CompanionDocumentOnly?.ToString(),
            string.IsNullOrWhiteSpace(AttachmentMode) ? "selective-parent" : AttachmentMode,
            AttachmentMetadataTouched,
            string.IsNullOrWhiteSpace(AttachmentAttachToPdf) || AttachmentAttachToPdf == "preserve" ? null : bool.TrueString.Equals(AttachmentAttachToPdf, StringComparison.OrdinalIgnoreCase),
            string.IsNullOrWhiteSpace(AttachmentAttachToEmail) || AttachmentAttachToEmail == "preserve" ? null : bool.TrueString.Equals(AttachmentAttachToEmail, StringComparison.OrdinalIgnoreCase),
            AttachmentTotalMode,
            defaultComponentArticleId,
            defaultComponentQuantity,
            defaultComponentSortOrder,
            defaultComponentWorkHours,
            createDefaultComponent,
            GetUserName(),
            cancellationToken);

        // If the service reports an article id despite the error, the edit form for that article
        // reopens; otherwise the filtered list is shown.
        if (!result.Ok)
        {
            TempData["Error"] = result.Error;
            if (result.ArticleId is Guid savedArticleId)
            {
                return RedirectToPage("Articles", new { edit = savedArticleId, view = ArticleView, returnUrl = ReturnUrl, q = Q, category = Category, supplier = Supplier, sort = Sort, dir = Dir, page = CurrentPage });
            }

            return RedirectToPage("Articles", new { q = Q, category = Category, supplier = Supplier, sort = Sort, dir = Dir, archived = ShowArchived ? "1" : null, page = CurrentPage == 1 ? (int?)null : CurrentPage });
        }

        // Honours a local return URL, and otherwise rebuilds the list URL with the filters and
        // page.
        var destination = string.IsNullOrWhiteSpace(ReturnUrl) || !Url.IsLocalUrl(ReturnUrl) ? $"/Articles?q={Uri.EscapeDataString(Q ?? string.Empty)}&category={Uri.EscapeDataString(Category ?? string.Empty)}&supplier={Uri.EscapeDataString(Supplier ?? string.Empty)}&sort={Uri.EscapeDataString(Sort ?? string.Empty)}&dir={Uri.EscapeDataString(Dir ?? string.Empty)}{(ShowArchived ? "&archived=1" : string.Empty)}&page={CurrentPage}" : ReturnUrl;
        TempData["Message"] = result.Created ? "Artikel wurde angelegt." : "Artikel wurde gespeichert.";
        return Redirect(destination);
    }

    /// <summary>
    /// The quantity is parsed as a German number after removing spaces. For example, "1.250,5"
    /// gives 1250.5 and "1 000" gives 1000. Unparseable input produces an error result without
    /// calling the service.
    /// </summary>
    public async Task<IActionResult> OnPostBookStockAsync(Guid id, string movementKind, string quantity, string movementSupplier, string note, CancellationToken cancellationToken)
    {
        if (!PageAccess.CanArticles(User))
        {
            return Forbid();
        }

        var result = decimal.TryParse(quantity?.Replace(" ", string.Empty), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("de-DE"), out var amount)
            ? await _data.BookStockAsync(id, movementKind ?? string.Empty, amount, movementSupplier ?? string.Empty, note?.Trim() ?? string.Empty, GetUserName(), cancellationToken)
            : new EvtetecDataResult(false, "Bitte eine gültige Menge angeben.");
        TempData[result.Ok ? "Message" : "Error"] = result.Ok ? "Lagerbestand wurde gebucht." : result.Error;
        // ReturnUrl here is the bound property, and non-local values fall back to "/Articles".
        return Redirect(EffectiveReturnUrl);
    }

    // The attachment's fields are posted under its property names (kind, companionOutput, sourcePath, ...).
    public Task<IActionResult> OnPostSaveAttachmentAsync(Guid id, Attachment attachment, CancellationToken cancellationToken)
        => AddAttachmentAsync(id, attachment, null, cancellationToken);

    /// <summary>
    /// Same as saving an attachment, with the uploaded file's name and content passed on as well.
    /// </summary>
    public Task<IActionResult> OnPostUploadAttachmentAsync(Guid id, IFormFile? file, Attachment attachment, CancellationToken cancellationToken)
        => AddAttachmentAsync(id, attachment, file, cancellationToken);

    /// <summary>
    /// With no file, the service receives a null name and stream. When there is a file, its stream
    /// is disposed after the service call, so the service must consume it before returning.
    /// </summary>
    private async Task<IActionResult> AddAttachmentAsync(Guid id, Attachment attachment, IFormFile? file, CancellationToken cancellationToken)
    {
        if (!PageAccess.CanArticles(User))
        {
            return Forbid();
        }

        await using var content = file?.OpenReadStream();
        var result = await _data.AddArticleAttachmentAsync(id, attachment, file?.FileName, content, GetUserName(), cancellationToken);
        TempData[result.Ok ? "Message" : "Error"] = result.Ok ? "Anhang wurde gespeichert." : result.Error;
        // Returns to the article's edit form, passing on the bound ReturnUrl.
        return RedirectToPage("Articles", new { edit = id, returnUrl = ReturnUrl });
    }

    /// <summary>
    /// Anonymous or nameless identities are recorded as an empty user name.
    /// </summary>
    private string GetUserName() => User.Identity?.Name ?? string.Empty;

    /// <summary>
    /// A recognised stored type is returned unchanged. Otherwise the title is the first non-null of
    /// name, sku and number, and placeholder titles starting with "Neue Leistung", "Neue
    /// Arbeitszeit", "Neues Material" or "Neue Anfahrt" stay unspecified.
    /// </summary>
    private static int NormalizeArticleKind(string? positionType, string? name, string? sku, string? number, string? unit, string? category, string? tags, int? fallbackKind = null)
    {
        var storedKind = ArticlePositionKinds.FromString(positionType);
        if (storedKind != ArticlePositionKinds.Unspecified)
        {
            return storedKind;
        }

        var title = (name ?? sku ?? number ?? "").Trim();
        var text = $"{name} {sku} {number} {unit} {category} {tags}".ToLowerInvariant();
        if (title.StartsWith("Neue Leistung", StringComparison.OrdinalIgnoreCase) || title.StartsWith("Neue Arbeitszeit", StringComparison.OrdinalIgnoreCase) || title.StartsWith("Neues Material", StringComparison.OrdinalIgnoreCase) || title.StartsWith("Neue Anfahrt", StringComparison.OrdinalIgnoreCase))
        {
            return ArticlePositionKinds.Unspecified;
        }

        // Travel is tested before work time, so "Fahrt 1 Stunde" becomes TravelCost. Matching is
        // by substring, so any "km" anywhere in the combined text counts.
        if (text.Contains("anfahrt") || text.Contains("fahrt") || text.Contains("km"))
        {
            return ArticlePositionKinds.TravelCost;
        }

        // A unit like "Std." matches "std", so an otherwise unlabelled article with that unit is
        // inferred as work time.
        if (text.Contains("arbeitszeit") || text.Contains("arbeit") || text.Contains("stunde") || text.Contains("std") || text.Contains("hh:mm"))
        {
            return ArticlePositionKinds.WorkTime;
        }

        return fallbackKind is null ? ArticlePositionKinds.Unspecified : ArticlePositionKinds.Unspecified;
    }

    /// <summary>
    /// Blank input becomes an empty string. German-formatted numbers are re-emitted in German form
    /// without grouping, for example "1.000,50" becomes "1000,50", and unparseable text comes back
    /// with spaces removed.
    /// </summary>
    private static string? NormalizeStockNumber(string? value)
    {
        value = value?.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        value = value.Replace(" ", string.Empty);
        return decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("de-DE"), out var parsed)
            ? parsed.ToString(System.Globalization.CultureInfo.GetCultureInfo("de-DE"))
            : value;
    }

    /// <summary>
    /// A non-empty unit is kept after trimming. Otherwise work time gets "Std.", material gets
    /// "Stk.", and travel cost and every other kind get "Pausch.".
    /// </summary>
    private static string NormalizeArticleUnit(string? unit, int articleKind)
    {
        var clean = (unit ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(clean))
        {
            return clean;
        }

        if (articleKind == ArticlePositionKinds.WorkTime)
        {
            return "Std.";
        }

        if (articleKind == ArticlePositionKinds.Material)
        {
            return "Stk.";
        }

        if (articleKind == ArticlePositionKinds.TravelCost)
        {
            return "Pausch.";
        }

        return "Pausch.";
    }
}
