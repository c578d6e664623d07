/*
 * Razor Pages model for one project's edit screen. A GET loads a project, its customer and a
 * selected position; for an id that is not yet saved, it builds the project in memory. Each POST
 * handler changes one area and then redirects back to the page with the project id, or returns a
 * status result for script calls. The areas are positions (time entries), articles, the outgoing
 * order invoice with its XRechnung XML, and incoming e-invoices counted as project cost. Some
 * handlers go through targeted repository methods. Others edit the AppData object from GetData and
 * pass it to SaveAsync. The PDF and mail handlers build documents through PdfService, send them
 * through SmtpService and report the outcome through TempData.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

/// <summary>
/// Every handler on this page, GET and POST alike, requires an authenticated user.
/// </summary>
[Authorize]
public class ProjectEditModel : PageModel
{
    /// <summary>
    /// The repository is used in two ways: targeted calls (upsert, delete, reorder) and whole-data
    /// snapshots that are edited here and written back with SaveAsync.
    /// </summary>
    private readonly AppRepository _repository;
    private readonly SmtpService _smtpService;
    private readonly TenantConfigService _tenantConfigService;
    private readonly PdfService _pdfService;
    private readonly EInvoiceExportService _invoiceXmlService;
    private readonly TimingXmlService _timingXmlService;
    private readonly IWebHostEnvironment _environment;

    /// <summary>
    /// All collaborators arrive by constructor injection; the model keeps them only in readonly
    /// fields.
    /// </summary>
    public ProjectEditModel(AppRepository repository, SmtpService smtpService, TenantConfigService tenantConfigService, PdfService pdfService, EInvoiceExportService invoiceXmlService, TimingXmlService timingXmlService, IWebHostEnvironment environment)
    {
        _repository = repository;
        _smtpService = smtpService;
        _tenantConfigService = tenantConfigService;
        _pdfService = pdfService;
        _invoiceXmlService = invoiceXmlService;
        _timingXmlService = timingXmlService;
        _environment = environment;
    }

    /// <summary>
    /// These display properties are set only in OnGet; POST handlers redirect instead of rendering,
    /// so they stay null there.
    /// </summary>
    public AppData? Data { get; private set; }
    public ProjectItem? Project { get; private set; }
    public CustomerItem? Customer { get; private set; }
    public TimeEntryItem? SelectedEntry { get; private set; }
    public ArticleItem? SelectedArticle { get; private set; }
    public TenantSetupConfig? TenantConfig { get; private set; }

    /// <summary>
    /// The project the route names with the entry the query names; an id that is not saved yet opens
    /// a new project (for the customer the query names), which "Speichern" creates. Without an id it leads to the list.
    /// </summary>
    public IActionResult OnGet(Guid id, Guid? entryId, Guid? customerId)
    {
        // Model binding yields Guid.Empty when the route id is missing or not a GUID, so such a
        // request ends on the project list.
        if (id == Guid.Empty)
            return RedirectToPage("Projects");
        Data = _repository.GetData();
        // The fallback project is not stored here. Its CustomerId is kept only when the query
        // names an existing customer and is null otherwise. Its number is drawn from
        // GetNextProjectNumber for display, and saving draws it again because no stored project
        // exists yet.
        Project = Data.Projects.FirstOrDefault(x => x.Id == id) ?? new ProjectItem
        {
            Id = id,
            CustomerId = Data.Customers.Any(x => x.Id == customerId) ? customerId : null,
            ProjectNumber = _repository.GetNextProjectNumber(),
            StartDate = DateTime.Today.ToString("yyyy-MM-dd"),
            Status = "in Arbeit"
        };
        // Customer is null for a project with no customer or with a customer id that no longer
        // matches.
        Customer = Data.Customers.FirstOrDefault(x => x.Id == Project.CustomerId);
        // A missing or unknown entryId gives a blank entry tied to this project, so the position
        // form starts empty.
        SelectedEntry = Project.Entries.FirstOrDefault(x => x.Id == entryId) ?? new TimeEntryItem { ProjectId = id };
        // Stores the company's small-business flag in the session as "1" or "0" for later requests
        // to read under the key SmallBusinessTax.
        HttpContext.Session.SetString("SmallBusinessTax", Data.Company.SmallBusinessMode ? "1" : "0");
        return Page();
    }

    /// <summary>Articles whose number, name or text contains the term, for the article search.</summary>
    public IActionResult OnGetArticleSearch(string? term)
    {
        // A null term becomes "". Because Contains("") is always true, an empty search returns the
        // first 20 articles by name.
        term = term?.Trim() ?? "";
        // Matching is case-insensitive on number, name and description. Sorting happens before
        // Take, so the 20 results are the alphabetically first matches. PositionType is returned
        // under the name Type.
        return new JsonResult(_repository.GetData().Articles
            .Where(x => x.Number.Contains(term, StringComparison.OrdinalIgnoreCase) || x.Name.Contains(term, StringComparison.OrdinalIgnoreCase) || x.Description.Contains(term, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Name)
            .Take(20)
            .Select(x => new { x.Id, x.Number, x.Name, x.Description, x.Unit, x.NetPrice, x.VatRate, Type = x.PositionType }));
    }

    public async Task<IActionResult> OnPostSaveProjectAsync(Guid id, [FromForm] string customerId, string name, string? startDate, string status, string? shortdescription, string? description)
    {
        // The saved project is rebuilt from the form. Only ProjectNumber and CustomerOrderNumber
        // are carried over from the stored one, and EndDate is set to "".
        var existing = _repository.GetProjectById(id);
        // An empty or malformed customer id is saved as null, which leaves the project without a
        // customer.
        var customerIdValue = ParseGuidOrNull(customerId);
        // A blank start date becomes today's UTC date as yyyy-MM-dd. OnGet pre-fills
        // DateTime.Today, which is local time.
        var normalizedStartDate = string.IsNullOrWhiteSpace(startDate) ? DateTime.UtcNow.ToString("yyyy-MM-dd") : startDate.Trim();
        var project = new ProjectItem
        {
            Id = id,
            CustomerId = customerIdValue,
            ProjectNumber = existing?.ProjectNumber ?? _repository.GetNextProjectNumber(),
            CustomerOrderNumber = existing?.CustomerOrderNumber ?? "",
            Name = string.IsNullOrWhiteSpace(name) ? "Projekt" : name.Trim(),
            StartDate = normalizedStartDate,
            EndDate = "",
            Status = string.IsNullOrWhiteSpace(status) ? "in Arbeit" : status.Trim(),
            Shortdescription = shortdescription?.Trim() ?? "",
            Description = description?.Trim() ?? ""
        };
        await _repository.UpsertProjectAsync(project);
        // Post-redirect-get: the anonymous object supplies the route id, so the browser reloads
        // this same project.
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostDeleteProjectAsync(Guid id)
    {
        await _repository.DeleteProjectAsync(id);
        // After deletion the project page has nothing to show, so the user goes back to the list.
        return RedirectToPage("Projects");
    }

    public async Task<IActionResult> OnPostReopenOrderAsync(Guid id)
    {
        // The project stays open after reopening, so the user can keep editing it.
        await _repository.ReopenProjectForEditingAsync(id);
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostAddPositionAsync([FromForm] Guid projectId, [FromForm] Guid? id, string? articleId, string text, string? extraInfo, decimal? netPrice, decimal? grossPrice, string? positionType, decimal quantity, string? unit, decimal? vatRate)
    {
        // Blank type and unit are stored as "", never null.
        var normalizedPositionType = string.IsNullOrWhiteSpace(positionType) ? "" : positionType.Trim();
        var normalizedUnit = string.IsNullOrWhiteSpace(unit) ? "" : unit.Trim();
        // VAT is forced to 0 for the type "Zubehör" and in small-business mode. Otherwise the
        // posted rate is used, or 0 if none was posted.
        var normalizedVatRate = normalizedPositionType == "Zubehör"
            ? 0m
            : (_repository.GetData().Company.SmallBusinessMode ? 0m : (vatRate ?? 0m));
        // The entry copies the project's customer. If the project id is unknown, CustomerId is
        // null and the entry is still added.
        var projectForPosition = _repository.GetProjectById(projectId);
        await _repository.AddTimeEntryAsync(new TimeEntryItem
        {
            Id = id ?? Guid.NewGuid(),
            ProjectId = projectId,
            CustomerId = projectForPosition?.CustomerId,
            CreatedTimestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"),
            RecordedTimestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"),
            ArticleId = ParseGuidOrNull(articleId),
            Text = string.IsNullOrWhiteSpace(text) ? "Neue Position" : text.Trim(),
            ExtraInfo = extraInfo?.Trim() ?? "",
            Type = normalizedPositionType,
            ResourceType = normalizedUnit,
            NetPrice = netPrice ?? grossPrice ?? 0,
            GrossPrice = grossPrice ?? (netPrice ?? 0) * (1 + normalizedVatRate / 100m),
            Duration = 0,
            Count = quantity <= 0 ? 1 : quantity,
            VatRate = normalizedVatRate
        });
        return RedirectToPage(new { id = projectId });
    }

    public async Task<IActionResult> OnPostUpdatePositionAsync([FromForm] Guid entryId, [FromForm] Guid projectId, string name, string extraInfo, string? articleId, decimal? netPrice, decimal? grossPrice, string? positionType, decimal quantity, string? unit, decimal? vatRate)
    {
        // The update rebuilds the whole entry. Customer, timestamps, Billed, Duration and Optional
        // come from the stored entry; the other fields come from the form with per-field
        // fallbacks.
        var entry = _repository.GetTimeEntryById(entryId);
        // An unknown entry id returns 400 and changes nothing.
        if (entry is null) return BadRequest();
        var normalizedPositionType = string.IsNullOrWhiteSpace(positionType) ? "" : positionType.Trim();
        // A blank unit keeps the stored unit. A blank type, however, is saved as "", clearing the
        // old type.
        var normalizedUnit = string.IsNullOrWhiteSpace(unit) ? entry.ResourceType : unit.Trim();
        var normalizedVatRate = normalizedPositionType == "Zubehör"
            ? 0m
            : (_repository.GetData().Company.SmallBusinessMode ? 0m : (vatRate ?? 0m));
        await _repository.UpdateTimeEntryAsync(new TimeEntryItem
        {
            Id = entryId,
            ProjectId = projectId,
            CustomerId = entry.CustomerId,
            CreatedTimestamp = entry.CreatedTimestamp,
            RecordedTimestamp = entry.RecordedTimestamp,
            Billed = entry.Billed,
            ArticleId = ParseGuidOrNull(articleId),
            Text = string.IsNullOrWhiteSpace(name) ? entry.Text : name.Trim(),
            ExtraInfo = extraInfo?.Trim() ?? "",
            Type = normalizedPositionType,
            ResourceType = normalizedUnit,
            NetPrice = netPrice ?? grossPrice ?? entry.NetPrice,
            GrossPrice = grossPrice ?? entry.GrossPrice,
            Duration = entry.Duration,
            Count = quantity > 0 ? quantity : entry.Count,
            VatRate = normalizedVatRate,
            Optional = entry.Optional
        });
        return RedirectToPage(new { id = projectId });
    }

    public async Task<IActionResult> OnPostDuplicatePositionAsync([FromForm] Guid entryId, [FromForm] Guid projectId)
    {
        var entry = _repository.GetTimeEntryById(entryId);
        if (entry is null) return BadRequest();
        // The copy gets a new id, fresh UTC timestamps and Billed false, so it counts as unbilled
        // even when the source was billed. Every other field is copied.
        var duplicate = new TimeEntryItem
        {
            Id = Guid.NewGuid(),
            ProjectId = entry.ProjectId,
            CustomerId = entry.CustomerId,
            CreatedTimestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"),
            RecordedTimestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"),
            Billed = false,
            ArticleId = entry.ArticleId,
            Text = entry.Text,
            ExtraInfo = entry.ExtraInfo,
            Type = entry.Type,
            ResourceType = entry.ResourceType,
            NetPrice = entry.NetPrice,
            GrossPrice = entry.GrossPrice,
            Duration = entry.Duration,
            Count = entry.Count,
            VatRate = entry.VatRate,
            Optional = entry.Optional
        };
        await _repository.AddTimeEntryAsync(duplicate);
        // The entry is added under the source entry's ProjectId, while the redirect uses the
        // posted projectId.
        return RedirectToPage(new { id = projectId });
    }

    public async Task<IActionResult> OnPostTogglePositionOptionalAsync([FromForm] Guid entryId, [FromForm] Guid projectId)
    {
        var entry = _repository.GetTimeEntryById(entryId);
        if (entry is null) return BadRequest();
        // UpdateTimeEntryAsync receives a full item, so every field is copied over and only
        // Optional is inverted.
        await _repository.UpdateTimeEntryAsync(new TimeEntryItem
        {
            Id = entry.Id,
            ProjectId = entry.ProjectId,
            CustomerId = entry.CustomerId,
            CreatedTimestamp = entry.CreatedTimestamp,
            RecordedTimestamp = entry.RecordedTimestamp,
            Billed = entry.Billed,
            ArticleId = entry.ArticleId,
            Text = entry.Text,
            ExtraInfo = entry.ExtraInfo,
            Type = entry.Type,
            ResourceType = entry.ResourceType,
            NetPrice = entry.NetPrice,
            GrossPrice = entry.GrossPrice,
            Duration = entry.Duration,
            Count = entry.Count,
            VatRate = entry.VatRate,
            Optional = !entry.Optional
        });
        return RedirectToPage(new { id = projectId });
    }

    /// <summary>
    /// One row of the JSON body sent to OnPostUpdateExtraItemsAsync; EntryId selects the entry to
    /// overwrite.
    /// </summary>
    public class UpdateExtraItemDto
    {
        public Guid EntryId { get; set; }
        public string Text { get; set; } = "";
        public decimal NetPrice { get; set; }
        public decimal VatRate { get; set; }
        public bool Optional { get; set; }
    }

    /// <summary>
    /// Items come from the JSON request body. Each one is looked up by EntryId among the entries of
    /// every project.
    /// </summary>
    public async Task<IActionResult> OnPostUpdateExtraItemsAsync([FromQuery] Guid projectId, [FromBody] List<UpdateExtraItemDto> items)
    {
        var data = _repository.GetData();

        foreach (var dto in items)
        {
            // Flattens all projects' entries for each item, so the cost grows with items times
            // total entries.
            var entry = data.Projects.SelectMany(x => x.Entries).FirstOrDefault(e => e.Id == dto.EntryId);
            // Ids with no matching entry are skipped without error.
            if (entry is null) continue;

            entry.Text = (dto.Text ?? "").Trim();
            // Math.Round uses banker's rounding by default. Gross is computed from the unrounded
            // input: net 10.004 at 19 % stores NetPrice 10.00 and GrossPrice round(11.90476) =
            // 11.90.
            entry.NetPrice = Math.Round(dto.NetPrice, 2);
            entry.GrossPrice = Math.Round(dto.NetPrice * (1 + dto.VatRate / 100m), 2);
            entry.VatRate = dto.VatRate;
            entry.Optional = dto.Optional;
        }

        // All item changes are written with one SaveAsync after the loop.
        await _repository.SaveAsync(data);
        // Returns a bare 200 rather than a redirect, since the caller is script code posting JSON.
        return new OkResult();
    }

    /// <summary>
    /// JSON body for reordering. Ids carry the entry GUIDs as strings in their new order.
    /// </summary>
    public class ReorderPositionsDto
    {
        public string ProjectId { get; set; } = "";
        public List<string> Ids { get; set; } = new();
    }

    public async Task<IActionResult> OnPostReorderPositionsAsync([FromBody] ReorderPositionsDto? payload)
    {
        // A missing body or blank project id returns 400.
        if (payload is null || string.IsNullOrWhiteSpace(payload.ProjectId)) return new BadRequestResult();
        // Ids that fail to parse are dropped; the parsed ones keep their posted order.
        var orderedIds = payload.Ids.Select(x => Guid.TryParse(x, out var id) ? id : (Guid?)null).Where(x => x.HasValue).Select(x => x!.Value).ToList();
        // ProjectId must be a GUID string, because Guid.Parse throws FormatException otherwise.
        await _repository.ReorderTimeEntriesAsync(Guid.Parse(payload.ProjectId), orderedIds);
        return new OkResult();
    }

    public async Task<IActionResult> OnPostDeletePositionAsync(Guid entryId, Guid projectId)
    {
        await _repository.DeleteTimeEntryAsync(entryId);
        return RedirectToPage(new { id = projectId });
    }

    /// <summary>
    /// Creates an article when id is null or unknown; otherwise updates the article with that id.
    /// </summary>
    public async Task<IActionResult> OnPostSaveArticleAsync(
        [FromForm] Guid? id,
        string description,
        string? longDescription,
        decimal? netPrice,
        decimal? grossPrice,
        string? type,
        decimal? vatRate,
        string? unit,
        string? actionPrices,
        string? isMaster)
    {
        // A blank name becomes "Neuer Artikel", and a blank master flag becomes "false" before it
        // is parsed.
        description = string.IsNullOrWhiteSpace(description) ? "Neuer Artikel" : description.Trim();
        unit = string.IsNullOrWhiteSpace(unit) ? "" : unit.Trim();
        isMaster = string.IsNullOrWhiteSpace(isMaster) ? "false" : isMaster.Trim();
        // Net falls back to the posted gross and then to 0, just as it does for positions.
        var resolvedNetPrice = netPrice ?? grossPrice ?? 0;
        // The posted JSON text of action prices is handed to PriceLocalService as is.
        var actionPricesDto = ValteTix.Services.PriceLocalService.ParsePricesFromJson(actionPrices);
        var item = new ArticleItem
        {
            Id = id ?? Guid.NewGuid(),
            Number = _repository.GetData().Articles.FirstOrDefault(x => x.Id == id)?.Number ?? new Random().Next(100000, 999999).ToString(),
            Name = description.Trim(),
            Description = longDescription?.Trim() ?? "",
            PositionType = string.IsNullOrWhiteSpace(type) ? "Material" : type.Trim(),
            NetPrice = resolvedNetPrice,
            GrossPrice = grossPrice ?? resolvedNetPrice * (1 + (vatRate ?? 0) / 100),
            VatRate = vatRate ?? 0,
            Unit = unit,
            PriceLocals = actionPricesDto,
            IsMaster = ValteTix.Services.PriceLocalService.ParseIsMaster(isMaster)
        };
        await _repository.UpsertArticleAsync(item);
        // projectId is not a bound parameter, so it is read from the raw form. When it is absent,
        // Guid.Empty is used, which OnGet turns into a redirect to the project list.
        var projectIdForRedirect = Request.Form.TryGetValue("projectId", out var postedProjectId)
            ? postedProjectId.ToString()
            : Guid.Empty.ToString();
        return RedirectToPage(new { id = projectIdForRedirect });
    }

    public async Task<IActionResult> OnPostDeleteArticleAsync(Guid id, Guid projectId)
    {
        await _repository.DeleteArticleAsync(id);
        // After deletion the user returns to the project the form named.
        return RedirectToPage(new { id = projectId });
    }

    public IActionResult OnPostDownloadArticlePdf(Guid id)
    {
        var data = _repository.GetData();
        var article = data.Articles.FirstOrDefault(x => x.Id == id);
        // An unknown article redirects with an empty id, which OnGet sends on to the project list.
        if (article is null)
        {
            return RedirectToPage(new { id = Guid.Empty });
        }

        // The placeholder customer and project exist only in memory. They give the order-PDF
        // layout a header, with the article's name and number standing in for the project's.
        var customer = new CustomerItem
        {
            Name = "Artikelmuster",
            Street = "",
            Zip = "",
            City = ""
        };

        var project = new ProjectItem
        {
            Name = article.Name,
            ProjectNumber = article.Number
        };

        var pdfBytes = _pdfService.CreateOrderPdf(data, customer, project, new[] { article });
        // Slashes and backslashes in the article number become dashes so they cannot act as path
        // separators in the download name.
        var safeFileName = $"Artikel_{article.Number}.pdf".Replace("/", "-").Replace("\\", "-");
        return File(pdfBytes, "application/pdf", safeFileName);
    }

    /// <summary>
    /// The order and the delivery-note downloads share ProjectPdf and differ only in the type label
    /// passed to the PDF service.
    /// </summary>
    public IActionResult OnGetOrderPdf(Guid id) => ProjectPdf(id, "Auftrag");

    public IActionResult OnGetDeliveryPdf(Guid id) => ProjectPdf(id, "Lieferschein");

    /// <summary>
    /// Builds the PDF for an existing project or returns 404. The customer may be null when the
    /// project has none.
    /// </summary>
    private IActionResult ProjectPdf(Guid id, string type)
    {
        var data = _repository.GetData();
        var project = data.Projects.FirstOrDefault(x => x.Id == id);
        if (project is null) return NotFound();
        try
        {
            var pdf = _pdfService.CreateOrderPdf(data, data.Customers.FirstOrDefault(x => x.Id == project.CustomerId), project, type);
            return File(pdf, "application/pdf", $"{type}_{project.ProjectNumber}.pdf");
        }
        catch (InvalidOperationException exception)
        {
            // TempData survives the redirect, so the PDF service's InvalidOperationException
            // message appears on the reloaded page. Other exception types are not caught.
            TempData["Error"] = exception.Message;
            return RedirectToPage(new { id });
        }
    }

    /// <summary>
    /// Only kind "delivery" sends the delivery note; any other value, including null, sends the
    /// order.
    /// </summary>
    public Task<IActionResult> OnPostSendMailAsync(Guid id, string? kind)
        => SendProjectMailAsync(id, kind == "delivery" ? ["Lieferschein"] : ["Auftrag"]);

    /// <summary>
    /// Sends order and delivery note together in one mail.
    /// </summary>
    public Task<IActionResult> OnPostSendMailWithDeliveryAsync(Guid id)
        => SendProjectMailAsync(id, ["Auftrag", "Lieferschein"]);

    /// <summary>Mails the project's order and/or delivery note as PDF to the customer.</summary>
    private async Task<IActionResult> SendProjectMailAsync(Guid id, string[] types)
    {
        var data = _repository.GetData();
        var project = data.Projects.FirstOrDefault(x => x.Id == id);
        if (project is null) return NotFound();
        var customer = data.Customers.FirstOrDefault(x => x.Id == project.CustomerId);
        try
        {
            // Every PDF is built before sending. An InvalidOperationException while building any
            // one of them skips the mail entirely and is reported as an error.
            var attachments = types.Select(type => new EmailAttachment($"{type}_{project.ProjectNumber}.pdf", "application/pdf", _pdfService.CreateOrderPdf(data, customer, project, type))).ToList();
            // A missing customer or email gives an empty recipient, and SmtpService's result
            // decides the outcome. Types are joined with " und ", so the subject reads "Auftrag
            // und Lieferschein" plus number and name; Trim removes the trailing space when the
            // name is empty.
            var result = await _smtpService.SendAsync(new EmailSendRequest(
                customer?.Email ?? "",
                $"{string.Join(" und ", types)} {project.ProjectNumber} {project.Name}".Trim(),
                $"Guten Tag,\n\nanbei erhalten Sie {string.Join(" und ", types)} zum Projekt {project.Name}.\n\nMit freundlichen Grüßen\n{data.Company.Name}",
                "Projekt", EvtetecStore.CurrentEmployeeId(data, Request), HttpContext.Connection.RemoteIpAddress?.ToString() ?? "",
                Attachments: attachments));
            // The SMTP result message goes under "Message" on success and under "Error" otherwise.
            TempData[result.Success ? "Message" : "Error"] = result.Message;
        }
        catch (InvalidOperationException exception)
        {
            TempData["Error"] = exception.Message;
        }
        return RedirectToPage(new { id });
    }

    /// <summary>"Rechnung erstellen": the order invoice as a document of the program, with its XRechnung XML when e-invoices are on.</summary>
    public async Task<IActionResult> OnPostCreateOrderInvoiceAsync(Guid projectId)
    {
        var data = _repository.GetData();
        var employeeId = EvtetecStore.CurrentEmployeeId(data, Request);
        // The repository creates the invoice for the current tenant and employee; a null result
        // returns 404.
        var invoice = _repository.CreateProjectInvoice(projectId, EvtetecStore.CurrentTenantId(data, Request), employeeId);
        if (invoice is null) return NotFound();
        // The XML record is produced only when e-invoicing is enabled; the invoice itself exists
        // either way.
        if (data.TaxCompliance.EInvoiceEnabled)
        {
            var file = _invoiceXmlService.ExportXRechnungXml(invoice.Id, employeeId);
            // Data is fetched again after the export, so the record below is added to and saved
            // with a snapshot taken after the export ran.
            data = _repository.GetData();
            var xml = OrderInvoiceXml(data, projectId);
            xml.DocumentId = invoice.Id;
            xml.FileName = file.FileName;
            // The export bytes are decoded as UTF-8, and a leading U+FEFF byte-order mark is
            // stripped so the stored text starts with the XML itself.
            xml.XmlContent = Encoding.UTF8.GetString(file.Content).TrimStart('\uFEFF');
            await _repository.SaveAsync(data);
        }
        // The success message is set both with and without e-invoicing.
        TempData["Message"] = $"Rechnung {invoice.Number} wurde erstellt.";
        return RedirectToPage(new { id = projectId });
    }

    public async Task<IActionResult> OnPostUpdateOrderInvoiceXmlAsync(Guid projectId, string? fileName, string? xmlContent)
    {
        var data = _repository.GetData();
        // Finds or creates the project's invoice XML record. A blank file name keeps the stored
        // one, and a null content is saved as "".
        var xml = OrderInvoiceXml(data, projectId);
        if (!string.IsNullOrWhiteSpace(fileName)) xml.FileName = fileName.Trim();
        xml.XmlContent = xmlContent ?? "";
        await _repository.SaveAsync(data);
        return RedirectToPage(new { id = projectId });
    }

    private static OrderXInvoice OrderInvoiceXml(AppData data, Guid projectId)
    {
        // Picks the first record for the project whose Type equals "Invoice", ignoring case. If
        // none exists, it appends a new record with only ProjectId set to the in-memory data, so
        // the caller's SaveAsync stores it.
        var xml = data.OrderXInvoices.FirstOrDefault(x => x.ProjectId == projectId && x.Type.Equals("Invoice", StringComparison.OrdinalIgnoreCase));
        if (xml is null) data.OrderXInvoices.Add(xml = new OrderXInvoice { ProjectId = projectId });
        return xml;
    }

    public async Task<IActionResult> OnPostDeleteOrderInvoiceAsync(Guid invoiceId)
    {
        var data = _repository.GetData();
        // Only documents tied to a project can be deleted here; any other id returns 404.
        var invoice = data.Documents.FirstOrDefault(x => x.Id == invoiceId && x.ProjectId != null);
        if (invoice is null) return NotFound();
        data.Documents.Remove(invoice);
        // XML records linked by DocumentId are removed together with the invoice, so none remain
        // pointing at a deleted document.
        data.OrderXInvoices.RemoveAll(x => x.DocumentId == invoiceId);
        await _repository.SaveAsync(data);
        // The removed invoice object is still held, so its ProjectId decides the redirect target.
        return RedirectToPage(new { id = invoice.ProjectId });
    }

    public IActionResult OnPostDownloadInvoicePdf(Guid invoiceId)
    {
        try
        {
            // The repository supplies an archived PDF path for the invoice, and the file's bytes
            // are read from disk and sent under that file name.
            var archived = _repository.EnsureDocumentPdfArchive(invoiceId);
            return File(System.IO.File.ReadAllBytes(archived.FilePath), "application/pdf", Path.GetFileName(archived.FilePath));
        }
        catch (InvalidOperationException exception)
        {
            TempData["Error"] = exception.Message;
            return RedirectToPage();
        }
    }

    public IActionResult OnPostDownloadReceiptPdf(Guid invoiceId)
    {
        var data = _repository.GetData();
        var invoice = data.Documents.FirstOrDefault(x => x.Id == invoiceId);
        if (invoice is null) return NotFound();
        try
        {
            // The receipt is rendered on demand from the document and is not archived; an unknown
            // document returns 404.
            return File(_pdfService.CreateReceiptPdf(data, invoice), "application/pdf", $"Quittung_{invoice.Number}.pdf");
        }
        catch (InvalidOperationException exception)
        {
            TempData["Error"] = exception.Message;
            return RedirectToPage();
        }
    }

    /// <summary>"Rechnung senden": files the invoice as PDF in the document archive.</summary>
    public IActionResult OnPostStoreInvoice(Guid invoiceId)
    {
        try
        {
            // Archives unconditionally and shows the stored path. Failures arrive as
            // InvalidOperationException and are shown as an error.
            var archived = _repository.ArchiveDocumentPdf(invoiceId);
            TempData["Message"] = $"Rechnung wurde abgelegt: {archived.FilePath}";
        }
        catch (InvalidOperationException exception)
        {
            TempData["Error"] = exception.Message;
        }
        return RedirectToPage();
    }

    /// <summary>"Rechnung anhängen": records an incoming e-invoice as cost of the project.</summary>
    public async Task<IActionResult> OnPostSaveIncomingInvoiceXmlAsync(Guid projectId, IFormFile? invoiceXmlFile)
    {
        // A missing or empty upload is ignored, but the page still redirects. Path.GetFileName
        // drops any directory part the browser sent.
        if (invoiceXmlFile is { Length: > 0 })
        {
            // StreamReader reads the upload as text, defaulting to UTF-8 with byte-order-mark
            // detection.
            using var reader = new StreamReader(invoiceXmlFile.OpenReadStream());
            var data = _repository.GetData();
            AddIncomingInvoice(data, projectId, Path.GetFileName(invoiceXmlFile.FileName), await reader.ReadToEndAsync());
            await _repository.SaveAsync(data);
        }
        return RedirectToPage(new { id = projectId });
    }

    /// <summary>Saves the XML of the incoming invoice shown; without one it records the XML as a new incoming invoice.</summary>
    public async Task<IActionResult> OnPostUpdateIncomingInvoiceXmlAsync(Guid projectId, string? fileName, string? xmlContent)
    {
        var data = _repository.GetData();
        // Matches the project's incoming invoice whose Title equals the posted file name. When
        // several match, the one with the highest Number wins.
        var invoice = data.IncomingInvoices.Where(x => x.ProjectId == projectId).OrderByDescending(x => x.Number).FirstOrDefault(x => x.Title == (fileName ?? ""));
        if (invoice is not null) invoice.XmlContent = xmlContent ?? "";
        else if (!string.IsNullOrWhiteSpace(xmlContent)) AddIncomingInvoice(data, projectId, "Eingangsrechnung.xml", xmlContent);
        await _repository.SaveAsync(data);
        return RedirectToPage(new { id = projectId });
    }

    public async Task<IActionResult> OnPostRemoveIncomingInvoiceAsync(Guid invoiceId)
    {
        var data = _repository.GetData();
        var invoice = data.IncomingInvoices.FirstOrDefault(x => x.Id == invoiceId);
        if (invoice is null) return NotFound();
        data.IncomingInvoices.Remove(invoice);
        await _repository.SaveAsync(data);
        return RedirectToPage(new { id = invoice.ProjectId });
    }

    /// <summary>
    /// Lets the user override the net amount and VAT rate that were parsed from the XML.
    /// </summary>
    public async Task<IActionResult> OnPostUpdateIncomingInvoiceCostAsync([FromForm] Guid id, decimal net, decimal vatRate)
    {
        var data = _repository.GetData();
        var invoice = data.IncomingInvoices.FirstOrDefault(x => x.Id == id);
        if (invoice is null) return NotFound();
        invoice.Net = net;
        invoice.VatRate = vatRate;
        await _repository.SaveAsync(data);
        return RedirectToPage(new { id = invoice.ProjectId });
    }

    /// <summary>"Kosten zur Zahlung senden": mails the project's incoming invoices with their XML to the company address.</summary>
    public async Task<IActionResult> OnPostSendCostMailAsync(Guid projectId)
    {
        var data = _repository.GetData();
        var project = data.Projects.FirstOrDefault(x => x.Id == projectId);
        if (project is null) return NotFound();
        // Costs are listed by their running number. An empty list still sends a mail, with no
        // lines and a net sum of 0.
        var costs = data.IncomingInvoices.Where(x => x.ProjectId == projectId).OrderBy(x => x.Number).ToList();
        // Each line reads like "#3 file.xml: amount netto, 19 % MwSt."; the format 0.## prints
        // 19.00 as 19 and 7.50 as 7.5.
        var lines = costs.Select(x => $"#{x.Number} {x.Title}: {EvtetecStore.Money(data, x.Net, null)} netto, {x.VatRate:0.##} % MwSt.");
        var result = await _smtpService.SendAsync(new EmailSendRequest(
            data.Company.Email,
            $"Kosten Projekt-Nr. {project.ProjectNumber}",
            $"Kosten zur Zahlung, Projekt-Nr. {project.ProjectNumber} {project.Name}:\n\n{string.Join("\n", lines)}\n\nSumme netto: {EvtetecStore.Money(data, costs.Sum(x => x.Net), null)}",
            "Kosten", EvtetecStore.CurrentEmployeeId(data, Request), HttpContext.Connection.RemoteIpAddress?.ToString() ?? "",
            Attachments: costs.Where(x => x.XmlContent.Length > 0).Select(x => new EmailAttachment(x.FileName, "application/xml", Encoding.UTF8.GetBytes(x.XmlContent))).ToList()));
        TempData[result.Success ? "Message" : "Error"] = result.Message;
        return RedirectToPage(new { id = projectId });
    }

    private static void AddIncomingInvoice(AppData data, Guid projectId, string fileName, string xml)
    {
        // Net and VAT rate are read from the XML once, when the invoice is added; later XML edits
        // do not update them.
        var (net, vatRate) = ReadInvoiceNet(xml);
        data.IncomingInvoices.Add(new IncomingInvoice
        {
            ProjectId = projectId,
            Number = data.IncomingInvoices.Select(x => x.Number).DefaultIfEmpty(0).Max() + 1,
            Title = fileName,
            FileName = fileName,
            XmlContent = xml,
            Net = net,
            VatRate = vatRate
        });
    }

    /// <summary>The net total and the first VAT rate of an e-invoice (UBL or CII); 0 where the XML gives none.</summary>
    private static (decimal Net, decimal VatRate) ReadInvoiceNet(string xml)
    {
        try
        {
            // Elements are matched by local name only, so namespace prefixes in UBL or CII do not
            // matter. Document order decides ties.
            var elements = XDocument.Parse(xml).Descendants().ToList();
            // Totals are the children of UBL's LegalMonetaryTotal or CII's
            // SpecifiedTradeSettlementHeaderMonetarySummation.
            var totals = elements.Where(x => x.Parent?.Name.LocalName is "LegalMonetaryTotal" or "SpecifiedTradeSettlementHeaderMonetarySummation").ToList();
            // The tax-exclusive total (UBL TaxExclusiveAmount, CII TaxBasisTotalAmount) is
            // preferred. The sum of line amounts (LineExtensionAmount, LineTotalAmount) is used
            // when the document has no tax-exclusive total.
            var net = totals.FirstOrDefault(x => x.Name.LocalName is "TaxExclusiveAmount" or "TaxBasisTotalAmount")
                ?? totals.FirstOrDefault(x => x.Name.LocalName is "LineExtensionAmount" or "LineTotalAmount");
            // The rate is the first Percent or RateApplicablePercent anywhere in the document.
            // That can be a line's rate rather than a summary rate.
            var rate = elements.FirstOrDefault(x => x.Name.LocalName is "Percent" or "RateApplicablePercent");
            return (ParseXmlDecimal(net?.Value), ParseXmlDecimal(rate?.Value));
        }
        catch (XmlException)
        {
            // XDocument.Parse throws XmlException on malformed or empty text, and such input is
            // recorded with net 0 and rate 0.
            return (0m, 0m);
        }
    }

    /// <summary>
    /// Parses with the invariant culture, so "1234.50" gives 1234.50. Null or unparseable text
    /// gives 0.
    /// </summary>
    private static decimal ParseXmlDecimal(string? value)
        => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;

    /// <summary>
    /// Null, blank or malformed text gives null instead of an exception.
    /// </summary>
    private static Guid? ParseGuidOrNull(string? value)
    {
        return Guid.TryParse(value, out var parsed) ? parsed : null;
    }
}
