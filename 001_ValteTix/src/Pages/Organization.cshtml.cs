/*
 * Builds a read-only view of one tenant's organisation data for a page with four bulk-edit tabs:
 * articles, customers, suppliers and overdue invoices. OnGet loads a snapshot from the store and
 * resolves the current tenant and employee from the request. It then reads each tab's filter, sort
 * and selection values from the query string and fills capped row lists. Selection counts are
 * taken only over the rows that survive filtering and capping. Finally it stores the snapshot in
 * data and calls Seed.
 */
using ValteTix.Models;
using ValteTix.Services;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ValteTix.Pages;

public sealed partial class OrganizationModel(EvtetecStore store) : PageModel
{
    /// <summary>
    /// Exposes the primary-constructor parameter under a property name so the rest of the class
    /// uses one access point.
    /// </summary>
    private EvtetecStore Store => store;

    /// <summary>
    /// Stays null until OnGet runs; every other list and flag here is filled from this snapshot.
    /// </summary>
    public EvtetecData? Data { get; private set; }
    public List<Tenant> TransferTenants { get; private set; } = [];
    public List<Article> ArticleRows { get; private set; } = [];
    public List<string> ArticleCategoryValues { get; private set; } = [];
    public List<string> ArticleSupplierValues { get; private set; } = [];
    public Guid? ActiveTenantId { get; private set; }
    public string TenantName { get; private set; } = "";
    public bool CanRunBulkChanges { get; private set; }
    /// <summary>
    /// Defaults to "articles"; OnGet replaces it with the requested tab or falls back to this
    /// value.
    /// </summary>
    public string ActiveBulkArea { get; private set; } = "articles";
    public Guid? TenantFilter { get; private set; }
    public string Q { get; private set; } = "";
    public string CategoryFilter { get; private set; } = "";
    public string SupplierFilter { get; private set; } = "";
    public bool ShowArchived { get; private set; }
    public string ArticleSort { get; private set; } = "number";
    public bool ArticleDesc { get; private set; }
    public HashSet<Guid> SelectedIds { get; private set; } = [];
    public int SelectedArticleCount { get; private set; }
    public List<Customer> CustomerRows { get; private set; } = [];
    public string CustomerQ { get; private set; } = "";
    public string CustomerCity { get; private set; } = "";
    public bool ShowArchivedCustomers { get; private set; }
    public string CustomerSort { get; private set; } = "name";
    public bool CustomerDesc { get; private set; }
    public HashSet<Guid> SelectedCustomerIds { get; private set; } = [];
    public int SelectedCustomerCount { get; private set; }
    public List<Supplier> SupplierRows { get; private set; } = [];
    public string SupplierQ { get; private set; } = "";
    public string SupplierCity { get; private set; } = "";
    public HashSet<Guid> SelectedSupplierIds { get; private set; } = [];
    public int SelectedSupplierCount { get; private set; }
    public List<OverdueInvoiceRow> DocumentRows { get; private set; } = [];
    public string DocumentQ { get; private set; } = "";
    public HashSet<Guid> SelectedDocumentIds { get; private set; } = [];
    public int SelectedDocumentCount { get; private set; }
    public BatchRun? ActiveBatchRun { get; private set; }
    public DateOnly Today { get; private set; }

    public void OnGet()
    {
        ViewData["Title"] = "Organisation";
        Data = Store.Load();
        ActiveTenantId = EvtetecStore.CurrentTenantId(Data, Request);
        var activeEmployeeId = EvtetecStore.CurrentEmployeeId(Data, Request);
        TenantName = EvtetecStore.CurrentTenantName(Data, Request);
        // Offers only tenants without an owner employee as transfer targets. The Id string breaks
        // ties, so tenants with the same name keep a fixed order between requests.
        TransferTenants = Data.Tenants.Where(tenant => tenant.OwnerEmployeeId is null).OrderBy(tenant => tenant.Name).ThenBy(tenant => tenant.Id.ToString()).ToList();
        ActiveBulkArea = Request.Query["tab"].ToString().Trim().ToLowerInvariant();
        // An unknown or missing tab falls back to articles. For example, "?tab= Customers " trims
        // and lowercases to "customers" and is kept, while "?tab=orders" becomes "articles".
        if (ActiveBulkArea is not ("articles" or "customers" or "suppliers" or "documents")) ActiveBulkArea = "articles";
        CanRunBulkChanges = CanRunBulkDataChanges(Data, activeEmployeeId, User);
        // The active tenant scopes every tab; a null value turns off the tenant check in the
        // supplier-name query below.
        TenantFilter = ActiveTenantId;

        Q = Request.Query["q"].ToString().Trim();
        CategoryFilter = Request.Query["category"].ToString().Trim();
        SupplierFilter = Request.Query["supplier"].ToString().Trim();
        // Only the exact text "1" shows archived items, so "true" or "yes" leave them hidden.
        ShowArchived = Request.Query["archived"].ToString() == "1";
        ArticleSort = NormalizeSort(Request.Query["sort"].ToString(), "number", "number", "name", "category", "supplier", "net", "gross", "vat");
        // Any value other than "desc", in any letter case, sorts ascending.
        ArticleDesc = Request.Query["dir"].ToString().Equals("desc", StringComparison.OrdinalIgnoreCase);
        var categories = ArticleCategories(Data.Articles).ToList();
        // Merges the names of the tenant's suppliers with the supplier names found on articles.
        // Names are trimmed, blanks are dropped and duplicates are removed without regard to case,
        // so "Acme" and "acme " become one entry before sorting.
        var suppliers = Data.Suppliers.Where(supplier => TenantFilter is null || supplier.TenantId == TenantFilter).Select(supplier => supplier.Name).Concat(Data.Articles.SelectMany(ArticleSupplierNames)).Select(name => name.Trim()).Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name).ToList();
        ArticleCategoryValues = categories;
        ArticleSupplierValues = suppliers;
        // The cap applies after sorting, so the page shows the first 500 rows in the chosen order.
        ArticleRows = SortArticles(FilterArticles(Data.Articles, TenantFilter, Q, CategoryFilter, SupplierFilter, ShowArchived), ArticleSort, ArticleDesc).Take(500).ToList();
        // Parses a comma-separated id list. An entry that is not a valid GUID maps to Guid.Empty
        // and is then removed, and repeated ids collapse in the set. For example, "x, ,id1,id1"
        // yields just {id1}.
        SelectedIds = Request.Query["selectedIds"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(value => Guid.TryParse(value, out var id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToHashSet();
        // Counts only selected ids that are among the visible rows. Ids that were filtered out or
        // fall past the cap do not count.
        SelectedArticleCount = ArticleRows.Count(article => SelectedIds.Contains(article.Id));

        CustomerQ = Request.Query["customerQ"].ToString().Trim();
        CustomerCity = Request.Query["customerCity"].ToString().Trim();
        ShowArchivedCustomers = Request.Query["customerArchived"].ToString() == "1";
        CustomerSort = NormalizeSort(Request.Query["customerSort"].ToString(), "name", "number", "name", "city", "contact", "status");
        CustomerDesc = Request.Query["customerDir"].ToString().Equals("desc", StringComparison.OrdinalIgnoreCase);
        CustomerRows = SortCustomers(FilterCustomers(Data.Customers, TenantFilter, CustomerQ, CustomerCity, ShowArchivedCustomers), CustomerSort, CustomerDesc).Take(300).ToList();
        SelectedCustomerIds = Request.Query["selectedCustomerIds"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(value => Guid.TryParse(value, out var id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToHashSet();
        SelectedCustomerCount = CustomerRows.Count(customer => SelectedCustomerIds.Contains(customer.Id));

        SupplierQ = Request.Query["supplierQ"].ToString().Trim();
        SupplierCity = Request.Query["supplierCity"].ToString().Trim();
        // Suppliers have no user-chosen sort; they always list by number, then by name.
        SupplierRows = FilterSuppliers(Data.Suppliers, TenantFilter, SupplierQ, SupplierCity).OrderBy(supplier => supplier.Number).ThenBy(supplier => supplier.Name).Take(300).ToList();
        SelectedSupplierIds = Request.Query["selectedSupplierIds"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(value => Guid.TryParse(value, out var id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToHashSet();
        SelectedSupplierCount = SupplierRows.Count(supplier => SelectedSupplierIds.Contains(supplier.Id));

        DocumentQ = Request.Query["documentQ"].ToString().Trim();
        // Captures the server's local date once, so the overdue filter and the page use the same
        // "today".
        Today = DateOnly.FromDateTime(DateTime.Today);
        // Shows the oldest due dates first; the overdue day count orders rows that share a due
        // date.
        DocumentRows = FilterOverdueInvoices(Data, TenantFilter, DocumentQ, Today).OrderBy(row => row.DueAt).ThenBy(row => row.OverdueDays).Take(300).ToList();
        SelectedDocumentIds = Request.Query["selectedDocumentIds"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(value => Guid.TryParse(value, out var id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToHashSet();
        // Matches the selection against the invoice document's id, not against the row itself.
        SelectedDocumentCount = DocumentRows.Count(row => SelectedDocumentIds.Contains(row.Document.Id));
        var batchIdText = Request.Query["batchId"].ToString();
        // A batchId that is missing, does not parse as a GUID, or is not found leaves no active
        // batch.
        ActiveBatchRun = Guid.TryParse(batchIdText, out var parsedBatchId) ? Data.BatchRuns.FirstOrDefault(batch => batch.Id == parsedBatchId) : null;
        // Assigns the snapshot to data before Seed runs, so any use of data inside Seed sees this
        // request's load.
        data = Data;
        Seed();
    }
}
