/*
 * Loads one project case for an edit page, together with its customer, work order, order
 * documents, employee assignments, sales, purchases and workbench state, and saves or restores
 * that project from a posted form. The archive post handler looks up the project and runs the
 * shared form step. It then reruns the GET loader so the returned partial shows the stored result.
 * Any InvalidOperationException is caught, the page is reloaded and the message is shown as a
 * danger alert. Fields are public so the Razor page can read them after either handler.
 */
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

[Authorize]
public partial class ProjectEditModel(AppDb db) : PageModel
{
    public ProjectCase project = new();
    public Customer? customer = null;
    public WorkOrder? order = null;
    public List<Customer> customers = [];
    public List<Employee> employees = [];
    public List<Supplier> suppliers = [];
    public List<Article> articles = [];
    public List<DocumentRecord> orderDocuments = [];
    public List<ProjectAssignment> assignedEmployeeIds = [];
    public List<Sale> projectSales = [];
    public List<Purchase> projectPurchases = [];
    public List<string> projectStatusHints = [];
    public Dictionary<Guid, ProjectWorkbenchService.DocumentDraftState> projectDraftStateById = [];
    public Dictionary<Guid, List<WorkEntryExportGroupState>> projectExportGroupStatesById = [];
    public Dictionary<Guid, List<WorkEntry>> workEntriesById = [];
    public Dictionary<Guid, User> usersById = [];
    public Dictionary<Guid, Project> projectsById = [];
    public Dictionary<Guid, Customer> customersById = [];

    /// <summary>
    /// Project, customer and order are reset first because the post handler calls this method on an
    /// already filled model; an unknown id then renders with no project instead of leftover values.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(Guid id)
    {
        project = null;
        customer = null;
        order = null;

        var requestedProject = AppDbContent.Projects.FirstOrDefault(p => p.Id == id);
        if (requestedProject is null)
            return Page();

        // The migration and freeze check run before any related lists are read, so everything
        // loaded below reflects their effects on this project.
        AppDbContent.MigrateProjectsToCases(project: requestedProject);
        await projectWorkbenchService.EnsureReviewedFreezeAsync(requestedProject, "page-load");
        project = requestedProject;
        customer = AppDbContent.Customers.FirstOrDefault(c => c.Id == project?.CustomerID);
        order = AppDbContent.WorkOrders.FirstOrDefault(w => w.ProjectId == project?.Id);
        customers = AppDbContent.Customers.OrderBy(x => x.Name).ToList();
        employees = AppDbContent.Employees.OrderBy(x => x.Name).ToList();
        suppliers = AppDbContent.Suppliers.OrderBy(x => x.Name).ToList();
        articles = AppDbContent.Articles.OrderBy(x => x.Code).ToList();
        // A project without a work order gets an empty document list instead of a query on a
        // missing order id.
        orderDocuments = order is null
            ? []
            : AppDbContent.Documents.Where(x => x.OrderId == order.Id).OrderBy(x => x.CreatedAt).ToList();
        assignedEmployeeIds = AppDbContent.ProjectAssignments
            .Where(entry => entry.ProjectId == project.Id)
            .OrderBy(entry => entry.CreatedAt)
            .ToList();
        // These lookups use ToDictionary, which throws if two rows share an id; customersById
        // reuses the name-sorted customers list.
        usersById = AppDbContent.Users.ToDictionary(x => x.Id);
        projectsById = AppDbContent.Projects.ToDictionary(x => x.Id);
        customersById = customers.ToDictionary(x => x.Id);
        projectSales = AppDbContent.Sales.Where(x => x.ProjectId == project.Id).OrderByDescending(x => x.CreatedAt).ToList();
        projectPurchases = AppDbContent.Purchases.Where(x => x.ProjectId == project.Id).OrderByDescending(x => x.CreatedAt).ToList();
        projectDraftStateById = projectWorkbenchService.BuildDraftStateMap([project]);
        var currentExportGroups = projectWorkbenchService.GetCurrentExportSnapshotGroups(requestedProject);
        // The export state map holds at most one entry, keyed by this project, and stays empty
        // when the project has no current export snapshot groups.
        projectExportGroupStatesById = currentExportGroups.Count == 0
            ? []
            : new Dictionary<Guid, List<WorkEntryExportGroupState>>
            {
                [project.Id] = projectWorkbenchService.GetExportGroupStates(requestedProject, currentExportGroups, true).ToList()
            };
        workEntriesById = new Dictionary<Guid, List<WorkEntry>>
        {
            [project.Id] = projectWorkbenchService.GetWorkEntries(project.Id)
        };
        projectStatusHints = projectSaleService.GetStatusGuidanceHints(project);
        return Page();
    }

    /// <summary>
    /// With restore set, only DeletedAt is cleared: the editability check and form copying are
    /// skipped, but validation, saving, freeze handling and logging still run.
    /// </summary>
    private async Task ApplyProjectFormAsync(bool restore)
    {
        if (project is null)
            return;

        // This and the other InvalidOperationExceptions here end up as the alert text in
        // OnPostArchiveAsync.
        if (!PermissionAuthorization.CanAccessCompanyArea(currentUser, project.TenantId))
            throw new InvalidOperationException("Für dieses Projekt kann der aktuelle Mandant nicht ausgeführt werden.");
        if (restore)
            project.DeletedAt = null;
        else
        {
            projectWorkbenchService.EnsureProjectIsEditable(project, "ProjectEdit.ProjectForm");
            project.Title = Request.Form["title"].ToString();
            project.Status = Request.Form["status"].ToString();
            project.OfferNumber = Request.Form["offerNumber"].ToString();
            project.OrderNumber = Request.Form["orderNumber"].ToString();
            var newDueAt = AppDbContent.QuantityFromGermanString(Request.Form["dueAt"].ToString());
            var newSiteAssessmentAt = AppDbContent.QuantityFromGermanString(Request.Form["siteAssessmentAt"].ToString());
            var newRevisionAt = AppDbContent.QuantityFromGermanString(Request.Form["revisionAt"].ToString());
            // The old values are compared before being overwritten; if, say, only the revision
            // value changes, this is true and the fault acknowledgements are cleared after the
            // assignments are rewritten.
            var faultRelevantProjectScheduleChanged =
                project.DueAt != newDueAt ||
                project.SiteAssessmentAt != newSiteAssessmentAt ||
                project.RevisionAt != newRevisionAt;
            project.DueAt = newDueAt;
            project.SiteAssessmentAt = newSiteAssessmentAt;
            project.RevisionAt = newRevisionAt;
            project.BillableWorkType = Request.Form["billableWorkType"].ToString();
            // This local list shadows the field of the same name. Entries that are not GUIDs are
            // dropped and repeats collapse, so posting one valid id twice plus "x" yields a single
            // assignment.
            var assignedEmployeeIds = Request.Form["assigneeEmployeeIds"]
                .Select(entry => Guid.TryParse(entry, out var guid) ? guid : (Guid?)null)
                .Where(entry => entry.HasValue)
                .Select(entry => entry!.Value)
                .Distinct()
                .ToList();
            // Assignments are replaced wholesale, so posting no assignee ids removes every
            // assignment of the project. An id with no matching employee still gets an assignment,
            // named with the fixed fallback text.
            AppDbContent.RemoveWhere<ProjectAssignment>(x => x.ProjectId == project.Id);
            foreach (var employeeId in assignedEmployeeIds)
            {
                AppDbContent.Insert(new ProjectAssignment
                {
                    Name = AppDbContent.Employees.FirstOrDefault(x => x.Id == employeeId)?.Name ?? "Mitarbeitendenzuweisung",
                    ProjectId = project.Id,
                    EmployeeId = employeeId
                });
            }
            if (faultRelevantProjectScheduleChanged)
                AppDbContent.ClearProjectFaultAcknowledgements(project.Id);
        }

        // Validation runs for both restore and normal saves; only its first error is reported.
        var projectValidationResult = AppDbContent.ValidateProject(project);
        if (!projectValidationResult.IsValid)
            throw new InvalidOperationException(projectValidationResult.FirstError ?? "Projekt kann nicht gespeichert werden.");

        AppDbContent.Save(project);
        // Case year and sequence are read back after Save and set on the in-memory project, which
        // the log label below uses.
        project.CaseYear = AppDbContent.GetProjectCaseYear(project);
        project.CaseSequence = AppDbContent.GetProjectCaseSequence(project);
        // File cleanup runs only when the status string is exactly "Gelöscht".
        if (project.Status == "Gelöscht")
            await documentArchiveFileService.CleanupProjectFilesAsync(db, project.Id);
        await projectWorkbenchService.EnsureReviewedFreezeAfterProjectStateAsync(project, CurrentUserId, restore ? "ProjectEdit.ProjectRestore" : "ProjectEdit.ProjectSave");
        AppDbContent.LogEvent("Projekt", $"{AppDbContent.GetProjectCaseLabel(project)} wurde aktualisiert.");
    }

    public async Task<IActionResult> OnPostArchiveAsync(Guid id)
    {
        try
        {
            project = AppDbContent.Projects.FirstOrDefault(p => p.Id == id) ?? throw new InvalidOperationException("Projekt wurde nicht gefunden.");
            // Restore mode applies only when the posted "deleted" value is literally "false"; a
            // missing or other value runs the full form save.
            await ApplyProjectFormAsync(Request.Form["deleted"] == "false");
            // The page data is reloaded from the store so the partial shows the saved state and
            // refreshed related lists.
            await OnGetAsync(project.Id);
            return Partial("Pages/ProjectEdit", this);
        }
        catch (InvalidOperationException ex)
        {
            // The reload uses the route id, so if the lookup itself failed the partial renders
            // without a project alongside the alert.
            await OnGetAsync(id);
            WriteAlert("danger", ex.Message, "Projekt");
            return Partial("Pages/ProjectEdit", this);
        }
    }
}
