using System.Text.Json;
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

[Authorize]
public class ProjectEditModel : PageModel
{
    private readonly AppRepository _repository;
    private readonly SmtpService _smtpService;
    private readonly TenantConfigService _tenantConfigService;
    private readonly PdfService _pdfService;
    private readonly OrderXInvoiceXmlService _invoiceXmlService;
    private readonly TimingXmlService _timingXmlService;
    private readonly IWebHostEnvironment _environment;

    public ProjectEditModel(AppRepository repository, SmtpService smtpService, TenantConfigService tenantConfigService, PdfService pdfService, OrderXInvoiceXmlService invoiceXmlService, TimingXmlService timingXmlService, IWebHostEnvironment environment)
    {
        _repository = repository;
        _smtpService = smtpService;
        _tenantConfigService = tenantConfigService;
        _pdfService = pdfService;
        _invoiceXmlService = invoiceXmlService;
        _timingXmlService = timingXmlService;
        _environment = environment;
    }

    public AppData? Data { get; private set; }
    public ProjectItem? Project { get; private set; }
    public CustomerItem? Customer { get; private set; }
    public TimeEntryItem? SelectedEntry { get; private set; }
    public ArticleItem? SelectedArticle { get; private set; }
    public TenantSetupConfig? TenantConfig { get; private set; }

    public IActionResult OnGet()
    {
        return RedirectToPage("Projects");
    }

    public async Task<IActionResult> OnPostSaveProjectAsync(Guid id, [FromForm] string customerId, string name, string? startDate, string status, string? shortdescription, string? description)
    {
        var existing = _repository.GetProjectById(id);
        var customerIdValue = ParseGuidOrNull(customerId);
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
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostDeleteProjectAsync(Guid id)
    {
        await _repository.DeleteProjectAsync(id);
        return RedirectToPage("Projects");
    }

    public async Task<IActionResult> OnPostReopenOrderAsync(Guid id)
    {
        await _repository.ReopenProjectForEditingAsync(id);
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostAddPositionAsync([FromForm] Guid projectId, Guid? id, string? articleId, string text, string? extraInfo, decimal? netPrice, decimal? grossPrice, string? positionType, decimal quantity, string? unit, decimal? vatRate)
    {
        var normalizedPositionType = string.IsNullOrWhiteSpace(positionType) ? "" : positionType.Trim();
        var normalizedUnit = string.IsNullOrWhiteSpace(unit) ? "" : unit.Trim();
        var normalizedVatRate = normalizedPositionType == "Zubehör"
            ? 0m
            : (_repository.GetData().Company.EnableSmallBusinessTax ? 0m : (vatRate ?? 0m));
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
            GrossPrice = grossPrice ?? 0,
            Duration = 0,
            Count = quantity <= 0 ? 1 : quantity,
            VatRate = normalizedVatRate
        });
        return RedirectToPage(new { id = projectId });
    }

    public async Task<IActionResult> OnPostUpdatePositionAsync([FromForm] Guid entryId, [FromForm] Guid projectId, string name, string extraInfo, string? articleId, decimal? netPrice, decimal? grossPrice, string? positionType, decimal quantity, string? unit, decimal? vatRate)
    {
        var entry = _repository.GetTimeEntryById(entryId);
        if (entry is null) return BadRequest();
        var normalizedPositionType = string.IsNullOrWhiteSpace(positionType) ? "" : positionType.Trim();
        var normalizedUnit = string.IsNullOrWhiteSpace(unit) ? entry.ResourceType : unit.Trim();
        var normalizedVatRate = normalizedPositionType == "Zubehör"
            ? 0m
            : (_repository.GetData().Company.EnableSmallBusinessTax ? 0m : (vatRate ?? 0m));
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
        return RedirectToPage(new { id = projectId });
    }

    public async Task<IActionResult> OnPostTogglePositionOptionalAsync([FromForm] Guid entryId, [FromForm] Guid projectId)
    {
        var entry = _repository.GetTimeEntryById(entryId);
        if (entry is null) return BadRequest();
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

    public class UpdateExtraItemDto
    {
        public Guid EntryId { get; set; }
        public string Text { get; set; } = "";
        public decimal NetPrice { get; set; }
        public decimal VatRate { get; set; }
        public bool Optional { get; set; }
    }

    public async Task<IActionResult> OnPostUpdateExtraItemsAsync([FromQuery] Guid projectId, [FromBody] List<UpdateExtraItemDto> items)
    {
        var data = _repository.GetData();

        foreach (var dto in items)
        {
            var entry = data.TimeEntries.FirstOrDefault(e => e.Id == dto.EntryId);
            if (entry is null) continue;

            entry.Text = (dto.Text ?? "").Trim();
            entry.NetPrice = Math.Round(dto.NetPrice, 2);
            entry.GrossPrice = Math.Round(dto.NetPrice * (1 + dto.VatRate / 100m), 2);
            entry.VatRate = dto.VatRate;
            entry.Optional = dto.Optional;
        }

        await _repository.SaveAsync(data);
        return new OkResult();
    }

    public class ReorderPositionsDto
    {
        public string ProjectId { get; set; } = "";
        public List<string> Ids { get; set; } = new();
    }

    public async Task<IActionResult> OnPostReorderPositionsAsync([FromBody] ReorderPositionsDto? payload)
    {
        if (payload is null || string.IsNullOrWhiteSpace(payload.ProjectId)) return new BadRequestResult();
        var orderedIds = payload.Ids.Select(x => Guid.TryParse(x, out var id) ? id : (Guid?)null).Where(x => x.HasValue).Select(x => x!.Value).ToList();
        await _repository.ReorderTimeEntriesAsync(Guid.Parse(payload.ProjectId), orderedIds);
        return new OkResult();
    }

    public async Task<IActionResult> OnPostDeletePositionAsync(Guid entryId, Guid projectId)
    {
        await _repository.DeleteTimeEntryAsync(entryId);
        return RedirectToPage(new { id = projectId });
    }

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
        description = string.IsNullOrWhiteSpace(description) ? "Neuer Artikel" : description.Trim();
        unit = string.IsNullOrWhiteSpace(unit) ? "" : unit.Trim();
        isMaster = string.IsNullOrWhiteSpace(isMaster) ? "false" : isMaster.Trim();
        var resolvedNetPrice = netPrice ?? grossPrice ?? 0;
        var actionPricesDto = ValteTix.Services.PriceLocalService.ParsePricesFromJson(actionPrices);
        var item = new ArticleItem
        {
            Id = id ?? Guid.NewGuid(),
            Number = new Random().Next(100000, 999999).ToString(),
            Description = description.Trim(),
            LongDescription = longDescription?.Trim() ?? "",
            Type = string.IsNullOrWhiteSpace(type) ? "Material" : type.Trim(),
            NetPrice = resolvedNetPrice,
            GrossPrice = grossPrice ?? resolvedNetPrice * (1 + (vatRate ?? 0) / 100),
            VatRate = vatRate ?? 0,
            Unit = unit,
            PriceLocals = actionPricesDto,
            IsMaster = ValteTix.Services.PriceLocalService.ParseIsMaster(isMaster)
        };
        await _repository.UpsertArticleAsync(item);
        var projectIdForRedirect = Request.Form.TryGetValue("projectId", out var projectIdQuery)
            ? projectIdQuery.ToString()
            : Guid.Empty.ToString();
        return RedirectToPage(new { id = projectIdForRedirect });
    }

    public async Task<IActionResult> OnPostDeleteArticleAsync(Guid id, Guid projectId)
    {
        await _repository.DeleteArticleAsync(id);
        return RedirectToPage(new { id = projectId });
    }

    public IActionResult OnPostDownloadArticlePdf(Guid id)
    {
        var data = _repository.GetData();
        var article = data.Articles.FirstOrDefault(x => x.Id == id);
        if (article is null)
        {
            return RedirectToPage(new { id = Guid.Empty });
        }

        var customer = new CustomerItem
        {
            CompanyName = "Artikelmuster",
            LastName = "",
            FirstName = "",
            Street = "",
            ZipCode = "",
            City = ""
        };

        var project = new ProjectItem
        {
            Name = article.Description,
            ProjectNumber = article.Number
        };

        var pdfBytes = _pdfService.CreateOrderPdf(data, customer, project, new[] { article });
        var safeFileName = $"Artikel_{article.Number}.pdf".Replace("/", "-").Replace("\\", "-");
        return File(pdfBytes, "application/pdf", safeFileName);
    }

    private static Guid? ParseGuidOrNull(string? value)
    {
        return Guid.TryParse(value, out var parsed) ? parsed : null;
    }
}
