/*
 * Supports a signed-in page for editing one project. The project comes from the "id" route value,
 * and the customer, suppliers, sibling projects and work entries are filtered from the store's
 * current data by that project's tenant or id. Getters cache nothing: each access re-reads the
 * project, and Entries re-queries on every use, including through VisibleWorkEntries and
 * SelectedEntry. If the id is missing or not a Guid, Project is null and those lists are empty.
 */
using ValteTix.Models;
using ValteTix.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

[Authorize]
public partial class ProjectEditModel : PageModel
{
    private readonly EvtetecStore _store;

    public ProjectEditModel(EvtetecStore store)
    {
        _store = store;
    }

    public BusinessProject? Project => this.Request.RouteValues.TryGetValue("id", out var routeValue) && routeValue is string routeId && Guid.TryParse(routeId, out var id) ? this._store.GetProject(id) : null;

    public BareiFile Data => this._store.Current;

    public Employee? CurrentEmployee => this._store.CurrentEmployee(this.Data, this.UserEmail);

    public Tenant CurrentTenant => this._store.GetTenant(this.Project?.TenantId);

    /// <summary>
    /// When no customer matches, a placeholder customer is used, so an existing project always
    /// yields exactly one entry.
    /// </summary>
    public List<Customer> Customers => this.Project == null ? [] : [this.Data.Customers.FirstOrDefault(x => x.Id == this.Project.CustomerId) ?? new Customer { Company = "Kunde" }];

    public List<Catalogitem> Catalogitems => this.Data.Catalogitems.Where(x => x.TenantId == this.Project?.TenantId && x.Active).Where(this._store.IsItemAssignable).ToList();

    public IEnumerable<ValteTix.Models.Supplier> ProjectSuppliers => this.Project == null ? [] : this.Data.Suppliers.Where(x => x.TenantId == this.Project.TenantId && x.Active);

    public IEnumerable<BusinessProject> AvailableProjects => this.Project == null ? [] : [.. this.Data.Projects.Where(x => x.TenantId == this.Project.TenantId)];

    /// <summary>
    /// Non-admins with a matching employee see only entries assigned to them. Admins, and users
    /// without an employee record, see every entry.
    /// </summary>
    public List<WorkEntry> VisibleWorkEntries => !this._store.IsAdminUser(this.Data, this.UserEmail) && this.CurrentEmployee is Employee employee ? this.Entries.Where(x => x.AssignedEmployeeId == employee.Id).ToList() : this.Entries;

    public List<WorkEntry> Entries
    {
        get
        {
            var project = this.Project;
            if (project == null)
            {
                return [];
            }
            var entries = this.Data.WorkEntries.Where(x => x.ProjectId == project.Id).OrderByDescending(x => x.CreatedAt).ToList();
            this._store.HydrateWorkEntriesForProject(this.Data, project.Id);
            foreach (var entry in entries)
            {
                // Items must also have WorkEntry as their parent type, while used materials match
                // on parent id alone.
                entry.Items = [.. this.Data.DocumentItems.Where(x => x.ParentId == entry.Id && x.ParentType == DocumentParentType.WorkEntry)];
                entry.UsedMaterials = [.. this.Data.UsedMaterials.Where(x => x.ParentId == entry.Id)];
            }
            return entries;
        }
    }

    [BindProperty(SupportsGet = true)]
    public string? EntryId { get; set; }

    /// <summary>
    /// An id that is invalid or not among this project's entries yields null.
    /// </summary>
    public WorkEntry? SelectedEntry => !string.IsNullOrWhiteSpace(EntryId) && Guid.TryParse(EntryId, out var id)
            ? Entries.FirstOrDefault(x => x.Id == id)
            : null;

    public string JsEntry(Guid entryId)
    {
        // The entryId query value is bound back into EntryId. With no project, the id segment is
        // empty.
        return $"/ProjectEdit/{this.Project?.Id}?entryId={entryId}";
    }
}
