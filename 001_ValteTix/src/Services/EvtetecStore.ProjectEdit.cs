using System.Globalization;
using ValteTix.Models;

namespace ValteTix.Services;

/// <summary>
/// Projects, their positions (Project.Entries) and articles as /ProjectEdit reads and changes them
/// (the page names the store AppRepository).
/// </summary>
public sealed partial class EvtetecStore
{
    public EvtetecData GetData() => Load();

    public Task SaveAsync(EvtetecData data)
    {
        Save(data);
        return Task.CompletedTask;
    }

    public Project? GetProjectById(Guid id) => Load().Projects.FirstOrDefault(x => x.Id == id);

    /// <summary>
    /// The next project number: P, the year and a running counter, e.g. P-2026-0003.
    /// </summary>
    public string GetNextProjectNumber()
    {
        var prefix = "P-" + DateTime.Today.Year + "-";
        var last = Load().Projects
            .Where(x => x.ProjectNumber.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(x => int.TryParse(x.ProjectNumber[prefix.Length..], out var n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max();
        return prefix + (last + 1).ToString("0000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Adds the project or replaces the stored one; the stored project keeps its positions.
    /// </summary>
    public Task UpsertProjectAsync(Project project)
    {
        var data = Load();
        var index = data.Projects.FindIndex(x => x.Id == project.Id);
        if (index < 0)
        {
            data.Projects.Add(project);
        }
        else
        {
            project.Entries = data.Projects[index].Entries;
            project.CustomerName = data.Projects[index].CustomerName;
            data.Projects[index] = project;
        }
        Save(data);
        return Task.CompletedTask;
    }

    public Task DeleteProjectAsync(Guid id)
    {
        var data = Load();
        data.Projects.RemoveAll(x => x.Id == id);
        Save(data);
        return Task.CompletedTask;
    }

    /// <summary>"Auftrag zurückholen": the project is in work again and has no end date.</summary>
    public Task ReopenProjectForEditingAsync(Guid id)
    {
        var data = Load();
        var project = data.Projects.FirstOrDefault(x => x.Id == id);
        if (project is not null)
        {
            project.Status = "in Arbeit";
            project.EndDate = "";
            Save(data);
        }
        return Task.CompletedTask;
    }

    public WorkEntry? GetTimeEntryById(Guid id) => Load().Projects.SelectMany(x => x.Entries).FirstOrDefault(x => x.Id == id);

    /// <summary>Appends the position at the end of its project's positions; without a saved project nothing is added.</summary>
    public Task AddTimeEntryAsync(WorkEntry entry)
    {
        var data = Load();
        var project = data.Projects.FirstOrDefault(x => x.Id == entry.ProjectId);
        if (project is not null)
        {
            entry.SortOrder = project.Entries.Select(x => x.SortOrder + 1).DefaultIfEmpty(0).Max();
            project.Entries.Add(entry);
            Save(data);
        }
        return Task.CompletedTask;
    }

    /// <summary>Replaces the stored position; it keeps its place and its external flag.</summary>
    public Task UpdateTimeEntryAsync(WorkEntry entry)
    {
        var data = Load();
        foreach (var project in data.Projects)
        {
            var index = project.Entries.FindIndex(x => x.Id == entry.Id);
            if (index < 0) continue;
            entry.SortOrder = project.Entries[index].SortOrder;
            entry.IsExternal = project.Entries[index].IsExternal;
            project.Entries[index] = entry;
            Save(data);
            break;
        }
        return Task.CompletedTask;
    }

    /// <summary>The positions take the order of the given ids; positions not named follow after them.</summary>
    public Task ReorderTimeEntriesAsync(Guid projectId, List<Guid> orderedIds)
    {
        var data = Load();
        var project = data.Projects.FirstOrDefault(x => x.Id == projectId);
        if (project is not null)
        {
            var rest = orderedIds.Count;
            foreach (var entry in project.Entries.OrderBy(x => x.SortOrder).ToList())
            {
                var index = orderedIds.IndexOf(entry.Id);
                entry.SortOrder = index >= 0 ? index : rest++;
            }
            Save(data);
        }
        return Task.CompletedTask;
    }

    public Task DeleteTimeEntryAsync(Guid id)
    {
        var data = Load();
        foreach (var project in data.Projects)
            project.Entries.RemoveAll(x => x.Id == id);
        Save(data);
        return Task.CompletedTask;
    }

    public Task UpsertArticleAsync(Article article)
    {
        var data = Load();
        var index = data.Articles.FindIndex(x => x.Id == article.Id);
        if (index < 0) data.Articles.Add(article);
        else data.Articles[index] = article;
        Save(data);
        return Task.CompletedTask;
    }

    public Task DeleteArticleAsync(Guid id)
    {
        var data = Load();
        data.Articles.RemoveAll(x => x.Id == id);
        Save(data);
        return Task.CompletedTask;
    }

    /// <summary>The project's positions that are not optional, in their order, as document positions.</summary>
    public static List<DocumentItem> ProjectDocumentItems(EvtetecData data, Project project)
        => project.Entries.Where(x => !x.Optional).OrderBy(x => x.SortOrder).Select(x => new DocumentItem
        {
            ArticleId = x.ArticleId, ArticleNumber = data.Articles.FirstOrDefault(a => a.Id == x.ArticleId)?.Number ?? "",
            Text = x.Text, ExtraInfo = x.ExtraInfo, Quantity = x.Quantity, Unit = x.ResourceType, NetPrice = x.NetPrice, VatRate = x.VatRate, PositionType = x.Type
        }).ToList();

    /// <summary>
    /// The order invoice of a project: a document "Rechnung" with the next invoice number and the
    /// project's positions, linked to the project by Document.ProjectId. The positions are marked
    /// billed and the project "Abgerechnet". Null when the project is not saved.
    /// </summary>
    public Document? CreateProjectInvoice(Guid projectId, Guid? tenantId, Guid? employeeId)
    {
        var data = Load();
        var project = data.Projects.FirstOrDefault(x => x.Id == projectId);
        if (project is null) return null;
        var today = DateOnly.FromDateTime(DateTime.Today);
        var invoice = new Document
        {
            Type = "Rechnung", Number = NextDocumentNumber(data, "Rechnung", today), Status = "Offen", TenantId = tenantId,
            CustomerId = project.CustomerId ?? Guid.Empty, EmployeeId = employeeId, ProjectId = project.Id, Date = today,
            Items = ProjectDocumentItems(data, project)
        };
        invoice.DueDate = today.AddDays(invoice.PaymentTerms.DueDays);
        data.Documents.Add(invoice);
        foreach (var entry in project.Entries.Where(x => !x.Optional))
            entry.Billed = true;
        project.Status = "Abgerechnet";
        Save(data);
        return invoice;
    }
}
