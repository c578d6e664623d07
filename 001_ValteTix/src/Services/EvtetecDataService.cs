/*
 * Article commands that report their outcome as an EvtetecDataResult instead of throwing: an
 * unknown article or a blank name gives Ok false with a message for the page. Saves and archivings
 * add an audit entry through the shared Audit helper, and stock bookings add a StockMovement.
 * Attachments with content are also written to disk. Only AddArticleAttachmentAsync awaits real
 * work (the file copy); the other methods finish synchronously and return completed tasks.
 */
using System.Globalization;
using ValteTix.Models;

namespace ValteTix.Services;

/// <summary>
/// Ok is false together with a German Error text; ArticleId names the affected article, and Created
/// is true only when SaveArticleAsync added a new one.
/// </summary>
public sealed record EvtetecDataResult(bool Ok, string Error = "", Guid? ArticleId = null, bool Created = false);

/// <summary>
/// The article work of the pages as async calls over EvtetecStore: each call loads the data set,
/// changes it and saves it.
/// </summary>
public sealed class EvtetecDataService
{
    /// <summary>
    /// German number format for parsing and writing stock texts: with NumberStyles.Number,
    /// "1.234,5" parses as 1234.5.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    private readonly EvtetecStore _store;

    public EvtetecDataService(EvtetecStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Returns the whole data set, not only the articles; the page reads Articles from it.
    /// </summary>
    public Task<EvtetecData> GetArticlesAsync(CancellationToken cancellationToken) => Task.FromResult(_store.Load());

    /// <summary>Archives the article: it stays in the data (sales keep their link) but is no longer active.</summary>
    public Task<EvtetecDataResult> DeleteArticleAsync(Guid id, string userName, CancellationToken cancellationToken)
    {
        var data = _store.Load();
        var article = data.Articles.FirstOrDefault(x => x.Id == id);
        // An unknown id returns before anything is changed or saved.
        if (article is null)
            return Task.FromResult(new EvtetecDataResult(false, "Artikel wurde nicht gefunden."));

        // Only the flag changes; the article and every reference to it remain in the data.
        article.Active = false;
        // Audited before Save, so the audit entry is stored in the same write as the change.
        Audit(data, userName, article, "Archiviert");
        _store.Save(data);
        return Task.FromResult(new EvtetecDataResult(true, ArticleId: id));
    }

    /// <summary>
    /// Creates (unknown id) or updates an article from the article form. Number, tags and prices have
    /// no field there: they change only when given, and a new article without number takes its SKU.
    /// A component that cannot be linked leaves the saved article with an error.
    /// </summary>
    public Task<EvtetecDataResult> SaveArticleAsync(
        Guid? id, string name, string sku, string eanGtin, string supplierArticleNumber, string number,
        string description, string invoiceDescription, string extraInfo, string tags, string positionType,
        string unit, string category, string warengruppenId, string stockLocation, string supplier,
        string? minimumStockText, int minimumStock, string? stockQuantityText, decimal stockQuantity,
        decimal? net, decimal? vat, decimal? gross, string? priceMode, string? displayUnit, string? consumptionFactor,
        bool useForInvoice, string autoConsumptionSku, bool active, bool isParent, bool isComponent,
        decimal workHoursPerUnit, Guid? parentArticleId, int componentSortOrder, string stockUnit, int? stockSortOrder,
        string leadTimeDays, string? reorderQuantityText, decimal reorderQuantity, string? companionDocumentText,
        string? companionDocumentOnlyText, string attachmentMode, bool attachmentMetadataTouched, bool? attachToPdf,
        bool? attachToEmail, string? attachmentTotalMode, Guid? defaultComponentArticleId, decimal? defaultComponentQuantity,
        int? defaultComponentSortOrder, decimal? defaultComponentWorkHours, bool createDefaultComponent,
        string userName, CancellationToken cancellationToken)
    {
        var data = _store.Load();
        // A null id never equals a Guid, so it always leads to a new article below.
        var article = data.Articles.FirstOrDefault(x => x.Id == id);
        // Checked before an article is created, so a blank name adds nothing; ArticleId is null
        // for a new article and the existing id otherwise.
        if (string.IsNullOrWhiteSpace(name))
            return Task.FromResult(new EvtetecDataResult(false, "Bitte eine Bezeichnung angeben.", article?.Id));

        var created = article is null;
        if (article is null)
        {
            // A supplied but unknown id is kept as the new article's id; without one a fresh Guid
            // is made.
            article = new Article { Id = id ?? Guid.NewGuid() };
            data.Articles.Add(article);
        }

        article.Name = name;
        article.Sku = sku;
        article.EanGtin = eanGtin;
        article.SupplierArticleNumber = supplierArticleNumber;
        // An existing number survives an empty field: with number "" and Number "A-7" it stays
        // "A-7". A new article with sku "X1" gets Number "X1".
        if (number.Length > 0) article.Number = number;
        else if (article.Number.Length == 0) article.Number = sku;
        article.Description = description;
        article.InvoiceDescription = invoiceDescription;
        article.ExtraInfo = extraInfo;
        // An empty tags string keeps the stored tags; tags cannot be cleared through this call.
        if (tags.Length > 0) article.Tags = tags;
        article.PositionType = positionType;
        article.Unit = unit;
        article.Category = category;
        article.WarengruppenId = warengruppenId;
        article.StockLocation = stockLocation;
        article.Supplier = supplier;
        article.MinimumStockText = minimumStockText ?? "";
        article.StockQuantityText = stockQuantityText ?? "";
        // The text wins when it parses in German format, e.g. "12,5" gives 12.5; a null or
        // unparsable text falls back to stockQuantity.
        article.Stock = decimal.TryParse(stockQuantityText, NumberStyles.Number, De, out var stock) ? stock : stockQuantity;
        // Each price is taken on its own and kept when null; net, VAT and gross are not
        // recalculated from one another.
        article.NetPrice = net ?? article.NetPrice;
        article.VatRate = vat ?? article.VatRate;
        article.GrossPrice = gross ?? article.GrossPrice;
        article.PriceBasis = EvtetecStore.NormalizePriceBasis(priceMode);
        article.ConsumptionFactor = consumptionFactor ?? "";
        article.UseForInvoice = useForInvoice;
        article.AutoConsumptionSku = autoConsumptionSku;
        article.Active = active;
        article.IsParent = isParent;
        article.IsComponent = isComponent;
        article.WorkHoursPerUnit = workHoursPerUnit;
        article.ParentArticleId = parentArticleId;
        article.ComponentSortOrder = componentSortOrder;
        article.StockUnit = stockUnit;
        article.StockSortOrder = stockSortOrder;
        article.LeadTimeDays = leadTimeDays;
        article.ReorderQuantityText = reorderQuantityText ?? "";
        article.CompanionDocumentText = companionDocumentText ?? "";
        // A null leaves the previous setting as it is.
        article.AttachDocumentsToPdf = attachToPdf ?? article.AttachDocumentsToPdf;

        var error = "";
        // The link is made only when it is requested and a component id is given.
        if (createDefaultComponent && defaultComponentArticleId is Guid componentId)
        {
            var quantity = defaultComponentQuantity ?? 1;
            // A quantity that is not given counts as 1. A link to itself, a quantity of zero or
            // less, or an unknown component gives the error message.
            if (componentId == article.Id || quantity <= 0 || data.Articles.All(x => x.Id != componentId))
            {
                error = "Die Komponente konnte nicht angelegt werden.";
            }
            else
            {
                // An existing link between the same parent and component is updated in place, so
                // this path never creates a second link for the same pair.
                var link = data.ArticleComponents.FirstOrDefault(x => x.ParentArticleId == article.Id && x.ComponentArticleId == componentId);
                if (link is null)
                    data.ArticleComponents.Add(link = new ArticleComponent { ParentArticleId = article.Id, ComponentArticleId = componentId });
                link.Quantity = quantity;
                link.SortOrder = defaultComponentSortOrder ?? 0;
                link.WorkHours = defaultComponentWorkHours;
                link.UpdatedAt = DateTime.Now;
            }
        }

        Audit(data, userName, article, created ? "Angelegt" : "Geändert");
        _store.Save(data);
        // The article is saved even when the component failed; Ok is then false but ArticleId and
        // Created still describe the saved article.
        return Task.FromResult(new EvtetecDataResult(error.Length == 0, error, article.Id, created));
    }

    /// <summary>
    /// Books stock: a receipt adds, an issue takes away, an inventory sets the stock to the quantity.
    /// The movement keeps the change.
    /// </summary>
    public Task<EvtetecDataResult> BookStockAsync(Guid id, string movementKind, decimal quantity, string supplierName, string note, string userName, CancellationToken cancellationToken)
    {
        var data = _store.Load();
        var article = data.Articles.FirstOrDefault(x => x.Id == id);
        if (article is null)
            return Task.FromResult(new EvtetecDataResult(false, "Artikel wurde nicht gefunden."));

        // The change is the signed difference applied to the stock. With a stock of 10, an
        // inventory of 7 gives -3 and an issue of 4 gives -4; any other kind, including an unknown
        // one, adds the quantity.
        var change = movementKind switch
        {
            "issue" => -quantity,
            "inventory" => quantity - article.Stock,
            _ => quantity
        };
        // There is no lower bound, so an issue larger than the stock leaves it negative.
        article.Stock += change;
        // Keeps the text field in step with the number in German format, e.g. 12.5 becomes "12,5".
        article.StockQuantityText = article.Stock.ToString(De);
        // The movement stores the applied change rather than the entered quantity, so an inventory
        // records the difference it made.
        data.StockMovements.Add(new StockMovement
        {
            ArticleId = id,
            Kind = movementKind,
            Quantity = change,
            SupplierName = supplierName,
            Note = note,
            UserName = userName
        });
        _store.Save(data);
        return Task.FromResult(new EvtetecDataResult(true, ArticleId: id));
    }

    /// <summary>
    /// Adds an attachment to the article; with content, the file is kept under
    /// AppPaths.AttachmentRootPath/Articles/&lt;article&gt;.
    /// </summary>
    public async Task<EvtetecDataResult> AddArticleAttachmentAsync(Guid id, Attachment attachment, string? fileName, Stream? content, string userName, CancellationToken cancellationToken)
    {
        var data = _store.Load();
        var article = data.Articles.FirstOrDefault(x => x.Id == id);
        if (article is null)
            return new EvtetecDataResult(false, "Artikel wurde nicht gefunden.");

        // The service sets the id, time and user, and clears the file fields, so whatever the
        // caller put there is replaced.
        attachment.Id = Guid.NewGuid();
        attachment.CreatedAt = DateTime.Now;
        attachment.UserName = userName;
        attachment.FileName = attachment.FilePath = "";
        if (content is not null)
        {
            // One folder per article, named by its id in "N" format (32 hex digits without
            // hyphens).
            var folder = Path.Combine(_store.Paths.AttachmentRootPath, "Articles", id.ToString("N"));
            Directory.CreateDirectory(folder);
            // Path.GetFileName strips any directory part of the supplied name; a null or empty
            // name becomes "datei".
            attachment.FileName = Path.GetFileName(fileName ?? "") is { Length: > 0 } plain ? plain : "datei";
            // The attachment id in front keeps two uploads with the same file name apart.
            attachment.FilePath = Path.Combine(folder, attachment.Id.ToString("N") + "-" + attachment.FileName);
            // The await using ends with the if block, so the file is closed before the data is
            // saved.
            await using var file = File.Create(attachment.FilePath);
            await content.CopyToAsync(file, cancellationToken);
        }

        article.Attachments.Add(attachment);
        _store.Save(data);
        return new EvtetecDataResult(true, ArticleId: id);
    }

    /// <summary>
    /// The employee is found by user name; an unknown user gives a null employee id in the audit
    /// entry.
    /// </summary>
    private static void Audit(EvtetecData data, string userName, Article article, string action)
        => EvtetecStore.AddAuditLogEntry(data, data.Employees.FirstOrDefault(x => x.UserName == userName)?.Id,
            "Article", article.Id, article.Name, action, "", "", "", "Artikel", "");
}
